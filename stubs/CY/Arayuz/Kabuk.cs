// Stand-in for the missing CY framework: the plain WPF shell (start window, main window, record form, screen renders).
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

public static class Kabuk
{
    /// <summary>The windows: sign-in on the start window, then the main window until it closes.</summary>
    public static int Calistir(ArayuzSektoru sektor, string veriYolu)
    {
        var uyg = Uygulamasi();
        uyg.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        uyg.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        if (Giris(sektor, veriYolu) is not { } app) return 0;
        uyg.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return uyg.Run(new AnaPencere(sektor, app));
    }

    /// <summary>--ekran: each screen scenario drawn off-screen into klasor/&lt;ad&gt;.png.</summary>
    public static int EkranlariYaz(ArayuzSektoru sektor, Uygulama app, string klasor)
    {
        Uygulamasi();
        Directory.CreateDirectory(klasor);
        var hatali = 0;
        foreach (var s in sektor.EkranSenaryolari(app))
        {
            try
            {
                var kod = s.Hedef[2..];
                var ciz = (s.Hedef.StartsWith("r:") ? app.Davranis.Raporlar : app.Davranis.Sayfalar)[kod];
                var yol = Path.Combine(klasor, s.Ad + ".png");
                Png(Cerceve(Sahne.Sonuctan(ciz(app, new SayfaBaglami(s.Parametreler)), Etiket(kod)), null), yol);
                Console.WriteLine(yol);
            }
            catch (Exception e)
            {
                hatali++;
                Console.WriteLine(s.Ad + ": " + e.Message);
            }
        }
        return hatali == 0 ? 0 : 1;
    }

    static Application Uygulamasi()
    {
        if (Application.Current is { } a) return a;
        a = new Application();
        a.Resources.MergedDictionaries.Add(Ui.Kaynaklar());
        return a;
    }

    static void Png(FrameworkElement icerik, string yol)
    {
        var kok = new Border { Background = Brushes.White, Width = 1280, Child = icerik };
        kok.Measure(new Size(1280, double.PositiveInfinity));
        kok.Arrange(new Rect(kok.DesiredSize));
        kok.Dispatcher.Invoke(() => { }, DispatcherPriority.Loaded);
        kok.UpdateLayout();
        var bmp = new RenderTargetBitmap((int)Math.Ceiling(kok.ActualWidth), (int)Math.Ceiling(kok.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bmp.Render(kok);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var dosya = File.Create(yol);
        png.Save(dosya);
    }

    // ------------------------------------------------------------------ start window

    static Uygulama? Giris(ArayuzSektoru sektor, string veriYolu)
    {
        var app = Baslat.Ac(sektor, veriYolu);
        var m = sektor.Marka;
        var w = new Window
        {
            Title = m.Ad + " " + m.Surum, Width = 560, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var y = new StackPanel { Margin = new Thickness(28) };
        y.Children.Add(new TextBlock { Text = m.Ad, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Firca(m.Renk) });
        y.Children.Add(Yazi(m.Slogan, soluk: true));
        y.Children.Add(new TextBlock { Text = sektor.GirisBasligi, FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 8) });
        foreach (var madde in m.GirisMaddeleri.Select(x => x.Split('|', 2)))
        {
            var t = Yazi(Tema.SimgeMetni(madde[0]) + "  " + madde[^1]);
            t.FontFamily = Tema.SimgeYazisi;
            y.Children.Add(t);
        }
        y.Children.Add(Yazi(sektor.SektorSatiri, soluk: true, ust: 14));

        var eskiFirma = app.Ayar("firma_adi", null)?.ToString() ?? "";
        var firma = new TextBox { Text = eskiFirma, Padding = new Thickness(4) };
        y.Children.Add(Yazi(sektor.FirmaEtiketi, ust: 18));
        y.Children.Add(firma);
        y.Children.Add(Yazi(sektor.FirmaOrnegi, soluk: true));

        var kullanici = new ComboBox { Padding = new Thickness(4) };
        void Kullanicilar()
        {
            kullanici.Items.Clear();
            foreach (var u in app.Listele("sistem_kullanici", null, "id ASC"))
                kullanici.Items.Add(new ComboBoxItem { Content = u.Metin("ad_soyad") + " — " + app.Goster("sistem_kullanici", "rol", u["rol"]), Tag = u });
            kullanici.SelectedIndex = 0;
        }
        Kullanicilar();
        if (app.Davranis.Demolar.Count > 0)
        {
            Button demo = null!;
            demo = Dugme("Demo verisini yükle: " + sektor.DemoFirmaAdi, "ikincil", "kutu", () =>
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    if (!KayitIslemleri.Dene(app, () => { foreach (var yukle in app.Davranis.Demolar) yukle(app); })) return;
                    firma.Text = eskiFirma = sektor.DemoFirmaAdi;
                    demo.IsEnabled = false;
                    Kullanicilar();
                }
                finally { Mouse.OverrideCursor = null; }
            });
            demo.Margin = new Thickness(0, 12, 0, 0);
            y.Children.Add(demo);
        }
        y.Children.Add(Yazi("Kullanıcı", ust: 18));
        y.Children.Add(kullanici);
        var gir = Dugme("Giriş", "ana", "onay", () =>
        {
            if (kullanici.SelectedItem is not ComboBoxItem { Tag: Kayit u }) return;
            var ad = firma.Text.Trim();
            if (ad.Length > 0 && ad != eskiFirma) app.FirmaKaydet(new Dictionary<string, object?> { ["firma_adi"] = ad });
            app.Kimlik.OturumAc(u);
            w.DialogResult = true;
        });
        gir.IsDefault = true;
        gir.HorizontalAlignment = HorizontalAlignment.Right;
        gir.Margin = new Thickness(0, 20, 0, 0);
        y.Children.Add(gir);
        w.Content = y;
        return w.ShowDialog() == true ? app : null;
    }

