using System.Text.RegularExpressions;
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// Müsaitlik ve stok blokları, dönüş işleme, süresi dolan opsiyonlar ve zamanlı işler.
/// </summary>
public static partial class Ed
{
    /// <summary>Kiralamanın kendisi için yazdığı rezervasyon blokları; kayıp, onarım ve alt kiralama blokları ayrı kaynaklardır.</summary>
    static readonly string[] KiralamaKaynaklari = { "kiralama_opsiyon", "kiralama_kesin" };

    /// <summary>
    /// [bas, bit] içinde en dar gündeki müsaitlik: kullanılabilir stok − stok düşen aktif bloklar + stok ekleyen aktif bloklar.
    /// Yalnız kesin kipinde opsiyon blokları sayılmaz; haricKiralama yalnızca o kiralamanın kendi rezervasyon bloklarını
    /// dışarıda bırakır, alt kiralama, kayıp ya da onarım bloklarını asla.
    /// </summary>
    public static MusaitlikSonucu Musait(Uygulama app, long urunId, string bas, string bit, bool kesinMi = false, long haricKiralama = 0)
    {
        bas = Gun(bas);
        bit = Gun(bit);
        if (bas.Length == 0) bas = bit.Length == 0 ? Tr.Bugun() : bit;
        if (bit.Length == 0) bit = bas;
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        long stok = KullanilabilirStok(app, urunId);
        var bloklar = Bloklar(app, urunId, bas, bit)
            .Where(b => !(kesinMi && b.Kaynak == "kiralama_opsiyon")
                && !(haricKiralama > 0 && b.Kiralama == haricKiralama && KiralamaKaynaklari.Contains(b.Kaynak)))
            .ToList();
        // The total only changes on the day a block starts or the day after an adding block ends,
        // so those days (and the first day) are enough; the earliest of the narrowest days wins.
        var gunler = bloklar.Select(b => b.Bas)
            .Concat(bloklar.Where(b => b.Yon == "ekleyen" && string.CompareOrdinal(b.Bit, bit) < 0).Select(b => GunEkle(b.Bit, 1)))
            .Where(g => string.CompareOrdinal(g, bas) > 0 && string.CompareOrdinal(g, bit) <= 0)
            .Append(bas).Distinct().OrderBy(g => g, StringComparer.Ordinal);
        MusaitlikSonucu? enDar = null;
        foreach (var g in gunler)
        {
            var (dusen, ekleyen) = GunToplami(bloklar, g);
            if (enDar == null || stok - dusen + ekleyen < enDar.Musait) enDar = new MusaitlikSonucu(stok, stok - dusen + ekleyen, g, dusen, ekleyen);
        }
        return enDar!;
    }

    static bool Kapsar(Blok b, string gun) => string.CompareOrdinal(b.Bas, gun) <= 0 && string.CompareOrdinal(gun, b.Bit) <= 0;

    static (long Dusen, long Ekleyen) GunToplami(IEnumerable<Blok> bloklar, string gun)
    {
        var gunun = bloklar.Where(b => Kapsar(b, gun)).ToList();
        return (gunun.Where(b => b.Yon != "ekleyen").Sum(b => b.Adet), gunun.Where(b => b.Yon == "ekleyen").Sum(b => b.Adet));
    }

    /// <summary>Ürünün [bas, bit] ile kesişen aktif blokları; iki yön ve tüm kaynaklar.</summary>
    public static List<Blok> Bloklar(Uygulama app, long urunId, string bas, string bit)
        => app.Db.Satirlar("SELECT * FROM `stok_blok` WHERE `urun_id` = ? AND `aktif` = 1 AND `baslangic` <= ? AND `bitis` >= ? ORDER BY `baslangic`, `id`", urunId, bit, bas)
            .Select(r => new Blok(r.Id, r.Metin("kaynak_turu"), r.Metin("yon"), r.Metin("baslangic"), r.Metin("bitis"), r.Tam("adet"),
                r.Tam("kiralama_id"), r.Tam("bakim_id"), r.Tam("alt_kiralama_id"), r.Tam("hasar_kayip_id")))
            .ToList();

