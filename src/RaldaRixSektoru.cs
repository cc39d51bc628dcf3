/*
 * Sets up the RaldaRix sector on top of ArayuzSektoru: fixed brand data and labels, then one large
 * Davranislar method that hands per-table callbacks to the Davranis object. The callbacks cover
 * virtual fields, defaults, before/after save and delete hooks, detail blocks, action conditions
 * and row colours, followed by action names, dashboard panels, reports, documents, pages, demo
 * data and tests. Most business logic is forwarded to Ed, EdArayuz, EdBelgeler and EdRaporlar, and
 * save hooks pass their arguments on unchanged. Two private helpers pick row colours for rentals
 * and for document expiry dates. EkranSenaryolari builds screen scenarios from live data and skips
 * any scenario whose sample record is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace RaldaRix;

public sealed class RaldaRixSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry puts a short key before the pipe and the display text after it, so
    /// any new entry must keep that single-pipe shape.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "RaldaRix",
        AsciiAd = "RaldaRix",
        UrunKodu = "ED",
        Sektor = "Organizasyon ve Etkinlik Ekipmanı Kiralama Firmaları",
        Slogan = "Gün gün müsaitlik, setler, okutmalı sevk ve kurulum planı",
        Renk = "#7c3aed",
        Ikon = "depo",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "takvim|Ürün ve set bazında tarih aralıklı, tamponlu gün gün müsaitlik",
            "hesap|Kişi sayısından ihtiyaç hesabı ve gün çarpanlı hızlı teklif",
            "etiket|Barkod / kasa QR'ıyla depo çıkış ve dönüş sayımı",
            "uyari|Dönüşte hasar, kayıp ve temizlik; müşteri bedeli otomatik",
            "kamyon|Kurulum-söküm ekibi, araç yükü ve çakışma kontrolü",
        },
    };

    public override string GirisBasligi => "O tarihte 400 sandalye boşta mı? Saniyeler içinde, kesin cevapla.";
    public override string SektorSatiri => "Etkinlik ekipmanı kiralama programı";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Ege Organizasyon Ekipmanları";
    public override string DemoFirmaAdi => "Ege Organizasyon Ekipmanları";

    /// <summary>
    /// Hooks get the record k. Save hooks also get eski and kalemler and forward them unchanged to
    /// the Ed method named for the table, and hooks that do not need the line items discard them
    /// with _. Row colour callbacks return a colour name, or null for no colour.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // ===== Carî ve müşteri sınıfları =====
        d.Sanal("musteri", "bakiye", (k, app) => Ed.FiyatGorur(app) ? Ed.MusteriBakiye(app, k.Id) : null);
        d.Sanal("musteri", "teminat_bakiye", (k, app) => Ed.FiyatGorur(app) ? Ed.TeminatBakiye(app, "cari_id", k.Id) : null);
        d.KaydetOnce("musteri", (k, eski, app, _) => Ed.MusteriOnce(k, eski, app));
        d.DetayEk("musteri", (k, app) => EdArayuz.MusteriOzeti(k, app));
        // kara_liste wins over everything and gives red. Yellow needs a positive risk_limiti, so a
        // limit of 0 never colours; with limit 10000 and bakiye 12000 the row is sari, and with
        // bakiye 9000 it has no colour.
        d.SatirRengi("musteri", (k, _) => k.Bool("kara_liste") ? "kirmizi"
            : k.Ondalik("risk_limiti") > 0 && k.Ondalik("bakiye") > k.Ondalik("risk_limiti") ? "sari" : null);

        d.DetayEk("mekan", (k, app) => EdArayuz.MekanOzeti(k, app));

        // ===== Ürün ve set =====
        d.Sanal("urun", "kullanilabilir_stok", (k, app) => Ed.KullanilabilirStok(app, k));
        // Uses the same settings key and fallback literal as the kdv_orani default for both line
        // tables further down, so one setting drives product and line VAT.
        d.Varsayilan("urun", "kdv_orani", app => Ed.AyarD(app, "kdv_orani", 20m));
        d.KaydetOnce("urun", (k, eski, app, _) => Ed.UrunOnce(k, eski, app));
        d.SilOnce("urun", (k, app) => Ed.UrunSilOnce(k, app));
        d.DetayEk("urun", (k, app) => EdArayuz.UrunOzeti(k, app));
        // Inactive products are grey regardless of certificates. Otherwise the certificate date is
        // compared only when Ed.Gun returns exactly 10 characters; any other result leaves the row
        // uncoloured.
        d.SatirRengi("urun", (k, _) => !k.Bool("aktif") ? "gri"
            : Ed.Gun(k["sertifika_bitis"]).Length == 10 && Ed.Once(Ed.Gun(k["sertifika_bitis"]), Tr.Bugun()) ? "kirmizi" : null);

        d.KaydetOnce("set_paket", (k, eski, app, kalemler) => Ed.SetOnce(k, eski, app, kalemler));
        d.DetayEk("set_paket", (k, app) => EdArayuz.SetOzeti(k, app));

        d.KaydetOnce("ekipman_birim", (k, eski, app, _) => Ed.EkipmanOnce(k, eski, app));
        d.DetayEk("ekipman_birim", (k, app) => EdArayuz.EkipmanOzeti(k, app));
        // An explicit status always decides the colour. Only statuses not named in the switch fall
        // through to the maintenance date check, which is guarded by the same 10-character test as
        // products.
        d.SatirRengi("ekipman_birim", (k, _) => k.Metin("durum") switch
        {
            "kayip" or "hasarli" => "kirmizi",
            "bakimda" or "temizlikte" => "sari",
            "hurda" or "satildi" or "tedarikciye_iade" => "gri",
            _ => Ed.Gun(k["sonraki_bakim"]).Length == 10 && Ed.Once(Ed.Gun(k["sonraki_bakim"]), Tr.Bugun()) ? "turuncu" : null
        });

        // ===== Teklif =====
        d.Varsayilan("teklif", "sartlar", app => app.SektorAyarMetin("teklif_sartlari", ""));
        d.KaydetOnce("teklif", (k, eski, app, kalemler) => Ed.TeklifOnce(k, eski, app, kalemler));
        d.KaydetSonra("teklif", (k, eski, app, kalemler) => Ed.TeklifSonra(k, eski, app, kalemler));
        d.DetayEk("teklif", (k, app) => EdArayuz.TeklifOzeti(k, app));
        d.SatirRengi("teklif", (k, _) =>
        {
            // Order matters: red and suresi_doldu are grey even if onay_bekliyor is set, and
            // onay_bekliyor gives yellow before any expiry check.
            var durum = k.Metin("durum");
            if (durum is "red" or "suresi_doldu") return "gri";
            // Only taslak, gonderildi and revize_edildi can turn red for a past gecerlilik_tarihi,
            // so an accepted quote past its validity stays uncoloured.
            return k.Bool("onay_bekliyor") ? "sari"
                : (durum is "taslak" or "gonderildi" or "revize_edildi") && Ed.Gun(k["gecerlilik_tarihi"]).Length == 10 && Ed.Once(Ed.Gun(k["gecerlilik_tarihi"]), Tr.Bugun()) ? "kirmizi" : null;
        });
        // Action 0 on a quote needs an empty kiralama_id and one of four statuses including kabul.
        // Once kiralama_id is filled, the action is closed whatever the status is.
        d.IslemKosulu("teklif", 0, (k, _) => Cevir.Bos(k["kiralama_id"]) && k.Metin("durum") is "taslak" or "gonderildi" or "revize_edildi" or "kabul");

        // Teklif ve kiralama kalemi varsayılanları
        foreach (var kalemTablo in new[] { "teklif_kalem", "kiralama_kalem" })
        {
            // Both line tables read the same three settings keys, so changing ek_gun_orani,
            // haftalik_carpan or kdv_orani affects quote lines and rental lines alike.
            d.Varsayilan(kalemTablo, "ek_gun_orani", app => Ed.AyarD(app, "ek_gun_orani", 50m));
            d.Varsayilan(kalemTablo, "haftalik_carpan", app => Ed.AyarD(app, "haftalik_carpan", 3m));
            d.Varsayilan(kalemTablo, "kdv_orani", app => Ed.AyarD(app, "kdv_orani", 20m));
        }

        // ===== Kiralama =====
        d.Varsayilan("kiralama", "kapora_orani", app => Ed.AyarD(app, "kapora_orani", 30m));
        d.Sanal("kiralama", "teminat_bakiye", (k, app) => Ed.FiyatGorur(app) ? Ed.TeminatBakiye(app, "kiralama_id", k.Id) : null);
        d.KaydetOnce("kiralama", (k, eski, app, kalemler) => Ed.KiralamaOnce(k, eski, app, kalemler));
        d.KaydetSonra("kiralama", (k, eski, app, kalemler) => Ed.KiralamaSonra(k, eski, app, kalemler));
        d.SilOnce("kiralama", (k, app) => Ed.KiralamaSilOnce(k, app));
        d.DetayEk("kiralama", (k, app) => EdArayuz.KiralamaOzeti(k, app));
        d.SatirRengi("kiralama", (k, _) => KiralamaRengi(k));
        // Action indexes 0–2 gate different kiralama actions by status. Indexes 0 and 1 reuse
        // Ed.KesinDurumlar so they keep step with that shared status set.
        d.IslemKosulu("kiralama", 0, (k, _) => Ed.KesinDurumlar.Contains(k.Metin("durum")));
        d.IslemKosulu("kiralama", 1, (k, _) => Ed.KesinDurumlar.Contains(k.Metin("durum")));
        // Action 2 opens only after the return is complete or the rental is closed, which is the
        // opposite end of the flow from actions 0 and 1.
        d.IslemKosulu("kiralama", 2, (k, _) => k.Metin("durum") is "donus_tamam" or "kapandi");

        // ===== Alt kiralama =====
        d.KaydetOnce("alt_kiralama", (k, eski, app, kalemler) => Ed.AltKiralamaOnce(k, eski, app, kalemler));
        d.KaydetSonra("alt_kiralama", (k, eski, app, _) => Ed.AltKiralamaSonra(k, eski, app));
        d.SilOnce("alt_kiralama", (k, app) => Ed.AltKiralamaSilOnce(k, app));
        d.DetayEk("alt_kiralama", (k, app) => EdArayuz.AltKiralamaOzeti(k, app));
        // Grey comes first for finished records. Red applies to the three active statuses whose
        // iade_tarihi sorts before Tr.Simdi() by ordinal comparison, which is a valid time test
        // only while both strings share the same fixed-width format. talep gives yellow.
        d.SatirRengi("alt_kiralama", (k, _) => k.Metin("durum") is "kapandi" or "iptal" ? "gri"
            : k.Metin("durum") is "onaylandi" or "teslim_alindi" or "sahada" && string.CompareOrdinal(k.Metin("iade_tarihi"), Tr.Simdi()) < 0 ? "kirmizi"
            : k.Metin("durum") == "talep" ? "sari" : null);

        // ===== Sevk =====
        d.KaydetOnce("sevk", (k, eski, app, kalemler) => Ed.SevkOnce(k, eski, app, kalemler));
        d.KaydetSonra("sevk", (k, eski, app, kalemler) => Ed.SevkSonra(k, eski, app, kalemler));
        d.SilOnce("sevk", (k, app) => Ed.SevkSilOnce(k, app));
        d.DetayEk("sevk", (k, app) => EdArayuz.SevkOzeti(k, app));
        // Cancelled is grey. A planned or preparing shipment whose plan_tarih_saat has passed is
        // red before the trip count is checked. Yellow means more than one gerekli_sefer.
        d.SatirRengi("sevk", (k, _) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") is "planlandi" or "hazirlaniyor" && string.CompareOrdinal(k.Metin("plan_tarih_saat"), Tr.Simdi()) < 0 ? "kirmizi"
            : k.Tam("gerekli_sefer") > 1 ? "sari" : null);
        // Action 0 needs both an open status and one of the two depot directions; transfer and
        // sub-rental return types never qualify.
        d.IslemKosulu("sevk", 0, (k, _) => k.Metin("durum") is not ("tamamlandi" or "iptal") && k.Metin("tur") is "depo_cikis" or "depo_donus");

        // ===== Hasar-Kayıp =====
        d.KaydetOnce("hasar_kayip", (k, eski, app, _) => Ed.HasarOnce(k, eski, app));
        d.KaydetSonra("hasar_kayip", (k, eski, app, _) => Ed.HasarSonra(k, eski, app));
        d.SilOnce("hasar_kayip", (k, app) => Ed.HasarSilOnce(k, app));
        d.SilSonra("hasar_kayip", (k, app) => Ed.HasarSilSonra(k, app));
        d.DetayEk("hasar_kayip", (k, app) => EdArayuz.HasarOzeti(k, app));
        // Only the four named statuses get a colour; every other damage status is left plain.
        d.SatirRengi("hasar_kayip", (k, _) => k.Metin("durum") switch
        {
            "itirazli" => "kirmizi",
            "tespit" => "sari",
            "vazgecildi" or "bulundu_iptal" => "gri",
            _ => null
        });

        // ===== Bakım-Temizlik =====
        d.KaydetOnce("bakim", (k, eski, app, _) => Ed.BakimOnce(k, eski, app));
        d.KaydetSonra("bakim", (k, eski, app, _) => Ed.BakimSonra(k, eski, app));
        d.SilOnce("bakim", (k, app) => Ed.BakimSilOnce(k, app));
        // Finished or cancelled work is grey even if planlanan_bitis has passed. Otherwise a past
        // planlanan_bitis gives red.
        d.SatirRengi("bakim", (k, _) => k.Metin("durum") is "tamamlandi" or "iptal" ? "gri"
            : Ed.Once(Ed.Gun(k["planlanan_bitis"]), Tr.Bugun()) ? "kirmizi" : null);

        // ===== Kurulum-Söküm planı =====
        d.KaydetOnce("gorev_plani", (k, eski, app, kalemler) => Ed.GorevOnce(k, eski, app, kalemler));
        d.KaydetSonra("gorev_plani", (k, eski, app, kalemler) => Ed.GorevSonra(k, eski, app, kalemler));
        d.DetayEk("gorev_plani", (k, app) => EdArayuz.GorevOzeti(k, app));
        d.ListeKosul("gorev_plani", Ed.GorevListeKosulu);
        // A missing team leader outranks warnings and gives red. Any non-empty uyarilar value
        // gives yellow.
        d.SatirRengi("gorev_plani", (k, _) => k.Metin("durum") is "tamamlandi" or "iptal" ? "gri"
            : Cevir.Bos(k["ekip_lideri_id"]) ? "kirmizi"
            : Cevir.Bos(k["uyarilar"]) ? null : "sari");

        // ===== Araç ve personel =====
        d.Sanal("arac", "bakima_kalan_km", (k, _) => k.Tam("bakim_periyot_km") > 0
            ? k.Tam("son_bakim_km") + k.Tam("bakim_periyot_km") - k.Tam("km") : (object?)null);
        d.DetayEk("arac", (k, app) => EdArayuz.AracOzeti(k, app));
        // Inspection and traffic insurance are the critical dates, so an expired one gives red.
        // The other three dates give orange when expired.
        d.SatirRengi("arac", (k, _) => !k.Bool("aktif") ? "gri"
            : BelgeRengi(k, new[] { "muayene_bitis", "trafik_sigortasi_bitis" }, new[] { "kasko_bitis", "yetki_belgesi_bitis", "periyodik_kontrol_bitis" }));
        d.DetayEk("personel", (k, app) => EdArayuz.PersonelOzeti(k, app));
        // All five personnel dates are critical and no second list is passed, so an expired one is
        // always red, never orange.
        d.SatirRengi("personel", (k, _) => !k.Bool("aktif") ? "gri"
            : BelgeRengi(k, new[] { "isg_egitim_bitis", "yuksekte_calisma_bitis", "src_bitis", "ehliyet_bitis", "saglik_raporu_bitis" }, Array.Empty<string>()));

        // ===== Tahsilat =====
        d.KaydetOnce("tahsilat", (k, eski, app, _) => Ed.TahsilatOnce(k, eski, app));
        d.KaydetSonra("tahsilat", (k, eski, app, _) => Ed.TahsilatYansit(app, k, eski));
        d.SilSonra("tahsilat", (k, app) => Ed.TahsilatYansit(app, k, null));
        // Only outgoing payments are coloured; incoming ones stay plain.
        d.SatirRengi("tahsilat", (k, _) => k.Metin("yon") == "cikis" ? "turuncu" : null);

        // ===== İşlem adları =====
        foreach (var (kod, ad) in new[]
        {
            ("iskonto_onay", "İskonto onaylandı"), ("teklif_donustu", "Teklif siparişe dönüştü"),
            ("kesin_degisiklik", "Kesin siparişte değişiklik"), ("kapora_onay", "Kaporasız kesinleştirme onayı"),
            ("kesin_iptal", "Kesin sipariş iptali"), ("durum_ilerledi", "Kiralama durumu ilerledi"),
            ("opsiyon_dustu", "Opsiyon süresi doldu"), ("carpan_elle", "Gün çarpanı elle değişti"),
            ("sevk_tamamlandi", "Sevk tamamlandı"), ("eksik_sevk", "Eksik sevk onayı"),
            ("fazla_sevk", "Fazla sevk onayı"), ("kayip_bulundu", "Kayıp parça bulundu"),
            ("hasar_vazgecildi", "Hasar bedelinden vazgeçildi"), ("kayip_onay", "Kayıp onayı"),
            ("hurda", "Hurdaya ayırma"), ("zorla_atama", "Çakışmaya rağmen atama"),
            ("kara_liste", "Kara liste değişikliği"), ("teminat_mahsup", "Teminattan mahsup"),
            ("kiralama_kapandi", "Kiralama kapatıldı"), ("e_belge", "e-Belge aktarım dosyası"),
            ("alt_kiralama_talep", "Alt kiralama talebi"),
        }) d.IslemAdi(kod, ad);

        // ===== Pano (4-16) =====
        d.PanoOzel(4, EdArayuz.PanoSevkler);
        // Slots 4 to 16 each receive exactly one EdArayuz panel method, numbered consecutively.
        d.PanoOzel(5, EdArayuz.PanoGorevler);
        d.PanoOzel(6, EdArayuz.PanoSahadaki);
        d.PanoOzel(7, EdArayuz.PanoStokAcigi);
        d.PanoOzel(8, EdArayuz.PanoOpsiyonlar);
        d.PanoOzel(9, EdArayuz.PanoKapora);
        d.PanoOzel(10, EdArayuz.PanoHasar);
        d.PanoOzel(11, EdArayuz.PanoBakim);
        d.PanoOzel(12, EdArayuz.PanoAltKiralama);
        d.PanoOzel(13, EdArayuz.PanoBelgeler);
        d.PanoOzel(14, EdArayuz.PanoCiro);
        d.PanoOzel(15, EdArayuz.PanoKullanim);
        d.PanoOzel(16, EdArayuz.PanoTeklifDonusum);

        // ===== Raporlar =====
        d.Rapor("kullanim-orani", EdRaporlar.KullanimOrani);
        d.Rapor("gelir-amortisman", EdRaporlar.GelirAmortisman);
        d.Rapor("stok-acigi", EdRaporlar.StokAcigi);
        d.Rapor("sahadaki-ekipman", EdRaporlar.SahadakiEkipman);
        d.Rapor("hasar-kayip", EdRaporlar.HasarKayip);
        d.Rapor("alt-kiralama", EdRaporlar.AltKiralama);
        d.Rapor("kiralama-karlilik", EdRaporlar.KiralamaKarlilik);
        d.Rapor("teklif-donusum", EdRaporlar.TeklifDonusum);
        d.Rapor("tahsilat-yaslandirma", EdRaporlar.TahsilatYaslandirma);
        d.Rapor("ekip-is-yuku", EdRaporlar.EkipIsYuku);
        d.Rapor("arac-kullanim", EdRaporlar.AracKullanim);
        d.Rapor("bakim-temizlik", EdRaporlar.BakimTemizlik);
        d.Rapor("sezonluk-talep", EdRaporlar.SezonlukTalep);

        // ===== Belgeler =====
        d.BelgeKosulu("kamu-teklif-cetveli", (k, app) => Ed.Bul(app, "musteri", k["musteri_id"])?.Metin("tip") == "kamu_belediye");
        // Both public-sector documents need the linked musteri's tip to be kamu_belediye. If
        // Ed.Bul returns null, the ?. yields null, the comparison is false, and the document is
        // not offered.
        d.BelgeKosulu("dogrudan-temin-mektubu", (k, app) => Ed.Bul(app, "musteri", k["musteri_id"])?.Metin("tip") == "kamu_belediye");
        d.BelgeKosulu("sozlesme", (k, app) => k.Metin("durum") != "iptal");
        // A proforma also needs a positive genel_toplam, so a zero-total rental cannot produce one
        // even if it is not cancelled.
        d.BelgeKosulu("proforma", (k, app) => k.Metin("durum") != "iptal" && k.Ondalik("genel_toplam") > 0);
        d.BelgeKosulu("toplama-listesi", (k, _) => k.Metin("tur") == "depo_cikis");
        d.BelgeKosulu("sevk-irsaliyesi", (k, _) => k.Metin("tur") is "depo_cikis" or "mekanlar_arasi_transfer" or "alt_kiralama_iade");
        d.BelgeKosulu("teslim-tutanagi", (k, _) => k.Metin("tur") == "depo_cikis");
        d.BelgeKosulu("donus-tutanagi", (k, _) => k.Metin("tur") == "depo_donus");
        d.BelgeKosulu("hasar-bildirim", (k, _) => k.Bool("musteriye_yansit") && k.Metin("durum") is not ("bulundu_iptal" or "vazgecildi"));
        d.BelgeKosulu("makbuz", (k, _) => k.Metin("yon") == "giris");
        d.BelgeKosulu("teminat-iade", (k, _) => k.Metin("tur") == "teminat_iade");
        // Each check runs a COUNT query against ekipman_birim for this product's id, so labels are
        // offered only when at least one unit exists.
        d.BelgeKosulu("urun-etiketleri", (k, app) => app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `urun_id` = ?", k.Id) > 0);

        // Some writers have no matching BelgeKosulu in this method: teklif, is-emri,
        // ekipman-etiketi, ekipman-gecmisi, alt-kiralama-formu, bakim-formu and cari-ekstre.
        d.BelgeYaz("teklif", EdBelgeler.Teklif);
        d.BelgeYaz("kamu-teklif-cetveli", EdBelgeler.KamuTeklifCetveli);
        d.BelgeYaz("dogrudan-temin-mektubu", EdBelgeler.DogrudanTeminMektubu);
        d.BelgeYaz("sozlesme", EdBelgeler.Sozlesme);
        d.BelgeYaz("proforma", EdBelgeler.Proforma);
        d.BelgeYaz("toplama-listesi", EdBelgeler.ToplamaListesi);
        d.BelgeYaz("sevk-irsaliyesi", EdBelgeler.SevkIrsaliyesi);
        d.BelgeYaz("teslim-tutanagi", EdBelgeler.TeslimTutanagi);
        d.BelgeYaz("donus-tutanagi", EdBelgeler.DonusTutanagi);
        d.BelgeYaz("hasar-bildirim", EdBelgeler.HasarBildirim);
        d.BelgeYaz("makbuz", EdBelgeler.Makbuz);
        d.BelgeYaz("teminat-iade", EdBelgeler.TeminatIade);
        d.BelgeYaz("is-emri", EdBelgeler.IsEmri);
        d.BelgeYaz("ekipman-etiketi", EdBelgeler.EkipmanEtiketi);
        d.BelgeYaz("ekipman-gecmisi", EdBelgeler.EkipmanGecmisi);
        d.BelgeYaz("urun-etiketleri", EdBelgeler.UrunEtiketleri);
        d.BelgeYaz("alt-kiralama-formu", EdBelgeler.AltKiralamaFormu);
        d.BelgeYaz("bakim-formu", EdBelgeler.BakimFormu);
        d.BelgeYaz("cari-ekstre", EdBelgeler.CariEkstre);

        // ===== Sayfalar =====
        d.Sayfa("musaitlik", MusaitlikSayfasi.Ciz);
        // These page keys are the targets that EkranSenaryolari addresses with the "s:" prefix.
        // e-belge is the only page here with no scenario.
        d.Sayfa("hizli-teklif", HizliTeklifSayfasi.Ciz);
        d.Sayfa("depo-okutma", DepoOkutmaSayfasi.Ciz);
        d.Sayfa("operasyon-plani", OperasyonPlaniSayfasi.Ciz);
        d.Sayfa("saha", SahaSayfasi.Ciz);
        d.Sayfa("kiralama-kapanis", KapanisSayfasi.Ciz);
        d.Sayfa("e-belge", EBelgeSayfasi.Ciz);

        d.Demo(EdDemo.Yukle);
        // Unlike the demo, which gets a method group, the test class receives d itself.
        EdTestler.Kaydet(d);
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: grey for iptal or kapandi, then orange
    /// for a pending approval. Red needs a field-stage status plus a non-empty depo_donus_plan that
    /// sorts before Tr.Simdi(). Yellow needs opsiyon status with an opsiyon_bitis that sorts before
    /// Ed.SaatEkle(Tr.Simdi(), 48).
    /// </summary>
    private static string KiralamaRengi(Kayit k)
    {
        var durum = k.Metin("durum");
        if (durum is "iptal" or "kapandi") return "gri";
        if (k.Bool("onay_bekliyor")) return "turuncu";
        // The Cevir.Bos guard stops an empty plan value from being compared at all.
        if (durum is "sevk_edildi" or "sahada" or "donus_bekleniyor" && !Cevir.Bos(k["depo_donus_plan"])
            && string.CompareOrdinal(k.Metin("depo_donus_plan"), Tr.Simdi()) < 0) return "kirmizi";
        if (durum == "opsiyon" && !Cevir.Bos(k["opsiyon_bitis"]) && string.CompareOrdinal(k.Metin("opsiyon_bitis"), Ed.SaatEkle(Tr.Simdi(), 48)) < 0) return "sari";
        return null;
    }

    /// <summary>
    /// Two passes over the dates, critical ones first. The first pass returns on any date that
    /// Ed.Once puts before bugun: red if the field is in kritik, orange if not. The second pass
    /// returns yellow for any date before otuz. For example, if kasko_bitis fails against bugun but
    /// muayene_bitis only fails against otuz, the result is turuncu, because the first pass runs
    /// over every field before yellow is considered.
    /// </summary>
    private static string BelgeRengi(Kayit k, string[] kritik, string[] diger)
    {
        var bugun = Tr.Bugun();
        var otuz = Tr.TarihEkle(bugun, 30);
        foreach (var s in kritik.Concat(diger))
        {
            var t = Ed.Gun(k[s]);
            // Values whose Ed.Gun result is not 10 characters long are skipped in both passes.
            if (t.Length == 10 && Ed.Once(t, bugun)) return kritik.Contains(s) ? "kirmizi" : "turuncu";
        }
        foreach (var s in kritik.Concat(diger))
        {
            var t = Ed.Gun(k[s]);
            if (t.Length == 10 && Ed.Once(t, otuz)) return "sari";
        }
        return null;
    }

    /// <summary>
    /// This is an iterator, so each query runs only when enumeration reaches it. Every scenario
    /// depending on a looked-up record or value is skipped when nothing is found. hizli-teklif and
    /// operasyon-plani-hafta are always yielded, and the last scenario targets a report with the
    /// "r:" prefix instead of a page.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Takes the lowest-id product whose ihtiyac_rolu is sandalye. Both availability scenarios
        // that follow depend on it.
        var sandalye = app.Listele("urun", new Kosul { ["ihtiyac_rolu"] = "sandalye" }, "id ASC", 1).FirstOrDefault();
        if (sandalye != null)
        {
            // Both scenarios use Tr.TarihEkle(Tr.Bugun(), 9). The text query formats it with
            // Tr.TarihBicim and appends it after a fixed count and name, while the cell scenario
            // passes the unformatted value.
            yield return new EkranSenaryosu("sayfa-musaitlik-sorgu", "s:musaitlik",
                new { q = "400 tiffany sandalye " + Tr.TarihBicim(Tr.TarihEkle(Tr.Bugun(), 9)) });
            yield return new EkranSenaryosu("sayfa-musaitlik-hucre", "s:musaitlik",
                new { urun = sandalye.Id, gun = Tr.TarihEkle(Tr.Bugun(), 9) });
        }
        var set = app.Listele("set_paket", null, "id ASC", 1).FirstOrDefault();
        if (set != null) yield return new EkranSenaryosu("sayfa-musaitlik-set", "s:musaitlik", new { set = set.Id });

        yield return new EkranSenaryosu("sayfa-hizli-teklif-hesap", "s:hizli-teklif", new { ornek = 1 });

        // For each direction, picks the planned or preparing shipment with the earliest
        // plan_tarih_saat.
        var cikisSevk = app.Listele("sevk", new Kosul { ["tur"] = "depo_cikis", ["durum"] = new[] { "planlandi", "hazirlaniyor" } }, "plan_tarih_saat ASC", 1).FirstOrDefault();
        if (cikisSevk != null) yield return new EkranSenaryosu("sayfa-depo-okutma-cikis", "s:depo-okutma", new { sevk = cikisSevk.Id });
        var donusSevk = app.Listele("sevk", new Kosul { ["tur"] = "depo_donus", ["durum"] = new[] { "planlandi", "hazirlaniyor" } }, "plan_tarih_saat ASC", 1).FirstOrDefault();
        if (donusSevk != null) yield return new EkranSenaryosu("sayfa-depo-okutma-donus", "s:depo-okutma", new { sevk = donusSevk.Id });

        // gorev is used only for the saha-lider scenario. It already requires a non-null
        // ekip_lideri_id, and the same condition is checked again before that scenario is yielded.
        var gorev = app.Listele("gorev_plani", new Kosul { ["durum not in"] = new[] { "iptal", "tamamlandi" }, ["baslangic >="] = Tr.Bugun(), ["ekip_lideri_id !="] = null }, "baslangic ASC", 1).FirstOrDefault();
        // Groups non-cancelled tasks from today onward by the first ten characters of baslangic
        // and takes the group with the most rows. An empty or null result skips the day scenario.
        var gun = app.Db.DegerMetin("SELECT substr(`baslangic`,1,10) FROM `gorev_plani` WHERE `baslangic` >= ? AND `durum` != 'iptal' GROUP BY substr(`baslangic`,1,10) ORDER BY COUNT(*) DESC LIMIT 1", Tr.Bugun());
        if (!string.IsNullOrEmpty(gun)) yield return new EkranSenaryosu("sayfa-operasyon-plani-gun", "s:operasyon-plani", new { gun });
        yield return new EkranSenaryosu("sayfa-operasyon-plani-hafta", "s:operasyon-plani", new { gorunum = "hafta" });
        if (gorev != null && !Cevir.Bos(gorev["ekip_lideri_id"])) yield return new EkranSenaryosu("sayfa-saha-lider", "s:saha", new { personel = gorev.Tam("ekip_lideri_id") });

        // Picks the donus_tamam rental with the latest etkinlik_bas for the closing page.
        var donusSiparis = app.Listele("kiralama", new Kosul { ["durum"] = "donus_tamam" }, "etkinlik_bas DESC", 1).FirstOrDefault();
        if (donusSiparis != null) yield return new EkranSenaryosu("sayfa-kapanis-kiralama", "s:kiralama-kapanis", new { kiralama = donusSiparis.Id });

        // Picks the cari_id with the most payment rows. A result of 0 is treated as none found and
        // skips the ageing report scenario.
        var cariId = app.Db.DegerTam("SELECT `cari_id` FROM `tahsilat` GROUP BY `cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
        if (cariId != 0) yield return new EkranSenaryosu("rapor-tahsilat-yaslandirma", "r:tahsilat-yaslandirma", new { cari = cariId });
    }
}