    // ------------------------------------------------------------------ shared pieces

    /// <summary>A page's frame: title, subtitle, header actions, then the content.</summary>
    internal static FrameworkElement Cerceve(Sahne s, Action? geri)
    {
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 16), LastChildFill = true };
        var aks = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in s.Aksiyonlar)
        {
            if (a is FrameworkElement fe) fe.Margin = new Thickness(8, 0, 0, 4);
            aks.Children.Add(a);
        }
        DockPanel.SetDock(aks, Dock.Right);
        ust.Children.Add(aks);
        if (geri != null)
        {
            var g = Dugme("Geri", "hayalet", "geri", geri);
            g.Margin = new Thickness(0, 0, 12, 0);
            g.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(g, Dock.Left);
            ust.Children.Add(g);
        }
        var baslik = new StackPanel();
        baslik.Children.Add(new TextBlock { Text = s.Baslik, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(s.AltBaslik)) baslik.Children.Add(Yazi(s.AltBaslik, soluk: true));
        ust.Children.Add(baslik);
        var kok = new DockPanel { Margin = new Thickness(24) };
        DockPanel.SetDock(ust, Dock.Top);
        kok.Children.Add(ust);
        kok.Children.Add(s.Icerik);
        return kok;
    }

    /// <summary>"hizli-teklif" → "Hizli teklif": the menu label of a page or report code.</summary>
    internal static string Etiket(string kod) => kod.Length == 0 ? kod : char.ToUpperInvariant(kod[0]) + kod[1..].Replace('-', ' ');

    internal static Button Dugme(string metin, string stil, string ikon, Action tikla) => Ui.Buton(metin, stil, ikon, tikla);

    internal static TextBlock Yazi(string? metin, bool soluk = false, double ust = 0)
    {
        var t = new TextBlock { Text = metin ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, ust, 0, 2) };
        if (soluk) t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        return t;
    }

    internal static Brush Firca(string renk)
        => new BrushConverter().ConvertFromInvariantString(renk) as Brush ?? Brushes.Black;

    /// <summary>A value as it reads in a list or on a record (option labels, record names).</summary>
    internal static string Goster(Uygulama app, string tablo, AlanBilgisi a, object? v)
    {
        if (Cevir.Bos(v)) return "";
        if (a.Secenekler.Count > 0) return app.Goster(tablo, a.Ad, v);
        return a.Tip switch
        {
            "bool" => Cevir.Tam(v) != 0 ? "Evet" : "Hayır",
            "ref" when a.Tablo != null && Cevir.Tam(v) > 0 => app.GorunumAdi(a.Tablo, Cevir.Tam(v)),
            "ondalik" => Cevir.Ondalik(v).ToString("#,0.##", CultureInfo.GetCultureInfo("tr-TR")),
            _ => app.Goster(tablo, a.Ad, v),
        };
    }

    /// <summary>Invariant text of a stored or typed value, for comparing edits.</summary>
    internal static string Metin(object? v) => v switch
    {
        null => "",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}

