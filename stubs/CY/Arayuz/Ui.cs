// Stand-in for the missing CY framework (CY.Arayuz): the Ui helpers that build the sector's screens in WPF.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;
using static CY.Arayuz.Tema;

namespace CY.Arayuz;

/// <summary>Colours, icons and formatting shared by the helpers (kept out of Ui so that callers'
/// <c>using static Ui</c> sees none of it).</summary>
internal static class Tema
{
    internal static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");

    static readonly Dictionary<string, string> Renkler = new()
    {
        ["mavi"] = "#2563eb", ["yesil"] = "#16a34a", ["kirmizi"] = "#dc2626", ["turuncu"] = "#ea580c",
        ["mor"] = "#7c3aed", ["turkuaz"] = "#0d9488", ["gri"] = "#64748b", ["sari"] = "#ca8a04",
    };

    internal static readonly Dictionary<string, string> Ikonlar = new()
    {
        ["alet"] = "🔧", ["ara"] = "🔍", ["artis"] = "📈", ["belge"] = "📄", ["cuzdan"] = "👛", ["duzenle"] = "✎",
        ["ekle"] = "+", ["etiket"] = "🏷", ["excel"] = "▦", ["filtre"] = "▽", ["gelen"] = "📥", ["geri"] = "◀",
        ["gonder"] = "📤", ["grafik"] = "📊", ["harita"] = "📍", ["hedef"] = "🎯", ["hesap"] = "∑", ["ileri"] = "▶",
        ["kalkan"] = "🛡", ["kamyon"] = "🚚", ["kapat"] = "✕", ["katman"] = "◫", ["kaydet"] = "💾", ["kutu"] = "📦",
        ["liste"] = "☰", ["mesaj"] = "💬", ["onay"] = "✓", ["para"] = "💰", ["pdf"] = "📑", ["resim"] = "🖼",
        ["saat"] = "🕒", ["sil"] = "🗑", ["simsek"] = "⚡", ["takvim"] = "📅", ["telefon"] = "📞", ["uyari"] = "⚠",
        ["whatsapp"] = "✆", ["yenile"] = "⟳", ["yildiz"] = "★", ["yuzde"] = "%", ["bilgi"] = "ℹ",
    };

    internal static readonly FontFamily SimgeYazisi = new("Segoe UI Symbol, Segoe UI Emoji, Segoe UI");

    internal static Color Renk(string ad) =>
        (Color)ColorConverter.ConvertFromString(Renkler.TryGetValue(ad, out var r) ? r : Renkler["gri"]);

    // The colour mixed with white: the light tint used for badge and alert backgrounds.
    internal static Color Acik(Color c, double oran = 0.14) => Color.FromRgb(
        (byte)(255 - (255 - c.R) * oran), (byte)(255 - (255 - c.G) * oran), (byte)(255 - (255 - c.B) * oran));

    internal static SolidColorBrush Firca(Color c) { var f = new SolidColorBrush(c); f.Freeze(); return f; }

    internal static T Kaynak<T>(T e, DependencyProperty p, string anahtar) where T : FrameworkElement
    {
        e.SetResourceReference(p, anahtar);
        return e;
    }

    internal static readonly string[] SecimRenkleri = ["mavi", "turuncu", "mor", "turkuaz", "sari", "yesil", "gri", "kirmizi"];

    internal static string DilimRengi(int i) => SecimRenkleri[i % SecimRenkleri.Length];

    internal static string SimgeMetni(string ikon) => Ikonlar.TryGetValue(ikon, out var s) ? s : "";

    internal static string Bicimle(double d, string bicim) => bicim switch
    {
        "para" => d.ToString("#,0", Kultur) + " ₺",
        "yuzde" => "%" + d.ToString("0.#", Kultur),
        _ => d.ToString("#,0.#", Kultur),
    };

    internal static FormattedText Cizi(Visual v, string metin, double boyut, Brush firca, bool kalin = false) =>
        new(metin, Kultur, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
            kalin ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), boyut, firca, VisualTreeHelper.GetDpi(v).PixelsPerDip);
}

