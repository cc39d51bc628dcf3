/*
 * Seeds an application instance with a full set of sample records: company settings, users, staff,
 * vehicles, products with their serial and container units, set packages, customers, venues,
 * rentals at every stage, quotes and maintenance jobs. Yukle is the only public entry point and
 * runs the steps in a fixed order, because later steps look up ids that earlier steps stored in a
 * shared Baglam context. Every date is built relative to Saat.Bugun. Writes that must carry a past
 * or future time run inside Zaman, which holds a Saat.Sabitle scope at that moment.
 */
using System.Globalization;
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// RaldaRix — örnek veri (Ege Organizasyon Ekipmanları, İzmir-Bornova).
/// Bu sınıf bilerek şaşırtıcı veriler içerir:
/// teslim alınmamış, kapatılmamış, hasarlı, tahsil edilmemiş ve
/// eksik dönen kayıtlar burada üretilir.
/// </summary>
public static class EdDemo
{
    /// <summary>
    /// Invariant culture for every date format and number-to-text conversion here, so the output
    /// does not depend on the machine's regional settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Per-run lookup state handed to every seeding step. Each step adds the ids it creates, so
    /// later steps refer to them by code, key or position instead of querying the database.
    /// </summary>
    sealed class Baglam
    {
        /// <summary>
        /// Product ids keyed by product code, such as CDR-1030. Urunler fills it, and Birimler,
        /// Setler, the line helpers and Bakimlar read it. Ordinal comparison makes every lookup an
        /// exact, case-sensitive match.
        /// </summary>
        public Dictionary<string, long> Urun { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Set package ids keyed by the short keys M10, SHN64, SES200 and ISIK that Setler assigns,
        /// not by the stored SET- codes.
        /// </summary>
        public Dictionary<string, long> Set { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Customer ids in the order of the Musteriler table. Plans and quotes address customers by
        /// index, so reordering or inserting rows there changes which customer every later scenario
        /// uses.
        /// </summary>
        public List<long> Musteri { get; } = [];
        /// <summary>
        /// Venue ids in Mekanlar row order, addressed by index in the same way as customers.
        /// </summary>
        public List<long> Mekan { get; } = [];
        /// <summary>
        /// Staff ids keyed by the short key in the first column of the Personel table; Olustur,
        /// Teklif, Gorevler and Bakimlar look staff up by these keys.
        /// </summary>
        public Dictionary<string, long> Personel { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Vehicle ids in Araclar row order; Gorevler receives an index into this list.
        /// </summary>
        public List<long> Arac { get; } = [];
        /// <summary>
        /// Application instance through which every helper writes. Because it is required, a
        /// context cannot be built without it.
        /// </summary>
        public required Uygulama App { get; init; }
        /// <summary>
        /// Next waybill sequence number. Cikis reads and increments it only when it completes a
        /// shipment, so numbering starts at 1200 and shipments left open use no number.
        /// </summary>
        public int Irsaliye { get; set; } = 1200;
    }

    /// <summary>
    /// Runs a single-column query and converts each value with Cevir.Metin, copying the results
    /// into a new list. Cikis and Donus take their barcode lists from it before scanning starts.
    /// </summary>
    static List<string> KolonMetin(Uygulama app, string sql, params object[] p) =>
        [.. app.Db.Kolon(sql, p).Select(Cevir.Metin)];

    /// <summary>
    /// Builds a timestamp gun days from Saat.Bugun's date and saat hours after midnight. Fractional
    /// hours give minutes, so 6.5 is 06:30 and 23.98 is 23:58:48; a negative gun reaches into the
    /// past.
    /// </summary>
    static DateTime G(int gun, double saat = 0) =>
        Saat.Bugun.Date.AddDays(gun).AddHours(saat);

    /// <summary>
    /// Formats a timestamp as yyyy-MM-dd HH:mm:ss. Callers that need only the date take the first
    /// ten characters of this string.
    /// </summary>
    static string TS(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    /// <summary>
    /// Date-only text for a day offset from today at midnight, built through G; used for expiry and
    /// schedule fields.
    /// </summary>
    static string T(int gun) => G(gun).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Runs an action while the Saat.Sabitle scope for t is held. The using declaration disposes
    /// that scope when the action returns or throws, so the pinned time does not carry over into
    /// the next step.
    /// </summary>
    static void Zaman(DateTime t, Action a)
    {
        using var _ = Saat.Sabitle(t);
        a();
    }

    /// <summary>
    /// Same as the action overload, but returns the delegate's result, which lets callers keep ids
    /// created at a pinned time.
    /// </summary>
    static T Zaman<T>(DateTime t, Func<T> a)
    {
        using var _ = Saat.Sabitle(t);
        return a();
    }

    /// <summary>
    /// The call order matters. Users exist before staff link to them, and products exist before
    /// their units and sets. Customers, venues and staff exist before rentals and quotes index into
    /// them. Maintenance runs last, so its unit queries see the unit states the rental steps left
    /// behind.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // One context for the whole run; every step below shares its lookup tables.
        var c = new Baglam { App = app };
        Ayarlar(app);
        Kullanicilar(c);
        Personel(c);
        Araclar(c);
        // Birimler and Setler need the product ids saved here, and Birimler also reads each
        // product's purchase cost and shelf back.
        Urunler(c);
        Birimler(c);
        Setler(c);
        Musteriler(c);
        Mekanlar(c);
        // Kiralamalar runs before Teklifler. Both use the same customer, venue, staff and set
        // entries, and Teklifler adds more rentals of its own.
        Kiralamalar(c);
        Teklifler(c);
        Bakimlar(c);
        Ed.OpsiyonlariDusur(app);
        // Sets the e-waybill status to approved for completed outgoing shipments whose actual time
        // is before G(-10), which is midnight ten days ago. Among the pinned exit times below,
        // those at days -41, -26 and -14 are earlier than this cutoff; the exits at day -7 and
        // later are not.
        app.Db.Sorgu(
            "UPDATE `sevk` SET `e_irsaliye_durumu` = 'onaylandi' WHERE `tur` = 'depo_cikis' " +
            "AND `durum` = 'tamamlandi' AND `gercek_tarih_saat` < ?", TS(G(-10)));
        // Runs after every record and status change above is in place.
        app.BildirimleriAl();
    }

    static void Ayarlar(Uygulama app)
    {
        // Stores the company profile as a single key-value map of fields.
        app.FirmaKaydet(new Dictionary<string, object?>
        {
            ["firma_adi"] = "Ege Organizasyon Ekipmanları",
            ["firma_adres"] = "Kazımdirik Mah. 372. Sok. No: 18 Bornova / İzmir",
            ["firma_telefon"] = "0232 343 18 27",
            ["firma_eposta"] = "info@ornekfirma.example",
            ["firma_vergi_dairesi"] = "Bornova",
            ["firma_vergi_no"] = "3250417863"
        });
        // Writes the sektor_e_irsaliye_kullanici setting as true before any shipment is created.
        app.AyarYaz("sektor_e_irsaliye_kullanici", true);
    }

    // ---------------------------------------------------------------- Kullanıcılar
    static void Kullanicilar(Baglam c)
    {
        // Creates five accounts with the roles satis, operasyon, depo, saha_ekip and muhasebe.
        // Personel later finds some of them by kullanici_adi through KullaniciId.
        Uygulama a = c.App;
        a.KullaniciOlustur("Selin Aksoy", "satis@demo.local", "Demo1234", "satis", "05324118820");
        a.KullaniciOlustur("Burak Tunç", "operasyon@demo.local", "Demo1234", "operasyon", "05335201147");
        a.KullaniciOlustur("Hakan Er", "depo@demo.local", "Demo1234", "depo", "05427783015");
        a.KullaniciOlustur("Mert Kaya", "saha@demo.local", "Demo1234", "saha_ekip", "05304456121");
        a.KullaniciOlustur("Gül Demir", "muhasebe@demo.local", "Demo1234", "muhasebe", "05469932210");
    }

    /// <summary>
    /// Returns the id of the user whose kullanici_adi equals ad, using a parameterised query.
    /// Personel calls it only for rows that name a user.
    /// </summary>
    static long KullaniciId(Uygulama app, string ad) =>
        app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `kullanici_adi` = ?", ad);

    // ---------------------------------------------------------------- Personel
    static void Personel(Baglam c)
    {
        // Each tuple holds key, name, duty, employment type, daily wage, linked user, licence
        // classes, work-safety training offset in days and SRC certificate offset in days. An isg
        // or src of 0 means no date, and a negative isg gives a date already past.
        Uygulama a = c.App;
        (string anahtar, string ad, string gorev, string calisma, decimal ucret, string kullanici, string ehliyet, int isg, int src)[] liste =
        [
            ("mert", "Mert Kaya", "ekip_lideri", "kadrolu", 1450, "saha", "B,C", 210, 0),
            ("emre", "Emre Yıldız", "ekip_lideri", "kadrolu", 1450, null!, "B,C", 160, 0),
            ("okan", "Okan Şahin", "sofor", "kadrolu", 1300, null!, "B,C,CE", 300, 20),
            ("serkan", "Serkan Polat", "sofor", "sezonluk", 1250, null!, "B,C", 140, 240),
            ("caner", "Caner Aydın", "kurulum_elemani", "gunluk_yevmiyeli", 1100, null!, "B", 90, 0),
            ("yusuf", "Yusuf Çelik", "kurulum_elemani", "sezonluk", 1150, null!, "B", 120, 0),
            ("baris", "Barış Koç", "kurulum_elemani", "gunluk_yevmiyeli", 1100, null!, "", -5, 0),
            ("deniz", "Deniz Arslan", "ses_teknisyeni", "kadrolu", 1600, null!, "B", 260, 0),
            ("tolga", "Tolga Kurt", "isik_teknisyeni", "kadrolu", 1600, null!, "B", 25, 0),
            ("hakan", "Hakan Er", "depo", "kadrolu", 1300, "depo", "B,forklift", 180, 0),
            ("selin", "Selin Aksoy", "satis", "kadrolu", 1500, "satis", "B", 0, 0),
            ("burak", "Burak Tunç", "ofis", "kadrolu", 1500, "operasyon", "B", 0, 0)
        ];
        // The key of each row becomes its Baglam.Personel entry, so keys must be unique; a
        // repeated key would overwrite the earlier id through the indexer.
        foreach (var (anahtar, ad, gorev, calisma, ucret, kullanici, ehliyet, isg, src) in liste)
        {
            // Overtime is the daily wage over nine hours times 1.5, passed to Ed.Yuvarla with 2;
            // for a wage of 1450 that is 241.666…. An empty licence string stores no class and no
            // expiry. The isg condition reduces to isg != 0: zero gives null for every duty, and
            // any other value gives T(isg), so -5 stores a date five days ago. Height-work dates
            // are isg + 60 days, for example 25 gives 85. Height-work and health-report dates are
            // set only for the four field duties.
            c.Personel[anahtar] = a.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = ad,
                ["gorev"] = gorev,
                ["calisma_tipi"] = calisma,
                ["tckn"] = Demo.Tckn(),
                ["telefon"] = Demo.Telefon(),
                ["iban"] = Demo.Iban(),
                ["gunluk_ucret"] = ucret,
                // günlük ücretin 9 saate bölünmüş halinin 1,5 katı
                ["saatlik_fazla_mesai"] = Ed.Yuvarla(ucret / 9m * 1.5m, 2),
                ["kullanici_id"] = kullanici is null ? null : KullaniciId(a, kullanici),
                ["ehliyet_sinifi"] = ehliyet.Length == 0 ? null : ehliyet,
                ["ehliyet_bitis"] = ehliyet.Length == 0 ? null : T(400 + (int)Demo.Sayi(0, 900)),
                ["src_bitis"] = src == 0 ? null : T(src),
                ["isg_egitim_bitis"] = gorev is "ekip_lideri" or "kurulum_elemani" or "ses_teknisyeni" or "isik_teknisyeni" || isg != 0
                    ? isg == 0 ? null : T(isg) : null,
                ["yuksekte_calisma_bitis"] = gorev is "ekip_lideri" or "kurulum_elemani" or "ses_teknisyeni" or "isik_teknisyeni"
                    ? T(isg + 60) : null,
                ["saglik_raporu_bitis"] = gorev is "ekip_lideri" or "kurulum_elemani" or "ses_teknisyeni" or "isik_teknisyeni"
                    ? T(200 + (int)Demo.Sayi(0, 300)) : null,
                ["aktif"] = 1
            }, null, null, KaydetSecenek.SessizSecenek);
        }
    }

