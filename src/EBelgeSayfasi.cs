/*
 * Builds the e-invoice / e-waybill preparation page as two cards: recent rentals awaiting an
 * invoice and recent outbound shipments awaiting a waybill. Each row shows a status badge and, for
 * users allowed to write, buttons that save a new status through the system save, then log the
 * change, broadcast it and refresh the page. The export buttons pass only the rows in
 * 'aktarima_hazir' status to the row builders. Those builders flatten each rental line and damage
 * record, or each scanned shipment line, into spreadsheet rows whose column order matches the
 * header arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;

namespace RaldaRix;

/// <summary>e-Fatura ve e-İrsaliye taslak hazırlığı. Program GİB/entegratör gönderimi yapmaz;
/// önce tam alanlı veri ve operatör portalına yüklenecek Excel dosyası üretilir.</summary>
public static class EBelgeSayfasi
{
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Without price visibility the whole page is replaced by a warning, so neither card is
        // built.
        if (!Ed.FiyatGorur(app)) { return Uyari("Bu ekran tutar içerir; yetkiniz yok."); }
        // Write access comes from rental write permission or the accounting role; when it is false
        // the action column stays null for every row.
        bool yaz = app.Kimlik.Izin("kiralama", "yaz") || Ed.RolMu(app, "muhasebe");
        return new SayfaIcerigi(Dikey(16,
Uyari("Program e-Fatura / e-İrsaliye göndermez: veriler entegratör portalına yüklenecek Excel dosyası olarak hazırlanır. Zorunluluk eşikleri ve düzenleme süreleri mali müşavirle doğrulanmalıdır.", "bilgi"),
                Faturalar(app, b, yaz),
                Irsaliyeler(app, b, yaz)), "e-Fatura / e-İrsaliye hazırlığı")
        { AltBaslik = "UBL-TR alanlarına eşlenmiş dışa aktarım" };
    }

    private static UIElement Faturalar(Uygulama app, SayfaBaglami b, bool yaz)
    {
        // Matches rentals already in the export flow, plus finished or closed rentals whose status
        // is 'hazir_degil' or null, because COALESCE turns null into 'hazir_degil'. Newest event
        // start comes first, capped at 40, and each id is then reloaded as a full record.
        var liste = app.Db.Satirlar("SELECT `id` FROM `kiralama` WHERE (`e_belge_durumu` IN ('aktarima_hazir','entegratore_aktarildi')) OR (`durum` IN ('donus_tamam','kapandi') AND COALESCE(`e_belge_durumu`,'hazir_degil') = 'hazir_degil') ORDER BY `etkinlik_bas` DESC LIMIT 40")
            .Select(r => app.Bul("kiralama", r.Id)!).ToList();
        var satirlar = new List<IEnumerable<object>>();
        foreach (var k in liste)
        {
            var m = Ed.Bul(app, "musteri", k["musteri_id"]); long id = k.Id;
            // The box is captured by the "Kesildi" closure, so the invoice number is read at click
            // time, not when the row is built.
            var faturaNo = Metin(null, k.Metin("fatura_no"), "Fatura no");
            faturaNo.Width = 140;
            UIElement? islem = null;
            if (yaz)
            {
                // "Aktarıldı" appears only in 'aktarima_hazir', and "Hazırla" only when the status
                // is 'hazir_degil' or empty; the number box and "Kesildi" are added in every
                // state.
                islem = Yatay(6,
                    k.Metin("e_belge_durumu") == "aktarima_hazir" ? Buton("Aktarıldı", "hayalet", "gonder", () => Durum(app, b, id, new Kayit { ["e_belge_durumu"] = "entegratore_aktarildi" })) : null,
                    k.Metin("e_belge_durumu") is "hazir_degil" or "" ? Buton("Hazırla", "hayalet", "onay", () => Durum(app, b, id, new Kayit { ["e_belge_durumu"] = "aktarima_hazir" })) : null,
                    faturaNo,
                    Buton("Kesildi", "ikincil", "onay", () =>
                    {
                        // A blank or whitespace-only number stops with a warning. Otherwise the
                        // trimmed number and the 'kesildi' status are written in one save.
                        if (faturaNo.Deger.Trim().Length == 0) { app.Bildir("uyari", "Kesilen fatura numarasını yazın."); return; }
                        Durum(app, b, id, new Kayit { ["fatura_no"] = faturaNo.Deger.Trim(), ["e_belge_durumu"] = "kesildi" });
                    }));
            }
            // Matrah is the grand total minus VAT, e.g. 1200 total with 200 VAT shows 1000. The
            // document type is e-Fatura only when the customer is flagged, and a missing tax id
            // shows "eksik!".
            satirlar.Add(new object?[] { IkiSatir(k.Metin("kiralama_no") + " · " + (m?.Metin("unvan") ?? "—"),
                (m?.Bool("e_fatura_mukellefi") == true ? "e-Fatura" : "e-Arşiv") + " · VKN/TCKN " + (m?.Metin("vkn_tckn") is { Length: > 0 } vk ? vk : "eksik!")),
                Ed.Para(k.Ondalik("genel_toplam") - k.Ondalik("kdv_tutari")), Ed.Para(k["kdv_tutari"]), Ed.Para(k["hasar_kayip_toplam"]),
                SecimRozeti(app, "kiralama", "e_belge_durumu", k["e_belge_durumu"]), islem });
        }
        var grid = Tablo(new[] { new TabloSutunu("Kiralama / alıcı", false, "2*"), new TabloSutunu("Matrah", true), new TabloSutunu("KDV", true), new TabloSutunu("Hasar (KDV'li)", true), new TabloSutunu("Durum", false), new TabloSutunu("İşlem", false) },
            satirlar, acki: i => Gezgin.Ac("kiralama", liste[i].Id), yoksa: "Faturası hazırlanacak kiralama yok.");
        var excel = Buton("Fatura satırlarını Excel'e aktar", "ana", "excel", () =>
            FaturaExcel(app, liste.Where(k => k.Metin("e_belge_durumu") == "aktarima_hazir").ToList()));
        return Ui.Kart(Dikey(10, grid, excel), "e-Fatura / e-Arşiv hazırlığı", null, liste.Count + " kiralama");
    }

    private static void Durum(Uygulama app, SayfaBaglami b, long id, Kayit veri)
    {
        // Logging, broadcasting and refreshing run only when Dene reports a successful save. The
        // log text adds the invoice number only when the update carries a non-empty one.
        if (KayitIslemleri.Dene(app, () => Ed.SistemKaydet(app, "kiralama", id, veri)))
        {
            app.KayitEkle("e_belge", "kiralama", id, app.GorunumAdi("kiralama", id) + ": " + app.Goster("kiralama", "e_belge_durumu", veri["e_belge_durumu"]) + (Cevir.Bos(veri["fatura_no"]) ? string.Empty : " · " + veri["fatura_no"]));
            KayitIslemleri.Duyur("kiralama", id); b.Yenile();
        }
    }

    public static List<IReadOnlyList<object?>> FaturaSatirlari(Uygulama app, IEnumerable<Kayit> kiralamalar)
    {
        var rows = new List<IReadOnlyList<object?>>();
        // The damage VAT rate comes from settings and defaults to 20.
        decimal hasarKdv = Ed.AyarD(app, "hasar_kdv_orani", 20);
        foreach (var k in kiralamalar)
        {
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            string tip = m?.Bool("e_fatura_mukellefi") == true ? "e-Fatura" : "e-Arşiv";
            // Builds the eight buyer columns that open every row, ahead of the order-specific
            // columns.
            object?[] alici() => new object?[] { tip, m?.Metin("vkn_tckn"), m?.Metin("unvan"), m?.Metin("vergi_dairesi"), m?.Metin("adres"), m?.Metin("ilce"), m?.Metin("il"), m?.Metin("eposta") };
            foreach (var kl in app.Kalemler("kiralama", k.Id))
            {
                // The rental's general discount percent reduces each line. For example, 1000 at
                // 10% gives 900, and a 20% rate gives 180 VAT. With 3 units the unit price is 300
                // and the discount column 100; a zero quantity puts the whole amount in the unit
                // price column.
                decimal tutar = Ed.Yuvarla(kl.Ondalik("tutar") * (1 - k.Ondalik("genel_iskonto_orani") / 100), 2);
                decimal kdv = Ed.Yuvarla(tutar * kl.Ondalik("kdv_orani") / 100, 2);
                rows.Add(alici().Concat(new object?[] { k.Metin("kiralama_no"), kl.Metin("aciklama") + " kiralama bedeli (" + kl.Tam("gun") + " gün)", kl.Tam("adet"), "C62",
                    kl.Tam("adet") > 0 ? Ed.Yuvarla(tutar / kl.Tam("adet"), 2) : tutar, Ed.Yuvarla(kl.Ondalik("tutar") - tutar, 2), kl.Ondalik("kdv_orani"), kdv, tutar }).ToList());
            }
            // Only damage charged to the customer is included, and the 'vazgecildi' and
            // 'bulundu_iptal' states are left out. The fee is used as the line amount with no
            // discount, taxed at the settings rate, e.g. 500 at 20 gives 100.
            foreach (var h in app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = k.Id, ["musteriye_yansit"] = 1, ["durum not in"] = new[] { "vazgecildi", "bulundu_iptal" } }))
            {
                decimal bedel = h.Ondalik("musteri_bedeli");
                rows.Add(alici().Concat(new object?[] { k.Metin("kiralama_no"), "Hasar / kayıp bedeli — " + Ed.Ad(app, "urun", h["urun_id"]) + " (" + h.Metin("kayit_no") + ")", h.Tam("adet"), "C62",
                    h.Tam("adet") > 0 ? Ed.Yuvarla(bedel / h.Tam("adet"), 2) : bedel, 0m, hasarKdv, Ed.Yuvarla(bedel * hasarKdv / 100, 2), bedel }).ToList());
            }
        }
        return rows;
    }

    private static void FaturaExcel(Uygulama app, List<Kayit> kiralamalar)
    {
        // An empty list only shows a notice; no file is produced.
        if (kiralamalar.Count == 0) { app.Bildir("bilgi", "Aktarıma hazır kiralama yok."); return; }
        // The header order must match FaturaSatirlari: eight buyer columns, then order number,
        // description, quantity, unit code, unit price, discount, VAT rate, VAT amount and line
        // amount.
        string[] basliklar = { "Belge tipi", "Alıcı VKN/TCKN", "Alıcı unvan", "Vergi dairesi", "Adres", "İlçe", "İl", "E-posta", "Sipariş no", "Mal / hizmet", "Miktar", "Birim kodu", "Birim fiyat", "İskonto", "KDV oranı", "KDV tutarı", "Satır tutarı (matrah)" };
        // The audit entry is written only when the export returns a non-null result.
        if (DisaAktar.Tablo(app, "e-fatura-hazirlik-" + Tr.Bugun(), "Fatura satırları", basliklar, FaturaSatirlari(app, kiralamalar)) is not null)
        { app.KayitEkle("e_belge", data: kiralamalar.Count + " kiralamanın fatura satırları dışa aktarıldı"); }
    }

    public static List<IReadOnlyList<object?>> IrsaliyeSatirlari(Uygulama app, IEnumerable<Kayit> sevkler)
    {
        var rows = new List<IReadOnlyList<object?>>();
        foreach (var s in sevkler)
        {
            // Lookups chain through nullable results, so a missing rental leaves the customer and
            // venue null and their cells empty.
            var k = Ed.Bul(app, "kiralama", s["kiralama_id"]); var m = Ed.Bul(app, "musteri", k?["musteri_id"]); var me = Ed.Bul(app, "mekan", k?["mekan_id"]); var a = Ed.Bul(app, "arac", s["arac_id"]); var sofor = Ed.Bul(app, "personel", s["sofor_id"]);
            // Only lines with a scanned count above zero become rows, and the scanned count is the
            // quantity.
            foreach (var kl in app.Kalemler("sevk", s.Id).Where(c => c.Tam("okutulan_adet") > 0))
            {
                var u = Ed.Bul(app, "urun", kl["urun_id"]);
                // Scanned codes are appended to the goods name only when the product is
                // serial-tracked and codes exist.
                rows.Add(new object?[] { s.Metin("irsaliye_no"), Ed.Gun(s["gercek_tarih_saat"]), m?.Metin("vkn_tckn"), m?.Metin("unvan"), me?.Metin("adres"), me?.Metin("ilce"), me?.Metin("il"), a?.Metin("plaka"), sofor?.Metin("ad_soyad"), sofor?.Metin("tckn"),
                    u?.Metin("ad") + ((Ed.Metin(kl["okutulan_kodlar"]).Length > 0 && u?.Metin("takip_tipi") == "seri_no") ? " (" + kl.Metin("okutulan_kodlar") + ")" : string.Empty), kl.Tam("okutulan_adet"), "C62" });
            }
        }
        return rows;
    }

    private static UIElement? Irsaliyeler(Uygulama app, SayfaBaglami b, bool yaz)
    {
        // Depot-out shipments that are completed or delivered with e-waybill status
        // 'aktarima_hazir' or 'aktarildi', newest actual time first, at most 40.
        var liste = app.Listele("sevk", new Kosul { ["tur"] = "depo_cikis", ["durum"] = new[] { "tamamlandi", "teslim_edildi" }, ["e_irsaliye_durumu"] = new[] { "aktarima_hazir", "aktarildi" } }, "gercek_tarih_saat DESC", 40);
        var eksik = new List<string>();
        // The lambda also fills eksik as a side effect; ToList runs it at once, so the list is
        // complete before the warning is built.
        var satirlar = liste.Select(s =>
        {
            var k = Ed.Bul(app, "kiralama", s["kiralama_id"]); var m = Ed.Bul(app, "musteri", k?["musteri_id"]); var sofor = Ed.Bul(app, "personel", s["sofor_id"]);
            var eks = new List<string>();
            // Required waybill fields checked here: buyer tax id, an assigned vehicle and the
            // driver's TCKN. The plate check looks only at whether arac_id is set.
            if (m?.Metin("vkn_tckn") is not { Length: > 0 }) { eks.Add("alıcı VKN/TCKN"); }
            if (Cevir.Bos(s["arac_id"])) { eks.Add("plaka"); }
            if (sofor?.Metin("tckn") is not { Length: > 0 }) { eks.Add("sürücü TCKN"); }
            if (eks.Count > 0) { eksik.Add(s.Metin("sevk_no")); }
            long id = s.Id;
            return new object?[] { IkiSatir(s.Metin("sevk_no") + " · " + s.Metin("irsaliye_no"), (m?.Metin("unvan") ?? "—") + " · " + Ed.Ad(app, "mekan", k?["mekan_id"])),
                Tr.TarihSaatBicim(s["gercek_tarih_saat"]),
                eks.Count > 0 ? Rozet("Eksik: " + string.Join(", ", eks), "kirmizi") : Rozet("Tam", "yesil"),
                SecimRozeti(app, "sevk", "e_irsaliye_durumu", s["e_irsaliye_durumu"]),
                yaz ? Yatay(6, s.Metin("e_irsaliye_durumu") == "aktarima_hazir" ? Buton("Aktarıldı", "hayalet", "gonder", () => SevkDurum(app, b, id, "aktarildi")) : null,
                    Buton("Onaylandı", "hayalet", "onay", () => SevkDurum(app, b, id, "onaylandi"))) : null };
        }).ToList();
        var grid = Tablo(new[] { new TabloSutunu("Sevk / alıcı", false, "2*"), new TabloSutunu("Sevk tarihi"), new TabloSutunu("Alanlar"), new TabloSutunu("Durum"), new TabloSutunu("İşlem") }, satirlar, acki: i => Gezgin.Ac("sevk", liste[i].Id), yoksa: "Aktarıma hazır irsaliye yok (Ayarlar › e-Belge › «e-İrsaliye kullanıcısıyız» açıkken çıkış sevkleri buraya gelir).");
        var excel = Buton("İrsaliye verisini Excel'e aktar", "ana", "excel", () =>
        {
            // Missing-field flags do not block the export; only the status filter applies.
            var hazir = liste.Where(s => s.Metin("e_irsaliye_durumu") == "aktarima_hazir").ToList();
            if (hazir.Count == 0) { app.Bildir("bilgi", "Aktarıma hazır irsaliye yok."); return; }
            string[] basliklar = { "İrsaliye no", "Sevk tarihi", "Alıcı VKN/TCKN", "Alıcı unvan", "Sevk adresi", "İlçe", "İl", "Plaka", "Sürücü", "Sürücü TCKN", "Mal adı", "Miktar", "Birim kodu" };
            if (DisaAktar.Tablo(app, "e-irsaliye-hazirlik-" + Tr.Bugun(), "İrsaliye satırları", basliklar, IrsaliyeSatirlari(app, hazir)) is not null)
            { app.KayitEkle("e_belge", data: hazir.Count + " sevkin irsaliye verisi dışa aktarıldı"); }
        });
        return Ui.Kart(Dikey(10, eksik.Count > 0 ? Uyari(eksik.Count + " sevkte zorunlu e-İrsaliye alanı eksik: " + string.Join(", ", eksik), "uyari") : null, grid, excel), "e-İrsaliye hazırlığı", null, liste.Count + " sevk");
    }

    private static void SevkDurum(Uygulama app, SayfaBaglami b, long id, string durum)
    {
        // Follows the same save-then-log, broadcast and refresh order as Durum, changing only the
        // e-waybill status.
        if (KayitIslemleri.Dene(app, () => Ed.SistemKaydet(app, "sevk", id, new Kayit { ["e_irsaliye_durumu"] = durum })))
        {
            app.KayitEkle("e_belge", "sevk", id, app.GorunumAdi("sevk", id) + " e-İrsaliye: " + app.Goster("sevk", "e_irsaliye_durumu", durum));
            KayitIslemleri.Duyur("sevk", id); b.Yenile();
        }
    }
}
