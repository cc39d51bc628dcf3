/*
 * Computes logistics for rentals: suggested tasks and their saving, work-order text with a
 * material list, sub-rental checks and status side effects, sub-rental requests built from
 * shortages, equipment needs from headcount, and trip count and load. GorevOnerileri feeds
 * GorevleriOlustur, and MalzemeListesi feeds IsEmriMetni. AltKiralamaOnce checks a sub-rental
 * record before it is stored. AltKiralamaSonra compares the new record with the previous one,
 * rebuilds stock blocks and temporary units, and then calls AltKiralamaFinansYenile.
 * AltKiralamaOlustur prices each line through SonAltKiralamaFiyati and stores the request with
 * status "talep".
 */
using System.Linq;
using CY.Veri;

namespace RaldaRix;

/// <summary>Görev/sevkiyat/lojistik hesapları.</summary>
public static partial class Ed
{
    // ————————————————————— Görev Plani Üretici —————————————————————

    /// <summary>Kiralama için görev önerileri: depo yükleme, nakliye teslim/dönüş, kurulum, söküm.
    /// Yalnız planlanmamış tür üretilir (idempotent).</summary>
    public static System.Collections.Generic.List<GorevOnerisi> GorevOnerileri(Uygulama app, Kayit kr)
    {
        // Collects the task types already planned for this rental, ignoring cancelled ones.
        // Suggestions of these types are filtered out at the end, so repeated calls never
        // duplicate a task.
        var mevcutTurler = new System.Collections.Generic.HashSet<string>(
            app.Db.Kolon("SELECT DISTINCT `tur` FROM `gorev_plani` WHERE `kiralama_id` = ? AND `durum` != 'iptal'", kr.Id).Select(Cevir.Metin));
        // Uses the planned depot departure when it is filled, otherwise VarsayilanCikis. The same
        // rule applies to the return on the next line.
        var cikis = Metin(kr["depo_cikis_plan"]).Length > 0 ? kr.Metin("depo_cikis_plan") : VarsayilanCikis(app, kr);
        var donus = Metin(kr["depo_donus_plan"]).Length > 0 ? kr.Metin("depo_donus_plan") : VarsayilanDonus(app, kr);
        // Setup duration in hours is clamped to at least 1, so a zero or missing duration still
        // gives a one-hour setup window.
        var kurulumSaat = System.Math.Max(1m, KurulumSuresi(app, kr, "kurulum", kr.Metin("kurulum_bas"), 4).SureSaat);
        // There are five suggestions. Loading starts 1.5 hours before departure, and setup ends at
        // En of (setup start plus duration, event start). The return trip ends at the planned
        // return only if that is later than sokum_bit, otherwise one hour after sokum_bit.
        var oneriler = new System.Collections.Generic.List<GorevOnerisi>
        {
            new("depo_yukleme", SaatEkle(cikis, -1.5), cikis),
            new("nakliye_teslim", cikis, kr.Metin("kurulum_bas")),
            new("kurulum", kr.Metin("kurulum_bas"), En(SaatEkle(kr["kurulum_bas"], (double)kurulumSaat), kr.Metin("etkinlik_bas"))),
            new("sokum", kr.Metin("etkinlik_bit"), kr.Metin("sokum_bit")),
            new("nakliye_donus", kr.Metin("sokum_bit"), string.CompareOrdinal(donus, kr.Metin("sokum_bit")) > 0 ? donus : SaatEkle(kr["sokum_bit"], 1.0)),
        };
        // Times are compared as ordinal strings, which orders them correctly only when they share
        // one format. A suggestion whose end is not after its start is dropped, so an empty end
        // time removes that task.
        return oneriler.Where(o => !mevcutTurler.Contains(o.Tur) && string.CompareOrdinal(o.Bitis, o.Baslangic) > 0).ToList();
    }