public static partial class Ui
{
    /// <summary>The brushes the helpers and the sector's code look up by key (SetResourceReference, the
    /// brush key of IkiSatir). The shell merges this into the application's resources.</summary>
    public static ResourceDictionary Kaynaklar()
    {
        var d = new ResourceDictionary();
        void Koy(string anahtar, Color c) => d[anahtar] = Firca(c);
        Koy("AccentBrush", Renk("mor"));
        Koy("TextBrush", (Color)ColorConverter.ConvertFromString("#0f172a"));
        Koy("MutedBrush", Renk("gri"));
        Koy("CardBrush", Colors.White);
        Koy("CardAltBrush", (Color)ColorConverter.ConvertFromString("#f1f5f9"));
        Koy("PageBrush", (Color)ColorConverter.ConvertFromString("#f8fafc"));
        Koy("LineBrush", (Color)ColorConverter.ConvertFromString("#e2e8f0"));
        Koy("LineStrongBrush", (Color)ColorConverter.ConvertFromString("#cbd5e1"));
        Koy("OkLightBrush", Acik(Renk("yesil"), 0.2));
        Koy("WarnLightBrush", Acik(Renk("sari"), 0.25));
        Koy("DangerLightBrush", Acik(Renk("kirmizi"), 0.2));
        Koy("InfoLightBrush", Acik(Renk("mavi"), 0.2));
        Koy("PurpleLightBrush", Acik(Renk("mor"), 0.2));
        Koy("WarnBrush", (Color)ColorConverter.ConvertFromString("#b45309"));
        Koy("DangerBrush", Renk("kirmizi"));
        return d;
    }

    static TextBlock Simge(string ikon, double boyut) => new()
    {
        Text = Ikonlar.TryGetValue(ikon, out var s) ? s : "•", FontFamily = SimgeYazisi, FontSize = boyut,
        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
    };

    static TextBlock Metni(string metin, double boyut = 13, bool soluk = false, bool kalin = false)
    {
        var t = new TextBlock { Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap };
        if (kalin) t.FontWeight = FontWeights.SemiBold;
        if (soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    // ---------------------------------------------------------------- layout

    public static Yigin Dikey(double aralik = 16, params UIElement?[] cocuklar) => Doldur(new Yigin { Aralik = aralik }, cocuklar);

    public static UIElement Yatay(double aralik, params UIElement?[] cocuklar) => Doldur(new Yigin { Aralik = aralik, Yatay = true }, cocuklar);

    static Yigin Doldur(Yigin y, UIElement?[] cocuklar)
    {
        foreach (var c in cocuklar)
            if (c != null) y.Children.Add(c);
        return y;
    }

    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double aralik = 12, double enAz = 0)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Aralik = aralik, EnAz = enAz };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    public static UIElement DengeliIzgara(UIElement[] ogeler, int sutun)
    {
        var p = new IzgaraPaneli { Sutun = sutun, Aralik = 12, Dengeli = true };
        foreach (var o in ogeler) p.Children.Add(o);
        return p;
    }