/// <summary>What the main window shows: a page's title, subtitle, header actions and content.</summary>
internal sealed record Sahne(string Baslik, string? AltBaslik, IReadOnlyList<UIElement> Aksiyonlar, UIElement Icerik)
{
    /// <summary>A page or report result: a SayfaIcerigi, or a bare element titled by its code.</summary>
    public static Sahne Sonuctan(object sonuc, string baslik) => sonuc is SayfaIcerigi s
        ? new(s.Baslik, s.AltBaslik, s.Aksiyonlar, s.Icerik)
        : new(baslik, null, [], sonuc as UIElement ?? Kabuk.Yazi(sonuc?.ToString()));
}

internal sealed class AnaPencere : Window
{
    internal readonly Uygulama App;
    readonly ScrollViewer govde = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Stack<(Func<Sahne> Ciz, bool Sayfa)> gecmis = new();
    readonly TextBlock bildirim = new() { Padding = new Thickness(24, 6, 24, 6), TextWrapping = TextWrapping.Wrap };
    (Func<Sahne> Ciz, bool Sayfa)? guncel;
    bool duyuruBekliyor;

    public AnaPencere(ArayuzSektoru sektor, Uygulama app)
    {
        App = app;
        Gezgin.Pencere = this;
        Title = sektor.Marka.Ad + " — " + app.Ayar("firma_adi", null) + " — " + app.Kimlik.Kullanici?.Metin("ad_soyad");
        Width = 1360;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var menu = new StackPanel { Margin = new Thickness(10) };
        menu.Children.Add(new TextBlock { Text = sektor.Marka.Ad, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Kabuk.Firca(sektor.Marka.Renk), Margin = new Thickness(6, 4, 0, 8) });
        void Baslik(string s) => menu.Children.Add(new TextBlock { Text = s, FontWeight = FontWeights.Bold, Opacity = 0.7, Margin = new Thickness(6, 14, 0, 4) });
        void Oge(string s, string ikon, Action ac)
        {
            var b = Kabuk.Dugme(s, "hayalet", ikon, ac);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            menu.Children.Add(b);
        }
        Oge("Pano", "grafik", PanoAc);
        Baslik("Sayfalar");
        foreach (var kod in app.Davranis.Sayfalar.Keys) Oge(Kabuk.Etiket(kod), "katman", () => SayfaAc(kod, false, new SayfaBaglami()));
        Baslik("Raporlar");
        foreach (var kod in app.Davranis.Raporlar.Keys) Oge(Kabuk.Etiket(kod), "artis", () => SayfaAc(kod, true, new SayfaBaglami()));
        Baslik("Kayıtlar");
        var kalemTablolari = app.Tablolar.Select(t => app.Varlik(t).KalemTablosu).ToHashSet();
        foreach (var t in app.Tablolar.Where(t => !kalemTablolari.Contains(t) && (!t.StartsWith("sistem_") || t is "sistem_kayit" or "sistem_ayar" or "sistem_kullanici")))
            Oge(app.Varlik(t).Etiket, "liste", () => ListeAc(t, null));

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        var sol = new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        sol.SetResourceReference(BackgroundProperty, "CardAltBrush");
        var sag = new DockPanel();
        DockPanel.SetDock(bildirim, Dock.Bottom);
        sag.Children.Add(bildirim);
        sag.Children.Add(govde);
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sol);
        izgara.Children.Add(sag);
        Content = izgara;
        SetResourceReference(BackgroundProperty, "PageBrush");
        PanoAc();

