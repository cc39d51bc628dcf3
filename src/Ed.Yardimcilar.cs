using System.Globalization;
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// Biçim ve tarih yardımcıları, ayar / rol denetimleri, durum kümeleri, sistem kaydı, fiyat ve
/// toplam hesabı, görev planı kuralları.
/// </summary>
public static partial class Ed
{
    public sealed partial record TeminatHesabi(decimal Bakiye, decimal Mahsup, decimal Iade, decimal KalanFark, List<Kayit> MahsupKayitlari);

    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---------- Durum ve alan kümeleri ----------
    public static readonly string[] KesinDurumlar = { "kesin", "hazirlaniyor", "sevk_edildi", "sahada", "donus_bekleniyor" };
    public static readonly string[] AktifDurumlar = { "opsiyon", "kesin", "hazirlaniyor", "sevk_edildi", "sahada", "donus_bekleniyor" };
    public static readonly string[] OtomatikDurumlar = { "hazirlaniyor", "sevk_edildi", "sahada", "donus_bekleniyor", "donus_tamam", "kapandi" };
    public static readonly string[] SevkSonrasi = { "sevk_edildi", "sahada", "donus_bekleniyor", "donus_tamam", "kapandi" };
    public static readonly string[] CikisTurleri = { "iade", "teminat_iade", "alt_kiralama_odemesi" };
    public static readonly string[] HizmetKalemleri = { "nakliye", "hizmet_kurulum", "teknik_personel" };
    public static readonly string[] TarihAlanlari = { "kurulum_bas", "etkinlik_bas", "etkinlik_bit", "sokum_bit" };
    public static readonly string[] KalemHesapAlanlari = { "aciklama", "gun", "birim_gunluk_fiyat", "gun_carpani", "iskonto_orani", "kdv_orani", "tutar" };

    // ---------- Sistem kaydı ----------
    /// <summary>Bu iş parçacığında sistem kaydı sürerken true (iç içe çağrılar sayılır).</summary>
    public static bool Sistem => _bayrak != null && _bayrak.TryGetValue("sistem", out var n) && n > 0;

    public static void SistemOlarak(Action islem)
    {
        _bayrak ??= new Dictionary<string, int>();
        _bayrak["sistem"] = _bayrak.GetValueOrDefault("sistem") + 1;
        try { islem(); }
        finally { _bayrak["sistem"]--; }
    }

    /// <summary>Kancalarıyla normal kayıt; kullanıcı kuralları atlansın diye sistem kipinde çalışır.</summary>
    public static long SistemKaydet(Uygulama app, string tablo, long id, Kayit veri)
    {
        long sonuc = 0;
        SistemOlarak(() => sonuc = app.Kaydet(tablo, veri, id));
        return sonuc;
    }

    // ---------- Kayıt, ayar, rol ----------
    /// <summary>Kayıt; id boş, sıfır ya da sayı değilse null.</summary>
    public static Kayit? Bul(Uygulama app, string tablo, object? id)
    {
        long n = Cevir.Bos(id) ? 0 : Cevir.Tam(id);
        return n > 0 ? app.Bul(tablo, n) : null;
    }

    /// <summary>Kaydın görünen adı; id boşsa ya da kayıt yoksa boş.</summary>
    public static string Ad(Uygulama app, string tablo, object? id) => Bul(app, tablo, id) is { } k ? app.GorunumAdi(tablo, k.Id) : "";

    /// <summary>Sektör ayarları "sektor_" + anahtar altında tutulur; eksik ya da okunamayan değer varsayılanı verir.</summary>
    public static decimal AyarD(Uygulama app, string anahtar, decimal varsayilan)
        => decimal.TryParse(Metin(app.Ayar("sektor_" + anahtar, null)).Replace(',', '.'), NumberStyles.Number, Inv, out var d) ? d : varsayilan;

    public static long AyarT(Uygulama app, string anahtar, long varsayilan) => (long)AyarD(app, anahtar, varsayilan);

    public static bool AyarB(Uygulama app, string anahtar, bool varsayilan = false)
    {
        string s = Metin(app.Ayar("sektor_" + anahtar, null)).ToLowerInvariant();
        return s.Length == 0 ? varsayilan : s is "1" or "true" or "evet";
    }

    public static bool RolMu(Uygulama app, string rol) => app.Kimlik.Kullanici?.Metin("rol") == rol;

