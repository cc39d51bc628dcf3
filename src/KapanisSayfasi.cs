/*
 * Builds the return-reconciliation and closing page for one rental order. The order comes from the
 * page parameter or the page's own record, or else defaults to the newest fully returned order.
 * Without a found order, only the selection table and a placeholder are shown. Otherwise a
 * two-column grid holds reconciliation, damage/loss records and sub-rentals on the left, and the
 * order list plus finance on the right. Every action writes through KayitIslemleri.Dene and then
 * calls b.Yenile, so the page is rebuilt from stored data rather than patched in place.
 */
using CY.Arayuz;
using CY.Veri;
using System.Linq;

namespace RaldaRix;

/// <summary>Dönüş mutabakatı ve kapanış. Ürün bazında rakam, seri dönüşü,
/// hasar / kayıp kayıtları ve fiyat kararı tek yerde. Onarım maliyeti operatörden gelir.</summary>
public static class KapanisSayfasi
{
    /// <summary>
    /// Entry point for the page. It picks the order id, builds the shared selection table, and
    /// either returns an empty-state layout or the full grid with a title and subtitle.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The "kiralama" parameter wins when it is numeric. Otherwise the page's own id is used
        // only if the page entity is "kiralama", and 0 means nothing is selected yet.
        var kid = Cevir.SayisalMi(b.Al("kiralama")) ? Cevir.Tam(b.Al("kiralama"))
                : b.Varlik == "kiralama" ? b.Id ?? 0L : 0L;

        // Dönüşü tamamlanan veya beklenen siparişler: mutabakat bunlar için.
        var donusler = app.Listele("kiralama", new() { ["durum"] = new[] { "donus_tamam", "donus_bekleniyor" } },
            "etkinlik_bas DESC", 30);
        // Closed orders are added only if their event started within the last 30 days, capped at
        // 10, so recently closed orders stay reachable from the list.
        var kapanmis = app.Listele("kiralama", new() { ["durum"] = "kapandi", ["etkinlik_bas >="] = Ed.GunOnce(30) },
            "etkinlik_bas DESC", 10);
        // The click handler indexes this combined list by row number, so the table rows must keep
        // this exact order.
        var liste = donusler.Concat(kapanmis).ToList();
        // Falls back to the first "donus_tamam" order in the list, which is sorted by event start
        // descending, so the most recent event is chosen. Orders that are only "donus_bekleniyor"
        // are never auto-selected.
        if (kid == 0)
            kid = donusler.FirstOrDefault(k => k.Metin("durum") == "donus_tamam")?.Id ?? 0L;

        // The same table instance appears in both layouts. The row of the current order is
        // prefixed with a marker.
        var secim = Ui.Tablo(new[]
        {
            new TabloSutunu("Kiralama", false, "*"), new TabloSutunu("Durum"),
        }, liste.Select(k => new object[]
        {
            Ui.IkiSatir((k.Id == kid ? "▶ " : "") + k.Metin("kiralama_no") + " · " + k.Metin("etkinlik_adi"),
                Ed.Ad(app, "musteri", k["musteri_id"])),
            Ui.SecimRozeti(app, "kiralama", "durum", k["durum"]),
        }), acki: i =>
        {
            // Clearing first drops any other page parameters, so only the chosen order id survives
            // the reload.
            b.Parametreler.Clear();
            b.Parametreler["kiralama"] = liste[i].Id.ToString(Ed.Inv);
            b.Yenile();
        }, yoksa: "Dönüşü tamamlanan kiralama yok.");

        // kr is null both when nothing is selected and when the id no longer resolves to a record.
        var kr = kid == 0 ? null : app.Bul("kiralama", kid);
        if (kr == null)
            return Ui.Dikey(16, Ui.Kart(secim, "Dönüşü tamamlanan siparişler"),
                Ui.Kart(Ui.Bos("Mutabakat için bir sipariş seçin.", "onay")));

