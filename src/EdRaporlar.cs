/*
 * Builds read-only management report pages for a rental business by querying the database,
 * aggregating rows in memory and returning WPF elements made of cards, tables, charts and stat
 * tiles. Most pages follow one path: Donem resolves the reporting range from page parameters, the
 * data is gathered and grouped, two parallel row sets are built (display cells for the table and
 * raw values for Excel export), and the result is stacked vertically under a Filtre bar. Changing
 * a filter writes new values into the page parameters and calls the page refresh, which rebuilds
 * the whole page from scratch. The helpers KiralananAdetGun, UrunGelirleri and SatinAlmaOnerileri
 * are shared between pages, so a change to their rules changes every report that uses them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace RaldaRix
{
    /// Yönetim raporları — Raporlar yalnız okur, hiçbir şey değiştirmez.
    public static class EdRaporlar
    {
        /// <summary>
        /// Usage of one category over a period: rented unit-days against the unit-days that could
        /// have been rented. Oran returns 0 instead of dividing when capacity is zero or negative;
        /// for 45 rented over 150 available unit-days it gives 45 / 150 × 100 = 30.
        /// </summary>
        public sealed record KategoriOrani(string Kategori, decimal KiralananAdetGun, decimal KullanilabilirAdetGun)
        {
            /// Dönem kapasitesine göre yüzde.
            public decimal Oran => KullanilabilirAdetGun <= 0 ? 0
                : KiralananAdetGun / KullanilabilirAdetGun * 100m;
        }

        /// <summary>
        /// One purchase suggestion: product id, amount paid for sub-rentals over the last 12
        /// months, the largest quantity on a single sub-rental line, the threshold that amount had
        /// to reach, and the unit purchase cost used to price the suggestion.
        /// </summary>
        public sealed record SatinAlmaOnerisi(long Urun, decimal Odenen12Ay, long EnCokAdet, decimal Esik, decimal AlisMaliyeti);

        // ------------------------------------------------------------- ortak

        public static (string bas, string bit) Donem(SayfaBaglami b, int geriGun = 90, int ileriGun = 0)
        {
            // Falls back to geriGun days back when the "bas" parameter is missing or unparseable,
            // and to today plus ileriGun for "bit"; with the defaults the range is the last 90
            // days up to today.
            var baslangic = Alan.TarihCoz(Ed.Metin(b.Al("bas"))) ?? Ed.GunOnce(geriGun);
            var bitis = Alan.TarihCoz(Ed.Metin(b.Al("bit"))) ?? Ed.GunEkle(Tr.Bugun(), ileriGun);
            // A range entered in reverse order is swapped rather than rejected, so every caller
            // can count on receiving a start followed by an end.
            if (Ed.Once(bitis, baslangic)) (baslangic, bitis) = (bitis, baslangic);
            return (baslangic, bitis);
        }

        /// <summary>
        /// Builds the period filter bar shared by most pages; bas and bit must already be in
        /// yyyy-MM-dd form, because ParseExact throws a FormatException on anything else.
        /// </summary>
        public static UIElement Filtre(SayfaBaglami b, string bas, string bit, params UIElement[] ekler)
        {
            var basGirdi = Ui.Tarih(deger: System.DateTime.ParseExact(bas, "yyyy-MM-dd", Ed.Inv));
            basGirdi.Width = 150;
            var bitGirdi = Ui.Tarih(deger: System.DateTime.ParseExact(bit, "yyyy-MM-dd", Ed.Inv));
            bitGirdi.Width = 150;
            var etiket = Ui.Yazi("Dönem");
            etiket.VerticalAlignment = VerticalAlignment.Center;
            // Runs when the button is pressed: it stores both dates back into the page parameters
            // in the same format Donem reads, then refreshes so the whole report is rebuilt with
            // the new range.
            void Uygula()
            {
                // A cleared date picker keeps the date the page was built with instead of removing
                // the parameter, so the range never becomes half empty.
                b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Ed.Inv) ?? bas;
                b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Ed.Inv) ?? bit;
                b.Yenile();
            }
            var goster = Ui.Buton("Göster", stil: "ikincil", ikon: "filtre", acki: Uygula);
            var satir = new WrapPanel();
            // Extra controls such as a selector or an Excel button come after the fixed period
            // controls; null entries are skipped, so callers can pass an optional control without
            // checking it first.
            foreach (var oge in new UIElement[] { etiket, basGirdi, bitGirdi, goster }.Concat(ekler))
            {
                if (oge == null) continue;
                if (oge is FrameworkElement f) f.Margin = new Thickness(0, 4, 10, 4);
                satir.Children.Add(oge);
            }
            return Ui.Kart(satir);
        }

        /// <summary>
        /// Returns an export button whose click handler captures the row list; the rows are
        /// therefore read when the button is clicked, not when the button is created.
        /// </summary>
        public static Button Excel(Uygulama app, string dosya, string sayfa, string[] basliklar,
                                   List<IReadOnlyList<object?>> satirlar)
            => Ui.Buton("Excel'e aktar", stil: "hayalet", ikon: "excel", acki: () =>
            {
                // An empty row list shows an information notice instead of writing an empty
                // workbook.
                if (satirlar.Count == 0) { app.Bildir("bilgi", "Aktarılacak satır yok."); return; }
                // Today's value is appended to the file name, so exports of the same report on
                // different days get different names.
                DisaAktar.Tablo(app, dosya + "-" + Tr.Bugun(), sayfa, basliklar, satirlar);
            });

        /// <summary>
        /// Formats pay / payda as a percentage, or a dash when the denominator is zero or negative;
        /// for example 3 lost out of 40 shipped with two digits gives the percentage of 7.5.
        /// </summary>
        public static string Oran(decimal pay, decimal payda, int basamak = 1)
            => payda <= 0 ? "—" : Ed.Yuzde(pay / payda * 100m, basamak);

        /// <summary>
        /// Puts a table in a card; when enAz is positive the table is first wrapped with
        /// Ui.GenisTablo and that minimum width.
        /// </summary>
        private static UIElement Kart(UIElement tablo, string? baslik, double enAz = 0)
            => Ui.Kart(enAz > 0 ? Ui.GenisTablo(tablo, enAz) : tablo, baslik);

        private static UIElement Yetkisiz(string metin) => Ui.Uyari(metin);

        /// Dönemdeki gün sayısı (en az 1).
        public static int GunSayisi(string bas, string bit) => System.Math.Max(1, Tr.GunFarki(bas, bit) + 1);

        /// Her ürün için dönemde KESİN kiralamaya ayrılan adet-gün. Bloklar SQL'de
        /// dönemle kesiştirilir; takvimdeki blok süresi sayılır.
        public static Dictionary<long, decimal> KiralananAdetGun(Uygulama app, string bas, string bit)
            => app.Db.Satirlar(
                    "SELECT b.`urun_id`, SUM(b.`adet` * (julianday(MIN(b.`bitis`, ?)) - julianday(MAX(b.`baslangic`, ?)) + 1)) AS `ag` "
                  + "FROM `stok_blok` b JOIN `kiralama` k ON k.`id` = b.`kiralama_id` "
                  + "WHERE b.`kaynak_turu` = 'kiralama_kesin' AND k.`durum` NOT IN ('iptal','opsiyon') "
                  + "AND b.`baslangic` <= ? AND b.`bitis` >= ? GROUP BY b.`urun_id`",
                    bit, bas, bit, bas)
                  .ToDictionary(r => r.Tam("urun_id"), r => System.Math.Max(0, r.Ondalik("ag")));

        /// <summary>
        /// Groups active products by category; because only active products are read, rented
        /// unit-days of inactive products are left out of every category total.
        /// </summary>
        public static List<KategoriOrani> KategoriKullanim(Uygulama app, string bas, string bit)
        {
            var ag = KiralananAdetGun(app, bas, bit);
            var gun = GunSayisi(bas, bit);
            var urunler = app.Listele("urun", new Kosul { ["aktif"] = 1 });
            return urunler.GroupBy(u => u.Metin("kategori"))
                .Select(g => new KategoriOrani(
                    app.Goster("urun", "kategori", g.Key),
                    g.Sum(u => ag.TryGetValue(u.Id, out var x) ? x : 0m),
                    g.Sum(u => Ed.KullanilabilirStok(app, u) * (decimal)gun)))
                .Where(k => k.KiralananAdetGun > 0)
                .OrderByDescending(k => k.Oran).ToList();
        }

        // ------------------------------------------------------------- Kullanım oranı

        public static object KullanimOrani(Uygulama app, SayfaBaglami b)
        {
            // Defaults to the last 90 days when the page has no period parameters.
            var (baslangic, bitis) = Donem(b, 90);
            var gun = GunSayisi(baslangic, bitis);
            var ag = KiralananAdetGun(app, baslangic, bitis);
            // The product list is ordered by category and name, but the rows are sorted again
            // below by ratio, so the final order is usage descending.
            var urunler = app.Listele("urun", new Kosul { ["aktif"] = 1 }, "kategori ASC, ad ASC");

            var satirlar = urunler.Select(u =>
            {
                var kullanilabilir = Ed.KullanilabilirStok(app, u);
                var kiralanan = ag.TryGetValue(u.Id, out var x) ? x : 0m;
                var kapasite = kullanilabilir * (decimal)gun;
                // Per-product usage = rented unit-days / (available stock × days) × 100, or 0 when
                // the product has no available stock; for example 120 rented unit-days on 4 units
                // over 60 days gives 120 / 240 × 100 = 50.
                return (u, kullanilabilir, kiralanan, kapasite, oran: kapasite > 0 ? kiralanan / kapasite * 100m : 0m);
            }).OrderByDescending(s => s.oran).ToList();

            var basliklar = new[] { "Kod", "Ürün", "Kategori", "Stok", "Kiralanan adet-gün", "Kullanılabilir adet-gün", "Kullanım %" };
            // Export rows carry raw numbers and a separate code column, while the table rows below
            // hold formatted cells; both come from the same sorted list, so the row orders match.
            var dizi = satirlar.Select(s => (IReadOnlyList<object?>)new object?[]
            {
                s.u.Metin("kod"), s.u.Metin("ad"), app.Goster("urun", "kategori", s.u["kategori"]),
                s.kullanilabilir, Ed.Yuvarla(s.kiralanan, 0), s.kapasite, Ed.Yuvarla(s.oran, 1),
            }).ToList();

            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Kategori", false, "*"),
                new TabloSutunu("Stok", true), new TabloSutunu("Kiralanan a-g", true),
                new TabloSutunu("Kullanılabilir a-g", true), new TabloSutunu("Kullanım"),
            }, satirlar.Select(s => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(s.u.Metin("ad"), s.u.Metin("kod")),
                app.Goster("urun", "kategori", s.u["kategori"]),
                Tr.SayiBicim(s.kullanilabilir), Tr.SayiBicim(Ed.Yuvarla(s.kiralanan, 0)),
                Tr.SayiBicim(s.kapasite),
                Ui.Rozet(Ed.Yuzde(s.oran, 1), s.oran >= 50 ? "yesil" : s.oran >= 20 ? "sari" : "gri"),
            }), acki: i => Gezgin.Ac("urun", satirlar[i].u.Id), yoksa: "Aktif ürün yok.");

            // Category ratios are rounded to one decimal and converted to double for the bar
            // chart.
            var seri = KategoriKullanim(app, baslangic, bitis).Select(k => (k.Kategori, (double)Ed.Yuvarla(k.Oran, 1))).ToList();

            // Aylık kullanım eğrisi: her ay dönemle kırpılır, en çok 24 ay gösterilir.
            var aylar = new List<(string etiket, double oran)>();
            var bas = System.DateTime.ParseExact(baslangic, "yyyy-MM-dd", Ed.Inv);
            var bit = System.DateTime.ParseExact(bitis, "yyyy-MM-dd", Ed.Inv);
            // Total available stock is computed once and reused as the capacity base for every
            // month.
            var toplamKullanilabilir = urunler.Sum(u => (decimal)Ed.KullanilabilirStok(app, u));
            // Starts at the first day of the start month, so a partial first month is included;
            // the count check stops the curve after 24 points even for a longer range.
            for (var ay = new System.DateTime(bas.Year, bas.Month, 1); ay <= bit && aylar.Count < 24; ay = ay.AddMonths(1))
            {
                var a = Ed.En(ay.ToString("yyyy-MM-dd", Ed.Inv), baslangic, false);
                var z = Ed.En(ay.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", Ed.Inv), bitis, true);
                // Runs one clipped unit-day query per month, so a two-year range issues 24 extra
                // queries.
                var ayAg = KiralananAdetGun(app, a, z).Values.Sum();
                // Capacity uses the day count of the clipped month, so a half month is compared
                // with half a month of stock rather than a full month.
                var kapasite = toplamKullanilabilir * GunSayisi(a, z);
                // The label is the first three letters of the month name followed by the two-digit
                // year.
                aylar.Add((Tr.AyAdi(ay.Month)[..3] + " " + ay.ToString("yy", Ed.Inv),
                    kapasite > 0 ? (double)Ed.Yuvarla(ayAg / kapasite * 100m, 1) : 0));
            }

            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "kullanim-orani", "Kullanım oranı", basliklar, dizi)),
                Ui.Kolonlar((Ui.Kart(Ui.CubukGrafik(seri, "yuzde", 180), "Kategori bazında kullanım"), 1),
                            (Ui.Kart(Ui.AlanGrafik(aylar, "yuzde", 220), "Aylık kullanım eğrisi"), 1)),
                Kart(tablo, $"Ürün bazında kullanım ({gun} gün)", 760),
                Ui.Ipucu("Kullanım = kesin kiralama blok adet-günü / (kullanılabilir stok × gün). " +
                         "Bloklar hazırlık ve temizlik tamponlarını içerir."));
        }

        // ------------------------------------------------------------- Ürün gelir ve amortisman

        /// Opsiyon/iptal olmayan kiralamaların kalemlerinden, genel iskonto düşülerek, ürün
        /// bazında kira geliri. Set kalemi bileşenlere (bileşen adet × günlük fiyat) payıyla dağıtılır.
        public static Dictionary<long, decimal> UrunGelirleri(Uygulama app, string bas, string bit)
        {
            // Maps product id to net rental revenue for rentals whose event start falls within
            // bas..bit, both ends inclusive.
            var sonuc = new Dictionary<long, decimal>();
            var kalemler = app.Db.Satirlar(
                "SELECT c.`kalem_turu`, c.`urun_id`, c.`set_paket_id`, c.`adet`, c.`tutar`, k.`genel_iskonto_orani` " +
                "FROM `kiralama_kalem` c JOIN `kiralama` k ON k.`id` = c.`kiralama_id` " +
                "WHERE k.`durum` NOT IN ('opsiyon','iptal') AND substr(k.`etkinlik_bas`,1,10) >= ? " +
                "AND substr(k.`etkinlik_bas`,1,10) <= ?", bas, bit);
            // Caches set components by set id, so a set that appears on many rental lines loads
            // its components only once per call.
            var setBilesen = new Dictionary<long, List<Kayit>>();
            foreach (var c in kalemler)
            {
                // Applies the rental-wide discount to each line; a line of 1000 with a 10 %
                // discount contributes 1000 × (1 − 10 / 100) = 900.
                var net = c.Ondalik("tutar") * (1m - c.Ondalik("genel_iskonto_orani") / 100m);
                var tur = c.Metin("kalem_turu");
                // Product and sub-rental lines are credited straight to their product; lines
                // without a product id, and any kalem type other than these and sets, add nothing.
                if ((tur is "urun" or "alt_kiralama") && c.Tam("urun_id") > 0)
                {
                    sonuc[c.Tam("urun_id")] = sonuc.GetValueOrDefault(c.Tam("urun_id")) + net;
                }
                else if (c.Metin("kalem_turu") == "set" && c.Tam("set_paket_id") > 0)
                {
                    if (!setBilesen.TryGetValue(c.Tam("set_paket_id"), out var bilesenler))
                        setBilesen[c.Tam("set_paket_id")] = bilesenler = app.Kalemler("set_paket", c.Tam("set_paket_id"));
                    // Her bileşenin payı: bileşen adet × ürünün günlük fiyatı.
                    var pay = bilesenler
                        .Select(x => (urun: x.Tam("urun_id"), deger: x.Tam("adet") * (Ed.Bul(app, "urun", x["urun_id"])?.Ondalik("gunluk_fiyat") ?? 0)))
                        .ToList();
                    var toplam = pay.Sum(p => p.deger);
                    // The condition is the same for every element, so when all weights are zero
                    // the set line's revenue is dropped entirely. Otherwise the net is split by
                    // weight; for example a set net of 600 with weights A = 2 × 50 = 100 and B = 1
                    // × 200 = 200 gives A 200 and B 400.
                    foreach (var p in pay.Where(p => toplam > 0))
                        sonuc[p.urun] = sonuc.GetValueOrDefault(p.urun) + net * p.deger / toplam;
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Computes the full product revenue dictionary for the range and picks one entry,
        /// returning 0 when the product had none.
        /// </summary>
        public static decimal UrunGeliri(Uygulama app, long urunId, string bas, string bit)
            => UrunGelirleri(app, bas, bit).GetValueOrDefault(urunId);

        public static object GelirAmortisman(Uygulama app, SayfaBaglami b)
        {
            // Only users who pass Ed.Yetkili see this page; everyone else gets a warning card and
            // no query runs.
            if (!Ed.Yetkili(app)) return Yetkisiz("Gelir ve amortisman raporunu yalnızca yönetici görebilir.");
            var (baslangic, bitis) = Donem(b, 365);
            var donem = UrunGelirleri(app, baslangic, bitis);        // dönemin kira gelirleri
            // Amortization uses revenue over all time, from the earliest possible date to
            // Ed.SonsuzTarih, independent of the selected period; the period only affects the
            // revenue, maintenance and damage columns.
            var tum = UrunGelirleri(app, "0000-01-01", Ed.SonsuzTarih); // amortisman: tüm zaman
            // Maintenance cost per product for non-cancelled jobs that start within the period.
            var bakim = app.Db.Satirlar(
                    "SELECT `urun_id`, SUM(`maliyet`) AS `m` FROM `bakim` "
                  + "WHERE `durum` != 'iptal' AND `baslangic` >= ? AND `baslangic` <= ? GROUP BY `urun_id`", baslangic, bitis)
                .ToDictionary(r => r.Tam("urun_id"), r => r.Ondalik("m"));
            // Per product over the period: "gelir" adds the customer fee of damage charged to the
            // customer that was not given up or found again, and "kayip" counts lost units that
            // were not found again and were either not charged or later given up. These lost units
            // are priced below at the replacement cost.
            var hasar = app.Db.Satirlar(
                    "SELECT `urun_id`, SUM(CASE WHEN `musteriye_yansit` = 1 AND `durum` NOT IN ('vazgecildi','bulundu_iptal') THEN `musteri_bedeli` ELSE 0 END) AS `gelir`, "
                  + "SUM(CASE WHEN `tur` = 'kayip' AND `durum` != 'bulundu_iptal' AND (`musteriye_yansit` = 0 OR `durum` = 'vazgecildi') THEN `adet` ELSE 0 END) AS `kayip` "
                  + "FROM `hasar_kayip` WHERE substr(`tespit_tarihi`,1,10) >= ? AND substr(`tespit_tarihi`,1,10) <= ? GROUP BY `urun_id`", baslangic, bitis)
                .ToDictionary(r => r.Tam("urun_id"), r => r);

            // Reads every product, active or not, and keeps those that have any revenue,
            // maintenance or damage figure or a purchase cost, so a product bought but never
            // rented still shows its investment.
            var urunler = app.Listele("urun", null, "ad ASC")
                .Where(u => donem.ContainsKey(u.Id) || tum.ContainsKey(u.Id) || bakim.ContainsKey(u.Id) || hasar.ContainsKey(u.Id) || u.Ondalik("alis_maliyeti") > 0)
                .ToList();
            var satirlar = new List<IEnumerable<object?>>();
            var dizi = new List<IReadOnlyList<object?>>();
            var urunIdleri = new List<long>();
            foreach (var u in urunler)
            {
                var kullanilabilir = Ed.KullanilabilirStok(app, u);
                // Investment = unit purchase cost × current available stock, so a stock change
                // alters the amortization figure of past revenue too.
                var yatirim = u.Ondalik("alis_maliyeti") * kullanilabilir;
                var gelir = Ed.Yuvarla(donem.GetValueOrDefault(u.Id), 2);
                var toplamGelir = tum.GetValueOrDefault(u.Id);
                // Amortization % = all-time revenue / investment × 100, or 0 without investment;
                // 15000 earned on an investment of 10000 gives 150, which the badge shows green
                // (100 and above), with 50 to 100 yellow and lower gray.
                var amortisman = yatirim > 0 ? toplamGelir / yatirim * 100m : 0m;
                var bak = bakim.GetValueOrDefault(u.Id);
                var yans = hasar.TryGetValue(u.Id, out var h) ? h.Ondalik("gelir") : 0m;
                var kayipBedel = (hasar.TryGetValue(u.Id, out var h2) ? h2.Tam("kayip") : 0) * u.Ondalik("yenileme_bedeli");
                // Net contribution = period revenue + damage fees charged − maintenance −
                // unreflected lost units × replacement cost; for example 5000 + 300 − 800 − 2 ×
                // 250 = 4000.
                var net = gelir + yans - bak - kayipBedel;
                // Product ids are kept in a list parallel to the table rows so that a click on row
                // i opens the right product.
                urunIdleri.Add(u.Id);
                satirlar.Add(new object?[]
                {
                    Ui.IkiSatir(u.Metin("ad"), u.Metin("kod")), Ed.Para(gelir), Ed.Para(yatirim),
                    Ui.Rozet(Ed.Yuzde(amortisman, 1), amortisman >= 100 ? "yesil" : amortisman >= 50 ? "sari" : "gri"),
                    Ed.Para(bak), Ed.Para(yans), Ed.Para(kayipBedel), Ui.Kalin(Ed.Para(net)),
                });
                dizi.Add(new object?[]
                {
                    u.Metin("kod"), u.Metin("ad"), gelir, yatirim, Ed.Yuvarla(amortisman, 1), bak, yans, kayipBedel, net,
                });
            }
            var basliklar = new[] { "Kod", "Ürün", "Dönem kira geliri", "Yatırım (alış × stok)", "Amortisman % (tüm zaman)", "Bakım-onarım", "Hasar-kayıp geliri", "Yansıtılmayan kayıp", "Net katkı" };
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Kira geliri", true), new TabloSutunu("Yatırım", true),
                new TabloSutunu("Amortisman", false), new TabloSutunu("Bakım", true), new TabloSutunu("Hasar geliri", true),
                new TabloSutunu("Kayıp", true), new TabloSutunu("Net katkı", true),
            }, satirlar, acki: i => Gezgin.Ac("urun", urunIdleri[i]), yoksa: "Dönemde gelir yok.");

            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "gelir-amortisman", "Gelir ve amortisman", basliklar, dizi)),
                Kart(tablo, "Ürün bazında gelir ve amortisman", 900),
                Ui.Ipucu("Set gelirleri bileşenlere (bileşen adet × günlük fiyat) payıyla dağıtılır. " +
                         "Amortisman = tüm zamanların kira geliri / (birim alış maliyeti × kullanılabilir stok)."));
        }

        // ------------------------------------------------------------- Stok açığı

        public static object StokAcigi(Uygulama app, SayfaBaglami b)
        {
            var bugun = Tr.Bugun();
            // The "gun" parameter is clamped to 7..180 days (5 becomes 7, 400 becomes 180); a
            // missing or non-numeric value falls back to 60.
            var gun = Cevir.SayisalMi(b.Al("gun")) ? (int)System.Math.Clamp(Cevir.Tam(b.Al("gun")), 7L, 180L) : 60;
            var bitis = Ed.GunEkle(bugun, gun);
            // Only products with an active block overlapping today..horizon are examined, so
            // products with no upcoming commitment never appear.
            var ufuktaBlok = app.Db.KolonTam(
                "SELECT DISTINCT `urun_id` FROM `stok_blok` WHERE `aktif` = 1 AND `baslangic` <= ? AND `bitis` >= ?", bitis, bugun);

            var satirlar = new List<(Kayit u, Ed.MusaitlikSonucu kesin, Ed.MusaitlikSonucu dahil)>();
            foreach (var urunId in ufuktaBlok)
            {
                var u = app.Bul("urun", urunId);
                if (u == null) continue;
                // Availability is checked twice per product: once with only confirmed reservations
                // counted and once with options included.
                satirlar.Add((u,
                    Ed.Musait(app, urunId, bugun, bitis, kesinMi: true),   // yalnız kesin
                    Ed.Musait(app, urunId, bugun, bitis, kesinMi: false))); // opsiyonlar dahil
            }
            // En az yeterli olanlar üstte.
            satirlar = satirlar.OrderBy(s => s.dahil.Musait).ToList();

            var basliklar = new[] { "Ürün", "Stok", "En dar gün (kesin)", "Müsait (kesin)", "Eksik (kesin)",
                                    "En dar gün (opsiyon dahil)", "Müsait (dahil)", "Eksik (dahil)" };
            var dizi = satirlar.Select(s => (IReadOnlyList<object?>)new object?[]
            {
                s.u.Metin("ad"), s.kesin.Stok, Tr.TarihBicim(s.kesin.EnDarGun), s.kesin.Musait, System.Math.Max(0, -s.kesin.Musait),
                Tr.TarihBicim(s.dahil.EnDarGun), s.dahil.Musait, System.Math.Max(0, -s.dahil.Musait),
            }).ToList();

            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Stok", true),
                new TabloSutunu("En dar (kesin)"), new TabloSutunu("Müsait", true),
                new TabloSutunu("En dar (dahil)"), new TabloSutunu("Müsait", true), new TabloSutunu("Durum"),
            }, satirlar.Select(s => (IEnumerable<object?>)new object?[]
            {
                s.u.Metin("ad"), Tr.SayiBicim(s.kesin.Stok),
                Tr.TarihBicim(s.kesin.EnDarGun), Tr.SayiBicim(s.kesin.Musait),
                Tr.TarihBicim(s.dahil.EnDarGun), Tr.SayiBicim(s.dahil.Musait),
                s.kesin.Musait < 0 ? Ui.Rozet("Eksik " + -s.kesin.Musait, "kirmizi")
                : s.dahil.Musait < 0 ? Ui.Rozet("Opsiyonla eksik " + -s.dahil.Musait, "sari")
                : Ui.Rozet("Yeterli", "yesil"),
            }), acki: i => Gezgin.Sayfa("musaitlik", new { urun = satirlar[i].u.Id, gun = satirlar[i].dahil.EnDarGun }),
            yoksa: "Önümüzdeki dönemde blok yok.");

            // Alt kiralama gereken siparişler: stoğu yetmeyen kalemi olanlar.
            var siparisler = app.Listele("kiralama", new Kosul { ["durum"] = Ed.AktifDurumlar, ["etkinlik_bas >="] = bugun, ["etkinlik_bas <="] = bitis + " 23:59:59" }, "etkinlik_bas ASC");
            var gereken = new List<(Kayit kiralama, List<Ed.EksikKalem> eksik)>();
            foreach (var k in siparisler)
            {
                // The yalnizKesin flag is passed as true only for orders whose status is opsiyon;
                // orders whose shortage list is empty are left out of the table.
                var eksik = Ed.EksikListesi(app, k, k.Id, app.Kalemler("kiralama", k.Id), yalnizKesin: k.Metin("durum") == "opsiyon");
                if (eksik.Count > 0) gereken.Add((k, eksik));
            }
            var gerekenTablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Sipariş", false, "*"), new TabloSutunu("Tarih"), new TabloSutunu("Eksik", false, "2*"),
            }, gereken.Select(g => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(g.kiralama.Metin("kiralama_no") + " · " + g.kiralama.Metin("etkinlik_adi"), app.Goster("kiralama", "durum", g.kiralama["durum"])),
                Tr.TarihBicim(g.kiralama["etkinlik_bas"]),
                string.Join(", ", g.eksik.Select(x => x.Adet + " × " + x.Ad)),
            }), null, i => Gezgin.Ac("kiralama", gereken[i].kiralama.Id),
            "Alt kiralama gereken sipariş yok.", true, null, false);

            // The selector offers 30, 60 and 90 days; changing it stores the value in the "gun"
            // parameter and rebuilds the page, where the clamp above applies again.
            var gunSecim = Ui.Secim(null, new[] { 30, 60, 90 }.Select(g => new SecimOgesi(g.ToString(Ed.Inv), g + " gün")), gun.ToString(Ed.Inv));
            gunSecim.Width = 120;
            gunSecim.Degisti += (_, _) =>
            {
                b.Parametreler["gun"] = gunSecim.SeciliDeger;
                b.Yenile();
            };
            return Ui.Dikey(16,
                Ui.Kart(Ui.Yatay(10, Ui.Yazi("Öngörü süresi"), gunSecim,
                    Excel(app, "stok-acigi", "Stok açığı", basliklar, dizi))),
                Kart(tablo, $"Önümüzdeki {gun} gün — en dar gün ve eksik", 820),
                Ui.Kart(gerekenTablo, "Alt kiralama gereken siparişler"));
        }

        // ------------------------------------------------------------- Sahadaki ekipman

        public static object SahadakiEkipman(Uygulama app, SayfaBaglami b)
        {
            var fiyat = Ed.FiyatGorur(app);
            // Considers rentals in the preparation, dispatched, on-site and awaiting-return
            // statuses, ordered by planned return to the depot.
            var siparisler = app.Listele("kiralama", new Kosul { ["durum"] = new[] { "hazirlaniyor", "sevk_edildi", "sahada", "donus_bekleniyor" } }, "depo_donus_plan ASC");
            var satirlar = new List<IEnumerable<object?>>();
            var dizi = new List<IReadOnlyList<object?>>();
            decimal toplam = 0;
            long adet = 0;
            foreach (var k in siparisler)
            {
                var mutabakat = Ed.Mutabakat(app, k.Id);
                // Outstanding units are what left the depot minus what came back, with returns
                // counted only on lines where a return exists; rentals with nothing outstanding
                // are skipped.
                var eksik = mutabakat.Sum(m => m.Cikan - (m.DonusVar ? m.Donen : 0));
                if (eksik <= 0) continue;
                // Replacement value of the outstanding units, each line priced at its product's
                // replacement cost and 0 for an unknown product.
                var deger = mutabakat.Sum(m => (m.Cikan - (m.DonusVar ? m.Donen : 0)) * (Ed.Bul(app, "urun", m.Urun)?.Ondalik("yenileme_bedeli") ?? 0));
                // Sahada hâlâ duran seri numaralı birimler.
                var seriler = app.Db.Kolon(
                    "SELECT `barkod` FROM `ekipman_birim` WHERE `son_kiralama_id` = ? AND `durum` = 'sahada' AND `birim_tipi` = 'tekil' ORDER BY `barkod`", k.Id)
                    .Select(Cevir.Metin).ToList();
                // Overdue is an ordinal string comparison between the planned return and now,
                // which orders correctly only while both use the same timestamp layout.
                var gecikti = string.CompareOrdinal(k.Metin("depo_donus_plan"), Tr.Simdi()) < 0;
                // The totals for the stat tiles grow only for rentals that passed the outstanding
                // check, so they match the table rows.
                toplam += deger;
                adet += eksik;
                satirlar.Add(new object?[]
                {
                    Ui.IkiSatir(k.Metin("kiralama_no") + " · " + k.Metin("etkinlik_adi"), Ed.Ad(app, "musteri", k["musteri_id"])),
                    Ed.Ad(app, "mekan", k["mekan_id"]), Tr.SayiBicim(eksik), seriler.Count == 0 ? "—" : Tr.Kisalt(string.Join(", ", seriler), 60),
                    fiyat ? Ed.Para(deger) : "—",
                    Ui.Rozet(Tr.TarihSaatBicim(k["depo_donus_plan"]), gecikti ? "kirmizi" : "gri"),
                });
                // Without price permission the export cell holds null and the table shows a dash,
                // so amounts are hidden in both outputs.
                dizi.Add(new object?[] { k.Metin("kiralama_no"), Ed.Ad(app, "musteri", k["musteri_id"]), Ed.Ad(app, "mekan", k["mekan_id"]), eksik, string.Join(", ", seriler), fiyat ? (object?)Ed.Yuvarla(deger, 2) : null, Tr.TarihSaatBicim(k["depo_donus_plan"]), gecikti ? "Gecikti" : "" });
            }
            var basliklar = new[] { "Kiralama", "Müşteri", "Mekan", "Adet", "Seri numaralı birimler", "Yenileme değeri", "Planlanan dönüş", "Durum" };
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Sipariş", false, "2*"), new TabloSutunu("Mekan", false, "*"), new TabloSutunu("Adet", true),
                new TabloSutunu("Birimler", false, "2*"), new TabloSutunu("Değer", true), new TabloSutunu("Dönüş"),
            }, satirlar, yoksa: "Sahada ekipman yok.");

            return Ui.Dikey(16,
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Sahadaki adet", Tr.SayiBicim(adet), "kamyon", "mor"),
                    Ui.Istatistik("Yenileme değeri", fiyat ? Ed.Para(toplam) : "—", "kalkan", "mavi"),
                    Ui.Istatistik("Sipariş", satirlar.Count.ToString(Ed.Inv), "takvim", "turkuaz"),
                    Ui.Kart(Excel(app, "sahadaki-ekipman", "Sahadaki ekipman", basliklar, dizi)),
                }, 4),
                Kart(tablo, "Depo dışındaki ürünler", 880));
        }

        // ------------------------------------------------------------- Bakım ve temizlik

        public static object BakimTemizlik(Uygulama app, SayfaBaglami b)
        {
            var (baslangic, bitis) = Donem(b, 90);
            var kayitlar = app.Db.Satirlar(
                "SELECT * FROM `bakim` WHERE `durum` != 'iptal' AND `baslangic` >= ? AND `baslangic` <= ?", baslangic, bitis);
            var bugun = Tr.Bugun();
            // Groups non-cancelled work orders of the period by type and product; each group
            // becomes one table and export row.
            var gruplar = kayitlar.GroupBy(r => (tur: r.Metin("tur"), urun: r.Tam("urun_id"))).Select(g =>
            {
                var acik = g.Count(r => r.Metin("durum") is "bekliyor" or "devam_ediyor");
                var kapanan = g.Count(r => r.Metin("durum") == "tamamlandi");
                // Lost availability = units × days from start to the actual end, or to today while
                // no full actual end date is set, floored at 0; 2 units in a job still open 4 days
                // after it started give 8 unit-days.
                var sure = g.Sum(r => (decimal)r.Tam("adet") * System.Math.Max(0, Tr.GunFarki(r.Metin("baslangic"),
                    (Ed.Gun(r["gercek_bitis"]).Length == 10 ? Ed.Gun(r["gercek_bitis"]) : bugun))));
                return (tur: g.Key.tur, urun: g.Key.urun,
                    acik, kapanan,
                    sure, ic: g.Where(r => r.Metin("yapan") != "dis_servis").Sum(r => r.Ondalik("maliyet")),
                    dis: g.Where(r => r.Metin("yapan") == "dis_servis").Sum(r => r.Ondalik("maliyet")),
                    ortalama: g.Where(r => Ed.Gun(r["gercek_bitis"]).Length == 10)
                        .Select(r => (decimal)Tr.GunFarki(r.Metin("baslangic"), Ed.Gun(r["gercek_bitis"]))).DefaultIfEmpty(0).Average(),
                    hurda: g.Sum(r => r.Tam("hurda_adet")));
            }).OrderBy(x => x.tur, System.StringComparer.Ordinal).ThenByDescending(x => x.sure).ToList();
            var basliklar = new[] { "Tür", "Ürün", "Açık", "Kapanan", "Ort. süre (gün)", "Müsaitlik kaybı (adet-gün)", "İç ekip maliyeti", "Dış servis maliyeti", "Hurda adet" };
            var dizi = gruplar.Select(g => (IReadOnlyList<object?>)new object?[]
            {
                app.Goster("bakim", "tur", g.tur), Ed.Ad(app, "urun", g.urun), g.acik, g.kapanan,
                Ed.Yuvarla(g.ortalama, 1), g.sure, g.ic, g.dis, g.hurda,
            }).ToList();
            var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Tür / ürün", false, "2*"), new TabloSutunu("Açık", true), new TabloSutunu("Kapanan", true),
                new TabloSutunu("Ort. gün", true), new TabloSutunu("Kayıp a-g", true), new TabloSutunu("İç ekip", true),
                new TabloSutunu("Dış servis", true), new TabloSutunu("Hurda", true),
            }, gruplar.Select(g => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(Ed.Ad(app, "urun", g.urun), app.Goster("bakim", "tur", g.tur)),
                g.acik.ToString(Ed.Inv), g.kapanan.ToString(Ed.Inv), Tr.SayiBicim(Ed.Yuvarla(g.ortalama, 1), 1), Tr.SayiBicim(g.sure),
                Ed.Para(g.ic), Ed.Para(g.dis), g.hurda > 0 ? Ui.Rozet(g.hurda.ToString(Ed.Inv), "kirmizi") : "—",
            }), yoksa: "Dönemde iş emri yok.");
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "bakim-temizlik", "Bakım ve temizlik", basliklar, dizi)),
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Açık iş emri", gruplar.Sum(x => x.acik).ToString(Ed.Inv), "alet", "sari"),
                    Ui.Istatistik("Kapanan", gruplar.Sum(x => x.kapanan).ToString(Ed.Inv), "onay", "yesil"),
                    Ui.Istatistik("Müsaitlik kaybı", Tr.SayiBicim(gruplar.Sum(x => x.sure), 0) + " a-g", "takvim", "turuncu"),
                    Ui.Istatistik("Toplam maliyet", Ed.Para(gruplar.Sum(x => x.ic + x.dis)), "para", "mor"),
                }, 4),
                Kart(tablo, "Tür ve ürün bazında", 860));
        }

        // ------------------------------------------------------------- Hasar ve kayıp

        private static TabloSutunu S(string baslik, bool sag = false, string genislik = "Auto") => new(baslik, sag, genislik, 0, false);

        public static object HasarKayip(Uygulama app, SayfaBaglami b)
        {
            var (baslangic, bitis) = Donem(b, 180);
            var fiyat = Ed.FiyatGorur(app);
            // The left join keeps damage records with no linked rental; their venue is empty and
            // shows as a dash in the venue breakdown. Records later found again are excluded.
            var rows = app.Db.Satirlar(
                "SELECT h.*, k.`mekan_id` FROM `hasar_kayip` h LEFT JOIN `kiralama` k ON k.`id` = h.`kiralama_id` "
              + "WHERE substr(h.`tespit_tarihi`,1,10) >= ? AND substr(h.`tespit_tarihi`,1,10) <= ? AND h.`durum` != 'bulundu_iptal'",
                baslangic, bitis);
            // Collections are summed per damage record over all time with no period filter, so
            // payments made after the period still show as collected.
            var tahsil = app.Db.Satirlar("SELECT `hasar_kayip_id`, SUM(`tutar`) AS `t` FROM `tahsilat` WHERE `hasar_kayip_id` IS NOT NULL AND `yon` = 'giris' GROUP BY `hasar_kayip_id`")
                .ToDictionary(r => r.Tam("hasar_kayip_id"), r => r.Ondalik("t"));
            // Kayıp oranı için paydanın "çıkan" tarafı: o dönemde depodan çıkan ürünlerin toplamı.
            var cikan = app.Db.Satirlar(
                    "SELECT c.`urun_id`, SUM(c.`okutulan_adet`) AS `n` FROM `sevk_kalem` c JOIN `sevk` s ON s.`id` = c.`sevk_id` "
                    + "WHERE s.`tur` = 'depo_cikis' AND s.`durum` = 'tamamlandi' AND substr(s.`gercek_tarih_saat`,1,10) >= ? AND substr(s.`gercek_tarih_saat`,1,10) <= ? GROUP BY c.`urun_id`",
                    baslangic, bitis)
                .ToDictionary(r => r.Tam("urun_id"), r => r.Tam("n"));

            // Only products with at least one loss appear in the ratio table; a product with
            // losses but no shipments in the period shows a dash as its ratio because Oran
            // receives 0 as the denominator.
            var urunler = rows.Where(r => r.Metin("tur") == "kayip").GroupBy(r => r.Tam("urun_id"))
                .Select(g => (urun: g.Key, adet: g.Sum(r => r.Tam("adet")), cikan: cikan.GetValueOrDefault(g.Key))).ToList();
            var toplamKayip = rows.Where(r => r.Metin("tur") == "kayip").Sum(r => r.Tam("adet"));
            var toplamCikan = cikan.Values.Sum();

            var basliklar = new[] { "Kayıt no", "Tarih", "Tür", "Ürün", "Adet", "Müşteri", "Durum", "Onarım", "Müşteri bedeli", "Tahsil" };
            var dizi = rows.Select(r => (IReadOnlyList<object?>)new object?[]
            {
                r.Metin("kayit_no"), Tr.TarihBicim(r["tespit_tarihi"]), app.Goster("hasar_kayip", "tur", r["tur"]),
                Ed.Ad(app, "urun", r["urun_id"]), r.Tam("adet"), Ed.Ad(app, "musteri", r["musteri_id"]),
                app.Goster("hasar_kayip", "durum", r["durum"]), r.Ondalik("onarim_maliyeti"), r.Ondalik("musteri_bedeli"),
                tahsil.GetValueOrDefault(r.Id),
            }).ToList();
            var tablo = Ui.Tablo(new[]
            {
                S("Ürün", false, "*"), S("Kayıp", true), S("Çıkan", true), S("Kayıp oranı", true),
            }, urunler.Select(u => (IEnumerable<object?>)new object?[]
            {
                Ed.Ad(app, "urun", u.urun), u.adet.ToString(Ed.Inv), Tr.SayiBicim(u.cikan), Oran(u.adet, u.cikan, 2),
            }), null, null, "Dönemde kayıp yok.", true, null, false);
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "hasar-kayip", "Hasar ve kayıp", basliklar, dizi)),
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Kayıt", rows.Count.ToString(Ed.Inv), "uyari", "turuncu"),
                    Ui.Istatistik("Kayıp oranı", Oran(toplamKayip, toplamCikan, 2), "hedef", "kirmizi", $"{toplamKayip} / {Tr.SayiBicim(toplamCikan)} çıkan"),
                    Ui.Istatistik("Yansıtılan", fiyat ? Ed.Para(rows.Where(r => r.Bool("musteriye_yansit") && r.Metin("durum") != "vazgecildi").Sum(r => r.Ondalik("musteri_bedeli"))) : "—", "para", "mor"),
                    Ui.Istatistik("İtirazlı", rows.Count(r => r.Metin("durum") == "itirazli").ToString(Ed.Inv), "mesaj", "kirmizi"),
                }, 4),
                Dagilim("Ürün", r => r.Tam("urun_id"), "urun"),
                Dagilim("Müşteri", r => r.Tam("musteri_id"), "musteri"),
                Dagilim("Mekan", r => r.Tam("mekan_id"), "mekan"),
                Ui.Kart(tablo, "Ürün bazında kayıp oranı"));

            UIElement Dagilim(string baslik, System.Func<Kayit, long> anahtar, string tabloAdi)
            {
                // Groups the period's records by the key and totals damage, loss and heavy-soiling
                // units, repair cost, charged amounts, collected amounts and dispute count; groups
                // with the highest charged amount come first.
                var gruplar = rows.GroupBy(anahtar).Select(g => (
                    anahtar: g.Key,
                    hasar: g.Where(r => r.Metin("tur") == "hasar").Sum(r => r.Tam("adet")),
                    kayip: g.Where(r => r.Metin("tur") == "kayip").Sum(r => r.Tam("adet")),
                    kirlenme: g.Where(r => r.Metin("tur") == "asiri_kirlenme").Sum(r => r.Tam("adet")),
                    onarim: g.Sum(r => r.Ondalik("onarim_maliyeti")),
                    yansitilan: g.Where(r => r.Bool("musteriye_yansit") && r.Metin("durum") != "vazgecildi").Sum(r => r.Ondalik("musteri_bedeli")),
                    tahsil: g.Sum(r => tahsil.GetValueOrDefault(r.Id)),
                    itiraz: g.Count(r => r.Metin("durum") == "itirazli"))).OrderByDescending(x => x.yansitilan).ToList();
                return Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
                {
                    S(baslik, false, "2*"), S("Hasar", true), S("Kayıp", true), S("Kirlenme", true), S("Onarım", true), S("Yansıtılan", true), S("Tahsil", true), S("İtiraz", true),
                }, gruplar.Select(g => (IEnumerable<object?>)new object?[]
                {
                    g.anahtar == 0 ? "—" : Ed.Ad(app, tabloAdi, g.anahtar), g.hasar.ToString(Ed.Inv), g.kayip.ToString(Ed.Inv), g.kirlenme.ToString(Ed.Inv),
                    fiyat ? Ed.Para(g.onarim) : "—", fiyat ? Ed.Para(g.yansitilan) : "—", fiyat ? Ed.Para(g.tahsil) : "—",
                    g.itiraz > 0 ? Ui.Rozet(g.itiraz.ToString(Ed.Inv), "kirmizi") : "—",
                }), yoksa: "Kayıt yok."), 820), baslik + " bazında");
            }
        }

        // ------------------------------------------------------------- Satınalma önerisi

        /// Son 12 ayda alt kiralamaya ödenen tutarı eşiği geçen ürünler.
        /// Eşik = birim alış maliyeti × tek alt kiralamadaki en çok adet × öneri oranı; hiçbir şey
        /// değişmez, yalnız öneri listelenir.
        public static List<SatinAlmaOnerisi> SatinAlmaOnerileri(Uygulama app)
        {
            // The suggestion ratio is read from settings and defaults to 0.5 when the setting is
            // missing.
            var oran = Ed.AyarD(app, "oneri_orani", 0.5m);
            // Per product over the last 365 days of non-cancelled sub-rentals, filtered by pickup
            // date: the total paid and the largest quantity on a single line.
            var ted = app.Db.Satirlar(
                    "SELECT c.`urun_id`, SUM(c.`tutar`) AS `t`, MAX(c.`adet`) AS `m` FROM `alt_kiralama_kalem` c "
                  + "JOIN `alt_kiralama` a ON a.`id` = c.`alt_kiralama_id` WHERE a.`durum` != 'iptal' AND substr(a.`teslim_alma`,1,10) >= ? GROUP BY c.`urun_id`",
                    Ed.GunOnce(365));
            var sonuc = new List<SatinAlmaOnerisi>();
            foreach (var r in ted)
            {
                var urun = app.Bul("urun", r.Tam("urun_id"));
                // Products that no longer exist or have no purchase cost cannot be priced and are
                // skipped.
                if (urun == null || urun.Ondalik("alis_maliyeti") <= 0) continue;
                // Threshold = unit cost × largest quantity (at least 1) × ratio, rounded to two
                // decimals; a cost of 400, a largest quantity of 5 and a ratio of 0.5 give 1000,
                // so paying 1200 produces a suggestion and paying 900 does not.
                var esik = Ed.Yuvarla(urun.Ondalik("alis_maliyeti") * System.Math.Max(1, r.Tam("m")) * oran, 2);
                if (r.Ondalik("t") < esik) continue;
                sonuc.Add(new SatinAlmaOnerisi(urun.Id, r.Ondalik("t"), r.Tam("m"), esik, urun.Ondalik("alis_maliyeti")));
            }
            // Ordered by how far the payment exceeds its threshold; thresholds below 1 are treated
            // as 1 so the division stays defined.
            return sonuc.OrderByDescending(x => x.Odenen12Ay / System.Math.Max(1, x.Esik)).ToList();
        }

        // ------------------------------------------------------------- Alt kiralama

        public static object AltKiralama(Uygulama app, SayfaBaglami b)
        {
            // Defaults to the last 365 days, filtered by the date part of the pickup time.
            var (baslangic, bitis) = Donem(b, 365);
            // Each row is one sub-rental line joined with its header, so the header totals repeat
            // on every line of the same sub-rental.
            var rows = app.Db.Satirlar(
                "SELECT a.`id`, a.`tedarikci_id`, a.`toplam_maliyet`, a.`odenen`, a.`kalan_borc`, c.`urun_id`, c.`adet`, c.`gun`, c.`tutar` "
              + "FROM `alt_kiralama` a JOIN `alt_kiralama_kalem` c ON c.`alt_kiralama_id` = a.`id` "
              + "WHERE a.`durum` != 'iptal' AND substr(a.`teslim_alma`,1,10) >= ? AND substr(a.`teslim_alma`,1,10) <= ?",
                baslangic, bitis);
            var tedarikci = rows.GroupBy(r => r.Tam("tedarikci_id")).Select(g =>
            {
                // Keeps one row per Id within the supplier, so cost, paid and remaining debt are
                // summed once per sub-rental rather than once per line, while quantities and
                // unit-days below use every line.
                var altKiralamalar = g.GroupBy(r => r.Id).Select(x => x.First()).ToList();
                // Unit-days are the line quantity times its days, for example 4 units for 3 days
                // give 12.
                return (tedarikci: g.Key, sayi: altKiralamalar.Count, adet: g.Sum(r => r.Tam("adet")), adetGun: g.Sum(r => r.Tam("adet") * r.Tam("gun")),
                    maliyet: altKiralamalar.Sum(r => r.Ondalik("toplam_maliyet")), odenen: altKiralamalar.Sum(r => r.Ondalik("odenen")),
                    kalan: altKiralamalar.Sum(r => r.Ondalik("kalan_borc")));
            }).OrderByDescending(x => x.maliyet).ToList();
            var urun = rows.GroupBy(r => r.Tam("urun_id")).Select(g => (urun: g.Key, adet: g.Sum(r => r.Tam("adet")), adetGun: g.Sum(r => r.Tam("adet") * r.Tam("gun")),
                tutar: g.Sum(r => r.Ondalik("tutar")))).OrderByDescending(x => x.tutar).ToList();

            // Purchase suggestions always cover the last 12 months, independent of the selected
            // period.
            var oneriler = SatinAlmaOnerileri(app);
            var basliklar = new[] { "Tedarikçi", "Alt kiralama", "Adet", "Adet-gün", "Maliyet", "Ödenen", "Kalan borç" };
            // Supplier names are read from the customer table.
            var dizi = tedarikci.Select(t => (IReadOnlyList<object?>)new object?[]
            { Ed.Ad(app, "musteri", t.tedarikci), t.sayi, t.adet, t.adetGun, t.maliyet, t.odenen, t.kalan }).ToList();

            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "alt-kiralama", "Alt kiralama", basliklar, dizi)),
                Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
                {
                    S("Tedarikçi", false, "2*"), S("Sayı", true), S("Adet", true), S("Adet-gün", true), S("Maliyet", true), S("Ödenen", true), S("Kalan", true),
                }, tedarikci.Select(t => (IEnumerable<object?>)new object?[]
                {
                    Ed.Ad(app, "musteri", t.tedarikci), t.sayi.ToString(Ed.Inv), Tr.SayiBicim(t.adet), Tr.SayiBicim(t.adetGun),
                    Ed.Para(t.maliyet), Ed.Para(t.odenen), t.kalan > 0 ? Ui.Rozet(Ed.Para(t.kalan), "kirmizi") : Ed.Para(0),
                }), null, i => Gezgin.Ac("musteri", tedarikci[i].tedarikci), "Dönemde alt kiralama yok.", false, null, false), 760), "Tedarikçi bazında"),
                Ui.Kart(Ui.Tablo(new[]
                {
                    S("Ürün", false, "*"), S("Adet", true), S("Adet-gün", true), S("Tutar", true),
                }, urun.Select(u => (IEnumerable<object?>)new object?[] { Ed.Ad(app, "urun", u.urun), Tr.SayiBicim(u.adet), Tr.SayiBicim(u.adetGun), Ed.Para(u.tutar) }), null, null, "—", true, null, false), "Ürün bazında"),
                Ui.Kart(Ui.Tablo(new[]
                {
                    S("Ürün", false, "*"), S("12 ay ödenen", true), S("Tek seferde en çok", true), S("Eşik", true), S("Öneri"),
                }, oneriler.Select(o => (IEnumerable<object?>)new object?[]
                {
                    Ed.Ad(app, "urun", o.Urun), Ed.Para(o.Odenen12Ay), o.EnCokAdet + " adet", Ed.Para(o.Esik),
                    Ui.Rozet("Satın al: " + o.EnCokAdet + " adet (" + Ed.Para(o.AlisMaliyeti * o.EnCokAdet) + ")", "yesil"),
                }), null, i => Gezgin.Ac("urun", oneriler[i].Urun),
                   "Satın alma önerisi yok: hiçbir üründe alt kiralama ödemesi eşiği geçmedi.", true, null, false), "Satın alma önerisi (son 12 ay)"),
                Ui.Ipucu("Eşik = birim alış maliyeti × tek alt kiralamadaki en çok adet × öneri oranı (Ayarlar › Operasyon)."));
        }

        // ------------------------------------------------------------- Yönetici analizleri

        public static object KiralamaKarlilik(Uygulama app, SayfaBaglami b)
        {
            // Profitability is hidden from users who fail Ed.Yetkili.
            if (!Ed.Yetkili(app)) return Yetkisiz("Kârlılık raporunu yalnızca yönetici görebilir.");
            var (baslangic, bitis) = Donem(b, 180);
            // Rentals whose event starts in the period, excluding options and cancellations,
            // newest first, each paired with its profit breakdown from Ed.KiralamaKarliligi.
            var satirlar = app.Listele("kiralama", new Kosul { ["durum not in"] = new[] { "opsiyon", "iptal" }, ["etkinlik_bas >="] = baslangic, ["etkinlik_bas <="] = bitis + " 23:59:59" }, "etkinlik_bas DESC")
                .Select(k => (k, r: Ed.KiralamaKarliligi(app, k))).ToList();
            var basliklar = new[] { "Kiralama", "Müşteri", "Etkinlik türü", "Net kira", "Hasar geliri", "Alt kiralama", "Personel", "Araç", "Yansıtılmayan onarım", "Brüt kâr", "Kâr oranı" };
            // The export's margin is profit / net rent × 100 rounded to one decimal, or 0 when net
            // rent is not positive, while the table shows a dash in that case through Oran.
            var dizi = satirlar.Select(s => (IReadOnlyList<object?>)new object?[]
            { s.k.Metin("kiralama_no"), Ed.Ad(app, "musteri", s.k["musteri_id"]), app.Goster("kiralama", "etkinlik_turu", s.k["etkinlik_turu"]), s.r.NetKira, s.r.HasarGeliri, s.r.AltKiralama, s.r.Personel, s.r.Arac, s.r.YansitilmayanOnarim, s.r.Kar, s.r.NetKira > 0 ? Ed.Yuvarla(s.r.Kar / s.r.NetKira * 100m, 1) : 0 }).ToList();
            var tablo = Ui.Tablo(new[]
            {
                S("Kiralama", false, "2*"), S("Net kira", true), S("Hasar", true), S("Alt kir.", true), S("Personel", true), S("Araç", true), S("Onarım", true), S("Brüt kâr", true), S("Oran", true),
            }, satirlar.Select(s => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(s.k.Metin("kiralama_no") + " · " + s.k.Metin("etkinlik_adi"), Ed.Ad(app, "musteri", s.k["musteri_id"])),
                Ed.Para(s.r.NetKira), Ed.Para(s.r.HasarGeliri), Ed.Para(s.r.AltKiralama), Ed.Para(s.r.Personel), Ed.Para(s.r.Arac),
                Ed.Para(s.r.YansitilmayanOnarim), Ui.Rozet(Ed.Para(s.r.Kar), s.r.Kar < 0 ? "kirmizi" : "yesil"), Oran(s.r.Kar, s.r.NetKira),
            }), acki: i => Gezgin.Ac("kiralama", satirlar[i].k.Id), yoksa: "Dönemde kiralama yok.");
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "kiralama-karlilik", "Kiralama kârlılığı", basliklar, dizi)),
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Net kira geliri", Ed.Para(satirlar.Sum(s => s.r.NetKira)), "para", "mavi"),
                    Ui.Istatistik("Brüt kâr", Ed.Para(satirlar.Sum(s => s.r.Kar)), "grafik", satirlar.Sum(s => s.r.Kar) < 0 ? "kirmizi" : "yesil"),
                    Ui.Istatistik("Kâr oranı", Oran(satirlar.Sum(s => s.r.Kar), satirlar.Sum(s => s.r.NetKira), 1), "yuzde", "mor"),
                    Ui.Istatistik("Alt kiralama", Ed.Para(satirlar.Sum(s => s.r.AltKiralama)), "gelen", "turuncu"),
                }, 4),
                Ui.Kart(Ui.GenisTablo(tablo, 980), "Sipariş bazında"),
                Ui.Kolonlar((Grup("Etkinlik türü", k => app.Goster("kiralama", "etkinlik_turu", k["etkinlik_turu"])), 1),
                    (Grup("Müşteri tipi", k => app.Goster("musteri", "tip", Ed.Bul(app, "musteri", k["musteri_id"])?["tip"])), 1)),
                Ui.Ipucu("Kâr = (genel toplam − KDV) + yansıtılan hasar bedeli − alt kiralama − personel (günlük ücret × mesai / günlük mesai + fazla mesai) − araç (km × km maliyeti) − müşteriye yansıtılmayan onarım."));

            // Groups the already computed rentals with the given label selector and shows count,
            // net rent, profit and margin, highest profit first; the customer-type grouping looks
            // up the customer once per rental.
            UIElement Grup(string baslik, System.Func<Kayit, string> secici)
            {
                var gruplar = satirlar.GroupBy(s => secici(s.k)).Select(x => (etiket: x.Key, adet: x.Count(),
                    net: x.Sum(s => s.r.NetKira), kar: x.Sum(s => s.r.Kar))).OrderByDescending(x => x.kar).ToList();
                return Ui.Kart(Ui.Tablo(new[]
                {
                    S(baslik, false, "*"), S("Sipariş", true), S("Net kira", true), S("Kâr", true), S("Oran", true),
                }, gruplar.Select(g => (IEnumerable<object?>)new object?[]
                {
                    g.etiket, g.adet.ToString(Ed.Inv), Ed.Para(g.net), Ed.Para(g.kar), Oran(g.kar, g.net, 1),
                }), null, null, "—", true, null, false), baslik + " bazında");
            }
        }

        public static object TeklifDonusum(Uygulama app, SayfaBaglami b)
        {
            // Defaults to the last 180 days and filters offers by their own date.
            var (baslangic, bitis) = Donem(b, 180);
            var teklifler = app.Listele("teklif", new Kosul { ["tarih >="] = baslangic, ["tarih <="] = bitis }, "tarih DESC");
            // Days from offer to conversion are measured only for accepted offers linked to a
            // rental, from the offer date to the rental's creation day, and floored at 0.
            var gun = teklifler.Where(t => t.Metin("durum") == "kabul" && !Cevir.Bos(t["kiralama_id"]))
                .Select(t => (decimal)System.Math.Max(0, Tr.GunFarki(t.Metin("tarih"), Ed.Gun(Ed.Bul(app, "kiralama", t["kiralama_id"])?["olusturma"])))).ToList();
            // Rejected offers are grouped by the display label of their reason; a null or empty
            // label is grouped under "Belirtilmedi".
            var red = teklifler.Where(t => t.Metin("durum") == "red").GroupBy(t => app.Goster("teklif", "red_nedeni", t["red_nedeni"]) ?? "")
                .Select(g => (etiket: g.Key.Length == 0 ? "Belirtilmedi" : g.Key, adet: (double)g.Count())).ToList();
            var basliklar = new[] { "Teklif no", "Tarih", "Müşteri", "Etkinlik", "Temsilci", "Tutar", "Durum", "Red nedeni" };
            var dizi = teklifler.Select(t => (IReadOnlyList<object?>)new object?[]
            { t.Metin("teklif_no"), Tr.TarihBicim(t["tarih"]), Ed.Ad(app, "musteri", t["musteri_id"]), t.Metin("etkinlik_adi"), Ed.Ad(app, "personel", t["satis_temsilcisi_id"]), t.Ondalik("genel_toplam"), app.Goster("teklif", "durum", t["durum"]), app.Goster("teklif", "red_nedeni", t["red_nedeni"]) }).ToList();
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "teklif-donusum", "Teklif dönüşümü", basliklar, dizi)),
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Teklif", teklifler.Count.ToString(Ed.Inv), "belge", "mavi", Ed.Para(teklifler.Sum(t => t.Ondalik("genel_toplam")))),
                    Ui.Istatistik("Kabul oranı", Oran(teklifler.Count(t => t.Metin("durum") == "kabul"), teklifler.Count), "hedef", "yesil"),
                    Ui.Istatistik("Ort. teklif → kabul", Tr.SayiBicim(Ed.Yuvarla(gun.DefaultIfEmpty(0).Average(), 1), 1) + " gün", "saat", "mor"),
                    Ui.Istatistik("Red", teklifler.Count(t => t.Metin("durum") == "red").ToString(Ed.Inv), "kapat", "kirmizi"),
                }, 4),
                Ui.Kolonlar((Grup("Satış temsilcisi", t => Ed.Ad(app, "personel", t["satis_temsilcisi_id"])), 1),
                    (Grup("Etkinlik türü", t => app.Goster("teklif", "etkinlik_turu", t["etkinlik_turu"])), 1)),
                Ui.Kolonlar(
                    (Grup("Kaynak", t => app.Goster("musteri", "kaynak", Ed.Bul(app, "musteri", t["musteri_id"])?["kaynak"]) is { Length: > 0 } kaynak ? kaynak : "Belirtilmedi"), 1),
                    (Ui.Kart(red.Count > 0 ? Ui.HalkaGrafik(red, red.Sum(r => r.adet).ToString(Ed.Inv), "red") : Ui.Bos("Dönemde reddedilen teklif yok.", "onay"), "Red nedenleri"), 1)));

            // Groups the offers of the period with the given selector and shows count, total
            // amount and accepted count with the rate, largest groups first.
            UIElement Grup(string baslik, System.Func<Kayit, string> secici)
            {
                var gruplar = teklifler.GroupBy(secici).Select(x => (etiket: x.Key, adet: x.Count(),
                    tutar: x.Sum(t => t.Ondalik("genel_toplam")), kabul: x.Count(t => t.Metin("durum") == "kabul")))
                    .OrderByDescending(x => x.adet).ToList();
                return Ui.Kart(Ui.Tablo(new[]
                {
                    S(baslik, false, "*"), S("Teklif", true), S("Tutar", true), S("Kabul", true), S("Oran", true),
                }, gruplar.Select(g => (IEnumerable<object?>)new object?[]
                {
                    g.etiket, g.adet.ToString(Ed.Inv), Ed.Para(g.tutar), g.kabul.ToString(Ed.Inv), Oran(g.kabul, g.adet, 1),
                }), null, null, "—", true, null, false), baslik + " bazında");
            }
        }

        public static object TahsilatYaslandirma(Uygulama app, SayfaBaglami b)
        {
            // Amounts are the whole content of this page, so users without price permission get
            // only a warning card.
            if (!Ed.FiyatGorur(app)) return Yetkisiz("Bu rapor tutar içerir; yetkiniz yok.");
            var (baslangic, bitis) = Donem(b, 365);
            // The optional "cari" parameter limits the report to one customer; a missing or
            // non-numeric value means all customers.
            var musteriId = Cevir.SayisalMi(b.Al("cari")) ? Cevir.Tam(b.Al("cari")) : 0L;
            var bugun = Tr.Bugun();
            var kosul = new Kosul { ["durum not in"] = new[] { "opsiyon", "iptal" } };
            if (musteriId > 0) kosul["musteri_id"] = musteriId;
            // Rentals are loaded without a date filter because the balance and aging cover every
            // open rental; only turnover and collected amounts are limited to the period.
            var kiralamalar = app.Listele("kiralama", kosul);
            var musteriler = kiralamalar.GroupBy(k => k.Tam("musteri_id")).Select(g =>
            {
                // The period check compares the day part of the event start with both bounds by
                // ordinal string comparison, both ends inclusive.
                var donem = g.Where(k => System.String.CompareOrdinal(Ed.Gun(k["etkinlik_bas"]), baslangic) >= 0 && System.String.CompareOrdinal(Ed.Gun(k["etkinlik_bas"]), bitis) <= 0).ToList();
                var yas = new decimal[5];
                foreach (var k in g.Where(k => k.Ondalik("kalan") > 0))
                {
                    // Aging is counted from the balance due date when it holds a full date and
                    // from the event start otherwise, up to today.
                    var gecen = Tr.GunFarki(Ed.Gun(k["bakiye_vade"]).Length == 10 ? Ed.Gun(k["bakiye_vade"]) : Ed.Gun(k["etkinlik_bas"]), bugun);
                    // Buckets: not yet due (negative days), 0–30, 31–60, 61–90 and over 90; a
                    // balance due today falls into 0–30, and one 45 days overdue into 31–60.
                    var dilim = gecen < 0 ? 0 : gecen <= 30 ? 1 : gecen <= 60 ? 2 : gecen <= 90 ? 3 : 4;
                    yas[dilim] += k.Ondalik("kalan");
                }
                var m = app.Bul("musteri", g.Key);
                var teminat = Ed.TeminatBakiye(app, "cari_id", g.Key);
                return (musteri: g.Key, m, ciro: donem.Sum(k => k.Ondalik("genel_toplam") + k.Ondalik("hasar_kayip_toplam")),
                    tahsil: donem.Sum(k => k.Ondalik("tahsil_edilen")), kalan: g.Sum(k => k.Ondalik("kalan")), yas, teminat);
            }).Where(x => x.ciro > 0 || x.kalan != 0 || x.teminat != 0).OrderByDescending(x => x.kalan).ToList();
            var basliklar = new[] { "Müşteri", "Dönem cirosu", "Tahsil edilen", "Kalan bakiye", "Vadesi gelmemiş", "0-30", "31-60", "61-90", "90+", "Risk limiti", "Teminat bakiyesi" };
            var dizi = musteriler.Select(x => (IReadOnlyList<object?>)new object?[] { x.m?.Metin("unvan"), x.ciro, x.tahsil, x.kalan, x.yas[0], x.yas[1], x.yas[2], x.yas[3], x.yas[4], x.m?.Ondalik("risk_limiti"), x.teminat }).ToList();
            var tablo = Ui.Tablo(new[]
            {
                S("Müşteri", false, "2*"), S("Ciro", true), S("Tahsil", true), S("Kalan", true), S("Vadesiz", true), S("0-30", true), S("31-60", true), S("61-90", true), S("90+", true), S("Risk"), S("Teminat", true),
            }, musteriler.Select(x =>
            {
                var risk = x.m?.Ondalik("risk_limiti") ?? 0;
                // Risk cell: no limit shows a dash, a balance above the limit is red, at least 80
                // % of the limit is yellow, and below that the share is shown in green; a limit of
                // 10000 with a balance of 8500 is yellow.
                var riskHucre = risk <= 0 ? (object)"—"
                    : x.kalan > risk ? Ui.Rozet("Aştı", "kirmizi")
                    : x.kalan >= risk * 0.8m ? Ui.Rozet("Yakın", "sari")
                    : Ui.Rozet(Oran(x.kalan, risk, 0), "yesil");
                return (IEnumerable<object?>)new object?[]
                {
                    x.m?.Metin("unvan") ?? "—", Ed.Para(x.ciro), Ed.Para(x.tahsil), Ui.Kalin(Ed.Para(x.kalan)), Ed.Para(x.yas[0]), Ed.Para(x.yas[1]), Ed.Para(x.yas[2]), Ed.Para(x.yas[3]), x.yas[4] > 0 ? Ui.Rozet(Ed.Para(x.yas[4]), "kirmizi") : Ed.Para(0),
                    riskHucre, Ed.Para(x.teminat),
                };
            }), acki: i => Gezgin.Ac("musteri", musteriler[i].musteri), yoksa: "Bakiye ya da ciro yok.");
            // The empty value stands for all customers; it is stored in "cari" like any other
            // choice and fails the numeric check above on the next build.
            var secenek = new List<SecimOgesi> { new("", "Tüm müşteriler") };
            secenek.AddRange(app.Listele("musteri", null, "unvan ASC").Select(m => new SecimOgesi(m.Id.ToString(Ed.Inv), m.Metin("unvan"))));
            var secim = Ui.Secim(null, secenek, musteriId > 0 ? musteriId.ToString(Ed.Inv) : "");
            secim.Width = 260;
            secim.Degisti += (_, _) =>
            {
                b.Parametreler["cari"] = secim.SeciliDeger;
                b.Yenile();
            };
            // Totals each aging bucket across customers; the tile for 31–90 days adds buckets 2
            // and 3.
            var toplamAlacak = new[] { 0, 1, 2, 3, 4 }.Select(i => musteriler.Sum(x => x.yas[i])).ToArray();
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, secim, Excel(app, "tahsilat-yaslandirma", "Yaşlandırma", basliklar, dizi)),
                Ui.Izgara(new UIElement[]
                {
                    Ui.Istatistik("Toplam alacak", Ed.Para(musteriler.Sum(x => x.kalan)), "cuzdan", "turuncu"),
                    Ui.Istatistik("Vadesi gelmemiş", Ed.Para(toplamAlacak[0]), "takvim", "gri"),
                    Ui.Istatistik("0-30 gün", Ed.Para(toplamAlacak[1]), "saat", "sari"),
                    Ui.Istatistik("31-90 gün", Ed.Para(toplamAlacak[2] + toplamAlacak[3]), "uyari", "turuncu"),
                    Ui.Istatistik("90+ gün", Ed.Para(toplamAlacak[4]), "uyari", "kirmizi"),
                }, 5, 16, 170),
                Ui.Kart(Ui.GenisTablo(tablo, 1080), "Müşteri bazında ciro, tahsilat ve yaşlandırma"),
                Ui.Ipucu("Yaşlandırma kiralamanın bakiye vadesine göre yapılır; ciro = genel toplam + hasar-kayıp bedeli (dönemde başlayan etkinlikler)."));
        }

        public static object EkipIsYuku(Uygulama app, SayfaBaglami b)
        {
            var (baslangic, bitis) = Donem(b, 30);
            // Daily working hours come from settings, default 9, floored at 1 so the wage
            // proration never divides by zero.
            var mesai = System.Math.Max(1, Ed.AyarD(app, "gunluk_mesai_saat", 9));
            var gorevler = app.Listele("gorev_plani", new Kosul { ["baslangic >="] = baslangic, ["baslangic <="] = bitis + " 23:59:59", ["durum !="] = "iptal" });
            var kisiler = new Dictionary<long, (int is_, decimal saat, int kurulum, int sokum, int gece, int hafta, decimal hakedis)>();
            foreach (var g in gorevler)
            {
                // Staff on a task are its line entries plus the team leader when one is set;
                // Distinct below keeps a leader who is also on the list from being counted twice.
                var kisiIds = app.Kalemler("gorev_plani", g.Id).Select(e => e.Tam("personel_id")).ToList();
                if (!Cevir.Bos(g["ekip_lideri_id"])) kisiIds.Add(g.Tam("ekip_lideri_id"));
                // Tasks without a parseable start fall back to Saat.Simdi for the night and
                // weekend checks.
                var zaman = Cevir.Tarih(g["baslangic"]) ?? Saat.Simdi;
                // Night tasks start from 20:00 up to but not including 06:00; weekend means
                // Saturday or Sunday.
                var gece = zaman.Hour >= 20 || zaman.Hour < 6;
                var hafta = zaman.DayOfWeek == System.DayOfWeek.Sunday || zaman.DayOfWeek == System.DayOfWeek.Saturday;
                foreach (var id in kisiIds.Distinct())
                {
                    var kisi = app.Bul("personel", id);
                    var s = g.Ondalik("mesai_saat");
                    // Pay = daily wage × hours / daily hours + hours beyond daily hours × overtime
                    // rate; a wage of 900, 12 hours, 9 daily hours and a rate of 100 give 1200 +
                    // 300 = 1500, and a person who cannot be found earns 0 but still counts the
                    // task.
                    var hakedis = kisi == null ? 0 : kisi.Ondalik("gunluk_ucret") * s / mesai + System.Math.Max(0, s - mesai) * kisi.Ondalik("saatlik_fazla_mesai");
                    // Permanent staff earn only the overtime part, 300 in the example above.
                    if (kisi != null && kisi.Metin("calisma_tipi") == "kadrolu")
                        hakedis = System.Math.Max(0, s - mesai) * kisi.Ondalik("saatlik_fazla_mesai");
                    // The first task of a person reads the default tuple of zeros, so the counters
                    // start at 0 without a separate insert.
                    var o = kisiler.GetValueOrDefault(id);
                    kisiler[id] = (o.is_ + 1, o.saat + s, o.kurulum + (g.Metin("tur") == "kurulum" ? 1 : 0), o.sokum + (g.Metin("tur") == "sokum" ? 1 : 0), o.gece + (gece ? 1 : 0), o.hafta + (hafta ? 1 : 0), o.hakedis + hakedis);
                }
            }
            var liste = kisiler.OrderByDescending(x => x.Value.saat).ToList();
            // Pay is shown to users with cost permission or the operations role and hidden
            // otherwise.
            var maliyet = Ed.MaliyetGorur(app) || Ed.RolMu(app, "operasyon");
            var basliklar = new[] { "Personel", "Çalışma tipi", "Görev", "Mesai (saat)", "Kurulum", "Söküm", "Gece", "Hafta sonu", "Hakediş" };
            var dizi = liste.Select(x => (IReadOnlyList<object?>)new object?[]
            { Ed.Ad(app, "personel", x.Key), app.Goster("personel", "calisma_tipi", app.Bul("personel", x.Key)?["calisma_tipi"]), x.Value.is_, Ed.Yuvarla(x.Value.saat, 1), x.Value.kurulum, x.Value.sokum, x.Value.gece, x.Value.hafta, maliyet ? (object?)Ed.Yuvarla(x.Value.hakedis, 2) : null }).ToList();
            var tablo = Ui.Tablo(new[]
            {
                S("Personel", false, "2*"), S("Görev", true), S("Mesai", true), S("Kurulum", true), S("Söküm", true), S("Gece", true), S("Hafta sonu", true), S("Hakediş", true),
            }, liste.Select(x => (IEnumerable<object?>)new object?[]
            {
                Ui.IkiSatir(Ed.Ad(app, "personel", x.Key), app.Goster("personel", "calisma_tipi", app.Bul("personel", x.Key)?["calisma_tipi"])), x.Value.is_.ToString(Ed.Inv), Tr.SayiBicim(Ed.Yuvarla(x.Value.saat, 1), 1),
                x.Value.kurulum.ToString(Ed.Inv), x.Value.sokum.ToString(Ed.Inv), x.Value.gece.ToString(Ed.Inv), x.Value.hafta.ToString(Ed.Inv), maliyet ? Ed.Para(x.Value.hakedis) : "—",
            }), acki: i => Gezgin.Ac("personel", liste[i].Key), yoksa: "Dönemde görev yok.");
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "ekip-is-yuku", "Ekip iş yükü", basliklar, dizi)),
                Ui.Kart(Ui.GenisTablo(tablo, 820), "Personel bazında"),
                Ui.Ipucu("Hakediş: yevmiyeli / sezonluk / taşeronda günlük ücret × mesai / günlük mesai + fazla mesai; kadroluda yalnız fazla mesai. Gece = 20:00–06:00 başlayan görevler."));
        }

        public static object AracKullanim(Uygulama app, SayfaBaglami b)
        {
            // Uses the default 90-day range.
            var (baslangic, bitis) = Donem(b);
            var araclar = app.Listele("arac", null, "plaka ASC");
            var satirlar = new List<IEnumerable<object?>>();
            var dizi = new List<IReadOnlyList<object?>>();
            foreach (var a in araclar)
            {
                // Kilometres count only where both readings are set and the end exceeds the start,
                // so missing or reversed odometer entries add nothing.
                var gorev = app.Db.Satir(
                    "SELECT COUNT(*) AS `n`, COALESCE(SUM(CASE WHEN `km_bitis` > `km_baslangic` AND `km_baslangic` > 0 THEN `km_bitis` - `km_baslangic` ELSE 0 END),0) AS `km` FROM `gorev_plani` WHERE `arac_id` = ? AND `durum` != 'iptal' AND `baslangic` >= ? AND `baslangic` <= ?",
                    a.Id, baslangic, bitis + " 23:59:59");
                // Average weight and volume per shipment; COALESCE returns 0 for a vehicle with no
                // shipments in the period.
                var sevk = app.Db.Satir(
                    "SELECT COUNT(*) AS `n`, COALESCE(AVG(`toplam_kg`),0) AS `kg`, COALESCE(AVG(`toplam_m3`),0) AS `m3` FROM `sevk` WHERE `arac_id` = ? AND `durum` != 'iptal' AND `plan_tarih_saat` >= ? AND `plan_tarih_saat` <= ?",
                    a.Id, baslangic, bitis + " 23:59:59");
                var maliyet = gorev.Tam("km") * a.Ondalik("km_maliyeti");
                // Average fill as a percentage of the vehicle's capacity, or 0 when no capacity is
                // recorded; an average of 1500 kg on a 3000 kg vehicle gives 50.
                var kg = a.Ondalik("kapasite_kg") > 0 ? sevk.Ondalik("kg") / a.Ondalik("kapasite_kg") * 100m : 0m;
                var m3 = a.Ondalik("kapasite_m3") > 0 ? sevk.Ondalik("m3") / a.Ondalik("kapasite_m3") * 100m : 0m;
                // Kilometres left to service = last service reading + interval − current reading,
                // or null when no interval is set; 40000 + 10000 − 49500 leaves 500, shown yellow
                // (below 1000), with 0 or less red.
                var kalan = a.Tam("bakim_periyot_km") > 0 ? (long?)(a.Tam("son_bakim_km") + a.Tam("bakim_periyot_km") - a.Tam("km")) : null;
                satirlar.Add(new object?[]
                {
                    Ui.IkiSatir(a.Metin("plaka"), a.Metin("marka_model")), (gorev.Tam("n") + sevk.Tam("n")).ToString(Ed.Inv), Tr.SayiBicim(gorev["km"]) + " km",
                    Ed.Para(maliyet), Ed.Yuzde(kg, 0) + " / " + Ed.Yuzde(m3, 0), kalan is { } k ? Ui.Rozet(Tr.SayiBicim(k) + " km", k <= 0 ? "kirmizi" : k < 1000 ? "sari" : "yesil") : "—",
                });
                // Rows are added in vehicle order, so the click handler can open araclar[i] for
                // table row i.
                dizi.Add(new object?[] { a.Metin("plaka"), a.Metin("marka_model"), gorev.Tam("n"), sevk.Tam("n"), gorev.Tam("km"), maliyet, Ed.Yuvarla(kg, 1), Ed.Yuvarla(m3, 1), kalan });
            }
            var basliklar = new[] { "Plaka", "Marka / model", "Görev", "Sevk", "Km", "Km maliyeti", "Ort. doluluk kg %", "Ort. doluluk m³ %", "Bakıma kalan km" };
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "arac-kullanim", "Araç kullanım", basliklar, dizi)),
                Ui.Kart(Ui.GenisTablo(Ui.Tablo(new[]
                {
                    S("Araç", false, "2*"), S("Sefer", true), S("Km", true), S("Maliyet", true), S("Doluluk kg / m³", true), S("Bakıma kalan"),
                }, satirlar, null, i => Gezgin.Ac("arac", araclar[i].Id), "Araç tanımlı değil.", false, null, false), 760), "Araç bazında"),
                Ui.Ipucu("Sefer = görev + sevk sayısı; km görevlerdeki başlangıç-bitiş km'sinden, maliyet km × km maliyetinden hesaplanır."));
        }

        public static object SezonlukTalep(Uygulama app, SayfaBaglami b)
        {
            // Looks 365 days back and 90 days ahead, so confirmed future bookings count in the
            // demand charts.
            var (baslangic, bitis) = Donem(b, 365, 90);
            // Unlike KiralananAdetGun, the unit-days here are full block lengths with no clipping,
            // and rows are selected by event start rather than block overlap.
            var rows = app.Db.Satirlar(
                "SELECT u.`kategori`, k.`etkinlik_bas`, k.`etkinlik_turu`, b.`adet` * (julianday(b.`bitis`) - julianday(b.`baslangic`) + 1) AS `ag` "
              + "FROM `stok_blok` b JOIN `kiralama` k ON k.`id` = b.`kiralama_id` JOIN `urun` u ON u.`id` = b.`urun_id` "
              + "WHERE b.`kaynak_turu` = 'kiralama_kesin' AND k.`durum` NOT IN ('iptal','opsiyon') AND substr(k.`etkinlik_bas`,1,10) >= ? AND substr(k.`etkinlik_bas`,1,10) <= ?", baslangic, bitis);
            // Groups by the year-month prefix of the event start, sorted as strings so months run
            // in time order; the label is the first three letters of the month name and the
            // two-digit year.
            var aylik = rows.GroupBy(r => Cevir.Metin(r["etkinlik_bas"])[..7]).OrderBy(g => g.Key, System.StringComparer.Ordinal)
                .Select(g => (Tr.AyAdi(int.Parse(g.Key[5..], Ed.Inv))[..3] + " " + g.Key[2..4], (double)g.Sum(r => r.Ondalik("ag")))).ToList();
            // Sums unit-days into seven buckets by comparing Tr.IsoGun of each event start with 1
            // to 7; rows without a parseable start are left out.
            var gunluk = Enumerable.Range(1, 7).Select(i => (Tr.GunAdi(i), (double)rows.Where(r => { var t = Cevir.Tarih(r["etkinlik_bas"]); return t != null && Tr.IsoGun(t.Value) == i; }).Sum(r => r.Ondalik("ag")))).ToList();
            var kategoriler = rows.GroupBy(r => r.Metin("kategori")).Select(g => (etiket: app.Goster("urun", "kategori", g.Key), deger: g.Sum(r => r.Ondalik("ag")))).OrderByDescending(x => x.deger).ToList();
            var tur = app.Db.Satirlar("SELECT `etkinlik_turu`, COUNT(*) AS `n` FROM `kiralama` WHERE `durum` NOT IN ('iptal','opsiyon') AND substr(`etkinlik_bas`,1,10) >= ? AND substr(`etkinlik_bas`,1,10) <= ? GROUP BY `etkinlik_turu`", baslangic, bitis)
                .Select(r => { var t = app.Goster("kiralama", "etkinlik_turu", r["etkinlik_turu"]); return (etiket: t is { Length: > 0 } ? t : "Belirtilmedi", deger: (double)r.Tam("n")); }).ToList();
            // The previous-year comparison shifts both bounds back one year and uses the clipped
            // KiralananAdetGun, so the headline totals are clipped to the range while the charts
            // above are not.
            var onceki = Tr.TarihEkle(baslangic, -1, "year");
            var oncekiBit = Tr.TarihEkle(bitis, -1, "year");
            var toplam = KiralananAdetGun(app, baslangic, bitis).Values.Sum();
            var onceToplam = KiralananAdetGun(app, onceki, oncekiBit).Values.Sum();
            var basliklar = new[] { "Kategori", "Kiralanan adet-gün" };
            var dizi = kategoriler.Select(k => (IReadOnlyList<object?>)new object?[] { k.etiket, Ed.Yuvarla(k.deger, 0) }).ToList();
            return Ui.Dikey(16,
                Filtre(b, baslangic, bitis, Excel(app, "sezonluk-talep", "Sezonluk talep", basliklar, dizi)),
                Ui.DengeliIzgara(new UIElement[]
                {
                    Ui.Istatistik("Dönem talebi", Tr.SayiBicim(Ed.Yuvarla(toplam, 0), 0) + " a-g", "grafik", "mor"), Ui.Istatistik("Önceki yıl aynı dönem", Tr.SayiBicim(Ed.Yuvarla(onceToplam, 0), 0) + " a-g", "takvim", "gri"),
                    Ui.Istatistik("Değişim", onceToplam > 0 ? Ed.Yuzde((toplam - onceToplam) / onceToplam * 100m, 1) : "—", "artis", toplam >= onceToplam ? "yesil" : "kirmizi"), Ui.Istatistik("Etkinlik", tur.Sum(t => t.deger).ToString(Ed.Inv), "yildiz", "mavi"),
                }, 4),
                Ui.Kart(aylik.Count == 0 ? Ui.Bos("Dönemde kesin kiralama yok.", "grafik") : Ui.CubukGrafik(aylik, "sayi", 180), "Aylık talep (kiralanan adet-gün)"),
                Ui.Kolonlar((Ui.Kart(Ui.CubukGrafik(gunluk, "sayi", 180), "Haftanın günü (etkinlik başlangıcı)"), 1),
                    (Ui.Kart(tur.Count > 0 ? Ui.HalkaGrafik(tur, tur.Sum(t => t.deger).ToString(Ed.Inv), "etkinlik") : Ui.Bos("—", "grafik"), "Etkinlik türü dağılımı"), 1)),
                Ui.Kart(Ui.Tablo(new[] { S("Kategori", false, "*"), S("Adet-gün", true), S("Pay", true) }, kategoriler.Select(k => (IEnumerable<object?>)new object?[] { k.etiket, Tr.SayiBicim(Ed.Yuvarla(k.deger, 0)), Oran(k.deger, kategoriler.Sum(x => x.deger), 1) }), null, null, "—", true, null, false), "Kategori talebi"));
        }
    }
}