    /// <summary>Yönetici ya da oturum açmış kullanıcı yok (demo yükleme, arka plan işleri).</summary>
    public static bool Yetkili(Uygulama app) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;

    /// <summary>Depo ve saha ekibi tutarları görmez.</summary>
    public static bool FiyatGorur(Uygulama app) => !RolMu(app, "depo") && !RolMu(app, "saha_ekip");

    public static bool MaliyetGorur(Uygulama app) => Yetkili(app) || RolMu(app, "muhasebe");

    /// <summary>Oturumdaki kullanıcıya bağlı personel kartı; yoksa 0.</summary>
    public static long OturumPersoneli(Uygulama app) => app.Kimlik.Kullanici is { } u
        ? app.Db.DegerTam("SELECT `id` FROM `personel` WHERE `kullanici_id` = ? ORDER BY `id` LIMIT 1", u.Id) : 0;

    // ---------- Biçim ----------
    public static string Metin(object? deger) => Cevir.Metin(deger).Trim();

    public static string Para(object? tutar) => Tr.ParaBicim(SayiOku(tutar), "₺");

    /// <summary>Kutucuklar için kısa para: 1.250.000 → "1,25 Mn ₺", 85.000 → "85 B ₺".</summary>
    public static string KisaPara(decimal tutar) => Math.Abs(tutar) >= 1_000_000 ? Tr.SayiBicim(Yuvarla(tutar / 1_000_000, 2), 2) + " Mn ₺"
        : Math.Abs(tutar) >= 1_000 ? Tr.SayiBicim(Yuvarla(tutar / 1_000, 0), 0) + " B ₺" : Para(tutar);

    public static string Kg(object? kg)
    {
        decimal d = Yuvarla(SayiOku(kg), 1);
        return Tr.SayiBicim(d, d % 1 == 0 ? 0 : 1) + " kg";
    }

    public static string Yuzde(decimal oran, int basamak) => "%" + Tr.SayiBicim(oran, basamak);

    public static decimal Yuvarla(decimal deger, int basamak) => Math.Round(deger, basamak, MidpointRounding.AwayFromZero);

    /// <summary>wa.me bağlantısı; 05… ya da 5… diye yazılan Türk numarasına 90 ülke kodu eklenir.</summary>
    public static string WhatsApp(string telefon, string metin)
    {
        string no = new string(Metin(telefon).Where(char.IsDigit).ToArray());
        if (no.StartsWith('0')) no = "90" + no[1..];
        else if (no.Length == 10 && no.StartsWith('5')) no = "90" + no;
        return "https://wa.me/" + no + "?text=" + Uri.EscapeDataString(metin ?? "");
    }

