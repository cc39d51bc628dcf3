/*
 * Runs the sector's start entry point and checks what it does to a throwaway SQLite demo database.
 * `TestKosusu` runs the `--test` verb once, and `SektorTestleri` turns each registered test name
 * into its own theory row by reading the captured output. `DemoVeri` builds a temp database
 * through `--veri … --demo`, opens the app on it, and deletes the file and its WAL/SHM companions
 * on dispose. `DemoTestleri` and `KayitYoluTestleri` each get their own `DemoVeri` as a class
 * fixture, so saves in one class never reach the other's data. Parallel runs are turned off
 * because `Sektor.Calistir` swaps `Console.Out`, which is shared by the whole process.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaRix.Tests;

static class Sektor
{
    /// <summary>
    /// Lets the sector fill an empty registry, so theory data can list its test names and document
    /// writers without opening a database.
    /// </summary>
    public static Davranis Kayitlar()
    {
        var d = new Davranis();
        new RaldaRixSektoru().Davranislar(d);
        return d;
    }

    /// <summary>Runs the start with args and returns its exit code and what it printed.</summary>
    public static (int Kod, string[] Satirlar) Calistir(params string[] args)
    {
        // The old writer is put back in the finally block even when the run throws, so xUnit's own
        // console output is not lost.
        var eski = Console.Out;
        var yaz = new StringWriter();
        Console.SetOut(yaz);
        // TrimEntries strips a trailing '\r' from each line, so lines can be compared exactly with
        // strings like "ok    name".
        try { return (Baslat.Calistir(new RaldaRixSektoru(), args), yaz.ToString().Split('\n', StringSplitOptions.TrimEntries)); }
        finally { Console.SetOut(eski); }
    }
}

/// <summary>The start's --test verb, run once: the sector's tests in order on a fresh demo database.</summary>
public sealed class TestKosusu
{
    /// <summary>
    /// The initializer runs once when xUnit builds the shared fixture, so every theory row reads
    /// the same single `--test` run.
    /// </summary>
    public (int Kod, string[] Satirlar) Sonuc { get; } = Sektor.Calistir("--test");
}

public class SektorTestleri(TestKosusu kosu) : IClassFixture<TestKosusu>
{
    /// <summary>
    /// Names come from the registry, not from the output, so a test that printed nothing still gets
    /// a row and fails.
    /// </summary>
    public static TheoryData<string> Adlar() => new(Sektor.Kayitlar().Testler.Select(t => t.Ad));

    [Theory, MemberData(nameof(Adlar))]
    public void Gecer(string ad)
    {
        // An exact "ok" line passes. Otherwise the first "FAIL" line for that name, matched with
        // the em-dash separator, becomes the failure message. If there is none, the test is
        // reported as not run.
        if (kosu.Sonuc.Satirlar.Contains("ok    " + ad)) return;
        Assert.Fail(kosu.Sonuc.Satirlar.FirstOrDefault(s => s.StartsWith("FAIL  " + ad + " — ", StringComparison.Ordinal)) ?? "Çalışmadı: " + ad);
    }
}

/// <summary>A demo database loaded through the start's --demo verb.</summary>
public sealed class DemoVeri : IDisposable
{
    /// <summary>
    /// The 32-hex-digit Guid gives each fixture its own file, so the two demo fixtures never share
    /// a database.
    /// </summary>
    public string Yol { get; } = Path.Combine(Path.GetTempPath(), "RaldaRix-xunit-" + Guid.NewGuid().ToString("N") + ".db");
    public int Kod { get; }
    public Uygulama App { get; }

    public DemoVeri()
    {
        // The exit code is kept rather than asserted here, so `DemoYuklenir` reports a failed load
        // while the app still opens for the other tests.
        Kod = Sektor.Calistir("--veri", Yol, "--demo").Kod;
        App = Baslat.Ac(new RaldaRixSektoru(), Yol);
    }

    public void Dispose()
    {
        // Clearing the pools closes pooled connections that would otherwise keep the file open and
        // make the deletes fail. `File.Delete` does not throw for a missing -wal or -shm file.
        App.Dispose();
        SqliteConnection.ClearAllPools();
        foreach (var dosya in new[] { Yol, Yol + "-wal", Yol + "-shm" }) File.Delete(dosya);
    }
}

public class DemoTestleri(DemoVeri demo) : IClassFixture<DemoVeri>
{
    Uygulama App => demo.App;

    [Fact]
    public void DemoYuklenir()
    {
        Assert.Equal(0, demo.Kod);
        // The roles must be exactly these six, in sorted order.
        Assert.Equal(new[] { "depo", "muhasebe", "operasyon", "saha_ekip", "satis", "yonetici" },
            App.Db.Kolon("SELECT DISTINCT rol FROM sistem_kullanici ORDER BY rol").Select(Cevir.Metin));
        // Each table must hold at least one row. The table name is the failure message.
        foreach (var t in new[] { "personel", "arac", "urun", "ekipman_birim", "set_paket", "musteri", "mekan", "teklif", "bakim", "sevk", "tahsilat" })
            Assert.True(App.Say(t) > 0, t);
        var durumlar = App.Db.Kolon("SELECT DISTINCT durum FROM kiralama").Select(Cevir.Metin).ToList();
        // Every status found must be a known one, but not every known status has to appear.
        Assert.Subset(durumlar.ToHashSet(), new HashSet<string> { "opsiyon", "kesin", "hazirlaniyor", "sevk_edildi", "sahada", "donus_tamam", "kapandi", "iptal" });
        Assert.Equal("Ege Organizasyon Ekipmanları", App.Ayar("firma_adi", "")?.ToString());
    }

    [Fact]
    public void DemoDonusuEksikleriKayipAyrilanlariTemizlikSayar()
    {
        // "18 cloths missing, and of the covers 30 missing with 4 held back" (EdDemo, Ayşe & Kerem).
        var kid = App.Db.DegerTam("SELECT id FROM kiralama WHERE etkinlik_adi = ?", "Ayşe & Kerem kır düğünü");
        // COALESCE turns "no matching rows" into 0 instead of NULL, so an absent product compares
        // as zero. The table name comes only from the literals in this test.
        long Adet(string tablo, string tur, string kod) => App.Db.DegerTam(
            "SELECT COALESCE(SUM(t.adet),0) FROM " + tablo + " t JOIN urun u ON u.id = t.urun_id WHERE t.kiralama_id = ? AND t.tur = ? AND u.kod = ?", kid, tur, kod);
        Assert.Equal((18L, 30L), (Adet("hasar_kayip", "kayip", "ORT-SAT"), Adet("hasar_kayip", "kayip", "KLF-LYC")));
        Assert.Equal((4L, 0L), (Adet("bakim", "temizlik_yikama", "KLF-LYC"), Adet("bakim", "temizlik_yikama", "ORT-SAT")));
    }

    [Fact]
    public void SorguUrunAdetVeDonemiCozer()
    {
        var s = MusaitlikSayfasi.SorguCoz(App, "400 tiffany sandalye 14-15 haziran");
        var bugun = Saat.Bugun;
        // The query gives no year, so the expected year is the current one up to and including
        // June 14, and the next one after that.
        var yil = bugun.Month < 6 || (bugun.Month == 6 && bugun.Day <= 14) ? bugun.Year : bugun.Year + 1;
        Assert.Null(s.Hata);
        Assert.Equal(400, s.Adet);
        Assert.Equal("SND-TIF", s.Urun?.Metin("kod"));
        Assert.Null(s.Set);
        Assert.Equal((yil + "-06-14", yil + "-06-15"), (s.Bas, s.Bit));
    }

    [Fact]
    public void BosSorguHataVerir()
    {
        var s = MusaitlikSayfasi.SorguCoz(App, "  ");
        // A blank query gives the error text, a count of 0, and today as both ends of the period.
        Assert.Equal(("Sorgu boş.", 0L, Tr.Bugun(), Tr.Bugun()), (s.Hata, s.Adet, s.Bas, s.Bit));
        Assert.Null(s.Urun);
    }

    [Fact]
    public void FaturaSatirlariKiraVeHasarBedeliniTasir()
    {
        // The first closed rental by id that has at least one damage record billed to the
        // customer. `First` throws if the demo has none.
        var k = App.Listele("kiralama", new Kosul { ["durum"] = "kapandi" }, "id ASC")
            .First(x => App.Say("hasar_kayip", new Kosul { ["kiralama_id"] = x.Id, ["musteriye_yansit"] = 1 }) > 0);
        // Damage records that were dropped or found again are left out, matching what the invoice
        // should bill.
        var hasarlar = App.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = k.Id, ["musteriye_yansit"] = 1, ["durum not in"] = new[] { "vazgecildi", "bulundu_iptal" } });
        var satirlar = EBelgeSayfasi.FaturaSatirlari(App, new[] { k });
        var kalem = App.Kalemler("kiralama", k.Id).Count;
        // One invoice row per rental line plus one per billable damage record, with the rental
        // lines first.
        Assert.Equal(kalem + hasarlar.Count, satirlar.Count);
        Assert.All(satirlar, s => Assert.Equal(k.Metin("kiralama_no"), s[8]));
        // Rental lines carry the discounted subtotal and its VAT (to the kuruş per line).
        var kira = satirlar.Take(kalem).ToList();
        // Each line is rounded on its own, so the sums may drift by up to a kuruş per line. With 3
        // lines, the allowed range is ±0.03. Column 16 is the net amount and column 15 the VAT.
        Assert.InRange(kira.Sum(s => (decimal)s[16]!) - (k.Ondalik("ara_toplam") - k.Ondalik("iskonto_tutari")), -0.01m * kalem, 0.01m * kalem);
        Assert.InRange(kira.Sum(s => (decimal)s[15]!) - k.Ondalik("kdv_tutari"), -0.01m * kalem, 0.01m * kalem);
        // Damage rows carry the customer charge unchanged, so their sum must match exactly.
        Assert.Equal(hasarlar.Sum(h => h.Ondalik("musteri_bedeli")), satirlar.Skip(kalem).Sum(s => (decimal)s[16]!));
    }

    [Fact]
    public void KategoriKullanimiKiralananGunleriOranlar()
    {
        var oranlar = EdRaporlar.KategoriKullanim(App, Ed.GunOnce(90), Tr.Bugun());
        Assert.NotEmpty(oranlar);
        Assert.Contains(oranlar, o => o.Kategori == App.Goster("urun", "kategori", "sandalye"));
        // Each category must have some rented unit-days and no more rented than available
        // unit-days.
        Assert.All(oranlar, o => Assert.True(o.KiralananAdetGun > 0 && o.KullanilabilirAdetGun >= o.KiralananAdetGun, o.Kategori));
        // `OrderByDescending` is stable, so this passes only if the returned list is already
        // sorted by ratio, highest first.
        Assert.Equal(oranlar.OrderByDescending(o => o.Oran).Select(o => o.Kategori), oranlar.Select(o => o.Kategori));
    }

    /// <summary>
    /// One theory row per registered document writer. A writer with no case in `Beklenen` fails
    /// through its `ArgumentException`.
    /// </summary>
    public static TheoryData<string> Sablonlar() => new(Sektor.Kayitlar().BelgeYazicilar.Keys);

    /// <summary>Data of the record itself that its document prints.</summary>
    static string Beklenen(string sablon, Kayit k, Uygulama app) => sablon switch
    {
        "teklif" => k.Metin("teklif_no"),
        "kamu-teklif-cetveli" or "dogrudan-temin-mektubu" => k.Metin("etkinlik_adi"),
        "sozlesme" or "proforma" => k.Metin("kiralama_no"),
        "toplama-listesi" or "sevk-irsaliyesi" or "teslim-tutanagi" or "donus-tutanagi" => k.Metin("sevk_no"),
        "hasar-bildirim" => k.Metin("kayit_no"),
        "makbuz" => k.Metin("islem_no"),
        "teminat-iade" => app.Bul("kiralama", k.Tam("kiralama_id"))!.Metin("kiralama_no"),
        "is-emri" => k.Metin("gorev_no"),
        "ekipman-etiketi" or "ekipman-gecmisi" => k.Metin("barkod"),
        "urun-etiketleri" => k.Metin("ad"),
        "cari-ekstre" => k.Metin("unvan"),
        "alt-kiralama-formu" => Ed.Ad(app, "urun", app.Kalemler("alt_kiralama", k.Id)[0]["urun_id"]),
        "bakim-formu" => k.Metin("bakim_no"),
        _ => throw new ArgumentException(sablon),
    };

    [Theory, MemberData(nameof(Sablonlar))]
    public void BelgeKaydinKendiVerisiniTasir(string sablon)
    {
        // A missing condition means any record of the writer's table will do.
        var kosul = App.Davranis.BelgeKosullari.GetValueOrDefault(sablon);
        // The picked record also needs a rental id for the deposit-return case and at least one
        // line for the sub-rental case, because `Beklenen` follows the first and indexes `[0]`
        // into the second.
        var k = App.Listele(App.Belgeler[sablon].Tablo, null, "id ASC")
            .First(x => (kosul == null || kosul(x, App)) && (sablon != "teminat-iade" || !Cevir.Bos(x["kiralama_id"]))
                && (sablon != "alt-kiralama-formu" || App.Kalemler("alt_kiralama", x.Id).Count > 0));
        var yol = BelgeYazici.Dosya(App, sablon, k.Id);
        // HTML decoding turns entities such as `&amp;` back into plain text, so names containing
        // them still match.
        var html = System.Net.WebUtility.HtmlDecode(File.ReadAllText(yol));
        // The whole directory the file was written to is removed, not only the file.
        Directory.Delete(Path.GetDirectoryName(yol)!, true);
        var beklenen = Beklenen(sablon, k, App);
        // An empty expected value would be found in any HTML, so it is rejected first.
        Assert.False(string.IsNullOrEmpty(beklenen));
        Assert.Contains(beklenen, html);
    }
}

/// <summary>Saves and returns through the program's own paths, on a demo database of their own.</summary>
public class KayitYoluTestleri(DemoVeri demo) : IClassFixture<DemoVeri>
{
    Uygulama App => demo.App;

    /// <summary>
    /// Set lines point to `set_paket_id` and all other lines to `urun_id`. VAT is 0, so the totals
    /// are not changed by tax.
    /// </summary>
    static Kayit Kalem(string tur, long urun, long adet, decimal fiyat = 0) =>
        new() { ["kalem_turu"] = tur, [tur == "set" ? "set_paket_id" : "urun_id"] = urun, ["adet"] = adet, ["birim_gunluk_fiyat"] = fiyat, ["kdv_orani"] = 0 };

    /// <summary>
    /// Each call creates a fresh customer with a Guid name and an event 400 days ahead, with
    /// teardown ending at 03:00 the next day.
    /// </summary>
    long Kiralama(string durum, params Kayit[] kalemler) => App.Kaydet("kiralama", new Kayit
    {
        ["musteri_id"] = App.Kaydet("musteri", new Kayit { ["unvan"] = "Test " + Guid.NewGuid(), ["tip"] = "bireysel" }), ["etkinlik_adi"] = "Test",
        ["kurulum_bas"] = Ed.GunEkle(Tr.Bugun(), 400) + " 10:00:00", ["etkinlik_bas"] = Ed.GunEkle(Tr.Bugun(), 400) + " 19:00:00",
        ["etkinlik_bit"] = Ed.GunEkle(Tr.Bugun(), 400) + " 23:00:00", ["sokum_bit"] = Ed.GunEkle(Tr.Bugun(), 401) + " 03:00:00", ["durum"] = durum,
    }, null, kalemler);

    [Fact]
    public void IskontoVeKaporaSektorGibiYuvarlanir()
    {
        // 7.521,50 × 5 % = 376,075 and 171,05 × 30 % = 51,315: rounded half away from zero, as Ed.Yuvarla does.
        var teklif = App.Bul("teklif", App.Kaydet("teklif", new Kayit { ["musteri_id"] = App.Listele("musteri").First().Id, ["genel_iskonto_orani"] = 5 },
            null, new[] { Kalem("nakliye", 0, 1, 7521.50m) }))!;
        // 7.521,50 − 376,08 = 7.145,42.
        Assert.Equal((376.08m, 7145.42m), (teklif.Ondalik("iskonto_tutari"), teklif.Ondalik("genel_toplam")));
        var kid = Kiralama("opsiyon", Kalem("nakliye", 0, 1, 171.05m));
        var kapora = App.Bul("kiralama", kid)!.Ondalik("kapora_tutari");
        Assert.Equal(51.32m, kapora);
        // A sales user confirms the rental once the stored deposit is paid.
        App.Kimlik.OturumAc(App.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = 'satis'"));
        try
        {
            App.Kaydet("tahsilat", new Kayit { ["kiralama_id"] = kid, ["tur"] = "kapora", ["tutar"] = kapora, ["odeme_sekli"] = "havale_eft", ["kasa_banka"] = "banka_1", ["tarih"] = Tr.Bugun() });
            // Only the status is sent, so the rest of the stored rental stays as it is.
            App.Kaydet("kiralama", new Kayit { ["durum"] = "kesin" }, kid);
        }
        finally { App.Kimlik.OturumAc(null); }
        Assert.Equal("kesin", App.Bul("kiralama", kid)!.Metin("durum"));
    }

    [Fact]
    public void SetKalemiEnKitBilesendenSayilirKalanUrunSatirinaKalir()
    {
        // Each product gets a unique 8-hex-digit code and 50 units of stock.
        long Urun() => App.Kaydet("urun", new Kayit { ["kod"] = "T-" + Guid.NewGuid().ToString("N")[..8], ["ad"] = "Test", ["takip_tipi"] = "adetli", ["stok_adet"] = 50, ["gunluk_fiyat"] = 10 });
        var (a, b) = (Urun(), Urun());
        var set = App.Kaydet("set_paket", new Kayit { ["ad"] = "Test seti" }, null, new[] { new Kayit { ["urun_id"] = a, ["adet"] = 1 }, new Kayit { ["urun_id"] = b, ["adet"] = 2 } });
        // 10 sets need 10 a and 20 b, and the loose line adds 5 a, so 15 a are asked for in all.
        var kid = Kiralama("kesin", Kalem("set", set, 10), Kalem("urun", a, 5));
        void Tamamla(string tur, Action<Kayit> kalem)
        {
            // Creates a shipment of the given type for the rental, applies the action to each
            // line, then completes it with an "IRS-" waybill number.
            var sevk = Ed.SevkOlustur(App, kid, tur);
            foreach (var q in App.Kalemler("sevk", sevk)) kalem(q);
            Ed.SevkTamamla(App, sevk, true, "IRS-" + sevk);
        }
        string Kod(Kayit q) => App.Bul("urun", q.Tam("urun_id"))!.Metin("kod");
        // 12 of the 15 a go out, all 20 b; 9 a and 18 b come back: 9 whole sets.
        Tamamla("depo_cikis", q => Ed.Okut(App, q.Tam("sevk_id"), Kod(q), q.Tam("urun_id") == a ? 12 : 20));
        Tamamla("depo_donus", q => Ed.DonusGir(App, q.Id, q.Tam("urun_id") == a ? 9 : 18, 0, 0));
        // Out: 10 of the 12 a go to the sets and 2 to the loose line. Back: 9 a and 18 b make 9
        // sets, leaving no a for the loose line. So the set line shows 10 out, 9 back, 1 missing,
        // and the loose line shows 2 out, 0 back, 2 missing.
        Assert.Equal(new[] { (10L, 9L, 1L), (2L, 0L, 2L) },
            App.Kalemler("kiralama", kid).Select(s => (s.Tam("cikan_adet"), s.Tam("donen_adet"), s.Tam("eksik_adet"))));
        // Every loss found here is recorded at the depot return.
        Assert.All(App.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = kid }), h => Assert.Equal("depo_donus", h.Metin("tespit_yeri")));
    }

    [Fact]
    public void HizliTeklifGeriAlinanMusteriyiTutmazYuklenenHizmetlerKalir()
    {
        var t = HizliTeklifSayfasi.YeniTaslak();
        t.YeniMusteri = "Test " + Guid.NewGuid();
        // A draft with only a new customer name is refused. `MusteriId` staying 0 shows the draft
        // is not left holding the customer created during the failed save.
        Assert.Throws<Hata>(() => HizliTeklifSayfasi.Kaydet(App, t));
        Assert.Equal(0, t.MusteriId);
        t.MekanId = App.Listele("mekan").First().Id;
        // A product with setup minutes above zero, so refreshing the services adds a setup row.
        t.Satirlar.Add(new HizliTeklifSayfasi.Satir { UrunId = App.Db.DegerTam("SELECT id FROM urun WHERE kurulum_dk > 0 ORDER BY id LIMIT 1"), Adet = 10 });
        HizliTeklifSayfasi.HizmetleriYenile(App, t);
        var id = HizliTeklifSayfasi.Kaydet(App, t);
        // The successful save creates the customer under the typed name.
        Assert.Equal(t.YeniMusteri, App.Bul("musteri", App.Bul("teklif", id)!.Tam("musteri_id"))?.Metin("unvan"));
        // The saved quote opened again keeps its transport and setup rows when the services are refreshed.
        typeof(HizliTeklifSayfasi).GetMethod("TeklifYukle", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, [App, id]);
        HizliTeklifSayfasi.HizmetleriYenile(App, HizliTeklifSayfasi.Durum);
        // The non-product rows must be exactly transport then setup, each once, so the refresh
        // does not add duplicates.
        Assert.Equal(new[] { "nakliye", "hizmet_kurulum" }, HizliTeklifSayfasi.Durum.Satirlar.Where(s => s.Tur != "urun").Select(s => s.Tur));
    }
}