    /// <summary>Kesin siparişte önerilen görevleri gorev_plani tablosuna kaydeder; eklenen görev sayısını döndürür.</summary>
    public static int GorevleriOlustur(Uygulama app, long kiralamaId)
    {
        // Missing rentals and non-final statuses are rejected before anything is written.
        var kr = app.Bul("kiralama", kiralamaId) ?? throw new Hata("Kiralama bulunamadı.");
        if (!KesinDurumlar.Contains(kr.Metin("durum"))) throw new Hata("Görevler kesin siparişte oluşturulur.");
        var sayi = 0;
        // All inserts run inside one app.Db.Islem call. The returned count equals the number of
        // suggestions saved, which is zero when every type is already planned.
        app.Db.Islem(() =>
        {
            foreach (var o in GorevOnerileri(app, kr))
            {
                // Each task is stored as "planlandi" with an empty line list.
                app.Kaydet("gorev_plani", new Kayit { ["kiralama_id"] = kiralamaId, ["tur"] = o.Tur, ["baslangic"] = o.Baslangic, ["bitis"] = o.Bitis, ["durum"] = "planlandi" }, kalemler: new System.Collections.Generic.List<Kayit>());
                sayi++;
            }
        });
        return sayi;
    }

    /// <summary>İş emri malzeme listesi: kiralama kalemleri ürün bazlı toplanır (ad · adet · raf yeri).</summary>
    public static System.Collections.Generic.List<(string Ad, long Adet, string RafYeri)> MalzemeListesi(Uygulama app, long kiralamaId)
        => UrunIhtiyaci(app, app.Kalemler("kiralama", kiralamaId))
            .Select(kv => (Urun: app.Bul("urun", kv.Key), kv.Value))
            .Where(x => x.Urun != null)
            .Select(x => (Ad: x.Urun.Metin("ad"), Adet: x.Value, RafYeri: x.Urun.Metin("raf_yeri")))
            .OrderBy(x => x.RafYeri, System.StringComparer.Ordinal).ThenBy(x => x.Ad, System.StringComparer.CurrentCulture).ToList();

    /// <summary>Görev için iş emri metni: saat, etkinlik, mekan, araç, müşteri yetkilisi, malzeme ve not.</summary>
    public static string IsEmriMetni(Uygulama app, Kayit g)
    {
        // The rental and venue are looked up from the task's raw fields and may be null. Every
        // later use checks for null.
        var kr = Bul(app, "kiralama", g["kiralama_id"]);
        var mekan = Bul(app, "mekan", g["mekan_id"]);
        // The first line shows the display label of the task type between asterisks, followed by
        // the task number.
        var satirlar = new System.Collections.Generic.List<string>
        {
            $"*{app.Goster("gorev_plani", "tur", g["tur"])}* · {g.Metin("gorev_no")}",
            $"Saat: {Tr.TarihSaatBicim(g["baslangic"])} – {Tr.TarihSaatBicim(g["bitis"])}",
            $"Etkinlik: {kr?.Metin("etkinlik_adi") ?? "—"}",
        };
        if (mekan != null)
        {
            satirlar.Add($"Mekan: {mekan.Metin("ad")} — {mekan.Metin("adres")}");
            // Map, time limit and access lines are added only when the venue field is non-empty.
            if (mekan.Metin("konum_url").Length > 0) satirlar.Add($"Harita: {mekan.Metin("konum_url")}");
            if (mekan.Metin("kurulum_saat_kisiti").Length > 0) satirlar.Add($"Saat kısıtı: {mekan.Metin("kurulum_saat_kisiti")}");
            if (mekan.Metin("erisim_notu").Length > 0) satirlar.Add($"Erişim: {mekan.Metin("erisim_notu")}");
        }
        if (!Cevir.Bos(g["arac_id"])) satirlar.Add($"Araç: {Ad(app, "arac", g["arac_id"])}");
        // The contact line and material list appear only when the rental exists. The material list
        // is sorted by shelf location so items can be picked in order.
        if (kr != null)
        {
            if (kr.Metin("teslim_alacak_kisi").Length > 0) satirlar.Add($"Müşteri yetkilisi: {kr.Metin("teslim_alacak_kisi")} {Tr.TelefonBicim(kr.Metin("teslim_alacak_tel"))}");
            satirlar.Add("Malzeme:");
            satirlar.AddRange(MalzemeListesi(app, kr.Id).Select(x => $"- {x.Adet} × {x.Ad}"));
        }
        if (g.Metin("gorev_notu").Length > 0) satirlar.Add($"Not: {g.Metin("gorev_notu")}");
        return string.Join("\n", satirlar);
    }