        // Notifications (app.Bildir) are shown in the bottom line as they come.
        var saat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        saat.Tick += (_, _) =>
        {
            var yeni = App.BildirimleriAl();
            if (yeni.Count == 0) return;
            bildirim.Text = string.Join("   ·   ", yeni.Select(b => b.Metin("mesaj")));
            bildirim.SetResourceReference(TextBlock.BackgroundProperty, yeni[^1].Metin("tur") switch
            {
                "basari" => "OkLightBrush", "uyari" => "WarnLightBrush", "hata" => "DangerLightBrush", _ => "InfoLightBrush",
            });
        };
        saat.Start();
    }

    void Git(Func<Sahne> ciz, bool sayfa)
    {
        if (guncel is { } g) gecmis.Push(g);
        guncel = (ciz, sayfa);
        Ciz();
        govde.ScrollToTop();
    }

    void Geri()
    {
        guncel = gecmis.Pop();
        Ciz();
        govde.ScrollToTop();
    }

    void Ciz()
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var s = guncel!.Value.Ciz();
            // A list scrolls itself (and so keeps its header in view); everything else scrolls in the window.
            govde.VerticalScrollBarVisibility = s.Icerik is DataGrid ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            govde.Content = Kabuk.Cerceve(s, gecmis.Count > 0 ? Geri : null);
        }
        catch (Exception e) { govde.Content = Kabuk.Cerceve(new Sahne("Gösterilemedi", null, [], Kabuk.Yazi(e.Message)), gecmis.Count > 0 ? Geri : null); }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>Records changed: lists, records and the dashboard are drawn again once the current action ends
    /// (pages and reports redraw themselves through SayfaBaglami.Yenile).</summary>
    internal void Duyuruldu()
    {
        if (duyuruBekliyor || guncel is not { Sayfa: false }) return;
        duyuruBekliyor = true;
        Dispatcher.InvokeAsync(() =>
        {
            duyuruBekliyor = false;
            if (guncel is { Sayfa: false }) Ciz();
        }, DispatcherPriority.Background);
    }

    void PanoAc() => Git(() =>
    {
        var izgara = new Grid();
        var sutunlar = new[] { new StackPanel(), new StackPanel() };
        for (var i = 0; i < 2; i++)
        {
            izgara.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(sutunlar[i], i);
            izgara.Children.Add(sutunlar[i]);
        }
        var n = 0;
        foreach (var pano in App.Davranis.PanoOzeller.Values)
        {
            UIElement kutu;
            try { kutu = pano(App) as UIElement ?? Kabuk.Yazi(null); }
            catch (Exception e) { kutu = Kabuk.Yazi(e.Message); }
            sutunlar[n++ % 2].Children.Add(new Border { Child = kutu, Margin = new Thickness(0, 0, 16, 16) });
        }
        return new Sahne("Pano", App.Ayar("firma_adi", null)?.ToString(), [], izgara);
    }, false);

    internal void SayfaAc(string kod, bool rapor, SayfaBaglami b)
    {
        Func<Sahne> ciz = null!;
        ciz = () => Sahne.Sonuctan((rapor ? App.Davranis.Raporlar : App.Davranis.Sayfalar)[kod](App, b), Kabuk.Etiket(kod));
        b.Yenileyici = () => { if (guncel?.Ciz == ciz) Ciz(); };
        Git(ciz, true);
    }

    internal void ListeAc(string tablo, Kosul? filtre) => Git(() =>
    {
        var v = App.Varlik(tablo);
        var kosul = filtre;
        if (App.Davranis.ListeKosullari.TryGetValue(tablo, out var lk) && lk(App) is { } ek) kosul = kosul == null ? ek : kosul + ek;
        var kayitlar = App.Listele(tablo, kosul, "id DESC", 500);
        var alanlar = v.Alanlar.Take(7).ToList();
        if (kayitlar.Count > 0) alanlar.AddRange(Sanallar(v, kayitlar[0]));
        var renk = App.Davranis.SatirRenkleri.GetValueOrDefault(tablo);
        var grid = Izgara(tablo, alanlar, kayitlar, renk);
        grid.LoadingRow += (_, e) =>
        {
            // The row colour ("kirmizi", "sari", …) as a light tint; "gri" as the muted card colour.
            var r = (e.Row.Item as ListeSatiri)?.Renk;
            if (r == null) e.Row.ClearValue(BackgroundProperty);
            else if (r == "gri") e.Row.SetResourceReference(BackgroundProperty, "CardAltBrush");
            else e.Row.Background = Tema.Firca(Tema.Acik(Tema.Renk(r), 0.2));
        };
        // Only a double click on a row opens it (not one on the header, the scroll bar or below the rows).
        grid.MouseDoubleClick += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is DataGridRow { Item: ListeSatiri s }) KayitAc(tablo, s.Id);
        };

        var aks = new List<UIElement>();
        if (App.Kimlik.Izin(tablo, "yaz")) aks.Add(Kabuk.Dugme("Yeni", "ana", "ekle", () => Gezgin.YeniKayit(tablo, new { })));
        return new Sahne(v.Etiket, kayitlar.Count + " kayıt" + (kayitlar.Count == 500 ? " (son 500)" : ""), aks, grid);
    }, false);

    /// <summary>A read-only table of the fields, a row per record.</summary>
    DataGrid Izgara(string tablo, List<AlanBilgisi> alanlar, List<Kayit> kayitlar, Func<Kayit, Uygulama, string?>? renk = null)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserSortColumns = false, HeadersVisibility = DataGridHeadersVisibility.Column,
            SelectionMode = DataGridSelectionMode.Single, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
        };
        for (var i = 0; i < alanlar.Count; i++)
            grid.Columns.Add(new DataGridTextColumn { Header = alanlar[i].Etiket, Binding = new System.Windows.Data.Binding($"Hucreler[{i}]") });
        grid.ItemsSource = kayitlar.Select(k => new ListeSatiri(k.Id, alanlar.Select(a => Kabuk.Goster(App, tablo, a, k[a.Ad])).ToArray(), renk?.Invoke(k, App))).ToList();
        return grid;
    }

    internal void KayitAc(string tablo, long id) => Git(() =>
    {
        var k = App.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        var v = App.Varlik(tablo);
        var d = App.Davranis;
        var aks = new List<UIElement>();
        if (App.Kimlik.Izin(tablo, "yaz"))
        {
            aks.Add(Kabuk.Dugme("Düzenle", "ikincil", "duzenle", () => Gezgin.Duzenle(tablo, id)));
            aks.Add(Kabuk.Dugme("Sil", "hayalet", "sil", () =>
            {
                if (!Ileti.Sor(App.GorunumAdi(tablo, id) + " silinsin mi?", "Sil", "Sil") || !KayitIslemleri.Dene(App, () => App.Sil(tablo, id))) return;
                KayitIslemleri.Duyur(tablo, id);
                Geri();
            }));
        }
        for (var i = 0; i < v.Islemler.Count; i++)
        {
            var (ad, sayfa) = v.Islemler[i];
            if (sayfa == null || d.IslemKosullari.TryGetValue((tablo, i), out var kosul) && !kosul(k, App)) continue;
            aks.Add(Kabuk.Dugme(ad, "ana", "ileri", () => SayfaAc(sayfa, false, new SayfaBaglami { Varlik = tablo, Id = id })));
        }
        foreach (var (sablon, belge) in App.Belgeler)
            if (belge.Tablo == tablo && (!d.BelgeKosullari.TryGetValue(sablon, out var bk) || bk(k, App)))
                aks.Add(Kabuk.Dugme(belge.Baslik, "hayalet", "belge", () => Gezgin.Yazdir(tablo, id, sablon)));

        var govde = new StackPanel();
        if (d.DetayEkler.TryGetValue(tablo, out var detay) && detay(k, App) is UIElement ek)
            govde.Children.Add(new Border { Child = ek, Margin = new Thickness(0, 0, 0, 16) });
        var alanlar = new Grid();
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        alanlar.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var a in v.Alanlar.Concat(Sanallar(v, k)))
        {
            var deger = Kabuk.Goster(App, tablo, a, k[a.Ad]);
            UIElement hucre = Kabuk.Yazi(deger);
            if (a.Tip == "ref" && a.Tablo is { } rt && k.Tam(a.Ad) is > 0 and var rid) hucre = Ui.Baglanti(deger, () => KayitAc(rt, rid));
            var satir = alanlar.RowDefinitions.Count;
            alanlar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Kabuk.Yazi(a.Etiket, soluk: true);
            Grid.SetRow(etiket, satir);
            Grid.SetRow(hucre, satir);
            Grid.SetColumn(hucre, 1);
            alanlar.Children.Add(etiket);
            alanlar.Children.Add(hucre);
        }
        govde.Children.Add(alanlar);
        if (v.KalemTablosu is { } kt)
        {
            govde.Children.Add(new TextBlock { Text = App.Varlik(kt).Etiket, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 4) });
            govde.Children.Add(Izgara(kt, App.Varlik(kt).Alanlar.Where(a => a.Ad != v.KalemFk).ToList(), App.Kalemler(tablo, id)));
        }
        return new Sahne(App.GorunumAdi(tablo, id), v.Etiket, aks, govde);
    }, false);

    /// <summary>Virtual fields: what the record carries under names the schema does not list.</summary>
    static IEnumerable<AlanBilgisi> Sanallar(VarlikBilgisi v, Kayit k)
        => k.Keys.Where(a => a is not ("id" or "olusturma" or "guncelleme" or "kaydeden") && v.Alanlar.All(x => x.Ad != a)).Select(v.Alan);

    sealed record ListeSatiri(long Id, string[] Hucreler, string? Renk);
}