    /// <summary>Verilen her gün için bir hücre: opsiyonlu ve yalnız kesin müsaitlik, günü bakım ya da opsiyon kaplıyor mu.</summary>
    public static List<GunHucresi> GunlukMusait(Uygulama app, long urunId, IEnumerable<string> gunler)
    {
        var liste = gunler.Select(g => Gun(g)).ToList();
        if (liste.Count == 0) return new List<GunHucresi>();
        long stok = KullanilabilirStok(app, urunId);
        // One query for the whole window; every day is then counted in memory.
        var bloklar = Bloklar(app, urunId, liste.Min(StringComparer.Ordinal)!, liste.Max(StringComparer.Ordinal)!);
        var kesinler = bloklar.Where(b => b.Kaynak != "kiralama_opsiyon").ToList();
        return liste.Select(g =>
        {
            var (dusen, ekleyen) = GunToplami(bloklar, g);
            var (kDusen, kEkleyen) = GunToplami(kesinler, g);
            return new GunHucresi(g, stok - dusen + ekleyen, stok - kDusen + kEkleyen,
                bloklar.Any(b => b.Yon != "ekleyen" && b.Kaynak is "bakim" or "temizlik" or "hasar" && Kapsar(b, g)),
                bloklar.Any(b => b.Kaynak == "kiralama_opsiyon" && Kapsar(b, g)));
        }).ToList();
    }

    /// <summary>Set müsaitliği: her bileşen boş adet / set başına adet verir; seti en kıt zorunlu bileşen sınırlar (zorunlu yoksa tüm bileşenler).</summary>
    public static SetMusaitlikSonucu SetMusait(Uygulama app, long setId, string bas, string bit, bool kesinMi = false, long haricKiralama = 0)
    {
        var bilesenler = app.Kalemler("set_paket", setId).Where(b => b.Tam("urun_id") > 0).Select(b =>
        {
            var m = Musait(app, b.Tam("urun_id"), bas, bit, kesinMi, haricKiralama);
            return new SetBileseniMusaitligi(b.Tam("urun_id"), b.Tam("adet"), b.Bool("zorunlu"), m, Math.Max(0, m.Musait) / Math.Max(1, b.Tam("adet")));
        }).ToList();
        var sayilan = bilesenler.Any(b => b.Zorunlu) ? bilesenler.Where(b => b.Zorunlu) : bilesenler;
        var sinirlayan = sayilan.MinBy(b => b.SetKarsiligi);
        return new SetMusaitlikSonucu(sinirlayan?.SetKarsiligi ?? 0, sinirlayan?.Urun ?? 0, bilesenler);
    }

    /// <summary>
    /// Belgenin ürünü tuttuğu günler: depo çıkışı eksi ürünün hazırlık günlerinden depo dönüşü artı temizlik günlerine.
    /// Teklif ve taslakta plan alanı yoktur; kurulum/söküm saatlerinden varsayılanlar, sonra etkinlik günleri, sonra bugün alınır.
    /// </summary>
    public static (string Bas, string Bit) BlokDonemi(Uygulama app, Kayit belge, Kayit? urun = null)
    {
        var cikis = Gun(Cevir.Bos(belge["depo_cikis_plan"]) ? VarsayilanCikis(app, belge) : belge["depo_cikis_plan"]);
        var donus = Gun(Cevir.Bos(belge["depo_donus_plan"]) ? VarsayilanDonus(app, belge) : belge["depo_donus_plan"]);
        if (cikis.Length == 0) cikis = Gun(belge["etkinlik_bas"]);
        if (donus.Length == 0) donus = Gun(belge["etkinlik_bit"]);
        if (cikis.Length == 0) cikis = donus.Length > 0 ? donus : Tr.Bugun();
        if (donus.Length == 0) donus = cikis;
        return (GunEkle(cikis, -(int)(urun?.Tam("hazirlik_gun") ?? 0)), GunEkle(donus, (int)(urun?.Tam("temizlik_gun") ?? 0)));
    }

    /// <summary>Varsayılan depo çıkışı: kurulum başlangıcı eksi mekana yol süresi.</summary>
    public static string VarsayilanCikis(Uygulama app, Kayit k) => SaatEkle(k["kurulum_bas"], -YolSaati(app, k));

    /// <summary>Varsayılan depo dönüşü: söküm bitişi artı mekandan dönüş yol süresi.</summary>
    public static string VarsayilanDonus(Uygulama app, Kayit k) => SaatEkle(k["sokum_bit"], YolSaati(app, k));

