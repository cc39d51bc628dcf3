/*
 * Builds the field-team screen for one staff member and lists that person's upcoming task-plan
 * rows as cards. Ciz takes the member from the session for the saha_ekip role; for other roles it
 * reads the "personel" page parameter, which a picker sets. GorevKarti builds each card and adds
 * the write-only sections, which need the gorev_plani write permission: start/finish buttons with
 * an odometer field, photo upload, the signed delivery form (TeslimTutanagi, which uses
 * ImzaKaydet) and the on-site damage note (HasarNotu). Status changes, the delivery signature and
 * damage notes run through KayitIslemleri.Dene and call b.Yenile on success, so the page is
 * rebuilt from fresh rows.
 */
namespace RaldaRix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Veri;

/// <summary>Saha ekibi ekranı: atanmış görevler, mekan bilgisi, malzeme listesi, durum değişiklikleri,
/// teslim tutanağı ve sahada hasar notları.</summary>
public static class SahaSayfasi
{
    /// <summary>
    /// Returns the bare stack when no staff member is resolved, otherwise a SayfaIcerigi titled
    /// "Saha ekranı" whose subtitle carries the person's name and the task count.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The role decides where the staff id comes from. A missing or non-numeric "personel"
        // parameter gives 0, which stops the page at the empty-state message below.
        var saha = Ed.RolMu(app, "saha_ekip");
        var personel = saha ? Ed.OturumPersoneli(app)
            : Cevir.SayisalMi(b.Al("personel", null)) ? Cevir.Tam(b.Al("personel", null))
            : 0L;

        Yigin icerik = Ui.Dikey();
        // Only users without the saha_ekip role get the picker, filled with active personel rows
        // sorted by name.
        if (!saha)
        {
            var secim = Ui.Secim("Ekip lideri / şoför", app.Listele("personel",
                    new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
                .Select(p => new SecimOgesi(p.Id.ToString(Ed.Inv), p.Metin("ad_soyad"), null,
                    app.Goster("personel", "gorev", p["gorev"]))),
                personel > 0 ? personel.ToString(Ed.Inv) : null, "Personel seçin");
            secim.Width = 340;
            secim.HorizontalAlignment = HorizontalAlignment.Left;
            secim.Degisti += (_, _) =>
            {
                // All page parameters are cleared before "personel" is set, so other parameters do
                // not survive a new selection. An empty selection leaves no "personel", and the
                // refresh lands on the zero branch.
                b.Parametreler.Clear();
                if (!string.IsNullOrEmpty(secim.SeciliDeger)) b.Parametreler["personel"] = secim.SeciliDeger;
                b.Yenile();
            };
            icerik.Children.Add(Ui.Kart(Ui.Dikey(6, secim, Ui.Ipucu(
                "Saha ekibi rolündeki kullanıcı, personel kartındaki «Program kullanıcısı» bağlantısıyla yalnız kendi görevlerini görür."))));
        }

        // A zero id shows a role-specific message and returns without the SayfaIcerigi title
        // wrapper.
        if (personel == 0)
        {
            icerik.Children.Add(Ui.Bos(saha ? "Kullanıcınız bir personel kartına bağlı değil; operasyon sorumlusuna başvurun."
                : "Görevlerini görmek için bir personel seçin.", "telefon"));
            return icerik;
        }
        var kisi = app.Bul("personel", personel);
        var bugun = Tr.Bugun();
        // Matches tasks where the person is the leader or is listed in gorev_ekip, excludes
        // "iptal", and keeps rows whose span overlaps the window from bugun to Ed.GunEkle(bugun,
        // 3). A task that started earlier but ends after bugun is included. Ordering by start with
        // LIMIT 12 drops anything later, and each id is then loaded again through app.Bul.
        var gorevler = app.Db.Satirlar(
            "SELECT g.`id` FROM `gorev_plani` g WHERE (g.`ekip_lideri_id` = ? OR g.`id` IN (SELECT `gorev_plani_id` FROM `gorev_ekip` WHERE `personel_id` = ?)) " +
            "AND g.`durum` != 'iptal' AND g.`bitis` >= ? AND g.`baslangic` < ? ORDER BY g.`baslangic` LIMIT 12",
            personel, personel, bugun, Ed.GunEkle(bugun, 3)).Select(r => app.Bul("gorev_plani", r.Id)).ToList();
        if (gorevler.Count == 0) icerik.Children.Add(Ui.Kart(Ui.Bos("Bugün ve önümüzdeki iki gün için görev yok.", "takvim")));
        foreach (var g in gorevler) icerik.Children.Add(GorevKarti(app, b, g, personel));
        // The count in the subtitle is the number of loaded cards, so it never exceeds 12.
        return new SayfaIcerigi(icerik, "Saha ekranı") { AltBaslik = (kisi?.Metin("ad_soyad") ?? "—") + " · " + gorevler.Count + " görev" };
    }