    // ---------------------------------------------------------------- Araçlar
    static void Araclar(Baglam c)
    {
        // Each tuple holds model, type, payload kg, volume m³, body size, odometer km, cost per
        // km, inspection expiry offset in days and service interval in km.
        Uygulama a = c.App;
        (string marka, string tip, decimal kg, decimal m3, string kasa, long km, decimal maliyet, int muayene, long perKm)[] liste =
        [
            ("Ford Cargo 1846", "kamyon", 7500, 38, "7,2 × 2,45 × 2,4 m", 186400, 9.5m, 140, 20000),
            ("Isuzu NPR 10", "kamyonet", 3500, 18, "5,0 × 2,1 × 2,1 m", 92150, 6.8m, 12, 15000),
            ("Ford Transit 350L", "panelvan", 1200, 11, "4,2 × 1,8 × 1,9 m", 64820, 4.2m, 300, 15000),
            ("Mercedes Atego vinçli", "vincli_kamyon", 5000, 22, "6,2 m kasa + 8 t·m vinç", 143300, 11, 210, 20000)
        ];
        // Row order fixes the index that Gorevler uses: 0 is the kamyon, 1 the kamyonet, 2 the
        // panelvan and 3 the vincli_kamyon.
        foreach (var (marka, tip, kg, m3, kasa, km, maliyet, muayene, perKm) in liste)
        {
            // Insurance dates follow the inspection offset, traffic insurance at +45 days and
            // comprehensive cover at +60, so an offset of 12 gives 12, 57 and 72 days ahead. Only
            // kamyon and vincli_kamyon get an authorisation expiry, and only vincli_kamyon gets a
            // periodic check at day 26. The last service km is the odometer minus Demo.Sayi(2000,
            // 14500).
            c.Arac.Add(a.Kaydet("arac", new Kayit
            {
                ["plaka"] = Demo.Plaka("35"),
                ["marka_model"] = marka,
                ["tip"] = tip,
                ["kapasite_kg"] = kg,
                ["kapasite_m3"] = m3,
                ["kasa_olcusu"] = kasa,
                ["km"] = km,
                ["km_maliyeti"] = maliyet,
                ["muayene_bitis"] = T(muayene),
                ["trafik_sigortasi_bitis"] = T(muayene + 45),
                ["kasko_bitis"] = T(muayene + 60),
                ["yetki_belgesi_bitis"] = tip is "kamyon" or "vincli_kamyon" ? T(500) : null,
                ["periyodik_kontrol_bitis"] = tip == "vincli_kamyon" ? T(26) : null,
                ["bakim_periyot_km"] = perKm,
                ["son_bakim_km"] = km - Demo.Sayi(2000, 14500),
                ["aktif"] = 1
            }, null, null, KaydetSecenek.SessizSecenek));
        }
    }

    // ---------------------------------------------------------------- Ürünler
    static void Urunler(Baglam c)
    {
        // Each tuple holds code, name, category, tracking type, unit, stock, stack size, daily,
        // agency and minimum prices, replacement and purchase cost, preparation and cleaning days,
        // weight, volume, setup and teardown minutes, need role, per-person need, shelf,
        // certificate type and certificate expiry offset. Serial-tracked rows carry stock 0; their
        // units are created in Birimler.
        Uygulama a = c.App;
        (string kod, string ad, string kategori, string takip, string birim, long stok, long istif,
         decimal fiyat, decimal ajans, decimal min, decimal yenileme, decimal maliyet,
         long hazirlik, long temizlik, decimal kg, decimal hacim, long kurulum, long sokum,
         string rol, decimal kisi, string raf, string sertifika, int sertifikaBitis)[] liste =
        [
            // ÇADIR
            ("CDR-1030", "10×30 m yapı çadırı", "cadir", "adetli", "takim", 2, 0, 18000, 15000, 18000, 420000, 360000, 1, 2, 2400, 14, 960, 600, "cadir", 300, "D-01", "alev_yurutmezlik", 45),
            ("CDR-1020", "10×20 m yapı çadırı", "cadir", "adetli", "takim", 2, 0, 13000, 11000, 13000, 300000, 260000, 1, 2, 1700, 10, 720, 480, "cadir", 200, "D-02", "alev_yurutmezlik", 210),
            ("CDR-0505", "5×5 m pagoda çadır", "cadir", "adetli", "adet", 8, 0, 2400, 2000, 2400, 48000, 42000, 0, 1, 180, 1.2m, 90, 60, "cadir", 25, "D-03", "alev_yurutmezlik", 210),
            // MASA
            ("MSA-Y180", "Yuvarlak masa Ø180 (10 kişilik)", "masa", "adetli", "adet", 60, 10, 140, 115, 0, 3200, 2600, 0, 0, 22, 0.25m, 4, 3, "yuvarlak_masa", 10, "A-01", "yok", 0),
            ("MSA-D180", "Dikdörtgen masa 180×80", "masa", "adetli", "adet", 40, 10, 110, 90, 0, 2400, 1900, 0, 0, 18, 0.2m, 3, 2, "dikdortgen_masa", 8, "A-02", "yok", 0),
            ("MSA-KOK", "Kokteyl masası (bistro)", "masa", "adetli", "adet", 30, 10, 120, 100, 0, 2100, 1700, 0, 1, 9, 0.12m, 3, 2, "yok", 0, "A-03", "yok", 0),
            // SANDALYE
            ("SND-TIF", "Tiffany sandalye (beyaz)", "sandalye", "adetli", "adet", 420, 40, 38, 30, 0, 1250, 950, 0, 1, 4.5m, 0.06m, 1, 1, "sandalye", 0, "B-01", "yok", 0),
            ("SND-NAP", "Napolyon sandalye (şeffaf)", "sandalye", "adetli", "adet", 200, 40, 45, 36, 0, 1450, 1100, 0, 1, 4, 0.06m, 1, 1, "yok", 0, "B-02", "yok", 0),
            ("SND-KON", "Konferans sandalyesi", "sandalye", "adetli", "adet", 300, 50, 25, 20, 0, 900, 700, 0, 0, 5, 0.07m, 1, 1, "yok", 0, "B-03", "yok", 0),
            // ORTÜ / TEKSTİL
            ("ORT-SAT", "Saten masa örtüsü Ø320", "ortu_tekstil", "adetli", "adet", 80, 25, 60, 48, 0, 650, 420, 0, 2, 0.8m, 0.01m, 1, 1, "ortu", 0, "C-01", "yok", 0),
            ("KLF-LYC", "Likra sandalye kılıfı (kuşaklı)", "ortu_tekstil", "adetli", "adet", 450, 50, 18, 14, 0, 120, 85, 0, 2, 0.2m, 0.003m, 1, 1, "kilif", 0, "C-02", "yok", 0),
            // SAHNE / PODYUM
            ("SHN-12", "1×2 m sahne platformu (60 cm)", "sahne_podyum", "adetli", "adet", 30, 0, 260, 210, 0, 7800, 6200, 0, 0, 38, 0.3m, 12, 8, "sahne", 2, "E-01", "yok", 0),
            ("DNS-PST", "Dans pisti modülü 1×1 (parlak beyaz)", "zemin_kaplama", "adetli", "adet", 60, 0, 85, 70, 0, 2200, 1700, 0, 1, 12, 0.06m, 4, 3, "dans_pisti", 1, "E-02", "yok", 0),
            // TRUSS
            ("TRS-3M", "Kare truss 3 m (290 mm)", "truss_rigging", "adetli", "adet", 40, 0, 190, 150, 0, 9500, 7800, 0, 0, 16, 0.26m, 10, 8, "yok", 0, "E-03", "yuk_testi", 120),
            ("TRS-MTR", "Zincirli truss motoru 500 kg", "truss_rigging", "seri_no", "adet", 0, 0, 900, 750, 0, 68000, 56000, 1, 0, 32, 0.08m, 20, 15, "yok", 0, "E-04", "yuk_testi", 80),
            // SES
            ("SES-LA", "Line array hoparlör (aktif)", "ses", "seri_no", "adet", 0, 0, 1400, 1150, 0, 95000, 82000, 1, 0, 34, 0.18m, 15, 10, "yok", 0, "F-01", "yok", 0),
            ("SES-MXR", "Dijital mikser 32 kanal", "ses", "seri_no", "adet", 0, 0, 2200, 1800, 2200, 160000, 140000, 1, 0, 18, 0.12m, 30, 15, "yok", 0, "F-02", "yok", 0),
            ("SES-MIC", "Kablosuz el mikrofonu", "ses", "seri_no", "adet", 0, 0, 350, 280, 0, 22000, 18000, 0, 0, 1, 0.005m, 2, 2, "yok", 0, "F-03", "yok", 0),
            // IŞIK
            ("ISK-PAR", "LED par 18×10 W RGBW", "isik", "adetli", "adet", 48, 12, 120, 95, 0, 6400, 5200, 0, 0, 3.5m, 0.02m, 5, 4, "yok", 0, "G-01", "yok", 0),
            ("ISK-MH", "Moving head spot 350 W", "isik", "seri_no", "adet", 0, 0, 900, 720, 0, 72000, 61000, 1, 0, 22, 0.1m, 10, 8, "yok", 0, "G-02", "yok", 0),
            // GÖRÜNTÜ
            ("LED-P39", "P3.9 LED ekran paneli 50×50 cm", "goruntu_led_projeksiyon", "adetli", "adet", 48, 8, 300, 240, 0, 18000, 15000, 1, 0, 8, 0.04m, 6, 4, "yok", 0, "H-01", "ce_uygunluk", 400),
            ("PRJ-10K", "Projeksiyon 10.000 lümen", "goruntu_led_projeksiyon", "seri_no", "adet", 0, 0, 2800, 2300, 2800, 210000, 180000, 1, 0, 24, 0.1m, 20, 10, "yok", 0, "H-02", "yok", 0),
            // JENERATÖR
            ("JEN-100", "100 kVA jeneratör (kabinli)", "jenerator_enerji", "seri_no", "adet", 0, 0, 5200, 4400, 5200, 780000, 650000, 1, 1, 1850, 6, 60, 45, "yok", 0, "J-01", "elektrik_guvenlik", 150),
            ("JEN-30", "30 kVA sessiz jeneratör", "jenerator_enerji", "seri_no", "adet", 0, 0, 2400, 2000, 2400, 320000, 270000, 1, 1, 780, 2.6m, 30, 20, "yok", 0, "J-02", "elektrik_guvenlik", 150),
            ("KBL-32A", "Güç kablosu 32 A 25 m", "kablo_dagitim", "adetli", "adet", 40, 10, 70, 55, 0, 3200, 2600, 0, 0, 9, 0.02m, 2, 2, "yok", 0, "J-03", "yok", 0),
            // ISITMA
            ("ISI-MNT", "Mantar ısıtıcı (doğalgazlı)", "isitma_sogutma", "adetli", "adet", 20, 0, 260, 210, 0, 6500, 5200, 0, 1, 19, 0.3m, 5, 5, "yok", 0, "K-01", "yok", 0),
            // DEKOR
            ("DKR-ARK", "Çiçekli giriş takı (ark)", "dekor_cicek", "adetli", "adet", 4, 0, 1800, 1500, 1800, 26000, 21000, 1, 1, 45, 1.5m, 60, 30, "yok", 0, "L-01", "yok", 0),
            // LOUNGE
            ("LNG-KLT", "Lounge koltuk takımı (3+1+1)", "mobilya_lounge", "adetli", "takim", 12, 0, 850, 700, 0, 32000, 26000, 0, 1, 85, 1.8m, 10, 8, "yok", 0, "L-02", "yok", 0),
            // SERVİS
            ("SRV-BNM", "Benmari (çift gözlü)", "servis_mutfak", "adetli", "adet", 20, 0, 180, 150, 0, 5200, 4200, 0, 1, 12, 0.12m, 5, 5, "yok", 0, "M-01", "yok", 0)
        ];
        // Codes must be unique, because each becomes the Baglam.Urun key that every later step
        // uses.
        foreach (var (kod, ad, kategori, takip, birim, stok, istif, fiyat, ajans, min, yenileme, maliyet,
                      hazirlik, temizlik, kg, hacim, kurulum, sokum, rol, kisi, raf, sertifika, sertifikaBitis) in liste)
        {
            // A zero in istif, kisi or sertifikaBitis stores null rather than zero. The service
            // interval in days is 90 for JEN codes, 180 for other seri_no products and null for
            // counted ones. The usage interval is 12 for JEN codes, 40 for other seri_no products
            // and null otherwise. VAT is fixed at 20 for every product.
            c.Urun[kod] = a.Kaydet("urun", new Kayit
            {
                ["kod"] = kod,
                ["ad"] = ad,
                ["kategori"] = kategori,
                ["takip_tipi"] = takip,
                ["birim"] = birim,
                ["stok_adet"] = stok,
                ["istif_adet"] = istif == 0 ? null : istif,
                ["gunluk_fiyat"] = fiyat,
                ["ajans_fiyati"] = ajans,
                ["min_kira_bedeli"] = min,
                ["yenileme_bedeli"] = yenileme,
                ["alis_maliyeti"] = maliyet,
                ["kdv_orani"] = 20,
                ["hazirlik_gun"] = hazirlik,
                ["temizlik_gun"] = temizlik,
                ["agirlik_kg"] = kg,
                ["hacim_m3"] = hacim,
                ["kurulum_dk"] = kurulum,
                ["sokum_dk"] = sokum,
                ["ihtiyac_rolu"] = rol,
                ["kisi_basi_ihtiyac"] = kisi == 0 ? null : kisi,
                ["raf_yeri"] = raf,
                ["sertifika_turu"] = sertifika,
                ["sertifika_bitis"] = sertifikaBitis == 0 ? null : T(sertifikaBitis),
                ["bakim_periyot_gun"] = takip == "seri_no" ? (kod.StartsWith("JEN", StringComparison.Ordinal) ? 90 : 180) : null,
                ["bakim_periyot_kullanim"] = kod.StartsWith("JEN", StringComparison.Ordinal) ? 12 : takip == "seri_no" ? 40 : null,
                ["teklifte_goster"] = 1,
                ["aktif"] = 1
            }, null, null, KaydetSecenek.SessizSecenek);
        }
    }

