/*
 * Manages shipment records for rentals: checks before and after a shipment is saved, a delete
 * guard, creating outbound and return shipments from a rental, barcode scanning, entering return
 * condition counts and completing a shipment. SevkOlustur builds planned line items from the
 * rental's needs or its unreturned items. Okut and DonusGir then fill scanned, sound, damaged and
 * dirty counts on those lines, and SevkTamamla marks the shipment completed. SevkSonra reacts to
 * status transitions by updating rental or sub-rental status and writing log entries. Statuses are
 * compared as plain strings throughout, so every method depends on the same status and type
 * spellings.
 */
using CY.Arayuz;
using CY.Veri;
using System.Windows.Controls;

namespace RaldaRix;

public static partial class Ed
{
    // ───────────────────────── sevk ─────────────────────────
    /// <summary>Kayıt öncesi: kiralama / alt kiralama zorunluluğu, tamamlanmış sevk kilidi, yük hesabı, e-irsaliye.</summary>
    public static Kayit SevkOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        var tur = k.Metin("tur");
        // Outbound, return and inter-site transfer types require a rental, and the two sub-rental
        // types require a sub-rental record; any other type passes both checks.
        if ((tur is "depo_cikis" or "depo_donus" or "mekanlar_arasi_transfer") && Cevir.Bos(k["kiralama_id"])) throw new Hata("Depo çıkış / dönüş sevkinde kiralama seçin.");
        if ((tur is "alt_kiralama_teslim_alma" or "alt_kiralama_iade") && Cevir.Bos(k["alt_kiralama_id"])) throw new Hata("Alt kiralama sevkinde alt kiralama kaydını seçin.");
        // A new record has no old version, so eskiDurum is empty and the completed lock below
        // never fires on insert.
        var eskiDurum = eski?.Metin("durum") ?? "";
        var durum = k.Metin("durum");
        // Unless Sistem is set, a completed shipment must stay completed and cannot take new line
        // items; a non-null kalemler means the caller is saving lines.
        if (!Sistem && eskiDurum == "tamamlandi")
        {
            if (durum != "tamamlandi") throw new Hata("Tamamlanmış sevk geri alınamaz.");
            if (kalemler != null) throw new Hata("Tamamlanmış sevkin kalemleri değiştirilemez.");
        }
        // The load is computed from the incoming lines when they are given, otherwise from the
        // stored lines of the existing record, and otherwise from an empty list.
        var liste = kalemler ?? (eski != null ? app.Kalemler("sevk", eski.Id) : []);
        var (kg, m3) = Yuk(app, liste);
        k["toplam_kg"] = kg;
        k["toplam_m3"] = m3;
        var arac = Bul(app, "arac", k["arac_id"]);
        // The fill margin setting defaults to 0.9 when it is absent; the vehicle passed may be
        // null.
        k["gerekli_sefer"] = GerekliSefer(kg, m3, arac, AyarD(app, "doluluk_payi", 0.9m));
        // The warning needs a vehicle, more than one trip and a relevant change: a new record, a
        // different vehicle or new lines. Re-saving with nothing changed stays silent.
        if (arac != null && k.Tam("gerekli_sefer") > 1 && (eski == null || Metin(eski["arac_id"]) != Metin(k["arac_id"]) || kalemler != null))
            app.Bildir("uyari", $"Yük {Kg(kg)} / {Tr.SayiBicim(m3, 2)} m³; {arac.Metin("plaka")} ile {k.Tam("gerekli_sefer")} sefer gerekiyor. Sevki bölün ya da ikinci araç ekleyin.");
        // İrsaliye: tamamlanırken kesinleştir; e-irsaliye kullanılıyorsa aktarıma hazır işaretle
        if (durum == "tamamlandi" && eskiDurum != "tamamlandi")
        {
            // These steps run only on entry into completed. Outbound needs a waybill number, the
            // actual time is stamped if empty, and with the e-waybill setting on, an empty or
            // not-needed state becomes ready for transfer.
            if (tur == "depo_cikis" && Cevir.Bos(k["irsaliye_no"])) throw new Hata("Depo çıkış sevki tamamlanırken irsaliye no zorunludur.");
            if (Cevir.Bos(k["gercek_tarih_saat"])) k["gercek_tarih_saat"] = Tr.Simdi();
            if (tur == "depo_cikis" && AyarB(app, "e_irsaliye_kullanici") && (Metin(k["e_irsaliye_durumu"]) is "" or "gerek_yok"))
                k["e_irsaliye_durumu"] = "aktarima_hazir";
        }
        return k;
    }

    public static void SevkSonra(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
    {
        // Loss is recomputed on every save, not only on completion, so the stored loss column
        // follows the latest counts.
        var donus = k.Metin("tur") == "depo_donus";
        // Kayıp adedi DB'ye de yazılır
        foreach (var q in app.Kalemler("sevk", k.Id))
        {
            // Loss is only for returns: planned minus sound, damaged and dirty, floored at zero.
            // For example, 10 − 6 − 1 − 1 gives 2. Other types get 0, and a row is written only
            // when its value differs.
            var kayip = donus ? Math.Max(0L, q.Tam("planlanan_adet") - q.Tam("saglam_adet") - q.Tam("hasarli_adet") - q.Tam("kirli_adet")) : 0L;
            if (kayip != q.Tam("kayip_adet")) app.Db.Guncelle("sevk_kalem", new Kayit { ["kayip_adet"] = kayip }, q.Id);
        }
        // Side effects run once, on the transition into completed, and use a freshly loaded row
        // for type and numbers.
        if (k.Metin("durum") == "tamamlandi" && (eski?.Metin("durum") ?? "") != "tamamlandi")
        {
            var s = app.Bul("sevk", k.Id);
            switch (s.Metin("tur"))
            {
                case "depo_cikis": CikisIsle(app, s); break;
                case "depo_donus": DonusIsle(app, s); break;
                // Alt kiralama teslim alma: yalnız alt kiralama kaydı güncellenir — kiralama durumu ASLA devredilmez
                case "alt_kiralama_teslim_alma": SistemKaydet(app, "alt_kiralama", s.Tam("alt_kiralama_id"), new Kayit { ["durum"] = "teslim_alindi" }); break;
                case "alt_kiralama_iade": SistemKaydet(app, "alt_kiralama", s.Tam("alt_kiralama_id"), new Kayit { ["durum"] = "iade_edildi" }); break;
            }
            // Every completion is logged, including types with no branch in the switch.
            app.KayitEkle("sevk_tamamlandi", "sevk", k.Id, $"{s.Metin("sevk_no")} · {app.Goster("sevk", "tur", s["tur"])} tamamlandı");
        }
        else if (k.Metin("durum") == "teslim_edildi" && eski?.Metin("durum") != "teslim_edildi"
                 && k.Metin("tur") == "depo_cikis" && !Cevir.Bos(k["teslim_alan"]))
        {
            // When an outbound shipment first becomes delivered with a recipient filled in, the
            // rental moves to on-site, but only if it is still shipped or preparing.
            var kir = Bul(app, "kiralama", k["kiralama_id"]);
            if (kir != null && kir.Metin("durum") is "sevk_edildi" or "hazirlaniyor")
                DurumIlerlet(app, kir.Id, "sahada", "teslim tutanağı imzalandı");
        }
    }

    public static void SevkSilOnce(Kayit k, Uygulama app)
    {
        // Completed shipments cannot be deleted, and neither can a shipment with any scanned
        // quantity; those must be cancelled instead.
        if (k.Metin("durum") == "tamamlandi") throw new Hata("Tamamlanmış sevk silinemez.");
        if (app.Db.DegerTam("SELECT COALESCE(SUM(`okutulan_adet`),0) FROM `sevk_kalem` WHERE `sevk_id` = ?", k.Id) > 0)
            throw new Hata("Okutma yapılmış sevk silinemez; iptal edin.");
    }

    /// <summary>Kesin sipariş için çıkış (depo ihtiyacı − zaten çıkan) ve/veya dönüş (henüz iade edilmemiş) sevki oluşturur.</summary>
    public static long SevkOlustur(Uygulama app, long kiralamaId, string tur)
    {
        var k = app.Bul("kiralama", kiralamaId) ?? throw new Hata("Kiralama bulunamadı.");
        // If an open shipment of the same rental and type already exists, its id is returned
        // instead of creating a duplicate (lowest id first). A result of 0 is treated as no match.
        var acik = app.Db.DegerTam("SELECT `id` FROM `sevk` WHERE `kiralama_id` = ? AND `tur` = ? AND `durum` IN ('planlandi','hazirlaniyor','okutma_tamam','yolda','teslim_edildi') ORDER BY `id` LIMIT 1", kiralamaId, tur);
        if (acik != 0) return acik;
        var kalemler = new List<Kayit>();
        object? tarih; string gpTur; Kayit? gp;
        if (tur == "depo_cikis")
        {
            // Outbound shipments are allowed only when the rental status is one of KesinDurumlar.
            if (!KesinDurumlar.Contains(k.Metin("durum"))) throw new Hata("Depo çıkış sevki yalnızca kesin siparişte oluşturulur.");
            var okunmus = Mutabakat(app, kiralamaId).ToDictionary(m => m.Urun, m => m.Cikan);
            foreach (var (urun, ihtiyac) in UrunIhtiyaci(app, app.Kalemler("kiralama", kiralamaId)))
            {
                // Planned quantity is the need minus what reconciliation shows has already gone
                // out. For example, need 20 with 12 out gives a line of 8, while need 5 with 5 out
                // gives no line.
                var plan = ihtiyac - (okunmus.TryGetValue(urun, out var c) ? c : 0);
                if (plan > 0) kalemler.Add(new Kayit { ["urun_id"] = urun, ["planlanan_adet"] = plan });
            }
            if (kalemler.Count == 0) throw new Hata("Tüm ürünler çıkmış; yeni çıkış sevki gerekmiyor.");
        }
        else if (tur == "depo_donus")
        {
            // Dönüş şartı: çıkan var, fakat henüz iade edilmemiş
            foreach (var m in Mutabakat(app, kiralamaId).Where(m => m.Cikan > 0 && !m.DonusVar))
                kalemler.Add(new Kayit { ["urun_id"] = m.Urun, ["planlanan_adet"] = m.Cikan });
            // Each product that went out and has no return yet gets a line planning its full
            // outbound quantity; with none, the error points to completing the outbound first.
            if (kalemler.Count == 0) throw new Hata("Dönüşü beklenen ürün yok (önce çıkış sevkini tamamlayın).");
        }
        else throw new Hata("Bu sevk türü kiralamadan oluşturulmaz.");
        // The plan time falls back to now when the rental has no planned date for this direction.
        tarih = tur == "depo_cikis" ? k["depo_cikis_plan"] : k["depo_donus_plan"];
        gpTur = tur == "depo_cikis" ? "nakliye_teslim" : "nakliye_donus";
        // The first non-cancelled task plan of the matching transport type supplies vehicle,
        // driver and deliverer name; without one, these fields stay null.
        gp = app.Db.Satir("SELECT `id`, `arac_id`, `ekip_lideri_id` FROM `gorev_plani` WHERE `kiralama_id` = ? AND `tur` = ? AND `durum` != 'iptal' ORDER BY `id` LIMIT 1", kiralamaId, gpTur);
        return app.Kaydet("sevk", new Kayit { ["tur"] = tur, ["kiralama_id"] = kiralamaId, ["plan_tarih_saat"] = Cevir.Bos(tarih) ? Tr.Simdi() : tarih, ["durum"] = "planlandi", ["gorev_plani_id"] = gp?.Id, ["arac_id"] = gp?["arac_id"], ["sofor_id"] = gp?["ekip_lideri_id"], ["teslim_eden"] = gp == null ? null : Ad(app, "personel", gp["ekip_lideri_id"]) }, kalemler: kalemler);
    }

    // ───────────────────────── barkod okutma ─────────────────────────
    static List<string> Kodlar(Kayit s) => Metin(s["okutulan_kodlar"]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Çıkışta seri barkodu depoda olan sağlam birimi çıkarır; barkodsuz ürün için [adet] gerekir.
    /// Bakım uyarısı ve fazla adet çıkışında [onay] ile kasıtlı geçilir.
    /// </summary>
    public static OkutmaSonucu Okut(Uygulama app, long sevkId, string kod, long? adet = null, bool onay = false)
    {
        var sevk = app.Bul("sevk", sevkId) ?? throw new Hata("Sevk bulunamadı.");
        // Completed or cancelled shipments return a failure result rather than throwing.
        if (sevk.Metin("durum") is "tamamlandi" or "iptal") return new OkutmaSonucu(false, $"Sevk {app.Goster("sevk", "durum", sevk["durum"])}; okutma yapılamaz.");
        // Both return types skip the warehouse check, the maintenance warning, the over-plan
        // prompt and the unit status update.
        var donus = sevk.Metin("tur") is "depo_donus" or "alt_kiralama_iade";
        // The code is uppercased here because the queries compare it against UPPER of the columns.
        kod = Metin(kod).TrBuyuk();
        if (kod.Length == 0) return new OkutmaSonucu(false, "Barkod okutun ya da ürün kodu yazın.");
        var kalemler = app.Kalemler("sevk", sevkId);
        // Önce birim barkodu / seri no aranır
        var birim = app.Db.Satir("SELECT * FROM `ekipman_birim` WHERE UPPER(`barkod`) = ? OR (COALESCE(`seri_no`,'') != '' AND UPPER(`seri_no`) = ?) LIMIT 1", kod, kod);
        Kayit? urun;
        long sayilan;
        if (birim != null)
        {
            birim = app.Bul("ekipman_birim", birim.Id);
            urun = app.Bul("urun", birim.Tam("urun_id"));
            // The count goes to the first line carrying the unit's product.
            var kalem = kalemler.FirstOrDefault(s => s.Tam("urun_id") == birim.Tam("urun_id"));
            if (kalem == null) return new OkutmaSonucu(false, $"Yanlış ürün: {Ad(app, "urun", birim["urun_id"])} bu sevkin listesinde yok.");
            // Scanned barcodes are kept as a comma list on the line, so the same unit counts at
            // most once per line.
            if (Kodlar(kalem).Contains(birim.Metin("barkod"))) return new OkutmaSonucu(false, birim.Metin("birim_tipi") == "konteyner" ? "Bu kasa / araba bu sevkte zaten sayıldı." : "Bu birim bu sevkte zaten okutuldu.");
            var konteyner = birim.Metin("birim_tipi") == "konteyner";
            // Çıkışta tekil birim depoda olmalı; bakım uyarısı onayla geçilir
            if (!donus && !konteyner)
            {
                // A single unit leaving must be in the warehouse; otherwise the message names the
                // rental it last went to.
                if (birim.Metin("durum") != "depoda")
                {
                    // Yanlış kiralamaya çıkış engeli: birim başka yere çıkmış
                    return new OkutmaSonucu(false, $"Birim depoda değil ({app.Goster("ekipman_birim", "durum", birim["durum"])}{(Cevir.Bos(birim["son_kiralama_id"]) ? "" : $" — {Ad(app, "kiralama", birim["son_kiralama_id"])}")}); çıkış reddedildi.");
                }
                // The maintenance prompt returns its third value as true; calling again with onay
                // set skips it.
                if (!onay && BakimGerekli(app, birim, urun) is { } neden)
                    return new OkutmaSonucu(false, $"Bakım gerekli: {neden}. Yine de çıkarılsın mı?", true);
            }
            // Depo dönüşünde tekil birim bu kiralamayla çıkmış olmalı
            if (donus && !konteyner && birim.Tam("son_kiralama_id") != sevk.Tam("kiralama_id") && sevk.Metin("tur") == "depo_donus") return new OkutmaSonucu(false, $"Bu birim bu kiralamayla çıkmadı ({(Cevir.Bos(birim["son_kiralama_id"]) ? "kayıt yok" : Ad(app, "kiralama", birim["son_kiralama_id"]))}).");
            // Konteyner içerik adedi kadar sayılır
            sayilan = konteyner ? Math.Max(1L, adet ?? birim.Tam("icerik_adet")) : 1L;
            // A container adds adet when given, otherwise its content count, never less than 1.
            // For example, content 24 with no adet adds 24. A single unit adds 1.
            var toplam = kalem.Tam("okutulan_adet") + sayilan;
            // On outbound, going over plan asks first. For example, planned 10, scanned 9 and a
            // container of 4 gives 13, which triggers the prompt.
            if (!donus && !onay && toplam > kalem.Tam("planlanan_adet"))
                return new OkutmaSonucu(false, $"Fazla çıkış: planlanan {kalem.Tam("planlanan_adet")}, okutulan {toplam} olacak. Onaylıyor musunuz?", true);
            // The unit's barcode is appended to the line's list; on returns the sound count also
            // rises.
            OkutmaYaz(app, kalem, sayilan, donus, string.Join(",", Kodlar(kalem).Append(birim.Metin("barkod"))), birim.Id);
            // Outbound marks the unit on-site, ties it to the rental and raises its usage count,
            // which feeds the usage check in BakimGerekli.
            if (!donus)
                app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "sahada", ["son_kiralama_id"] = sevk["kiralama_id"], ["kullanim_sayisi"] = birim.Tam("kullanim_sayisi") + 1, ["guncelleme"] = Tr.Simdi() }, birim.Id);
            // An overrun accepted with onay is logged against the shipment.
            if (!donus && onay && toplam > kalem.Tam("planlanan_adet"))
                app.KayitEkle("fazla_sevk", "sevk", sevkId, $"{urun?.Metin("ad")}: fazla çıkış onaylandı ({toplam} / {kalem.Tam("planlanan_adet")})");
        }
        else
        {
            urun = app.Db.Satir("SELECT `id` FROM `urun` WHERE UPPER(`kod`) = ? LIMIT 1", kod) is { } u ? app.Bul("urun", u.Id) : null;
            if (urun == null) return new OkutmaSonucu(false, $"Barkod bulunamadı: {kod}");
            var kalem = kalemler.FirstOrDefault(s => s.Tam("urun_id") == urun.Id);
            if (kalem == null) return new OkutmaSonucu(false, $"Yanlış ürün: {urun.Metin("ad")} bu sevkin listesinde yok.");
            // Serial-tracked products cannot be counted by product code; their units must be
            // scanned individually.
            if (urun.Metin("takip_tipi") == "seri_no") return new OkutmaSonucu(false, $"{urun.Metin("ad")} seri numaralı; birim barkodunu okutun.");
            // Products without unit barcodes need an explicit positive quantity, and their code
            // list stays unchanged.
            if (adet is null or <= 0) return new OkutmaSonucu(false, $"Barkodsuz ürün için adet girin ({urun.Metin("ad")}).");
            sayilan = adet.Value;
            var toplam = kalem.Tam("okutulan_adet") + sayilan;
            if (!donus && !onay && toplam > kalem.Tam("planlanan_adet"))
                return new OkutmaSonucu(false, $"Fazla çıkış: planlanan {kalem.Tam("planlanan_adet")}, okutulan {toplam} olacak. Onaylıyor musunuz?", true);
            OkutmaYaz(app, kalem, sayilan, donus, Metin(kalem["okutulan_kodlar"]), null);
            if (!donus && onay && toplam > kalem.Tam("planlanan_adet"))
                app.KayitEkle("fazla_sevk", "sevk", sevkId, $"{urun.Metin("ad")}: fazla çıkış onaylandı ({toplam} / {kalem.Tam("planlanan_adet")})");
        }
        // The first successful scan moves a planned shipment to preparing.
        if (sevk.Metin("durum") == "planlandi") app.Db.Guncelle("sevk", new Kayit { ["durum"] = "hazirlaniyor", ["guncelleme"] = Tr.Simdi() }, sevkId);
        // Çıkıştaki ilk okutma kiralamayı da hazırlanıyor'a alır
        if (!donus && Bul(app, "kiralama", sevk["kiralama_id"]) is { } kir && kir.Metin("durum") == "kesin")
            DurumIlerlet(app, kir.Id, "hazirlaniyor", "ilk okutma");
        return new OkutmaSonucu(true, $"{urun?.Metin("ad") ?? kod}: +{sayilan}{(donus ? " sağlam" : "")}");
    }

    static void OkutmaYaz(Uygulama app, Kayit kalem, long sayilan, bool donus, string kodlar, long? birimId)
    {
        var y = new Kayit { ["okutulan_adet"] = kalem.Tam("okutulan_adet") + sayilan, ["okutulan_kodlar"] = kodlar, ["okutma_zamani"] = Tr.Simdi(), ["okutan"] = app.Kimlik.Kullanici?.Id };
        // Return scans count as sound, capped at the planned amount. For example, planned 10,
        // sound 9 and 3 scanned gives 10 sound, while okutulan_adet becomes 12.
        if (donus) y["saglam_adet"] = Math.Min(kalem.Tam("planlanan_adet"), kalem.Tam("saglam_adet") + sayilan);
        // Only the first unit id is stored on a line; later units do not overwrite it.
        if (birimId is { } bid && Cevir.Bos(kalem["ekipman_birim_id"])) y["ekipman_birim_id"] = bid;
        app.Db.Guncelle("sevk_kalem", y, kalem.Id);
    }

    /// <summary>Seri birimin bakımı dolmuşsa neden metni döndürür, yoksa null.</summary>
    public static string? BakimGerekli(Uygulama app, Kayit birim, Kayit? urun)
    {
        // The date trigger fires when the next maintenance date is before today.
        if (!Cevir.Bos(birim["sonraki_bakim"]) && Once(birim.Metin("sonraki_bakim"), Tr.Bugun())) return $"sonraki bakım {Tr.TarihBicim(birim["sonraki_bakim"])} tarihinde geçti";
        var periyot = urun?.Tam("bakim_periyot_kullanim") ?? 0;
        // The usage trigger fires when usage since the last maintenance reaches the product's
        // period. For example, period 50, usage 130 and last at 80 gives 50 and flags. A period of
        // 0, or no product, disables this check.
        if (periyot > 0 && birim.Tam("kullanim_sayisi") - birim.Tam("son_bakim_kullanim") >= periyot) return $"son bakımdan bu yana {birim.Tam("kullanim_sayisi") - birim.Tam("son_bakim_kullanim")} kullanım (periyot {periyot})";
        return null;
    }

    /// <summary>Dönüş kalemine sağlam / hasarlı / kirli adet girer; kalan kayıp sayılır.</summary>
    public static void DonusGir(Uygulama app, long kalemId, long saglam, long hasarli, long kirli)
    {
        var q = app.Bul("sevk_kalem", kalemId) ?? throw new Hata("Sevk kalemi bulunamadı.");
        if (saglam < 0 || hasarli < 0 || kirli < 0) throw new Hata("Adetler negatif olamaz.");
        // The counts replace earlier values rather than adding to them. Their sum may not exceed
        // planned, and the remainder is stored as loss; for example, 10 with 7, 1 and 0 leaves 2.
        if (saglam + hasarli + kirli > q.Tam("planlanan_adet")) throw new Hata($"Sağlam + hasarlı + kirli ({saglam + hasarli + kirli}), çıkan adedi ({q.Tam("planlanan_adet")}) aşamaz.");
        app.Db.Guncelle("sevk_kalem", new Kayit { ["saglam_adet"] = saglam, ["hasarli_adet"] = hasarli, ["kirli_adet"] = kirli, ["kayip_adet"] = q.Tam("planlanan_adet") - saglam - hasarli - kirli, ["okutma_zamani"] = Tr.Simdi(), ["okutan"] = app.Kimlik.Kullanici?.Id }, kalemId);
    }

    /// <summary>Sevki tamamlar: eksik adet (eksik sevk onayı), dönüşlerde kayıp, irsaliye no kesinleştirme.</summary>
    public static void SevkTamamla(Uygulama app, long sevkId, bool eksikOnay, string? irsaliyeNo = null)
    {
        var sevk = app.Bul("sevk", sevkId) ?? throw new Hata("Sevk bulunamadı.");
        if (sevk.Metin("durum") == "tamamlandi") throw new Hata("Sevk zaten tamamlandı.");
        var kalemler = app.Kalemler("sevk", sevkId);
        var notlar = new List<string>();
        if (sevk.Metin("tur") == "depo_cikis")
        {
            // Lines scanned under plan are noted and block completion unless eksikOnay is set; a
            // shipment with no scans at all can never complete.
            foreach (var s in kalemler.Where(s => s.Tam("okutulan_adet") < s.Tam("planlanan_adet")))
                notlar.Add($"Eksik sevk: {Ad(app, "urun", s["urun_id"])} plan {s.Tam("planlanan_adet")}, okutulan {s.Tam("okutulan_adet")}");
            if (notlar.Count > 0 && !eksikOnay) throw new Hata($"{notlar.Count} satırda okutulan adet planın altında; eksik sevk onayı gerekli.");
            if (kalemler.Sum(s => s.Tam("okutulan_adet")) == 0) throw new Hata("Hiç okutma yapılmadı; sevk tamamlanamaz.");
        }
        else if (sevk.Metin("tur") == "depo_donus")
        {
            foreach (var q in kalemler)
            {
                // The loss here is not floored; only positive values produce a note.
                var kayip = q.Tam("planlanan_adet") - q.Tam("saglam_adet") - q.Tam("hasarli_adet") - q.Tam("kirli_adet");
                if (kayip > 0) notlar.Add($"Kayıp: {Ad(app, "urun", q["urun_id"])} {kayip} adet");
            }
        }
        var y = new Kayit { ["durum"] = "tamamlandi", ["gercek_tarih_saat"] = Tr.Simdi() };
        // A waybill number is stored trimmed, and only when a non-blank value is passed.
        if (!string.IsNullOrWhiteSpace(irsaliyeNo)) y["irsaliye_no"] = irsaliyeNo.Trim();
        // New notes follow any existing difference note, one per line; an empty existing note is
        // dropped so no blank first line appears.
        if (notlar.Count > 0) y["fark_notu"] = string.Join("\n", new[] { Metin(sevk["fark_notu"]) }.Where(x => x.Length > 0).Concat(notlar));
        // The status save and the shortage log run inside one Db.Islem call.
        app.Db.Islem(() =>
        {
            app.Kaydet("sevk", y, sevkId);
            if (notlar.Count > 0 && sevk.Metin("tur") == "depo_cikis") app.KayitEkle("eksik_sevk", "sevk", sevkId, string.Join("; ", notlar));
        });
    }

    /// <summary>Depo çıkış sevki tamamlandı: kalem adetlerini yenile; başka açık çıkış sevki kalmadıysa kiralamayı sevk edildi yap.</summary>
    static void CikisIsle(Uygulama app, Kayit sevk)
    {
        var kid = sevk.Tam("kiralama_id");
        // Line quantities of the rental are refreshed before its status is considered.
        KalemAdetleriYenile(app, kid);
        // The rental becomes shipped only when no other outbound shipment of it is still planned,
        // preparing, scanned or on the road (delivered ones do not block), and only if it is firm
        // or preparing.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk` WHERE `kiralama_id` = ? AND `tur` = 'depo_cikis' AND `durum` IN ('planlandi','hazirlaniyor','okutma_tamam','yolda') AND `id` != ?", kid, sevk.Id) == 0
            && Bul(app, "kiralama", kid) is { } k && k.Metin("durum") is "kesin" or "hazirlaniyor")
            DurumIlerlet(app, kid, "sevk_edildi", "çıkış sevkleri tamamlandı");
    }
}