        // Columns are a flexible left column with a 320 minimum, a 16-unit gap and a fixed
        // 360-unit right column. The left stack stays in column 0 because no column is set for it.
        var izgara = new System.Windows.Controls.Grid();
        izgara.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star), MinWidth = 320 });
        izgara.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(16) });
        izgara.ColumnDefinitions.Add(new() { Width = new System.Windows.GridLength(360) });

        var sol = Ui.Dikey(16, Mutabakat(app, kr), HasarKayitlari(app, b, kr), AltKiralamalar(app, kr));
        var sag = Ui.Dikey(16, Ui.Kart(secim, "Siparişler"), Finans(app, b, kr));
        // Top alignment keeps the shorter stack from stretching to the grid row height.
        sol.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        sag.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        izgara.Children.Add(sol);
        System.Windows.Controls.Grid.SetColumn(sag, 2);
        izgara.Children.Add(sag);

        return new SayfaIcerigi(izgara, "Dönüş mutabakatı — " + kr.Metin("kiralama_no"))
        {
            AltBaslik = kr.Metin("etkinlik_adi") + " · " + Ed.Ad(app, "musteri", kr["musteri_id"]) + " · "
                + app.Goster("kiralama", "durum", kr["durum"]),
        };
    }

    // ---------------------------------------------------------------------
    // Ürün bazında mutabakat
    // ---------------------------------------------------------------------
    static System.Windows.UIElement Mutabakat(Uygulama app, Kayit kr)
    {
        // Each row carries ordered, shipped, returned, intact, damaged, dirty and missing counts
        // for one product.
        var satirlar = Ed.Mutabakat(app, kr.Id);
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Sipariş", hizali: true), new TabloSutunu("Çıkan", hizali: true),
            new TabloSutunu("Dönen", hizali: true), new TabloSutunu("Sağlam", hizali: true), new TabloSutunu("Hasarlı"),
            new TabloSutunu("Kirli"), new TabloSutunu("Eksik"),
        }, satirlar.Select(m => new object[]
        {
            m.Ad, Tr.SayiBicim(m.Gerekli), Tr.SayiBicim(m.Cikan),
            m.DonusVar ? Tr.SayiBicim(m.Donen) : "—", Tr.SayiBicim(m.Saglam),
            m.Hasarli <= 0 ? (object)"0" : Ui.Rozet(m.Hasarli.ToString(Ed.Inv), "turuncu"),
            m.Kirli <= 0 ? (object)"0" : Ui.Rozet(m.Kirli.ToString(Ed.Inv), "turkuaz"),
            m.Kayip <= 0 ? (object)"0" : Ui.Rozet(m.Kayip.ToString(Ed.Inv), "kirmizi"),
        }), null, null, "Sevk kaydı yok.", false, null, true);

        // The stack is created separately so the warning can be appended under the table.
        var govde = Ui.Dikey(10, tablo);
        // If any serial-numbered units were scanned out but not returned, each one is listed as
        // barcode plus product name.
        var kayipAday = Ed.KayipAdaylari(app, kr.Id);
        if (kayipAday.Count > 0)
            govde.Children.Add(Ui.Uyari("Çıkışta okutulup dönmeyen seri numaralı birimler: "
                + string.Join(", ", kayipAday.Select(a => a.Metin("barkod") + " (" + Ed.Ad(app, "urun", a["urun_id"]) + ")"))
                + ". Kapanışta kayıp onayıyla «kayıp» olur.", "hata"));
        return Ui.Kart(govde, "Ürün bazında mutabakat");
    }

    // ---------------------------------------------------------------------
    // Hasar / kayıp kayıtları ve bedel hesabı
    // ---------------------------------------------------------------------
    static System.Windows.UIElement HasarKayitlari(Uygulama app, SayfaBaglami b, Kayit kr)
    {
        // Records are ordered by id, so the list keeps creation order across reloads.
        var kayitlar = app.Listele("hasar_kayip", new() { ["kiralama_id"] = kr.Id }, "id ASC");
        // Editing requires write permission on hasar_kayip and is withheld from the "depo" role.
        var duzenle = app.Kimlik.Izin("hasar_kayip", "yaz") && !Ed.RolMu(app, "depo");
        // Price visibility hides the fee badge. Together with duzenle, it also gates the
        // fee-calculation row.
        var fiyat = Ed.FiyatGorur(app);
        var kdv = Ed.AyarD(app, "hasar_kdv_orani", 20);

        var kutu = Ui.Dikey(10);
        if (kayitlar.Count == 0)
            kutu.Children.Add(Ui.Bos("Bu siparişte hasar / kayıp kaydı yok.", "onay"));

        foreach (var h in kayitlar)
        {
            // The id is copied to a local so each button closure keeps its own record.
            var hid = h.Id;
            var yontem = Ui.Secim(null, app.Varlik("hasar_kayip").Alan("bedel_yontemi").Secenekler
                    .Select(kv => new SecimOgesi(kv.Key, kv.Value)), h.Metin("bedel_yontemi"));
            yontem.Width = 210;
            var onarim = Ui.Para(null, h.Ondalik("onarim_maliyeti"), sonek: "₺");
            onarim.Width = 130;
            var sabit = Ui.Para(null, h.Ondalik("sabit_tutar"), sonek: "₺");
            sabit.Width = 130;
            // Writes only the method, repair cost and fixed amount. The customer fee shown on the
            // badge is read back from the record after the refresh.
            var hesapla = Ui.Buton("Bedeli hesapla", "ikincil", "hesap", () =>
            {
                if (KayitIslemleri.Dene(app, () => app.Kaydet("hasar_kayip", new Kayit
                {
                    ["bedel_yontemi"] = yontem.SeciliDeger,
                    ["onarim_maliyeti"] = onarim.Deger, ["sabit_tutar"] = sabit.Deger,
                }, hid))) { KayitIslemleri.Duyur("hasar_kayip", hid); b.Yenile(); }
            });

            // Müşteriye bildirim metni.
            var m = Ed.Bul(app, "musteri", h["musteri_id"]);
            // If the customer has no "yetkili" text, the "unvan" field is used instead. If no
            // customer is found, both are null and the name part ends up empty.
            var bildirim = "Sayın " + (m?.Metin("yetkili").Length > 0 ? m.Metin("yetkili") : m?.Metin("unvan")) + ", "
                + kr.Metin("kiralama_no") + " kiralamasında " + h.Tam("adet") + " adet " + Ed.Ad(app, "urun", h["urun_id"])
                + " " + Tr.TrKucuk(app.Goster("hasar_kayip", "tur", h["tur"])) + " tespit edildi. Bedel "
                + Ed.Para(Ed.Yuvarla(h.Ondalik("musteri_bedeli") * (1 + kdv / 100m), 2)) + " (KDV dahil). Kayıt: " + h.Metin("kayit_no");

            var satir = Ui.Dikey(6,
                Ui.Yatay(8, Ui.Kalin(h.Metin("kayit_no")),
                    Ui.SecimRozeti(app, "hasar_kayip", "tur", h["tur"]),
                    Ui.Yazi(h.Tam("adet") + " × " + Ed.Ad(app, "urun", h["urun_id"])),
                    Ui.SecimRozeti(app, "hasar_kayip", "durum", h["durum"]),
                    fiyat ? Ui.Rozet("Bedel " + Ed.Para(h["musteri_bedeli"]) + " + KDV", "mor") : null),
                duzenle && fiyat
                    ? Ui.Yatay(8, yontem, Ui.Yazi("Onarım", true), onarim, Ui.Yazi("Sabit", true), sabit, hesapla) : null,
                Ui.Yatay(8,
                    Ui.Buton("Bildirim yazısı", "hayalet", "belge", () => Gezgin.Yazdir("hasar_kayip", hid, "hasar-bildirim")),
                    m != null && m.Metin("telefon").Length > 0
                        ? Ui.Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(Ed.WhatsApp(m.Metin("telefon"), bildirim)))
                        : null,
                    duzenle && h.Metin("durum") is "tespit" or "musteriye_bildirildi" or "itirazli"
                        ? Ui.Buton("Kabul edildi", "hayalet", "onay", () =>
                        { if (KayitIslemleri.Dene(app, () => app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "kabul" }, hid))) b.Yenile(); })
                        : null,
                    duzenle && h.Metin("durum") is not ("vazgecildi" or "bulundu_iptal" or "tahsil_edildi")
                        ? Ui.Buton("Vazgeç", "hayalet", "kapat", () =>
                        {
                            if (Ileti.Sor("Bu kaydın bedelinden vazgeçilsin mi? (İşlem kaydına yazılır.)", "Vazgeç", "Vazgeç", "İptal"))
                                if (KayitIslemleri.Dene(app, () => app.Kaydet("hasar_kayip", new Kayit { ["durum"] = "vazgecildi" }, hid))) b.Yenile();
                        })
                        : null,
                    Ui.Baglanti("Kaydı aç", () => Gezgin.Ac("hasar_kayip", hid))));
            // A separator goes before every record except the first. When the list is empty the
            // loop never runs, so the empty notice stands alone.
            if (kutu.Children.Count > 0) kutu.Children.Add(Ui.Ayrac(4, 4));
            kutu.Children.Add(satir);
        }

        // The footer only displays the service-rate setting with 0 decimals inside a formula text.
        // No value on this card is computed from it.
        return Ui.Kart(kutu, "Hasar / kayıp kayıtları", null,
            "onarım: min(onarım × (1 + %" + Tr.SayiBicim(Ed.AyarD(app, "hasar_hizmet_orani", 20), 0) + "), yenileme bedeli)");
    }

    static System.Windows.UIElement AltKiralamalar(Uygulama app, Kayit kr)
    {
        // Cancelled sub-rentals are left out. The supplier name is resolved from the "musteri"
        // entity using tedarikci_id.
        var liste = app.Listele("alt_kiralama", new() { ["kiralama_id"] = kr.Id, ["durum !="] = "iptal" });
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Alt kiralama", false, "*"), new TabloSutunu("İade"), new TabloSutunu("Durum"),
            new TabloSutunu("Kalan borç", hizali: true),
        }, liste.Select(a => new object[]
        {
            Ui.IkiSatir(a.Metin("alt_kiralama_no"), Ed.Ad(app, "musteri", a["tedarikci_id"])),
            Tr.TarihSaatBicim(a["iade_tarihi"]), Ui.SecimRozeti(app, "alt_kiralama", "durum", a["durum"]),
            Ed.FiyatGorur(app) ? Ed.Para(a["kalan_borc"]) : "—",
        }), acki: i => Gezgin.Ac("alt_kiralama", liste[i].Id), yoksa: "Bu siparişte alt kiralama yok.");
        // Remaining debt is masked with a dash for users without price permission. Clicking a row
        // opens that sub-rental.
        return Ui.Kart(tablo, "Alt kiralama iadesi ve tedarikçi borcu");
    }

    // ---------------------------------------------------------------------
    // Tahsilat / teminat / kârlılık / kapanış
    // ---------------------------------------------------------------------
    static System.Windows.UIElement Finans(Uygulama app, SayfaBaglami b, Kayit kr)
    {
        var kid = kr.Id;
        var icerik = Ui.Dikey(10);

        // Bakiye ve teminat (fiyat izni gerekir).
        if (Ed.FiyatGorur(app))
        {
            // t supplies the deposit balance, the amount to offset against debt, the refund
            // amount, and any excess of damage over the deposit.
            var t = Ed.TeminatIadeHesapla(app, kid);
            icerik.Children.Add(Ui.TanimListesi(("Genel toplam", Ed.Para(kr["genel_toplam"])),
                ("Hasar / kayıp (KDV'li)", Ed.Para(kr["hasar_kayip_toplam"])), ("Tahsil edilen", Ed.Para(kr["tahsil_edilen"])),
                ("Kalan bakiye", Ui.Kalin(Ed.Para(kr["kalan"]))), ("Teminat bakiyesi", Ed.Para(t.Bakiye)),
                ("Mahsup edilecek", Ed.Para(t.Mahsup)), ("İade edilecek teminat", Ed.Para(t.Iade))));
            if (t.KalanFark > 0)
                icerik.Children.Add(Ui.Uyari("Hasar bedeli teminatı " + Ed.Para(t.KalanFark) + " aşıyor; fark kalan bakiyeye eklenir.", "uyari"));
            // Refund buttons need a positive deposit balance and payment write permission, and are
            // withheld from the "satis" role. The offset button appears only when there is
            // something to offset.
            if (t.Bakiye > 0 && app.Kimlik.Izin("tahsilat", "yaz") && !Ed.RolMu(app, "satis"))
                icerik.Children.Add(Ui.Yatay(8,
                    t.Mahsup > 0 ? Ui.Buton("Mahsup et ve iade", "ikincil", "cuzdan", () =>
                    { if (KayitIslemleri.Dene(app, () => Ed.TeminatIadeYap(app, kid, true, "havale_eft"))) { KayitIslemleri.Duyur("tahsilat", 0); b.Yenile(); } }) : null,
                    Ui.Buton(t.Mahsup > 0 ? "Mahsupsuz iade" : "Teminatı iade et", "hayalet", "geri", () =>
                    { if (KayitIslemleri.Dene(app, () => Ed.TeminatIadeYap(app, kid, false, "havale_eft"))) { KayitIslemleri.Duyur("tahsilat", 0); b.Yenile(); } })));
        }

        // Kârlılık — kira geliri, maliyetler ve brüt kâr.
        if (Ed.MaliyetGorur(app))
        {
            // Cost lines are shown with a leading minus sign. A negative gross profit turns the
            // badge red.
            var k = Ed.KiralamaKarliligi(app, kr);
            icerik.Children.Add(Ui.UstBaslik("Sipariş kârlılığı"));
            icerik.Children.Add(Ui.TanimListesi(
                ("Net kira (KDV hariç)", Ed.Para(k.NetKira)),
                ("Hasar-kayıp geliri", Ed.Para(k.HasarGeliri)),
                ("Alt kiralama", "−" + Ed.Para(k.AltKiralama)),
                ("Personel", "−" + Ed.Para(k.Personel)),
                ("Araç", "−" + Ed.Para(k.Arac)),
                ("Yansıtılmayan onarım", "−" + Ed.Para(k.YansitilmayanOnarim)),
                ("Brüt kâr", Ui.Rozet(Ed.Para(k.Kar), k.Kar < 0 ? "kirmizi" : "yesil"))));
        }

        // Kapanış — kayıp varsa önce kayıp onayı istenir.
        var kayipVar = app.Say("hasar_kayip", new() { ["kiralama_id"] = kid, ["tur"] = "kayip", ["durum !="] = "bulundu_iptal", ["stok_dusuldu"] = 0 }) > 0
            || Ed.KayipAdaylari(app, kid).Count > 0;
        // Closing is offered only for "donus_tamam" orders to users with write permission on
        // kiralama.
        if (kr.Metin("durum") == "donus_tamam" && app.Kimlik.Izin("kiralama", "yaz"))
        {
            icerik.Children.Add(Ui.Buton("Kapat", "basari", "onay", () =>
            {
                // The loss confirmation comes first, and only when loss exists. Refusing either
                // dialog aborts without writing anything.
                if (kayipVar && !Ileti.Sor("Kayıp kayıtları ve dönmeyen birimler kayıp olarak stoktan düşülecek. Kayıp onayı veriyor musunuz?", "Kayıp onayı", "Onayla ve kapat", "Vazgeç"))
                    return;
                if (!Ileti.Sor(kr.Metin("kiralama_no") + " kapatılsın mı? e-Belge durumu «aktarıma hazır» olur.", "Kapanış", "Kapat", "Vazgeç")) return;
                // kayipVar is passed so the close call knows the loss confirmation was given.
                if (KayitIslemleri.Dene(app, () => Ed.KiralamaKapat(app, kid, kayipVar)))
                { KayitIslemleri.Duyur("kiralama", kid); app.Bildir("basari", kr.Metin("kiralama_no") + " kapatıldı."); b.Yenile(); }
            }));
            // The hint is shown next to the button whenever loss exists, whatever the current
            // user's role.
            if (kayipVar)
                icerik.Children.Add(Ui.Ipucu("Kayıp onayını yalnızca yönetici verebilir."));
        }
        else if (kr.Metin("durum") == "donus_bekleniyor")
            icerik.Children.Add(Ui.Uyari("Dönüş sevki tamamlanmadan kapanış yapılamaz.", "bilgi"));

        // The proforma and record links are added in every order state.
        icerik.Children.Add(Ui.Yatay(8,
            Ui.Buton("Proforma", "hayalet", "belge", () => Gezgin.Yazdir("kiralama", kid, "proforma")),
            Ui.Baglanti("Kiralamayı aç", () => Gezgin.Ac("kiralama", kid))));

        return Ui.Kart(icerik, "Bakiye, teminat ve kapanış");
    }
}
