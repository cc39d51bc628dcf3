/*
 * Builds the warehouse scan screen for outgoing (depo_cikis) and returning (depo_donus) shipments,
 * both kept in sevk and sevk_kalem. Ciz picks the shipment from the page parameter, the current
 * sevk record, or the open shipment of a rental. It always draws the short shipment list and adds
 * the panel from SevkPaneli when a shipment is found. The panel scans through Ed.Okut, edits
 * return rows through Ed.DonusGir and completes through Ed.SevkTamamla, each wrapped in
 * KayitIslemleri.Dene and followed by Duyur and b.Yenile. The static _son keeps the last scan
 * result across that rebuild, keyed by shipment id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// Depo çıkış/dönüş okutma ekranı.
///
/// Çıkış sevki ile Dönüş sevki aynı alanlara (sevk / sevk_kalem) okutulur; sevkin
/// <c>tur</c> alanına göre çıkış ya da dönüşle ilgili kural uygulanır. Sayfa hem
/// çıkış hem dönüş üzerinde çalışır — iki işlem eş desendedir, ayrı ekran gereksizdir.
/// </summary>
public static class DepoOkutmaSayfasi
{
    // Son okutmanın sonucu: (sevkId, ileti, başarılı).
    private static (long SevkId, string Ileti, bool Basarili)? _son;

    /// <summary>
    /// Steps are tried in order and each runs only while istenen is still 0: first a numeric "sevk"
    /// parameter, then the id of a sevk context, then a rental lookup. If all of them leave 0, the
    /// page shows only the list.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Sevk parametreden ya da sevk kaydından gelir; kiralama ekranından
        // gelinirse o kiralamanın çıkış/dönüş sevki seçilir.
        long istenen = Cevir.SayisalMi(b.Al("sevk")) ? Cevir.Tam(b.Al("sevk")) : 0;
        if (istenen == 0 && b.Varlik == "sevk" && b.Id is { } kisevk)
        {
            istenen = kisevk;
        }
        if (istenen == 0 && b.Varlik == "kiralama" && b.Id is { } kid)
        {
            // Bu kiralamanın açık sevki aranır.
            var kir = app.Bul("kiralama", kid);
            // Rental status "kesin" or "hazirlaniyor" selects the outgoing shipment. Any other
            // status selects the return shipment, and so does a rental that was not found.
            string tur = kir?.Metin("durum") is "kesin" or "hazirlaniyor" ? "depo_cikis" : "depo_donus";
            // Completed and cancelled shipments are skipped, and the lowest id wins when there are
            // several. The check below treats 0 as nothing found.
            istenen = app.Db.DegerTam(
                "SELECT `id` FROM `sevk` WHERE `kiralama_id` = ? AND `tur` = ? " +
                "AND `durum` NOT IN ('tamamlandi','iptal') ORDER BY `id` LIMIT 1",
                kid, tur);
            // The whole page is replaced by a warning and a create button only when the rental
            // exists and the user may write shipments. Otherwise it falls through to the plain
            // list with nothing selected.
            if (istenen == 0 && kir is not null && app.Kimlik.Izin("sevk", "yaz"))
            {
                return Ui.Dikey(12,
                    Ui.Uyari(kir.Metin("kiralama_no") + " için açık "
                        + (tur == "depo_cikis" ? "çıkış" : "dönüş")
                        + " sevki yok."),
                        Ui.Buton(tur == "depo_cikis" ? "Çıkış sevki oluştur" : "Dönüş sevki oluştur",
                            "ana", "kamyon", () =>
                            {
                                long s = 0;
                                // The page is opened only when creation succeeds. The new id then
                                // goes in as the "sevk" parameter, so Ciz picks it up in its first
                                // step.
                                if (KayitIslemleri.Dene(app, () => s = Ed.SevkOlustur(app, kid, tur)))
                                {
                                    Gezgin.Sayfa("depo-okutma", new { sevk = s });
                                }
                            }));
            }
        }
        var sevk = istenen == 0 ? null : app.Bul("sevk", istenen);

        // istenen is passed so the list marks the selected shipment and includes it even when its
        // status or date falls outside the list's window.
        var icerik = Ui.Dikey(16, SevkListesi(app, b, istenen));
        if (sevk is null)
        {
            icerik.Children.Add(Ui.Kart(Ui.Bos("Okutmak için listeden bir sevk seçin.")));
            return new SayfaIcerigi(icerik, "Depo çıkış / dönüş okutma")
            {
                AltBaslik = "Bugün ve yarın planlanan sevkler",
            };
        }

        icerik.Children.Add(SevkPaneli(app, b, sevk));
        return new SayfaIcerigi(icerik, "Depo okutma — " + sevk.Metin("sevk_no"))
        {
            AltBaslik = app.Goster("sevk", "tur", sevk["tur"])
                + " · " + Ed.Ad(app, "kiralama", sevk["kiralama_id"]),
        };
    }

    /// <summary>Bugün ve yarın için açık sevkler; seçili sevk de listede görünür.</summary>
    private static UIElement SevkListesi(Uygulama app, SayfaBaglami b, long secili)
    {
        // The bound is today plus two days and the query uses a strict "<", so plan times for
        // today and tomorrow fall inside it.
        var sinir = Ed.GunEkle(Tr.Bugun(), 2);
        // In SQL, AND binds tighter than OR. A row therefore matches by open status and date, or
        // just by being the selected id. COALESCE makes a shipment with no lines show 0 / 0. At
        // most 20 rows come back.
        var liste = app.Db.Satirlar(
            "SELECT s.*, (SELECT COALESCE(SUM(`planlanan_adet`),0) FROM `sevk_kalem` WHERE `sevk_id` = s.`id`) AS `plan`, "
            + "(SELECT COALESCE(SUM(`okutulan_adet`),0) FROM `sevk_kalem` WHERE `sevk_id` = s.`id`) AS `okut` "
            + "FROM `sevk` s WHERE s.`tur` IN ('depo_cikis','depo_donus') "
            + "AND (s.`durum` IN ('planlandi','hazirlaniyor','okutma_tamam') AND s.`plan_tarih_saat` < ? OR s.`id` = ?) "
            + "ORDER BY s.`plan_tarih_saat` LIMIT 20", sinir, secili);

        return Ui.Kart(Ui.Tablo(
            new[] { new TabloSutunu("Sevk", Esnek: "2*"), new TabloSutunu("Plan"),
                new TabloSutunu("Okutma", true), new TabloSutunu("Durum") },
            liste.Select(s => (IEnumerable<object?>)new object[]
            {
                Ui.IkiSatir((s.Id == secili ? "▶ " : "") + s.Metin("sevk_no") + " · "
                    + app.Goster("sevk", "tur", s["tur"]),
                    Ed.Ad(app, "kiralama", s["kiralama_id"]) + " · "
                        + Ed.Ad(app, "mekan", Ed.Bul(app, "kiralama", s["kiralama_id"])?["mekan_id"])),
                Ui.Rozet(Tr.TarihSaatBicim(s["plan_tarih_saat"]),
                    string.CompareOrdinal(s.Metin("plan_tarih_saat"), Tr.Simdi()) < 0
                        && s.Metin("durum") != "tamamlandi" ? "kirmizi" : "gri"),
                Tr.SayiBicim(s["okut"]) + " / " + Tr.SayiBicim(s["plan"]),
                Ui.SecimRozeti(app, "sevk", "durum", s["durum"]),
            }),
            null,
            i => { b.Parametreler.Clear(); b.Parametreler["sevk"] = liste[i].Id.ToString(Ed.Inv); b.Yenile(); },
            "Bugün ve yarın için açık çıkış / dönüş sevki yok. "
                + "Kesin kiralamanın detayından «Çıkış sevki» ile oluşturun.",
            true, null, false),
            "Bugünün ve yarının sevkleri");
    }

    /// <summary>Tarayıcı / el terminali okuduğunda sistem sesini çalar.</summary>
    private static void Ses(bool basarili)
    {
        // The InvalidOperationException from playing the sound is swallowed, so a failed beep
        // never interrupts a scan.
        try { (basarili ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play(); }
        catch (System.InvalidOperationException) { }
    }

    private static UIElement SevkPaneli(Uygulama app, SayfaBaglami b, Kayit sevk)
    {
        long id = sevk.Id;
        bool donus = sevk.Metin("tur") == "depo_donus";
        bool acikMi = sevk.Metin("durum") is not ("tamamlandi" or "iptal");
        // okutulabilir controls the scan box, editing of return rows and the completion controls.
        // It needs an open shipment and write permission.
        bool okutulabilir = acikMi && app.Kimlik.Izin("sevk", "yaz");
        var kalemler = app.Kalemler("sevk", id);

        var icerik = Ui.Dikey(12);
        var kr = Ed.Bul(app, "kiralama", sevk["kiralama_id"]);
        var mekan = Ed.Bul(app, "mekan", kr?["mekan_id"]);
        // Araç plandan (sevk.arac_id) okunur.
        icerik.Children.Add(Ui.TanimListesi(
            ("Tür", Ui.SecimRozeti(app, "sevk", "tur", sevk["tur"])),
            ("Durum", Ui.SecimRozeti(app, "sevk", "durum", sevk["durum"])),
            ("Kiralama", kr is null ? "—" : kr.Metin("kiralama_no") + " · " + kr.Metin("etkinlik_adi")),
            ("Mekan", mekan?.Metin("ad") ?? "—"),
            ("Plan", Tr.TarihSaatBicim(sevk["plan_tarih_saat"])),
            ("Araç / yük", Ed.Ad(app, "arac", sevk["arac_id"]) + " · " + Ed.Kg(sevk["toplam_kg"])
                + " · " + sevk.Tam("gerekli_sefer") + " sefer")));

        if (okutulabilir)
        {
            // Barkod / QR okut. Tarayıcı/el terminali klavye tuşu gibi
            // girer; Enter okutur.
            var kod = Ui.Metin(etiket: donus ? "Dönen birim / kasa barkodu ya da ürün kodu" : "Barkod / QR okutun ya da ürün kodu yazın");
            kod.Kutu.Width = 360;
            const int varsayilanAdet = 1;
            // The default quantity is 1. Okut still reads whatever is in the box at the moment of
            // the scan.
            var adet = Ui.Sayi(null, null, 0, null, false, null, null, varsayilanAdet);
            adet.SabitBasamak = false;
            adet.Width = 110;

            void Okut()
            {
                var metin = kod.Deger;
                // Example: a blank or zero box sends null, and 3 sends 3. Any positive value is
                // cast to long, which drops its fraction.
                long? a = adet.Deger is { } d && d > 0 ? (long)d : null;
                Ed.OkutmaSonucu? sonuc = null;
                // If the first call fails, nothing is recorded and the page is not refreshed.
                if (!KayitIslemleri.Dene(app, () => sonuc = Ed.Okut(app, id, metin, a)))
                {
                    return;
                }
                // If the result asks for confirmation and the user agrees, the same scan is sent
                // again with the extra true argument. If the user declines, the first result is
                // shown and beeped as it is.
                if (sonuc is { OnayGerekli: true }
                    && Ileti.Sor(sonuc.Mesaj, "Onay gerekli", "Evet, devam et", "Vazgeç"))
                {
                    KayitIslemleri.Dene(app, () => sonuc = Ed.Okut(app, id, metin, a, true));
                }
                // This only stops a null result from Ed.Okut. A failed retry leaves the first
                // result in sonuc.
                if (sonuc is null)
                {
                    return;
                }
                // The shipment id is stored with the result, so after b.Yenile rebuilds the page
                // the message appears only on this shipment's panel.
                _son = (id, sonuc.Mesaj, sonuc.Basarili);
                Ses(sonuc.Basarili);
                KayitIslemleri.Duyur("sevk", id);
                b.Yenile();
            }

            // Scanners type like a keyboard and end with Enter, so Enter runs the same scan as the
            // button.
            kod.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { Okut(); } };
            kod.Kutu.Loaded += (_, _) => kod.Kutu.Focus();
            icerik.Children.Add(Ui.Yatay(8, kod, adet, Ui.Buton("Okut", "ana", "etiket", Okut),
                Ui.Ipucu("Adet: kasa içeriğini düzeltmek ya da barkodsuz ürünü elle saymak için.")));
        }

        // The message stays until another scan overwrites it, or until a completion clears _son.
        if (_son is ({ } sid, var mesaj, var ok) && sid == id)
        {
            icerik.Children.Add(Ui.Uyari(mesaj, ok ? "basari" : "hata",
                ok ? "Okutuldu" : "Okutma reddedildi"));
        }

        var satirlar = new List<IEnumerable<object?>>();
        // Lines are sorted by the product's shelf place using ordinal comparison. Products with no
        // shelf, or not found, sort first as an empty string.
        foreach (var k in kalemler.OrderBy(s =>
            Ed.Bul(app, "urun", s["urun_id"])?.Metin("raf_yeri") ?? "", StringComparer.Ordinal))
        {
            var urun = Ed.Bul(app, "urun", k["urun_id"]);
            long plan = k.Tam("planlanan_adet");
            if (!donus)
            {
                // Çıkış sevki: miktarlar okutmadan gelir; sayı girilmez.
                long fark = k.Tam("okutulan_adet") - plan;
                satirlar.Add(new object?[] {
                    Ui.IkiSatir(urun?.Metin("ad") ?? "—",
                        urun?.Metin("takip_tipi") == "seri_no" ? "seri numaralı · birim barkodu"
                            : (urun?.Tam("istif_adet") ?? 0) > 0 ? "kasa " + urun!.Tam("istif_adet") + " adet"
                            : "elle adet"),
                    (urun?.Metin("raf_yeri") is { Length: > 0 } r ? r : "—"),
                    Tr.SayiBicim(plan),
                    Ui.Kalin(Tr.SayiBicim(k.Tam("okutulan_adet"))),
                    Ui.Rozet(fark == 0 ? "Tamam" : fark > 0 ? "+" + fark + " fazla" : fark + " eksik",
                        fark == 0 ? "yesil" : fark > 0 ? "turuncu" : "sari"),
                });
                continue;
            }

            // Dönüş sevki: okutulan birimler sağlam sayılır; gerçek durum elden kasaya
            // girilen hasarlı ve kirli miktarlarla düzeltilir; kalan (plan − çıkan) kayıp.
            var sag = Ui.Sayi(null, k.Tam("saglam_adet"), 0, null, false, null, null, 0);
            var has = Ui.Sayi(null, k.Tam("hasarli_adet"), 0, null, false, null, null, 0);
            var kir = Ui.Sayi(null, k.Tam("kirli_adet"), 0, null, false, null, null, 0);
            foreach (var se in new[] { sag, has, kir })
            {
                se.SabitBasamak = false;
                se.Width = 74;
                se.IsEnabled = okutulabilir;
            }
            // Example: with plan 10, sound 6, damaged 1 and dirty 1, the loss is 2. If the entered
            // counts go above the plan, the result is clamped to 0.
            long kayipStok = Math.Max(0, plan - k.Tam("saglam_adet") - k.Tam("hasarli_adet")
                - k.Tam("kirli_adet"));
            void SatirKaydet()
            {
                if (KayitIslemleri.Dene(app, DonusGir))
                {
                    KayitIslemleri.Duyur("sevk", id);
                    b.Yenile();
                }
            }
            // The boxes are read when the button is clicked, and an empty box is saved as 0. The
            // kayipStok badge uses the stored values, so it changes only after the refresh.
            void DonusGir() => Ed.DonusGir(app, k.Id, (long)(sag.Deger ?? 0), (long)(has.Deger ?? 0), (long)(kir.Deger ?? 0));
            var kaydet = okutulabilir
                ? Ui.SimgeButon("kaydet", "Satırı kaydet", SatirKaydet)
                : null;
            // A loss equal to a non-zero plan means nothing was entered yet, so the row shows
            // "Sayılmadı" rather than a full loss. A plan of 0 shows "Tam".
            satirlar.Add(new object?[] {
                Ui.IkiSatir(urun?.Metin("ad") ?? "—", "okutulan " + k.Tam("okutulan_adet")),
                Tr.SayiBicim(plan), sag, has, kir,
                kayipStok == plan && plan > 0 ? Ui.Rozet("Sayılmadı", "gri")
                    : kayipStok > 0 ? Ui.Rozet(kayipStok + " kayıp", "kirmizi")
                    : Ui.Rozet("Tam", "yesil"), kaydet,
            });
        }
        icerik.Children.Add(donus
            ? Ui.Tablo(new[] { new TabloSutunu("Ürün", Esnek: "2*"),
                new TabloSutunu("Çıkan", true), new TabloSutunu("Sağlam"),
                new TabloSutunu("Hasarlı"), new TabloSutunu("Kirli"),
                new TabloSutunu("Kayıp"), new TabloSutunu("") },
                satirlar, null, null, "Sevkte kalem yok.", false, null, true)
            : Ui.Tablo(new[] { new TabloSutunu("Ürün", Esnek: "2*"),
                new TabloSutunu("Raf"), new TabloSutunu("Planlanan", true),
                new TabloSutunu("Okutulan", true), new TabloSutunu("Fark") },
                satirlar, null, null, "Sevkte kalem yok.", false, null, true));

        if (donus)
        {
            icerik.Children.Add(Ui.Ipucu("Okutulan barkodlar sağlam sayılır; hasarlı ve kirli adetleri girip "
                + "satırı kaydedin. Kalan adet kayıp olarak işlenir; fotoğrafı açılan hasar kaydına ekleyin."));
        }

        var butonlar = new List<UIElement>();
        void Yazdir(string sablon) => Gezgin.Yazdir("sevk", id, sablon);
        if (!donus)
        {
            butonlar.Add(Ui.Buton("Toplama listesi", "hayalet", "liste", () => Yazdir("toplama-listesi")));
        }
        if (okutulabilir)
        {
            // The waybill number box is created in both modes but shown only for outgoing
            // shipments. For returns, null is passed to Ed.SevkTamamla instead of its value.
            var irsaliye = Ui.Metin(deger: sevk.Metin("irsaliye_no"), etiket: "İrsaliye no");
            irsaliye.Width = 150;
            if (!donus)
            {
                butonlar.Add(irsaliye);
            }
            void Tamamla()
            {
                // These totals come from the lines loaded when the panel was drawn, and only feed
                // the first confirmation text.
                long planlanan = kalemler.Sum(s => s.Tam("planlanan_adet")),
                    okunan = kalemler.Sum(s => s.Tam("okutulan_adet"));
                // Ed.SevkTamamla checks each line, so a short line needs the confirmation even
                // when another line's surplus makes up the total.
                bool eksikVar = kalemler.Any(s => s.Tam("okutulan_adet") < s.Tam("planlanan_adet"));
                if (!Ileti.Sor(donus
                    ? "Dönüş sevki tamamlansın mı? Kayıp, hasarlı ve kirli adetler için kayıt ve iş emirleri açılır."
                    : "Çıkış sevki tamamlansın mı? (" + okunan + " / " + planlanan + " okutuldu)",
                    "Sevki tamamla", "Tamamla"))
                {
                    return;
                }
                // A shortage needs a second explicit confirmation. Declining stops completion.
                // Returns and outgoing counts with no short line skip this and pass false.
                bool eksikOnay = !donus && eksikVar
                    && Ileti.Sor("Okutulan adet planın altında. Eksik sevk olarak tamamlansın mı? "
                        + "(Fark notuna yazılır.)", "Eksik sevk", "Eksik sevk onayı");
                if (!donus && eksikVar && !eksikOnay)
                {
                    return;
                }
                // After success, _son is cleared and both the shipment and its rental are
                // announced, because completion can change the rental's state as well.
                if (KayitIslemleri.Dene(app, () =>
                    Ed.SevkTamamla(app, id, eksikOnay, donus ? null : irsaliye.Deger)))
                {
                    _son = null;
                    KayitIslemleri.Duyur("sevk", id);
                    KayitIslemleri.Duyur("kiralama", sevk.Tam("kiralama_id"));
                    app.Bildir("basari", "Sevk tamamlandı.");
                    b.Yenile();
                }
            }
            butonlar.Add(Ui.Buton("Tamamla", "basari", "onay", Tamamla));
        }
        // Print buttons appear only for completed shipments. Cancelled ones get only the record
        // link.
        if (!acikMi && sevk.Metin("durum") == "tamamlandi")
        {
            if (!donus)
            {
                butonlar.Add(Ui.Buton("Sevk irsaliyesi", "ikincil", "belge", () => Yazdir("sevk-irsaliyesi")));
                butonlar.Add(Ui.Buton("Teslim tutanağı", "ikincil", "onay", () => Yazdir("teslim-tutanagi")));
            }
            else
            {
                butonlar.Add(Ui.Buton("Dönüş tutanağı", "ikincil", "belge", () => Yazdir("donus-tutanagi")));
                if (kr is not null)
                {
                    // The reconciliation page opens only when the rental record was found.
                    butonlar.Add(Ui.Buton("Dönüş mutabakatı", "ana", "onay",
                        () => Gezgin.Sayfa("kiralama-kapanis", new { kiralama = kr.Id })));
                }
            }
        }
        // The link to the shipment record is added in every state, so the button row is never
        // empty.
        butonlar.Add(Ui.Buton("Sevk kaydı", "hayalet", "belge", () => Gezgin.Ac("sevk", id)));
        icerik.Children.Add(Ui.Yatay(8, butonlar.ToArray()));
        return Ui.Kart(icerik, (donus ? "Dönüş okutma" : "Çıkış okutma") + " — " + sevk.Metin("sevk_no"));
    }
}