    // ---------------------------------------------------------------- Seri no'lu birimler
    static void Birimler(Baglam c)
    {
        // Each tuple holds product code, unit count and serial prefix. Every code must already be
        // in Baglam.Urun, or the dictionary lookup throws.
        Uygulama a = c.App;
        (string kod, int adet, string seri)[] liste =
        [
            ("TRS-MTR", 4, "LM5-"), ("SES-LA", 8, "LA12-"), ("SES-MXR", 2, "DM32-"),
            ("SES-MIC", 6, "WM-"), ("ISK-MH", 8, "MH35-"), ("PRJ-10K", 2, "PJ10-"),
            ("JEN-100", 2, "GN100-"), ("JEN-30", 2, "GN30-")
        ];
        foreach (var (kod, adet, seri) in liste)
        {
            // Units are numbered 1..adet so that i == 2 picks the second 30 kVA generator for the
            // fixed -100 day service date. Against the 90-day interval that Urunler gives JEN
            // codes, that unit is past its interval. The others get minus Demo.Sayi(10, 80) days.
            for (var i = 1; i <= adet; i++)
            {
                // ikinci 30 kVA jeneratörün son bakımı 100 gün önce: bakım periyodu aşılmış
                var sonBakimGun = kod == "JEN-30" && i == 2 ? -100 : -(int)Demo.Sayi(10, 80);
                // Purchase price and shelf are read back from the saved product row through
                // app.Bul, so each unit matches its product. The serial number is the prefix
                // followed by Demo.Sayi(10000, 99999) written in invariant text.
                a.Kaydet("ekipman_birim", new Kayit
                {
                    ["urun_id"] = c.Urun[kod],
                    ["birim_tipi"] = "tekil",
                    ["seri_no"] = seri + Demo.Sayi(10000, 99999).ToString(Inv),
                    ["durum"] = "depoda",
                    ["sahip"] = "kendi",
                    ["alis_tarihi"] = T(-(int)Demo.Sayi(200, 1400)),
                    ["alis_bedeli"] = a.Bul("urun", c.Urun[kod])!.Ondalik("alis_maliyeti"),
                    ["tedarikci"] = Demo.Sec("Sesmar Ses Işık", "Ege Teknik Ekipman", "Anadolu Jeneratör"),
                    ["garanti_bitis"] = T((int)Demo.Sayi(-200, 500)),
                    ["son_bakim"] = T(sonBakimGun),
                    ["kullanim_sayisi"] = Demo.Sayi(5, 30),
                    ["son_bakim_kullanim"] = 4,
                    ["calisma_saati"] = kod.StartsWith("JEN", StringComparison.Ordinal)
                        ? Demo.Ondalik(120, 900, 1) : null,
                    ["raf_yeri"] = a.Bul("urun", c.Urun[kod])!.Metin("raf_yeri")
                }, null, null, KaydetSecenek.SessizSecenek);
            }
            // Called once per serial product, after all of its units are saved.
            Ed.SeriStokYenile(a, c.Urun[kod]);
        }
        // konteyner birimler (istif halinde saklanan ürünler)
        (string kod, int adet, long ic)[] konteyner =
        [
            ("SND-TIF", 6, 40), ("ISK-PAR", 4, 12), ("ORT-SAT", 2, 25)
        ];
        // Container sizes match each product's istif_adet: 6 containers of 40 for SND-TIF (240
        // pieces), 4 of 12 for ISK-PAR and 2 of 25 for ORT-SAT. Cikis subtracts istif_adet for
        // each container it scans, so the two numbers must agree.
        foreach (var (kod, adet, ic) in konteyner)
        {
            for (var i = 0; i < adet; i++)
            {
                a.Kaydet("ekipman_birim", new Kayit
                {
                    ["urun_id"] = c.Urun[kod],
                    ["birim_tipi"] = "konteyner",
                    ["icerik_adet"] = ic,
                    ["durum"] = "depoda",
                    ["sahip"] = "kendi",
                    ["raf_yeri"] = a.Bul("urun", c.Urun[kod])!.Metin("raf_yeri")
                }, null, null, KaydetSecenek.SessizSecenek);
            }
        }
    }

    // ---------------------------------------------------------------- Set paketleri
    static Kayit B(Baglam c, string kod, long adet) => new()
    {
        ["urun_id"] = c.Urun[kod],
        ["adet"] = adet,
        ["zorunlu"] = 1
    };

    /// <summary>
    /// Builds four packages. Two are priced as the sum of their lines less a set discount of 10 %
    /// and 15 %, and two at a fixed daily price of 4500 and 6500. The components come from B, which
    /// marks every line mandatory, and the short keys stored in Baglam.Set are what S looks up
    /// later.
    /// </summary>
    static void Setler(Baglam c)
    {
        Uygulama a = c.App;
        // SET-M10: 10 kişilik yuvarlak masa seti
        c.Set["M10"] = a.Kaydet("set_paket", new Kayit
        {
            ["kod"] = "SET-M10",
            ["ad"] = "10 kişilik yuvarlak masa seti",
            ["kategori"] = "masa_seti",
            ["fiyat_modu"] = "kalem_toplami_iskontolu",
            ["set_iskonto_orani"] = 10,
            ["kisi_kapasitesi"] = 10,
            ["aktif"] = 1
        }, kalemler: [B(c, "MSA-Y180", 1), B(c, "SND-TIF", 10), B(c, "ORT-SAT", 1), B(c, "KLF-LYC", 10)]);
        // SET-SHN64: 6×4 m düğün sahnesi paketi
        c.Set["SHN64"] = a.Kaydet("set_paket", new Kayit
        {
            ["kod"] = "SET-SHN64",
            ["ad"] = "6×4 m düğün sahnesi",
            ["kategori"] = "sahne_paketi",
            ["fiyat_modu"] = "sabit",
            ["set_gunluk_fiyat"] = 4500,
            ["aktif"] = 1
        }, kalemler: [B(c, "SHN-12", 12), B(c, "TRS-3M", 6), B(c, "ISK-PAR", 8)]);
        // SET-SES200: 200 kişilik konferans ses paketi
        c.Set["SES200"] = a.Kaydet("set_paket", new Kayit
        {
            ["kod"] = "SET-SES200",
            ["ad"] = "200 kişilik konferans ses paketi",
            ["kategori"] = "ses_paketi",
            ["fiyat_modu"] = "sabit",
            ["set_gunluk_fiyat"] = 6500,
            ["kisi_kapasitesi"] = 200,
            ["aktif"] = 1
        }, kalemler: [B(c, "SES-LA", 4), B(c, "SES-MXR", 1), B(c, "SES-MIC", 2), B(c, "KBL-32A", 4)]);
        // SET-ISIK: düğün ışık paketi
        c.Set["ISIK"] = a.Kaydet("set_paket", new Kayit
        {
            ["kod"] = "SET-ISIK",
            ["ad"] = "Düğün ışık paketi",
            ["kategori"] = "isik_paketi",
            ["fiyat_modu"] = "kalem_toplami_iskontolu",
            ["set_iskonto_orani"] = 15,
            ["aktif"] = 1
        }, kalemler: [B(c, "ISK-PAR", 16), B(c, "ISK-MH", 4), B(c, "TRS-3M", 6)]);
    }

    // ---------------------------------------------------------------- Müşteriler
    static void Musteriler(Baglam c)
    {
        // Each tuple holds title, customer type, price group, discount rate, payment term days,
        // risk limit, corporate flag and lead source. Row position is the index used by plans and
        // quotes. Indexes 8 and 9 are the two meslektas rows used for subrentals, and 13, the last
        // row, is the blacklisted one.
        Uygulama a = c.App;
        (string unvan, string tip, string grup, decimal iskonto, long vade, decimal limit, bool kurumsal, string kaynak)[] liste =
        [
            ("Ayşe Demir & Kerem Yalçın", "bireysel", "perakende", 0, 0, 0, false, "instagram"),
            ("Ege Davet Organizasyon Ltd. Şti.", "organizasyon_firmasi", "ajans_meslektas", 5, 15, 150000, true, "tekrar_musteri"),
            ("Mavi Ajans Etkinlik Yönetimi A.Ş.", "ajans", "ajans_meslektas", 0, 30, 250000, true, "tavsiye"),
            ("Kordon Otel İzmir", "otel_dugun_salonu", "perakende", 8, 30, 120000, true, "google"),
            ("Gediz Enerji Dağıtım A.Ş.", "kurum_sirket", "perakende", 10, 45, 300000, true, "tekrar_musteri"),
            ("Bornova Belediyesi Kültür ve Sosyal İşler Müdürlüğü", "kamu_belediye", "perakende", 0, 30, 0, true, "kamu_ihale"),
            ("Zeynep Arıkan", "bireysel", "perakende", 0, 0, 0, false, "tavsiye"),
            ("Elif & Can Özdemir", "bireysel", "perakende", 0, 0, 0, false, "instagram"),
            ("Kuzey Çadır Kiralama", "meslektas", "ajans_meslektas", 0, 30, 0, true, "meslektas"),
            ("Akdeniz Sahne Truss Ltd. Şti.", "meslektas", "ajans_meslektas", 0, 30, 0, true, "meslektas"),
            ("Ege Endüstriyel Yıkama", "tedarikci", "perakende", 0, 30, 0, true, "diger"),
            ("Sevgi Düğün Salonu", "otel_dugun_salonu", "perakende", 5, 15, 60000, true, "google"),
            ("Tuna Yapı Kooperatifi", "kurum_sirket", "perakende", 0, 0, 20000, true, "google"),
            ("Hasan Yurt", "bireysel", "perakende", 0, 0, 0, false, "diger")
        ];
        foreach (var (unvan, tip, grup, iskonto, vade, limit, kurumsal, kaynak) in liste)
        {
            // Corporate rows get a Demo contact name. Others take the first two space-separated
            // words of the title, so a title "A B & C D" gives "A B", and a non-corporate title
            // with a single word would make Split(' ')[1] throw.
            var yetkili = kurumsal ? Demo.AdSoyad() : unvan.Split(' ')[0] + " " + unvan.Split(' ')[1];
            var ilce = Demo.Sec("Bornova", "Karşıyaka", "Konak", "Buca", "Bayraklı", "Çiğli", "Urla");
            // Corporate rows also get a tax number, a tax office and e-invoice flag 1; individual
            // rows get an identity number and no tax office. Blacklisting is keyed on an exact
            // title match, so renaming that row drops both the flag and its reason.
            c.Musteri.Add(a.Kaydet("musteri", new Kayit
            {
                ["unvan"] = unvan,
                ["tip"] = tip,
                ["yetkili"] = yetkili,
                ["telefon"] = Demo.Telefon(),
                ["eposta"] = Demo.Eposta(yetkili),
                ["vkn_tckn"] = kurumsal ? Demo.Vkn() : Demo.Tckn(),
                ["vergi_dairesi"] = kurumsal ? Demo.Sec("Bornova", "Karşıyaka", "Kordon", "Konak", "Hasan Tahsin") : null,
                ["e_fatura_mukellefi"] = kurumsal ? 1 : 0,
                ["adres"] = Demo.Adres("İzmir"),
                ["il"] = "İzmir",
                ["ilce"] = ilce,
                ["fiyat_grubu"] = grup,
                ["iskonto_orani"] = iskonto,
                ["vade_gun"] = vade,
                ["risk_limiti"] = limit,
                // bir müşteri kara listede (tahsilat sorunu)
                ["kara_liste"] = unvan == "Hasan Yurt" ? 1 : 0,
                ["kara_liste_nedeni"] = unvan == "Hasan Yurt" ? "2025 sezonunda 18 sandalye ve 2 örtü bedeli ödenmedi" : null,
                ["kaynak"] = kaynak
            }, null, null, KaydetSecenek.SessizSecenek));
        }
    }