    /// <summary>Ortalama yol hızıyla mekan mesafesi, yarım saate yukarı yuvarlanır, en az bir saat; mekan yoksa bir saat. Örn. 60 km/sa ile 85 km 1.5 saat.</summary>
    static double YolSaati(Uygulama app, Kayit k)
    {
        decimal km = Bul(app, "mekan", k["mekan_id"])?.Ondalik("depodan_mesafe_km") ?? 0;
        return Math.Max(1, Math.Ceiling((double)(km / Math.Max(1, AyarD(app, "ortalama_hiz_kmh", 60))) * 2) / 2);
    }

    /// <summary>
    /// Kiralamanın kendi rezervasyon bloklarını kayıtlı kalemlerinden yeniden kurar: opsiyondayken opsiyon, kesin durumlarda
    /// kesin blok. Dönen, kapanan ve iptal kiralamaların blokları silinmez, pasifleşir; kullanım raporları sonradan okur.
    /// </summary>
    public static void KiralamaBloklari(Uygulama app, long kiralamaId)
    {
        var k = app.Bul("kiralama", kiralamaId);
        if (k == null) return;
        string durum = k.Metin("durum");
        string? kaynak = durum == "opsiyon" ? "kiralama_opsiyon" : KesinDurumlar.Contains(durum) ? "kiralama_kesin" : null;
        if (kaynak == null)
        {
            app.Db.Sorgu("UPDATE `stok_blok` SET `aktif` = 0 WHERE `kiralama_id` = ? AND `kaynak_turu` IN (?, ?)", kiralamaId, KiralamaKaynaklari[0], KiralamaKaynaklari[1]);
            return;
        }

        // Only the booking blocks are replaced; loss, repair and sub-rental blocks of the same
        // rental stay.
        app.Db.Sorgu("DELETE FROM `stok_blok` WHERE `kiralama_id` = ? AND `kaynak_turu` IN (?, ?)", kiralamaId, KiralamaKaynaklari[0], KiralamaKaynaklari[1]);
        foreach (var (urunId, adet) in UrunIhtiyaci(app, app.Kalemler("kiralama", kiralamaId)))
        {
            var (bas, bit) = BlokDonemi(app, k, app.Bul("urun", urunId));
            BlokEkle(app, new Kayit
            {
                ["urun_id"] = urunId, ["kaynak_turu"] = kaynak, ["yon"] = "dusen", ["kiralama_id"] = kiralamaId,
                ["baslangic"] = bas, ["bitis"] = bit, ["adet"] = adet, ["aciklama"] = k.Metin("kiralama_no"),
            });
        }
    }

    /// <summary>Tek aktif blok yazar: tarihler gün olarak; boş başlangıç bugün, boş bitiş başlangıç, açık bitiş olduğu gibi. Ürünsüz ya da adetsiz blok atlanır.</summary>
    public static void BlokEkle(Uygulama app, Kayit blok)
    {
        if (blok.Tam("urun_id") <= 0 || blok.Tam("adet") <= 0) return;
        string bas = Gun(blok["baslangic"]);
        if (bas.Length == 0) bas = Tr.Bugun();
        string bit = Metin(blok["bitis"]) == SonsuzTarih ? SonsuzTarih : Gun(blok["bitis"]);
        if (bit.Length == 0) bit = bas;
        object? Bag(string alan) => blok.Tam(alan) > 0 ? blok.Tam(alan) : null;
        app.Db.Sorgu(
            "INSERT INTO `stok_blok` (`urun_id`, `ekipman_birim_id`, `kaynak_turu`, `yon`, `kiralama_id`, `bakim_id`, `alt_kiralama_id`, `hasar_kayip_id`, `baslangic`, `bitis`, `adet`, `aciklama`, `aktif`) "
            + "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, 1)",
            blok.Tam("urun_id"), Bag("ekipman_birim_id"), blok.Metin("kaynak_turu"), blok.Metin("yon") == "ekleyen" ? "ekleyen" : "dusen",
            Bag("kiralama_id"), Bag("bakim_id"), Bag("alt_kiralama_id"), Bag("hasar_kayip_id"), bas, bit, blok.Tam("adet"), Metin(blok["aciklama"]));
    }

    /// <summary>Bağ sütunlarından biriyle bağlı blokları siler; istenirse yalnızca tek kaynağınkileri.</summary>
    public static void BloklariSil(Uygulama app, string alan, long id, string? kaynak = null)
    {
        // The field name is joined into the SQL text, so only letters, digits and underscore are
        // accepted, as in TeminatBakiye.
        if (alan == null || !Regex.IsMatch(alan, "^[A-Za-z0-9_]+$")) return;
        if (kaynak == null) app.Db.Sorgu("DELETE FROM `stok_blok` WHERE `" + alan + "` = ?", id);
        else app.Db.Sorgu("DELETE FROM `stok_blok` WHERE `" + alan + "` = ? AND `kaynak_turu` = ?", id, kaynak);
    }