    public static UIElement Kolonlar(params (UIElement icerik, double agirlik)[] kolonlar)
    {
        var g = new Grid();
        for (var i = 0; i < kolonlar.Length; i++)
        {
            if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(kolonlar[i].agirlik, GridUnitType.Star) });
            Grid.SetColumn(kolonlar[i].icerik, g.ColumnDefinitions.Count - 1);
            g.Children.Add(kolonlar[i].icerik);
        }
        return g;
    }

    // Not focusable: a click inside would focus it and bring it into view, scrolling the page under the
    // pointer before the click lands. The wheel goes on to the page's scroll instead of stopping here.
    public static UIElement YatayKaydirici(UIElement icerik)
    {
        var s = new ScrollViewer
        {
            Content = icerik, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
        };
        s.PreviewMouseWheel += (_, e) =>
        {
            if (VisualTreeHelper.GetParent(s) is not UIElement ust) return;
            e.Handled = true;
            ust.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = UIElement.MouseWheelEvent });
        };
        return s;
    }

    public static UIElement GenisTablo(UIElement tablo, double enAzGenislik) =>
        YatayKaydirici(new Border { MinWidth = enAzGenislik, Child = tablo });

    /// <summary>Card: optional title with a secondary line under it, an optional element at the right of
    /// the title, then the content.</summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null, string? alt = null)
    {
        var govde = Dikey(12);
        if (baslik != null || sag != null || alt != null)
        {
            var ust = new DockPanel();
            if (sag != null) { DockPanel.SetDock(sag, Dock.Right); ust.Children.Add(sag); }
            ust.Children.Add(Dikey(2, baslik == null ? null : Metni(baslik, 15, kalin: true),
                string.IsNullOrEmpty(alt) ? null : Metni(alt, 12, soluk: true)));
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        var k = new Border { Child = govde, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        Kaynak(k, Border.BackgroundProperty, "CardBrush");
        return Kaynak(k, Border.BorderBrushProperty, "LineBrush");
    }

    /// <summary>Titled section of a record's detail view.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var ust = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 6), Child = Metni(baslik, 16, kalin: true) };
        Kaynak(ust, Border.BorderBrushProperty, "LineBrush");
        return Dikey(10, ust, icerik);
    }

    public static UIElement Ayrac(double ust, double alt) =>
        Kaynak(new Border { Height = 1, Margin = new Thickness(0, ust, 0, alt) }, Border.BackgroundProperty, "LineBrush");

    // ---------------------------------------------------------------- text

    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool tekSatir = false)
    {
        var t = Metni(metin, boyut, soluk, kalin);
        if (tekSatir) { t.TextWrapping = TextWrapping.NoWrap; t.TextTrimming = TextTrimming.CharacterEllipsis; }
        return t;
    }

    public static UIElement Kalin(string metin) => Metni(metin, kalin: true);

    public static TextBlock UstBaslik(string metin) => Metni(metin, 13, soluk: true, kalin: true);

    public static UIElement Ipucu(string metin) => Metni(metin, 12, soluk: true);

    /// <summary>Title line with a smaller second line; the brush key colours the second line.</summary>
    public static StackPanel IkiSatir(string ust, string? alt, bool altKalin = false, string? fircaAnahtari = null)
    {
        var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new TextBlock { Text = ust, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
        if (!string.IsNullOrEmpty(alt))
        {
            var a = new TextBlock { Text = alt, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
            if (altKalin) a.FontWeight = FontWeights.SemiBold;
            a.SetResourceReference(TextBlock.ForegroundProperty, fircaAnahtari ?? "MutedBrush");
            p.Children.Add(a);
        }
        return p;
    }

    /// <summary>Label / value pairs; a value is shown as is when it is an element, as text otherwise.</summary>
    public static UIElement TanimListesi(params (string etiket, object? deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (etiket, deger) in satirlar)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Metni(etiket, 12.5, soluk: true);
            e.Margin = new Thickness(0, 3, 16, 3);
            var d = deger as UIElement ?? Metni(Convert.ToString(deger, Kultur) is { Length: > 0 } s ? s : "—");
            if (d is FrameworkElement f) { f.Margin = new Thickness(0, 3, 0, 3); f.HorizontalAlignment = HorizontalAlignment.Left; }
            Grid.SetRow(e, g.RowDefinitions.Count - 1);
            Grid.SetRow(d, g.RowDefinitions.Count - 1);
            Grid.SetColumn(d, 1);
            g.Children.Add(e);
            g.Children.Add(d);
        }
        return g;
    }

    // ---------------------------------------------------------------- status

    static Border Kutu(UIElement icerik, Color zemin, Color kenar, double kose, Thickness dolgu) => new()
    {
        Child = icerik, Background = Firca(zemin), BorderBrush = Firca(kenar), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(kose), Padding = dolgu,
    };

    /// <summary>Badge; dolu gives a solid badge with white text instead of a light one.</summary>
    public static UIElement Rozet(string metin, string renk, bool dolu = false)
    {
        var c = Renk(renk);
        var t = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Firca(dolu ? Colors.White : c) };
        var b = Kutu(t, dolu ? c : Acik(c), dolu ? c : Acik(c, 0.35), 9, new Thickness(8, 2, 8, 2));
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>Badge for an option field: the option's label, coloured by the option's place in the list.</summary>
    public static UIElement SecimRozeti(Uygulama app, string tablo, string alan, object? deger)
    {
        var anahtar = Cevir.Metin(deger);
        var sira = app.Varlik(tablo).Alan(alan).Secenekler.Select(kv => kv.Key).ToList().IndexOf(anahtar);
        return Rozet(anahtar.Length == 0 ? "—" : app.Goster(tablo, alan, deger),
            sira < 0 ? "gri" : DilimRengi(sira));
    }

    /// <summary>Alert box of a kind: uyari, hata, bilgi or basari.</summary>
    public static UIElement Uyari(string metin, string tur = "uyari", string? baslik = null)
    {
        var (renk, ikon) = tur switch
        {
            "hata" => ("kirmizi", "uyari"), "bilgi" => ("mavi", "bilgi"), "basari" => ("yesil", "onay"), _ => ("sari", "uyari"),
        };
        var c = Renk(renk);
        var s = Simge(ikon, 15);
        s.Foreground = Firca(c);
        s.VerticalAlignment = VerticalAlignment.Top;
        s.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(s, Dock.Left);
        var d = new DockPanel();
        d.Children.Add(s);
        d.Children.Add(Dikey(2, baslik == null ? null : Metni(baslik, kalin: true), Metni(metin)));
        return Kutu(d, Acik(c, 0.1), Acik(c, 0.4), 8, new Thickness(12, 10, 12, 10));
    }

    /// <summary>Figure tile; tikla makes the whole tile clickable.</summary>
    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null, Action? tikla = null)
    {
        var c = Renk(renk);
        var s = Simge(ikon, 18);
        s.Foreground = Firca(c);
        var simge = Kutu(s, Acik(c), Acik(c), 8, new Thickness(0));
        simge.Width = simge.Height = 40;
        simge.Margin = new Thickness(0, 0, 12, 0);
        simge.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(simge, Dock.Left);
        var d = new DockPanel();
        d.Children.Add(simge);
        d.Children.Add(Dikey(2, Metni(baslik, 12, soluk: true), Metni(deger, 20, kalin: true),
            string.IsNullOrEmpty(alt) ? null : Metni(alt, 11.5, soluk: true)));
        var k = Kart(d);
        k.Padding = new Thickness(14);
        if (tikla != null)
        {
            k.Cursor = Cursors.Hand;
            k.MouseLeftButtonUp += (_, _) => tikla();
        }
        return k;
    }

    public static UIElement Bos(string metin, string? ikon = null)
    {
        var p = Dikey(8, ikon == null ? null : Simge(ikon, 28), Metni(metin, soluk: true));
        p.Margin = new Thickness(12, 24, 12, 24);
        p.HorizontalAlignment = HorizontalAlignment.Center;
        foreach (var t in p.Children.OfType<TextBlock>()) { t.TextAlignment = TextAlignment.Center; t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush"); }
        return p;
    }

    public static UIElement IlerlemeCubugu(double oran, string renk)
    {
        oran = Math.Clamp(oran, 0, 1);
        var g = new Grid { Height = 8 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - oran, GridUnitType.Star) });
        var zemin = Kaynak(new Border { CornerRadius = new CornerRadius(4) }, Border.BackgroundProperty, "CardAltBrush");
        Grid.SetColumnSpan(zemin, 2);
        g.Children.Add(zemin);
        g.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = Firca(Renk(renk)) });
        return g;
    }

    // ---------------------------------------------------------------- buttons

    static ControlTemplate? _butonSablonu;

    // Flat template: the button's own background, border and padding; dimmed on hover and when disabled.
    static ControlTemplate ButonSablonu()
    {
        if (_butonSablonu != null) return _butonSablonu;
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        kenar.AppendChild(icerik);
        var s = new ControlTemplate(typeof(Button)) { VisualTree = kenar };
        s.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        s.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45) } });
        s.Seal();
        return _butonSablonu = s;
    }

    static Button Dugme(object icerik, string stil, Action acki)
    {
        var b = new Button
        {
            Content = icerik, Template = ButonSablonu(), Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1), Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => acki();
        Stille(b, stil);
        return b;
    }

    // Styles: ana (accent), ikincil (outlined), hayalet (text only), basari (green), tehlike (red).
    static void Stille(Button b, string stil)
    {
        b.Background = b.BorderBrush = Brushes.Transparent;
        switch (stil)
        {
            case "ana":
                b.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
                b.SetResourceReference(Control.BorderBrushProperty, "AccentBrush");
                b.Foreground = Brushes.White;
                break;
            case "basari" or "tehlike":
                b.Background = b.BorderBrush = Firca(Renk(stil == "basari" ? "yesil" : "kirmizi"));
                b.Foreground = Brushes.White;
                break;
            case "hayalet":
                b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
                break;
            default:
                b.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                b.SetResourceReference(Control.BorderBrushProperty, "LineStrongBrush");
                b.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                break;
        }
    }

    public static Button Buton(string metin, string stil, string ikon, Action acki)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        var s = Simge(ikon, 13);
        s.Margin = new Thickness(0, 0, 6, 0);
        p.Children.Add(s);
        p.Children.Add(new TextBlock { Text = metin, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return Dugme(p, stil, acki);
    }

    public static UIElement SimgeButon(string ikon, string ipucu, Action tikla)
    {
        var b = Dugme(Simge(ikon, 14), "ikincil", tikla);
        b.Padding = new Thickness(7, 4, 7, 4);
        b.ToolTip = ipucu;
        return b;
    }

    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin)) { TextDecorations = null };
        h.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        h.Click += (_, _) => tikla();
        return new TextBlock(h) { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Segmented toggle: the chosen option is drawn raised.</summary>
    public static UIElement Segment(params (string metin, bool secili, Action tikla)[] ogeler)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (metin, secili, tikla) in ogeler)
        {
            var b = Dugme(new TextBlock { Text = metin, FontSize = 13, FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal }, secili ? "ikincil" : "hayalet", tikla);
            b.Padding = new Thickness(12, 4, 12, 4);
            if (!secili) b.SetResourceReference(Control.ForegroundProperty, "MutedBrush");
            p.Children.Add(b);
        }
        return Kaynak(new Border { Child = p, Padding = new Thickness(3), CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left }, Border.BackgroundProperty, "CardAltBrush");
    }
}