    // ---------------------------------------------------------------- Mekanlar
    static void Mekanlar(Baglam c)
    {
        // Each tuple holds name, venue type, district, distance from the depot in km, transport
        // zone, vehicle access, freight lift, floor, power availability, setup hour limits and
        // access note. Gorevler later reads the distance to compute trip odometer values.
        Uygulama a = c.App;
        (string ad, string tur, string ilce, decimal mesafe, string bolge, string arac, bool asansor,
         string zemin, string elektrik, string kisit, string not)[] liste =
        [
            ("Zeytinlik Kır Bahçesi", "kir_bahcesi", "Urla", 42, "bolge_3", "kamyon", false, "cim", "var_sinirli",
                "Kurulum 08:00–20:00; gece 24:00'ten sonra söküm yok",
                "Toprak yol son 300 m; yağmurda tır girmez. Elektrik panosu 63 A, ek jeneratör önerilir."),
            ("Kordon Otel Balo Salonu", "otel", "Konak", 9, "bolge_1", "kamyonet", true, "parke", "var_yeterli",
                "Yükleme kapısı 06:00–10:00 arası açık",
                "Yük asansörü 1.500 kg, kapı 2,1 m. Otel güvenliğine araç plakası bir gün önce bildirilir."),
            ("Bornova Açık Hava Meydanı", "acik_alan_meydan", "Bornova", 4, "bolge_1", "tir", false, "asfalt", "yok_jenerator_gerekli",
                "Belediye izni ile 07:00–23:00",
                "Meydan girişinde bariyer var; zabıta ile koordinasyon gerekli."),
            ("Ege Kongre ve Fuar Merkezi Hol B", "kongre_fuar_merkezi", "Gaziemir", 18, "bolge_2", "tir", true, "beton", "var_yeterli",
                "Fuar kurulum günleri 08:00–22:00",
                "Rampa B3 kullanılır; forklift fuar idaresinden kiralanır."),
            ("Gediz Enerji Genel Müdürlük", "sirket_ofisi", "Bayraklı", 7, "bolge_1", "kamyonet", true, "mermer", "var_yeterli",
                "Mesai dışı kurulum, 18:30 sonrası",
                "Mermer zemin; truss ayakları için halı altlık zorunlu."),
            ("Çeşme Villa Bahçesi", "ev_villa", "Çeşme", 85, "sehir_disi", "kamyon", false, "cim", "var_sinirli",
                "Komşu şikâyeti nedeniyle 23:00 sonrası ses yok",
                "Site girişinde araç kaydı; dar sokak, 10 m kamyon dönemez."),
            ("Sevgi Düğün Salonu", "dugun_salonu", "Buca", 11, "bolge_1", "kamyonet", false, "parke", "var_yeterli",
                "Salon günlük iki düğün; kurulum en geç 17:00",
                "Arka kapı yükleme; merdiven 6 basamak."),
            ("Karşıyaka Spor Salonu", "stadyum_spor", "Karşıyaka", 14, "bolge_2", "tir", false, "parke", "var_yeterli",
                "Antrenman sonrası 21:00'den itibaren",
                "Parke koruma branda zorunlu.")
        ];
        foreach (var (ad, tur, ilce, mesafe, bolge, arac, asansor, zemin, elektrik, kisit, not) in liste)
        {
            // The map query escapes name, district and city with Uri.EscapeDataString, so spaces
            // and Turkish letters are percent-encoded.
            c.Mekan.Add(a.Kaydet("mekan", new Kayit
            {
                ["ad"] = ad,
                ["tur"] = tur,
                ["adres"] = Demo.Adres("İzmir"),
                ["il"] = "İzmir",
                ["ilce"] = ilce,
                ["konum_url"] = "https://maps.google.com/?q=" + Uri.EscapeDataString(ad + " " + ilce + " İzmir"),
                ["yetkili"] = Demo.AdSoyad(),
                ["telefon"] = Demo.Telefon(),
                ["depodan_mesafe_km"] = mesafe,
                ["nakliye_bolgesi"] = bolge,
                ["arac_erisimi"] = arac,
                ["yuk_asansoru"] = asansor ? 1 : 0,
                ["zemin"] = zemin,
                ["elektrik"] = elektrik,
                ["kurulum_saat_kisiti"] = kisit,
                ["erisim_notu"] = not
            }, null, null, KaydetSecenek.SessizSecenek));
        }
    }

    // ---------------------------------------------------------------- Kiralamalar (etkinlikler)
    static Kayit U(Baglam c, string kod, long adet, decimal? iskonto = null) => new()
    {
        ["kalem_turu"] = "urun",
        ["urun_id"] = c.Urun[kod],
        ["adet"] = adet,
        ["iskonto_orani"] = iskonto
    };

    /// <summary>
    /// Builds a rental or quote line for a set package from its short set key; U does the same for
    /// products. The resulting lists go to Kaydet as kalemler.
    /// </summary>
    static Kayit S(Baglam c, string kod, long adet) => new()
    {
        ["kalem_turu"] = "set",
        ["set_paket_id"] = c.Set[kod],
        ["adet"] = adet
    };

    /// <summary>
    /// Service or freight line priced as one unit for one day at fiyat, with a description in place
    /// of a product reference.
    /// </summary>
    static Kayit H(string tur, string aciklama, decimal fiyat) => new()
    {
        ["kalem_turu"] = tur,
        ["aciklama"] = aciklama,
        ["adet"] = 1,
        ["gun"] = 1,
        ["birim_gunluk_fiyat"] = fiyat
    };

    /// <summary>Bir kiralamanın etkinlik planı.</summary>
    sealed record Plan(int Musteri, int Mekan, string Ad, string Tur, long Kisi,
        DateTime Kurulum, DateTime Bas, DateTime Bit, DateTime Sokum,
        List<Kayit> Kalemler, decimal Teminat = 0, decimal Iskonto = 0, string? Teslim = null);

    /// <summary>
    /// Wedding plan on day gun. Setup starts at 10:00, the event runs from 19:00 to 23:58:48, and
    /// teardown ends at 03:00 the next day. There is no general discount, and a Demo name becomes
    /// the receiving person. With gun = -40 the event is on the evening forty days ago and teardown
    /// ends early on day -39.
    /// </summary>
    static Plan Dugun(Baglam c, int musteri, int mekan, string ad, int gun, List<Kayit> kalemler,
        decimal teminat = 0, long kisi = 250) => new(musteri, mekan, ad, "dugun", kisi,
        G(gun, 10), G(gun, 19), G(gun, 23.98), G(gun + 1, 3), kalemler, teminat, 0, Demo.AdSoyad());

    /// <summary>
    /// Saves a rental with the plan's header and lines while the clock is pinned at ne, and returns
    /// the new id. The customer and venue indexes must be valid for the Baglam lists. Status
    /// defaults to opsiyon, and Teslim falls back to a Demo name when it is null.
    /// </summary>
    static long Olustur(Baglam c, Plan p, DateTime ne, string durum = "opsiyon") =>
        Zaman(ne, () => c.App.Kaydet("kiralama", new Kayit
        {
            ["musteri_id"] = c.Musteri[p.Musteri],
            ["mekan_id"] = c.Mekan[p.Mekan],
            ["etkinlik_adi"] = p.Ad,
            ["etkinlik_turu"] = p.Tur,
            ["kisi_sayisi"] = p.Kisi,
            ["kurulum_bas"] = TS(p.Kurulum),
            ["etkinlik_bas"] = TS(p.Bas),
            ["etkinlik_bit"] = TS(p.Bit),
            ["sokum_bit"] = TS(p.Sokum),
            ["teminat_tutari"] = p.Teminat,
            ["genel_iskonto_orani"] = p.Iskonto,
            ["teslim_alacak_kisi"] = p.Teslim ?? Demo.AdSoyad(),
            ["teslim_alacak_tel"] = Demo.Telefon(),
            ["satis_temsilcisi_id"] = c.Personel["selin"],
            ["durum"] = durum,
            ["kurulum_notu"] = Demo.Sec("Masalar sahneye dönük U düzeni; gelin masası dans pistinin önünde.",
                "Sahne arka fonu siyah; truss köşelerine ışık.",
                "Girişte ark ve karşılama masası.",
                "Ses masası salonun arka orta noktasına.")
        }, kalemler: p.Kalemler));