    /// <summary>Ürün id → kalemlerin gerektirdiği adet; setler bileşenlerine açılır.</summary>
    public static Dictionary<long, long> UrunIhtiyaci(Uygulama app, IEnumerable<Kayit> kalemler)
        => Bilesenler(app, kalemler).GroupBy(b => b.Urun).ToDictionary(g => g.Key, g => g.Sum(b => b.Adet));

    /// <summary>Ürün ve alt kiralama kalemleri olduğu gibi, set kalemleri bileşen başına kalem adedi × bileşen adedi; hizmet kalemleri hiçbir şey vermez.</summary>
    public static List<Bilesen> Bilesenler(Uygulama app, IEnumerable<Kayit> kalemler)
    {
        var liste = new List<Bilesen>();
        foreach (var s in kalemler)
        {
            string tur = s.Metin("kalem_turu");
            if (tur is "urun" or "alt_kiralama" && s.Tam("urun_id") > 0)
                liste.Add(new Bilesen(s.Tam("urun_id"), s.Tam("adet"), s.Id, 0));
            else if (tur == "set" && s.Tam("set_paket_id") > 0)
                liste.AddRange(app.Kalemler("set_paket", s.Tam("set_paket_id")).Where(b => b.Tam("urun_id") > 0)
                    .Select(b => new Bilesen(b.Tam("urun_id"), s.Tam("adet") * b.Tam("adet"), s.Id, s.Tam("set_paket_id"))));
        }
        return liste;
    }

