/*
 * Runs the save and delete hooks for damage/loss records, maintenance work orders and quotes, and
 * converts a quote into a rental. Damage/loss saves keep one suspected-loss availability block per
 * record. StokDus and StokGeriAl move stock down and back, and the stok_dusuldu flag records which
 * way it last went. Maintenance hooks first validate and normalise the order, then rebuild its
 * blocks and move the linked unit's status. Scrap stock is taken only once, guarded by
 * stok_islendi. Quote hooks check date order, recompute totals and discount approval, then write
 * per-line availability after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;
using CY.Arayuz;

namespace RaldaRix
{
    public static partial class Ed
    {
        // ---------- Hasar / kayıp ----------
        public static void HasarSonra(Kayit k, Kayit eski, Uygulama app)
        {
            string durum = k.Metin("durum");
            // eskiDurum is empty when there is no previous record, so every state check below
            // treats a new record as a fresh transition.
            string eskiDurum = eski?.Metin("durum") ?? string.Empty;
            if (k.Metin("tur") == "kayip")
            {
                // The record's existing suspected-loss blocks are removed first, so each save
                // leaves at most one such block instead of stacking duplicates.
                BloklariSil(app, "hasar_kayip_id", k.Id, "kayip_supheli");
                // İptal kararı kalıcı: iptal edilmiş, hiç stoktan düşülmemiş bir kayıp yeniden
                // kayıp şüphesi bloğu açmaz.
                if (durum != "bulundu_iptal" && !k.Bool("stok_dusuldu"))
                {
                    // The block starts on the detection date when it normalises to a full
                    // 10-character day, otherwise today. It ends at SonsuzTarih, so it holds stock
                    // until a later save or StokDus removes it.
                    BlokEkle(app, new Kayit { ["urun_id"] = k["urun_id"], ["ekipman_birim_id"] = k["ekipman_birim_id"], ["kaynak_turu"] = "kayip_supheli", ["yon"] = "dusen", ["kiralama_id"] = k["kiralama_id"],
                        ["hasar_kayip_id"] = k.Id, ["baslangic"] = Gun(k["tespit_tarihi"]).Length == 10 ? Gun(k["tespit_tarihi"]) : Tr.Bugun(), ["bitis"] = SonsuzTarih,
                        ["adet"] = k.Tam("adet"), ["aciklama"] = k.Metin("kayit_no") + " kayıp şüphesi" });
                }
                // Onaylı kayıp ileride bulundu → stoğu geri
                if (durum == "bulundu_iptal" && eskiDurum != "bulundu_iptal")
                {
                    if (k.Bool("stok_dusuldu")) StokGeriAl(app, k);
                    // Adds up incoming payments linked to this record. COALESCE turns "no rows"
                    // into 0, so the refund text and warning appear only when money was collected.
                    decimal tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `hasar_kayip_id` = ? AND `yon` = 'giris'", k.Id);
                    app.KayitEkle("kayip_bulundu", "hasar_kayip", k.Id, k.Metin("kayit_no") + " bulundu; bedel iptal edildi" + (tahsilat > 0 ? " — tahsil edilen " + Para(tahsilat) + " iade edilmeli" : string.Empty));
                    if (tahsilat > 0) app.Bildir("uyari", "Bu kayıp için " + Para(tahsilat) + " tahsil edilmişti; müşteriye iade tahsilatı girin.");
                }
            }
            // Logged only on the transition into vazgecildi. The amount comes from the previous
            // version when there is one, otherwise from the current record.
            if (durum == "vazgecildi" && eskiDurum != "vazgecildi")
                app.KayitEkle("hasar_vazgecildi", "hasar_kayip", k.Id, k.Metin("kayit_no") + " bedelinden vazgeçildi (" + Para(eski?.Ondalik("musteri_bedeli") ?? k.Ondalik("musteri_bedeli")) + ")");

            // If the record moved between rentals, both are refreshed: moving from rental 5 to 8
            // recalculates 8 here and 5 on the next line.
            if (!Cevir.Bos(k["kiralama_id"])) KiralamaFinansYenile(app, k.Tam("kiralama_id"));
            if (eski != null && !Cevir.Bos(eski["kiralama_id"]) && eski.Tam("kiralama_id") != k.Tam("kiralama_id"))
                KiralamaFinansYenile(app, eski.Tam("kiralama_id"));
            // Only the current sub-rental is refreshed; a sub-rental the record was moved away
            // from is not recalculated here.
            if (!Cevir.Bos(k["alt_kiralama_id"])) AltKiralamaFinansYenile(app, k.Tam("alt_kiralama_id"));
        }

        public static void HasarSilOnce(Kayit k, Uygulama app)
        {
            string durum = k.Metin("durum");
            // Records already invoiced, collected or taken from stock cannot be deleted, because
            // that would leave stock or money changes with no source record.
            if (durum == "faturalandi" || durum == "tahsil_edildi" || k.Bool("stok_dusuldu"))
                throw new Hata("Faturalanmış, tahsil edilmiş ya da stoktan düşülmüş hasar / kayıp kaydı silinemez.");
            // Removes blocks of every source tied to this record, not only suspected-loss ones,
            // then unlinks maintenance orders so none points at the deleted row.
            BloklariSil(app, "hasar_kayip_id", k.Id);
            app.Db.Sorgu("UPDATE `bakim` SET `hasar_kayip_id` = NULL WHERE `hasar_kayip_id` = ?", k.Id);
        }

        public static void HasarSilSonra(Kayit k, Uygulama app)
        {
            // Runs after the delete, so the rental and sub-rental totals are recalculated without
            // this record.
            if (!Cevir.Bos(k["kiralama_id"])) KiralamaFinansYenile(app, k.Tam("kiralama_id"));
            if (!Cevir.Bos(k["alt_kiralama_id"])) AltKiralamaFinansYenile(app, k.Tam("alt_kiralama_id"));
        }

        // Kesin kayıp onayı: stok buradan düşer
        public static void StokDus(Uygulama app, Kayit hk)
        {
            // Makes the call idempotent: it does nothing if stock was already taken, the record is
            // not a loss, or the loss was cancelled as found.
            if (hk.Bool("stok_dusuldu") || hk.Metin("tur") != "kayip" || hk.Metin("durum") == "bulundu_iptal") return;
            Kayit urun = app.Bul("urun", hk.Tam("urun_id"));
            // With no product row the method returns before setting stok_dusuldu, so a later call
            // can try again.
            if (urun == null) return;
            if (urun.Metin("takip_tipi") == "seri_no")
            {
                // With no specific unit, it picks up to adet on-site single units of this product
                // from the same rental, lowest id first. LIMIT is at least 1, so adet 3 gives
                // LIMIT 3 and adet 0 gives LIMIT 1. Fewer matches mark fewer units.
                List<long> ids = Cevir.Bos(hk["ekipman_birim_id"])
                    ? app.Db.KolonTam("SELECT `id` FROM `ekipman_birim` WHERE `urun_id` = ? AND `son_kiralama_id` = ? AND `durum` = 'sahada' AND `birim_tipi` = 'tekil' ORDER BY `id` LIMIT " + Math.Max(1L, hk.Tam("adet")), urun.Id, hk.Tam("kiralama_id"))
                    : new List<long> { hk.Tam("ekipman_birim_id") };
                foreach (long id in ids) app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "kayip", ["guncelleme"] = Tr.Simdi() }, id);
                // Unit statuses just changed, so the product's serial stock count is recomputed
                // from them.
                SeriStokYenile(app, urun.Id);
            }
            else
            {
                // For quantity-tracked products the deduction is clamped at zero: stock 2 minus
                // adet 5 stores 0.
                app.Db.Guncelle("urun", new Kayit { ["stok_adet"] = Math.Max(0L, urun.Tam("stok_adet") - hk.Tam("adet")) }, urun.Id);
            }
            // Setting the flag before removing the block matters: HasarSonra checks stok_dusuldu
            // and will not reopen a suspicion block for stock that is already gone.
            app.Db.Guncelle("hasar_kayip", new Kayit { ["stok_dusuldu"] = 1L }, hk.Id);
            BloklariSil(app, "hasar_kayip_id", hk.Id, "kayip_supheli");
            app.KayitEkle("kayip_onay", "hasar_kayip", hk.Id, hk.Metin("kayit_no") + ": " + hk.Tam("adet") + " adet " + urun.Metin("ad") + " kayıp olarak stoktan düşüldü");
        }

        /// <summary>
        /// Reverses StokDus. Lost units return to depoda, or the quantity is added back, and the
        /// flag is cleared. HasarSonra calls it only when stok_dusuldu is set.
        /// </summary>
        private static void StokGeriAl(Uygulama app, Kayit hk)
        {
            Kayit urun = app.Bul("urun", hk.Tam("urun_id"));
            if (urun == null) return;
            if (urun.Metin("takip_tipi") == "seri_no")
            {
                // The same rental-scoped selection as StokDus, but over units currently marked
                // kayip, so only units this path could have marked are restored.
                List<long> ids = Cevir.Bos(hk["ekipman_birim_id"])
                    ? app.Db.KolonTam("SELECT `id` FROM `ekipman_birim` WHERE `urun_id` = ? AND `son_kiralama_id` = ? AND `durum` = 'kayip' ORDER BY `id` LIMIT " + Math.Max(1L, hk.Tam("adet")), urun.Id, hk.Tam("kiralama_id"))
                    : new List<long> { hk.Tam("ekipman_birim_id") };
                foreach (long id in ids) app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "depoda", ["guncelleme"] = Tr.Simdi() }, id);
                SeriStokYenile(app, urun.Id);
            }
            else
            {
                app.Db.Guncelle("urun", new Kayit { ["stok_adet"] = urun.Tam("stok_adet") + hk.Tam("adet") }, urun.Id);
            }
            // Clearing the flag lets a later StokDus call deduct again.
            app.Db.Guncelle("hasar_kayip", new Kayit { ["stok_dusuldu"] = 0L }, hk.Id);
        }

        // ---------- Bakım / temizlik ----------
        public static Kayit BakimOnce(Kayit k, Kayit eski, Uygulama app)
        {
            // A linked unit overrides any submitted product. A single (tekil) unit always forces
            // adet to 1.
            Kayit birim = Bul(app, "ekipman_birim", k["ekipman_birim_id"]);
            if (birim != null)
            {
                k["urun_id"] = birim["urun_id"];
                if (birim.Metin("birim_tipi") == "tekil")
                    k["adet"] = 1L;
            }
            // The order check runs only when both dates are full days; partial or empty dates pass
            // without it.
            if (Gun(k["planlanan_bitis"]).Length == 10 && Gun(k["baslangic"]).Length == 10 && Once(Gun(k["planlanan_bitis"]), Gun(k["baslangic"])))
                throw new DogrulamaHatasi("planlanan_bitis", "Planlanan bitiş başlangıçtan önce olamaz.");
            string durum = k.Metin("durum");
            if (durum == "tamamlandi")
            {
                // Completion defaults: a hurdaya_ayirma order becomes hurda and anything else
                // kullanima_hazir. A missing actual end becomes today.
                if (Cevir.Bos(k["sonuc"])) k["sonuc"] = k.Metin("tur") == "hurdaya_ayirma" ? "hurda" : "kullanima_hazir";
                if (Cevir.Bos(k["gercek_bitis"])) k["gercek_bitis"] = Tr.Bugun();
                // Full scrap with no count scraps the whole order.
                if (k.Metin("sonuc") == "hurda" && k.Tam("hurda_adet") <= 0) k["hurda_adet"] = k.Tam("adet");
                // Partial scrap must leave at least one good item and scrap at least one: for adet
                // 5, hurda_adet must be 1 to 4.
                if (k.Metin("sonuc") == "kismi_hurda" && (k.Tam("hurda_adet") <= 0 || k.Tam("hurda_adet") >= k.Tam("adet")))
                    throw new DogrulamaHatasi("hurda_adet", "Kısmi hurdada hurda adet 1 ile " + (k.Tam("adet") - 1) + " arasında olmalı.");
            }
            // Non-scrap results drop hurda_adet, so a stale count can never reach the stock
            // deduction in BakimSonra.
            if (k.Metin("sonuc") is not ("hurda" or "kismi_hurda")) k["hurda_adet"] = null;
            if (k.Tam("hurda_adet") > k.Tam("adet")) throw new DogrulamaHatasi("hurda_adet", "Hurda adet iş emri adedini aşamaz.");
            // Once scrap stock is processed, the order cannot leave tamamlandi, because nothing
            // here would put that stock back.
            if (eski != null && eski.Metin("durum") == "tamamlandi" && durum != "tamamlandi" && eski.Bool("stok_islendi"))
                throw new Hata("Hurdası stoktan düşülmüş iş emri yeniden açılamaz.");
            return k;
        }

        /// <summary>
        /// Block source: temizlik_yikama maps to temizlik, hasar_onarim to hasar, and every other
        /// type to bakim.
        /// </summary>
        private static string BakimKaynagi(Kayit k) => k.Metin("tur") == "temizlik_yikama" ? "temizlik" : k.Metin("tur") == "hasar_onarim" ? "hasar" : "bakim";

        public static void BakimSonra(Kayit k, Kayit eski, Uygulama app)
        {
            string durum = k.Metin("durum");
            object hasarId = k["hasar_kayip_id"];
            // All of the order's blocks are dropped on every save and recreated only while the
            // order is open, so completing or cancelling it frees availability.
            BloklariSil(app, "bakim_id", k.Id);
            Kayit birim = Bul(app, "ekipman_birim", k["ekipman_birim_id"]);
            if (durum is "bekliyor" or "devam_ediyor")
            {
                string bitis = Gun(k["planlanan_bitis"]);
                // An overdue planned end is moved to tomorrow, so an order still in progress keeps
                // blocking stock.
                if (Once(bitis, Tr.Bugun())) bitis = GunEkle(Tr.Bugun(), 1);
                BlokEkle(app, new Kayit { ["urun_id"] = k["urun_id"], ["ekipman_birim_id"] = k["ekipman_birim_id"], ["kaynak_turu"] = BakimKaynagi(k), ["yon"] = "dusen", ["bakim_id"] = k.Id,
                    ["hasar_kayip_id"] = Cevir.Bos(hasarId) ? null : hasarId, ["kiralama_id"] = Cevir.Bos(k["kiralama_id"]) ? null : k["kiralama_id"], ["baslangic"] = Gun(k["baslangic"]), ["bitis"] = bitis,
                    ["adet"] = k.Tam("adet"), ["aciklama"] = k.Metin("bakim_no") + " · " + app.Goster("bakim", "tur", k["tur"]) });
                // Only single units sitting in depoda or hasarli move to temizlikte or bakimda;
                // units on site or already busy keep their status.
                if (birim != null && birim.Metin("birim_tipi") == "tekil" && birim.Metin("durum") is "depoda" or "hasarli")
                    app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = k.Metin("tur") == "temizlik_yikama" ? "temizlikte" : "bakimda", ["guncelleme"] = Tr.Simdi() }, birim.Id);
            }
            else if (durum == "tamamlandi" && (eski?.Metin("durum") ?? string.Empty) != "tamamlandi")
            {
                // This branch runs only on the first transition into tamamlandi, so re-saving a
                // completed order does not repeat the unit or stock changes.
                string sonuc = k.Metin("sonuc");
                if (birim != null)
                {
                    var g = new Kayit { ["guncelleme"] = Tr.Simdi() };
                    if (sonuc == "hurda") g["durum"] = "hurda";
                    else
                    {
                        g["durum"] = "depoda";
                        // Only these maintenance types reset the maintenance schedule; cleaning or
                        // scrapping does not touch son_bakim.
                        if (k.Metin("tur") is "periyodik_bakim" or "periyodik_kontrol_test" or "ariza_onarim" or "hasar_onarim")
                        {
                            g["son_bakim"] = Gun(k["gercek_bitis"]);
                            g["son_bakim_kullanim"] = birim.Tam("kullanim_sayisi");
                            // The next due date is the completion day plus the product's period,
                            // for example 30 days. A period of 0 or a missing product leaves
                            // sonraki_bakim unchanged.
                            long periyot = Bul(app, "urun", birim["urun_id"])?.Tam("bakim_periyot_gun") ?? 0;
                            if (periyot > 0) g["sonraki_bakim"] = GunEkle(Gun(k["gercek_bitis"]), (int)periyot);
                        }
                    }
                    app.Db.Guncelle("ekipman_birim", g, birim.Id);
                    SeriStokYenile(app, birim.Tam("urun_id"));
                }
                // Only quantity-tracked products lose stock here; serial products already drop via
                // the unit status set above. stok_islendi is set either way, so the scrap is
                // processed once and BakimOnce refuses reopening.
                if ((sonuc == "hurda" || sonuc == "kismi_hurda") && !k.Bool("stok_islendi"))
                {
                    Kayit urun = app.Bul("urun", k.Tam("urun_id"));
                    if (urun != null && urun.Metin("takip_tipi") != "seri_no")
                        app.Db.Guncelle("urun", new Kayit { ["stok_adet"] = Math.Max(0L, urun.Tam("stok_adet") - k.Tam("hurda_adet")) }, urun.Id);
                    app.Db.Guncelle("bakim", new Kayit { ["stok_islendi"] = 1L }, k.Id);
                    app.KayitEkle("hurda", "bakim", k.Id, k.Metin("bakim_no") + ": " + k.Tam("hurda_adet") + " adet " + Ad(app, "urun", k["urun_id"]) + " hurdaya ayrıldı");
                }
            }
            else if (durum == "iptal" && birim != null && birim.Metin("durum") is "bakimda" or "temizlikte")
                app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "depoda", ["guncelleme"] = Tr.Simdi() }, birim.Id);
            // Refreshes the linked rental's finances after every save, whatever the status.
            if (!Cevir.Bos(k["kiralama_id"])) KiralamaFinansYenile(app, k.Tam("kiralama_id"));
        }

        public static void BakimSilOnce(Kayit k, Uygulama app)
        {
            // Deleting an order whose scrap was processed would leave stock reduced with no
            // source, so it is refused.
            if (k.Bool("stok_islendi")) throw new Hata("Hurdası stoktan düşülmüş iş emri silinemez.");
            BloklariSil(app, "bakim_id", k.Id);
            // Unlinks damage records from the order and returns a unit still held by it to depoda.
            app.Db.Sorgu("UPDATE `hasar_kayip` SET `bakim_id` = NULL WHERE `bakim_id` = ?", k.Id);
            Kayit birim = Bul(app, "ekipman_birim", k["ekipman_birim_id"]);
            if (birim != null && birim.Metin("durum") is "bakimda" or "temizlikte")
                app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "depoda" }, birim.Id);
        }

        // ---------- Tarih sırası ----------
        public static void TarihSirasi(Kayit k)
        {
            // Reads TarihAlanlari in their listed order. If any of them is empty, the whole check
            // is skipped.
            var list = TarihAlanlari.Select(a => k.Metin(a)).ToList();
            if (list.Any(x => x.Length == 0)) return;
            // Each date must not be earlier than the one before; equal dates pass.
            for (int j = 1; j < list.Count; j++)
                if (Once(list[j], list[j - 1]))
                    throw new Hata("Tarih sırası hatalı: kurulum ≤ etkinlik başlangıcı ≤ etkinlik bitişi ≤ söküm bitişi olmalı.");
        }

        private static bool TarihDegisti(Kayit k, Kayit eski)
        {
            if (eski == null) return false;
            // Only fields present in k count as changed, so a partial update that omits a date
            // never triggers a revision. With no previous record it returns false.
            return TarihAlanlari.Concat(new[] { "depo_cikis_plan", "depo_donus_plan" }).Any(a => k.ContainsKey(a) && Metin(k[a]) != Metin(eski[a]));
        }

        // tablo: "teklif" / "kiralama"; kalemler null ise eski'den gelir
        private static List<Kayit> BelgeKalemleri(Uygulama app, string tablo, Kayit k, Kayit eski, List<Kayit> kalemler)
        {
            Kayit musteri = Bul(app, "musteri", k["musteri_id"]);
            // Lines come from the supplied list, else from the stored lines of the previous
            // version, else none for a new document.
            List<Kayit> src = kalemler ?? (eski != null ? app.Kalemler(tablo, eski.Id) : new List<Kayit>());
            long gun = k.Tam("kira_gun");
            var list = src.Select(s => KalemHazirla(app, s, musteri, gun)).ToList();
            (decimal ara, decimal kdv) = Toplamlar(list, k.Ondalik("genel_iskonto_orani"));
            k["ara_toplam"] = ara;
            k["kdv_tutari"] = kdv;
            // The threshold comes from the max_iskonto setting, default 15. A general or per-line
            // discount of 20 would need approval.
            decimal sinir = AyarD(app, "max_iskonto", 15);
            bool buyuk = k.Ondalik("genel_iskonto_orani") > sinir || list.Any(s => s.Ondalik("iskonto_orani") > sinir);
            // A sales user's save sets or clears the flag every time. An administrator saving a
            // pending document clears it and logs the approval. Anyone else leaves the flag as
            // submitted.
            if (RolMu(app, "satis"))
                k["onay_bekliyor"] = buyuk ? 1L : 0L;
            else if (app.Kimlik.Kullanici != null && app.Kimlik.Yonetici && eski != null && eski.Bool("onay_bekliyor"))
            {
                k["onay_bekliyor"] = 0L;
                app.KayitEkle("iskonto_onay", tablo, eski.Id, eski.MetinVeyaNull(tablo == "teklif" ? "teklif_no" : "kiralama_no") + " iskontosu onaylandı (" + Yuzde(k.Ondalik("genel_iskonto_orani"), 1) + ")");
            }
            return list;
        }

        public static Kayit TeklifOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            TarihSirasi(k);
            // kira_gun is recomputed before BelgeKalemleri, because line pricing reads it.
            k["kira_gun"] = KiraGun(app, k);
            if (Cevir.Bos(k["gecerlilik_tarihi"]))
                k["gecerlilik_tarihi"] = GunEkle(Gun(k["tarih"]).Length == 10 ? Gun(k["tarih"]) : Tr.Bugun(), (int)AyarT(app, "teklif_gecerlilik_gun", 7));
            // Called for its effect on k: totals and the approval flag. The returned lines are not
            // used here.
            BelgeKalemleri(app, "teklif", k, eski, kalemler);
            string durum = k.Metin("durum");
            string eskiDurum = eski?.Metin("durum") ?? string.Empty;
            // A pending discount blocks only moving into gonderildi or kabul; saving a quote
            // already in those states is allowed.
            if (k.Bool("onay_bekliyor") && (durum == "gonderildi" || durum == "kabul") && durum != eskiDurum)
                throw new Hata("İskonto yönetici onayı bekliyor; teklif gönderilemez.");
            if (eski != null && (eskiDurum == "gonderildi" || eskiDurum == "revize_edildi") && (kalemler != null || TarihDegisti(k, eski)))
            {
                // Editing lines or dates of a sent quote without an explicit status change bumps
                // the revision (2 becomes 3) and marks it revize_edildi.
                if (durum == eskiDurum) { k["revizyon"] = eski.Tam("revizyon") + 1; k["durum"] = "revize_edildi"; }
            }
            Kayit musteri = Bul(app, "musteri", k["musteri_id"]);
            if (musteri != null && musteri.Bool("kara_liste"))
                app.Bildir("uyari", "Müşteri kara listede (" + musteri.Metin("kara_liste_nedeni") + "); teklif kaydedildi ama siparişe dönüştürülemez.");
            return k;
        }

        public static void TeklifSonra(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            Kayit musteri = Bul(app, "musteri", k["musteri_id"]);
            var eksikler = new List<string>();
            Kayit belge = k.Kopya();
            // Re-reads the stored lines after saving, checks each one's availability with no
            // rental excluded, and writes the results back to the line.
            foreach (Kayit ham in app.Kalemler("teklif", k.Id))
            {
                Kayit veri = KalemHazirla(app, ham, musteri, k.Tam("kira_gun"));
                (long musait, long eksik) = KalemMusaitligi(app, belge, veri, 0);
                veri["musait_adet"] = musait;
                veri["eksik_adet"] = eksik;
                KalemYaz(app, "teklif_kalem", ham, veri, KalemHesapAlanlari.Concat(new[] { "musait_adet", "eksik_adet" }));
                if (eksik > 0) eksikler.Add(Tr.TrKucuk(veri.Metin("aciklama")) + " " + eksik);
            }
            string ozet = eksikler.Count == 0 ? "Tüm kalemler müsait" : eksikler.Count + " kalemde eksik: " + string.Join(", ", eksikler);
            // The summary is cut to 250 characters before storing.
            app.Db.Guncelle("teklif", new Kayit { ["musaitlik_ozeti"] = Tr.Kisalt(ozet, 250) }, k.Id);
        }

        // Belge + kalemin müsaitlik sonucu: ürün için ("musait": kalan, eksik: istenen-kalan), set paketi için SetMusait.
        public static (long musait, long eksik) KalemMusaitligi(Uygulama app, Kayit belge, Kayit kalem, long haricKiralama)
        {
            string tur = kalem.Metin("kalem_turu");
            long adet = kalem.Tam("adet");
            if ((tur == "urun" || tur == "alt_kiralama") && !Cevir.Bos(kalem["urun_id"]))
            {
                Kayit urun = app.Bul("urun", kalem.Tam("urun_id"));
                (string bas, string bit) = BlokDonemi(app, belge, urun);
                MusaitlikSonucu sonuc = Musait(app, kalem.Tam("urun_id"), bas, bit, false, haricKiralama);
                // Both values are clamped at zero: adet 10 with 7 free gives (7, 3), and with -2
                // free gives (0, 10).
                return (Math.Max(0, sonuc.Musait), Math.Max(0, adet - Math.Max(0, sonuc.Musait)));
            }
            if (tur == "set" && !Cevir.Bos(kalem["set_paket_id"]))
            {
                (string bas, string bit) = BlokDonemi(app, belge, null);
                SetMusaitlikSonucu sonuc = SetMusait(app, kalem.Tam("set_paket_id"), bas, bit, false, haricKiralama);
                // For sets, the available count from SetMusait is returned unclamped.
                return (sonuc.Musait, Math.Max(0, adet - sonuc.Musait));
            }
            // Lines that are neither products nor sets, or that lack an id, count as fully
            // available: (adet, 0).
            return (adet, 0);
        }

        // ---------- Teklif → Kiralama ----------
        public static long TeklifiDonustur(Uygulama app, long teklifId, string durum = "opsiyon")
        {
            Kayit t = app.Bul("teklif", teklifId) ?? throw new Hata("Teklif bulunamadı.");
            // A quote that already has a kiralama_id was converted before, so a second conversion
            // is refused.
            if (!Cevir.Bos(t["kiralama_id"])) throw new Hata("Bu teklif zaten " + Ad(app, "kiralama", t["kiralama_id"]) + " siparişine dönüştürüldü.");
            string teklifDurumu = t.Metin("durum");
            if (teklifDurumu == "red" || teklifDurumu == "suresi_doldu") throw new Hata("Reddedilen ya da süresi dolan teklif siparişe dönüştürülemez.");
            if (t.Bool("onay_bekliyor")) throw new Hata("İskonto yönetici onayı bekliyor; teklif siparişe dönüştürülemez.");
            Kayit musteri = Bul(app, "musteri", t["musteri_id"]);
            if (musteri != null && musteri.Bool("kara_liste")) throw new Hata("Müşteri kara listede; teklif siparişe dönüştürülemez.");
            string[] alanlar = { "kalem_turu", "urun_id", "set_paket_id", "aciklama", "adet", "gun", "birim_gunluk_fiyat", "carpan_elle", "iskonto_orani", "kdv_orani" };
            // Only the listed line fields are copied to the new rental; stored totals and
            // availability fields are left behind.
            var kalemler = app.Kalemler("teklif", teklifId).Select(s => s.Sec(alanlar)).ToList();
            // The rental is saved first so its id can be written back to the quote. That write
            // marks the quote kabul and makes the check above refuse any repeat.
            return app.Db.Islem(() =>
            {
                long id = app.Kaydet("kiralama", new Kayit
                {
                    ["teklif_id"] = teklifId, ["musteri_id"] = t["musteri_id"], ["mekan_id"] = t["mekan_id"], ["etkinlik_adi"] = t["etkinlik_adi"],
                    ["etkinlik_turu"] = t["etkinlik_turu"], ["kisi_sayisi"] = t["kisi_sayisi"], ["kurulum_bas"] = t["kurulum_bas"], ["etkinlik_bas"] = t["etkinlik_bas"],
                    ["etkinlik_bit"] = t["etkinlik_bit"], ["sokum_bit"] = t["sokum_bit"], ["genel_iskonto_orani"] = t["genel_iskonto_orani"],
                    ["satis_temsilcisi_id"] = t["satis_temsilcisi_id"], ["durum"] = durum
                }, kalemler: kalemler);
                app.Db.Guncelle("teklif", new Kayit { ["durum"] = "kabul", ["kiralama_id"] = id, ["guncelleme"] = Tr.Simdi() }, teklifId);
                app.KayitEkle("teklif_donustu", "teklif", teklifId, t.Metin("teklif_no") + " → " + app.GorunumAdi("kiralama", id));
                return id;
            });
        }
    }
}
