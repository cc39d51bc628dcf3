// Stand-in for the missing CY framework (CY.Arayuz): the data table behind Ui.Tablo.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static CY.Arayuz.Tema;

namespace CY.Arayuz;

/// <summary>A table column: title, right alignment for figures, grid width ("*", "2*", "Auto" or
/// pixels), minimum width, and whether text is cut to one line with an ellipsis.</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool hizali = false, string Esnek = "Auto", double enAz = 0, bool kirp = true)
    {
        Baslik = baslik; Hizali = hizali; Genislik = Esnek; EnAz = enAz; Kirp = kirp;
    }

    public string Baslik { get; }
    public bool Hizali { get; }
    public string Genislik { get; }
    public double EnAz { get; }
    public bool Kirp { get; }
}

public static partial class Ui
{
    /// <summary>Table of rows whose cells are text or elements (null cells stay empty). toplamSatir is a
    /// footer row; acki gets the 0-based index of a clicked row; yoksa is shown when there is no row;
    /// serit shades every other row; satirRengi tints a row with a colour name; cizgili draws lines
    /// between the columns.</summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplamSatir = null, Action<int>? acki = null, string? yoksa = null, bool serit = false,
        Func<int, string?>? satirRengi = null, bool cizgili = false)
        => new(sutunlar.ToList(), satirlar, toplamSatir, acki, yoksa, serit, satirRengi, cizgili);
}

public sealed class TabloGorunumu : Border
{
    readonly Grid izgara = new() { Background = Brushes.Transparent };
    readonly List<TabloSutunu> sutunlar;
    readonly List<(Border zemin, object renk)> zeminler = new();
    readonly bool cizgili;
    int ustteki = -1;

    internal TabloGorunumu(List<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplam,
        Action<int>? acki, string? yoksa, bool serit, Func<int, string?>? satirRengi, bool cizgili)
    {
        this.sutunlar = sutunlar;
        this.cizgili = cizgili;
        Child = izgara;
        var cevirici = new GridLengthConverter();
        foreach (var s in sutunlar)
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)cevirici.ConvertFromInvariantString(s.Genislik)!, MinWidth = s.EnAz });

        Satir(sutunlar.Select(s => (object?)s.Baslik), 0);
        var i = 0;
        foreach (var satir in satirlar)
        {
            // A row's own background: a tint from satirRengi, a stripe (resource key) or none.
            object renk = satirRengi?.Invoke(i) is { } ad ? Firca(Acik(Renk(ad)))
                : serit && i % 2 == 1 ? "CardAltBrush" : Brushes.Transparent;
            zeminler.Add((Satir(satir, 1), renk));
            Boya(i++, renk);
        }
        if (i == 0)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = Ui.Yazi(yoksa ?? "Kayıt yok.", true);
            bos.Margin = new Thickness(10, 12, 10, 12);
            Grid.SetRow(bos, 1);
            Grid.SetColumnSpan(bos, Math.Max(1, sutunlar.Count));
            izgara.Children.Add(bos);
        }
        if (toplam != null) Satir(toplam, 2);

        if (acki == null) return;
        izgara.Cursor = Cursors.Hand;
        izgara.MouseMove += (_, e) => Isaretle(SatirBul(e.GetPosition(izgara).Y));
        izgara.MouseLeave += (_, _) => Isaretle(-1);
        // Buttons and inputs inside a row handle their own clicks, so only clicks on the row itself open it.
        izgara.MouseLeftButtonUp += (_, e) =>
        {
            if (e.Handled || SatirBul(e.GetPosition(izgara).Y) is not (>= 0 and var n)) return;
            e.Handled = true;
            acki(n);
        };
    }

    // Adds one row (tur 0 = header, 1 = body, 2 = footer) and returns its background.
    Border Satir(IEnumerable<object?> hucreler, int tur)
    {
        var r = izgara.RowDefinitions.Count;
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var zemin = new Border { BorderThickness = new Thickness(0, tur == 2 ? 1 : 0, 0, tur == 2 ? 0 : 1), Background = Brushes.Transparent };
        zemin.SetResourceReference(Border.BorderBrushProperty, tur == 1 ? "LineBrush" : "LineStrongBrush");
        Grid.SetRow(zemin, r);
        Grid.SetColumnSpan(zemin, Math.Max(1, sutunlar.Count));
        izgara.Children.Add(zemin);
        var c = 0;
        foreach (var h in hucreler)
        {
            if (c >= sutunlar.Count) break;
            var s = sutunlar[c];
            var hucre = new Border { Padding = new Thickness(10, tur == 0 ? 6 : 8, 10, tur == 0 ? 6 : 8) };
            if (cizgili && c > 0)
            {
                hucre.BorderThickness = new Thickness(1, 0, 0, 0);
                hucre.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            }
            if (h is UIElement e) hucre.Child = e;
            else if (h != null)
            {
                var t = Ui.Yazi(Convert.ToString(h, Kultur) ?? "", tur == 0, tur == 0 ? 12 : 13, tur != 1, s.Kirp);
                if (s.Kirp) t.ToolTip = t.Text.Length > 24 ? t.Text : null;
                hucre.Child = t;
            }
            if (hucre.Child is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                if (s.Hizali) f.HorizontalAlignment = HorizontalAlignment.Right;
                if (f is TextBlock tb && s.Hizali) tb.TextAlignment = TextAlignment.Right;
            }
            Grid.SetRow(hucre, r);
            Grid.SetColumn(hucre, c++);
            izgara.Children.Add(hucre);
        }
        return zemin;
    }

    // Body row under the pointer (0-based), or -1.
    int SatirBul(double y)
    {
        for (var i = 0; i < zeminler.Count; i++)
        {
            var rd = izgara.RowDefinitions[i + 1];
            if (y >= rd.Offset && y < rd.Offset + rd.ActualHeight) return i;
        }
        return -1;
    }

    void Boya(int i, object renk)
    {
        if (renk is string anahtar) zeminler[i].zemin.SetResourceReference(Border.BackgroundProperty, anahtar);
        else zeminler[i].zemin.Background = (Brush)renk;
    }

    void Isaretle(int i)
    {
        if (i == ustteki) return;
        if (ustteki >= 0) Boya(ustteki, zeminler[ustteki].renk);
        ustteki = i;
        if (i >= 0) Boya(i, "InfoLightBrush");
    }
}
