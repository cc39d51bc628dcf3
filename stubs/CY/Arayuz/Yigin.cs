// Stand-in for the missing CY framework (CY.Arayuz): layout panels behind Ui.Dikey, Ui.Yatay and Ui.Izgara.
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>Stack with a gap between children: vertical (Ui.Dikey) or a wrapping row (Ui.Yatay).</summary>
public class Yigin : Panel
{
    public double Aralik { get; set; }
    internal bool Yatay { get; init; }

    protected override Size MeasureOverride(Size alan)
    {
        foreach (UIElement c in InternalChildren) c.Measure(new Size(alan.Width, double.PositiveInfinity));
        var (g, y) = Yerlesim(alan.Width, null);
        return new Size(g, y);
    }

    protected override Size ArrangeOverride(Size son)
    {
        Yerlesim(son.Width, son.Width);
        return son;
    }

    // Lays the children out from their desired sizes; arranges them when genislik is given.
    (double, double) Yerlesim(double sinir, double? genislik)
    {
        double enGenis = 0, y = 0, x = 0, satirY = 0;
        var satir = new List<UIElement>();
        void SatirBitir()
        {
            foreach (var c in satir)
            {
                var d = c.DesiredSize;
                if (genislik != null) c.Arrange(new Rect(x, y + (satirY - d.Height) / 2, d.Width, d.Height));
                x += d.Width + Aralik;
            }
            enGenis = Math.Max(enGenis, x - Aralik);
            y += satirY + Aralik;
            x = 0; satirY = 0; satir.Clear();
        }
        double satirX = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            var d = c.DesiredSize;
            if (!Yatay)
            {
                if (genislik != null) c.Arrange(new Rect(0, y, genislik.Value, d.Height));
                enGenis = Math.Max(enGenis, d.Width);
                y += d.Height + Aralik;
                continue;
            }
            if (satir.Count > 0 && satirX + Aralik + d.Width > sinir) { SatirBitir(); satirX = 0; }
            satirX += (satir.Count > 0 ? Aralik : 0) + d.Width;
            satirY = Math.Max(satirY, d.Height);
            satir.Add(c);
        }
        if (satir.Count > 0) SatirBitir();
        return (enGenis, Math.Max(0, y - Aralik));
    }
}

/// <summary>Tile grid: up to Sutun equal columns, fewer when a column would be narrower than EnAz;
/// Dengeli spreads the tiles evenly over the rows and gives every row the same height.</summary>
internal sealed class IzgaraPaneli : Panel
{
    public int Sutun { get; init; } = 2;
    public double Aralik { get; init; }
    public double EnAz { get; init; }
    public bool Dengeli { get; init; }

    (int sutun, double hucre) Boyut(double genislik)
    {
        var n = Math.Max(1, InternalChildren.Count);
        var sutun = Math.Max(1, Sutun);
        if (EnAz > 0 && !double.IsInfinity(genislik))
            sutun = Math.Clamp((int)((genislik + Aralik) / (EnAz + Aralik)), 1, sutun);
        if (Dengeli) sutun = (int)Math.Ceiling(n / Math.Ceiling(n / (double)sutun));
        var hucre = double.IsInfinity(genislik) ? double.PositiveInfinity : Math.Max(0, (genislik - Aralik * (sutun - 1)) / sutun);
        return (sutun, hucre);
    }

    List<double> Satirlar(int sutun)
    {
        var yukseklik = new List<double>();
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            if (i % sutun == 0) yukseklik.Add(0);
            yukseklik[^1] = Math.Max(yukseklik[^1], InternalChildren[i].DesiredSize.Height);
        }
        if (Dengeli && yukseklik.Count > 0) { var m = yukseklik.Max(); for (var i = 0; i < yukseklik.Count; i++) yukseklik[i] = m; }
        return yukseklik;
    }

    protected override Size MeasureOverride(Size alan)
    {
        var (sutun, hucre) = Boyut(alan.Width);
        foreach (UIElement c in InternalChildren) c.Measure(new Size(hucre, double.PositiveInfinity));
        var satirlar = Satirlar(sutun);
        var genislik = double.IsInfinity(hucre)
            ? InternalChildren.Cast<UIElement>().Select(c => c.DesiredSize.Width).DefaultIfEmpty(0).Max() * sutun + Aralik * (sutun - 1)
            : alan.Width;
        return new Size(genislik, satirlar.Sum() + Aralik * Math.Max(0, satirlar.Count - 1));
    }

    protected override Size ArrangeOverride(Size son)
    {
        var (sutun, hucre) = Boyut(son.Width);
        var satirlar = Satirlar(sutun);
        double y = 0;
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var r = i / sutun;
            if (i > 0 && i % sutun == 0) y += satirlar[r - 1] + Aralik;
            InternalChildren[i].Arrange(new Rect((i % sutun) * (hucre + Aralik), y, hucre, satirlar[r]));
        }
        return son;
    }
}
