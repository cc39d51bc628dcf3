/*
 * Builds the WPF summary panels shown beside a loaded record (customer, venue, product, set,
 * equipment unit, quote, rental, subrental, shipment, damage, task, vehicle, staff) and the
 * dashboard widgets. The public *Ozeti methods take the loaded Kayit and the Uygulama, read extra
 * figures through app.Db and app.Listele, and stack warnings, statistic boxes, button rows and
 * tables into one Ui.Bolum. Buttons that change data run through Dene, which wraps the change in
 * app.Db.Islem and announces and notifies only when it succeeds; other buttons only navigate or
 * print through Gezgin. The Pano* methods take no record: they query around the current day or
 * month and return one table, chart or grid, with row clicks mapped back to the list the rows were
 * built from. Optional parts are passed as null, and Kutular and Dugmeler filter them out before
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using CY.Belge;
using static CY.Arayuz.Ui;

namespace RaldaRix;

/// <summary>Kayıt özet kartları ve pano bileşenleri.</summary>
public static class EdArayuz
{
    /// <summary>Kaydı işlem içinde yazar; başarılıysa duyurur ve isteğe bağlı bildirim gösterir.</summary>
    public static bool Dene(Uygulama app, System.Action islem, string? varlik = null, long id = 0, string? basari = null)
    {
        // The write runs inside app.Db.Islem, and that whole call is handed to
        // KayitIslemleri.Dene, so basarili is the only signal that the change went through;
        // nothing after it runs for a failed write.
        var basarili = CY.Arayuz.KayitIslemleri.Dene(app, () => app.Db.Islem(islem));
        if (basarili)
        {
            // Only when the caller names an entity is the change announced. Callers that create
            // records whose id they do not hold, such as the shipment and task buttons, pass the
            // entity with id left at 0.
            if (varlik != null) CY.Arayuz.KayitIslemleri.Duyur(varlik, id);
            // The notification is optional: calls that leave basari null write and announce
            // silently.
            if (basari != null) app.Bildir("basari", basari);
        }
        return basarili;
    }

    /// <summary>
    /// Null boxes are removed before Ui.Izgara sees them, so callers can put conditional `null!`
    /// entries, such as boxes hidden without price permission, straight into the argument list.
    /// </summary>
    private static UIElement Kutular(params UIElement[] kutular)
        => Ui.Izgara(kutular.Where(k => k != null), 2, 10, 0);

    /// <summary>
    /// Fixes the third Ui.Tablo argument to null and gives a default empty-table text; callers pass
    /// a row-click callback whose index matches the order of the rows they built.
    /// </summary>
    private static UIElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        Action<int>? tikla = null, string bos = "Kayıt yok.")
        => Ui.Tablo(sutunlar, satirlar, null, tikla, bos);

    /// <summary>
    /// Builds a wrapping button row from possibly-null buttons; it is used for every button group
    /// in the file.
    /// </summary>
    private static UIElement Dugmeler(params UIElement?[] d)
    {
        var liste = d.Where(x => x != null).ToArray();
        // With no button left it returns null instead of an empty panel, so a row whose buttons
        // are all hidden by permission behaves like any other absent part in the enclosing
        // Ui.Dikey.
        if (liste.Length == 0) return null!;
        var p = new WrapPanel();
        foreach (var x in liste)
        {
            // Right and bottom margins of 8 space buttons apart both along a row and between
            // wrapped rows; elements that are not FrameworkElement keep their own margins.
            if (x is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 8, 8);
            p.Children.Add(x!);
        }
        return p;
    }

    // ---------------------------------------------------- cari ------------
    public static UIElement MusteriOzeti(Kayit k, Uygulama app)
    {
        // The price permission decides whether the balance, turnover and collateral boxes are
        // built at all; the open-order count is shown to everyone.
        var fiyatGorur = Ed.FiyatGorur(app);
        // A rental counts as open in any of the six listed statuses, from option through awaiting
        // return; cancelled and closed rentals are left out.
        var acik = app.Db.DegerTam("SELECT COUNT(*) FROM `kiralama` WHERE `musteri_id` = ? AND `durum` IN " +
            "('opsiyon','kesin','hazirlaniyor','sevk_edildi','sahada','donus_bekleniyor')", k.Id);
        // Turnover leaves out options and cancellations and takes rentals whose event starts no
        // earlier than Ed.GunOnce(365); COALESCE makes a customer with no such rentals show 0
        // rather than an empty value.
        var ciro = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `kiralama` WHERE `musteri_id` = ? " +
            "AND `durum` NOT IN ('opsiyon','iptal') AND `etkinlik_bas` >= ?", k.Id, Ed.GunOnce(365));
        var bakiye = Ed.MusteriBakiye(app, k.Id);
        // A risk limit of 0 means no limit: the colour test and the subtitle below both require
        // limit > 0.
        var limit = k.Ondalik("risk_limiti");

        // Balance colour is chosen in order: 0 or below is green; otherwise red only when a limit
        // exists and is exceeded, else orange. With limit 5000, a balance of 6000 is red; with
        // limit 0, the same 6000 is orange.
        var kutular = new List<UIElement>
        {
            Ui.Istatistik("Açık sipariş", acik.ToString(Ed.Inv), "takvim", "mavi"),
            fiyatGorur ? Ui.Istatistik("Bakiye", Ed.Para(bakiye), "cuzdan",
                bakiye <= 0 ? "yesil" : limit > 0 && bakiye > limit ? "kirmizi" : "turuncu",
                limit > 0 ? "Risk limiti " + Ed.Para(limit) : null) : null!,
            fiyatGorur ? Ui.Istatistik("12 ay ciro", Ed.Para(ciro), "grafik", "mor") : null!,
            fiyatGorur ? Ui.Istatistik("Teminat bakiyesi", Ed.Para(Ed.TeminatBakiye(app, "cari_id", k.Id)), "kalkan", "turkuaz") : null!,
        };

        // Only colleague and supplier accounts can appear as tedarikci_id on subrentals, so only
        // they get the outstanding subrental debt box; cancelled subrentals are not summed.
        if (k.Metin("tip") is "meslektas" or "tedarikci")
        {
            var altBorc = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan_borc`),0) FROM `alt_kiralama` " +
                "WHERE `tedarikci_id` = ? AND `durum` != 'iptal'", k.Id);
            kutular.Add(Ui.Istatistik("Alt kiralama borcu", Ed.Para(altBorc), "gelen", altBorc > 0 ? "kirmizi" : "gri"));
        }

        // The six most recent rentals by event start feed the table below, and son is kept so the
        // click index can find the chosen record.
        var son = app.Listele("kiralama", new Kosul { ["musteri_id"] = k.Id },
            "etkinlik_bas DESC", 6);

        // Rows are built from son in the same order, so the clicked row index i is also the index
        // into son.
        var liste = Tablo(
        [
            new TabloSutunu("Kiralama", false, "*"),
            new TabloSutunu("Tarih"), new TabloSutunu("Durum"),
        ], son.Select(s => new object?[]
        {
            Ui.IkiSatir(s.Metin("kiralama_no"), s.Metin("etkinlik_adi")), Tr.TarihBicim(s["etkinlik_bas"]),
            Ui.SecimRozeti(app, "kiralama", "durum", s["durum"]),
        }), i => Gezgin.Ac("kiralama", son[i].Id), "Kiralama yok.");

        // The id is taken into a local so the button actions below use the record id as it was
        // when the panel was built.
        var id = k.Id;
        // A blacklisted customer gets an error-style warning quoting the stored reason; the text
        // states that quotes remain allowed but a rental cannot be confirmed.
        var uyari = k.Bool("kara_liste") ? Ui.Uyari("Kara listede: " + k.Metin("kara_liste_nedeni") +
            ". Teklif verilebilir, kiralama kesinleştirilemez.", "hata") : null!;

        // The quick-quote button needs quote write permission and opens the quick-quote page
        // preset to this customer; WhatsApp needs a non-empty phone; the statement print is always
        // offered.
        var komutlar = Dugmeler(
            app.Kimlik.Izin("teklif", "yaz")
                ? Ui.Buton("Hızlı teklif", "ana", "hesap", () => Gezgin.Sayfa("hizli-teklif", new { musteri = id })) : null!,
            Ui.Buton("Cari ekstre", "ikincil", "belge", () => Gezgin.Yazdir("musteri", id, "cari-ekstre")),
            k.Metin("telefon").Length > 0
                ? Ui.Buton("WhatsApp", "hayalet", "whatsapp",
                    () => Ileti.Baglanti(Ed.WhatsApp(k.Metin("telefon"),
                        "Merhaba " + k.Metin("yetkili") + ",")))
                : null!);

        // Order on screen: blacklist warning, boxes, buttons, then the recent rentals; absent
        // parts are null.
        return Ui.Bolum("Cari özeti", Ui.Dikey(10,
            uyari,
            Kutular(kutular.ToArray()),
            komutlar,
            Ui.UstBaslik("Son kiralamalar"),
            liste));
    }

    // ---------------------------------------------------- mekan -----------
    public static UIElement MekanOzeti(Kayit k, Uygulama app)
    {
        // The five most recent rentals held at this venue, newest event first.
        var son = app.Listele("kiralama", new Kosul { ["mekan_id"] = k.Id }, "etkinlik_bas DESC", 5);
        // The transport-fee suggestion is computed from this venue record only for users who may
        // see prices; others see a dash.
        var bilgi = Ui.TanimListesi(
        [
            ("Araç erişimi", app.Goster("mekan", "arac_erisimi", k["arac_erisimi"])),
            ("Yük asansörü", k.Bool("yuk_asansoru") ? "Var" : "Yok"),
            ("Zemin", app.Goster("mekan", "zemin", k["zemin"])),
            ("Elektrik", app.Goster("mekan", "elektrik", k["elektrik"])),
            ("Saat kısıtı", k.Metin("kurulum_saat_kisiti")),
            ("Nakliye önerisi", Ed.FiyatGorur(app) ? Ed.Para(Ed.NakliyeBedeli(app, k)) : "—"),
        ]);
        // Only the exact stored value "yok_jenerator_gerekli" raises the generator warning; other
        // electricity values show only in the list above.
        var uyari = k.Metin("elektrik") == "yok_jenerator_gerekli"
            ? Ui.Uyari("Mekanda elektrik yok; teklife jeneratör ekleyin.", "uyari") : null!;

        // The second line of each row names the customer of that rental; clicks index into son,
        // built in the same order.
        var tablo = Tablo(
        [
            new TabloSutunu("Etkinlik", false, "*"), new TabloSutunu("Tarih"),
        ], son.Select(s => new object?[]
        {
            Ui.IkiSatir(s.Metin("etkinlik_adi"), Ed.Ad(app, "musteri", s["musteri_id"])),
            Tr.TarihBicim(s["etkinlik_bas"]),
        }), i => Gezgin.Ac("kiralama", son[i].Id), "Bu mekanda iş yok.");

        // The map button appears only when a location link is stored and hands that link to
        // Ileti.Baglanti unchanged.
        var harita = k.Metin("konum_url").Length > 0
            ? Ui.Buton("Haritada aç", "hayalet", "harita", () => Ileti.Baglanti(k.Metin("konum_url"))) : null!;

        // Warning first, then access details, map button, and the venue's recent jobs.
        return Ui.Bolum("Erişim kartı", Ui.Dikey(10, uyari, bilgi, harita,
            Ui.UstBaslik("Bu mekandaki işler"), tablo));
    }

    // ---------------------------------------------------- ürün ------------
    public static UIElement UrunOzeti(Kayit k, Uygulama app)
    {
        // The same today value is used for every query in this method, so all boxes describe one
        // day.
        var bugun = Tr.Bugun();
        var kullanilabilir = Ed.KullanilabilirStok(app, k);

        // Passing today as both start and end gives today's figure; m14 covers today through today
        // + 13, the same 14 days the chart below draws.
        var m1 = Ed.Musait(app, k.Id, bugun, bugun);
        var m14 = Ed.Musait(app, k.Id, bugun, Ed.GunEkle(bugun, 13));

        // Counts units on confirmed rentals whose active block covers today: the block starts on
        // or before today and ends on or after it. A block from two days ago to three days ahead
        // counts; one starting tomorrow does not.
        const string KiradaSql = "SELECT COALESCE(SUM(`adet`),0) FROM `stok_blok` WHERE `urun_id` = ? " +
            "AND `aktif` = 1 AND `kaynak_turu` = 'kiralama_kesin' AND `baslangic` <= ? AND `bitis` >= ?";
        var kirada = app.Db.DegerTam(KiradaSql, k.Id, bugun, bugun);
        // Same coverage test, but for blocks from maintenance, cleaning and damage, giving the "in
        // maintenance" half of the last box.
        var bakimda = app.Db.DegerTam("SELECT COALESCE(SUM(`adet`),0) FROM `stok_blok` WHERE `urun_id` = ? " +
            "AND `aktif` = 1 AND `kaynak_turu` IN ('bakim','temizlik','hasar') AND `baslangic` <= ? AND `bitis` >= ?",
            k.Id, bugun, bugun);

        // Today's box turns red at 0 or below, while the 14-day box turns red only below 0, so a
        // day with exactly nothing spare shows orange there; its subtitle is the narrowest day
        // found.
        var kutular = Kutular(
            Ui.Istatistik("Kullanılabilir stok", Tr.SayiBicim(kullanilabilir, 0), "kutu", "mavi",
                k.Metin("takip_tipi") == "seri_no" ? "seri numaralı birim" : "adetli"),
            Ui.Istatistik("Bugün müsait", Tr.SayiBicim(m1.Musait, 0), "onay",
                m1.Musait <= 0 ? "kirmizi" : "yesil", "opsiyonlar dahil"),
            Ui.Istatistik("14 günde en dar", Tr.SayiBicim(m14.Musait, 0), "takvim",
                m14.Musait < 0 ? "kirmizi" : "turuncu", Tr.TarihBicim(m14.EnDarGun)),
            Ui.Istatistik("Kirada / bakımda", Tr.SayiBicim(kirada, 0) + " / " + Tr.SayiBicim(bakimda, 0), "kamyon", "mor"));

        // Range(0, 14) yields offsets 0 through 13, so the chart has one bar per day from today to
        // today + 13.
        var gunler = Enumerable.Range(0, 14).Select(i => Ed.GunEkle(bugun, i)).ToList();
        // Bar labels are day.month strings made from each returned day; the bar height is that
        // day's available count.
        var grafik = Ui.CubukGrafik(Ed.GunlukMusait(app, k.Id, gunler)
            .Select(h => (Tr.PhpTarih("d.m", Cevir.Tarih(h.Gun)), (double)h.Musait)), "sayi", 180);

        var id = k.Id;

        UIElement? sertUyari = null;
        // A certificate warning needs a certificate type other than empty or "yok" and an expiry
        // that normalises to a 10-character day; shorter or empty values skip the whole block.
        if (k.Metin("sertifika_turu") is { Length: > 0 } and not "yok" &&
            Ed.Gun(k["sertifika_bitis"]).Length == 10)
        {
            // Days left from today to expiry; below zero means already expired.
            var kalan = Tr.GunFarki(bugun, Ed.Gun(k["sertifika_bitis"]));
            // Severity: expired is an error, 60 days or fewer is a warning, later is information.
            // With 45 days left the text reads "... tarihinde bitiyor (45 gün)." as a warning.
            sertUyari = Ui.Uyari(app.Goster("urun", "sertifika_turu", k["sertifika_turu"]) +
                " sertifikası " + Tr.TarihBicim(k["sertifika_bitis"]) +
                (kalan < 0 ? " tarihinde bitti." : " tarihinde bitiyor (" + kalan + " gün)."),
                kalan < 0 ? "hata" : kalan <= 60 ? "uyari" : "bilgi");
        }

        // Amortisman: ürünün bugüne kadarki geliri / (alış maliyeti × kullanılabilir stok)
        UIElement? maliyet = null;
        // Both the purchase cost and the usable stock must be above zero, which keeps the division
        // below from dividing by zero and hides the bar from users without cost permission.
        if (Ed.MaliyetGorur(app) && k.Ondalik("alis_maliyeti") > decimal.Zero && kullanilabilir > 0)
        {
            // The range from "0000-01-01" to Ed.SonsuzTarih asks for the product's income over all
            // recorded time.
            var gelir = EdRaporlar.UrunGeliri(app, k.Id, "0000-01-01", Ed.SonsuzTarih);
            // Example: income 30000, cost 1000 per unit, 20 usable units gives 30000 / 20000 × 100
            // = 150.
            var oran = gelir / (k.Ondalik("alis_maliyeti") * kullanilabilir) * 100;
            // The bar is capped at a full bar: 150 fills it and turns green, 40 fills 0.4 of it
            // and stays orange.
            maliyet = Ui.Dikey(4,
                Ui.Yazi($"Amortisman: {Ed.Yuzde(oran, 1)} (gelir {Ed.Para(gelir)})"),
                Ui.IlerlemeCubugu((double)Math.Min(1, oran / 100), oran >= 100 ? "yesil" : "turuncu"));
        }

        // Availability calendar opens preset to this product; the label-print button depends on
        // the unit count below.
        var komutlar = Dugmeler(
            Ui.Buton("Müsaitlik takvimi", "ikincil", "takvim", () => Gezgin.Sayfa("musaitlik", new { urun = id })),
            // Birim etiketleri yalnız kayıtlı birimi olan ürün için çıkar.
            app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `urun_id` = ?", id) > 0
                ? Ui.Buton("Birim etiketleri", "hayalet", "etiket", () => Gezgin.Yazdir("urun", id, "urun-etiketleri")) : null!);

        // Certificate warning first, then boxes, chart, optional amortisation bar and buttons.
        return Ui.Bolum("Stok ve müsaitlik", Ui.Dikey(10,
            sertUyari, kutular, Ui.UstBaslik("Önümüzdeki 14 gün müsait adet"), grafik, maliyet,
            komutlar));
    }

    // ---------------------------------------------------- set -------------
    public static UIElement SetOzeti(Kayit k, Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Set availability over today through today + 13; m exposes the set count, the limiting
        // component and per-component figures used below.
        var m = Ed.SetMusait(app, k.Id, bugun, Ed.GunEkle(bugun, 13));

        // One row per component; the component equal to m.SinirlayanUrun gets a highlighted second
        // line naming it as the limiting one. Columns are quantity per set, available units and
        // how many sets those units cover, red at 0 or below.
        var satirlar = m.Bilesenler.Select(b => (IEnumerable<object?>)new object?[]
        {
            b.Urun == m.SinirlayanUrun
                ? Ui.IkiSatir(Ed.Ad(app, "urun", b.Urun), "sınırlayan bileşen", true, "WarnBrush")
                : Ed.Ad(app, "urun", b.Urun),
            b.BilesenAdet.ToString(Ed.Inv),
            Tr.SayiBicim(b.Musaitlik.Musait, 0),
            Ui.Rozet(b.SetKarsiligi + " set", b.SetKarsiligi <= 0 ? "kirmizi" : "yesil", false),
        });

        // The daily set price box is only built for users who may see prices; its subtitle shows
        // the set's pricing mode.
        var fiyat = Ed.FiyatGorur(app)
            ? Ui.Istatistik("Günlük set fiyatı", Ed.Para(Ed.SetFiyati(app, k)), "para", "yesil",
                app.Goster("set_paket", "fiyat_modu", k["fiyat_modu"])) : null!;

        // The set-count box turns red at 0 or below; its subtitle says the count comes from the
        // most constrained component. A null price box is filtered by Kutular.
        return Ui.Bolum("Bileşen müsaitliği (14 gün)", Ui.Dikey(10,
            Kutular(Ui.Istatistik("Müsait set", Tr.SayiBicim(m.Musait, 0), "katman",
                m.Musait <= 0 ? "kirmizi" : "mavi", "en kısıtlı bileşenden"), fiyat),
            Tablo(
            [
                new TabloSutunu("Bileşen", false, "*"),
                new TabloSutunu("Set başı", true), new TabloSutunu("Müsait", true), new TabloSutunu("Karşılık"),
            ], satirlar)));
    }

    // ---------------------------------------------------- ekipman birimi --
    public static UIElement EkipmanOzeti(Kayit k, Uygulama app)
    {
        // The unit's product record is fetched so Ed.BakimGerekli can judge the unit together with
        // it; a null result means no maintenance is due, otherwise it is text placed into the
        // warning.
        var urun = Ed.Bul(app, "urun", k["urun_id"]);
        var bakimGerekli = Ed.BakimGerekli(app, k, urun);
        var barkod = k.Metin("barkod");
        // okutulan_kodlar holds codes separated by commas. Wrapping it in commas and matching
        // ",code," finds whole codes only: a unit coded A1 matches ",A1,B3," but not ",A12,B3,".
        // The eight latest scans come first.
        const string GecmisSql =
            "SELECT s.`id`, s.`sevk_no`, s.`tur`, s.`kiralama_id`, c.`okutma_zamani` " +
            "FROM `sevk_kalem` c JOIN `sevk` s ON s.`id` = c.`sevk_id` " +
            "WHERE (',' || COALESCE(c.`okutulan_kodlar`,'') || ',') LIKE ? ORDER BY c.`okutma_zamani` DESC LIMIT 8";
        // The barcode is inserted between the % and comma wildcards here, as the single parameter
        // of the LIKE.
        var gecmis = app.Db.Satirlar(GecmisSql, "%," + barkod + ",%");
        // The five latest maintenance orders for this unit, newest start first.
        var bakimlar = app.Listele("bakim", new Kosul { ["ekipman_birim_id"] = k.Id }, "baslangic DESC", 5);
        var id = k.Id;

        // The history query selects the shipment's own id, so gecmis[i].Id opens the shipment, not
        // the scan line.
        var tablo = Tablo(
        [
            new TabloSutunu("Sevk", false, "*"), new TabloSutunu("Zaman"),
        ], gecmis.Select(g => new object?[]
        {
            Ui.IkiSatir(g.Metin("sevk_no") + " · " + app.Goster("sevk", "tur", g["tur"]),
                Ed.Ad(app, "kiralama", g["kiralama_id"])), Tr.TarihSaatBicim(g["okutma_zamani"]),
        }), i => Gezgin.Ac("sevk", gecmis[i].Id), "Henüz okutulmadı.");

        // Clicking a maintenance row opens that order; rows keep the order of bakimlar.
        var bakimTablosu = Tablo(
        [
            new TabloSutunu("İş emri", false, "*"), new TabloSutunu("Durum"),
        ], bakimlar.Select(b => new object?[]
        {
            Ui.IkiSatir(b.Metin("bakim_no"), app.Goster("bakim", "tur", b["tur"]) + " · " + Tr.TarihBicim(b["baslangic"])),
            Ui.SecimRozeti(app, "bakim", "durum", b["durum"]),
        }), i => Gezgin.Ac("bakim", bakimlar[i].Id), "Bakım kaydı yok.");

        // The label print is always offered; the maintenance-order button needs maintenance write
        // permission and pre-fills a periodic maintenance for this unit and product, planned to
        // end two days after today.
        var komutlar = Dugmeler(
            Ui.Buton("Etiket", "ikincil", "etiket",
                () => Gezgin.Yazdir("ekipman_birim", id, "ekipman-etiketi")),
            app.Kimlik.Izin("bakim", "yaz")
                ? Ui.Buton("Bakım iş emri", "hayalet", "alet",
                    () => Gezgin.YeniKayit("bakim", new { EkipmanBirimId = id, UrunId = k["urun_id"],
                        Tur = "periyodik_bakim", PlanlananBitis = Ed.GunEkle(Tr.Bugun(), 2) })) : null!);

        // The warning appears only when maintenance is due, and the next-maintenance box turns red
        // in the same case; an empty next-maintenance date shows a dash.
        return Ui.Bolum("Birim geçmişi", Ui.Dikey(10,
            bakimGerekli == null ? null : Ui.Uyari("Bakım gerekli: " + bakimGerekli + ".", "uyari"),
            Kutular(
                Ui.Istatistik("Kullanım", Tr.SayiBicim(k["kullanim_sayisi"], 0), "simsek", "mavi",
                    "son bakımda " + k.Tam("son_bakim_kullanim")),
                Ui.Istatistik("Sonraki bakım", Cevir.Bos(k["sonraki_bakim"]) ? "—" : Tr.TarihBicim(k["sonraki_bakim"]),
                    "alet", bakimGerekli == null ? "yesil" : "kirmizi")),
            Ui.UstBaslik("Okutma geçmişi"), tablo,
            Ui.UstBaslik("Bakım kayıtları"), bakimTablosu,
            komutlar));
    }

    /// <summary>Kalem müsaitliği tablosu kalemlerin kendi kayıtlarından okunur.</summary>
    private static UIElement KalemMusaitlikTablosu(Uygulama app, string kalemVarlik, long ustId)
    {
        // The line entity name with "_kalem" removed gives the parent entity, e.g. "teklif_kalem"
        // becomes "teklif", and app.Kalemler loads the lines of that parent.
        var kalemler = app.Kalemler(kalemVarlik.Replace("_kalem", string.Empty, StringComparison.Ordinal), ustId);
        return Tablo(
        [
            new TabloSutunu("Kalem", false, "*"), new TabloSutunu("Adet", true),
            new TabloSutunu("Müsait", true), new TabloSutunu("Durum"),
        ], kalemler.Select(s =>
        {
            // Service lines, whose kalem_turu is in Ed.HizmetKalemleri, are not stock: their
            // shortage is forced to 0 and the availability cell shows a dash.
            var hizmet = Ed.HizmetKalemleri.Contains(s.Metin("kalem_turu"));
            // Shortage is ordered quantity minus available minus subrented, never below 0. With 10
            // ordered, 6 available and 2 subrented, it shows "Eksik 2"; with 5 subrented the
            // result −1 becomes 0 and the line shows "Yeterli".
            var eksik = hizmet ? 0 : Math.Max(0, s.Tam("adet") - s.Tam("musait_adet") - s.Tam("alt_kiralama_adet"));
            return (IEnumerable<object?>)new object?[]
            {
                s.Metin("aciklama"), Tr.SayiBicim(s["adet"], 0),
                hizmet ? "—" : Tr.SayiBicim(s["musait_adet"], 0),
                hizmet ? Ui.Rozet("Hizmet", "gri", false)
                    : eksik > 0 ? Ui.Rozet("Eksik " + eksik, "kirmizi", false) : Ui.Rozet("Yeterli", "yesil", false),
            };
        }));
    }

    // ---------------------------------------------------- teklif ----------
    public static UIElement TeklifOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        // The customer may be missing; the warning and WhatsApp checks below test for null before
        // reading it.
        var musteri = Ed.Bul(app, "musteri", k["musteri_id"]);

        // Up to three warnings stack here: discount awaiting approval, blacklisted customer, and
        // the stored availability summary, shown as success only when its text starts with "Tüm"
        // and as a warning otherwise.
        var kutular = Ui.Dikey(6,
            k.Bool("onay_bekliyor")
                ? Ui.Uyari("İskonto satış sınırını aşıyor; yönetici kaydı açıp kaydedince onaylanır.", "uyari") : null!,
            musteri != null && musteri.Bool("kara_liste")
                ? Ui.Uyari("Müşteri kara listede.", "hata") : null!,
            k.Metin("musaitlik_ozeti").Length > 0
                ? Ui.Uyari(k.Metin("musaitlik_ozeti"),
                    k.Metin("musaitlik_ozeti").StartsWith("Tüm", StringComparison.Ordinal) ? "basari" : "uyari") : null!);

        // A quote can become an order only when it has no linked rental yet, the user may write
        // rentals, and it is neither rejected nor expired.
        var donusturulebilir = Cevir.Bos(k["kiralama_id"]) && app.Kimlik.Izin("kiralama", "yaz") &&
            k.Metin("durum") is not ("red" or "suresi_doldu");
        // The convert button and the open-order button are exclusive, since one needs an empty
        // kiralama_id and the other a filled one; PDF is always offered and WhatsApp needs a
        // customer phone.
        var komutlar = Dugmeler(
            donusturulebilir ? Ui.Buton("Siparişe dönüştür (opsiyon)", "ana", "onay", () =>
            {
                // yeni is assigned inside the write action, so it holds the new rental id only
                // after Dene reports success; on failure it stays 0 and no page is opened.
                long yeni = 0;
                // The announcement names the quote, since the quote's own record changes when it
                // is converted.
                if (Dene(app, () => yeni = Ed.TeklifiDonustur(app, id, "opsiyon"), "teklif", id,
                    "Teklif opsiyonlu siparişe dönüştürüldü."))
                    Gezgin.Ac("kiralama", yeni);
            }) : null!,
            !Cevir.Bos(k["kiralama_id"]) ? Ui.Buton("Siparişi aç", "ikincil", "takvim",
                () => Gezgin.Ac("kiralama", k.Tam("kiralama_id"))) : null!,
            Ui.Buton("Teklif PDF", "ikincil", "pdf", () => Gezgin.Yazdir("teklif", id, "teklif")),
            (musteri != null && musteri.Metin("telefon").Length > 0)
                ? Ui.Buton("WhatsApp ile gönder", "hayalet", "whatsapp", () =>
                    Ileti.Baglanti(Ed.WhatsApp(musteri.Metin("telefon"), "Merhaba " + musteri.Metin("yetkili") + ", " +
                        k.Metin("etkinlik_adi") + " için " + k.Metin("teklif_no") + " numaralı teklifimiz: toplam " +
                        Ed.Para(k["genel_toplam"]) + " (KDV dahil), geçerlilik " + Tr.TarihBicim(k["gecerlilik_tarihi"]) +
                        ". PDF ekte.")))
                : null!);

        // The line table below reads availability stored on the quote lines.
        return Ui.Bolum("Müsaitlik ve dönüşüm", Ui.Dikey(10, kutular,
            KalemMusaitlikTablosu(app, "teklif_kalem", id),
            komutlar));
    }

    // ---------------------------------------------------- kiralama --------
    public static UIElement KiralamaOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        var durum = k.Metin("durum");
        // The price permission hides both money boxes and the payment button further down.
        var fiyatGorur = Ed.FiyatGorur(app);

        var kutular = new List<UIElement>();
        if (fiyatGorur)
        {
            // The remaining amount is orange while above zero and green once settled; the subtitle
            // shows what has been collected.
            kutular.Add(Ui.Istatistik("Kalan", Ed.Para(k["kalan"]), "cuzdan",
                k.Ondalik("kalan") > 0 ? "turuncu" : "yesil", "tahsil " + Ed.Para(k["tahsil_edilen"])));
            // Deposit received is the sum of incoming payments of type kapora for this rental.
            // Against a required 5000, receiving 2000 shows red and 5000 shows green; a required 0
            // shows green at once.
            var kapora = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` " +
                "WHERE `kiralama_id` = ? AND `tur` = 'kapora' AND `yon` = 'giris'", id);
            kutular.Add(Ui.Istatistik("Kapora", Ed.Para(kapora) + " / " + Ed.Para(k["kapora_tutari"]), "para",
                kapora >= k.Ondalik("kapora_tutari") ? "yesil" : "kirmizi", "vade " + Tr.TarihBicim(k["kapora_vade"])));
        }

        // n counts this rental's tasks that are not cancelled, and a counts how many of them have
        // no team leader.
        var gorev = app.Db.Satir(
            "SELECT COUNT(*) AS `n`, SUM(CASE WHEN `ekip_lideri_id` IS NULL THEN 1 ELSE 0 END) AS `a` " +
            "FROM `gorev_plani` WHERE `kiralama_id` = ? AND `durum` != 'iptal'", id);
        // Any unassigned task turns the box red and the subtitle names how many; otherwise the
        // subtitle shows the rental's day count.
        kutular.Add(Ui.Istatistik("Görev", gorev.Tam("n") + " görev", "saat",
            gorev.Tam("a") > 0 ? "kirmizi" : "mavi",
            gorev.Tam("a") > 0 ? gorev.Tam("a") + " atanmamış" : "kira günü " + k.Tam("kira_gun")));
        // Shipments that are not cancelled, with how many of them are completed, shown as "t / n
        // tamam".
        var sevkOzet = app.Db.Satir(
            "SELECT COUNT(*) AS `n`, SUM(CASE WHEN `durum` = 'tamamlandi' THEN 1 ELSE 0 END) AS `t` FROM `sevk` "
            + "WHERE `kiralama_id` = ? AND `durum` != 'iptal'", id);
        kutular.Add(Ui.Istatistik("Sevk", sevkOzet.Tam("t") + " / " + sevkOzet.Tam("n") + " tamam", "kamyon", "mor"));

        // Flow warnings are collected first and shown above the boxes.
        var akis = new List<UIElement>();
        if (k.Bool("onay_bekliyor"))
            akis.Add(Ui.Uyari("İskonto satış sınırını aşıyor; yönetici onayı bekleniyor (kesinleştirilemez).", "uyari"));
        // The expiry note needs both the option status and a stored expiry; an option with no
        // expiry gets none.
        if (durum == "opsiyon" && !Cevir.Bos(k["opsiyon_bitis"]))
            akis.Add(Ui.Uyari("Opsiyon " + Tr.TarihSaatBicim(k["opsiyon_bitis"]) + " tarihinde düşer.", "bilgi"));

        // The list starts empty so the subrental button check further down works for every status,
        // including ones where no shortage check runs.
        var eksikler = new List<Ed.EksikKalem>();
        if (Ed.AktifDurumlar.Contains(durum))
        {
            // The last argument is true for every active status except option. Each shortage is
            // listed as "N adet Name (narrowest day)", joined by commas.
            eksikler = Ed.EksikListesi(app, k, id, app.Kalemler("kiralama", id), durum != "opsiyon");
            if (eksikler.Count > 0)
                akis.Add(Ui.Uyari("Stok açığı: " + string.Join(", ", eksikler.Select(e =>
                    e.Adet + " adet " + e.Ad + " (" + Tr.TarihBicim(e.EnDarGun) + ")")), "hata"));
        }

        var komutlar = new List<UIElement>();
        var yazabilir = app.Kimlik.Izin("kiralama", "yaz");
        // Confirming only writes the status kesin; the success message says stock was blocked,
        // which is expected to follow from that save.
        if (durum == "opsiyon" && yazabilir)
            komutlar.Add(Ui.Buton("Kesinleştir", "ana", "onay",
                () => Dene(app, () => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, id),
                    "kiralama", id, "Kiralama kesinleştirildi; stok bloke edildi.")));
        // The wizard receives (product, quantity) pairs taken from the shortages computed above,
        // with no date range, so its start and end stay null.
        if (eksikler.Count > 0 && app.Kimlik.Izin("alt_kiralama", "yaz"))
            komutlar.Add(Ui.Buton("Alt kiralama oluştur", "ikincil", "gelen", () =>
                AltKiralamaSihirbazi(app, id, eksikler.Select(e => (e.Urun, e.Adet)).ToList())));
        // Shipment buttons need a confirmed status and shipment write permission; outgoing
        // shipment is offered for kesin and hazirlaniyor, return shipment for the three field
        // statuses.
        if (Ed.KesinDurumlar.Contains(durum) && app.Kimlik.Izin("sevk", "yaz"))
        {
            if (durum is "kesin" or "hazirlaniyor")
                komutlar.Add(Ui.Buton("Çıkış sevki", "ikincil", "kamyon", () =>
                {
                    // The new shipment id is captured inside the action and the scanning page
                    // opens only after a successful write; the announcement gives the entity only,
                    // with id 0.
                    long yeniSevk = 0;
                    if (Dene(app, () => yeniSevk = Ed.SevkOlustur(app, id, "depo_cikis"), "sevk"))
                        Gezgin.Sayfa("depo-okutma", new { sevk = yeniSevk });
                }));
            if (durum is "sevk_edildi" or "sahada" or "donus_bekleniyor")
                komutlar.Add(Ui.Buton("Dönüş sevki", "ikincil", "geri", () =>
                {
                    long yeniSevk = 0;
                    if (Dene(app, () => yeniSevk = Ed.SevkOlustur(app, id, "depo_donus"), "sevk"))
                        Gezgin.Sayfa("depo-okutma", new { sevk = yeniSevk });
                }));
        }
        // Ed.GorevOnerileri is evaluated while building the panel, so the button shows only when
        // suggestions exist; the announcement passes id 0 because several tasks may be created.
        if (Ed.KesinDurumlar.Contains(durum)&& app.Kimlik.Izin("gorev_plani", "yaz")
                                            && Ed.GorevOnerileri(app, k).Count > 0)
            komutlar.Add(Ui.Buton("Görevleri öner", "hayalet", "saat", () =>
                Dene(app, () => Ed.GorevleriOlustur(app, id), "gorev_plani",
                    0, "Önerilen görevler oluşturuldu; operasyon planında atayın.")));

        // The contract print is offered in every status.
        komutlar.Add(Ui.Buton("Sözleşme", "hayalet", "belge",
            () => Gezgin.Yazdir("kiralama", id, "sozlesme")));
        // The payment form is pre-filled as a deposit with the full deposit amount, not the part
        // still unpaid; it is hidden for cancelled and closed rentals.
        if (fiyatGorur && app.Kimlik.Izin("tahsilat", "yaz") && durum is not ("iptal" or "kapandi"))
            komutlar.Add(Ui.Buton("Tahsilat", "hayalet", "cuzdan",
                () => Gezgin.YeniKayit("tahsilat", new { KiralamaId = id, CariId = k["musteri_id"], Tur = "kapora", Tutar = k.Ondalik("kapora_tutari") })));
        // The pattern is matched before &&, so the cancel button needs yazabilir in all three
        // states.
        if (durum is "opsiyon" or "kesin" or "hazirlaniyor" && yazabilir)
            komutlar.Add(Ui.Buton("İptal et", "tehlike", "kapat", () =>
            {
                // Non-option orders get an extra line that the deposit is not refunded; declining
                // the dialog returns before any write.
                if (!Ileti.Sor(k.Metin("kiralama_no") + " siparişi iptal edilsin mi?" +
                    (durum != "opsiyon" ? " Kesin siparişte kapora iade edilmez." : string.Empty), "İptal", "İptal et", "Vazgeç"))
                    return;

                // Cancelling writes only the status iptal; the message says stock was released as
                // a result.
                Dene(app, () => app.Kaydet("kiralama", new Kayit { ["durum"] = "iptal" }, id),
                    "kiralama", id, "Sipariş iptal edildi; stok serbest bırakıldı.");
            }));

        // Only products that actually left (Cikan > 0) are listed; with none, the whole section is
        // null and disappears.
        var mutabakat = Ed.Mutabakat(app, id).Where(m => m.Cikan > 0).ToList();
        // A dash replaces the returned count while nothing has come back yet, and a red loss badge
        // appears only when Kayip is above 0.
        var tablo = mutabakat.Count == 0 ? null : Ui.Dikey(6,
            Ui.UstBaslik("Çıkan / dönen"),
            Tablo(
            [
                new TabloSutunu("Ürün", false, "*"),
                new TabloSutunu("Çıkan", true), new TabloSutunu("Dönen", true), new TabloSutunu("Fark", true),
            ], mutabakat.Select(m => (IEnumerable<object?>)new object?[]
            {
                m.Ad, Tr.SayiBicim(m.Cikan, 0), m.DonusVar ? Tr.SayiBicim(m.Donen, 0) : "—",
                m.Kayip > 0 ? Ui.Rozet(m.Kayip.ToString(Ed.Inv), "kirmizi", false)! : "—",
            })));

        // The spread expressions copy the lists into arrays; warnings come first, then boxes,
        // buttons, line availability and the shipped/returned table.
        return Ui.Bolum("Sipariş akışı", Ui.Dikey(10, Ui.Dikey(6, [.. akis]), Kutular([.. kutular])!,
            Dugmeler([.. komutlar]),
            Ui.UstBaslik("Kalem müsaitliği"), KalemMusaitlikTablosu(app, "kiralama_kalem", id), tablo));
    }

    /// <summary>Alt kiralama talebi sihirbazı: tedarikçi cariden (meslektaş tipi) talep oluşturur.</summary>
    public static void AltKiralamaSihirbazi(Uygulama app, long kiralamaId, List<(long Urun, long Adet)> eksikler,
        string? bas = null, string? bit = null)
    {
        // Tedarikçi: meslektaş tipli ilk cari
        var tedarikci = app.Db.DegerTam("SELECT `id` FROM `musteri` WHERE `tip` = 'meslektas' ORDER BY `id` LIMIT 1");
        // The supplier is the colleague-type customer with the lowest id; DegerTam giving 0 is
        // treated as none found, so the user is told to define one and nothing is written.
        if (tedarikci == 0)
        {
            app.Bildir("uyari", "Önce meslektaş tipinde bir cari tanımlayın.");
            return;
        }
        // yeni gets the new subrental id inside the write, so it is only read after success; the
        // announcement uses the entity with the default id 0.
        long yeni = 0;
        if (Dene(app, () => yeni = Ed.AltKiralamaOlustur(app, tedarikci, eksikler, kiralamaId, bas, bit),
            "alt_kiralama", basari: "Alt kiralama talebi oluşturuldu; tedarikçiyi kontrol edip WhatsApp ile gönderin."))
        {
            // A log entry records what was requested, e.g. "3 × ProductA, 2 × ProductB".
            app.KayitEkle("alt_kiralama_talep", "alt_kiralama", yeni,
                string.Join(", ", eksikler.Select(e => e.Adet + " × " + Ed.Ad(app, "urun", e.Urun))));
            // After logging, the new subrental is opened for the user to check the supplier and
            // send the request.
            Gezgin.Ac("alt_kiralama", yeni);
        }
    }

    // ---------------------------------------------------- alt kiralama ----
    public static UIElement AltKiralamaOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        // The supplier record may be missing, which hides the WhatsApp button below.
        var tedarikci = Ed.Bul(app, "musteri", k["tedarikci_id"]);
        var metin = Ed.AltKiralamaTalepMetni(app, k);
        // The return is overdue when the subrental is approved, received or in the field and its
        // return time compares lower than now as ordinal text, which orders correctly for values
        // written in the same fixed-width date-time layout.
        var iadeGecti = k.Metin("durum") is "onaylandi" or "teslim_alindi" or "sahada" &&
            string.CompareOrdinal(k.Metin("iade_tarihi"), Tr.Simdi()) < 0;

        // Status buttons are only built for users allowed to write subrentals.
        var durumlar = new List<UIElement>();
        if (app.Kimlik.Izin("alt_kiralama", "yaz"))
        {
            // Each status button saves just the next status for this subrental and reports
            // "<label>: tamam" on success.
            void DurumDugmesi(string yeni, string etiket, string tur) => durumlar.Add(Ui.Buton(etiket, tur, "onay",
                () => Dene(app, () => app.Kaydet("alt_kiralama", new Kayit { ["durum"] = yeni }, id),
                    "alt_kiralama", id, etiket + ": tamam")));
            // Exactly one next step per status: talep to onaylandi, onaylandi to teslim_alindi,
            // teslim_alindi or sahada to iade_edildi, iade_edildi to kapandi; other statuses get
            // no button.
            switch (k.Metin("durum"))
            {
                case "talep": DurumDugmesi("onaylandi", "Onaylandı (müsaitliğe ekle)", "ana"); break;
                case "onaylandi": DurumDugmesi("teslim_alindi", "Teslim alındı", "ana"); break;
                case "teslim_alindi" or "sahada": DurumDugmesi("iade_edildi", "İade edildi", "ana"); break;
                case "iade_edildi": DurumDugmesi("kapandi", "Kapat", "ikincil"); break;
            }
        }

        // Counts equipment units registered under this subrental, shown as a line when above 0.
        var birimler = app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `alt_kiralama_id` = ?", id);

        // Overdue warning first, then the cost and debt boxes for price viewers, the request text
        // with its send and print buttons, then the status button.
        return Ui.Bolum("Talep ve iade", Ui.Dikey(10,
            iadeGecti ? Ui.Uyari("İade tarihi " + Tr.TarihSaatBicim(k["iade_tarihi"]) +
                " geçti; ürünler henüz iade edilmedi.", "hata") : null!,
            Ed.FiyatGorur(app) ? Kutular(
                Ui.Istatistik("Toplam maliyet", Ed.Para(k["toplam_maliyet"]), "para", "mor"),
                Ui.Istatistik("Kalan borç", Ed.Para(k["kalan_borc"]), "cuzdan",
                    k.Ondalik("kalan_borc") > 0 ? "kirmizi" : "yesil")) : null!,
            birimler > 0 ? Ui.Yazi(birimler + " geçici EQ barkodlu birim kayıtlı.") : null!,
            Ui.UstBaslik("WhatsApp talep metni"),
            Ui.Yazi(metin),
            Dugmeler(
                tedarikci != null && tedarikci.Metin("telefon").Length > 0
                    ? Ui.Buton("WhatsApp ile gönder", "ikincil", "whatsapp",
                        () => Ileti.Baglanti(Ed.WhatsApp(tedarikci.Metin("telefon"), metin))) : null!,
                Ui.Buton("Sipariş formu", "hayalet", "belge",
                    () => Gezgin.Yazdir("alt_kiralama", id, "alt-kiralama-formu"))),
            Dugmeler(durumlar.ToArray())));
    }

    // ---------------------------------------------------- sevk ------------
    public static UIElement SevkOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        // Shipment lines give the planned and scanned totals below.
        var kalemler = app.Kalemler("sevk", id);
        var donus = k.Metin("tur") == "depo_donus";

        // Planned and scanned totals over all lines; for outgoing shipments the first box shows
        // scanned against planned.
        long plan = kalemler.Sum(s => s.Tam("planlanan_adet")),
            okut = kalemler.Sum(s => s.Tam("okutulan_adet"));

        var arac = Ed.Bul(app, "arac", k["arac_id"]);

        // For return shipments the first figure adds intact, damaged and dirty counts instead: 8
        // intact, 1 damaged and 1 dirty against 12 planned shows "10 / 12".
        var kartlar = Kutular(
            Ui.Istatistik(donus ? "Dönen / çıkan" : "Okutulan / plan",
                Tr.SayiBicim(donus ? kalemler.Sum(s => s.Tam("saglam_adet") + s.Tam("hasarli_adet") + s.Tam("kirli_adet")) : okut, 0)
                + " / " + Tr.SayiBicim(plan, 0), "etiket", "mavi"),
            Ui.Istatistik("Yük", Ed.Kg(k["toplam_kg"]), "kamyon", k.Tam("gerekli_sefer") > 1 ? "kirmizi" : "yesil",
                Tr.SayiBicim(k.Ondalik("toplam_m3"), 2) + " m³ · " + k.Tam("gerekli_sefer") + " sefer"));

        // The capacity warning needs both an assigned vehicle and more than one trip; it quotes
        // the vehicle's weight and volume limits.
        var kapasiteUyari = arac != null && k.Tam("gerekli_sefer") > 1
            ? Ui.Uyari(arac.Metin("plaka") + " kapasitesi (" + Ed.Kg(arac["kapasite_kg"]) + ", " +
                Tr.SayiBicim(arac.Ondalik("kapasite_m3"), 1) + " m³) yetmiyor; sevki bölün ya da ikinci araç ekleyin.", "uyari")
            : null!;

        // Outgoing shipments get picking list, delivery note and handover form; return shipments
        // only the return form; other kinds get no print buttons.
        var komutlar = new List<UIElement>();
        if (k.Metin("tur") == "depo_cikis")
        {
            komutlar.Add(Ui.Buton("Toplama listesi", "hayalet", "liste", () => Gezgin.Yazdir("sevk", id, "toplama-listesi")));
            komutlar.Add(Ui.Buton("İrsaliye", "hayalet", "belge", () => Gezgin.Yazdir("sevk", id, "sevk-irsaliyesi")));
            komutlar.Add(Ui.Buton("Teslim tutanağı", "hayalet", "onay",
                () => Gezgin.Yazdir("sevk", id, "teslim-tutanagi")));
        }
        else if (donus)
        {
            komutlar.Add(Ui.Buton("Dönüş tutanağı", "hayalet", "belge", () => Gezgin.Yazdir("sevk", id, "donus-tutanagi")));
        }
        // Scanning is offered only for outgoing or return shipments that are neither completed nor
        // cancelled.
        var okutma = k.Metin("durum") is not ("tamamlandi" or "iptal") &&
                     k.Metin("tur") is ("depo_cikis" or "depo_donus")
            ? Ui.Buton("Okutma ekranı", "ana", "etiket", () => Gezgin.Sayfa("depo-okutma", new { sevk = id })) : null!;

        // The discrepancy note is shown as a warning only when it is not empty.
        return Ui.Bolum("Sevk özeti", Ui.Dikey(10,
            kapasiteUyari, kartlar,
            k.Metin("fark_notu").Length > 0 ? Ui.Uyari(k.Metin("fark_notu"), "uyari") : null!,
            Dugmeler(okutma),
            Dugmeler(komutlar.ToArray())));
    }

    // ---------------------------------------------------- hasar/kayıp -----
    public static UIElement HasarOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        var urun = Ed.Bul(app, "urun", k["urun_id"]);
        // The VAT rate comes from the "hasar_kdv_orani" setting, with 20 as the fallback; the same
        // rate feeds the list, the message and the payment amount.
        var kdv = Ed.AyarD(app, "hasar_kdv_orani", 20);
        var fiyatGorur = Ed.FiyatGorur(app);
        // Collected is the sum of incoming payments linked to this damage record.
        var tahsil = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` " +
            "WHERE `hasar_kayip_id` = ? AND `yon` = 'giris'", id);

        // Repair row: repair cost × (1 + service rate / 100), so 1000 at 20 shows 1200. Customer
        // row: customer fee × (1 + VAT / 100) rounded to 2 places, so 500 at 20 shows 600.00.
        var kart = Ui.TanimListesi(
        [
            ("Yenileme bedeli (birim)", fiyatGorur ? Ed.Para(urun?["yenileme_bedeli"]) : "—"),
            ("Onarım + %" + Tr.SayiBicim(Ed.AyarD(app, "hasar_hizmet_orani", 20), 0) + " hizmet",
                fiyatGorur ? Ed.Para(k.Ondalik("onarim_maliyeti") * (1 + Ed.AyarD(app, "hasar_hizmet_orani", 20) / 100)) : "—"),
            ("Müşteri bedeli (KDV'li)",
                fiyatGorur ? Ed.Para(Ed.Yuvarla(k.Ondalik("musteri_bedeli") * (1 + kdv / 100), 2)) : "—"),
            ("Tahsil edilen", fiyatGorur ? Ed.Para(tahsil) : "—"),
        ]);

        // The customer may be absent; the message below then falls back to an empty name.
        var musteri = Ed.Bul(app, "musteri", k["musteri_id"]);
        // Addressed to the contact person when one is stored, else to the title, else empty; it
        // repeats the VAT-inclusive fee and the record number.
        var bildirim = "Sayın " +
            (musteri?.Metin("yetkili") is { Length: > 0 } yetkili ? yetkili : musteri?.Metin("unvan") ?? "") + ", " +
            Ed.Ad(app, "kiralama", k["kiralama_id"]) + " kiralamasında " + k.Tam("adet") + " adet " + urun?.Metin("ad") +
            " " + Tr.TrKucuk(app.Goster("hasar_kayip", "tur", k["tur"])) + " tespit edilmiştir. Bedel: " +
            Ed.Para(Ed.Yuvarla(k.Ondalik("musteri_bedeli") * (1 + kdv / 100), 2)) + " (KDV dahil). Kayıt no: " +
            k.Metin("kayit_no");

        // Status changes need damage write permission and are withheld from the depot role even
        // when it has that permission.
        var durumDegistirebilir = app.Kimlik.Izin("hasar_kayip", "yaz") && !Ed.RolMu(app, "depo");
        var bildir = Ui.Buton("Bildirim yazısı", "ikincil", "belge",
            () => Gezgin.Yazdir("hasar_kayip", id, "hasar-bildirim"));
        var ilet = (musteri != null && musteri.Metin("telefon").Length > 0)
            ? Ui.Buton("WhatsApp", "hayalet", "whatsapp",
                () => Ileti.Baglanti(Ed.WhatsApp(musteri.Metin("telefon"), bildirim))) : null!;
        // "Notified" is offered only from the first status tespit.
        var bildirildiIsaretle = durumDegistirebilir && k.Metin("durum") == "tespit"
            ? Ui.Buton("Müşteriye bildirildi", "ana", "gonder",
                () => Dene(app, () => app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "musteriye_bildirildi" }, id),
                    "hasar_kayip", id)) : null!;
        // "Found" applies only to loss records not yet found or collected, and writes only after
        // the user confirms the dialog.
        var bulundu = durumDegistirebilir && k.Metin("tur") == "kayip" && k.Metin("durum") is not ("bulundu_iptal" or "tahsil_edildi")
            ? Ui.Buton("Parça bulundu", "hayalet", "onay",
                () =>
                {
                    if (Ileti.Sor("Kayıp parça bulundu olarak işaretlensin mi? Bedel iptal edilir, stok geri eklenir.", "Bulundu", "Evet", "Vazgeç"))
                        Dene(app,
                            () => app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "bulundu_iptal" }, id),
                            "hasar_kayip", id);
                }) : null!;
        // The pattern takes both states before &&, so the price and permission checks apply to
        // each.
        var tahsilat = fiyatGorur && app.Kimlik.Izin("tahsilat", "yaz") && k.Metin("durum") is "kabul"
            or "faturalandi"
            ? Ui.Buton("Tahsilat", "hayalet", "cuzdan",
                () => Gezgin.YeniKayit("tahsilat", new
                {
                    HasarKayipId = id, KiralamaId = k["kiralama_id"], CariId = k["musteri_id"],
                    Tur = "hasar_kayip_bedeli",
                    Tutar = Ed.Yuvarla(k.Ondalik("musteri_bedeli") * (1 + kdv / 100), 2) - tahsil,
                })) : null!;

        // The payment button built above pre-fills the VAT-inclusive fee minus what is already
        // collected: 600 owed with 200 collected pre-fills 400. Dugmeler drops every button left
        // null.
        return Ui.Bolum("Bedel ve bildirim", Ui.Dikey(10, kart,
            Dugmeler(bildir, ilet, bildirildiIsaretle, bulundu, tahsilat)));
    }

    // ---------------------------------------------------- görev bloğu -----
    public static UIElement GorevOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        var mekan = Ed.Bul(app, "mekan", k["mekan_id"]);
        // The material list is read by the task's rental id, so every task of the same rental
        // shows the same list.
        var malzeme = Ed.MalzemeListesi(app, k.Tam("kiralama_id"));
        // The leader may be unset, which hides the WhatsApp button.
        var lider = Ed.Bul(app, "personel", k["ekip_lideri_id"]);
        // The work-order text is built once and sent as the leader's WhatsApp message.
        var metin = Ed.IsEmriMetni(app, k);

        // Task warnings come first; the venue details are shown only when the venue record is
        // found.
        var kart = Ui.Dikey(10,
            k.Metin("uyarilar").Length > 0 ? Ui.Uyari(k.Metin("uyarilar"), "uyari") : null!,
            mekan == null ? null : Ui.TanimListesi(
            [
                ("Mekan", mekan.Metin("ad")),
                ("Saat kısıtı", mekan.Metin("kurulum_saat_kisiti")),
                ("Erişim", app.Goster("mekan", "arac_erisimi", mekan["arac_erisimi"])),
                ("Elektrik", app.Goster("mekan", "elektrik", mekan["elektrik"])),
            ]),
            Ui.UstBaslik("Malzeme listesi"),
            Tablo(
            [
                new TabloSutunu("Ürün", false, "*"),
                new TabloSutunu("Adet", true),
            ], malzeme.Select(m => (IEnumerable<object?>)new object?[]
            {
                m.Ad, Tr.SayiBicim(m.Adet, 0),
            })),
            Dugmeler(
                Ui.Buton("İş emri", "ikincil", "belge",
                    () => Gezgin.Yazdir("gorev_plani", id, "is-emri")),
                lider != null && lider.Metin("telefon").Length > 0
                    ? Ui.Buton("Lidere WhatsApp", "hayalet", "whatsapp",
                        () => Ileti.Baglanti(Ed.WhatsApp(lider.Metin("telefon"), metin))) : null!,
                Ui.Buton("Operasyon planı", "hayalet", "saat",
                    () => Gezgin.Sayfa("operasyon-plani", new { gun = Ed.Gun(k["baslangic"]) }))));

        // The operations plan button opens the plan on the task's start day.
        return Ui.Bolum("Saha bilgisi", kart);
    }

    // ---------------------------------------------------- araç / personel -
    private static UIElement BelgeTablosu(Uygulama app, string v, Kayit k, IEnumerable<string> alanlar)
    {
        var bugun = Tr.Bugun();
        // Only fields whose value normalises to a 10-character day become rows; empty dates are
        // skipped, and the empty text appears when none remain.
        var satirlar = alanlar.Where(a => Ed.Gun(k[a]).Length == 10).Select(a =>
        {
            // Days left colour the badge: below 0 shows "Bitti" in red, up to 30 yellow, more
            // green; 12 days left shows "12 gün" in yellow.
            var kalan = Tr.GunFarki(bugun, Ed.Gun(k[a]));
            return (IEnumerable<object?>)new object?[]
            {
                app.Varlik(v).Alan(a).Etiket, Tr.TarihBicim(k[a]),
                Ui.Rozet(kalan < 0 ? "Bitti" : kalan + " gün", kalan < 0 ? "kirmizi" : kalan <= 30 ? "sari" : "yesil", false),
            };
        });
        // No row click is passed; column labels come from each field's defined label on the
        // entity.
        return Tablo(
        [
            new TabloSutunu("Belge", false, "*"), new TabloSutunu("Bitiş"),
            new TabloSutunu("Kalan"),
        ], satirlar, null, "Belge tarihi girilmemiş.");
    }

    /// <summary>
    /// Kilometres to maintenance are last service km + period − current km: 50000 + 10000 − 59500 =
    /// 500, which is below 1000 and shows a warning; 0 or less is an error.
    /// </summary>
    public static UIElement AracOzeti(Kayit k, Uygulama app)
    {
        // Periyot 0 ise bakım takibi kapalı; uyarı gösterilmez.
        var bakimaKalan = k.Tam("bakim_periyot_km") > 0
            ? (long?)(k.Tam("son_bakim_km") + k.Tam("bakim_periyot_km") - k.Tam("km")) : null;
        // Up to five tasks using this vehicle that start today or later, earliest first.
        var gorevler = app.Listele("gorev_plani", new Kosul
        {
            ["arac_id"] = k.Id, ["baslangic >="] = Tr.Bugun(),
        }, "baslangic ASC", 5);
        // The maintenance warning is null when tracking is off, so only the document table and
        // tasks show.
        return Ui.Bolum("Belgeler ve görevler", Ui.Dikey(10,
            bakimaKalan == null ? null : Ui.Uyari("Bakıma kalan: " + Tr.SayiBicim(bakimaKalan, 0) + " km",
                bakimaKalan <= 0 ? "hata" : bakimaKalan < 1000 ? "uyari" : "bilgi"),
            BelgeTablosu(app, "arac", k, ["muayene_bitis", "trafik_sigortasi_bitis", "kasko_bitis",
                "yetki_belgesi_bitis", "periyodik_kontrol_bitis"]),
            Ui.UstBaslik("Yaklaşan görevler"),
            Tablo(
            [
                new TabloSutunu("Görev", false, "*"), new TabloSutunu("Başlangıç"),
            ], gorevler.Select(g => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(g.Metin("gorev_no") + " · " + app.Goster("gorev_plani", "tur", g["tur"]),
                    Ed.Ad(app, "kiralama", g["kiralama_id"])), Tr.TarihSaatBicim(g["baslangic"]),
            }), i => Gezgin.Ac("gorev_plani", gorevler[i].Id), "Yaklaşan görev yok.")));
    }

    public static UIElement PersonelOzeti(Kayit k, Uygulama app)
    {
        var id = k.Id;
        // A person's tasks are those they lead or appear on through gorev_ekip; the id is passed
        // twice, once for each test. Only future, non-cancelled tasks, earliest first, up to five.
        var gorevler = app.Db.Satirlar("SELECT g.* FROM `gorev_plani` g WHERE (g.`ekip_lideri_id` = ? OR g.`id` IN " +
            "(SELECT `gorev_plani_id` FROM `gorev_ekip` WHERE `personel_id` = ?)) AND g.`baslangic` >= ? " +
            "AND g.`durum` != 'iptal' ORDER BY g.`baslangic` LIMIT 5", id, id, Tr.Bugun());
        // This month's figures count only completed tasks starting since the first of the month,
        // using the same leader-or-crew test, with hours summed from mesai_saat.
        var ay = app.Db.Satir("SELECT COUNT(*) AS `n`, COALESCE(SUM(g.`mesai_saat`),0) AS `s` FROM `gorev_plani` g " +
            "WHERE (g.`ekip_lideri_id` = ? OR g.`id` IN (SELECT `gorev_plani_id` FROM `gorev_ekip` WHERE `personel_id` = ?)) " +
            "AND g.`baslangic` >= ? AND g.`durum` = 'tamamlandi'", id, id, Tr.AyBasi());

        var kutular = Kutular(
            Ui.Istatistik("Bu ay görev", ay.Tam("n").ToString(Ed.Inv), "saat", "mavi"),
            Ui.Istatistik("Bu ay mesai", Tr.SayiBicim(ay.Ondalik("s"), 1) + " saat", "takvim", "mor"));

        // Person documents use the same expiry table as vehicles, followed by the upcoming tasks
        // and the field-screen button.
        return Ui.Bolum("Belgeler ve iş yükü", Ui.Dikey(10,
            kutular,
            BelgeTablosu(app, "personel", k, ["isg_egitim_bitis", "yuksekte_calisma_bitis",
                "saglik_raporu_bitis", "ehliyet_bitis", "src_bitis"]),
            Ui.UstBaslik("Yaklaşan görevler"),
            Tablo(
            [
                new TabloSutunu("Görev", false, "*"), new TabloSutunu("Başlangıç"),
            ], gorevler.Select(g => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(g.Metin("gorev_no") + " · " + app.Goster("gorev_plani", "tur", g["tur"]),
                    Ed.Ad(app, "mekan", g["mekan_id"])), Tr.TarihSaatBicim(g["baslangic"]),
            }), i => Gezgin.Ac("gorev_plani", gorevler[i].Id), "Yaklaşan görev yok."),
            Dugmeler(Ui.Buton("Saha ekranı", "hayalet", "telefon", () => Gezgin.Sayfa("saha", new { personel = id })))));
    }

    // ---------------------------------------------------- panolar ---------
    private static UIElement PanoTablo(IEnumerable<TabloSutunu> sutunlar,
        IEnumerable<IEnumerable<object?>> satirlar, Action<int> tikla, string bos)
        => Ui.Tablo(sutunlar, satirlar, null, tikla, bos);

    /// <summary>Bugünkü depo çıkış ve dönüş sevkleri.</summary>
    public static object PanoSevkler(Uygulama app)
    {
        Ed.ZamanliIsler(app);
        var bugun = Tr.Bugun();
        // The first 10 characters of the plan time are compared with today, so any time on that
        // day matches; each row carries its own planned and scanned totals from two subqueries.
        var sevkler = app.Db.Satirlar(
            "SELECT s.*, (SELECT COALESCE(SUM(`planlanan_adet`),0) FROM `sevk_kalem` WHERE `sevk_id` = s.`id`) AS `plan`, " +
            "(SELECT COALESCE(SUM(`okutulan_adet`),0) FROM `sevk_kalem` WHERE `sevk_id` = s.`id`) AS `okut` " +
            "FROM `sevk` s " +
            "WHERE s.`tur` IN ('depo_cikis','depo_donus') AND s.`durum` != 'iptal' AND substr(s.`plan_tarih_saat`,1,10) = ? ORDER BY s.`plan_tarih_saat`",
            bugun);

        // For plan times of at least 16 characters, characters 11 to 15 are the hours and minutes
        // after the date and space; shorter values show a dash. Each row also looks up its rental
        // to name the venue, and a click opens the scanning page for that shipment.
        return PanoTablo(
        [
            new TabloSutunu("Sevk", false, "2*"),
            new TabloSutunu("Saat"), new TabloSutunu("Okutma", true), new TabloSutunu("Durum"),
        ], sevkler.Select(s => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(app.Goster("sevk", "tur", s["tur"]) + " · " + Ed.Ad(app, "kiralama", s["kiralama_id"]),
                Ed.Ad(app, "mekan", Ed.Bul(app, "kiralama", s["kiralama_id"])?["mekan_id"])),
            Cevir.Metin(s["plan_tarih_saat"]).Length >= 16 ? Cevir.Metin(s["plan_tarih_saat"])[11..16] : "—",
            Tr.SayiBicim(s["okut"], 0) + " / " + Tr.SayiBicim(s["plan"], 0),
            Ui.SecimRozeti(app, "sevk", "durum", s["durum"]),
        }), i => Gezgin.Sayfa("depo-okutma", new { sevk = sevkler[i].Id }),
            "Bugün çıkış ya da dönüş sevki yok.");
    }

    /// <summary>Bugün ve yarın görev bloğu; atanmamışlar vurgulu.</summary>
    public static object PanoGorevler(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Tasks starting today or tomorrow (from today up to, not including, today + 2) that are
        // neither cancelled nor completed.
        var kosul = new Kosul
        {
            ["baslangic >="] = bugun,
            ["baslangic <"] = Ed.GunEkle(bugun, 2), ["durum not in"] = new[] { "iptal", "tamamlandi" },
        };
        // An extra condition, when one is returned, is merged into the base condition through
        // Kosul's + operator.
        var ekKosul = Ed.GorevListeKosulu(app);
        if (ekKosul != null) kosul += ekKosul;
        // At most 12 tasks, earliest first.
        var gorevler = app.Listele("gorev_plani", kosul, "baslangic ASC", 12);
        // A task counts as unassigned when it has no leader, or when it is a transport task
        // ("nakliye…") with no vehicle. A transport task with a leader but no vehicle counts; a
        // setup task with no vehicle does not.
        var atanmamis = gorevler.Count(g => Cevir.Bos(g["ekip_lideri_id"]) ||
            (Cevir.Bos(g["arac_id"]) && g.Metin("tur").StartsWith("nakliye", StringComparison.Ordinal)));

        // The header with the count badge and plan link appears only when something is unassigned;
        // the last column shows "Atanmamış" when no leader is set, and otherwise the leader and
        // the vehicle or "araç yok".
        return Ui.Dikey(8,
            atanmamis > 0 ? Ui.Yatay(8, Ui.Rozet(atanmamis + " görev atanmamış", "kirmizi", true),
                Ui.Baglanti("Operasyon planı", () => Gezgin.Sayfa("operasyon-plani", null))) : null!,
            PanoTablo(
            [
                new TabloSutunu("Görev", false, "2*"),
                new TabloSutunu("Saat"), new TabloSutunu("Lider / araç", false, "*"),
            ], gorevler.Select(g => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(app.Goster("gorev_plani", "tur", g["tur"]) + " · " + Ed.Ad(app, "mekan", g["mekan_id"]),
                    Ed.Ad(app, "kiralama", g["kiralama_id"])), Tr.TarihSaatBicim(g["baslangic"]),
                Cevir.Bos(g["ekip_lideri_id"]) ? Ui.Rozet("Atanmamış", "kirmizi", false)
                    : Ui.IkiSatir(Ed.Ad(app, "personel", g["ekip_lideri_id"]),
                        Cevir.Bos(g["arac_id"]) ? "araç yok" : Ed.Ad(app, "arac", g["arac_id"])),
            }), i => Gezgin.Ac("gorev_plani", gorevler[i].Id), "Bugün ve yarın görev yok."));
    }

    /// <summary>Sahada / dönüşü gecikenler.</summary>
    public static object PanoSahadaki(Uygulama app)
    {
        // Adds up active confirmed-rental blocks of rentals currently out in the field, and their
        // replacement value as quantity × the product's replacement price.
        var ozet = app.Db.Satir(
            "SELECT COALESCE(SUM(b.`adet`),0) AS `adet`, COALESCE(SUM(b.`adet` * u.`yenileme_bedeli`),0) AS `deger` " +
            "FROM `stok_blok` b JOIN `urun` u ON u.`id` = b.`urun_id` " +
            "JOIN `kiralama` k ON k.`id` = b.`kiralama_id` " +
            "WHERE b.`aktif` = 1 AND b.`kaynak_turu` = 'kiralama_kesin' AND k.`durum` IN ('sevk_edildi','sahada','donus_bekleniyor')");
        // Field rentals whose planned depot return is already behind the current time.
        var gecikenler = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `kiralama` WHERE `durum` IN ('sevk_edildi','sahada','donus_bekleniyor') AND `depo_donus_plan` < ?",
            Tr.Simdi());
        // All rentals in the three field statuses, shown as the box subtitle.
        var devam = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `kiralama` WHERE `durum` IN ('sevk_edildi','sahada','donus_bekleniyor')");

        // The value box is null without price permission and is filtered before the grid; the
        // warning is either an overdue count or a success note.
        return Ui.Dikey(10,
            Ui.Izgara(new List<UIElement>
            {
                Ui.Istatistik("Sahadaki adet", Tr.SayiBicim(ozet["adet"], 0), "kamyon", "mor", devam + " siparişte"),
                Ed.FiyatGorur(app) ? Ui.Istatistik("Yenileme değeri", Ed.KisaPara(ozet.Ondalik("deger")), "kalkan", "mavi", Ed.Para(ozet["deger"])) : null!,
            }.Where(k => k != null), 2),
            gecikenler > 0
                ? Ui.Uyari(gecikenler + " siparişin dönüş planı geçti; dönüş sevkini tamamlayın.", "hata")
                : Ui.Uyari("Dönüşü geciken sipariş yok.", "basari"),
            Ui.Baglanti("Sahadaki ekipman raporu", () => Gezgin.Rapor("sahadaki-ekipman")));
    }

    /// <summary>Stok açığı gelecek 30 gün (opsiyonlar dahil).</summary>
    public static object PanoStokAcigi(Uygulama app)
    {
        var bugun = Tr.Bugun();
        var sonraki = Ed.GunEkle(bugun, 30);
        // A product is checked when an active outgoing block overlaps the window: it starts by the
        // window's end and ends no earlier than today. A block from five days ago to tomorrow
        // overlaps; one starting at day 31 does not.
        var urunler = app.Db.KolonTam(
            "SELECT DISTINCT `urun_id` FROM `stok_blok` WHERE `aktif` = 1 AND `yon` = 'dusen' AND `baslangic` <= ? AND `bitis` >= ?",
            sonraki, bugun);

        var liste = new List<(long Urun, string Ad, Ed.MusaitlikSonucu M)>();
        // Each candidate is checked over the whole 30-day window and kept only when its
        // availability goes below zero.
        foreach (var urun in urunler)
        {
            var m = Ed.Musait(app, urun, bugun, sonraki);
            if (m.Musait < 0) liste.Add((urun, Ed.Ad(app, "urun", urun), m));
        }
        // The worst shortages come first (−6 before −2), and only eight are kept.
        liste = liste.OrderBy(x => x.M.Musait).Take(8).ToList();

        // The badge shows the shortage as a positive number, so −4 displays 4; a click opens the
        // availability calendar at that product's narrowest day.
        return PanoTablo(
        [
            new TabloSutunu("Ürün", false, "*"),
            new TabloSutunu("En dar gün"), new TabloSutunu("Eksik", true),
        ], liste.Select(x => (IEnumerable<object?>)new object?[]
        {
            x.Ad, Tr.TarihBicim(x.M.EnDarGun), Ui.Rozet(Tr.SayiBicim(-x.M.Musait, 0), "kirmizi", false),
        }), i => Gezgin.Sayfa("musaitlik", new { urun = liste[i].Urun, bas = liste[i].M.EnDarGun }),
            "30 gün içinde stok açığı yok (opsiyonlar dahil).");
    }

    /// <summary>Opsiyonu / teklif geçerliliği dolanlar.</summary>
    public static object PanoOpsiyonlar(Uygulama app)
    {
        // The cut-off is 48 hours from now, passed as the upper bound for option expiry.
        var sinir = Ed.SaatEkle(Tr.Simdi(), 48);
        // There is no lower bound, so options already past expiry but still in option status are
        // listed too, earliest first.
        var opsiyonlar = app.Listele("kiralama",
            new Kosul { ["durum"] = "opsiyon", ["opsiyon_bitis <="] = sinir }, "opsiyon_bitis ASC", 6);
        // Open quotes whose validity ends by tomorrow, including those already past.
        var teklifler = app.Listele("teklif",
            new Kosul
            {
                ["durum"] = new[] { "taslak", "gonderildi", "revize_edildi" },
                ["gecerlilik_tarihi <="] = Ed.GunEkle(Tr.Bugun(), 1),
            },
            "gecerlilik_tarihi ASC", 6);

        // Option rows come first and quote rows after them, which the click handler depends on.
        var satirlar = opsiyonlar.Select(k => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(k.Metin("kiralama_no") + " · " + k.Metin("etkinlik_adi"), Ed.Ad(app, "musteri", k["musteri_id"])),
            Ui.Rozet("Opsiyon " + Tr.TarihSaatBicim(k["opsiyon_bitis"]), "sari", false),
        }).Concat(teklifler.Select(t => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(t.Metin("teklif_no") + " · " + t.Metin("etkinlik_adi"), Ed.Ad(app, "musteri", t["musteri_id"])),
            Ui.Rozet("Teklif " + Tr.TarihBicim(t["gecerlilik_tarihi"]), "turuncu", false),
        })).ToList();

        return PanoTablo(
        [
            new TabloSutunu("Kayıt", false, "*"),
            new TabloSutunu("Bitiş"),
        ], satirlar, i =>
        {
            // Indices below the option count open rentals; the rest are shifted: with 4 options,
            // row 5 opens teklifler[1].
            if (i < opsiyonlar.Count) Gezgin.Ac("kiralama", opsiyonlar[i].Id);
            else Gezgin.Ac("teklif", teklifler[i - opsiyonlar.Count].Id);
        }, "48 saat içinde dolan opsiyon ya da teklif yok.");
    }

    /// <summary>Kapora / bakiye vadesi geçenler.</summary>
    public static object PanoKapora(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // A rental qualifies when its deposit due date is before today and less than the required
        // deposit has come in, or when its balance is due within three days, something is still
        // owed and it is past option status. Up to eight, ordered by balance due date.
        var liste = app.Db.Satirlar(
            "SELECT k.*, (SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` t WHERE t.`kiralama_id` = k.`id` " +
            "AND t.`tur` = 'kapora' AND t.`yon` = 'giris') AS `alinan` FROM `kiralama` k " +
            "WHERE k.`durum` NOT IN ('iptal','kapandi') AND ((k.`kapora_vade` < ? AND k.`kapora_tutari` > " +
            "(SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` t WHERE t.`kiralama_id` = k.`id` AND t.`tur` = 'kapora' AND t.`yon` = 'giris')) " +
            "OR (k.`bakiye_vade` <= ? AND k.`kalan` > 0 AND k.`durum` != 'opsiyon')) ORDER BY k.`bakiye_vade` LIMIT 8",
            bugun, Ed.GunEkle(bugun, 3));

        // The second line turns red only when the balance due date is already before today, so
        // rows listed only for the deposit keep the normal colour.
        return PanoTablo(
        [
            new TabloSutunu("Sipariş", false, "*"),
            new TabloSutunu("Kapora", true), new TabloSutunu("Kalan", true),
        ], liste.Select(k => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(k.Metin("kiralama_no") + " · " + Ed.Ad(app, "musteri", k["musteri_id"]),
                "bakiye vadesi " + Tr.TarihBicim(k["bakiye_vade"]),
                false, Ed.Once(k.Metin("bakiye_vade"), bugun) ? "DangerBrush" : null),
            Ed.Para(k["alinan"]) + " / " + Ed.Para(k["kapora_tutari"]),
            Ui.Kalin(Ed.Para(k["kalan"])),
        }), i => Gezgin.Ac("kiralama", liste[i].Id), "Vadesi geçen kapora ya da bakiye yok.");
    }

    /// <summary>Bekleyen hasar/kayıp kayıtları.</summary>
    public static object PanoHasar(Uygulama app)
    {
        // Damage records still awaiting resolution, oldest detection first, up to eight.
        var liste = app.Listele("hasar_kayip",
            new Kosul { ["durum"] = new[] { "tespit", "musteriye_bildirildi", "itirazli" } },
            "tespit_tarihi ASC", 8);
        return PanoTablo(
        [
            new TabloSutunu("Kayıt", false, "*"), new TabloSutunu("Bedel", true),
            new TabloSutunu("Durum"),
        ], liste.Select(h => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(h.Metin("kayit_no") + " · " + h.Tam("adet") + " × " + Ed.Ad(app, "urun", h["urun_id"]),
                Ed.Ad(app, "musteri", h["musteri_id"])),
            Ed.FiyatGorur(app) ? Ed.Para(h["musteri_bedeli"]) : "—",
            Ui.SecimRozeti(app, "hasar_kayip", "durum", h["durum"]),
        }), i => Gezgin.Ac("hasar_kayip", liste[i].Id), "Bekleyen hasar / kayıp kaydı yok.");
    }

    /// <summary>Açık bakım / temizlik iş emirleri; planlanan bitişi geçenler vurgulu.</summary>
    public static object PanoBakim(Uygulama app)
    {
        // Open maintenance and cleaning orders, earliest planned end first.
        var liste = app.Listele("bakim", new Kosul { ["durum"] = new[] { "bekliyor", "devam_ediyor" } },
            "planlanan_bitis ASC", 8);
        var bugun = Tr.Bugun();
        // The end-date badge turns red when the planned end is before today, grey otherwise.
        return PanoTablo(
        [
            new TabloSutunu("İş emri", false, "*"), new TabloSutunu("Adet", true),
            new TabloSutunu("Bitiş"),
        ], liste.Select(b => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(Ed.Ad(app, "urun", b["urun_id"]), b.Metin("bakim_no") + " · " + app.Goster("bakim", "tur", b["tur"])),
            Tr.SayiBicim(b["adet"], 0),
            Ui.Rozet(Tr.TarihBicim(b["planlanan_bitis"]), Ed.Once(b.Metin("planlanan_bitis"), bugun) ? "kirmizi" : "gri", false),
        }), i => Gezgin.Ac("bakim", liste[i].Id), "Açık bakım / temizlik iş emri yok.");
    }

    /// <summary>İadesi yaklaşan / geciken alt kiralamalar.</summary>
    public static object PanoAltKiralama(Uygulama app)
    {
        // " 23:59:59" appended to today + 3 keeps returns due at any time on that third day.
        var liste = app.Listele("alt_kiralama",
            new Kosul { ["durum"] = new[] { "onaylandi", "teslim_alindi", "sahada" },
                ["iade_tarihi <="] = Ed.GunEkle(Tr.Bugun(), 3) + " 23:59:59" },
            "iade_tarihi ASC", 6);
        // The return badge is red once the return time has passed now in ordinal text order,
        // yellow while still ahead.
        return PanoTablo(
        [
            new TabloSutunu("Alt kiralama", false, "*"), new TabloSutunu("İade"),
        ], liste.Select(a => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(a.Metin("alt_kiralama_no") + " · " + Ed.Ad(app, "musteri", a["tedarikci_id"]),
                Ed.Ad(app, "kiralama", a["kiralama_id"])),
            Ui.Rozet(Tr.TarihSaatBicim(a["iade_tarihi"]),
                string.CompareOrdinal(a.Metin("iade_tarihi"), Tr.Simdi()) < 0 ? "kirmizi" : "sari", false),
        }), i => Gezgin.Ac("alt_kiralama", liste[i].Id), "3 gün içinde iadesi gelen alt kiralama yok.");
    }

    /// <summary>Belge ve sertifika süreleri — 30 gün içinde bitenler (ürün sertifikaları dahil).</summary>
    public static object PanoBelgeler(Uygulama app)
    {
        var bugun = Tr.Bugun();
        var sinir = Ed.GunEkle(bugun, 30);
        var satirlar = new List<(string Ad, string Alan, string Tarih, string Varlik, long Id)>();

        // Collects every record field with a day on or before the 30-day limit; there is no lower
        // bound, so already expired documents are included.
        void BelgeTarihleriniTopla(string v, string ad, string[] alanlar, Kosul? kosul = null)
        {
            // Every record matching the condition is loaded and scanned; only the final list is
            // cut to ten.
            foreach (var k in app.Listele(v, kosul ?? new Kosul()))
                foreach (var a in alanlar)
                {
                    var tarih = Ed.Gun(k[a]);
                    // Days of 10 characters in year-month-day form compare correctly as ordinal
                    // text: "…-03-09" sorts before "…-03-10".
                    if (tarih.Length == 10 && string.CompareOrdinal(tarih, sinir) <= 0)
                        satirlar.Add((k.Metin(ad), app.Varlik(v).Alan(a).Etiket, tarih, v, k.Id));
                }
        }

        // Only active vehicles, staff and products are scanned, each with its own display field
        // and document fields.
        BelgeTarihleriniTopla("arac", "plaka", ["muayene_bitis", "trafik_sigortasi_bitis", "kasko_bitis",
            "yetki_belgesi_bitis", "periyodik_kontrol_bitis"], new Kosul { ["aktif"] = 1 });
        BelgeTarihleriniTopla("personel", "ad_soyad", ["isg_egitim_bitis", "yuksekte_calisma_bitis", "src_bitis",
            "ehliyet_bitis", "saglik_raporu_bitis"], new Kosul { ["aktif"] = 1 });
        BelgeTarihleriniTopla("urun", "ad", ["sertifika_bitis"], new Kosul { ["aktif"] = 1 });

        // The earliest expiries come first and only ten are shown.
        var liste = satirlar.OrderBy(s => s.Tarih, StringComparer.Ordinal).Take(10).ToList();
        // Each row remembers its own entity and id, so a click opens a vehicle, person or product
        // as appropriate.
        return PanoTablo(
        [
            new TabloSutunu("Kayıt / belge", false, "*"), new TabloSutunu("Bitiş"),
        ], liste.Select(s => (IEnumerable<object?>)new object?[]
        {
            Ui.IkiSatir(s.Ad, s.Alan),
            Ui.Rozet(Tr.TarihBicim(s.Tarih), Ed.Once(s.Tarih, bugun) ? "kirmizi" : "sari", false),
        }), i => Gezgin.Ac(liste[i].Varlik, liste[i].Id), "30 gün içinde biten belge yok.");
    }

    // ---------------------------------------------------- rapor panoları --
    /// <summary>Bu ay ciro ve tahsilat, son 12 ayın ciro grafiği.</summary>
    public static object PanoCiro(Uygulama app)
    {
        // Turnover is counted by event start since the first of this month.
        var ay = Tr.AyBasi();
        // Ciro: etkinlik tarihine göre (opsiyon ve iptaller hariç), tahsilat: ödeme tarihine göre
        var ciro = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `kiralama` " +
            "WHERE `durum` NOT IN ('opsiyon','iptal') AND `etkinlik_bas` >= ?", ay);
        // Collections are net: incoming amounts add and outgoing ones subtract, so 10000 in and
        // 1500 out gives 8500. Collateral movements and subrental payments are left out.
        var tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'giris' THEN `tutar` ELSE -`tutar` END),0) " +
            "FROM `tahsilat` WHERE `tarih` >= ? AND `tur` NOT IN ('teminat_alis','teminat_iade','alt_kiralama_odemesi')", ay);

        // Son 12 ay grafiği — etkinlik ayına göre ciro
        var aylar = new List<(string, double)>();
        // Adding 1 − Day moves to the first of the current month (day 17 moves back 16 days);
        // going back 11 months gives twelve months that end with the current one.
        var ilkAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-11);
        for (int i = 0; i < 12; i++)
        {
            // Each month is the half-open range from its first day up to the next month's first
            // day, so no event falls into two months.
            var baslangic = ilkAy.AddMonths(i);
            var baslangicStr = baslangic.ToString("yyyy-MM-dd", Ed.Inv);
            var bitisStr = baslangic.AddMonths(1).ToString("yyyy-MM-dd", Ed.Inv);
            var tutar = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `kiralama` " +
                "WHERE `durum` NOT IN ('opsiyon','iptal') AND `etkinlik_bas` >= ? AND `etkinlik_bas` < ?", baslangicStr, bitisStr);
            // The bar label is the first three letters of the month name.
            aylar.Add((Tr.AyAdi(baslangic.Month)[..3], (double)tutar));
        }

        // The two boxes sit above the twelve-month chart.
        return Ui.Dikey(10, Ui.Izgara(
            [
                Ui.Istatistik("Bu ay ciro", Ed.Para(ciro), "grafik", "mor"),
                Ui.Istatistik("Bu ay tahsilat", Ed.Para(tahsilat), "cuzdan", "yesil"),
            ], 2),
            Ui.CubukGrafik(aylar, "para", 180));
    }

    /// <summary>Kategori kullanım oranları (bu ay).</summary>
    public static object PanoKullanim(Uygulama app)
    {
        var ay = Tr.AyBasi();
        // First of the month, plus one month, minus one day gives the last day of this month.
        var ayBitisi = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Ed.Inv);
        var kategoriler = EdRaporlar.KategoriKullanim(app, ay, ayBitisi);
        // With no categories, an empty-state placeholder is returned instead of a chart.
        if (kategoriler.Count == 0)
            return Ui.Bos("Bu ay kiralama yok.", "grafik");

        // Rates are rounded to one decimal before charting.
        return Ui.CubukGrafik(kategoriler.Select(o => (o.Kategori, (double)Ed.Yuvarla(o.Oran, 1))), "yuzde", 180);
    }

    /// <summary>Teklif → sipariş dönüşüm oranı (bu ay).</summary>
    public static object PanoTeklifDonusum(Uygulama app)
    {
        var ay = Tr.AyBasi();
        // Quotes dated this month: total, accepted and rejected counts, and the value of those
        // still open.
        var satir = app.Db.Satir("SELECT COUNT(*) AS `n`, SUM(CASE WHEN `durum` = 'kabul' THEN 1 ELSE 0 END) AS `kabul`, " +
            "SUM(CASE WHEN `durum` = 'red' THEN 1 ELSE 0 END) AS `red`, " +
            "COALESCE(SUM(CASE WHEN `durum` IN ('taslak','gonderildi','revize_edildi') THEN `genel_toplam` ELSE 0 END),0) AS `bekleyen` " +
            "FROM `teklif` WHERE `tarih` >= ?", ay);
        // Casting to decimal before multiplying keeps fractions: 1 of 3 gives 33.33, and 7 of 20
        // gives 35. No quotes gives 0 instead of a division by zero.
        var dönüşüm = satir.Tam("n") > 0 ? (decimal)satir.Tam("kabul") * 100 / satir.Tam("n") : decimal.Zero;

        // 40 % or more shows green; the open-quote box opens the quote list filtered to sent
        // quotes when clicked.
        return Ui.Izgara(
        [
            Ui.Istatistik("Dönüşüm", Ed.Yuzde(dönüşüm, 0), "hedef", dönüşüm >= 40 ? "yesil" : "turuncu",
                satir.Tam("kabul") + " kabul / " + satir.Tam("n") + " teklif"),
            Ui.Istatistik("Bekleyen teklif", Ed.Para(satir["bekleyen"]), "belge", "mavi", satir.Tam("red") + " red",
                () => Gezgin.Liste("teklif", new { Durum = "gonderildi" })),
        ], 2);
    }
}