    // ————————————————————— Alt Kiralama —————————————————————

    /// <summary>Alt kiralama doğrulaması: cari tipi ve tarih sırası; iade edilmiş kayıt yeniden açılamaz.</summary>
    public static Kayit AltKiralamaOnce(Kayit k, Kayit? eski, Uygulama app, System.Collections.Generic.List<Kayit> kalemler)
    {
        // The supplier type is checked only when the supplier is found; a missing supplier passes
        // this check.
        var tedarikci = Bul(app, "musteri", k["tedarikci_id"]);
        if (tedarikci != null && tedarikci.Metin("tip") != "meslektas" && tedarikci.Metin("tip") != "tedarikci")
            throw new DogrulamaHatasi("tedarikci_id", "Alt kiralama yalnızca meslektaş ya da tedarikçi cariden yapılır.");
        // The return must be strictly after pickup under ordinal string comparison. An empty
        // return date therefore always fails.
        if (string.CompareOrdinal(k.Metin("iade_tarihi"), k.Metin("teslim_alma")) <= 0) throw new DogrulamaHatasi("iade_tarihi", "İade tarihi teslim almadan sonra olmalı.");
        var eskiDurum = eski?.Metin("durum") ?? string.Empty;
        // Unless Sistem is set, moving from "iade_edildi" or "kapandi" back to "talep" or
        // "onaylandi" is refused. Other transitions out of those states are allowed.
        if (!Sistem && (eskiDurum is "iade_edildi" or "kapandi") && k.Metin("durum") is "talep" or "onaylandi")
            throw new Hata("İade edilmiş alt kiralama yeniden açılamaz.");
        return k;
    }