/// <summary>The plain edit form behind Gezgin.YeniKayit and Gezgin.Duzenle.</summary>
internal static class KayitFormu
{
    /// <summary>Shows the form (id 0 = new record, prefilled from onDeger); the saved id, or null when cancelled.</summary>
    internal static long? Goster(Uygulama app, string tablo, long id, Kayit? onDeger)
    {
        var v = app.Varlik(tablo);
        var mevcut = id == 0 ? new Kayit() : app.Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı.");
        var ilk = onDeger ?? mevcut;
        var izgara = new Grid { Margin = new Thickness(20) };
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition());
        var okuyucular = new List<(AlanBilgisi Alan, string Eski, Func<object?> Oku)>();
        foreach (var a in v.Alanlar)
        {
            var (kontrol, oku) = Kontrol(app, a, ilk[a.Ad]);
            var satir = izgara.RowDefinitions.Count;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Kabuk.Yazi(a.Etiket, ust: 4);
            kontrol.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(etiket, satir);
            Grid.SetRow(kontrol, satir);
            Grid.SetColumn(kontrol, 1);
            izgara.Children.Add(etiket);
            izgara.Children.Add(kontrol);
            okuyucular.Add((a, Kabuk.Metin(mevcut[a.Ad]), oku));
        }
        (FrameworkElement? kalemPaneli, Func<List<Kayit>?>? kalemler) = v.KalemTablosu == null ? (null, null) : Kalemler(app, v, id);