    /// <summary>
    /// Reads the rental first to get its customer and number, then saves the payment at the pinned
    /// time. The account follows the method: nakit goes to kasa, kredi_karti to pos and anything
    /// else to banka_1. The amount goes through Ed.Yuvarla with 2, and the date is the first ten
    /// characters of TS(ne).
    /// </summary>
    static void Tahsilat(Baglam c, long kid, string tur, decimal tutar, DateTime ne,
        string sekil = "havale_eft")
    {
        var app = c.App;
        var k = app.Bul("kiralama", kid)!;
        Zaman(ne, () => app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = TS(ne)[..10],
            ["cari_id"] = k["musteri_id"],
            ["kiralama_id"] = kid,
            ["tur"] = tur,
            ["odeme_sekli"] = sekil,
            ["kasa_banka"] = sekil == "nakit" ? "kasa" : sekil == "kredi_karti" ? "pos" : "banka_1",
            ["tutar"] = Ed.Yuvarla(tutar, 2),
            ["aciklama"] = app.Goster("tahsilat", "tur", tur) + " · " + k.Metin("kiralama_no")
        }, null, null, KaydetSecenek.SessizSecenek));
    }

    /// <summary>
    /// Confirms a rental in three timed steps: the deposit payment at ne, status kesin with a
    /// signed contract twenty minutes later, and the guarantee receipt at ne + 30 minutes when the
    /// stored guarantee is above zero. Both amounts come from the rental as read before the status
    /// change.
    /// </summary>
    static void Kesinlestir(Baglam c, long kid, DateTime ne)
    {
        var app = c.App;
        var k = app.Bul("kiralama", kid)!;
        Tahsilat(c, kid, "kapora", k.Ondalik("kapora_tutari"), ne,
            Demo.Sec("havale_eft", "kredi_karti", "nakit"));
        Zaman(ne.AddMinutes(20), () => app.Kaydet("kiralama", new Kayit
        {
            ["durum"] = "kesin",
            ["sozlesme_imzali"] = 1
        }, kid));
        if (k.Ondalik("teminat_tutari") > 0)
            Tahsilat(c, kid, "teminat_alis", k.Ondalik("teminat_tutari"), ne.AddMinutes(30));
    }

    /// <summary>
    /// Runs under one pinned time. Ed.GorevleriOlustur is called first, then each task of the
    /// rental is visited in start order. Freight tasks get the driver key as leader and all other
    /// tasks get the leader key. Setup, teardown and both freight tasks get the vehicle at index
    /// arac, and only setup and teardown get the crew list.
    /// </summary>
    static void Gorevler(Baglam c, long kid, DateTime ne, string lider, string sofor, int arac,
        string[] ekip, bool tamamla = false, string[]? atanmayan = null)
    {
        var app = c.App;
        Zaman(ne, () =>
        {
            Ed.GorevleriOlustur(app, kid);
            // personel/araç ataması ve gerçekleşen süre
            foreach (Kayit g in app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = kid }, "baslangic ASC"))
            {
                var tur = g.Metin("tur");
                if (atanmayan is not null && atanmayan.Contains(tur)) continue;   // atanmamış görev olarak kalır
                var nakliye = tur is "nakliye_teslim" or "nakliye_donus";
                var kayit = new Kayit
                {
                    ["ekip_lideri_id"] = c.Personel[nakliye ? sofor : lider],
                    ["arac_id"] = tur is "kurulum" or "sokum" or "nakliye_teslim" or "nakliye_donus" ? c.Arac[arac] : null
                };
                List<Kayit>? ekipler = tur is "kurulum" or "sokum"
                    ? [.. ekip.Select(e => new Kayit { ["personel_id"] = c.Personel[e] })] : null;
                // With tamamla, the actual start copies the planned start, and the actual end is
                // Ed.SaatEkle applied to the planned end and a Demo.Ondalik value from -0.5 to
                // 1.5. Freight tasks also get odometer values: the start is the vehicle's stored
                // km, and the end adds the venue's depot distance plus 3, truncated to whole km. A
                // 42 km venue and a vehicle at 186400 give 186400 to 186445.
                if (tamamla)
                {
                    // The vehicle's km is read again for each completed task, from the stored
                    // vehicle row.
                    var km = app.Bul("arac", c.Arac[arac])!.Tam("km");
                    kayit["durum"] = "tamamlandi";
                    kayit["gercek_baslangic"] = g["baslangic"];
                    kayit["gercek_bitis"] = Ed.SaatEkle(g["bitis"], (double)Demo.Ondalik(-0.5m, 1.5m, 1));
                    if (nakliye)
                    {
                        kayit["km_baslangic"] = km;
                        kayit["km_bitis"] = km + (long)(app.Bul("mekan", app.Bul("kiralama", kid)!.Tam("mekan_id"))!.Ondalik("depodan_mesafe_km") + 3);
                    }
                }
                // Writes the assignment and crew to the existing task row by its id; ekipler is
                // null for tasks that take no crew.
                app.Kaydet("gorev_plani", kayit, g.Id, ekipler);
            }
        });
    }

    /// <summary>
    /// Opens an outgoing shipment under the pinned time and scans each line's share, floor(planned
    /// × oran). Serial products scan that many depoda single units in barcode order, and counted
    /// products scan by code. Only a completed shipment gets a waybill number, A- plus the next
    /// Baglam.Irsaliye value. Returns the shipment id.
    /// </summary>
    static long Cikis(Baglam c, long kid, DateTime ne, bool tamamla = true, double oran = 1)
    {
        var app = c.App;
        return Zaman(ne, () =>
        {
            // Lines are read back with app.Kalemler on the new shipment, and each is matched to
            // its product by urun_id.
            var s = Ed.SevkOlustur(app, kid, "depo_cikis");
            foreach (Kayit kalem in app.Kalemler("sevk", s))
            {
                var u = app.Bul("urun", kalem.Tam("urun_id"))!;
                // Floor keeps partial loads whole: with oran 0.6, 150 gives 90, 15 gives 9, 10
                // gives 6 and 1 gives 0. A zero count scans nothing for that line.
                var adet = (long)Math.Floor(kalem.Tam("planlanan_adet") * oran);
                // The count is appended to the LIMIT clause as text, so a serial line that rounds
                // down to zero selects no units.
                if (u.Metin("takip_tipi") == "seri_no")
                    foreach (var barkod in KolonMetin(app, "SELECT `barkod` FROM `ekipman_birim` WHERE `urun_id` = ? " +
                        "AND `durum` = 'depoda' AND `birim_tipi` = 'tekil' ORDER BY `barkod` LIMIT " + adet, u.Id))
                        Ed.Okut(app, s, barkod);
                else if (adet > 0)
                {
                    // kısmi çıkışta önce dolu konteynerler okutulur
                    var kalan = adet;
                    // Containers are used only on a partial load of a stacked product, and at most
                    // two are taken. For 90 pieces stacked in 40s, two containers are scanned and
                    // 10 loose pieces follow. For 9 pieces stacked in 25s, the first container
                    // already stops the loop and all 9 go loose.
                    if (u.Tam("istif_adet") > 0 && !tamamla)
                        foreach (var barkod in KolonMetin(app, "SELECT `barkod` FROM `ekipman_birim` WHERE `urun_id` = ? " +
                            "AND `durum` = 'depoda' AND `birim_tipi` = 'konteyner' ORDER BY `barkod` LIMIT 2", u.Id))
                        {
                            // The check runs before scanning, so a container is used only while
                            // the remainder is at least one full istif_adet.
                            if (kalan < u.Tam("istif_adet")) break;
                            Ed.Okut(app, s, barkod);
                            kalan -= u.Tam("istif_adet");
                        }
                    // Whatever the containers did not cover is scanned by product code with a
                    // quantity; on a full load this is the whole line count.
                    if (kalan > 0) Ed.Okut(app, s, u.Metin("kod")!, adet: kalan);
                }
            }
            // The post-increment uses the current number and then moves the counter on, so the
            // first completed exit is A-1200 and the next is A-1201.
            if (tamamla) Ed.SevkTamamla(app, s, true, "A-" + c.Irsaliye++.ToString(Inv));
            return s;
        });
    }

    /// <summary>
    /// Opens a return shipment and enters returned, broken and missing counts for each line. The
    /// fark tuple per product code is (broken, missing, dirty). Products not listed in fark
    /// return in full.
    /// </summary>
    static long Donus(Baglam c, long kid, DateTime ne,
        Dictionary<string, (long bozuk, long eksik, long kirli)>? fark = null, bool tamamla = true)
    {
        var app = c.App;
        return Zaman(ne, () =>
        {
            // Lines come from the new return shipment, so only products listed on it are
            // processed.
            var s = Ed.SevkOlustur(app, kid, "depo_donus");
            foreach (Kayit kalem in app.Kalemler("sevk", s))
            {
                // A product with no entry in fark, or a null fark, gets the default tuple (0, 0,
                // 0) and returns its full planned count.
                var u = app.Bul("urun", kalem.Tam("urun_id"))!;
                (long bozuk, long eksik, long kirli) f = fark is not null && fark.TryGetValue(u.Metin("kod")!, out var x) ? x : default;
                // Broken and missing counts do not reduce the serial scan; only kirli holds units
                // back. With 8 units on site and kirli 1, seven are scanned.
                if (u.Metin("takip_tipi") == "seri_no")
                {
                    // bu kiralamada sahaya çıkan tekil birimler okutulur
                    var barkodlar = KolonMetin(app, "SELECT `barkod` FROM `ekipman_birim` WHERE `urun_id` = ? " +
                        "AND `son_kiralama_id` = ? AND `durum` = 'sahada' AND `birim_tipi` = 'tekil' ORDER BY `barkod`", u.Id, kid);
                    // For serial-tracked products, only the units sent out on this rental and
                    // still on site are scanned. The last `kirli` of them in barcode order are
                    // left unscanned, so they stay on site.
                    foreach (var barkod in barkodlar.Take(Math.Max(0, barkodlar.Count - (int)f.kirli)))
                        Ed.Okut(app, s, barkod, null, false);
                }
                // The returned count is the planned quantity minus all three differences. For
                // example, 220 planned with (0, 30, 4) gives 186 returned, 30 missing and 4 dirty.
                var donus = kalem.Tam("planlanan_adet") - f.bozuk - f.eksik - f.kirli;
                // DonusGir receives the returned, broken and dirty counts for the line; the
                // missing count is not passed but lowers the returned count. A line of 36 with (2,
                // 0, 0) gives 34 returned and 2 broken.
                Ed.DonusGir(app, kalem.Id, donus, f.bozuk, f.kirli);
            }
            // The shipment is completed only when tamamla is set; otherwise it stays open with its
            // entered counts.
            if (tamamla) Ed.SevkTamamla(app, s, false);
            return s;
        });
    }

    /// <summary>
    /// Sets the first task of a given type, lowest id first, to durum at time ne; a rental with no
    /// such task is left unchanged. The actual start copies the planned start. The actual end is ne
    /// only for tamamlandi and is null otherwise.
    /// </summary>
    static void GorevDurum(Baglam c, long kid, string tur, string durum, DateTime ne)
    {
        var app = c.App;
        var g = app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = kid, ["tur"] = tur }, "id ASC", 1).FirstOrDefault();
        if (g is null) return;
        Zaman(ne, () => app.Kaydet("gorev_plani", new Kayit
        {
            ["durum"] = durum,
            ["gercek_baslangic"] = g["baslangic"],
            ["gercek_bitis"] = durum == "tamamlandi" ? TS(ne) : null
        }, g.Id));
    }

    /// <summary>
    /// Updates every damage or loss record of the rental at the pinned time with the same status
    /// and a customer notice date. Damage rows also get a repair cost: onarim when it is above
    /// zero, otherwise 350. So a call with 0 stores 350, a call with 300 stores 300, and loss rows
    /// keep their cost fields.
    /// </summary>
    static void HasarIsle(Baglam c, long kid, DateTime ne, string durum, decimal onarim = 0)
    {
        var app = c.App;
        Zaman(ne, () =>
        {
            foreach (Kayit h in app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = kid }))
            {
                var kayit = new Kayit { ["durum"] = durum, ["musteri_bildirim_tarihi"] = TS(ne)[..10] };
                if (h.Metin("tur") == "hasar")
                    kayit["onarim_maliyeti"] = onarim > 0 ? onarim : 350;
                app.Kaydet("hasar_kayip", kayit, h.Id);
            }
        });
    }

    /// <summary>
    /// Builds thirteen rentals at different stages relative to today, from closed and invoiced jobs
    /// to options that have expired. Each scenario replays its steps with every write pinned at its
    /// own time. The pinned times are what the records carry, even where two calls run in the
    /// opposite order.
    /// </summary>
    static void Kiralamalar(Baglam c)
    {
        var app = c.App;

        // ========================================================== TAMAMLANMIŞ DÜĞÜN: Ayşe & Kerem
        Plan p1 = Dugun(c, 0, 0, "Ayşe & Kerem kır düğünü", -40,
            [
                S(c, "M10", 22), U(c, "CDR-1030", 1), S(c, "SHN64", 1), S(c, "ISIK", 1),
                U(c, "DNS-PST", 36), U(c, "JEN-30", 1), U(c, "DKR-ARK", 1),
                H("nakliye", "Nakliye (Urla, gidiş-dönüş)", 3750),
                H("hizmet_kurulum", "Kurulum ve söküm hizmeti", 9500)
            ],
            teminat: 10000, kisi: 220);
        // Created as an option 75 days ago and confirmed two days later, when the 10000 guarantee
        // is also taken; tasks are completed at day -45.
        var q1 = Olustur(c, p1, G(-75, 11));
        Kesinlestir(c, q1, G(-73, 15));
        Gorevler(c, q1, G(-45, 10), "emre", "okan", 0,
            ["caner", "yusuf", "tolga"], tamamla: true);
        // Full exit on the morning before the event, which uses the next waybill number.
        Cikis(c, q1, G(-41, 6));
        Zaman(G(-40, 14), () => Ed.DurumIlerlet(app, q1, "sahada", "kurulum tamamlandı"));
        Zaman(G(-39, 1), () => Ed.DurumIlerlet(app, q1, "donus_bekleniyor", "söküm başladı"));
        // Two chairs return broken, 18 cloths and 30 covers are missing, and 4 covers are held
        // back dirty; every other product returns in full.
        Donus(c, q1, G(-39, 7), new()
        {
            ["SND-TIF"] = (2, 0, 0),
            ["ORT-SAT"] = (0, 18, 0),
            ["KLF-LYC"] = (0, 30, 4)
        });
        // Damage is accepted with a repair cost of 300, two days after the return.
        HasarIsle(c, q1, G(-37, 10), "kabul", 300);
        // The balance is the rental total minus its deposit, both read from the stored rental
        // after the damage step. It is stamped at day -38, a day before the damage update, because
        // each write uses its own pinned time.
        Tahsilat(c, q1, "bakiye", app.Bul("kiralama", q1)!.Ondalik("genel_toplam") -
            app.Bul("kiralama", q1)!.Ondalik("kapora_tutari"), G(-38, 12));
        // teminat iadesi yapıldı ve kiralama kapatıldı
        Zaman(G(-36, 10), () => Ed.TeminatIadeYap(app, q1, true));
        // Closed an hour after the guarantee refund, six days after the return.
        Zaman(G(-36, 11), () => Ed.KiralamaKapat(app, q1, true));

        // kapanmış iş için fatura kesilmiş sayılır
        Zaman(G(-30, 9), () => SistemFatura(app, q1, "EOE2026000000412"));

        // ========================================================== TAMAMLANMIŞ GALA (eksik dönüşlü)
        EdDemo.Plan p2 = new(4, 4, "Gediz Enerji yıl sonu galası", "gala_yemegi", 300,
            G(-26, 9), G(-25, 19), G(-25, 23.5), G(-24, 2),
            [
                S(c, "M10", 30), S(c, "SES200", 1), U(c, "SES-MIC", 2), U(c, "LED-P39", 24),
                U(c, "ISK-MH", 4), U(c, "LNG-KLT", 4),
                H("teknik_personel", "Ses ve LED teknisyeni (2 kişi)", 6000),
                H("nakliye", "Nakliye (Bayraklı)", 1500)
            ]);
        // Customer index 4 and venue index 4. With no guarantee, Kesinlestir records only the
        // deposit.
        var q2 = Olustur(c, p2, G(-60, 10));
        Kesinlestir(c, q2, G(-58, 11));
        // Tasks use the kamyonet at index 1 and are completed four days before the exit.
        Gorevler(c, q2, G(-30, 10), "mert", "serkan", 1,
            ["deniz", "caner"], tamamla: true);
        Cikis(c, q2, G(-26, 6));
        Zaman(G(-25, 17), () => Ed.DurumIlerlet(app, q2, "sahada", "kurulum tamamlandı"));
        Zaman(G(-24, 0), () => Ed.DurumIlerlet(app, q2, "donus_bekleniyor", "söküm başladı"));
        // One microphone stays on site as dirty and 25 covers are missing.
        Donus(c, q2, G(-24, 4), new()
        {
            ["SES-MIC"] = (0, 0, 1),
            ["KLF-LYC"] = (0, 25, 0)
        });
        // hasar/kayıp kayıtları faturalandı
        HasarIsle(c, q2, G(-22, 10), "faturalandi", 0);
        // With no guarantee, the deposit and this balance are the only payments on this rental.
        Tahsilat(c, q2, "bakiye", app.Bul("kiralama", q2)!.Ondalik("genel_toplam") -
            app.Bul("kiralama", q2)!.Ondalik("kapora_tutari"), G(-21, 11));
        // Closed five hours after the balance payment, with damage rows already invoiced.
        Zaman(G(-21, 16), () => Ed.KiralamaKapat(app, q2, true));

        // ========================================================== TAMAMLANMIŞ KONSER (alt kiralamalı)
        EdDemo.Plan p4 = new(2, 2, "Yaz akşamı açık hava konseri", "konser_festival", 1500,
            G(-14, 8), G(-13, 20), G(-13, 23.5), G(-12, 4),
            [
                S(c, "SHN64", 2), U(c, "TRS-3M", 48), U(c, "SES-LA", 8), U(c, "SES-MXR", 1),
                U(c, "ISK-MH", 8), U(c, "ISK-PAR", 32), U(c, "JEN-100", 2), U(c, "KBL-32A", 20),
                H("teknik_personel", "Teknik ekip (4 kişi, 2 gün)", 16000)
            ], Iskonto: 5);
        // Option created 45 days ahead of the event, with a 5 % general discount passed through
        // the Iskonto parameter.
        var q4 = Olustur(c, p4, G(-45, 10));
        // alt kiralama: TRS-3M'den 20 adedi meslektaştan kiralandı
        var ak4 = Zaman(G(-44, 10), () => Ed.AltKiralamaOlustur(app, c.Musteri[9],
            [(c.Urun["TRS-3M"], 20L)], q4));
        // The subrental is approved with a freight cost of 1200 before the rental itself is
        // confirmed at day -42.
        Zaman(G(-43, 10), () => app.Kaydet("alt_kiralama", new Kayit
        {
            ["durum"] = "onaylandi",
            ["nakliye_maliyeti"] = 1200
        }, ak4));
        Kesinlestir(c, q4, G(-42, 14));
        // Subrented goods are received the day before the exit at day -14.
        Zaman(G(-15, 16), () => app.Kaydet("alt_kiralama", new Kayit { ["durum"] = "teslim_alindi" }, ak4));
        // Tasks use the crane truck at index 3 and a four-person crew.
        Gorevler(c, q4, G(-20, 10), "emre", "okan", 3,
            ["caner", "yusuf", "baris", "deniz"], tamamla: true);
        Cikis(c, q4, G(-14, 5));
        Zaman(G(-13, 16), () => Ed.DurumIlerlet(app, q4, "sahada", "kurulum tamamlandı"));
        Zaman(G(-12, 0), () => Ed.DurumIlerlet(app, q4, "donus_bekleniyor", "söküm başladı"));
        // Two LED pars return broken.
        Donus(c, q4, G(-12, 7), new() { ["ISK-PAR"] = (2, 0, 0) });
        // alt kiralama iadesi yapıldı
        Zaman(G(-11, 15), () => app.Kaydet("alt_kiralama", new Kayit { ["durum"] = "iade_edildi" }, ak4));
        // alt kiralama bedeli ödendi ve kayıt kapatıldı
        string odemeTarihi = T(-10);
        // Pays the subrental its stored toplam_maliyet, linked through alt_kiralama_id rather than
        // a rental id. The date text is computed before the pinned call.
        Zaman(G(-10, 11), () => app.Kaydet("tahsilat", new Kayit
        {
            ["tarih"] = odemeTarihi,
            ["cari_id"] = c.Musteri[9],
            ["alt_kiralama_id"] = ak4,
            ["tur"] = "alt_kiralama_odemesi",
            ["odeme_sekli"] = "havale_eft",
            ["kasa_banka"] = "banka_1",
            ["tutar"] = app.Bul("alt_kiralama", ak4)!.Ondalik("toplam_maliyet")
        }, null, null, KaydetSecenek.SessizSecenek));
        // The subrental is closed an hour after its payment, after the goods went back at day -11.
        Zaman(G(-10, 12), () => app.Kaydet("alt_kiralama", new Kayit { ["durum"] = "kapandi" }, ak4));
        // The damage is waived, and because HasarIsle sets a cost for every damage row, the 350
        // default is stored here.
        HasarIsle(c, q4, G(-11, 10), "vazgecildi", 0);
        // Only an interim payment of 40 % of the total is recorded before the rental is closed at
        // day -9.
        Tahsilat(c, q4, "ara_odeme", app.Bul("kiralama", q4)!.Ondalik("genel_toplam") * 0.4m, G(-12, 15));
        Zaman(G(-9, 10), () => Ed.KiralamaKapat(app, q4, true));

        // ========================================================== EKSİK DÖNÜŞ — kapatılmamış düğün
        EdDemo.Plan p3 = Dugun(c, 7, 6, "Elif & Can düğün yemeği", -6,
            [
                S(c, "M10", 18), U(c, "SND-TIF", 20), S(c, "ISIK", 1), U(c, "DNS-PST", 25),
                U(c, "DKR-ARK", 1), H("nakliye", "Nakliye (Buca)", 1500)
            ], teminat: 5000, kisi: 200);
        // Option created fifty days ahead of the event.
        var q3 = Olustur(c, p3, G(-50, 15));
        Kesinlestir(c, q3, G(-48, 11));
        Gorevler(c, q3, G(-10, 10), "mert", "serkan", 1,
            ["yusuf", "tolga"], tamamla: true);
        Cikis(c, q3, G(-7, 6));
        Zaman(G(-6, 15), () => Ed.DurumIlerlet(app, q3, "sahada", "kurulum tamamlandı"));
        Zaman(G(-5, 0), () => Ed.DurumIlerlet(app, q3, "donus_bekleniyor", "söküm başladı"));
        // 6 sandalye ayrı tutuldu, 40 kılıf kayıp, bir moving head bozuk döndü
        Donus(c, q3, G(-5, 6), new()
        {
            ["SND-TIF"] = (0, 0, 6),
            ["KLF-LYC"] = (0, 40, 0),
            ["ISK-MH"] = (1, 0, 0)
        });
        // Loss rows are marked as reported to the customer, and damage rows are accepted with a
        // 2400 repair cost. This rental is never closed.
        Zaman(G(-4, 10), () =>
        {
            foreach (Kayit h in app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = q3 }))
                app.Kaydet("hasar_kayip", h.Metin("tur") == "kayip"
                    ? new Kayit { ["durum"] = "musteriye_bildirildi" }
                    : new Kayit { ["onarim_maliyeti"] = 2400, ["durum"] = "kabul" }, h.Id);
        });
        // The balance is paid by card on the event day, before the return.
        Tahsilat(c, q3, "bakiye", app.Bul("kiralama", q3)!.Ondalik("genel_toplam") -
            app.Bul("kiralama", q3)!.Ondalik("kapora_tutari"), G(-6, 12), "kredi_karti");

        // ========================================================== SÖKÜMDE — dönüş sevki açık
        EdDemo.Plan p6 = Dugun(c, 6, 1, "Zeynep Arıkan nişan töreni", -2,
            [U(c, "MSA-Y180", 12), U(c, "SND-NAP", 120), U(c, "ORT-SAT", 12), U(c, "KLF-LYC", 120), U(c, "ISK-PAR", 8), U(c, "SES-MIC", 2), H("nakliye", "Nakliye (Konak)", 1500)],
            kisi: 120);
        // The with expression copies the plan and changes its type, name and teardown end, which
        // moves to 02:00 on day -1.
        p6 = p6 with { Ad = "Zeynep Arıkan nişan töreni", Tur = "nisan_kina", Sokum = G(-1, 2) };
        var q6 = Olustur(c, p6, G(-30, 12));
        Kesinlestir(c, q6, G(-29, 10));
        // Tasks are assigned but not completed; the loop below completes only loading, delivery
        // and setup.
        Gorevler(c, q6, G(-5, 10), "emre", "okan", 2, ["caner"], tamamla: false);
        // The array value for tur selects the three task types in one query; each of them is
        // completed at day -2 16:00 with the planned times as actual times.
        foreach (Kayit g in app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = q6, ["tur"] = new[] { "depo_yukleme", "nakliye_teslim", "kurulum" } }))
            Zaman(G(-2, 16), () => app.Kaydet("gorev_plani", new Kayit
            {
                ["durum"] = "tamamlandi",
                ["gercek_baslangic"] = g["baslangic"],
                ["gercek_bitis"] = g["bitis"]
            }, g.Id));
        // Full exit at day -3 07:00, completed with a waybill number.
        Cikis(c, q6, G(-3, 7));
        Zaman(G(-2, 14), () => Ed.DurumIlerlet(app, q6, "sahada", "kurulum tamamlandı"));
        // Teardown is in progress from 00:30 on day -1.
        GorevDurum(c, q6, "sokum", "devam_ediyor", G(-1, 0.5));
        Zaman(G(-1, 8), () => Ed.SevkOlustur(app, q6, "depo_donus"));   // dönüş sevki açıldı, tamamlanmadı
        // Half of the total is paid in cash on the day before the event.
        Tahsilat(c, q6, "bakiye", app.Bul("kiralama", q6)!.Ondalik("genel_toplam") * 0.5m, G(-2, 11), "nakit");

        // ========================================================== AJANSIN SAHADAKİ İŞİ
        EdDemo.Plan p7 = new(2, 3, "Ege Gıda Fuarı Mavi Ajans standı", "fuar_kongre", 600,
            G(-2, 8), G(-1, 9), G(1, 18), G(1, 23),
            [
                U(c, "LED-P39", 16), U(c, "PRJ-10K", 1), U(c, "LNG-KLT", 6), U(c, "MSA-KOK", 12),
                U(c, "SND-KON", 120), U(c, "TRS-3M", 16), U(c, "ISK-PAR", 8),
                H("teknik_personel", "LED teknisyeni (3 gün)", 7500)
            ]);
        // A trade fair stand running from day -1 to day +1, so it is on site today.
        var q7 = Olustur(c, p7, G(-20, 11));
        Kesinlestir(c, q7, G(-19, 10));
        // Return freight is left unassigned.
        Gorevler(c, q7, G(-6, 10), "mert", "serkan", 0, ["baris"], tamamla: false,
            atanmayan: ["nakliye_donus"]);
        foreach (Kayit g in app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = q7, ["tur"] = new[] { "depo_yukleme", "nakliye_teslim", "kurulum" } }))
            Zaman(G(-2, 18), () => app.Kaydet("gorev_plani", new Kayit
            {
                ["durum"] = "tamamlandi",
                ["gercek_baslangic"] = g["baslangic"],
                ["gercek_bitis"] = g["bitis"]
            }, g.Id));
        // Full exit at day -2 06:00.
        Cikis(c, q7, G(-2, 6));
        Zaman(G(-2, 18), () => Ed.DurumIlerlet(app, q7, "sahada", "kurulum tamamlandı"));
        // Writes the receiver fields onto the exit shipment found by rental and type, after that
        // shipment was created. First throws if no exit shipment exists.
        Zaman(G(-1, 9), () =>
        {
            // teslim alan kişi çıkış sevkine sonradan işlendi
            Kayit cikisSevk = app.Listele("sevk", new Kosul { ["kiralama_id"] = q7, ["tur"] = "depo_cikis" }, null, 1).First();
            Ed.SistemKaydet(app, "sevk", cikisSevk.Id, new Kayit
            {
                ["teslim_alan"] = "Derya Mutlu (Mavi Ajans)",
                ["teslim_alan_tel"] = "05327712044"
            });
        });

        // ========================================================== BUGÜN KURULUMDA
        EdDemo.Plan p8 = Dugun(c, 3, 1, "Kordon Otel düğün yemeği", 0,
            [
                S(c, "M10", 15), S(c, "SHN64", 1), U(c, "SES-LA", 4), U(c, "SES-MXR", 1),
                U(c, "DNS-PST", 25),
                H("nakliye", "Nakliye (Konak)", 1500)
            ], kisi: 150);
        // Wedding on today's date, created 25 days ago.
        var q8 = Olustur(c, p8, G(-25, 14));
        Kesinlestir(c, q8, G(-24, 10));
        // Tasks are assigned three days ago at 10:00, and only loading and delivery are completed
        // below.
        Gorevler(c, q8, G(-3, 10), "mert", "okan", 1, ["caner", "yusuf"], tamamla: false);
        foreach (Kayit g in app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = q8, ["tur"] = new[] { "depo_yukleme", "nakliye_teslim" } }))
            Zaman(G(0, 9.5), () => app.Kaydet("gorev_plani", new Kayit
            {
                ["durum"] = "tamamlandi",
                ["gercek_baslangic"] = g["baslangic"],
                ["gercek_bitis"] = g["bitis"]
            }, g.Id));
        // Full exit at 06:30 today.
        Cikis(c, q8, G(0, 6.5));
        // Setup is marked in progress from 10:00 today.
        GorevDurum(c, q8, "kurulum", "devam_ediyor", G(0, 10));

        // ========================================================== YÜKLEMEDE — kısmi çıkış
        EdDemo.Plan p5 = Dugun(c, 1, 0, "Ege Davet · Urla zeytinlik düğünü", 2,
            [
                U(c, "SND-TIF", 150), U(c, "MSA-Y180", 15), U(c, "ORT-SAT", 15),
                U(c, "CDR-1020", 1), U(c, "JEN-100", 1), U(c, "ISI-MNT", 10),
                H("nakliye", "Nakliye (Urla)", 3750)
            ], teminat: 0, kisi: 150);
        // No guarantee, so confirmation records only the deposit.
        var q5 = Olustur(c, p5, G(-18, 10));
        Kesinlestir(c, q5, G(-17, 11));
        // Teardown and return freight remain unassigned.
        Gorevler(c, q5, G(-2, 10), "emre", "serkan", 0,
            ["baris", "caner"], tamamla: false, atanmayan: ["sokum", "nakliye_donus"]);
        // With 150 chairs this scans two containers of 40 and 10 loose chairs. The single tent and
        // the generator floor to 0 and are not scanned.
        Cikis(c, q5, G(0, 8), tamamla: false, oran: 0.6);   // %60 okutuldu, sevk tamamlanmadı

        // ========================================================== OPSİYON — süresi dolmak üzere
        EdDemo.Plan p9 = Dugun(c, 11, 6, "Sevgi Salonu kına gecesi", 3,
            [U(c, "SND-TIF", 100), U(c, "MSA-Y180", 10), U(c, "ORT-SAT", 10)], kisi: 100);
        // Only the type changes, to nisan_kina.
        p9 = p9 with { Tur = "nisan_kina" };
        // Option created yesterday at 11:00, three days before the event.
        var q9 = Olustur(c, p9, G(-1, 11));
        // The expiry is written directly to the rental as today's midnight plus the current hour
        // plus 20 hours. At 14:xx that gives 10:00 tomorrow.
        app.Db.Guncelle("kiralama", new Kayit
        {
            ["opsiyon_bitis"] = TS(G(0).AddHours(Saat.Simdi.Hour + 20))
        }, q9);

        // ========================================================== İLERİ TARİHLİ KESİN İŞLER
        EdDemo.Plan p10 = new(5, 2, "Bornova Kültür Festivali açılış töreni", "kamu_resmi_toren", 2000,
            G(19, 8), G(20, 19), G(20, 23), G(21, 3),
            [
                S(c, "SHN64", 2), S(c, "SES200", 1), U(c, "SES-LA", 4), U(c, "LED-P39", 32),
                U(c, "JEN-100", 1), U(c, "SND-KON", 250), U(c, "KBL-32A", 12),
                H("teknik_personel", "Teknik ekip (4 kişi)", 12000)
            ]);
        // Option created twelve days ago and confirmed two days later, with no tasks or shipments
        // yet.
        var q10 = Olustur(c, p10, G(-12, 10));
        Kesinlestir(c, q10, G(-10, 15));

        EdDemo.Plan p11 = new(4, 4, "Gediz Enerji bayi toplantısı", "kurumsal_toplanti", 400,
            G(13, 9), G(14, 10), G(14, 18), G(14, 23),
            [
                U(c, "LED-P39", 64), S(c, "SES200", 1), U(c, "SND-KON", 280), U(c, "MSA-D180", 20),
                H("teknik_personel", "LED ve ses teknisyeni", 8000)
            ]);
        // Option created eight days ago, before its subrental of 16 panels from customer index 8.
        var q11 = Olustur(c, p11, G(-8, 10));
        // LED panellerin 16 adedi meslektaştan alt kiralama
        var ak11 = Zaman(G(-7, 10), () => Ed.AltKiralamaOlustur(app, c.Musteri[8],
            [(c.Urun["LED-P39"], 16L)], q11));
        // The subrental is approved with a freight cost of 900 and a damage responsibility note.
        Zaman(G(-7, 15), () => app.Kaydet("alt_kiralama", new Kayit
        {
            ["durum"] = "onaylandi",
            ["nakliye_maliyeti"] = 900,
            ["hasar_sorumlulugu_notu"] = "Panel kırılmasında tedarikçi liste fiyatı (18.000 ₺/panel) ödenir."
        }, ak11));
        // Confirmed the day after the subrental is approved.
        Kesinlestir(c, q11, G(-6, 11));

        // ========================================================== OPSİYONLAR
        EdDemo.Plan p12 = Dugun(c, 0, 5, "Çeşme villa düğünü", 30,
            [
                S(c, "M10", 12), U(c, "CDR-0505", 4), U(c, "JEN-30", 1), U(c, "LNG-KLT", 4),
                H("nakliye", "Nakliye (Çeşme)", 7500)
            ], kisi: 120);
        // Option 30 days ahead. Its id is not kept because nothing else refers to it.
        Olustur(c, p12, G(-1, 16));

        EdDemo.Plan p13 = Dugun(c, 12, 7, "Tuna Yapı açılış kokteyli", 6,
            [U(c, "MSA-KOK", 20), U(c, "SND-NAP", 60), U(c, "LNG-KLT", 2)], kisi: 150);
        p13 = p13 with { Tur = "acilis_lansman" };
        // Option created nine days ago. Its expiry is then written directly as day -5 at 10:00,
        // which has already passed.
        var q13 = Olustur(c, p13, G(-9, 10));
        // opsiyon süresi geçmiş
        app.Db.Guncelle("kiralama", new Kayit { ["opsiyon_bitis"] = TS(G(-5, 10)) }, q13);
    }

    /// <summary>
    /// Writes an invoice number and an issued e-document status onto a rental through
    /// Ed.SistemKaydet; Kiralamalar uses it for the closed wedding at day -30.
    /// </summary>
    static void SistemFatura(Uygulama app, long kid, string no) =>
        Ed.SistemKaydet(app, "kiralama", kid, new Kayit { ["fatura_no"] = no, ["e_belge_durumu"] = "kesildi" });

    /// <summary>
    /// Saves a quote at pinned time tarih and returns its id. Seating is tiyatro for meetings and
    /// fairs and yemekli_oturmali otherwise. The event is on day gun: setup from 09:00, event from
    /// 19:00 to 23:58:48, teardown ending 03:00 the next day. Status defaults to gonderildi, and
    /// red holds the rejection reason.
    /// </summary>
    static long Teklif(Baglam c, int musteri, int mekan, string ad, string tur, long kisi, int gun,
        List<Kayit> kalemler, DateTime tarih, string durum = "gonderildi", decimal iskonto = 0, string? red = null)
    {
        // The quote date is the date part of tarih, so a quote made at G(-12, 10) is dated twelve
        // days ago.
        var veri = new Kayit
        {
            ["tarih"] = TS(tarih).Substring(0, 10),
            ["musteri_id"] = c.Musteri[musteri],
            ["mekan_id"] = c.Mekan[mekan],
            ["etkinlik_adi"] = ad,
            ["etkinlik_turu"] = tur,
            ["oturma_duzeni"] = tur is "kurumsal_toplanti" or "fuar_kongre" ? "tiyatro" : "yemekli_oturmali",
            ["kisi_sayisi"] = kisi,
            ["kurulum_bas"] = TS(G(gun, 9)),
            ["etkinlik_bas"] = TS(G(gun, 19)),
            ["etkinlik_bit"] = TS(G(gun, 23.98)),
            ["sokum_bit"] = TS(G(gun + 1, 3)),
            ["genel_iskonto_orani"] = iskonto,
            ["satis_temsilcisi_id"] = c.Personel["selin"],
            ["durum"] = durum,
            ["red_nedeni"] = red
        };
        return Zaman(tarih, () => c.App.Kaydet("teklif", veri, kalemler: kalemler));
    }

    /// <summary>
    /// Adds quotes in every status. Two of them are turned into rentals through Ed.TeklifiDonustur
    /// and confirmed, and one further option rental is created directly with a subrental.
    /// </summary>
    static void Teklifler(Baglam c)
    {
        var app = c.App;
        // teklif → opsiyon → kesin kiralama
        long t1 = Teklif(c, 4, 4, "Gediz Enerji çeyrek değerlendirme toplantısı", "kurumsal_toplanti", 180, 5,
            [
                S(c, "SES200", 1), U(c, "SND-KON", 180), U(c, "MSA-D180", 8), U(c, "PRJ-10K", 1),
                H("nakliye", "Nakliye (Bayraklı)", 1500)
            ], tarih: G(-12, 10));
        // Conversion runs at day -9, and its result is used as a rental id for confirmation and
        // task assignment.
        var k1 = Zaman(G(-9, 11), () => Ed.TeklifiDonustur(app, t1, "opsiyon"));
        Kesinlestir(c, k1, G(-8, 10));
        // Tasks are assigned two days ago at 11:00, and none is completed.
        Gorevler(c, k1, G(-2, 11), "mert", "okan", 2, ["deniz"], tamamla: false,
            atanmayan: ["depo_yukleme"]);   // depo yüklemesi atanmadı

        // indirimli düğün teklifi → kesin kiralama
        long t2 = Teklif(c, 1, 0, "Ege Davet · 260 kişilik zeytinlik düğünü", "dugun", 260, 9,
            [
                S(c, "M10", 20), U(c, "SND-TIF", 60), U(c, "CDR-1030", 1), S(c, "SHN64", 1), S(c, "ISIK", 1),
                U(c, "DNS-PST", 36), U(c, "JEN-100", 1),
                H("nakliye", "Nakliye (Urla)", 3750),
                H("hizmet_kurulum", "Kurulum ve söküm hizmeti", 11000)
            ], tarih: G(-16, 15), iskonto: 3);
        // Converted five days after the quote, then confirmed the next day.
        var k2 = Zaman(G(-11, 16), () => Ed.TeklifiDonustur(app, t2, "opsiyon"));
        Kesinlestir(c, k2, G(-10, 10));
        // Setup and teardown stay unassigned. The other task types still get the leader, driver
        // and the kamyon at index 0.
        Gorevler(c, k2, G(-1, 10), "emre", "serkan", 0, ["caner", "yusuf", "tolga"],
            tamamla: false, atanmayan: ["kurulum", "sokum"]);

        // doğrudan opsiyon kiralama + meslektaştan sandalye alt kiralaması
        EdDemo.Plan p = Dugun(c, 7, 6, "Özdemir ailesi sünnet düğünü", 9,
            [U(c, "SND-TIF", 200), U(c, "MSA-Y180", 20), U(c, "ORT-SAT", 20)], kisi: 200);
        // The with expression replaces name and type, giving a dogum_gunu_parti option built from
        // the wedding template.
        var k3 = Olustur(c, p with { Ad = "Özdemir ailesi sünnet düğünü", Tur = "dogum_gunu_parti" }, G(-1, 10));
        Zaman(G(0, 9), () => Ed.AltKiralamaOlustur(app, c.Musteri[8],
            [(c.Urun["SND-TIF"], 40L)], k3));

        // gönderilmiş açık teklifler
        Teklif(c, 2, 3, "Mavi Ajans · ilaç firması lansmanı", "acilis_lansman", 350, 12,
            [
                U(c, "LED-P39", 24), U(c, "LNG-KLT", 8), U(c, "MSA-KOK", 20), U(c, "ISK-MH", 8), S(c, "SES200", 1)
            ], tarih: G(-3, 11));
        // The existing lines of this quote are later read again, cut down to the line columns with
        // Sec, and saved back together with one extra LED line. The header is passed as an empty
        // Kayit.
        long t4 = Teklif(c, 5, 2, "Bornova Belediyesi gençlik festivali", "konser_festival", 3000, 24,
            [
                S(c, "SHN64", 2), U(c, "SES-LA", 8), U(c, "SES-MXR", 1), U(c, "JEN-100", 2),
                U(c, "TRS-3M", 24), U(c, "KBL-32A", 16)
            ], tarih: G(-6, 10));
        // gönderilmiş teklife sonradan kalem eklendi
        Zaman(G(-2, 10), () => app.Kaydet("teklif", new Kayit(), t4,
            app.Kalemler("teklif", t4)
                .Select(s => s.Sec(new[] { "id", "kalem_turu", "urun_id", "set_paket_id", "aciklama", "adet", "gun", "birim_gunluk_fiyat", "iskonto_orani" }))
                .Append(U(c, "LED-P39", 16))
                .ToList()));

        // yüksek iskontolu taslak: onay bekliyor
        long t5 = Teklif(c, 3, 1, "Kordon Otel kurumsal yemek", "gala_yemegi", 220, 17,
            [
                S(c, "M10", 22), S(c, "ISIK", 1), U(c, "DNS-PST", 25)
            ], tarih: G(-1, 15), durum: "taslak", iskonto: 22);
        // The approval flag is set directly after saving a draft with a 22 % discount.
        app.Db.Guncelle("teklif", new Kayit { ["onay_bekliyor"] = 1 }, t5);

        // kara listedeki müşteri, reddedilmiş, süresi dolmuş ve taslak teklifler
        Teklif(c, 13, 6, "Hasan Yurt mezuniyet partisi", "dogum_gunu_parti", 80, 10,
            [
                U(c, "SND-NAP", 80), U(c, "MSA-KOK", 10)
            ], tarih: G(-5, 10));
        // Rejected for price, for an event sixty days ahead; named arguments let tarih come before
        // kalemler.
        Teklif(c, 6, 0, "Zeynep Arıkan düğün ön teklifi", "dugun", 200, 60, tarih: G(-20, 10),
            kalemler: [
                S(c, "M10", 20), U(c, "CDR-1020", 1)
            ], durum: "red", red: "fiyat");
        // Rejected because the date was taken, for the salon customer at index 11.
        Teklif(c, 11, 6, "Sevgi Salonu yaz düğünleri paketi", "dugun", 300, 9, tarih: G(-14, 10),
            kalemler: [
                U(c, "SND-TIF", 300), U(c, "KLF-LYC", 300)
            ], durum: "red", red: "tarih_dolu");
        // gun is -20, so the event dates of this expired quote lie in the past.
        Teklif(c, 0, 5, "Ayşe & Kerem nikâh sonrası brunch", "diger", 60, -20, tarih: G(-50, 10),   // süresi doldu
            kalemler: [
                U(c, "MSA-KOK", 8), U(c, "LNG-KLT", 2)
            ], durum: "suresi_doldu");

        // Draft created today at 10:00 for an event forty days ahead.
        Teklif(c, 12, 7, "Tuna Yapı temel atma töreni", "acilis_lansman", 150, 40, tarih: G(0, 10),
            kalemler: [U(c, "CDR-0505", 2), U(c, "SND-KON", 150), S(c, "SES200", 1)],
            durum: "taslak");

        // gönderilmiş, geçerliliği yarın dolan teklif
        var t6 = Teklif(c, 1, 2, "Ege Davet · meydan iftar sofrası", "diger", 500, 15,
            [
                U(c, "MSA-D180", 40), U(c, "SND-KON", 300), U(c, "SRV-BNM", 12)
            ], tarih: G(-6, 15));
        // Validity is written directly as tomorrow's date, after the quote is saved.
        app.Db.Guncelle("teklif", new Kayit { ["gecerlilik_tarihi"] = T(1) }, t6);
    }

    /// <summary>
    /// Adds three maintenance jobs, then completes the older cleaning and damage repair jobs. The
    /// unit queries take the first depoda unit by barcode, so they see the unit states left by the
    /// rental and quote steps.
    /// </summary>
    static void Bakimlar(Baglam c)
    {
        var app = c.App;
        // periyodik bakım devam ediyor
        long jen = app.Db.DegerTam("SELECT `id` FROM `ekipman_birim` WHERE `urun_id` = ? AND `durum` = 'depoda' ORDER BY `barkod` LIMIT 1", c.Urun["JEN-30"]);
        // The generator job runs from yesterday to tomorrow and stays in progress.
        var bas = T(-1);
        var bit = T(1);
        Zaman(G(-1, 9), () => app.Kaydet("bakim", new Kayit
        {
            ["tur"] = "periyodik_bakim", ["urun_id"] = c.Urun["JEN-30"], ["ekipman_birim_id"] = jen,
            ["baslangic"] = bas, ["planlanan_bitis"] = bit, ["durum"] = "devam_ediyor", ["yapan"] = "dis_servis",
            ["servis_firma"] = "Anadolu Jeneratör Servis", ["sorumlu_id"] = c.Personel["hakan"],
            ["maliyet"] = 4200, ["aciklama"] = "250 saat bakımı: yağ, yakıt ve hava filtresi değişimi."
        }));
        // yük testi tamamlanmış
        long motor = app.Db.DegerTam("SELECT `id` FROM `ekipman_birim` WHERE `urun_id` = ? AND `durum` = 'depoda' ORDER BY `barkod` LIMIT 1", c.Urun["TRS-MTR"]);
        // The load test is created as waiting at day -34 and completed the next afternoon, with
        // its planned end used as the actual end.
        var testBit = T(-33);
        var testBas = T(-34);
        var b2 = Zaman(G(-34, 9), () => app.Kaydet("bakim", new Kayit
        {
            ["tur"] = "periyodik_kontrol_test", ["urun_id"] = c.Urun["TRS-MTR"], ["ekipman_birim_id"] = motor, ["baslangic"] = testBas,
            ["planlanan_bitis"] = testBit,
            ["durum"] = "bekliyor", ["yapan"] = "dis_servis",
            ["servis_firma"] = "Ege Kaldırma Test Ltd.", ["maliyet"] = 1800,
            ["aciklama"] = "Yıllık yük testi (İş Ekipmanları Yönetmeliği periyodik kontrol)."
        }));
        Zaman(G(-33, 16), () => app.Kaydet("bakim", new Kayit
        {
            ["durum"] = "tamamlandi", ["sonuc"] = "kullanima_hazir", ["gercek_bitis"] = testBit
        }, b2));
        // arıza onarımı iç ekipte bekliyor, planlanan bitiş geçmiş
        var arizaBas = T(-3);
        // The repair of two LED pars was planned to finish yesterday but is still waiting, so it
        // is overdue today.
        var arizaBit = T(-1);
        Zaman(G(-3, 10), () => app.Kaydet("bakim", new Kayit
        {
            ["tur"] = "ariza_onarim", ["urun_id"] = c.Urun["ISK-PAR"], ["adet"] = 2, ["baslangic"] = arizaBas,
            ["planlanan_bitis"] = arizaBit,
            ["durum"] = "bekliyor", ["yapan"] = "ic_ekip",
            ["sorumlu_id"] = c.Personel["tolga"],
            ["aciklama"] = "DMX girişi arızalı; konnektör değişecek."
        }));
        // geçmiş temizlik/yıkama ve onarımlar tamamlanır
        foreach (Kayit y in app.Listele("bakim", new Kosul { ["tur"] = "temizlik_yikama", ["baslangic <"] = T(-20) }))
            Zaman(Cevir.Tarih(y["planlanan_bitis"])!.Value.AddHours(15), () => app.Kaydet("bakim", new Kayit
            {
                ["durum"] = "tamamlandi", ["yapan"] = "dis_servis", ["servis_firma"] = "Ege Endüstriyel Yıkama",
                ["maliyet"] = y.Tam("adet") * 9, ["gercek_bitis"] = y["planlanan_bitis"],
                ["sonuc"] = y.Tam("adet") >= 25 ? "kismi_hurda" : "kullanima_hazir",
                ["hurda_adet"] = y.Tam("adet") >= 25 ? 3 : null
            }, y.Id));
        // Like the cleaning loop above it, closes each damage repair that started more than 20
        // days ago, pinned 15 hours after its planned end date, with that date as the actual end.
        // Cleaning costs adet × 9 and becomes kismi_hurda with 3 scrapped once adet reaches 25, so
        // 30 pieces give 270 and 10 pieces give 90, ready for use. Repairs cost a flat 300.
        // Cevir.Tarih must return a value or the ! operator throws.
        foreach (Kayit y in app.Listele("bakim", new Kosul { ["tur"] = "hasar_onarim", ["baslangic <"] = T(-20) }))
            Zaman(Cevir.Tarih(y["planlanan_bitis"])!.Value.AddHours(15), () => app.Kaydet("bakim", new Kayit
            {
                ["durum"] = "tamamlandi", ["maliyet"] = 300, ["sonuc"] = "kullanima_hazir",
                ["gercek_bitis"] = y["planlanan_bitis"]
            }, y.Id));
    }
}