    /// <summary>Alt kiralama durum geçişlerinde blok/seri geçici barkod/iade temizliği ve maliyet özeti yenilenir.</summary>
    public static void AltKiralamaSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        var durum = k.Metin("durum");
        var eskiDurum = eski?.Metin("durum") ?? string.Empty;
        // Blocks from this sub-rental are always deleted first and rebuilt only for active
        // statuses. A move to any other status therefore leaves no blocks behind.
        BloklariSil(app, "alt_kiralama_id", k.Id, "alt_kiralama_giris");
        var kalemler = app.Kalemler("alt_kiralama", k.Id);
        // Each line adds stock for its product from the pickup day to the return day, linked to
        // the rental when one is set.
        if (durum is "onaylandi" or "teslim_alindi" or "sahada")
            foreach (var s in kalemler)
                BlokEkle(app, new Kayit
                {
                    ["urun_id"] = s["urun_id"], ["kaynak_turu"] = "alt_kiralama_giris", ["yon"] = "ekleyen", ["alt_kiralama_id"] = k.Id,
                    ["kiralama_id"] = Cevir.Bos(k["kiralama_id"]) ? null : k["kiralama_id"], ["baslangic"] = Gun(k["teslim_alma"]), ["bitis"] = Gun(k["iade_tarihi"]),
                    ["adet"] = s.Tam("adet"), ["aciklama"] = k.Metin("alt_kiralama_no") + " · " + Ad(app, "musteri", k["tedarikci_id"]),
                });
        // Teslim alınınca seri takipli kalemde geçici barkodlu birimler üretilir; mevcut birimler sayılır, yalnız eksik kadar eklenir.
        if (durum == "teslim_alindi" && eskiDurum is not ("teslim_alindi" or "sahada"))
            foreach (var s in kalemler)
            {
                // Only serial-number tracked products get individual units.
                var u = app.Bul("urun", s.Tam("urun_id")); if (u == null || u.Metin("takip_tipi") != "seri_no") continue;
                // The loop starts from the number of units already created for this sub-rental and
                // product, so only the missing ones are added. For example, 5 ordered with 3
                // existing adds 2. This runs only when the status enters "teslim_alindi" from a
                // state other than "teslim_alindi" or "sahada".
                for (var i = app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `alt_kiralama_id` = ? AND `urun_id` = ?", k.Id, u.Id); i < s.Tam("adet"); i++)
                    app.Kaydet("ekipman_birim", new Kayit { ["urun_id"] = u.Id, ["birim_tipi"] = "tekil", ["durum"] = "depoda", ["sahip"] = "alt_kiralama", ["alt_kiralama_id"] = k.Id, ["tedarikci"] = Ad(app, "musteri", k["tedarikci_id"]), ["aciklama"] = "Geçici barkod (" + k.Metin("alt_kiralama_no") + ")" }, kayitSec: KaydetSecenek.SessizSecenek);
            }
        // Runs once, on the transition into "iade_edildi". Units marked lost or scrap keep their
        // status.
        if (durum == "iade_edildi" && eskiDurum != "iade_edildi")
        {
            // Geçici birimlerin tümü iade durumuna alınır; kayıp/hurda dokunulmaz.
            app.Db.Sorgu("UPDATE `ekipman_birim` SET `durum` = 'tedarikciye_iade', `guncelleme` = ? WHERE `alt_kiralama_id` = ? AND `durum` NOT IN ('kayip','hurda')", Tr.Simdi(), k.Id);
            // Lines with no returned quantity recorded are set to their full quantity. Lines
            // already filled in keep their value.
            foreach (var s in kalemler.Where(s => s["iade_edilen_adet"] == null))
                app.Db.Guncelle("alt_kiralama_kalem", new Kayit { ["iade_edilen_adet"] = s.Tam("adet") }, s.Id);
        }
        // Cost totals are refreshed on every save. The linked rental is refreshed too, and so is
        // the previously linked rental if the link changed, so its totals stop counting this
        // sub-rental.
        AltKiralamaFinansYenile(app, k.Id);
        if (!Cevir.Bos(k["kiralama_id"])) KiralamaFinansYenile(app, k.Tam("kiralama_id"));
        if (eski != null && !Cevir.Bos(eski["kiralama_id"]) && eski.Tam("kiralama_id") != k.Tam("kiralama_id"))
            KiralamaFinansYenile(app, eski.Tam("kiralama_id"));
    }

    /// <summary>
    /// Allows deletion only in "talep" or "iptal" and removes all blocks of the sub-rental before
    /// the delete goes ahead.
    /// </summary>
    public static void AltKiralamaSilOnce(Kayit k, Uygulama app)
    {
        var durum = k.Metin("durum");
        if (durum is not ("talep" or "iptal")) throw new Hata("Onaylanmış alt kiralama silinemez; iptal edin.");
        BloklariSil(app, "alt_kiralama_id", k.Id);
    }

