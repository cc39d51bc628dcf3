/*
 * Builds a WPF operations-plan page that places planned tasks against vehicles and team leaders.
 * It shows either an hour grid for one day or a per-day count table for a week, plus a side panel
 * and, in day view only, daily work orders grouped by team leader. Ciz reads the day, view and
 * selected task from the page context parameters. Every navigation goes through the local Git
 * action, which rewrites those parameters and refreshes the page, so the page keeps no other state
 * between draws. In the day grid a user clicks a task to select it, then clicks a vehicle or
 * leader row to save that resource's id on the selected task.
 */
namespace RaldaRix;

using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

/// <summary>
/// Operasyon planı: ekip ve araç × saat ızgarası, görev önerileri, iş emri.
/// </summary>
public static class OperasyonPlaniSayfasi
{
    /// <summary>
    /// SonSaat is exclusive, so the grid has 18 hour columns for hours 6 to 23, each SaatGenisligi
    /// pixels wide; task times are clipped to 06:00–24:00.
    /// </summary>
    const int IlkSaat = 6, SonSaat = 24;
    const double SaatGenisligi = 42;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Falls back to today when the "gun" parameter is missing or does not resolve to a date;
        // gun is later parsed with the exact yyyy-MM-dd format, so it must be in that form.
        string gun = Alan.TarihCoz(Ed.Metin(b.Al("gun"))) ?? Tr.Bugun();
        bool hafta = b.Al("gorunum") == "hafta";
        // A value of 0 means no task is selected, and a non-numeric parameter is treated the same
        // way.
        long secili = Cevir.SayisalMi(b.Al("gorev")) ? Cevir.Tam(b.Al("gorev")) : 0;
        // When the page is opened for a rental with no explicit day, it jumps to the rental's
        // setup start day; the length-10 check keeps the current day unless that value yields a
        // full yyyy-MM-dd day string.
        if (b.Varlik == "kiralama" && b.Id is { } kid && app.Bul("kiralama", kid) is { } kr && b.Al("gun") == null)
        {
            gun = Ed.Gun(kr["kurulum_bas"]).Length == 10 ? Ed.Gun(kr["kurulum_bas"]) : gun;
        }
        // This permission gates row assignment, the Oluştur buttons and the assignment-removal
        // link; without it the page is read-only.
        bool yaz = app.Kimlik.Izin("gorev_plani", "yaz");

        // Rebuilds the parameters from scratch with only gun, gorunum and gorev; a null argument
        // keeps the current value, so Git(null, "hafta", null) switches to week view and keeps the
        // day and selection. Day view is the default, so gorunum is written only for the week
        // view, and gorev is dropped when the resulting id is not positive.
        Action<string?, string?, long?> Git = (yeniGun, gorunum, gorev) =>
        {
            b.Parametreler.Clear();
            b.Parametreler["gun"] = yeniGun ?? gun;
            if ((gorunum ?? (hafta ? "hafta" : "gun")) == "hafta") b.Parametreler["gorunum"] = "hafta";
            long g = gorev ?? secili;
            if (g > 0) b.Parametreler["gorev"] = g.ToString(Ed.Inv);
            b.Yenile();
        };

        TarihAlani tarih = Ui.Tarih(null, DateTime.ParseExact(gun, "yyyy-MM-dd", Ed.Inv));
        tarih.Width = 150;
        // Deger can be null when the field is cleared, and no navigation happens in that case.
        tarih.Degisti += (_, _) => { if (tarih.Deger is { } d) Git(d.ToString("yyyy-MM-dd", Ed.Inv), null, null); };
        // Previous and next move by seven days in week view and by one day in day view, and Bugün
        // keeps the current view.
        System.Windows.Controls.Border denetim = Ui.Kart(Ui.Yatay(10,
            Ui.SimgeButon("geri", "Önceki", () => Git(Ed.GunEkle(gun, hafta ? -7 : -1), null, null)),
            tarih,
            Ui.SimgeButon("ileri", "Sonraki", () => Git(Ed.GunEkle(gun, hafta ? 7 : 1), null, null)),
            Ui.Buton("Bugün", "hayalet", "takvim", () => Git(Tr.Bugun(), null, null)),
            Ui.Segment(new (string, bool, Action)[]
            {
                ("Gün", !hafta, () => Git(null, "gun", null)),
                ("Hafta", hafta, () => Git(null, "hafta", null)),
            })));

