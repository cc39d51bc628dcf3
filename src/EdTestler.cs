/*
 * Registers end-to-end scenarios that drive the rental application through its save, lookup and
 * workflow calls, then assert business results: prices, stock availability, shipment scans, damage
 * charges, payments, vehicle loads and closing. Small helpers create products, customers, rentals
 * and payments with unique names, on dates counted from today. Kaydet passes each scenario to the
 * runner as a title plus a body that receives the application. Some scenarios share database
 * state: the return and closing scenarios look up the rental named TEST-DONUS-480 that the
 * outbound-shipment scenario creates, so those three must run in that order. Every role switch
 * ends by logging the first administrator back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace RaldaRix;

/// <summary>Tohum verisi üzerine kurulu, iş kurallarıyla denetlenebilir uçtan uca testler.</summary>
public static class EdTestler
{
    /// <summary>
    /// Dates are formatted with the invariant culture, so the strings written to the database do
    /// not change with the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns true only when the action throws Hata. Other exception types are not caught and
    /// reach the caller. A normal return yields false. Scenarios wrap a step in this helper to
    /// assert that the step is refused.
    /// </summary>
    private static bool Engellendi(Action fn)
    {
        try { fn(); }
        catch (Hata) { return true; }
        return false;
    }

    /// <summary>
    /// Works like Engellendi but returns the Hata message. When the action succeeds it returns an
    /// empty string, so a later Contains check on that result fails.
    /// </summary>
    private static string Mesaj(Action fn)
    {
        try { fn(); }
        catch (Hata h) { return h.Message; }
        return string.Empty;
    }

    /// <summary>
    /// Compares money values within an inclusive tolerance that defaults to 0.01. For example,
    /// 500.005 against 500 passes, and 500.02 against 500 fails.
    /// </summary>
    private static bool Yakin(decimal a, decimal b, decimal tol = 0.01m) => Math.Abs(a - b) <= tol;

    /// <summary>
    /// Appends the first six hex characters of a new GUID, upper-cased, to the prefix. Repeated
    /// runs therefore get distinct product codes, names and waybill numbers without keeping a
    /// counter.
    /// </summary>
    private static string Benzersiz(string on) => on + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();

    /// <summary>
    /// Counts days from the date part of Saat.Bugun and then adds hours. G(400, 9) is 09:00 on the
    /// day 400 days from today. A negative day gives a past time, as the expired-option scenario
    /// uses.
    /// </summary>
    private static DateTime G(int gun, double saat = 0) => Saat.Bugun.Date.AddDays(gun).AddHours(saat);

    /// <summary>
    /// Full timestamp string, used for the datetime columns.
    /// </summary>
    private static string TS(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Date-only string at midnight, used for availability ranges and date columns.
    /// </summary>
    private static string T(int gun) => G(gun).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Picks the administrator with the lowest id. RolIle uses it to restore the session.
    /// </summary>
    private static Kayit Yonetici(Uygulama app) => app.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = 'yonetici' ORDER BY id LIMIT 1");

    /// <summary>
    /// Logs in the lowest-id user of the given role, runs the action, and in finally logs back in
    /// as the administrator even if the action throws. The administrator is read before the switch.
    /// Dogrula fails the scenario when no user has that role.
    /// </summary>
    private static void RolIle(Uygulama app, string rol, Action fn)
    {
        var kullanici = app.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = ? ORDER BY id LIMIT 1", rol);
        app.Dogrula(kullanici is not null, "Demo " + rol + " kullanıcısı bulunamadı.");
        var yonetici = Yonetici(app);
        app.Kimlik.OturumAc(kullanici);
        try { fn(); }
        finally { app.Kimlik.OturumAc(yonetici); }
    }

    /// <summary>
    /// Inserts a product with a unique code and name and returns the new id. Defaults: price 100,
    /// renewal value 1000, purchase cost 800, 5 kg and 0.05 m³ per unit, and 20 percent VAT. An
    /// istif of 0 is stored as null. sokum_dk is half of kurulumDk by integer division, so 45
    /// becomes 22.
    /// </summary>
    private static long Urun(Uygulama app, long stok, decimal fiyat = 100, string takip = "adetli", long hazirlik = 0, long temizlik = 0,
        decimal ajans = 0, decimal min = 0, decimal yenileme = 1000, long istif = 0, long kurulumDk = 0) =>
        app.Kaydet("urun", new Kayit
        {
            ["kod"] = Benzersiz("TST-"), ["ad"] = Benzersiz("Test ürünü "), ["kategori"] = "diger", ["takip_tipi"] = takip, ["birim"] = "adet",
            ["stok_adet"] = stok, ["gunluk_fiyat"] = fiyat, ["ajans_fiyati"] = ajans, ["min_kira_bedeli"] = min, ["yenileme_bedeli"] = yenileme,
            ["alis_maliyeti"] = 800, ["hazirlik_gun"] = hazirlik, ["temizlik_gun"] = temizlik, ["istif_adet"] = istif == 0 ? null : istif,
            ["kurulum_dk"] = kurulumDk, ["sokum_dk"] = kurulumDk / 2, ["agirlik_kg"] = 5, ["hacim_m3"] = 0.05m, ["aktif"] = 1, ["kdv_orani"] = 20,
        });

    /// <summary>
    /// Inserts a customer with a unique title. The blacklist reason is filled only when kara is
    /// true, and the flag is stored as 1 or 0.
    /// </summary>
    private static long Musteri(Uygulama app, string grup = "perakende", decimal iskonto = 0, decimal risk = 0, bool kara = false, string tip = "bireysel") =>
        app.Kaydet("musteri", new Kayit
        {
            ["unvan"] = Benzersiz("Test müşteri "), ["tip"] = tip, ["fiyat_grubu"] = grup, ["iskonto_orani"] = iskonto, ["risk_limiti"] = risk,
            ["kara_liste"] = kara ? 1 : 0, ["kara_liste_nedeni"] = kara ? "Test" : null, ["telefon"] = "05550001122",
        });

    /// <summary>
    /// Builds one product line; rentals and quotes both use it.
    /// </summary>
    private static Kayit K(long urun, long adet) => new Kayit { ["kalem_turu"] = "urun", ["urun_id"] = urun, ["adet"] = adet };

    /// <summary>
    /// Creates a rental whose setup starts at 10:00 on day gun, whose event runs 19:00 to 23:00,
    /// and whose teardown ends at 03:00 the next day. The default status is opsiyon. A null id
    /// argument creates a new record; other calls pass an id to update one.
    /// </summary>
    private static long Kiralama(Uygulama app, long musteri, int gun, IEnumerable<Kayit> kalemler, string durum = "opsiyon", decimal iskonto = 0, string ad = null) =>
        app.Kaydet("kiralama", new Kayit
        {
            ["musteri_id"] = musteri, ["etkinlik_adi"] = ad ?? Benzersiz("Test etkinliği "),
            ["kurulum_bas"] = TS(G(gun, 10)), ["etkinlik_bas"] = TS(G(gun, 19)), ["etkinlik_bit"] = TS(G(gun, 23)), ["sokum_bit"] = TS(G(gun + 1, 3)),
            ["durum"] = durum, ["genel_iskonto_orani"] = iskonto,
        }, null, kalemler.ToList());

    /// <summary>
    /// Records a bank-transfer payment dated today. A damage record can optionally be linked to it.
    /// </summary>
    private static long Tahsilat(Uygulama app, long kiralama, string tur, decimal tutar, long? hasar = null) =>
        app.Kaydet("tahsilat", new Kayit
        {
            ["kiralama_id"] = kiralama, ["tur"] = tur, ["tutar"] = tutar, ["odeme_sekli"] = "havale_eft", ["kasa_banka"] = "banka_1",
            ["tarih"] = Tr.Bugun(), ["hasar_kayip_id"] = hasar,
        });

    /// <summary>
    /// Sums adet over active stock_blok rows that match an extra condition. COALESCE returns 0 when
    /// no row matches. The condition is appended after AND, so it must be a complete boolean
    /// expression whose placeholders match p in order.
    /// </summary>
    private static long BlokAdet(Uygulama app, string kosulSql, params object[] p) =>
        app.Db.DegerTam("SELECT COALESCE(SUM(`adet`),0) FROM `stok_blok` WHERE `aktif` = 1 AND " + kosulSql, p);

    /// <summary>
    /// Creates an outbound shipment for the rental and scans each of its lines by product code with
    /// the planned count, asserting that each scan succeeds. It then completes the shipment with a
    /// generated waybill number and returns the shipment id.
    /// </summary>
    private static long SevkEt(Uygulama app, long kiralama)
    {
        var sevk = Ed.SevkOlustur(app, kiralama, "depo_cikis");
        foreach (var kalem in app.Kalemler("sevk", sevk))
        {
            // The product is loaded only to get the code used for scanning.
            var urun = app.Bul("urun", kalem.Tam("urun_id"));
            app.Dogrula(Ed.Okut(app, sevk, urun.Metin("kod"), kalem.Tam("planlanan_adet")).Basarili, "Adetli ürün kod + adetle okutulmalı.");
        }
        // A waybill number is passed because the outbound-shipment scenario shows that completion
        // is refused without one.
        Ed.SevkTamamla(app, sevk, false, Benzersiz("IRS-"));
        return sevk;
    }

    /// <summary>
    /// Scenarios are registered in source order, and that order matters for the ones that read
    /// TEST-DONUS-480.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        d.Test("Gün çarpanı: 1 gün 1,0; 2 gün 1,5; 3 gün 2,0; 7 gün 3,0; 10 gün 5,0", app =>
        {
            // Besides the days named in the title, 14 days must give 6.0, and 0 days must give 0.
            var beklenen = new Dictionary<long, decimal> {[1] = 1.0m, [2] = 1.5m, [3] = 2.0m, [7] = 3.0m, [10] = 5.0m, [14] = 6.0m, [0] = 0m};
            foreach (var (gun, cp) in beklenen)
            {
                // The explicit overload receives both rates directly, so this loop does not depend
                // on stored settings.
                var hesap = Ed.GunCarpani(gun, 50m, 3m);
                app.Dogrula(hesap == cp, $"{gun} gün için çarpan {cp} olmalı, bulunan {hesap}");
            }
            // This overload takes the application and reads its rate from settings, and 2 days
            // must give 1.5.
            app.Dogrula(Ed.GunCarpani(app, 2) == 1.5m, "Ayardaki varsayılan ek gün oranı %50 olmalı.");
        });

        d.Test("Kalem tutarı ajans fiyatı, müşteri iskontosu ve minimum kira bedeliyle hesaplanır", app =>
        {
            // The agency price is 80 and the minimum rental fee is 500. With these values, one
            // line falls below the minimum and another line exceeds it.
            var urun = Urun(app, 100, 100, "adetli", ajans: 80, min: 500, yenileme: 1000, kurulumDk: 0);
            // An agency-group customer with a 10 percent discount, so each line should use the
            // agency price rather than the daily price.
            var musteri = Musteri(app, grup: "ajans_meslektas", iskonto: 10);
            // The quote runs from 09:00 on day 400 to 22:00 on day 402. That must count as 3
            // rental days with a multiplier of 2.0. Two lines of the same product check that the
            // minimum fee applies per line.
            var id = app.Kaydet("teklif", new Kayit
                {
                    ["musteri_id"] = musteri, ["etkinlik_adi"] = "Fiyat testi",
                    ["kurulum_bas"] = TS(G(400, 9)), ["etkinlik_bas"] = TS(G(400, 10)), ["etkinlik_bit"] = TS(G(402, 18)), ["sokum_bit"] = TS(G(402, 22)),
                },
                null, new[] { K(urun, 2), K(urun, 10) });
            var kalemler = app.Kalemler("teklif", id);
            var h = app.Bul("teklif", id);
            app.Dogrula(h.Tam("kira_gun") == 3, $"Kira günü 3 olmalı, bulunan {h.Tam("kira_gun")}");
            app.Dogrula(kalemler.All(s => s.Ondalik("birim_gunluk_fiyat") == 80m), "Ajans müşterisinde ajans fiyatı (80) yazılmalı.");
            app.Dogrula(kalemler.All(s => s.Ondalik("iskonto_orani") == 10m && s.Ondalik("gun_carpani") == 2.0m), "Müşteri iskontosu %10 ve 3 günlük çarpan 2,0 olmalı.");
            // For the 2-unit line: 2 × 80 × 2.0 × 0.9 = 288. That is below the minimum of 500, so
            // the line amount is raised to 500.
            app.Dogrula(Yakin(kalemler[0].Ondalik("tutar"), 500m), $"2 × 80 × 2 × 0,9 = 288 < minimum 500 → 500 olmalı, bulunan {kalemler[0].Ondalik("tutar")}");
            app.Dogrula(Yakin(kalemler[1].Ondalik("tutar"), 1440m), $"10 × 80 × 2 × 0,9 = 1.440 olmalı, bulunan {kalemler[1].Ondalik("tutar")}");
            // Subtotal 500 + 1440 = 1940. VAT at the product's 20 percent is 388, and the grand
            // total is 2328.
            app.Dogrula(Yakin(h.Ondalik("ara_toplam"), 1940m) && Yakin(h.Ondalik("kdv_tutari"), 388m) && Yakin(h.Ondalik("genel_toplam"), 2328m), "Ara toplam 1.940, KDV 388, genel 2.328 olmalı.");
        });

        d.Test("Set fiyatı kalem toplamından iskontolu hesaplanır; set müsaitliği en kısıtlı bileşenden gelir", app =>
        {
            // Component A has stock 10 at a price of 50, and component B has stock 30 at a price
            // of 20. The set takes 1 A and 4 B.
            var a = Urun(app, 10, 50, "adetli", min: 0, yenileme: 1000);
            var b = Urun(app, 30, 20, "adetli", min: 0, yenileme: 1000);
            var setId = app.Kaydet("set_paket", new Kayit { ["kod"] = Benzersiz("SET-"), ["ad"] = "Test seti", ["fiyat_modu"] = "kalem_toplami_iskontolu", ["set_iskonto_orani"] = 10, ["aktif"] = 1 },
                null, new[] { new Kayit { ["urun_id"] = a, ["adet"] = 1, ["zorunlu"] = 1 }, new Kayit { ["urun_id"] = b, ["adet"] = 4, ["zorunlu"] = 1 } });
            var set = app.Bul("set_paket", setId);
            app.Dogrula(Yakin(set.Ondalik("hesaplanan_gunluk_fiyat"), 117m), $"(50 + 4 × 20) × 0,9 = 117 olmalı, bulunan {set.Ondalik("hesaplanan_gunluk_fiyat")}");
            var m = Ed.SetMusait(app, setId, T(410), T(411));
            // A allows 10 / 1 = 10 sets and B allows 30 / 4 = 7.5, floored to 7. B is therefore
            // the limiting product.
            app.Dogrula(m.Musait == 7 && m.SinirlayanUrun == b, $"Set müsaitliği min(10/1, 30/4) = 7 ve sınırlayan B olmalı; bulunan {m.Musait}");
            var k = Kiralama(app, Musteri(app), 410, new[] { new Kayit { ["kalem_turu"] = "set", ["set_paket_id"] = setId, ["adet"] = 2 } });
            // Renting 2 sets must expand into component blocks: 2 × 4 = 8 units of B.
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ? AND `urun_id` = ?", k, b) == 8, "Set kalemi bileşenlerine açılarak 2 × 4 = 8 adet B bloke etmeli.");
        });

        d.Test("Kesin kiralama stoğu tampon günleriyle bloke eder; opsiyon yalnız kesin modda sayılmaz", app =>
        {
            // One preparation day and two cleaning days.
            var u = Urun(app, 10, 100, "adetli", hazirlik: 1, temizlik: 2);
            // This option covers day 420 and the early hours of day 421, and takes 6 of the 10
            // units.
            var k = Kiralama(app, Musteri(app), 420, new[] { K(u, 6) });
            // Without the fourth argument, options count against stock, so 10 − 6 = 4. With it set
            // to true, only firm bookings count, so the option is ignored and all 10 units are
            // free.
            app.Dogrula(Ed.Musait(app, u, T(420), T(420)).Musait == 4, "Opsiyonlar dahil müsait 4 olmalı.");
            app.Dogrula(Ed.Musait(app, u, T(420), T(420), true).Musait == 10, "Yalnız kesin modda opsiyon sayılmamalı (10).");
            app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k);
            app.Dogrula(Ed.Musait(app, u, T(420), T(420), true).Musait == 4, "Kesinleşince yalnız kesin modda da 4 olmalı.");
            // Expected blocked span: day 419 for preparation, days 420 to 421 for the rental, and
            // days 422 to 423 for cleaning. Day 424 is free again.
            app.Dogrula(Ed.Musait(app, u, T(419), T(419), true).Musait == 4, "Hazırlık tamponu (1 gün) çıkıştan önceki günü bloke etmeli.");
            app.Dogrula(Ed.Musait(app, u, T(423), T(423), true).Musait == 4 && Ed.Musait(app, u, T(424), T(424), true).Musait == 10,
                "Temizlik tamponu dönüşten sonra 2 gün bloke etmeli.");
            app.Dogrula(Ed.Musait(app, u, T(418), T(418), true).Musait == 10, "Tampon dışında stok serbest olmalı.");
            // Over days 415 to 425 the lowest availability is 4, and the first day that reaches it
            // is 419, the preparation day.
            var aralik = Ed.Musait(app, u, T(415), T(425), true);
            app.Dogrula(aralik.Musait == 4 && aralik.EnDarGun == T(419), $"Aralıkta en dar gün bloğun başlangıcı olmalı; bulunan {aralik.EnDarGun}");
        });

        d.Test("Stok yetmezse kesinleştirme reddedilir; onaylı alt kiralama müsaitliğe eklenir", app =>
        {
            var u = Urun(app, 5, 100, "adetli", min: 0, yenileme: 1000);
            // 8 units are requested against stock 5, so confirmation must report a shortage of 3.
            var k = Kiralama(app, Musteri(app), 430, new[] { K(u, 8) });
            var msj = Mesaj(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k));
            app.Dogrula(msj.Contains("Eksik 3 adet", StringComparison.Ordinal) && msj.Contains("alt kiralama", StringComparison.Ordinal), $"Eksik 3 adet uyarısıyla reddedilmeli; bulunan: {msj}");
            // Tedarikçiden 3 adet teslim alma → müsaitlik artar.
            var ted = Musteri(app, tip: "meslektas");
            // A sub-rental of 3 units from a supplier-type customer, linked to the short rental.
            var altId = Ed.AltKiralamaOlustur(app, ted, new[] { (u, 3L) }, k);
            var alt = app.Kalemler("alt_kiralama", altId).Single();
            // For this rental (day 430 to 03:00 on day 431), the sub-rental line must get a day
            // count of 2.
            app.Dogrula(alt.Tam("gun") == 2, "Alt kiralama günü kira günü + 1 olmalı.");
            // Approval must open an adding block of 3 units.
            app.Kaydet("alt_kiralama", new Kayit { ["durum"] = "onaylandi" }, altId);
            app.Dogrula(BlokAdet(app, "`alt_kiralama_id` = ? AND `yon` = 'ekleyen'", altId) == 3, "Onaylı alt kiralama 3 adet ekleyen blok açmalı.");
            // With 5 own units plus 3 sub-rented units, 8 units are covered and confirmation
            // succeeds.
            app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k);
            app.Dogrula(app.Bul("kiralama", k).Metin("durum") == "kesin", "Alt kiralamadan sonra kesinleşmeli.");
            app.Dogrula(app.Kalemler("kiralama", k).Single().Tam("alt_kiralama_adet") == 3, "Kalemde alt kiralama adedi 3 yazılmalı.");
        });

        d.Test("Satış rolünde sınırı aşan iskonto onay bekler ve kesinleştirilemez", app =>
        {
            var u = Urun(app, 50, 100, "adetli");
            var m = Musteri(app);
            // Declared outside the lambda so that the administrator steps after RolIle can use the
            // id assigned inside it.
            long k = 0;
            RolIle(app, "satis", () =>
            {
                // A 25 percent discount entered by the sales role must be flagged for approval.
                k = Kiralama(app, m, 440, new[] { K(u, 5) }, iskonto: 25);
                app.Dogrula(app.Bul("kiralama", k).Bool("onay_bekliyor"), "%25 genel iskonto (sınır %15) onay bekletmeli.");
                var msj = Mesaj(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k));
                app.Dogrula(msj.Contains("onayı bekliyor", StringComparison.Ordinal), $"Onay beklerken kesinleştirilemez olmalı; bulunan: {msj}");
                // A 10 percent discount passes. As far as this scenario shows, the limit lies
                // between 10 and 25 percent.
                var ok = Kiralama(app, m, 441, new[] { K(u, 5) }, iskonto: 10);
                app.Dogrula(!app.Bul("kiralama", ok).Bool("onay_bekliyor"), "Sınır içindeki iskonto onay beklememeli.");
            });
            // By now RolIle has restored the administrator session. Saving any field, here only a
            // note, must clear the approval flag and log an iskonto_onay entry.
            app.Kaydet("kiralama", new Kayit { ["ozel_not"] = "Yönetici onayı" }, k);
            app.Dogrula(!app.Bul("kiralama", k).Bool("onay_bekliyor"), "Yönetici kaydedince iskonto onaylanmalı.");
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM sistem_kayit WHERE islem = 'iskonto_onay' AND kayit_id = ?", k) > 0, "İskonto onayı işlem kaydına yazılmalı.");
        });

        d.Test("Kapora şartı, risk limiti ve kara liste kesinleştirmeyi engeller", app =>
        {
            var u = Urun(app, 50, 100, "adetli");
            var normal = Musteri(app);
            // The risky customer has a risk limit of 100.
            var riskli = Musteri(app, risk: 100);
            var kara = Musteri(app, kara: true);
            var k1 = Kiralama(app, normal, 450, new[] { K(u, 5) });
            var k2 = Kiralama(app, riskli, 451, new[] { K(u, 5) });
            var k3 = Kiralama(app, kara, 452, new[] { K(u, 5) });
            RolIle(app, "satis", () =>
            {
                var msj = Mesaj(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k1));
                app.Dogrula(msj.Contains("Kapora", StringComparison.Ordinal), $"Kaporasız kesinleştirme reddedilmeli; bulunan: {msj}");
                // Pays exactly the deposit amount the application computed for the rental.
                Tahsilat(app, k1, "kapora", app.Bul("kiralama", k1).Ondalik("kapora_tutari"));
                app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k1);
                app.Dogrula(app.Bul("kiralama", k1).Metin("durum") == "kesin", "Kapora alınınca kesinleşmeli.");
                // The risky customer's rental is refused even with its deposit paid. The
                // risk-limit check therefore acts on its own, apart from the deposit rule.
                Tahsilat(app, k2, "kapora", app.Bul("kiralama", k2).Ondalik("kapora_tutari"));
                msj = Mesaj(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k2));
                app.Dogrula(msj.Contains("Risk limiti", StringComparison.Ordinal), $"Risk limitini aşan müşteri reddedilmeli; bulunan: {msj}");
                // The sales role may record only deposit payments, so a 10-unit balance payment
                // must be refused.
                app.Dogrula(Engellendi(() => Tahsilat(app, k2, "bakiye", 10)), "Satış temsilcisi kapora dışında tahsilat giremez.");
            });
            // Runs after RolIle has restored the administrator, so the blacklist refusal holds for
            // the administrator as well.
            app.Dogrula(Engellendi(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, k3)), "Kara listedeki müşterinin kiralaması yönetici tarafından da kesinleştirilemez.");
        });

        d.Test("Süresi dolan opsiyon iptal edilir ve stok blokları pasiflenir", app =>
        {
            var u = Urun(app, 20);
            var k = Kiralama(app, Musteri(app), 460, new[] { K(u, 4) }, durum: "opsiyon");
            var kayit = app.Bul("kiralama", k);
            // Uses ordinal string comparison, which orders timestamps correctly only when both are
            // in the same year-first format.
            app.Dogrula(!Cevir.Bos(kayit["opsiyon_bitis"]) && string.CompareOrdinal(kayit.Metin("opsiyon_bitis"), Ed.SaatEkle(Tr.Simdi(), 73)) <= 0,
                "Opsiyon bitişi oluşturma + 3 gün olmalı.");
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ?", k) == 4, "Opsiyon 4 adet bloke etmeli.");
            // Writes through Db.Guncelle rather than app.Kaydet to move the option expiry to 09:00
            // yesterday.
            app.Db.Guncelle("kiralama", new Kayit { ["opsiyon_bitis"] = TS(G(-1, 9)) }, k);
            // Checks for at least 1 rather than exactly 1, because other expired options already
            // in the database may be dropped in the same call.
            app.Dogrula(Ed.OpsiyonlariDusur(app) >= 1, "Süresi dolan opsiyon düşürülmeli.");
            kayit = app.Bul("kiralama", k);
            app.Dogrula(kayit.Metin("durum") == "iptal" && kayit.Metin("iptal_nedeni") == "opsiyon süresi doldu", "Durum iptal, neden 'opsiyon süresi doldu' olmalı.");
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ?", k) == 0, "İptalde bloklar pasiflenmeli.");
        });

        d.Test("Okutma: yanlış ürün ve sahadaki birim reddedilir; konteyner bir kez sayılır", app =>
        {
            // Serial-number products start with stock 0. Their stock should come from the units
            // created below.
            var birim = Urun(app, 0, 100, "seri_no");
            // A quantity product with an istif of 10; its container unit below holds 10 units.
            var konteynerUrunu = Urun(app, 50, 100, "adetli", istif: 10);
            var baska = Urun(app, 0, 100, "seri_no");
            // Creates a unit in the depot. Containers get an icerik_adet of 10, and single units
            // get null.
            long BirimUret(long urun, string tip = "tekil") => app.Kaydet("ekipman_birim",
                new Kayit { ["urun_id"] = urun, ["birim_tipi"] = tip, ["durum"] = "depoda", ["icerik_adet"] = tip == "konteyner" ? 10 : null });
            string Barkod(long id) => app.Bul("ekipman_birim", id).Metin("barkod");
            var birim1 = BirimUret(birim);
            var birim2 = BirimUret(birim);
            var baskaBirim = BirimUret(baska);
            var konteyner = BirimUret(konteynerUrunu, "konteyner");
            // Refreshing the serial stock must make the available stock equal the number of units,
            // which is 2 for the product named birim.
            Ed.SeriStokYenile(app, birim);
            Ed.SeriStokYenile(app, baska);
            app.Dogrula(Ed.KullanilabilirStok(app, birim) == 2, "Seri numaralı ürünün stoğu birim sayısından gelmeli.");
            // Created directly as kesin, so shipment creation can follow at once.
            var k = Kiralama(app, Musteri(app), 470, new[] { K(birim, 2), K(konteynerUrunu, 20) }, durum: "kesin");
            var sevk = Ed.SevkOlustur(app, k, "depo_cikis");
            // The other product is not in the rental, so scanning its barcode must fail with a
            // wrong-product message.
            var msj = Ed.Okut(app, sevk, Barkod(baskaBirim));
            app.Dogrula(!msj.Basarili && msj.Mesaj.Contains("Yanlış ürün", StringComparison.Ordinal), $"Listede olmayan ürün reddedilmeli; bulunan: {msj.Mesaj}");
            app.Dogrula(Ed.Okut(app, sevk, Barkod(birim1)).Basarili, "Depodaki birim okutulmalı.");
            app.Dogrula(app.Bul("ekipman_birim", birim1).Metin("durum") == "sahada", "Okutulan birim sahada olmalı.");
            app.Dogrula(!Ed.Okut(app, sevk, Barkod(birim1)).Basarili, "Aynı birim ikinci kez okutulamaz.");
            // Sahadaki birimi çıkış için de okutma.
            app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "sahada" }, birim2);
            var sahadaki = Ed.Okut(app, sevk, Barkod(birim2));
            app.Dogrula(!sahadaki.Basarili && sahadaki.Mesaj.Contains("depoda değil", StringComparison.Ordinal), $"Sahadaki birim çıkışta reddedilmeli; bulunan: {sahadaki.Mesaj}");
            // Konteyner: tek barkod, içerik kadar ürün.
            app.Dogrula(Ed.Okut(app, sevk, Barkod(konteyner)).Basarili, "Konteyner QR'ı okutulmalı.");
            // A container barcode scanned twice must not add its contents again.
            var tekrar = Ed.Okut(app, sevk, Barkod(konteyner));
            app.Dogrula(!tekrar.Basarili && tekrar.Mesaj.Contains("zaten sayıldı", StringComparison.Ordinal), "Aynı konteyner ikinci kez sayılmamalı.");
            var s = app.Kalemler("sevk", sevk).Single(x => x.Tam("urun_id") == konteynerUrunu);
            // One container scan counts its icerik_adet of 10 toward the line's 20 planned units.
            app.Dogrula(s.Tam("okutulan_adet") == 10, $"Konteyner içerik adedi (10) kadar saymalı; bulunan {s.Tam("okutulan_adet")}");
            // Planı aşan okutma onay ister.
            var fazla = Ed.Okut(app, sevk, app.Bul("urun", konteynerUrunu).Metin("kod"), 15);
            app.Dogrula(fazla.OnayGerekli, "Planı aşan okutma onay istemeli.");
            // The first successful scan must move the rental to hazirlaniyor.
            app.Dogrula(app.Bul("kiralama", k).Metin("durum") == "hazirlaniyor", "İlk okutmada kiralama 'hazırlanıyor' olmalı.");
        });

        d.Test("Çıkış sevki tamamlanınca kiralama sevk edildi olur ve çıkan adet yazılır", app =>
        {
            var u = Urun(app, 50, 100, "adetli");
            // The fixed event name TEST-DONUS-480 is how the return and closing scenarios find
            // this rental.
            var k = Kiralama(app, Musteri(app), 480, new[] { K(u, 12) }, "kesin", ad: "TEST-DONUS-480");
            var sevk = Ed.SevkOlustur(app, k, "depo_cikis");
            app.Dogrula(Ed.Okut(app, sevk, app.Bul("urun", u).Metin("kod"), 12).Basarili, "Kod + adetle okutulmalı.");
            // Completion without a waybill number must be refused.
            app.Dogrula(Engellendi(() => Ed.SevkTamamla(app, sevk, false)), "İrsaliye no olmadan çıkış tamamlanamaz.");
            Ed.SevkTamamla(app, sevk, false, "IRS-480");
            app.Dogrula(app.Bul("kiralama", k).Metin("durum") == "sevk_edildi", "Tüm çıkışlar tamamlanınca kiralama 'sevk edildi' olmalı.");
            app.Dogrula(app.Kalemler("kiralama", k).Single().Tam("cikan_adet") == 12, "Kalemde çıkan adet 12 olmalı.");
            // Reverting a completed shipment to planlandi must be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("sevk", new Kayit { ["durum"] = "planlandi" }, sevk)), "Tamamlanmış sevk geri alınamaz.");
        });

        d.Test("Dönüşte kayıp, hasarlı ve kirli adetler kayıt, iş emri ve stok bloğu açar", app =>
        {
            // Finds the latest rental created by the outbound-shipment scenario. A result of 0
            // means that scenario did not run first.
            var k = app.Db.DegerTam("SELECT `id` FROM `kiralama` WHERE `etkinlik_adi` = 'TEST-DONUS-480' ORDER BY `id` DESC LIMIT 1");
            app.Dogrula(k != 0, "Önceki testin kiralaması bulunamadı.");
            var sevk = Ed.SevkOlustur(app, k, "depo_donus");
            var kalem = app.Kalemler("sevk", sevk).Single();
            app.Dogrula(kalem.Tam("planlanan_adet") == 12, "Dönüş planı çıkan adet (12) olmalı.");
            // 10 + 2 + 1 = 13, which exceeds the 12 units shipped out, so the entry must be
            // refused.
            app.Dogrula(Engellendi(() => Ed.DonusGir(app, kalem.Id, 10, 2, 1)), "Sağlam + hasarlı + kirli çıkanı aşamaz.");
            // 7 intact + 2 damaged + 1 dirty = 10 of the 12 shipped. The remaining 2 are expected
            // as lost.
            Ed.DonusGir(app, kalem.Id, 7, 2, 1);
            Ed.SevkTamamla(app, sevk, false);
            var kayitlar = app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = k });
            app.Dogrula(kayitlar.Any(x => x.Metin("tur") == "kayip" && x.Tam("adet") == 2 && x.Metin("durum") == "tespit"), "2 adet kayıp kaydı (tespit) açılmalı.");
            app.Dogrula(kayitlar.Any(x => x.Metin("tur") == "hasar" && x.Tam("adet") == 2 && !Cevir.Bos(x["bakim_id"])), "2 adet hasar kaydı ve onarım iş emri açılmalı.");
            var bakimlar = app.Listele("bakim", new Kosul { ["kiralama_id"] = k });
            app.Dogrula(bakimlar.Any(b => b.Metin("tur") == "temizlik_yikama" && b.Tam("adet") == 1) && bakimlar.Any(b => b.Metin("tur") == "hasar_onarim" && b.Tam("adet") == 2),
                "Temizlik (1) ve onarım (2) iş emirleri olmalı.");
            // The 2 lost units must stay blocked as suspected loss.
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ? AND `kaynak_turu` = 'kayip_supheli'", k) == 2, "Kayıp şüphesi bloğu 2 adet olmalı.");
            // Once the return completes, the rental's firm and option blocks must no longer be
            // active.
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ? AND `kaynak_turu` IN ('kiralama_kesin','kiralama_opsiyon')", k) == 0, "Dönüş tamamlanınca kiralama blokları pasiflenmeli.");
            app.Dogrula(app.Bul("kiralama", k).Metin("durum") == "donus_tamam", "Kiralama 'dönüş tamam' olmalı.");
            var u = kalem.Tam("urun_id");
            // 50 − 2 lost − 2 damaged − 1 dirty = 45 available today.
            app.Dogrula(Ed.Musait(app, u, Tr.Bugun(), Tr.Bugun(), true).Musait == 45, "Bugün müsait = 50 − 2 kayıp − 2 hasar − 1 kirli olmalı.");
        });

        d.Test("Hasar bedeli yönteme göre hesaplanır; bulunan parça bedeli ve bloğu iptal eder", app =>
        {
            var u = Urun(app, 20, 100, "adetli");
            var k = Kiralama(app, Musteri(app), 490, new[] { K(u, 5) });
            // Every damage record covers 2 units and is charged to the customer. Only the type,
            // method and amounts vary.
            long HasarKaydi(string tur, string yontem, decimal onarim = 0, decimal sabit = 0) => app.Kaydet("hasar_kayip", new Kayit
            {
                ["kiralama_id"] = k, ["urun_id"] = u, ["tur"] = tur, ["adet"] = 2, ["bedel_yontemi"] = yontem, ["onarim_maliyeti"] = onarim, ["sabit_tutar"] = sabit, ["musteriye_yansit"] = 1,
            });
            decimal Bedel(long id) => app.Bul("hasar_kayip", id).Ondalik("musteri_bedeli");
            // The renewal value comes from the Urun default of 1000, so 2 × 1000 = 2000.
            app.Dogrula(Bedel(HasarKaydi("hasar", "yenileme_bedeli")) == 2000m, "Yenileme: 2 × 1.000 = 2.000 olmalı.");
            app.Dogrula(Bedel(HasarKaydi("hasar", "onarim_maliyeti", onarim: 300)) == 360m, "Onarım: 300 × 1,20 = 360 olmalı.");
            // A repair cost of 3000 is capped at the 2000 renewal value.
            app.Dogrula(Bedel(HasarKaydi("hasar", "onarim_maliyeti", onarim: 3000)) == 2000m, "Onarım bedeli yenileme bedelini (2.000) aşamaz.");
            app.Dogrula(Bedel(HasarKaydi("hasar", "sabit_tutar", sabit: 150)) == 150m, "Sabit tutar 150 olmalı.");
            app.Dogrula(Bedel(HasarKaydi("asiri_kirlenme", "yenileme_bedeli")) == 300m, "Aşırı kirlenme: 2 × 150 = 300 olmalı.");
            app.Dogrula(Bedel(HasarKaydi("hasar", "yansitilmaz", onarim: 500)) == 0m, "Yansıtılmaz: 0 olmalı.");
            // A loss record must open a suspected-loss block of 2 units.
            var kayip = HasarKaydi("kayip", "yenileme_bedeli");
            app.Dogrula(BlokAdet(app, "`hasar_kayip_id` = ? AND `kaynak_turu` = 'kayip_supheli'", kayip) == 2, "Kayıp şüphesi bloğu açılmalı.");
            // Marking the loss as found must zero its charge and remove its block.
            app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "bulundu_iptal" }, kayip);
            app.Dogrula(Bedel(kayip) == 0m, "Bulunan kaydın bedeli 0 olmalı.");
            app.Dogrula(BlokAdet(app, "`hasar_kayip_id` = ?", kayip) == 0, "Bulunan kaydın bloğu kalkmalı.");
            var hasarKaydi = HasarKaydi("hasar", "yenileme_bedeli");
            // Only loss records may become bulundu_iptal, so a damage record must be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "bulundu_iptal" }, hasarKaydi)), "Yalnızca kayıp kaydı 'bulundu' olabilir.");
        });

        d.Test("Bakım tamamlanınca blok kalkar; hurda sonucu adetli stoğu düşürür", app =>
        {
            var u = Urun(app, 10, 100, "adetli");
            // An open maintenance job for 3 of 10 units must cut availability to 7.
            var id = app.Kaydet("bakim", new Kayit { ["tur"] = "ariza_onarim", ["urun_id"] = u, ["adet"] = 3, ["baslangic"] = Tr.Bugun(), ["planlanan_bitis"] = T(3), ["durum"] = "bekliyor" });
            app.Dogrula(Ed.Musait(app, u, Tr.Bugun(), Tr.Bugun(), true).Musait == 7, "Açık iş emri 3 adet düşürmeli.");
            // In a partial scrap, the scrap count of 3 equals the job size, so the save must be
            // refused.
            app.Dogrula(Engellendi(() => app.Kaydet("bakim", new Kayit { ["durum"] = "tamamlandi", ["sonuc"] = "kismi_hurda", ["hurda_adet"] = 3 }, id)), "Kısmi hurdada hurda adet iş emri adedinden küçük olmalı.");
            // Scrapping 1 unit lowers stock from 10 to 9. Because the job is finished, its block
            // is lifted, and availability rises to 9.
            app.Kaydet("bakim", new Kayit { ["durum"] = "tamamlandi", ["sonuc"] = "kismi_hurda", ["hurda_adet"] = 1 }, id);
            app.Dogrula(app.Bul("urun", u).Tam("stok_adet") == 9, "Hurda adet stoktan düşmeli (9).");
            app.Dogrula(Ed.Musait(app, u, Tr.Bugun(), Tr.Bugun(), true).Musait == 9, "Tamamlanınca blok kalkmalı (müsait 9).");
            // Tamamlanmış iş emrini yeniden kaydetmek stoğu tekrar düşürmemeli.
            app.Kaydet("bakim", new Kayit { ["maliyet"] = 250 }, id);
            app.Dogrula(app.Bul("urun", u).Tam("stok_adet") == 9, "Hurda ikinci kez düşülmemeli.");
            // Tekil bakım: birim bakımda olur, biten bakımda depoda ve son bakım güncellenir.
            var birim = Urun(app, 0, 100, "seri_no");
            var birimId = app.Kaydet("ekipman_birim", new Kayit { ["urun_id"] = birim, ["birim_tipi"] = "tekil", ["durum"] = "depoda" });
            // Maintenance for a single unit, linked through ekipman_birim_id, must mark that unit
            // as bakimda.
            var tekil = app.Kaydet("bakim", new Kayit
            {
                ["tur"] = "periyodik_bakim", ["urun_id"] = birim, ["ekipman_birim_id"] = birimId,
                ["baslangic"] = Tr.Bugun(), ["planlanan_bitis"] = T(1), ["durum"] = "devam_ediyor",
            });
            app.Dogrula(app.Bul("ekipman_birim", birimId).Metin("durum") == "bakimda", "Tekil birim bakımda olmalı.");
            // Finishing the job must return the unit to the depot and set its last maintenance
            // date to today.
            app.Kaydet("bakim", new Kayit { ["durum"] = "tamamlandi" }, tekil);
            var birimSon = app.Bul("ekipman_birim", birimId);
            app.Dogrula(birimSon.Metin("durum") == "depoda" && birimSon.Metin("son_bakim") == Tr.Bugun(), "Bakım bitince birim depoda ve son bakım bugün olmalı.");
        });

        d.Test("Tahsilatlar kalan bakiyeyi, teminat bakiyesini ve müşteri bakiyesini günceller", app =>
        {
            var u = Urun(app, 30, 100, "adetli");
            var m = Musteri(app);
            // Created directly as kesin, so payments can be recorded against its total at once.
            var k = Kiralama(app, m, 500, new[] { K(u, 5) }, "kesin");
            var genel = app.Bul("kiralama", k).Ondalik("genel_toplam");
            Tahsilat(app, k, "kapora", 100);
            var h = app.Bul("kiralama", k);
            app.Dogrula(h.Ondalik("tahsil_edilen") == 100m && h.Ondalik("kalan") == genel - 100, "Tahsil edilen 100, kalan genel − 100 olmalı.");
            // A deposit of 500 is tracked in its own balance and must not count as collected.
            Tahsilat(app, k, "teminat_alis", 500);
            h = app.Bul("kiralama", k);
            app.Dogrula(h.Ondalik("teminat_bakiye") == 500m && h.Ondalik("tahsil_edilen") == 100m, "Teminat bakiyesi 500 olmalı, tahsilata eklenmemeli.");
            // The customer is new and has only this rental, so its balance must equal the rental's
            // remaining amount.
            app.Dogrula(app.Bul("musteri", m).Ondalik("bakiye") == genel - 100, "Müşteri bakiyesi kalan bakiyeye eşit olmalı.");
            // A refund of 40 must be recorded as outgoing, lowering collected from 100 to 60.
            var iadeId = Tahsilat(app, k, "iade", 40);
            app.Dogrula(app.Bul("tahsilat", iadeId).Metin("yon") == "cikis" && app.Bul("kiralama", k).Ondalik("tahsil_edilen") == 60m, "Müşteriye iade çıkış olmalı ve tahsilattan düşmeli.");
            // Deleting the refund must restore collected to 100.
            app.Sil("tahsilat", iadeId);
            app.Dogrula(app.Bul("kiralama", k).Ondalik("tahsil_edilen") == 100m, "Silinen tahsilat bakiyeye yansımalı.");
        });

        d.Test("Teminat iadesi bakiyeyi aşamaz; mahsupta eşli iki hareket oluşur", app =>
        {
            var u = Urun(app, 30, 100, "adetli");
            var k = Kiralama(app, Musteri(app), 510, new[] { K(u, 5) }, "kesin");
            Tahsilat(app, k, "teminat_alis", 500);
            // A refund of 600 exceeds the 500 deposit and must be refused.
            app.Dogrula(Engellendi(() => Tahsilat(app, k, "teminat_iade", 600)), "Teminat iadesi bakiyeyi (500) aşamaz.");
            // An accepted damage with a fixed amount of 100 becomes the charge offset against the
            // deposit.
            var hasar = app.Kaydet("hasar_kayip", new Kayit { ["kiralama_id"] = k, ["urun_id"] = u, ["tur"] = "hasar", ["adet"] = 1, ["bedel_yontemi"] = "sabit_tutar", ["sabit_tutar"] = 100, ["durum"] = "kabul" });
            var hesap = Ed.TeminatIadeHesapla(app, k);
            // 100 × 1.20 = 120 is offset, leaving 500 − 120 = 380 to refund.
            app.Dogrula(hesap.Mahsup == 120m && hesap.Iade == 380m, $"Mahsup 100 × 1,20 = 120, iade 380 olmalı; bulunan {hesap.Mahsup} / {hesap.Iade}");
            // With the third argument true, the scenario expects the offset: two deposit-refund
            // movements, one damage-charge movement of 120 linked to the damage record, and a
            // deposit balance of zero.
            Ed.TeminatIadeYap(app, k, true, "havale_eft");
            var hareketler = app.Listele("tahsilat", new Kosul { ["kiralama_id"] = k });
            app.Dogrula(hareketler.Count(t => t.Metin("tur") == "teminat_iade") == 2 && hareketler.Any(t => t.Metin("tur") == "hasar_kayip_bedeli" && t.Ondalik("tutar") == 120 && t.Tam("hasar_kayip_id") == hasar),
                "Mahsupta teminat iadesi + hasar bedeli eşli hareket ve kalan iade olmalı.");
            app.Dogrula(Ed.TeminatBakiye(app, "kiralama_id", k) == 0, "Teminat bakiyesi sıfırlanmalı.");
            app.Dogrula(app.Bul("hasar_kayip", hasar).Metin("durum") == "tahsil_edildi", "Mahsup edilen hasar 'tahsil edildi' olmalı.");
        });

        d.Test("Araç yük kontrolü gereken sefer sayısını hesaplar", app =>
        {
            var arac = new Kayit { ["kapasite_kg"] = 7500, ["kapasite_m3"] = 38 };
            // The arguments are kilograms, cubic metres, the vehicle, and a 0.9 factor. For 9000
            // kg on a 7500 kg vehicle, 9000 / 7500 = 1.2, which rounds up to 2 trips.
            app.Dogrula(Ed.GerekliSefer(9000, 10, arac, 0.9m) == 2, "9.000 kg / 7.500 kg → 2 sefer.");
            // 40 m³ against 38 × 0.9 = 34.2 usable m³ gives 1.17, which rounds up to 2 trips.
            app.Dogrula(Ed.GerekliSefer(3000, 40, arac, 0.9m) == 2, "40 m³ / (38 × 0,9) → 2 sefer.");
            app.Dogrula(Ed.GerekliSefer(3000, 10, arac, 0.9m) == 1, "Kapasite içindeki yük 1 sefer.");
            // Sevk'e araç atanınca toplam ağırlık / hacim hesaplanır.
            var u = Urun(app, 2000, 100, "adetli");
            // Stock of 2000 lets a firm rental of 1600 units pass the stock check.
            var k = Kiralama(app, Musteri(app), 520, new[] { K(u, 1600) }, "kesin");
            // The plate ends in a random number from Demo.Sayi, which keeps the plate distinct
            // between runs.
            var aracId = app.Kaydet("arac", new Kayit
            {
                ["plaka"] = "35 TST " + Demo.Sayi(100, 999), ["tip"] = "kamyonet", ["kapasite_kg"] = 3500, ["kapasite_m3"] = 18,
                ["muayene_bitis"] = T(200), ["trafik_sigortasi_bitis"] = T(200), ["aktif"] = 1,
            });
            var sevk = app.Kaydet("sevk", new Kayit { ["tur"] = "depo_cikis", ["kiralama_id"] = k, ["arac_id"] = aracId, ["plan_tarih_saat"] = TS(G(520, 7)) },
                null, new[] { new Kayit { ["urun_id"] = u, ["planlanan_adet"] = 1600 } });
            var s = app.Bul("sevk", sevk);
            // Uses the Urun defaults: 1600 × 5 kg = 8000 kg and 1600 × 0.05 = 80 m³. Volume needs
            // 80 / (18 × 0.9) = 4.94 trips, so 5. Weight alone, 8000 / 3500, would need only 3.
            app.Dogrula(s.Ondalik("toplam_kg") == 8000m && s.Ondalik("toplam_m3") == 80m && s.Tam("gerekli_sefer") == 5,
                $"1.600 × 5 kg = 8.000 kg, 80 m³ → 80 / (18 × 0,9) = 4,9 → 5 sefer; bulunan {s.Tam("gerekli_sefer")}");
        });

        d.Test("Personel ve araç çakışması engellenir; yalnız yönetici zorla atayabilir", app =>
        {
            var u = Urun(app, 30, 100, "adetli");
            var k = Kiralama(app, Musteri(app), 530, new[] { K(u, 5) }, "kesin");
            var p = app.Kaydet("personel", new Kayit { ["ad_soyad"] = Benzersiz("Test Lider "), ["gorev"] = "ekip_lideri", ["aktif"] = 1 });
            var a = app.Kaydet("arac", new Kayit { ["plaka"] = "35 TSC " + Demo.Sayi(100, 999), ["tip"] = "kamyon", ["kapasite_kg"] = 5000, ["muayene_bitis"] = T(600), ["trafik_sigortasi_bitis"] = T(600), ["aktif"] = 1 });
            // Builds a task on day 530 between the given hours. A null leader or vehicle leaves
            // that resource unassigned.
            Kayit Gorev(int bas, int bit, long? arac = null, long? lider = null, bool zorla = false) => new Kayit
            {
                ["kiralama_id"] = k, ["tur"] = "teknik_operasyon", ["baslangic"] = TS(G(530, bas)), ["bitis"] = TS(G(530, bit)), ["ekip_lideri_id"] = lider, ["arac_id"] = arac, ["zorla_atandi"] = zorla ? 1 : 0,
            };
            // The first task holds both the leader and the vehicle from 10:00 to 12:00.
            app.Kaydet("gorev_plani", Gorev(10, 12, arac: a, lider: p), null, new List<Kayit>());
            var msj = Mesaj(() => app.Kaydet("gorev_plani", Gorev(11, 13, lider: p), null, new List<Kayit>()));
            app.Dogrula(msj.Contains("çakışması", StringComparison.Ordinal), $"Aynı lider aynı saatte reddedilmeli; bulunan: {msj}");
            app.Dogrula(Engellendi(() => app.Kaydet("gorev_plani", Gorev(11, 13, arac: a), null, new List<Kayit>())), "Aynı araç aynı saatte reddedilmeli.");
            // The 12:00 to 14:00 task is saved when it succeeds, so later overlap checks also see
            // it.
            app.Dogrula(!Engellendi(() => app.Kaydet("gorev_plani", Gorev(12, 14, arac: a, lider: p), null, new List<Kayit>())), "Bitişik görev (12:00) çakışma sayılmamalı.");
            // In the operasyon role, a forced assignment must be refused. After RolIle, the
            // administrator's forced save must succeed and leave a warning.
            RolIle(app, "operasyon", () => app.Dogrula(Engellendi(() => app.Kaydet("gorev_plani", Gorev(11, 13, lider: p, zorla: true), null, new List<Kayit>())), "Operasyon zorla atayamaz."));
            var zorlu = app.Kaydet("gorev_plani", Gorev(11, 13, lider: p, zorla: true), null, new List<Kayit>());
            app.Dogrula(app.Bul("gorev_plani", zorlu).Metin("uyarilar").Contains("Zorla", StringComparison.Ordinal), "Yönetici zorla atayabilmeli ve uyarı yazılmalı.");
            // Muayenesi geçmiş araç atanamaz.
            app.Db.Guncelle("arac", new Kayit { ["muayene_bitis"] = T(-1) }, a);
            // The 15:00 to 16:00 slot overlaps no earlier task, so the refusal can only come from
            // the expired inspection date.
            app.Dogrula(Engellendi(() => app.Kaydet("gorev_plani", Gorev(15, 16, arac: a), null, new List<Kayit>())), "Muayenesi geçmiş araç atanamaz.");
        });

        d.Test("Kurulum süresi tahmini etkinliğe yetişmezse uyarı ve ekip önerisi verir", app =>
        {
            var u = Urun(app, 50, 100, "adetli", kurulumDk: 60);
            var k = Kiralama(app, Musteri(app), 540, new[] { K(u, 20) }, "kesin");
            // Estimates setup starting at 14:00 with 1 person.
            var tahmin = Ed.KurulumSuresi(app, app.Bul("kiralama", k), "kurulum", TS(G(540, 14)), 1);
            // 60 minutes × 20 units = 1200 minutes, which is 20 hours. With 1 person, 20 × 1.15 =
            // 23 hours.
            app.Dogrula(tahmin.IsDk == 1200 && tahmin.SureSaat == 23m, $"İş 1.200 dk; 1 kişiyle 20 × 1,15 = 23 saat olmalı; bulunan {tahmin.SureSaat}");
            // Following the assertion, a start at 14:00 with a 17:00 limit leaves a 3-hour window.
            // ceil(23 / 3) = ceil(7.67) = 8 people.
            app.Dogrula(tahmin.Yetismez && tahmin.OnerilenEkip == 8, $"14:00'te başlayan kurulum 17:00 sınırına yetişmemeli; önerilen ekip ceil(23 / 3) = 8; bulunan {tahmin.OnerilenEkip}");
            // Görev planı uyarıyla kaydedilir.
            var id = app.Kaydet("gorev_plani", new Kayit { ["kiralama_id"] = k, ["tur"] = "kurulum", ["baslangic"] = TS(G(540, 14)), ["bitis"] = TS(G(540, 18)) }, null, new List<Kayit>());
            var g = app.Bul("gorev_plani", id);
            app.Dogrula(g.Metin("uyarilar").Contains("yetişmeyebilir", StringComparison.Ordinal) && g.Ondalik("tahmini_sure_saat") == 23, "Görevde 'yetişmeyebilir' uyarısı ve 23 saat tahmin olmalı.");
        });

        d.Test("İhtiyaç hesabı masa, sandalye, örtü ve çadır önerir", app =>
        {
            var oneriler = Ed.Ihtiyac(app, new Ed.IhtiyacGirdisi(250, "yemekli_oturmali", true, false, false, T(700), T(701)));
            long Adet(string rol) => oneriler.Where(o => o.Rol == rol).Sum(o => o.Adet);
            // 250 guests at 10 per table gives 25 tables.
            app.Dogrula(Adet("masa") == 25, $"250 kişi / 10 → 25 masa; bulunan {Adet("masa")}");
            // 250 × 1.05 = 262.5, rounded up to 263 chairs and 263 covers.
            app.Dogrula(Adet("sandalye") == 263 && Adet("kilif") == 263, $"250 × 1,05 → 263 sandalye ve kılıf; bulunan {Adet("sandalye")}");
            app.Dogrula(Adet("ortu") == 25, "Her masaya bir örtü (25).");
            var cadir = oneriler.FirstOrDefault(o => o.Rol == "cadir");
            // 250 × 1.4 = 350 m², so the tent suggestion's description must start with 350 m².
            app.Dogrula(cadir != null && cadir.Aciklama.StartsWith("350 m²", StringComparison.Ordinal), $"250 × 1,4 = 350 m² çadır önerisi olmalı; bulunan {cadir?.Aciklama}");
            var kokteyl = Ed.Ihtiyac(app, new Ed.IhtiyacGirdisi(100, "kokteyl", true, false, false, T(700), T(701)));
            // For a cocktail event of 100 guests, no tables or chairs are suggested, and 80 m²
            // needs a single tent.
            app.Dogrula(kokteyl.All(o => o.Rol != "masa" && o.Rol != "sandalye") && kokteyl.Single(o => o.Rol == "cadir").Adet == 1,
                "Kokteylde masa / sandalye önerilmez; 80 m² için tek çadır yeter.");
        });

        d.Test("Teklif siparişe dönüşür; kalemler kopyalanır ve teklif kabul olur", app =>
        {
            var u = Urun(app, 40, 100, "adetli");
            var teklif = app.Kaydet("teklif", new Kayit
                {
                    ["musteri_id"] = Musteri(app), ["etkinlik_adi"] = "Dönüşüm testi",
                    ["kurulum_bas"] = TS(G(550, 9)), ["etkinlik_bas"] = TS(G(550, 19)), ["etkinlik_bit"] = TS(G(550, 23)), ["sokum_bit"] = TS(G(551, 2)), ["durum"] = "gonderildi",
                },
                null, new[] { K(u, 10), new Kayit { ["kalem_turu"] = "nakliye", ["aciklama"] = "Nakliye", ["adet"] = 1, ["birim_gunluk_fiyat"] = 1500 } });
            var h = app.Bul("teklif", teklif);
            app.Dogrula(h.Metin("musaitlik_ozeti").StartsWith("Tüm", StringComparison.Ordinal), $"Müsaitlik özeti yazılmalı; bulunan {h.Metin("musaitlik_ozeti")}");
            // A quote must not create any stock blocks for its product.
            app.Dogrula(BlokAdet(app, "`urun_id` = ?", u) == 0, "Teklif stok bloke etmemeli.");
            var siparis = Ed.TeklifiDonustur(app, teklif, "opsiyon");
            var s = app.Bul("kiralama", siparis);
            // The order must copy both lines and the same grand total.
            app.Dogrula(app.Kalemler("kiralama", siparis).Count == 2 && s.Ondalik("genel_toplam") == h.Ondalik("genel_toplam"), "Kalemler ve toplam kopyalanmalı.");
            app.Dogrula(s.Metin("durum") == "opsiyon" && s.Tam("teklif_id") == teklif, "Kiralama opsiyon olarak açılıp teklife bağlanmalı.");
            h = app.Bul("teklif", teklif);
            app.Dogrula(h.Metin("durum") == "kabul" && h.Tam("kiralama_id") == siparis, "Teklif 'kabul' ve kiralamaya bağlı olmalı.");
            // A quote that was already converted must not convert again.
            app.Dogrula(Engellendi(() => Ed.TeklifiDonustur(app, teklif, "opsiyon")), "Teklif ikinci kez dönüştürülemez.");
            // Not wrapped in Engellendi, so any Hata raised by saving the accepted quote with its
            // own lines escapes the scenario body.
            app.Kaydet("teklif", new Kayit(), teklif, app.Kalemler("teklif", teklif).Select(l => l.Sec(new[] { "id", "kalem_turu", "urun_id", "aciklama", "adet", "birim_gunluk_fiyat" })).ToList());
        });

        d.Test("Kapanış kayıp onayıyla stoğu düşürür, e-belgeyi hazırlar ve kiralamayı kapatır", app =>
        {
            // Reuses the rental from the return scenario, which left 2 lost units.
            var k = app.Db.DegerTam("SELECT `id` FROM `kiralama` WHERE `etkinlik_adi` = 'TEST-DONUS-480' ORDER BY `id` DESC LIMIT 1");
            var u = app.Kalemler("kiralama", k).Single().Tam("urun_id");
            // Closing without the loss-approval flag must be refused while losses exist.
            app.Dogrula(Engellendi(() => Ed.KiralamaKapat(app, k, false)), "Kayıp varken onaysız kapanış yapılamaz.");
            RolIle(app, "operasyon", () =>
            {
                // The operasyon role must be refused even with the approval flag set.
                app.Dogrula(Engellendi(() => Ed.KiralamaKapat(app, k, true)), "Kayıp onayını yalnız yönetici verebilir.");
            });
            Ed.KiralamaKapat(app, k, true);
            var h = app.Bul("kiralama", k);
            app.Dogrula(h.Metin("durum") == "kapandi" && h.Metin("e_belge_durumu") == "aktarima_hazir", "Kiralama kapanmalı, e-belge 'aktarıma hazır' olmalı.");
            // Closing must write the 2 losses off stock: 50 becomes 48.
            app.Dogrula(app.Bul("urun", u).Tam("stok_adet") == 48, "2 kayıp stoktan düşmeli (50 → 48).");
            app.Dogrula(BlokAdet(app, "`kiralama_id` = ? AND `kaynak_turu` = 'kayip_supheli'", k) == 0, "Kayıp şüphesi bloğu kalkmalı.");
            // Fatura satırları kira kalemi + hasar / kayıp satırı şeklinde hesaplanır.
            var satirlar = EBelgeSayfasi.FaturaSatirlari(app, new[] { h });
            // Invoice lines must be the single rental line plus one line for each damage or loss
            // record charged to the customer.
            app.Dogrula(satirlar.Count == 1 + app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = k, ["musteriye_yansit"] = 1 }).Count, "Fatura satırları kira kalemi + her hasar / kayıp satırı olmalı.");
            app.Dogrula(Engellendi(() => Ed.KiralamaKapat(app, k, true)), "Kapanmış kiralama tekrar kapatılamaz.");
        });

        d.Test("Satın alma önerisi alt kiralama ödemesi alış maliyeti oranını geçince çıkar", app =>
        {
            var u = Urun(app, 0, 100, "adetli");
            // Raises the purchase cost from the Urun default of 800 to 1000, which sets the
            // threshold used below.
            app.Kaydet("urun", new Kayit { ["alis_maliyeti"] = 1000 }, u);
            var ted = Musteri(app, tip: "meslektas");
            // Each approved sub-rental covers 4 units at 20 per day and ran from 5 days ago to 2
            // days ago, so it falls inside the last 12 months.
            void Alt(long gun) => app.Kaydet("alt_kiralama", new Kayit { ["tedarikci_id"] = ted, ["teslim_alma"] = TS(G(-5, 9)), ["iade_tarihi"] = TS(G(-2, 9)), ["durum"] = "onaylandi" },
                null, new[] { new Kayit { ["urun_id"] = u, ["adet"] = 4, ["gun"] = gun, ["gunluk_maliyet"] = 20 } });
            Alt(10);
            // 4 × 10 × 20 = 800, below the threshold of 1000 × 4 × 0.5 = 2000, so no purchase
            // suggestion.
            app.Dogrula(EdRaporlar.SatinAlmaOnerileri(app).All(o => o.Urun != u), "800 ₺ < 1.000 × 4 × 0,5 = 2.000 → öneri olmamalı.");
            Alt(20);
            // Adds 4 × 20 × 20 = 1600, bringing the total paid to 2400, which reaches the 2000
            // threshold and suggests buying the 4 units.
            var o = EdRaporlar.SatinAlmaOnerileri(app).FirstOrDefault(x => x.Urun == u);
            app.Dogrula(o != null && o.Odenen12Ay == 2400 && o.Esik == 2000 && o.EnCokAdet == 4, "2.400 ≥ 2.000 → 4 adet satın alma önerisi çıkmalı.");
        });

        d.Test("Sevk edilmiş kiralamada kalem silinemez, iptal edilemez", app =>
        {
            var u = Urun(app, 30, 100, "adetli");
            var k = Kiralama(app, Musteri(app), 560, new[] { K(u, 6) }, "kesin");
            SevkEt(app, k);
            app.Dogrula(app.Bul("kiralama", k).Metin("durum") == "sevk_edildi", "Kiralama sevk edilmiş olmalı.");
            // Keeps only id, type, product and quantity, so the edited copies below change the
            // quantity and nothing else.
            var kalemler = app.Kalemler("kiralama", k).Select(s => s.Sec(new[] { "id", "kalem_turu", "urun_id", "adet" })).ToList();
            // Saving an empty line list would delete the shipped line, so it must be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("kiralama", new Kayit(), k, new List<Kayit>())), "Sevk sonrası kalem silinemez.");
            var azalt = kalemler.Select(s => s.Kopya().Birlestir(new Kayit { ["adet"] = 4 })).ToList();
            // Lowering the quantity from 6 to 4 after shipment must be refused.
            app.Dogrula(Engellendi(() => app.Kaydet("kiralama", new Kayit(), k, azalt)), "Sevk sonrası adet azaltılamaz.");
            var artir = kalemler.Select(s => s.Kopya().Birlestir(new Kayit { ["adet"] = 8 })).ToList();
            // Raising the quantity to 8 must be allowed, and stock of 30 covers it.
            app.Dogrula(!Engellendi(() => app.Kaydet("kiralama", new Kayit(), k, artir)), "Ek sevk için adet artırılabilmeli.");
            // A shipped rental must not be cancelled.
            app.Dogrula(Engellendi(() => app.Kaydet("kiralama", new Kayit { ["durum"] = "iptal" }, k)), "Sevk edilmiş kiralama iptal edilemez.");
            // A shipped rental must not be deleted either.
            app.Dogrula(Engellendi(() => app.Sil("kiralama", k)), "Kesin / sevk edilmiş kiralama silinemez.");
        });
    }
}