    private static UIElement GorevKarti(Uygulama app, SayfaBaglami b, Kayit g, long personel)
    {
        var id = g.Id;
        // The rental and the venue can both be null; every section that needs them checks first.
        var kr = Ed.Bul(app, "kiralama", g["kiralama_id"]);
        var mekan = Ed.Bul(app, "mekan", g["mekan_id"]);
        var icerik = Ui.Dikey(10);
        icerik.Children.Add(Ui.Yatay(8,
            Ui.SecimRozeti(app, "gorev_plani", "durum", g["durum"]),
            Ui.Kalin(Tr.TarihSaatBicim(g["baslangic"]) + " – " + Tr.TarihSaatBicim(g["bitis"])),
            Ui.Yazi(Ed.Ad(app, "arac", g["arac_id"]), true, 13, false, false)));
        if (mekan != null)
        {
            icerik.Children.Add(Ui.TanimListesi(("Mekan", mekan.Metin("ad")), ("Adres", mekan.Metin("adres")),
                ("Saat kısıtı", mekan.Metin("kurulum_saat_kisiti")),
                ("Araç erişimi", app.Goster("mekan", "arac_erisimi", mekan["arac_erisimi"]) +
                    (mekan.Bool("yuk_asansoru") ? " · yük asansörü var" : "")),
                ("Elektrik", app.Goster("mekan", "elektrik", mekan["elektrik"])),
                ("Zemin", app.Goster("mekan", "zemin", mekan["zemin"]))));
            if (mekan.Metin("erisim_notu").Length > 0) icerik.Children.Add(Ui.Uyari(mekan.Metin("erisim_notu"), "bilgi", "Erişim notu"));
        }
        // The customer contact line appears only when a receiving person is named on the rental.
        if (kr != null && kr.Metin("teslim_alacak_kisi").Length > 0)
            icerik.Children.Add(Ui.Yazi("Müşteri yetkilisi: " + kr.Metin("teslim_alacak_kisi") + " · " + Tr.TelefonBicim(kr.Metin("teslim_alacak_tel")), false, 13, false, true));
        if (g.Metin("uyarilar").Length > 0) icerik.Children.Add(Ui.Uyari(g.Metin("uyarilar")));

        // The material table is built from the rental's material list, so tasks without a rental
        // show none.
        if (kr != null)
        {
            var malzeme = Ed.MalzemeListesi(app, kr.Id);
            icerik.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Malzeme"), new TabloSutunu("Adet", true, "Auto") },
                malzeme.Select(m => new object[] { m.Ad, Tr.SayiBicim(m.Adet, 0) })));
        }

        // işlemler
        var duzenle = app.Kimlik.Izin("gorev_plani", "yaz");
        var eylemler = new List<UIElement>();
        if (mekan != null && mekan.Metin("konum_url").Length > 0)
            eylemler.Add(Ui.Buton("Harita", "hayalet", "harita", () => Ileti.Baglanti(mekan.Metin("konum_url"))));
        // Starting is offered from four states. The odometer field starts with the vehicle's
        // current km, and a value of 0 or an empty field is stored as null rather than 0.
        if (duzenle && g.Metin("durum") is "planlandi" or "atandi" or "yolda" or "ertelendi")
        {
            var km = Ui.Sayi(null, Ed.Bul(app, "arac", g["arac_id"])?.Tam("km"), 0, null, false, null, null, 0);
            km.SabitBasamak = false;
            km.Width = 120;
            eylemler.Add(km);
            eylemler.Add(Ui.Buton("Görevi başlat", "ana", "ileri", () => DurumGuncelle(app, b, id, new Kayit
            {
                ["durum"] = "devam_ediyor", ["gercek_baslangic"] = Tr.Simdi(),
                ["km_baslangic"] = km.Deger is > 0 ? (long)km.Deger.Value : null,
            }, "Görev başlatıldı.")));
        }
        else if (duzenle && g.Metin("durum") == "devam_ediyor")
        {
            // While a task is in progress, the field is prefilled with the recorded km_baslangic
            // when there is one, so the reading is edited from the start value.
            var km = Ui.Sayi(null, g.Tam("km_baslangic") > 0 ? g.Tam("km_baslangic") : null, 0, null, false, null, null, 0);
            km.SabitBasamak = false;
            km.Width = 120;
            eylemler.Add(km);
            eylemler.Add(Ui.Buton("Görevi bitir", "basari", "onay", () => DurumGuncelle(app, b, id, new Kayit
            {
                ["durum"] = "tamamlandi", ["gercek_bitis"] = Tr.Simdi(),
                ["km_bitis"] = km.Deger is > 0 ? (long)km.Deger.Value : null,
            }, "Görev tamamlandı.")));
        }
        // The photo list is read again from the database instead of from g, so photos added since
        // the card was built are kept. The new path is joined with a newline and empty parts are
        // dropped; for example, an empty list plus "x" stores just "x". No page refresh follows
        // this save.
        if (duzenle) eylemler.Add(Ui.Buton("Fotoğraf ekle", "hayalet", "resim", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Resim|*.jpg;*.jpeg;*.png;*.webp", Title = "Kurulum fotoğrafı" };
            if (dlg.ShowDialog() != true) return;
            if (KayitIslemleri.Dene(app, () => app.Kaydet("gorev_plani",
                new Kayit { ["saha_fotograflari"] = string.Join("\n", new[] { Ed.Metin(app.Bul("gorev_plani", id)?["saha_fotograflari"]), app.DosyaKaydet(dlg.FileName, "saha") }.Where(x => x.Length > 0)) }, id)))
                app.Bildir("basari", "Fotoğraf eklendi.");
        }));
        // Even with no write permission the row is still added; it then holds at most the map
        // button.
        icerik.Children.Add(Ui.Yatay(8, eylemler.ToArray()));

        // teslim tutanağı — depo çıkış sevki tamamlandıktan sonra
        if (duzenle && kr != null && g.Metin("tur") is "kurulum" or "nakliye_teslim")
            icerik.Children.Add(TeslimTutanagi(app, b, g, kr));

        // sahada hasar notu
        if (duzenle && kr != null) icerik.Children.Add(HasarNotu(app, b, g, kr, personel));

        // The card title combines the displayed task type and task number; the rental number and
        // event name appear only when a rental exists.
        return Ui.Kart(icerik, app.Goster("gorev_plani", "tur", g["tur"]) + " · " + g.Metin("gorev_no"),
            null, kr == null ? null : kr.Metin("kiralama_no") + " · " + kr.Metin("etkinlik_adi"));
    }

    /// <summary>Alıcı adının altına stylus/dokunmatikle imza alır; PNG ile birlikte depo çıkış sevkine yazılır,
    /// tutanak PDF'i aynı kayıttan üretilir.</summary>
    private static UIElement TeslimTutanagi(Uygulama app, SayfaBaglami b, Kayit g, Kayit kr)
    {
        // Uses the newest depo_cikis shipment of the rental that is in one of the four listed
        // statuses.
        var sevk = app.Listele("sevk", new Kosul { ["kiralama_id"] = kr.Id, ["tur"] = "depo_cikis",
            ["durum"] = new[] { "tamamlandi", "teslim_edildi", "yolda", "okutma_tamam" } }, "id DESC", 1).FirstOrDefault();
        if (sevk == null) return Ui.Ipucu("Teslim tutanağı için önce depo çıkış sevki tamamlanmalı.");
        // The form counts as signed only when both the receiver name and the signature path are
        // filled; otherwise the form is shown again.
        if (sevk.Metin("teslim_alan").Length > 0 && sevk.Metin("imza").Length > 0)
            return Ui.Uyari("Teslim tutanağı " + sevk.Metin("teslim_alan") + " tarafından imzalandı.", "basari");

        var ad = Ui.Metin("Teslim alan (müşteri yetkilisi)", kr.Metin("teslim_alacak_kisi"));
        var tel = Ui.Metin("Telefon", kr.Metin("teslim_alacak_tel"));
        var ink = new InkCanvas
        {
            Height = 120,
            Background = Brushes.Transparent,
            DefaultDrawingAttributes = new DrawingAttributes { Width = 2.4, Height = 2.4, Color = Colors.Black },
        };
        var imzaKutu = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Child = ink, Background = Brushes.White };
        // SetResourceReference ties the border colour to the "LineStrongBrush" resource, so it
        // follows changes to that resource.
        imzaKutu.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        var kaydet = Ui.Buton("İmzayı kaydet ve teslim et", "ana", "kaydet", () =>
        {
            // The name and at least one stroke are required before anything is written.
            if (ad.Deger.Trim().Length == 0) { app.Bildir("uyari", "Teslim alan kişinin adını yazın."); return; }
            if (ink.Strokes.Count == 0) { app.Bildir("uyari", "İmza alanına imza atılmadı."); return; }
            // The signature image is stored before the transaction starts, so all three writes
            // below share the same path.
            var yol = ImzaKaydet(app, ink);
            if (KayitIslemleri.Dene(app, () => app.Db.Islem(() =>
            {
                // All three writes run inside app.Db.Islem. The shipment keeps "tamamlandi" if it
                // already had it; any other listed status, such as "yolda", becomes
                // "teslim_edildi".
                Ed.SistemKaydet(app, "sevk", sevk.Id, new Kayit
                {
                    ["teslim_alan"] = ad.Deger.Trim(), ["teslim_alan_tel"] = tel.Deger, ["imza"] = yol,
                    ["durum"] = sevk.Metin("durum") == "tamamlandi" ? "tamamlandi" : "teslim_edildi",
                });
                app.Kaydet("gorev_plani", new Kayit { ["teslim_imza"] = yol }, g.Id);
                // The rental moves to "sahada" only from "sevk_edildi" or "hazirlaniyor"; other
                // rental states are left alone.
                if (kr.Metin("durum") is "sevk_edildi" or "hazirlaniyor")
                    Ed.DurumIlerlet(app, kr.Id, "sahada", "teslim tutanağı imzalandı");
            })))
            {
                KayitIslemleri.Duyur("sevk", sevk.Id);
                app.Bildir("basari", "Teslim tutanağı imzalandı.");
                b.Yenile();
            }
        });
        return Ui.Bolum("Teslim tutanağı — ekranda imza", Ui.Dikey(8,
            Ui.Form((ad, AlanGenisligi.Grid6), (tel, AlanGenisligi.Grid6)),
            imzaKutu,
            Ui.Yatay(8,
                kaydet,
                Ui.Buton("Temizle", "hayalet", "sil", () => ink.Strokes.Clear()),
                Ui.Buton("Tutanak PDF", "hayalet", "pdf", () => Gezgin.Yazdir("sevk", sevk.Id, "teslim-tutanagi")))));
    }

    /// <summary>Tuvaldeki imzayı PNG olarak geçici dosyaya yazar, dosyalar ve geçici dosyayı siler.</summary>
    private static string ImzaKaydet(Uygulama app, InkCanvas ink)
    {
        // Sizes come from the canvas layout. Math.Max keeps them at least 1, because
        // RenderTargetBitmap rejects a zero size; for example, an ActualWidth of 0 gives a 1-pixel
        // width.
        var en = Math.Max(1, (int)Math.Ceiling(ink.ActualWidth));
        var yuk = Math.Max(1, (int)Math.Ceiling(ink.ActualHeight));
        var bmp = new RenderTargetBitmap(en, yuk, 96, 96, PixelFormats.Pbgra32);
        var ciz = new DrawingVisual();
        using (var dc = ciz.RenderOpen())
        {
            // A white rectangle is drawn under the strokes so the Pbgra32 image has no transparent
            // background.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, en, yuk));
            ink.Strokes.Draw(dc);
        }
        bmp.Render(ciz);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // A GUID in the name keeps concurrent temp files apart.
        var geçici = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "imza-" + Guid.NewGuid().ToString("N") + ".png");
        using (var dosya = System.IO.File.Create(geçici)) encoder.Save(dosya);
        // The finally block deletes the temp file even when DosyaKaydet throws. Only an
        // IOException from the delete is ignored; any other exception propagates.
        try { return app.DosyaKaydet(geçici, "imza"); }
        finally { try { System.IO.File.Delete(geçici); } catch (System.IO.IOException) { } }
    }

    private static UIElement HasarNotu(Uygulama app, SayfaBaglami b, Kayit g, Kayit kr, long personel)
    {
        // The product choices are the keys of the need map built from the rental's line items, so
        // only products on this rental can be picked.
        var ihtiyac = Ed.UrunIhtiyaci(app, app.Kalemler("kiralama", kr.Id));
        var urun = Ui.Secim("Ürün", ihtiyac.Keys.Select(u => new SecimOgesi(u.ToString(Ed.Inv), Ed.Ad(app, "urun", u))).ToList(),
            null, "Ürün seçin");
        var tur = Ui.Secim("Tür", new[]
        {
            new SecimOgesi("hasar", "Hasar"),
            new SecimOgesi("kayip", "Kayıp"),
            new SecimOgesi("asiri_kirlenme", "Aşırı kirlenme"),
        }, "hasar");
        var adet = Ui.Sayi("Adet", 1, 0, null, false, null, null, 1);
        adet.SabitBasamak = false;
        var not = Ui.Metin("Not", null, "Ne oldu?");
        var kaydet = Ui.Buton("Hasar notunu kaydet", "ikincil", "uyari", () =>
        {
            // Type and quantity have fallbacks, but a numeric product id is required.
            if (!Cevir.SayisalMi(urun.SeciliDeger)) { app.Bildir("uyari", "Ürün seçin."); return; }
            // A null quantity falls back to 1. A "kayip" entry gets "yenileme_bedeli" as its cost
            // method, and every other type gets "onarim_maliyeti". The entry is recorded with the
            // on-site location, the selected staff id as finder, and status "tespit".
            if (KayitIslemleri.Dene(app, () => Ed.SistemOlarak(() => app.Kaydet("hasar_kayip", new Kayit
                {
                    ["kiralama_id"] = kr.Id,
                    ["urun_id"] = Cevir.Tam(urun.SeciliDeger),
                    ["tur"] = tur.SeciliDeger ?? "hasar",
                    ["adet"] = (long)(adet.Deger ?? 1),
                    ["aciklama"] = not.Deger,
                    ["tespit_yeri"] = "sahada",
                    ["tespit_eden_id"] = personel,
                    ["durum"] = "tespit",
                    ["bedel_yontemi"] = tur.SeciliDeger == "kayip" ? "yenileme_bedeli" : "onarim_maliyeti",
                }))))
            {
                KayitIslemleri.Duyur("hasar_kayip");
                app.Bildir("basari", "Hasar notu kaydedildi; depo dönüşte kontrol edecek.");
                b.Yenile();
            }
        });
        return Ui.Bolum("Sahada hasar notu", Ui.Dikey(8, Ui.Form(
            (urun, AlanGenisligi.Grid6), (tur, AlanGenisligi.Grid3), (adet, AlanGenisligi.Grid3),
            (not, AlanGenisligi.Grid12)), kaydet));
    }

    /// <summary>
    /// Shared by the start and finish buttons. A notice, a change broadcast for the task id and a
    /// page refresh follow only when the save succeeds.
    /// </summary>
    private static void DurumGuncelle(Uygulama app, SayfaBaglami b, long id, Kayit veri, string mesaj)
    {
        if (KayitIslemleri.Dene(app, () => app.Kaydet("gorev_plani", veri, id)))
        {
            KayitIslemleri.Duyur("gorev_plani", id);
            app.Bildir("basari", mesaj);
            b.Yenile();
        }
    }
}