        // Three columns: a flexible grid area of at least 320 px, a 16 px gap and a fixed 360 px
        // side panel.
        System.Windows.Controls.Grid govde = new() { ColumnDefinitions =
        {
            new() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 320 },
            new() { Width = new System.Windows.GridLength(16) },
            new() { Width = new System.Windows.GridLength(360) },
        } };
        // In week view, a day link opens that day in day view and keeps the selection; in day
        // view, a task click changes only the selected task.
        System.Windows.FrameworkElement izgara = hafta
            ? (System.Windows.FrameworkElement)HaftaGorunumu(app, gun, g => Git(g, "gun", null))
            : (System.Windows.FrameworkElement)GunIzgarasi(app, gun, secili, yaz, b, id => Git(null, null, id));
        izgara.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        // The side panel passes both a day and a task id, so picking an unassigned task on another
        // day also moves the grid to that day.
        System.Windows.FrameworkElement yan = (System.Windows.FrameworkElement)YanPanel(app, gun, secili, yaz, b, (g, id) => Git(g, null, id));
        yan.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        govde.Children.Add(izgara);
        System.Windows.Controls.Grid.SetColumn(yan, 2);
        govde.Children.Add(yan);

        Yigin r = Ui.Dikey(16, denetim, govde);
        if (!hafta) r.Children.Add(IsEmirleri(app, gun));

        return new SayfaIcerigi(r, "Ekip ve araç operasyon planı")
        {
            AltBaslik = hafta ? Tr.TarihBicim(Ed.HaftaBasi(gun)) + " haftası"
                              : Tr.TarihUzun(gun, true),
        };
    }

    /// <summary>
    /// Returns non-cancelled tasks that overlap the days from bas to bit inclusive: the start is
    /// before the day after bit and the end is after bas; for a single day D this means start &lt;
    /// D+1 and end &gt; D.
    /// </summary>
    static List<Kayit> Gorevler(Uygulama app, string bas, string bit)
    {
        return app.Listele("gorev_plani", new Kosul
        {
            ["baslangic <"] = Ed.GunEkle(bit, 1), ["bitis >"] = bas, ["durum !="] = "iptal",
        }, "baslangic ASC");
    }

    /// <summary>
    /// Only active staff in these five roles are listed, and all of them appear under the "Ekip
    /// liderleri" rows and week rows even when their role is driver or technician.
    /// </summary>
    static List<Kayit> Liderler(Uygulama app)
    {
        return app.Listele("personel", new Kosul
        {
            ["aktif"] = 1,
            ["gorev"] = new[] { "ekip_lideri", "sofor", "ses_teknisyeni", "isik_teknisyeni", "led_goruntu_teknisyeni" },
        }, "ad_soyad ASC");
    }

    /// <summary>
    /// Returns a resource key used with SetResourceReference; both transport types share one
    /// colour, and unknown types fall back to the card background.
    /// </summary>
    static string Renk(string tur) => tur switch
    {
        "kurulum" => "PurpleLightBrush",
        "sokum" => "WarnLightBrush",
        "teknik_operasyon" => "DangerLightBrush",
        "nakliye_teslim" or "nakliye_donus" => "InfoLightBrush",
        _ => "CardAltBrush",
    };

    // -------- Günlük ızgara --------

    static System.Windows.UIElement GunIzgarasi(Uygulama app, string gun, long secili, bool yaz, SayfaBaglami b, Action<long> sec)
    {
        // Tasks are loaded once for the day and filtered in memory for each resource row.
        List<Kayit> gorevler = Gorevler(app, gun, gun);
        List<Kayit> araclar = app.Listele("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC");
        List<Kayit> liderler = Liderler(app);
        System.Windows.Controls.Grid izgara = new() { SnapsToDevicePixels = true };
        // Column 0 holds the 190 px row labels, so hour s sits in column s - IlkSaat + 1, e.g.
        // hour 9 is column 4.
        izgara.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(190) });
        for (int s = IlkSaat; s < SonSaat; s++) izgara.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(SaatGenisligi) });
        izgara.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(26) });
        for (int s = IlkSaat; s < SonSaat; s++)
        {
            System.Windows.Controls.TextBlock saat = Ui.Yazi(s.ToString("00", Ed.Inv), true, 11);
            System.Windows.Controls.Grid.SetColumn(saat, s - IlkSaat + 1);
            izgara.Children.Add(saat);
        }

        // The selected task is reloaded by id, so it can be assigned from this grid even when it
        // starts on another day.
        Kayit? seciliGorev = secili == 0 ? null : app.Bul("gorev_plani", secili);
        // The next free row index, shared by BolumBasligi and SatirCiz; row 0 is the hour header.
        int satir = 1;

        void BolumBasligi(string metin)
        {
            izgara.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(28) });
            System.Windows.Controls.TextBlock b = Ui.UstBaslik(metin);
            b.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            System.Windows.Controls.Grid.SetRow(b, satir);
            System.Windows.Controls.Grid.SetColumnSpan(b, SonSaat - IlkSaat + 1);
            izgara.Children.Add(b);
            satir++;
        }

        // ata is null without write permission, and the row becomes clickable only when ata is
        // given and a task is selected.
        void SatirCiz(string ad, string alt, IEnumerable<Kayit> kendi, Action? ata)
        {
            izgara.RowDefinitions.Add(new() { Height = new System.Windows.GridLength(40) });

            // Kaynak satırının tamamı için çerçeveli zemin; tıklanır durumdayken işaretleyici gösterilir.
            System.Windows.Controls.Border zemin = new()
            {
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
                Background = System.Windows.Media.Brushes.Transparent,
            };
            zemin.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
            if (ata != null && seciliGorev != null)
            {
                zemin.Cursor = System.Windows.Input.Cursors.Hand;
                zemin.ToolTip = seciliGorev.Metin("gorev_no") + " görevini buraya ata";
                zemin.MouseLeftButtonUp += (_, _) => ata();
            }
            System.Windows.Controls.Grid.SetRow(zemin, satir);
            System.Windows.Controls.Grid.SetColumnSpan(zemin, SonSaat - IlkSaat + 1);
            izgara.Children.Add(zemin);

            System.Windows.Controls.StackPanel etiket = Ui.IkiSatir(ad, alt);
            etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // The label ignores hit testing so clicks on it reach the row background beneath and
            // trigger the assignment.
            etiket.IsHitTestVisible = false;
            System.Windows.Controls.Grid.SetRow(etiket, satir);
            izgara.Children.Add(etiket);

            foreach (Kayit g in kendi)
            {
                // A task with no start is drawn from the current time, and one with no end is
                // drawn as one hour long.
                DateTime bas = Cevir.Tarih(g["baslangic"]) ?? Saat.Simdi;
                DateTime bit = Cevir.Tarih(g["bitis"]) ?? bas.AddHours(1);
                DateTime gunTarih = DateTime.ParseExact(gun, "yyyy-MM-dd", Ed.Inv);
                // Converts times to fractional hours clipped to the grid: a task that began on an
                // earlier day starts at 6 and one ending on a later day runs to 24, so 09:30–11:15
                // on the shown day gives 9.5 to 11.25.
                double bas2 = Math.Max(IlkSaat, bas.Date < gunTarih ? IlkSaat : bas.Hour + bas.Minute / 60.0);
                double bit2 = Math.Min(SonSaat, bit.Date > gunTarih ? SonSaat : bit.Hour + bit.Minute / 60.0);
                // A zero or negative span, such as a task ending before 06:00 on the same day, is
                // widened to half an hour so it stays visible.
                if (bit2 <= bas2) bit2 = Math.Min(SonSaat, bas2 + 0.5);

                // The block sits in the column of floor(bas2), shifted by the fractional hour; for
                // 9.5–11.25 this gives column 4, a left margin of 21, a width of 1.75 × 42 − 2 =
                // 71.5 and a span of 12 − 9 = 3 columns, and the width never drops below 24 px.
                System.Windows.Controls.Border gorevParca = new()
                {
                    CornerRadius = new System.Windows.CornerRadius(5),
                    Margin = new System.Windows.Thickness((bas2 - Math.Floor(bas2)) * SaatGenisligi, 4, 2, 4),
                    BorderThickness = new System.Windows.Thickness(g.Id == secili ? 2 : 1),
                    Width = Math.Max(24, (bit2 - bas2) * SaatGenisligi - 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = g.Metin("gorev_no") + " · " + app.Goster("gorev_plani", "tur", g["tur"])
                        + "\n" + Tr.TarihSaatBicim(g["baslangic"]) + " – " + Tr.TarihSaatBicim(g["bitis"])
                        + "\n" + Ed.Ad(app, "kiralama", g["kiralama_id"]),
                };
                gorevParca.Child = Ui.Yazi(app.Goster("gorev_plani", "tur", g["tur"]) + " · " + Ed.Ad(app, "mekan", g["mekan_id"]), false, 11);
                gorevParca.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, Renk(g.Metin("tur")));
                gorevParca.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, g.Id == secili ? "AccentBrush" : "LineStrongBrush");
                long gid = g.Id;
                // Marking the click handled stops it from reaching the row background, so clicking
                // a block selects that task instead of assigning the current selection to the row.
                gorevParca.MouseLeftButtonUp += (_, e) => { e.Handled = true; sec(gid); };
                System.Windows.Controls.Grid.SetRow(gorevParca, satir);
                System.Windows.Controls.Grid.SetColumn(gorevParca, (int)Math.Floor(bas2) - IlkSaat + 1);
                System.Windows.Controls.Grid.SetColumnSpan(gorevParca, Math.Max(1, (int)Math.Ceiling(bit2) - (int)Math.Floor(bas2)));
                izgara.Children.Add(gorevParca);
            }
            satir++;
        }

        // Saves only the clicked field, so assigning a vehicle leaves the leader unchanged and
        // vice versa; the change is announced and the page redrawn only when the save succeeds.
        void AtamaEt(string alan, long deger)
        {
            if (seciliGorev == null || !yaz) return;
            if (KayitIslemleri.Dene(app, () => app.Kaydet("gorev_plani", new Kayit { [alan] = deger }, seciliGorev.Id)))
            {
                KayitIslemleri.Duyur("gorev_plani", seciliGorev.Id);
                app.Bildir("basari", seciliGorev.Metin("gorev_no") + " atandı.");
                b.Yenile();
            }
        }

        BolumBasligi("Araçlar");
        foreach (Kayit a in araclar)
        {
            // One row per active vehicle, ordered by plate, showing the tasks whose arac_id
            // matches that vehicle.
            SatirCiz(a.Metin("plaka"), app.Goster("arac", "tip", a["tip"]) + " · " + Tr.SayiBicim(a.Ondalik("kapasite_kg"), 0) + " kg",
                gorevler.Where(x => x.Tam("arac_id") == a.Id), yaz ? () => AtamaEt("arac_id", a.Id) : null);
        }
        BolumBasligi("Ekip liderleri");
        foreach (Kayit p in liderler)
        {
            SatirCiz(p.Metin("ad_soyad"), app.Goster("personel", "gorev", p["gorev"]),
                gorevler.Where(x => x.Tam("ekip_lideri_id") == p.Id), yaz ? () => AtamaEt("ekip_lideri_id", p.Id) : null);
        }

        // The hint switches to an instruction naming the selected task once a task is selected and
        // the user may write.
        System.Windows.UIElement ipucu = seciliGorev != null && yaz
            ? Ui.Uyari(seciliGorev.Metin("gorev_no") + " seçili: atamak için araç ya da ekip lideri satırına tıklayın.", "bilgi")
            : Ui.Ipucu("Bir göreve tıklayın, sonra atanacağı araç ya da ekip lideri satırına tıklayın.");
        // The header count includes every task of the day, including tasks whose vehicle or leader
        // has no row here.
        return Ui.Kart(Ui.Dikey(10, ipucu, Ui.YatayKaydirici(izgara)), "Araç ve ekip × saat", null, gorevler.Count + " görev");
    }

    // -------- Haftalık özet --------

    static System.Windows.UIElement HaftaGorunumu(Uygulama app, string gun, Action<string> gunAc)
    {
        // The week runs seven consecutive days from HaftaBasi, and tasks overlapping any of them
        // are loaded once.
        string bas = Ed.HaftaBasi(gun);
        List<string> gunler = Enumerable.Range(0, 7).Select(i => Ed.GunEkle(bas, i)).ToList();
        List<Kayit> gorevler = Gorevler(app, bas, gunler[^1]);

        List<IEnumerable<object>> satirlar = new();
        List<Kayit> araclar = app.Listele("arac", new Kosul { ["aktif"] = 1 }, "plaka ASC");
        // Vehicles come first, then leaders, and each row carries the field name it is matched on.
        foreach ((string ad, string alan, long deger) in araclar.Select(a => (a.Metin("plaka"), "arac_id", a.Id))
            .Concat(Liderler(app).Select(p => (p.Metin("ad_soyad"), "ekip_lideri_id", p.Id))))
        {
            List<object> satir = new() { Ui.IkiSatir(ad, alan == "arac_id" ? "araç" : "ekip lideri") };
            foreach (string d in gunler)
            {
                // A task is counted only on its start day, so a multi-day task appears once, and
                // more than two tasks in a cell shows an orange badge.
                List<Kayit> kendi = gorevler.Where(x => x.Tam(alan) == deger && Ed.Gun(x["baslangic"]) == d).ToList();
                satir.Add(kendi.Count == 0 ? "—" : Ui.Rozet(kendi.Count + " görev", kendi.Count > 2 ? "turuncu" : "mavi"));
            }
            satirlar.Add(satir);
        }
        // Counts tasks with no team leader, even if a vehicle is set; this row is inserted above
        // all resource rows.
        List<object> atanmamis = new() { Ui.Kalin("Atanmamış") };
        foreach (string d in gunler)
        {
            int adet = gorevler.Count(x => Ed.Gun(x["baslangic"]) == d && Cevir.Bos(x["ekip_lideri_id"]));
            atanmamis.Add(adet == 0 ? "—" : Ui.Rozet(adet.ToString(Ed.Inv), "kirmizi"));
        }
        satirlar.Insert(0, atanmamis);

        List<TabloSutunu> sutunlar = new() { new("Kaynak", false, "2*", 150) };
        // Column headers are the first three letters of the weekday name followed by the day.month
        // date.
        sutunlar.AddRange(gunler.Select(d => new TabloSutunu(Tr.GunAdi(Tr.IsoGun(DateTime.ParseExact(d, "yyyy-MM-dd", Ed.Inv))).Substring(0, 3)
            + " " + Tr.PhpTarih("d.m", Cevir.Tarih(d)), false, "*", 80)));
        TabloGorunumu tablo = Ui.Tablo(sutunlar, satirlar, null, null, "Kaynak tanımlı değil.", false, null, true);

        // One link per day under the table opens that day in day view.
        return Ui.Kart(Ui.Dikey(10, tablo,
            Ui.Yatay(6, gunler.Select(d => (System.Windows.UIElement)Ui.Baglanti(Tr.PhpTarih("d.m", Cevir.Tarih(d)) + " gününü aç", () => gunAc(d))).ToArray())),
            "Hafta özeti", null, gorevler.Count + " görev");
    }

    // -------- Yan panel: seçili görev, atanmamış görevler, görevi eksik kesin siparişler --------

    static System.Windows.UIElement YanPanel(Uygulama app, string gun, long secili, bool yaz, SayfaBaglami b, Action<string, long> sec)
    {
        Yigin r = Ui.Dikey(16);

        // The selected-task card is shown only if the id still resolves to a record.
        if (secili > 0 && app.Bul("gorev_plani", secili) is { } g)
        {
            r.Children.Add(GorevKarti(app, g, yaz, b));
        }

        // Unassigned means no team leader and a status other than cancelled or completed, starting
        // from the day before gun up to seven days after it, at most 15 rows; clicking a row opens
        // the task's start day with the task selected.
        List<Kayit> atanmamis = app.Listele("gorev_plani", new Kosul
        {
            ["ekip_lideri_id"] = null,
            ["durum not in"] = new[] { "iptal", "tamamlandi" },
            ["baslangic >="] = Ed.GunEkle(gun, -1), ["baslangic <"] = Ed.GunEkle(gun, 8),
        }, "baslangic ASC", 15);
        r.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[] { new("Görev"), new("Başlangıç", false, "Auto") },
            atanmamis.Select(x => new object[]
            {
                Ui.IkiSatir(app.Goster("gorev_plani", "tur", x["tur"]) + " · " + x.Metin("gorev_no"), Ed.Ad(app, "mekan", x["mekan_id"])),
                Tr.TarihSaatBicim(x["baslangic"]),
            }), null, i => sec(Ed.Gun(atanmamis[i]["baslangic"]), atanmamis[i].Id),
            "Atanmamış görev yok."), "Atanmamış görevler", null, "ekip lideri yok"));

        // Takes up to 30 firm or preparing rentals whose setup starts from the day before gun
        // through 14 days after it, computes suggestions for each, keeps those with at least one
        // suggestion and shows at most 8.
        List<(Kayit Kayit, List<Ed.GorevOnerisi> Oneriler)> oneriler = app.Listele("kiralama", new Kosul
        {
            ["durum"] = new[] { "kesin", "hazirlaniyor" },
            ["kurulum_bas >="] = Ed.GunEkle(gun, -1), ["kurulum_bas <"] = Ed.GunEkle(gun, 15),
        }, "kurulum_bas ASC", 30).Select(k => (k, Ed.GorevOnerileri(app, k))).Where(x => x.Item2.Count > 0).Take(8).ToList();
        r.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new("Kesin sipariş"),
            new("Öneri", false, "Auto"),
            new("", false, "Auto"),
        }, oneriler.Select(x => new object[]
        {
            Ui.IkiSatir(x.Kayit.Metin("kiralama_no") + " · " + x.Kayit.Metin("etkinlik_adi"), Tr.TarihSaatBicim(x.Kayit["kurulum_bas"])),
            x.Oneriler.Count + " görev",
            yaz ? Ui.Buton("Oluştur", "ikincil", "ekle", () =>
            {
                // Creates the suggested tasks for this rental, then announces a table-wide change
                // without an id and redraws the page.
                if (KayitIslemleri.Dene(app, () => Ed.GorevleriOlustur(app, x.Kayit.Id)))
                {
                    KayitIslemleri.Duyur("gorev_plani");
                    b.Yenile();
                }
            }) : null,
        }), null, null, "Görevi eksik kesin sipariş yok."), "Görev önerileri (15 gün)"));
        return r;
    }

    static System.Windows.UIElement GorevKarti(Uygulama app, Kayit g, bool yaz, SayfaBaglami b)
    {
        Kayit? kiralama = Ed.Bul(app, "kiralama", g["kiralama_id"]);
        Kayit? lider = Ed.Bul(app, "personel", g["ekip_lideri_id"]);
        // Uses the first shipment record linked to the task to warn when its load needs more than
        // one trip.
        Kayit? sevk = app.Listele("sevk", new Kosul { ["gorev_plani_id"] = g.Id }, null, 1).FirstOrDefault();

        Yigin icerik = Ui.Dikey(8,
            Ui.TanimListesi(
                ("Tür", app.Goster("gorev_plani", "tur", g["tur"])),
                ("Saat", Tr.TarihSaatBicim(g["baslangic"]) + " – " + Tr.TarihSaatBicim(g["bitis"])),
                ("Kiralama", kiralama?.Metin("kiralama_no") ?? "—"),
                ("Mekan", Ed.Ad(app, "mekan", g["mekan_id"])),
                ("Araç", Ed.Ad(app, "arac", g["arac_id"])),
                ("Ekip lideri", Ed.Ad(app, "personel", g["ekip_lideri_id"])),
                ("Ekip", g.Tam("ekip_sayisi").ToString() + " kişi"),
                ("Tahmini süre", Tr.SayiBicim(g.Ondalik("tahmini_sure_saat"), 1) + " saat")));
        if (g.Metin("uyarilar").Length > 0) icerik.Children.Add(Ui.Uyari(g.Metin("uyarilar"), "uyari"));
        if (sevk != null && sevk.Tam("gerekli_sefer") > 1)
            icerik.Children.Add(Ui.Uyari("Yük " + Ed.Kg(sevk["toplam_kg"]) + "; seçili araçla " + sevk.Tam("gerekli_sefer").ToString() + " sefer gerekiyor.", "uyari"));

        long id = g.Id;
        icerik.Children.Add(Ui.Yatay(6,
            Ui.Buton("Aç", "ikincil", "duzenle", () => { if (Gezgin.Duzenle("gorev_plani", id)) b.Yenile(); }),
            Ui.Buton("İş emri", "hayalet", "belge", () => Gezgin.Yazdir("gorev_plani", id, "is-emri")),
            lider != null && lider.Metin("telefon").Length > 0
                ? Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(Ed.WhatsApp(lider.Metin("telefon"), Ed.IsEmriMetni(app, g))))
                : null!));
        // Removing an assignment clears both the vehicle and the leader and sets the status back
        // to planlandi; the link appears only when at least one of them is set.
        if (yaz && (!Cevir.Bos(g["arac_id"]) || !Cevir.Bos(g["ekip_lideri_id"])))
        {
            icerik.Children.Add(Ui.Baglanti("Atamayı kaldır", () =>
            {
                if (KayitIslemleri.Dene(app, () => app.Kaydet("gorev_plani", new Kayit { ["arac_id"] = null, ["ekip_lideri_id"] = null, ["durum"] = "planlandi" }, id)))
                    b.Yenile();
            }));
        }
        return Ui.Kart(icerik, "Seçili görev — " + g.Metin("gorev_no"));
    }

    static System.Windows.UIElement IsEmirleri(Uygulama app, string gun)
    {
        // Only the day's tasks with a team leader are listed, one table row per leader.
        List<Kayit> gorevler = Gorevler(app, gun, gun).Where(g => !Cevir.Bos(g["ekip_lideri_id"])).ToList();
        var gruplar = gorevler.GroupBy(g => g.Tam("ekip_lideri_id")).Select(gr =>
        {
            Kayit? lider = app.Bul("personel", gr.Key);
            // All of the leader's work-order texts are joined with blank lines, so WhatsApp sends
            // them in a single message.
            string metin = string.Join("\n\n", gr.Select(g => Ed.IsEmriMetni(app, g)));
            return (IEnumerable<object>)new object[]
            {
                Ui.IkiSatir(lider?.Metin("ad_soyad") ?? "—", Tr.TelefonBicim(lider?.Metin("telefon"))),
                string.Join(", ", gr.Select(g => g.Metin("gorev_no"))),
                Ui.Yatay(6,
                    Ui.Buton("PDF", "hayalet", "pdf", () => { foreach (Kayit g in gr) Gezgin.Yazdir("gorev_plani", g.Id, "is-emri"); }),
                    lider != null && lider.Metin("telefon").Length > 0
                        ? Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(Ed.WhatsApp(lider.Metin("telefon"), metin)))
                        : null!),
            };
        });
        return Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new("Ekip lideri"), new("Görevler", false, "2*"),
            new("Gönder", false, "Auto"),
        }, gruplar, null, null, "Bu gün için atanmış görev yok.")!, "Günlük iş emirleri");
    }
}