    /// <summary>
    /// Depo dönüş sevki tamamlandı: hasarlılar hasar kaydı ve onarım iş emri, kirliler temizlik iş emri, eksikler kayıp kaydı
    /// (kancası kayıp şüphesi bloğunu açar) açar; okutulan seri birimler depoya döner; açık başka dönüş yoksa kiralama donus_tamam olur.
    /// </summary>
    static void DonusIsle(Uygulama app, Kayit sevk)
    {
        long kid = sevk.Tam("kiralama_id");
        KalemAdetleriYenile(app, kid);
        string bugun = Tr.Bugun();
        string not = sevk.Metin("sevk_no") + " dönüşü";
        // Depot staff complete returns, so the records are written as system saves.
        SistemOlarak(() =>
        {
            foreach (var q in app.Kalemler("sevk", sevk.Id))
            {
                var urun = app.Bul("urun", q.Tam("urun_id"));
                if (urun == null) continue;
                // Both work orders are planned to end after the product's cleaning days (at least one);
                // staff re-plan them as needed.
                string planBitis = GunEkle(bugun, (int)Math.Max(1, urun.Tam("temizlik_gun")));
                if (q.Tam("hasarli_adet") > 0)
                {
                    long hasar = app.Kaydet("hasar_kayip", new Kayit
                    {
                        ["kiralama_id"] = kid, ["urun_id"] = urun.Id, ["tur"] = "hasar", ["adet"] = q.Tam("hasarli_adet"), ["durum"] = "tespit",
                        ["tespit_tarihi"] = Tr.Simdi(), ["tespit_yeri"] = "depo_donus", ["bedel_yontemi"] = "onarim_maliyeti", ["musteriye_yansit"] = 1, ["aciklama"] = not + ": hasarlı",
                    });
                    long bakim = app.Kaydet("bakim", new Kayit
                    {
                        ["tur"] = "hasar_onarim", ["urun_id"] = urun.Id, ["adet"] = q.Tam("hasarli_adet"), ["kiralama_id"] = kid, ["hasar_kayip_id"] = hasar,
                        ["baslangic"] = bugun, ["planlanan_bitis"] = planBitis, ["durum"] = "bekliyor", ["aciklama"] = not + ": onarım",
                    });
                    app.Db.Guncelle("hasar_kayip", new Kayit { ["bakim_id"] = bakim }, hasar);
                }

                if (q.Tam("kirli_adet") > 0)
                {
                    app.Kaydet("bakim", new Kayit
                    {
                        ["tur"] = "temizlik_yikama", ["urun_id"] = urun.Id, ["adet"] = q.Tam("kirli_adet"), ["kiralama_id"] = kid,
                        ["baslangic"] = bugun, ["planlanan_bitis"] = planBitis, ["durum"] = "bekliyor", ["aciklama"] = not + ": temizlik",
                    });
                }

                if (q.Tam("kayip_adet") > 0)
                {
                    app.Kaydet("hasar_kayip", new Kayit
                    {
                        ["kiralama_id"] = kid, ["urun_id"] = urun.Id, ["tur"] = "kayip", ["adet"] = q.Tam("kayip_adet"), ["durum"] = "tespit",
                        ["tespit_tarihi"] = Tr.Simdi(), ["tespit_yeri"] = "depo_donus", ["bedel_yontemi"] = "yenileme_bedeli", ["musteriye_yansit"] = 1, ["aciklama"] = not + ": dönmedi",
                    });
                }

                // Returns do not change unit states while scanning, so the units scanned back on
                // this shipment return to the depot here; units not scanned stay on site and become
                // loss candidates at closing.
                foreach (string kod in Kodlar(q))
                    app.Db.Sorgu("UPDATE `ekipman_birim` SET `durum` = 'depoda', `guncelleme` = ? WHERE `barkod` = ? AND `son_kiralama_id` = ? AND `durum` = 'sahada'", Tr.Simdi(), kod, kid);
                SeriStokYenile(app, urun.Id);
            }
        });

        // As in CikisIsle, this shipment is left out of the count and a delivered one is no longer
        // open.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk` WHERE `kiralama_id` = ? AND `tur` = 'depo_donus' AND `durum` IN ('planlandi','hazirlaniyor','okutma_tamam','yolda') AND `id` != ?", kid, sevk.Id) == 0
            && Bul(app, "kiralama", kid) is { } k && k.Metin("durum") is "sevk_edildi" or "sahada" or "donus_bekleniyor")
            DurumIlerlet(app, kid, "donus_tamam", "dönüş sevkleri tamamlandı");
    }

    /// <summary>Kiralamayla çıkıp hâlâ sahada olan seri tekil birimler.</summary>
    public static List<Kayit> KayipAdaylari(Uygulama app, long kiralamaId)
        => app.Db.Satirlar("SELECT * FROM `ekipman_birim` WHERE `son_kiralama_id` = ? AND `durum` = 'sahada' AND `birim_tipi` = 'tekil' ORDER BY `id`", kiralamaId);

    /// <summary>Süresi geçen opsiyonları iptal eder; bloklarını ardından KiralamaSonra pasifleştirir. İptal sayısını döndürür.</summary>
    public static int OpsiyonlariDusur(Uygulama app)
    {
        int sayi = 0;
        foreach (long id in app.Db.KolonTam("SELECT `id` FROM `kiralama` WHERE `durum` = 'opsiyon' AND COALESCE(`opsiyon_bitis`,'') != '' AND `opsiyon_bitis` < ? ORDER BY `id`", Tr.Simdi()))
        {
            var k = app.Bul("kiralama", id);
            if (k == null) continue;
            app.Db.Islem(() =>
            {
                SistemKaydet(app, "kiralama", id, new Kayit { ["durum"] = "iptal", ["iptal_nedeni"] = "opsiyon süresi doldu" });
                app.KayitEkle("opsiyon_dustu", "kiralama", id, k.Metin("kiralama_no") + " opsiyonu " + Tr.TarihSaatBicim(k["opsiyon_bitis"]) + " itibarıyla doldu; iptal edildi");
            });
            sayi++;
        }
        return sayi;
    }

    /// <summary>
    /// Sayfalar müsaitliği okumadan önceki zamanlı işler: süresi dolan opsiyonlar iptal edilir; planlanan bitişi geçen açık iş emirleri,
    /// BakimSonra'nın kayıtta yaptığı gibi, yarına kadar bloklamayı sürdürür. Teklifler burada düşmez; kullanıcı işaretler.
    /// </summary>
    public static void ZamanliIsler(Uygulama app)
    {
        OpsiyonlariDusur(app);
        app.Db.Sorgu("UPDATE `stok_blok` SET `bitis` = ? WHERE `aktif` = 1 AND `bitis` < ? AND `bakim_id` IN (SELECT `id` FROM `bakim` WHERE `durum` IN ('bekliyor','devam_ediyor'))",
            GunEkle(Tr.Bugun(), 1), Tr.Bugun());
    }
}