    /// <summary>Alt kiralama maliyet özeti: ödenen, hasar borcu, toplam maliyet ve kalan borç.</summary>
    public static void AltKiralamaFinansYenile(Uygulama app, long id)
    {
        // An id that is not found does nothing.
        var k = app.Bul("alt_kiralama", id); if (k == null) return;
        // Paid counts only outgoing payments of type "alt_kiralama_odemesi". Damage owed excludes
        // records in "bulundu_iptal".
        var odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `alt_kiralama_id` = ? AND `yon` = 'cikis' AND `tur` = 'alt_kiralama_odemesi'", id);
        var hasar = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tedarikciye_odenecek`),0) FROM `hasar_kayip` WHERE `alt_kiralama_id` = ? AND `durum` != 'bulundu_iptal'", id);
        // Total cost is the line total plus transport plus damage, and the remaining debt is total
        // minus paid. For example, 1000 + 200 + 50 = 1250 with 400 paid leaves 850; overpayment
        // makes the debt negative.
        var toplam = k.Ondalik("kalem_toplami") + k.Ondalik("nakliye_maliyeti") + hasar;
        app.Db.Guncelle("alt_kiralama", new Kayit { ["odenen"] = Yuvarla(odenen, 2), ["hasar_borcu"] = Yuvarla(hasar, 2), ["toplam_maliyet"] = Yuvarla(toplam, 2), ["kalan_borc"] = Yuvarla(toplam - odenen, 2) }, id);
    }

    /// <summary>Ürünün son alt kiralama günlük maliyeti; yoksa ajans fiyatı ya da günlük fiyatın %70'i.</summary>
    public static decimal SonAltKiralamaFiyati(Uygulama app, long urunId)
    {
        // Takes the daily cost of the newest line, by id, with a positive cost for this product,
        // or 0 when there is none.
        var son = app.Db.DegerOndalik("SELECT COALESCE((SELECT `gunluk_maliyet` FROM `alt_kiralama_kalem` WHERE `urun_id` = ? AND `gunluk_maliyet` > 0 ORDER BY `id` DESC LIMIT 1),0)", urunId);
        if (son > 0) return son;
        var u = app.Bul("urun", urunId);
        // The fallback order is the agency price if positive, else 70% of the daily price rounded
        // to 2 places. For example, 250 gives 175.00; a missing product gives 0.
        return u == null ? 0 : u.Ondalik("ajans_fiyati") > 0 ? u.Ondalik("ajans_fiyati") : Yuvarla(u.Ondalik("gunluk_fiyat") * 0.7m, 2);
    }

    /// <summary>Eksiklerden alt kiralama talebi: bağlı kiralama varsa depo çıkışından bir gün önce ile dönüşten bir gün sonra, yoksa verilen günler 09:00–18:00; boş eksik atlanır.</summary>
    public static long AltKiralamaOlustur(Uygulama app, long tedarikciId, System.Collections.Generic.IEnumerable<(long UrunId, long Adet)> eksikler, long kiralamaId = 0, string? bas = null, string? bit = null)
    {
        // An id of 0 means no linked rental. An id that is not found also takes the date branch,
        // but the id is still stored on the record.
        var k = kiralamaId == 0 ? null : app.Bul("kiralama", kiralamaId);
        string alma, iade; long gun;
        if (k != null)
        {
            var cikis = Metin(k["depo_cikis_plan"]).Length > 0 ? k.Metin("depo_cikis_plan") : VarsayilanCikis(app, k);
            var donus = Metin(k["depo_donus_plan"]).Length > 0 ? k.Metin("depo_donus_plan") : VarsayilanDonus(app, k);
            // Pickup is 24 hours before depot departure and return 24 hours after depot return.
            // The day count is the rental's kira_gun plus one.
            alma = SaatEkle(cikis, -24); iade = SaatEkle(donus, 24); gun = k.Tam("kira_gun") + 1;
        }
        else
        {
            // Missing dates default to today: pickup at 09:00 on bas, return at 18:00 on bit (or
            // bas).
            alma = (bas ?? Tr.Bugun()) + " 09:00:00"; iade = (bit ?? bas ?? Tr.Bugun()) + " 18:00:00";
            // The day count is the day difference plus one, clamped to at least 1.
            gun = System.Math.Max(1, Tr.GunFarki(bas ?? Tr.Bugun(), bit ?? bas ?? Tr.Bugun()) + 1);
        }
        // Shortages with a quantity of zero or less are skipped. Each line's daily cost comes from
        // SonAltKiralamaFiyati.
        var kalemler = eksikler.Where(e => e.Adet > 0)
            .Select(e => new Kayit { ["urun_id"] = e.UrunId, ["adet"] = e.Adet, ["gun"] = gun, ["gunluk_maliyet"] = SonAltKiralamaFiyati(app, e.UrunId), ["aciklama"] = Ad(app, "urun", e.UrunId) })
            .ToList();
        // When no positive shortage remains, nothing is saved and an error is raised.
        if (kalemler.Count == 0) throw new Hata("Eksik ürün yok; alt kiralama gerekmiyor.");
        // The request is stored as "talep" with delivery "biz_aliriz", and the new record's id is
        // returned.
        return app.Kaydet("alt_kiralama", new Kayit { ["tedarikci_id"] = tedarikciId, ["kiralama_id"] = kiralamaId == 0 ? null : kiralamaId, ["teslim_alma"] = alma, ["iade_tarihi"] = iade, ["durum"] = "talep", ["teslim_sekli"] = "biz_aliriz" }, kalemler: kalemler);
    }

    /// <summary>Meslektaş/tedarikçiye kopyalanabilir talep metni.</summary>
    public static string AltKiralamaTalepMetni(Uygulama app, Kayit ak)
    {
        // The company name comes from settings, with an empty default.
        var firma = app.Ayar("firma_adi", "");
        var satirlar = new System.Collections.Generic.List<string> { $"Merhaba, {Ad(app, "musteri", ak["tedarikci_id"])}.", $"{Cevir.Metin(firma)} olarak aşağıdaki ürünleri kiralamak istiyoruz:" };
        satirlar.AddRange(app.Kalemler("alt_kiralama", ak.Id).Select(s => $"- {s.Tam("adet")} adet {Ad(app, "urun", s["urun_id"])} ({s.Tam("gun")} gün)"));
        satirlar.Add($"Teslim alma: {Tr.TarihSaatBicim(ak["teslim_alma"])} · İade: {Tr.TarihSaatBicim(ak["iade_tarihi"])}");
        satirlar.Add($"Teslim şekli: {app.Goster("alt_kiralama", "teslim_sekli", ak["teslim_sekli"])}");
        satirlar.Add($"Müsaitlik ve günlük fiyatınızı iletir misiniz? Talep no: {ak.Metin("alt_kiralama_no")}");
        satirlar.Add("— RaldaRix ile gönderildi");
        return string.Join("\n", satirlar);
    }

    /// <summary>İhtiyaç rolüne göre ürün (aktif; koda göre ilki).</summary>
    private static Kayit? RolUrunu(Uygulama app, string rol) => app.Listele("urun", new Kosul { ["ihtiyac_rolu"] = rol, ["aktif"] = 1 }, "kod ASC", 1).FirstOrDefault();

    /// <summary>Kişi sayısı ve düzene göre masa, örtü, sandalye, kılıf, sahne, dans pisti ve çadır önerisi.</summary>
    public static System.Collections.Generic.List<IhtiyacOnerisi> Ihtiyac(Uygulama app, IhtiyacGirdisi g)
    {
        var oneriler = new System.Collections.Generic.List<IhtiyacOnerisi>();
        // A non-positive headcount yields no suggestions.
        if (g.Kisi <= 0) return oneriler;
        if (g.Duzen is "yemekli_oturmali" or "karma" or "sinif")
        {
            // Classroom layouts prefer rectangular tables and other seated layouts prefer round
            // ones; each falls back to the other role.
            var masa = RolUrunu(app, g.Duzen == "sinif" ? "dikdortgen_masa" : "yuvarlak_masa") ?? RolUrunu(app, "yuvarlak_masa") ?? RolUrunu(app, "dikdortgen_masa");
            // Seats per table come from the product's kisi_basi_ihtiyac when positive, otherwise
            // from the "masa_kisi" setting with a default of 10.
            var masaKisi = masa != null && masa.Ondalik("kisi_basi_ihtiyac") > 0 ? masa.Ondalik("kisi_basi_ihtiyac") : AyarD(app, "masa_kisi", 10);
            // Rounds up, for example 95 guests at 10 per table gives 10 tables. The count is used
            // for tablecloths even when no table product exists.
            var masalar = (long)System.Math.Ceiling(g.Kisi / masaKisi);
            if (masa != null) oneriler.Add(new("masa", masa.Id, masalar, $"{masalar} masa ({Tr.SayiBicim(masaKisi, 0)} kişilik)"));
            var ortu = RolUrunu(app, "ortu");
            if (ortu != null) oneriler.Add(new("ortu", ortu.Id, masalar, "Her masaya bir örtü"));
        }
        // Every layout except "kokteyl" gets chairs.
        if (g.Duzen != "kokteyl")
        {
            // Adds the spare percentage and rounds up, for example 95 guests at 5% gives 99.75,
            // which becomes 100 chairs and covers.
            var yedekli = (long)System.Math.Ceiling(g.Kisi * (1 + AyarD(app, "yedek_orani", 5) / 100));
            var sandalye = RolUrunu(app, "sandalye");
            if (sandalye != null) oneriler.Add(new("sandalye", sandalye.Id, yedekli, $"Kişi sayısı + %{Tr.SayiBicim(AyarD(app, "yedek_orani", 5), 0)} yedek"));
            if (g.Duzen is "yemekli_oturmali" or "karma" or "sinif")
            {
                var kilif = RolUrunu(app, "kilif");
                if (kilif != null) oneriler.Add(new("kilif", kilif.Id, yedekli, "Her sandalyeye kılıf"));
            }
        }
        // Stage and dance-floor areas count only when requested. They are also added to the tent
        // area below.
        var sahneM2 = g.Sahne ? AyarD(app, "sahne_m2", 24) : 0m;
        var pistM2 = g.DansPisti ? AyarD(app, "dans_pisti_m2", 36) : 0m;
        if (g.Sahne)
        {
            var sahne = RolUrunu(app, "sahne");
            // kisi_basi_ihtiyac is divided into the area here, for example a 24 m² stage with 2
            // per piece gives 12 pieces. Products with zero are skipped to avoid division by zero.
            if (sahne != null && sahne.Ondalik("kisi_basi_ihtiyac") > 0) oneriler.Add(new("sahne", sahne.Id, (long)System.Math.Ceiling(sahneM2 / sahne.Ondalik("kisi_basi_ihtiyac")), $"{Tr.SayiBicim(sahneM2, 0)} m² sahne"));
        }
        if (g.DansPisti)
        {
            var pist = RolUrunu(app, "dans_pisti");
            if (pist != null && pist.Ondalik("kisi_basi_ihtiyac") > 0) oneriler.Add(new("dans_pisti", pist.Id, (long)System.Math.Ceiling(pistM2 / pist.Ondalik("kisi_basi_ihtiyac")), $"{Tr.SayiBicim(pistM2, 0)} m² dans pisti"));
        }
        if (g.Cadir)
        {
            // Area per person depends on the layout; seated is the default.
            var m2Kisi = g.Duzen switch { "kokteyl" => AyarD(app, "m2_kokteyl", 0.8m), "tiyatro" => AyarD(app, "m2_tiyatro", 0.7m), _ => AyarD(app, "m2_yemekli", 1.4m) };
            // For example, 200 seated guests at 1.4 give 280, plus 24 for the stage and 36 for the
            // floor, for 340 m².
            var gerekliM2 = Yuvarla(g.Kisi * m2Kisi + sahneM2 + pistM2, 1);
            // Tents are ordered by area ascending, and those with no area are excluded.
            var cadirlar = app.Listele("urun", new Kosul { ["ihtiyac_rolu"] = "cadir", ["aktif"] = 1 }, "kisi_basi_ihtiyac ASC").Where(c => c.Ondalik("kisi_basi_ihtiyac") > 0).ToList();
            // Picks the smallest tent that covers the area and has at least one unit available in
            // the date range.
            var secilen = cadirlar.FirstOrDefault(c => c.Ondalik("kisi_basi_ihtiyac") >= gerekliM2 && Musait(app, c.Id, g.Bas, g.Bit, false).Musait >= 1);
            if (secilen != null) oneriler.Add(new("cadir", secilen.Id, 1, $"{Tr.SayiBicim(gerekliM2, 0)} m² ihtiyaç; {Tr.SayiBicim(secilen.Ondalik("kisi_basi_ihtiyac"), 0)} m² çadır"));
            else if (cadirlar.Count > 0)
            {
                // Otherwise the largest tent is used as modules, rounded up, for example 340 / 150
                // gives 3. Availability is not checked in this branch.
                var buyuk = cadirlar[^1];
                var adet = (long)System.Math.Ceiling(gerekliM2 / buyuk.Ondalik("kisi_basi_ihtiyac"));
                oneriler.Add(new("cadir", buyuk.Id, adet, $"{Tr.SayiBicim(gerekliM2, 0)} m² ihtiyaç; tek çadır yetmiyor, {adet} modül"));
            }
        }
        return oneriler;
    }

    // ————————————————————— Nakliye, araç yükü ve doluluk —————————————————————

    /// <summary>Mekan bölgesine göre ayardaki nakliye ücreti; tanınmayan değer ilk bölgeye düşer.</summary>
    public static decimal NakliyeBedeli(Uygulama app, Kayit? mekan) => mekan?.Metin("nakliye_bolgesi") switch
    {
        "bolge_2" => AyarD(app, "nakliye_bolge_2", 2500), "bolge_3" => AyarD(app, "nakliye_bolge_3", 3750), "sehir_disi" => AyarD(app, "nakliye_sehir_disi", 7500), _ => AyarD(app, "nakliye_bolge_1", 1500),
    };

    /// <summary>Verilen yük için gereken sefer sayısı; ağırlık ve hacim sınırlarından büyüğü alınır, hacim doluluk oranıyla hesaplanır. Kapasite ya da doluluk sıfırsa o sınır atlanır.</summary>
    public static long GerekliSefer(decimal kg, decimal m3, Kayit? arac, decimal doluluk)
    {
        // && binds tighter than ||. With no vehicle, any load needs one trip and no load needs
        // zero; with a vehicle but no load, the result is zero.
        if (arac == null || kg <= 0 && m3 <= 0) return kg > 0 || m3 > 0 ? 1 : 0;
        decimal sinir = 0;
        if (arac.Ondalik("kapasite_kg") > 0) sinir = System.Math.Max(sinir, kg / arac.Ondalik("kapasite_kg"));
        // Volume capacity is scaled by the fill ratio. For example, 900 kg over 1000 gives 0.9,
        // and 12 m³ over 20 × 0.5 gives 1.2, so the larger limit gives 2 trips.
        if (arac.Ondalik("kapasite_m3") > 0 && doluluk > 0) sinir = System.Math.Max(sinir, m3 / (arac.Ondalik("kapasite_m3") * doluluk));
        // The result is at least one trip, even when both capacities are zero.
        return System.Math.Max(1, (long)System.Math.Ceiling(sinir));
    }

    /// <summary>Planlanan adetten kilo-m³ toplamı.</summary>
    public static (decimal Kg, decimal M3) Yuk(Uygulama app, System.Collections.Generic.IEnumerable<Kayit> kalemler)
    {
        decimal kg = 0, m3 = 0;
        foreach (var k in kalemler)
        {
            var u = Bul(app, "urun", k["urun_id"]);
            if (u == null) continue;
            // Uses the planned quantity. Lines whose product is not found add nothing.
            var adet = k.Tam("planlanan_adet");
            kg += adet * u.Ondalik("agirlik_kg");
            m3 += adet * u.Ondalik("hacim_m3");
        }
        // Weight is rounded to 1 place and volume to 2.
        return (Yuvarla(kg, 1), Yuvarla(m3, 2));
    }
}