    static decimal SayiOku(object? v) => v switch
    {
        null or DBNull => 0,
        decimal d => d,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out var d) ? d : 0,
        IConvertible c => Convert.ToDecimal(c, Inv),
        _ => 0
    };

    // ---------- Tarih ----------
    /// <summary>Tarih ya da zaman damgasının yyyy-MM-dd kısmı; boş ya da okunamazsa "".</summary>
    public static string Gun(object? deger)
    {
        if (deger is DateTime t) return t.ToString("yyyy-MM-dd", Inv);
        string s = Metin(deger);
        return s.Length >= 10 && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out _) ? s[..10] : "";
    }

    public static string GunEkle(string tarih, int gun)
    {
        string g = Gun(tarih);
        if (g.Length == 0) return "";
        DateTime d = DateTime.ParseExact(g, "yyyy-MM-dd", Inv);
        // The open end (9999-12-31) stays where it is instead of running past the calendar.
        return (gun > 0 ? (DateTime.MaxValue - d).TotalDays > gun : (d - DateTime.MinValue).TotalDays >= -gun)
            ? d.AddDays(gun).ToString("yyyy-MM-dd", Inv) : g;
    }

    public static string GunOnce(int gun) => GunEkle(Tr.Bugun(), -gun);

    /// <summary>Düz ordinal karşılaştırma; iki değer de aynı sıralanabilir biçimde olmalı.</summary>
    public static bool Once(string a, string b) => string.CompareOrdinal(a, b) < 0;

    static DateTime? ZamanOku(object? v)
    {
        if (v is DateTime t) return t;
        return DateTime.TryParseExact(Metin(v), new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss" }, Inv, DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>Zaman damgası artı saat, yyyy-MM-dd HH:mm:ss olarak; boş ya da okunamayan girdi "" verir.</summary>
    public static string SaatEkle(object? tarihSaat, double saat)
        => ZamanOku(tarihSaat) is { } t ? t.AddHours(saat).ToString("yyyy-MM-dd HH:mm:ss", Inv) : "";

    /// <summary>"9", "9:30", "09.30" ya da "0930" gibi yazılan saat HH:mm olarak; saat değilse null.</summary>
    public static string? SaatCoz(string? metin)
    {
        string s = Metin(metin).Replace('.', ':');
        string[] p = s.Contains(':') ? s.Split(':') : s.Length <= 2 ? new[] { s, "0" } : new[] { s[..^2], s[^2..] };
        return p.Length == 2 && int.TryParse(p[0], NumberStyles.None, Inv, out int sa) && int.TryParse(p[1], NumberStyles.None, Inv, out int dk)
            && sa <= 23 && dk <= 59 ? $"{sa:00}:{dk:00}" : null;
    }

    /// <summary>Günün içinde olduğu haftanın pazartesisi.</summary>
    public static string HaftaBasi(string gun)
    {
        string g = Gun(gun);
        if (g.Length == 0) return "";
        DateTime d = DateTime.ParseExact(g, "yyyy-MM-dd", Inv);
        return d.AddDays(-(((int)d.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>Aynı biçimdeki iki değerden erken (ya da geç) olanı; biri boşsa diğeri.</summary>
    public static string En(string a, string b, bool enErken = true)
    {
        if (string.IsNullOrEmpty(a)) return b;
        if (string.IsNullOrEmpty(b)) return a;
        return (string.CompareOrdinal(a, b) <= 0) == enErken ? a : b;
    }

    // ---------- Fiyat ve toplamlar ----------
    /// <summary>
    /// İlk gün tam, her ek gün %ekGunOrani; hafta en çok haftalikCarpan gün sayılır, tam haftalardan
    /// sonraki günler yine tam günle başlar. 50 ve 3 ile: 3 gün 2.0, 7 gün 3.0, 10 gün 5.0.
    /// </summary>
    public static decimal GunCarpani(long gun, decimal ekGunOrani, decimal haftalikCarpan)
    {
        if (gun <= 0) return 0;
        long kalan = gun % 7;
        return gun / 7 * haftalikCarpan + (kalan > 0 ? Math.Min(haftalikCarpan, 1 + (kalan - 1) * ekGunOrani / 100) : 0);
    }

    public static decimal GunCarpani(Uygulama app, long gun) => GunCarpani(gun, AyarD(app, "ek_gun_orani", 50), AyarD(app, "haftalik_carpan", 3));

    /// <summary>Başlangıçtan bitişe dahil etkinlik günleri (kurulum ve söküm sayılmaz), en az 1.</summary>
    public static long KiraGun(Uygulama app, Kayit belge)
    {
        string bas = Gun(belge["etkinlik_bas"]), bit = Gun(belge["etkinlik_bit"]);
        if (bas.Length == 0 || bit.Length == 0) (bas, bit) = (Gun(belge["kurulum_bas"]), Gun(belge["sokum_bit"]));
        if (bas.Length == 0 || bit.Length == 0) return 1;
        return Math.Max(1, (long)(DateTime.ParseExact(bit, "yyyy-MM-dd", Inv) - DateTime.ParseExact(bas, "yyyy-MM-dd", Inv)).TotalDays + 1);
    }

    /// <summary>
    /// Kalemin fiyatlanmış kopyası. Kalemdeki fiyat, iskonto ve KDV korunur; yoksa ürün fiyatı (ajans müşterisine
    /// ajans fiyatı), set fiyatı, müşteri iskontosu, ürün ya da ayar KDV'si uygulanır. Ürün ve set kalemleri belgenin
    /// kira gününü, hizmet kalemleri kendi gününü (varsayılan 1) alır; ürün kalemi asgari kira bedelinin altına düşmez.
    /// </summary>
    public static Kayit KalemHazirla(Uygulama app, Kayit kalem, Kayit? musteri, long gun)
    {
        var s = kalem.Kopya();
        string tur = s.Metin("kalem_turu");
        var urun = tur is "urun" or "alt_kiralama" ? Bul(app, "urun", s["urun_id"]) : null;
        var set = tur == "set" ? Bul(app, "set_paket", s["set_paket_id"]) : null;
        if (Metin(s["aciklama"]).Length == 0) s["aciklama"] = urun?.Metin("ad") ?? set?.Metin("ad") ?? "";
        long g = HizmetKalemleri.Contains(tur) ? Math.Max(1, s.Tam("gun")) : gun > 0 ? gun : Math.Max(1, s.Tam("gun"));
        decimal fiyat = s.Ondalik("birim_gunluk_fiyat");
        if (fiyat <= 0 && urun != null)
            fiyat = musteri?.Metin("fiyat_grubu") == "ajans_meslektas" && urun.Ondalik("ajans_fiyati") > 0 ? urun.Ondalik("ajans_fiyati") : urun.Ondalik("gunluk_fiyat");
        if (fiyat <= 0 && set != null) fiyat = SetFiyati(app, set);
        decimal iskonto = Cevir.Bos(s["iskonto_orani"]) ? musteri?.Ondalik("iskonto_orani") ?? 0 : s.Ondalik("iskonto_orani");
        decimal carpan = s.Ondalik("carpan_elle") > 0 ? s.Ondalik("carpan_elle")
            : GunCarpani(g, Cevir.Bos(s["ek_gun_orani"]) ? AyarD(app, "ek_gun_orani", 50) : s.Ondalik("ek_gun_orani"),
                Cevir.Bos(s["haftalik_carpan"]) ? AyarD(app, "haftalik_carpan", 3) : s.Ondalik("haftalik_carpan"));
        decimal kdv = !Cevir.Bos(s["kdv_orani"]) ? s.Ondalik("kdv_orani")
            : urun != null && !Cevir.Bos(urun["kdv_orani"]) ? urun.Ondalik("kdv_orani") : AyarD(app, "kdv_orani", 20);
        decimal tutar = Yuvarla(s.Tam("adet") * fiyat * carpan * (1 - iskonto / 100), 2);
        if (urun != null && s.Tam("adet") > 0) tutar = Math.Max(tutar, urun.Ondalik("min_kira_bedeli"));
        s["gun"] = g;
        s["birim_gunluk_fiyat"] = fiyat;
        s["gun_carpani"] = carpan;
        s["iskonto_orani"] = iskonto;
        s["kdv_orani"] = kdv;
        s["tutar"] = tutar;
        return s;
    }

    /// <summary>Yalnızca gerçekten değişen alanları (sayılar değerce karşılaştırılır) doğrudan tabloya yazar; kaydet kancaları yeniden çalışmaz.</summary>
    public static void KalemYaz(Uygulama app, string tablo, Kayit ham, Kayit veri, IEnumerable<string> alanlar)
    {
        var fark = new Kayit();
        bool degisti = false;
        foreach (string a in alanlar.Distinct())
        {
            object? eski = ham[a], yeni = veri[a];
            bool ayni = eski is not (null or string) && yeni is not (null or string) ? SayiOku(eski) == SayiOku(yeni) : Metin(eski) == Metin(yeni);
            if (ayni) continue;
            fark[a] = yeni;
            degisti = true;
        }
        if (degisti) app.Db.Guncelle(tablo, fark, ham.Id);
    }

    /// <summary>
    /// Genel iskonto öncesi kalem toplamı ve iskonto sonrası KDV, toplamda bir kez yuvarlanır. GenelToplam ile birlikte
    /// şema formüllerine uyar: iskonto_tutari = round(ara × oran / 100, 2), genel_toplam = ara_toplam − iskonto_tutari + kdv_tutari.
    /// </summary>
    public static (decimal Ara, decimal Kdv) Toplamlar(IEnumerable<Kayit> kalemler, decimal genelIskontoOrani)
    {
        var liste = kalemler.ToList();
        return (Yuvarla(liste.Sum(s => s.Ondalik("tutar")), 2),
            Yuvarla(liste.Sum(s => s.Ondalik("tutar") * (1 - genelIskontoOrani / 100) * s.Ondalik("kdv_orani") / 100), 2));
    }

    public static decimal GenelToplam(decimal ara, decimal genelIskontoOrani, decimal kdv) => Yuvarla(ara - Yuvarla(ara * genelIskontoOrani / 100, 2) + kdv, 2);

    /// <summary>Günlük set fiyatı: sabit modda sabit fiyat, değilse hesaplanan (kayıtlı değilse yeniden hesaplanır).</summary>
    public static decimal SetFiyati(Uygulama app, Kayit set)
    {
        if (set.Metin("fiyat_modu") == "sabit" && set.Ondalik("set_gunluk_fiyat") > 0) return set.Ondalik("set_gunluk_fiyat");
        return set.Ondalik("hesaplanan_gunluk_fiyat") > 0 ? set.Ondalik("hesaplanan_gunluk_fiyat")
            : SetHesaplananFiyat(app, app.Kalemler("set_paket", set.Id), set.Ondalik("set_iskonto_orani"));
    }

    /// <summary>Bileşen günlük fiyatları toplamından set iskontosu düşülür: (50 + 4 × 20) × 0.9 = 117.</summary>
    public static decimal SetHesaplananFiyat(Uygulama app, IEnumerable<Kayit> bilesenler, decimal iskontoOrani)
        => Yuvarla(bilesenler.Sum(b => b.Tam("adet") * (Bul(app, "urun", b["urun_id"])?.Ondalik("gunluk_fiyat") ?? 0)) * (1 - iskontoOrani / 100), 2);

    // ---------- Görev planı ----------
    /// <summary>
    /// Ürün adetlerinin kurulum (ya da söküm) dakikalarından iş dakikası, verim katsayısıyla kişi-saat ve son saate
    /// yetişip yetişmediği: kurulumda etkinlikten 2 saat önce, sökümde söküm bitişi. Önerilen ekip işi bu aralığa sığdırır.
    /// </summary>
    public static KurulumTahmini KurulumSuresi(Uygulama app, Kayit kr, string tur, string baslangic, long ekip)
    {
        string alan = tur == "sokum" ? "sokum_dk" : "kurulum_dk";
        long isDk = UrunIhtiyaci(app, app.Kalemler("kiralama", kr.Id)).Sum(kv => kv.Value * (app.Bul("urun", kv.Key)?.Tam(alan) ?? 0));
        decimal kisiSaat = isDk / 60m * AyarD(app, "verim_katsayisi", 1.15m);
        ekip = Math.Max(1, ekip);
        decimal sure = Yuvarla(kisiSaat / ekip, 1);
        var son = ZamanOku(tur == "sokum" ? kr["sokum_bit"] : SaatEkle(kr["etkinlik_bas"], -2));
        var bas = ZamanOku(baslangic);
        if (son == null || bas == null) return new KurulumTahmini(isDk, sure, false, ekip);
        decimal pencere = (decimal)(son.Value - bas.Value).TotalHours;
        return new KurulumTahmini(isDk, sure, pencere <= 0 || sure > pencere, pencere > 0 ? Math.Max(1, (long)Math.Ceiling(kisiSaat / pencere)) : ekip);
    }

    /// <summary>
    /// Görev kaydet kuralları: bitiş başlangıçtan sonra, mekan kiralamadan, muayenesi ya da sigortası bitmiş araç reddedilir,
    /// araç/personel çakışması yönetici zorla atamadıkça reddedilir (atarsa uyarilar'a yazılır), ekip sayısı, uyarısıyla
    /// kurulum tahmini ve mesai saati.
    /// </summary>
    public static Kayit GorevOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        string bas = k.Metin("baslangic"), bit = k.Metin("bitis");
        if (bas.Length > 0 && bit.Length > 0 && !Once(bas, bit)) throw new DogrulamaHatasi("bitis", "Bitiş başlangıçtan sonra olmalı.");
        var kr = Bul(app, "kiralama", k["kiralama_id"]);
        if (kr != null && Cevir.Bos(k["mekan_id"])) k["mekan_id"] = kr["mekan_id"];
        var kisiler = (kalemler ?? (eski != null ? app.Kalemler("gorev_plani", eski.Id) : new List<Kayit>()))
            .Select(e => e.Tam("personel_id")).Append(k.Tam("ekip_lideri_id")).Where(x => x > 0).Distinct().ToList();
        k["ekip_sayisi"] = kisiler.Count;
        var uyarilar = new List<string>();
        // Vehicle documents and clashes block only a save that sets the assignment; saving a task as
        // it stands (a status or field update) keeps a clash as a warning.
        bool atama = eski == null || kalemler != null || new[] { "baslangic", "bitis", "arac_id", "ekip_lideri_id", "zorla_atandi" }.Any(a => k.ContainsKey(a) && Metin(k[a]) != Metin(eski?[a]));
        if (k.Metin("durum") != "iptal")
        {
            var arac = Bul(app, "arac", k["arac_id"]);
            foreach (var (alan, ad) in new[] { ("muayene_bitis", "muayenesi"), ("trafik_sigortasi_bitis", "trafik sigortası") })
                if (atama && arac != null && Gun(arac[alan]).Length == 10 && Once(Gun(arac[alan]), Tr.Bugun()))
                    throw new Hata($"{arac.Metin("plaka")} aracının {ad} {Tr.TarihBicim(arac[alan])} tarihinde bitmiş; araç atanamaz.");
            // Other live tasks that strictly overlap; touching ends do not clash.
            var cakismalar = new List<string>();
            foreach (var o in app.Db.Satirlar("SELECT * FROM `gorev_plani` WHERE `id` != ? AND `durum` != 'iptal' AND `baslangic` < ? AND `bitis` > ?", k.Id, bit, bas))
            {
                if (arac != null && o.Tam("arac_id") == arac.Id) cakismalar.Add($"Araç çakışması: {arac.Metin("plaka")} — {o.Metin("gorev_no")}");
                var ortak = app.Kalemler("gorev_plani", o.Id).Select(e => e.Tam("personel_id")).Append(o.Tam("ekip_lideri_id")).Where(kisiler.Contains).Distinct();
                cakismalar.AddRange(ortak.Select(p => $"Personel çakışması: {Ad(app, "personel", p)} — {o.Metin("gorev_no")}"));
            }
            if (cakismalar.Count > 0 && atama && !k.Bool("zorla_atandi")) throw new Hata(string.Join("\n", cakismalar));
            if (cakismalar.Count > 0 && atama && !Yetkili(app)) throw new Hata("Çakışmaya rağmen atamayı yalnızca yönetici yapabilir.\n" + string.Join("\n", cakismalar));
            if (cakismalar.Count > 0) uyarilar.Add((k.Bool("zorla_atandi") ? "Zorla atandı: " : "") + string.Join("; ", cakismalar));
        }
        string tur = k.Metin("tur");
        if (kr != null && tur is "kurulum" or "sokum")
        {
            var tahmin = KurulumSuresi(app, kr, tur, bas, Math.Max(1, kisiler.Count));
            k["tahmini_sure_saat"] = tahmin.SureSaat;
            if (tahmin.Yetismez)
                uyarilar.Add($"{(tur == "sokum" ? "Söküm bitiş saatine" : "Kurulum etkinliğe")} yetişmeyebilir ({Tr.SayiBicim(tahmin.SureSaat, 1)} saat); önerilen ekip {tahmin.OnerilenEkip} kişi");
        }
        if (ZamanOku(k["gercek_baslangic"]) is { } gb && ZamanOku(k["gercek_bitis"]) is { } gs && gs > gb)
            k["mesai_saat"] = Yuvarla((decimal)(gs - gb).TotalHours, 2);
        k["uyarilar"] = uyarilar.Count == 0 ? null : string.Join("\n", uyarilar);
        return k;
    }

    /// <summary>Yeni zorla atamayı kayda geçirir; tamamlanan görevin bitiş km'sini araca taşır.</summary>
    public static void GorevSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        static string Zorla(Kayit? x) => x?.Metin("uyarilar").Split('\n').FirstOrDefault(s => s.StartsWith("Zorla atandı", StringComparison.Ordinal)) ?? "";
        if (Zorla(k).Length > 0 && Zorla(k) != Zorla(eski))
            app.KayitEkle("zorla_atama", "gorev_plani", k.Id, k.Metin("gorev_no") + " · " + Zorla(k));
        if (k.Metin("durum") == "tamamlandi" && Bul(app, "arac", k["arac_id"]) is { } arac && k.Tam("km_bitis") > arac.Tam("km"))
            app.Db.Guncelle("arac", new Kayit { ["km"] = k.Tam("km_bitis") }, arac.Id);
    }

    /// <summary>Saha ekibi yalnızca lideri olduğu ya da içinde çalıştığı görevleri görür; diğer rollere ek koşul yok.</summary>
    public static Kosul? GorevListeKosulu(Uygulama app)
    {
        if (!RolMu(app, "saha_ekip")) return null;
        long p = OturumPersoneli(app);
        var ids = p == 0 ? new List<long>() : app.Db.KolonTam("SELECT `id` FROM `gorev_plani` WHERE `ekip_lideri_id` = ? OR `id` IN (SELECT `gorev_plani_id` FROM `gorev_ekip` WHERE `personel_id` = ?)", p, p);
        return new Kosul { ["id"] = ids.DefaultIfEmpty(0).ToArray() };
    }
}
