// Stand-in for the missing CY framework (CY.Arayuz): the charts behind Ui.CubukGrafik, Ui.AlanGrafik and Ui.HalkaGrafik.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static CY.Arayuz.Tema;

namespace CY.Arayuz;

public static partial class Ui
{
    /// <summary>Bar chart; bicim (sayi, para, yuzde) formats the value over each bar.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string etiket, double deger)> seri, string bicim, double yukseklik)
        => new Grafik(seri.ToList(), bicim, false) { Height = yukseklik };

    /// <summary>Line chart with the area under the line filled.</summary>
    public static UIElement AlanGrafik(IEnumerable<(string etiket, double deger)> seri, string bicim, double yukseklik)
        => new Grafik(seri.ToList(), bicim, true) { Height = yukseklik };

    /// <summary>Donut of the shares with the total (merkez, birim) in its middle and a legend beside it.</summary>
    public static UIElement HalkaGrafik(IEnumerable<(string etiket, double deger)> seri, string merkez, string birim)
    {
        var dilimler = seri.ToList();
        var toplam = dilimler.Sum(d => Math.Max(0, d.deger));
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(new Halka(dilimler, merkez, birim) { Width = 180, Height = 180, Margin = new Thickness(0, 0, 20, 0) });
        var aciklama = Dikey(6);
        aciklama.VerticalAlignment = VerticalAlignment.Center;
        for (var i = 0; i < dilimler.Count; i++)
        {
            var kare = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Firca(Renk(DilimRengi(i))), Margin = new Thickness(0, 0, 8, 0) };
            var oran = toplam > 0 ? Math.Max(0, dilimler[i].deger) / toplam * 100 : 0;
            aciklama.Children.Add(Yatay(0, kare, Metni(dilimler[i].etiket + " · " + dilimler[i].deger.ToString("#,0.#", Kultur) + " (%" + oran.ToString("0.#", Kultur) + ")", 12.5)));
        }
        Grid.SetColumn(aciklama, 1);
        g.Children.Add(aciklama);
        return g;
    }
}

/// <summary>Bars, or a filled line (alan), drawn to the element's size; negative values go under the zero line.</summary>
internal sealed class Grafik(List<(string etiket, double deger)> seri, string bicim, bool alan) : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        if (seri.Count == 0 || ActualWidth <= 0) return;
        var vurgu = TryFindResource("AccentBrush") as Brush ?? Firca(Renk("mor"));
        var soluk = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;
        var cizgi = new Pen(TryFindResource("LineBrush") as Brush ?? Brushes.LightGray, 1);
        double ust = 18, alt = 20, h = Math.Max(1, ActualHeight - ust - alt);
        double enCok = Math.Max(0, seri.Max(s => s.deger)), enAz = Math.Min(0, seri.Min(s => s.deger));
        var aralik = enCok - enAz > 0 ? enCok - enAz : 1;
        double Y(double d) => ust + (enCok - d) / aralik * h;
        var adim = ActualWidth / seri.Count;
        dc.DrawLine(cizgi, new Point(0, Y(0)), new Point(ActualWidth, Y(0)));
        // Every label when they fit, otherwise every k-th one.
        var k = Math.Max(1, (int)Math.Ceiling(seri.Count * 46 / ActualWidth));
        var noktalar = new List<Point>();
        for (var i = 0; i < seri.Count; i++)
        {
            var (etiket, deger) = seri[i];
            var x = adim * i + adim / 2;
            if (alan) noktalar.Add(new Point(x, Y(deger)));
            else
            {
                var en = Math.Max(2, adim * 0.6);
                dc.DrawRoundedRectangle(vurgu, null, new Rect(x - en / 2, Math.Min(Y(deger), Y(0)), en, Math.Abs(Y(deger) - Y(0))), 3, 3);
            }
            if (i % k != 0) continue;
            var d = Cizi(this, Bicimle(deger, bicim), 11, soluk, true);
            dc.DrawText(d, new Point(x - d.Width / 2, deger >= 0 ? Y(deger) - d.Height - 2 : Y(deger) + 2));
            var e = Cizi(this, etiket, 11, soluk);
            dc.DrawText(e, new Point(x - e.Width / 2, ActualHeight - alt + 4));
        }
        if (!alan) return;
        var sekil = new StreamGeometry();
        using (var g = sekil.Open())
        {
            g.BeginFigure(new Point(noktalar[0].X, Y(0)), true, true);
            g.PolyLineTo(noktalar, true, true);
            g.LineTo(new Point(noktalar[^1].X, Y(0)), true, true);
        }
        var dolgu = vurgu.Clone();
        dolgu.Opacity = 0.18;
        dc.DrawGeometry(dolgu, null, sekil);
        var kalem = new Pen(vurgu, 2);
        for (var i = 1; i < noktalar.Count; i++) dc.DrawLine(kalem, noktalar[i - 1], noktalar[i]);
        foreach (var n in noktalar) dc.DrawEllipse(vurgu, null, n, 3, 3);
    }
}

internal sealed class Halka(List<(string etiket, double deger)> dilimler, string merkez, string birim) : FrameworkElement
{
    protected override void OnRender(DrawingContext dc)
    {
        var r = Math.Min(ActualWidth, ActualHeight) / 2;
        if (r <= 0) return;
        var m = new Point(ActualWidth / 2, ActualHeight / 2);
        var kalinlik = r * 0.32;
        var toplam = dilimler.Sum(d => Math.Max(0, d.deger));
        var yaricap = r - kalinlik / 2;
        if (toplam <= 0) dc.DrawEllipse(null, new Pen(TryFindResource("LineBrush") as Brush ?? Brushes.LightGray, kalinlik), m, yaricap, yaricap);
        double aci = -Math.PI / 2;
        for (var i = 0; i < dilimler.Count && toplam > 0; i++)
        {
            var pay = Math.Max(0, dilimler[i].deger) / toplam * 2 * Math.PI;
            if (pay <= 0) continue;
            var kalem = new Pen(Firca(Renk(DilimRengi(i))), kalinlik);
            if (pay >= 2 * Math.PI - 1e-6) { dc.DrawEllipse(null, kalem, m, yaricap, yaricap); break; }
            Point Nokta(double a) => new(m.X + yaricap * Math.Cos(a), m.Y + yaricap * Math.Sin(a));
            var yay = new StreamGeometry();
            using (var g = yay.Open())
            {
                g.BeginFigure(Nokta(aci), false, false);
                g.ArcTo(Nokta(aci + pay), new Size(yaricap, yaricap), 0, pay > Math.PI, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, kalem, yay);
            aci += pay;
        }
        var ust = Cizi(this, merkez, 22, TryFindResource("TextBrush") as Brush ?? Brushes.Black, true);
        var alt = Cizi(this, birim, 11.5, TryFindResource("MutedBrush") as Brush ?? Brushes.Gray);
        dc.DrawText(ust, new Point(m.X - ust.Width / 2, m.Y - ust.Height / 2 - alt.Height / 2));
        dc.DrawText(alt, new Point(m.X - alt.Width / 2, m.Y + ust.Height / 2 - alt.Height / 2));
    }
}