        var w = new Window
        {
            Title = (id == 0 ? "Yeni " : "Düzenle: ") + (id == 0 ? v.Etiket : app.GorunumAdi(tablo, id)),
            Width = kalemPaneli == null ? 640 : 1100, Height = 720, Owner = Gezgin.Pencere, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        long? sonuc = null;
        var kaydet = Kabuk.Dugme("Kaydet", "ana", "kaydet", () =>
        {
            // Only fields that differ from the stored record are written.
            if (KayitIslemleri.Dene(app, () =>
            {
                var k = new Kayit();
                foreach (var (a, eski, oku) in okuyucular)
                    if (oku() is var deger && Kabuk.Metin(deger) != eski) k[a.Ad] = deger;
                sonuc = app.Kaydet(tablo, k, id == 0 ? null : id, kalemler?.Invoke());
            }))
            {
                KayitIslemleri.Duyur(tablo, sonuc ?? 0);
                w.DialogResult = true;
            }
        });
        kaydet.IsDefault = true;
        var vazgec = Kabuk.Dugme("Vazgeç", "hayalet", "kapat", () => { });
        vazgec.IsCancel = true;
        vazgec.Margin = new Thickness(8, 0, 0, 0);
        var alt = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(20, 8, 20, 16), Children = { kaydet, vazgec } };
        var kok = new DockPanel();
        DockPanel.SetDock(alt, Dock.Bottom);
        kok.Children.Add(alt);
        kok.Children.Add(new ScrollViewer { Content = new StackPanel { Children = { izgara, kalemPaneli ?? new StackPanel() } }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        w.Content = kok;
        return w.ShowDialog() == true ? sonuc : null;
    }

    /// <summary>
    /// The lines under the fields: a row of inputs per line (formula and computed fields shown, not typed), with add
    /// and remove. The reader gives the lines to save (a line list replaces the saved lines), or null when unchanged.
    /// </summary>
    static (FrameworkElement, Func<List<Kayit>?>) Kalemler(Uygulama app, VarlikBilgisi v, long id)
    {
        var kt = v.KalemTablosu!;
        var alanlar = app.Varlik(kt).Alanlar.Where(a => a.Ad != v.KalemFk).ToList();
        var satirlar = new StackPanel();
        Grid.SetIsSharedSizeScope(satirlar, true);
        var okuyucular = new List<(long Id, List<(AlanBilgisi Alan, string Eski, Func<object?> Oku)> Alanlar)>();
        Grid Satir(IEnumerable<FrameworkElement> hucreler)
        {
            var g = new Grid();
            foreach (var h in hucreler)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "k" + g.Children.Count });
                h.Margin = new Thickness(0, 2, 6, 2);
                Grid.SetColumn(h, g.Children.Count);
                g.Children.Add(h);
            }
            satirlar.Children.Add(g);
            return g;
        }
        void Ekle(Kayit s)
        {
            var satir = (Id: s.Id, Alanlar: new List<(AlanBilgisi Alan, string Eski, Func<object?> Oku)>());
            var hucreler = new List<FrameworkElement>();
            foreach (var a in alanlar)
            {
                if (a.Formul != null || a.Hesap) { hucreler.Add(Kabuk.Yazi(Kabuk.Goster(app, kt, a, s[a.Ad]))); continue; }
                var (kontrol, oku) = Kontrol(app, a, s[a.Ad]);
                kontrol.MinWidth = 70;
                hucreler.Add(kontrol);
                satir.Alanlar.Add((a, Kabuk.Metin(s[a.Ad]), oku));
            }
            Grid g = null!;
            hucreler.Add((FrameworkElement)Ui.SimgeButon("sil", "Kalemi çıkar", () => { satirlar.Children.Remove(g); okuyucular.Remove(satir); }));
            g = Satir(hucreler);
            okuyucular.Add(satir);
        }
        Satir(alanlar.Select(a => (FrameworkElement)Kabuk.Yazi(a.Etiket, soluk: true)));
        var kayitli = id == 0 ? new List<Kayit>() : app.Kalemler(v.Ad, id);
        foreach (var s in kayitli) Ekle(s);
        var ekle = Kabuk.Dugme("Kalem ekle", "ikincil", "ekle", () => Ekle(new Kayit()));
        ekle.HorizontalAlignment = HorizontalAlignment.Left;
        var panel = new StackPanel
        {
            Margin = new Thickness(20, 0, 20, 0),
            Children =
            {
                new TextBlock { Text = app.Varlik(kt).Etiket, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) },
                new ScrollViewer { Content = satirlar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled },
                ekle,
            },
        };
        return (panel, () =>
        {
            var degisti = okuyucular.Count != kayitli.Count || okuyucular.Any(r => r.Id == 0 || r.Alanlar.Any(x => Kabuk.Metin(x.Oku()) != x.Eski));
            if (!degisti) return null;
            return okuyucular.Select(r =>
            {
                var s = new Kayit();
                if (r.Id > 0) s["id"] = r.Id;
                foreach (var (a, _, oku) in r.Alanlar) s[a.Ad] = oku();
                return s;
            }).ToList();
        });
    }

    static (FrameworkElement, Func<object?>) Kontrol(Uygulama app, AlanBilgisi a, object? deger)
    {
        var metin = Kabuk.Metin(deger);
        if (a.Secenekler.Count > 0 || a.Tip is "bool" or "ref")
        {
            var c = new ComboBox();
            c.Items.Add(new ComboBoxItem { Content = "—" });
            IEnumerable<(object Deger, string Ad)> secenekler = a.Secenekler.Count > 0 ? a.Secenekler.Select(kv => ((object)kv.Key, kv.Value))
                : a.Tip == "bool" ? [(1L, "Evet"), (0L, "Hayır")]
                : app.Listele(a.Tablo!, null, "id ASC", 2000).Select(r => ((object)r.Id, app.GorunumAdi(a.Tablo!, r.Id)));
            foreach (var (d, ad) in secenekler)
            {
                var oge = new ComboBoxItem { Content = ad, Tag = d };
                c.Items.Add(oge);
                if (Kabuk.Metin(d) == metin) c.SelectedItem = oge;
            }
            if (c.SelectedItem == null) c.SelectedIndex = 0;
            return (c, () => Donustur((c.SelectedItem as ComboBoxItem)?.Tag is { } t ? Kabuk.Metin(t) : null, a));
        }
        var kutu = new TextBox { Text = metin, Padding = new Thickness(3), TextWrapping = TextWrapping.Wrap, AcceptsReturn = a.Tip == "metin" && metin.Contains('\n') };
        return (kutu, () => Donustur(kutu.Text, a));
    }

    /// <summary>Typed text as the column's value: null when empty; a Hata when it is not a number or a date.</summary>
    static object? Donustur(string? s, AlanBilgisi a)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        return a.Tip switch
        {
            "tam" or "bool" or "ref" => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : throw new Hata(a.Etiket + ": tam sayı girin."),
            "ondalik" => decimal.TryParse(s.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : throw new Hata(a.Etiket + ": sayı girin."),
            "tarih" => Alan.TarihCoz(s) ?? throw new Hata(a.Etiket + ": tarihi gg.aa.yyyy ya da yyyy-aa-gg yazın."),
            "tarihsaat" => Cevir.Tarih(s)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? throw new Hata(a.Etiket + ": tarih ve saati gg.aa.yyyy ss:dd ya da yyyy-aa-gg ss:dd yazın."),
            _ => s,
        };
    }
}
