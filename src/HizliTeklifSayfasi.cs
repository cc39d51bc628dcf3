/*
 * Keeps one quote draft in memory (Durum) and writes it to the database only on save. Ciz reads
 * the page parameters to reset the draft, load a saved quote or preselect a customer. It then
 * builds the event form (UstForm) and the item table (KalemKarti); their controls write straight
 * into the draft and call a refresh callback that clears the parameters and redraws.
 * IhtiyaciHesapla swaps in suggested product rows, and HizmetleriYenile rebuilds the transport and
 * setup rows. Belge and SatirKaydi turn the draft into records for pricing and saving. Kaydet
 * writes everything in one transaction, and KimliklerGeriAlinir puts the draft's ids back if it
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

using static CY.Arayuz.Ui;

namespace RaldaRix;

/// <summary>Etkinlik bilgisi → teklif → opsiyonlu rezervasyon zinciri. Taslak, veritabanı dışında oturum belleğidir:
/// kullanıcı belgeyi asla bozuk bir yarım kayıt olarak görmez; ancak «Kaydet» ile kalıcılaşır.</summary>
public static class HizliTeklifSayfasi
{
    /// <summary>
    /// One draft row. Tur decides which of UrunId or SetId is used, and the other stays 0. A null
    /// Gun, Fiyat or Iskonto means unset, and SatirKaydi passes it on as null.
    /// </summary>
    public sealed class Satir
    {
        public string Tur { get; set; } = "urun";
        public long UrunId { get; set; }
        public long SetId { get; set; }
        public string Aciklama { get; set; } = string.Empty;
        public long Adet { get; set; } = 1;
        public long? Gun { get; set; }
        public decimal? Fiyat { get; set; }
        public decimal? Iskonto { get; set; }
    }

    /// <summary>
    /// Session draft in which an id of 0 means none is selected. TeklifId becomes nonzero after a
    /// save or a load, and Kaydet uses it to choose between updating a quote and creating one.
    /// </summary>
    public sealed class Taslak
    {
        public long MusteriId { get; set; }
        public string YeniMusteri { get; set; } = string.Empty;
        public string YeniTelefon { get; set; } = string.Empty;
        public long MekanId { get; set; }
        public string EtkinlikAdi { get; set; } = string.Empty;
        public string Tur { get; set; } = "dugun";
        public string Duzen { get; set; } = "yemekli_oturmali";
        public long Kisi { get; set; } = 200;
        public string KurulumBas { get; set; } = string.Empty;
        public string EtkinlikBas { get; set; } = string.Empty;
        public string EtkinlikBit { get; set; } = string.Empty;
        public string SokumBit { get; set; } = string.Empty;
        public bool Cadir { get; set; }
        public bool Sahne { get; set; } = true;
        public bool DansPisti { get; set; } = true;
        public bool Nakliye { get; set; } = true;
        public bool Kurulum { get; set; } = true;
        public decimal GenelIskonto { get; set; }
        public long TeklifId { get; set; }
        public List<Satir> Satirlar { get; } = new();
    }

    /// <summary>
    /// Shared across every page draw and edited in place by the controls. It is replaced by
    /// YeniTaslak on the "yeni" parameter, on the "Yeni taslak" action and after conversion to an
    /// order, and by TeklifYukle when a quote is loaded.
    /// </summary>
    public static Taslak Durum { get; private set; } = YeniTaslak();

    public static Taslak YeniTaslak()
    {
        // All four window fields are built from the same gun value with fixed times of day. Only
        // the teardown end takes Ed.GunEkle(gun, 1) instead of gun, the same way KalemEkle treats
        // bit.
        var gun = Ed.GunEkle(Tr.Bugun(), 21);
        return new Taslak { KurulumBas = gun + " 09:00:00", EtkinlikBas = gun + " 19:00:00", EtkinlikBit = gun + " 23:59:00", SokumBit = Ed.GunEkle(gun, 1) + " 03:00:00" };
    }

    // ── Çağrılar ─────────────────────────────────────────────────────────

    public static void KalemEkle(Uygulama app, string tur, long id, long adet, string bas, string bit)
    {
        // Only an untouched draft, with no rows and no saved quote, takes the caller's dates. Once
        // a row exists or a quote is loaded, the user's dates are kept and the item is just
        // appended.
        if (Durum.Satirlar.Count == 0 && Durum.TeklifId == 0)
        {
            Durum.KurulumBas = bas + " 09:00:00";
            Durum.EtkinlikBas = bas + " 19:00:00";
            Durum.EtkinlikBit = bit + " 23:59:00";
            Durum.SokumBit = Ed.GunEkle(bit, 1) + " 03:00:00";
        }
        // A quantity of 0 or below becomes 1. The id goes to UrunId only for "urun" and to SetId
        // only for "set", so any other type gets 0 in both. The description is looked up in
        // set_paket for sets and in urun otherwise.
        Durum.Satirlar.Add(new Satir { Tur = tur, UrunId = tur == "urun" ? id : 0, SetId = tur == "set" ? id : 0, Adet = Math.Max(1, adet), Aciklama = Ed.Ad(app, tur == "set" ? "set_paket" : "urun", id) });
        app.Bildir("basari", "Kalem hızlı teklife eklendi.");
        // Opens the hizli-teklif page after the notice so the updated draft is shown.
        Gezgin.Sayfa("hizli-teklif");
    }

    /// <summary>
    /// Header record used both for pricing calls and for saving. Zero ids become null so nothing
    /// points at a row 0. Kaydet adds the remaining event fields on top of this.
    /// </summary>
    public static Kayit Belge(Taslak t) => new()
    {
        ["musteri_id"] = t.MusteriId == 0 ? null : t.MusteriId,
        ["mekan_id"] = t.MekanId == 0 ? null : t.MekanId,
        ["kurulum_bas"] = t.KurulumBas,
        ["etkinlik_bas"] = t.EtkinlikBas,
        ["etkinlik_bit"] = t.EtkinlikBit,
        ["sokum_bit"] = t.SokumBit,
        ["genel_iskonto_orani"] = t.GenelIskonto
    };

    /// <summary>
    /// Applies the same zero-to-null rule for the product and set ids. Nullable day, price and
    /// discount values pass through unchanged.
    /// </summary>
    public static Kayit SatirKaydi(Satir s) => new()
    {
        ["kalem_turu"] = s.Tur,
        ["urun_id"] = s.UrunId == 0 ? null : s.UrunId,
        ["set_paket_id"] = s.SetId == 0 ? null : s.SetId,
        ["aciklama"] = s.Aciklama,
        ["adet"] = s.Adet,
        ["gun"] = s.Gun,
        ["birim_gunluk_fiyat"] = s.Fiyat,
        ["iskonto_orani"] = s.Iskonto
    };

    /// <summary>İhtiyaç önerisi: ürün kalemlerini silip önerilenleri doldurur; hizmetler yenilenir.</summary>
    public static void IhtiyaciHesapla(Uygulama app, Taslak t)
    {
        // The header is built here only so Ed.BlokDonemi can read the draft's dates. The pair it
        // returns becomes the period given to the suggestion input.
        var belge = Belge(t);
        var (bas, bit) = Ed.BlokDonemi(app, belge);
        var oneriler = Ed.Ihtiyac(app, new Ed.IhtiyacGirdisi(t.Kisi, t.Duzen, t.Cadir, t.Sahne, t.DansPisti, bas, bit));
        // Kullanıcının kendi eklediği (önerilmemiş) kalemler korunur; öneriyle çakışan ürünler yeni önerisiyle yer değiştirir.
        var korunan = t.Satirlar.Where(s => s.Tur == "set" || (s.Tur == "urun" && !oneriler.Any(o => o.UrunId == s.UrunId) && IhtiyacRolu(app, s.UrunId) == "yok")).ToList();
        // Rows are cleared only after korunan has been copied out. Suggested rows go first and the
        // kept set and user rows follow. Service rows are never in korunan, so HizmetleriYenile
        // rebuilds them. A product that was not suggested but has a role other than "yok" is
        // dropped.
        t.Satirlar.Clear();
        foreach (var oneri in oneriler)
            t.Satirlar.Add(new Satir { Tur = "urun", UrunId = oneri.UrunId, Adet = oneri.Adet, Aciklama = Ed.Ad(app, "urun", oneri.UrunId) });
        t.Satirlar.AddRange(korunan);
        HizmetleriYenile(app, t);
    }

    /// <summary>
    /// When app.Bul finds no product, or it has no role text, the role counts as "yok", so such
    /// rows are treated as user-added and kept.
    /// </summary>
    static string IhtiyacRolu(Uygulama app, long urunId) => app.Bul("urun", urunId)?.Metin("ihtiyac_rolu") ?? "yok";

    /// <summary>Nakliye ve kurulum-söküm hizmet kalemlerini seçeneklere ve ürünlerin kurulum sürelerine göre yeniden hesaplar.</summary>
    public static void HizmetleriYenile(Uygulama app, Taslak t)
    {
        // Existing service rows are removed first so repeated calls never stack duplicates. The
        // two flags then decide which rows are added back.
        t.Satirlar.RemoveAll(s => s.Tur is "nakliye" or "hizmet_kurulum");
        if (t.Nakliye)
        {
            // With no venue found, the description just closes the bracket. Otherwise it adds the
            // venue's displayed nakliye_bolgesi. The price comes from Ed.NakliyeBedeli for
            // whatever mekan is, including null.
            var mekan = app.Bul("mekan", t.MekanId);
            t.Satirlar.Add(new Satir { Tur = "nakliye", Adet = 1, Gun = 1, Fiyat = Ed.NakliyeBedeli(app, mekan), Aciklama = "Nakliye (gidiş-dönüş" + (mekan is null ? ")" : ", " + app.Goster("mekan", "nakliye_bolgesi", mekan["nakliye_bolgesi"]) + ")") });
        }
        if (t.Kurulum)
        {
            // Sums minutes over the components Ed.Bilesenler returns for the current rows, which
            // by now include the new transport row. Components whose product can't be found add
            // nothing.
            long dk = 0;
            foreach (var bilesen in Ed.Bilesenler(app, t.Satirlar.Select(SatirKaydi)))
            {
                var urun = app.Bul("urun", bilesen.Urun);
                // Each component adds quantity × (setup minutes + teardown minutes). For example,
                // 20 units at 5 + 3 minutes add 160.
                if (urun is not null) dk += bilesen.Adet * (urun.Tam("kurulum_dk") + urun.Tam("sokum_dk"));
            }
            // If the total is 0 minutes, no setup row is added even when Kurulum is on.
            if (dk > 0)
            {
                // Worked example with the factor at 1.15 and the rate at 450: 160 min is 2.667 h,
                // × 1.15 = 3.07, rounded to 3.1 ekip-saat. The price is then 3.1 × 450 = 1395.00,
                // rounded to two places.
                var ekipSaat = Ed.Yuvarla(dk / 60m * Ed.AyarD(app, "verim_katsayisi", 1.15m), 1);
                t.Satirlar.Add(new Satir { Tur = "hizmet_kurulum", Adet = 1, Gun = 1, Fiyat = Ed.Yuvarla(ekipSaat * Ed.AyarD(app, "kurulum_saat_ucreti", 450), 2), Aciklama = "Kurulum ve söküm hizmeti (" + Tr.SayiBicim(ekipSaat, 1) + " ekip-saat)" });
            }
        }
    }

    /// <summary>Müşteri + teklif + kalemleri tek işlemde yazar; yeni müşteri metni varsa önce unvan olarak açar.</summary>
    public static long Kaydet(Uygulama app, Taslak t) => KimliklerGeriAlinir(t, () => app.Db.Islem(() =>
    {
        // When no customer is selected, a non-blank new-customer name is required and a new
        // customer is created inside the same transaction. If a later check throws, that customer
        // is rolled back too, and the draft goes back to having none.
        if (t.MusteriId == 0)
        {
            if (t.YeniMusteri.Trim().Length == 0) throw new Hata("Müşteri seçin ya da yeni müşteri adı yazın.");
            // The customer is created with the trimmed name, fixed tip and kaynak values, and the
            // phone exactly as typed. The new id goes into the draft at once so Belge uses it
            // below.
            t.MusteriId = app.Kaydet("musteri", new Kayit { ["unvan"] = t.YeniMusteri.Trim(), ["telefon"] = t.YeniTelefon, ["tip"] = "bireysel", ["kaynak"] = "diger" });
        }
        // This check runs after the customer insert, so an empty draft throws inside the
        // transaction and the new customer goes with it.
        if (t.Satirlar.Count == 0) throw new Hata("En az bir kalem ekleyin.");
        // A blank name is filled with the shown event type, " · ", the head count and " kişi".
        // This is written into the draft, so it stays even if the save fails, because only the two
        // ids are restored.
        if (t.EtkinlikAdi.Trim().Length == 0) t.EtkinlikAdi = app.Goster("teklif", "etkinlik_turu", t.Tur) + " · " + t.Kisi + " kişi";
        var belge = Belge(t);
        belge["etkinlik_adi"] = t.EtkinlikAdi.Trim();
        belge["etkinlik_turu"] = t.Tur;
        belge["oturma_duzeni"] = t.Duzen;
        belge["kisi_sayisi"] = t.Kisi;
        // tarih is set to today on every save, updates included.
        belge["tarih"] = Tr.Bugun();
        var oturumPersoneli = Ed.OturumPersoneli(app);
        // The sales rep key is added only when Ed.OturumPersoneli returns nonzero; otherwise it is
        // left out of the record.
        if (oturumPersoneli != 0L) belge["satis_temsilcisi_id"] = oturumPersoneli;
        var kalemler = t.Satirlar.Select(SatirKaydi).ToList();
        // An existing quote is updated in place only while Cevir.Bos holds for its kiralama_id. If
        // the quote is gone or already linked, a new quote is created and TeklifId moves to it.
        if (t.TeklifId != 0 && app.Bul("teklif", t.TeklifId) is { } mevcut && Cevir.Bos(mevcut["kiralama_id"]))
        {
            app.Kaydet("teklif", belge, t.TeklifId, kalemler);
            return t.TeklifId;
        }
        // The "taslak" status is set only on new quotes, so an update leaves the stored status
        // alone.
        belge["durum"] = "taslak";
        t.TeklifId = app.Kaydet("teklif", belge, null, kalemler);
        return t.TeklifId;
    }));

    /// <summary>Geri alınan işlem taslağı önceki müşteri ve teklif kimliğine döndürür; yazılmamış kayıtlara bağlı kalmaz.</summary>
    static T KimliklerGeriAlinir<T>(Taslak t, Func<T> islem)
    {
        // Takes a snapshot before running. On any exception both ids are put back and the same
        // exception is rethrown. Other fields changed inside, such as EtkinlikAdi, are not
        // restored.
        var (musteriId, teklifId) = (t.MusteriId, t.TeklifId);
        try { return islem(); }
        catch { (t.MusteriId, t.TeklifId) = (musteriId, teklifId); throw; }
    }

    static void TeklifYukle(Uygulama app, long teklifId)
    {
        // An unknown quote id returns early and leaves Durum as it was.
        if (app.Bul("teklif", teklifId) is not { } belge) return;
        // Fields not stored on the quote take Taslak defaults: the new-customer texts are empty,
        // Cadir is off, and Sahne and DansPisti are on again.
        var t = new Taslak
        {
            TeklifId = belge.Id,
            MusteriId = belge.Tam("musteri_id"),
            MekanId = belge.Tam("mekan_id"),
            EtkinlikAdi = belge.Metin("etkinlik_adi"),
            Tur = belge.Metin("etkinlik_turu"),
            Duzen = belge.Metin("oturma_duzeni"),
            Kisi = belge.Tam("kisi_sayisi"),
            KurulumBas = belge.Metin("kurulum_bas"),
            EtkinlikBas = belge.Metin("etkinlik_bas"),
            EtkinlikBit = belge.Metin("etkinlik_bit"),
            SokumBit = belge.Metin("sokum_bit"),
            GenelIskonto = belge.Ondalik("genel_iskonto_orani"),
        };
        // Rows are copied in stored order, service rows included, with their saved prices.
        foreach (var kalem in app.Kalemler("teklif", teklifId))
            t.Satirlar.Add(new Satir
            {
                Tur = kalem.Metin("kalem_turu"),
                UrunId = kalem.Tam("urun_id"),
                SetId = kalem.Tam("set_paket_id"),
                Aciklama = kalem.Metin("aciklama"),
                Adet = kalem.Tam("adet"),
                Gun = kalem.TamVeyaNull("gun"),
                Fiyat = kalem.OndalikVeyaNull("birim_gunluk_fiyat"),
                Iskonto = kalem.OndalikVeyaNull("iskonto_orani")
            });
        // The service options follow the saved rows, so a refresh rebuilds the rows it removes.
        t.Nakliye = t.Satirlar.Any(s => s.Tur == "nakliye");
        t.Kurulum = t.Satirlar.Any(s => s.Tur == "hizmet_kurulum");
        // Durum is replaced only after the whole draft is built, so a failure while reading rows
        // keeps the previous draft.
        Durum = t;
    }

    /// <summary>
    /// Builds a throwaway sample from the first 'bireysel' customer and the first 'kir_bahcesi'
    /// venue by id, with 250 people and a tent, then fills in suggestions. It is never stored in
    /// Durum.
    /// </summary>
    static Taslak OrnekTaslak(Uygulama app)
    {
        var t = YeniTaslak();
        t.MusteriId = app.Db.DegerTam("SELECT `id` FROM `musteri` WHERE `tip` = 'bireysel' ORDER BY `id` LIMIT 1");
        t.MekanId = app.Db.DegerTam("SELECT `id` FROM `mekan` WHERE `tur` = 'kir_bahcesi' ORDER BY `id` LIMIT 1");
        t.EtkinlikAdi = "Kır düğünü · 250 kişi";
        t.Kisi = 250;
        t.Cadir = true;
        IhtiyaciHesapla(app, t);
        return t;
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The reset runs before the loads, so "yeni" together with "teklif" still ends with the
        // quote loaded.
        if (b.Al("yeni") == "1") Durum = YeniTaslak();                     // yeni taslak talebi
        // Loads only when the number differs from the current TeklifId, so redrawing with the same
        // parameter keeps unsaved edits.
        if (b.Al("teklif") is { } teklifParametresi && Cevir.SayisalMi(teklifParametresi) && Cevir.Tam(teklifParametresi) != Durum.TeklifId) TeklifYukle(app, Cevir.Tam(teklifParametresi));
        if (b.Varlik == "teklif" && b.Id is { } tid && tid != Durum.TeklifId) TeklifYukle(app, tid);
        // The musteri parameter preselects a customer only on an unsaved draft; a loaded quote
        // keeps its own.
        if (b.Al("musteri") is { } am && Cevir.SayisalMi(am) && Durum.TeklifId == 0) Durum.MusteriId = Cevir.Tam(am);
        // With ornek=1 the page shows the sample, and the controls edit that object rather than
        // Durum.
        var t = b.Al("ornek") == "1" ? OrnekTaslak(app) : Durum;
        // Permission is checked after the parameter steps, so those steps can still replace or
        // change Durum for a user who then sees only the warning.
        if (!app.Kimlik.Izin("teklif", "yaz")) return Uyari("Teklif hazırlama yetkiniz yok.");
        var belge = Belge(t);
        // kira_gun is computed once from the dates and shared by the subtitle and the pricing in
        // KalemKarti.
        belge["kira_gun"] = Ed.KiraGun(app, belge);
        var musteri = app.Bul("musteri", t.MusteriId);

        // Both refresh callbacks clear the page parameters first, so "yeni", "teklif", "musteri"
        // and "ornek" are not applied again.
        var govde = Dikey(16, UstForm(app, t, musteri, () => { b.Parametreler.Clear(); b.Yenile(); }),
            KalemKarti(app, t, belge, musteri, () => { b.Parametreler.Clear(); b.Yenile(); }));
        return new SayfaIcerigi(govde, "Hızlı teklif ve ihtiyaç hesabı")
        {
            AltBaslik = t.TeklifId == 0 ? "Yeni teklif taslağı · kira günü " + belge.Tam("kira_gun") : Ed.Ad(app, "teklif", t.TeklifId) + " düzenleniyor",
            Aksiyonlar = { Buton("Yeni taslak", "hayalet", "yenile", () => { Durum = YeniTaslak(); b.Parametreler.Clear(); b.Yenile(); }) }
        };
    }

    /// <summary>Tarih (takvim) + saat (metin girdisi) alanı; seçili güne saatli değer üretir.</summary>
    static (UIElement Alan, Func<string> Deger) TarihSaat(string etiket, string deger, Action<string> yaz)
    {
        // The calendar gets the parsed date part. The time text shows the parsed HH:mm, or 09:00
        // when the value doesn't parse.
        var tarih = Tarih(etiket, Cevir.Tarih(deger)?.Date);
        var saat = Metin(null, Cevir.Tarih(deger)?.ToString("HH:mm", Ed.Inv) ?? "09:00", "SS:dd");
        saat.Width = 74;
        // Each change rebuilds the whole string and passes it to yaz, so the draft field holds
        // date and time together.
        tarih.Degisti += (_, _) => Aktar();
        saat.Degisti += (_, _) => Aktar();
        // Three columns: the date stretches, then an 8-pixel gap, then the time at its own width.
        var izgara = new System.Windows.Controls.Grid();
        izgara.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(8) });
        izgara.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        izgara.Children.Add(tarih);
        System.Windows.Controls.Grid.SetColumn(saat, 2);
        saat.VerticalAlignment = VerticalAlignment.Bottom;
        izgara.Children.Add(saat);
        return (izgara, DegerUret);

        string DegerUret()
        {
            // With no date chosen this returns null and Aktar skips the write, so clearing the
            // calendar keeps the draft's previous value.
            if (tarih.Deger is not { } gun) return null!;
            // Result has the form yyyy-MM-dd HH:mm:00, and when Ed.SaatCoz returns null the time
            // becomes 09:00.
            return gun.ToString("yyyy-MM-dd", Ed.Inv) + " " + (Ed.SaatCoz(saat.Deger) ?? "09:00") + ":00";
        }

        void Aktar()
        {
            if (DegerUret() is { } deger) yaz(deger);
        }
    }

    static UIElement UstForm(Uygulama app, Taslak t, Kayit? musteri, Action yenile)
    {
        // Supplier-type customers are left out of the list. Each option's value is the id as
        // invariant text.
        var musteriSecim = AramaliSecim("Müşteri",
            app.Listele("musteri", new Kosul { ["tip not in"] = new[] { "tedarikci" } }, "unvan ASC").Select(m => new SecimOgesi(m.Id.ToString(Ed.Inv), m.Metin("unvan"), null, app.Goster("musteri", "tip", m["tip"]))),
            t.MusteriId == 0 ? null : t.MusteriId.ToString(Ed.Inv), "Aramak için yazın…");
        // A cleared or non-numeric selection sets MusteriId to 0, and Kaydet then needs the
        // new-customer name instead.
        musteriSecim.Degisti += (_, _) => t.MusteriId = Cevir.SayisalMi(musteriSecim.SeciliDeger) ? Cevir.Tam(musteriSecim.SeciliDeger) : 0;
        var yeniAd = Metin("Yeni müşteri (listede yoksa)", t.YeniMusteri, "Ad soyad / unvan");
        yeniAd.Degisti += (_, _) => t.YeniMusteri = yeniAd.Deger;
        var yeniTel = Metin("Telefon", t.YeniTelefon, "05xx xxx xx xx");
        yeniTel.Degisti += (_, _) => t.YeniTelefon = yeniTel.Deger;

        var mekan = AramaliSecim("Mekan", app.Listele("mekan", null, "ad ASC").Select(m => new SecimOgesi(m.Id.ToString(Ed.Inv), m.Metin("ad"), null, m.Metin("ilce"))),
            t.MekanId == 0 ? null : t.MekanId.ToString(Ed.Inv), "Aramak için yazın…");
        mekan.Degisti += (_, _) => t.MekanId = Cevir.SayisalMi(mekan.SeciliDeger) ? Cevir.Tam(mekan.SeciliDeger) : 0;
        var ad = Metin("Etkinlik adı", t.EtkinlikAdi, "Örn. Ayşe & Mehmet düğünü");
        ad.Degisti += (_, _) => t.EtkinlikAdi = ad.Deger;
        var tur = Secim("Etkinlik türü", app.Varlik("teklif").Alan("etkinlik_turu").Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), t.Tur);
        // A null selection falls back to "diger" for the type; the layout below falls back to
        // "yemekli_oturmali".
        tur.Degisti += (_, _) => t.Tur = tur.SeciliDeger ?? "diger";
        var duzen = Secim("Oturma düzeni", app.Varlik("teklif").Alan("oturma_duzeni").Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), t.Duzen);
        duzen.Degisti += (_, _) => t.Duzen = duzen.SeciliDeger ?? "yemekli_oturmali";
        var kisi = Sayi("Kişi sayısı", t.Kisi, 0, minimum: 1);
        kisi.SabitBasamak = false;
        // An empty box gives 0 people, although the control's minimum is 1.
        kisi.Degisti += (_, _) => t.Kisi = (long)(kisi.Deger ?? 0);
        var iskonto = Sayi("Genel iskonto %", t.GenelIskonto, 1, minimum: 0, maksimum: 100);
        iskonto.SabitBasamak = false;
        iskonto.Degisti += (_, _) => t.GenelIskonto = iskonto.Deger ?? 0;

        var kurulum = TarihSaat("Kurulum başlangıcı", t.KurulumBas, x => t.KurulumBas = x);
        var etkin = TarihSaat("Etkinlik başlangıcı", t.EtkinlikBas, x => t.EtkinlikBas = x);
        var etkinBit = TarihSaat("Etkinlik bitişi", t.EtkinlikBit, x => t.EtkinlikBit = x);
        var sokum = TarihSaat("Söküm bitişi", t.SokumBit, x => t.SokumBit = x);
        var onaylar = new System.Windows.Controls.WrapPanel();
        foreach (var o in new[] { Onay("Çadır gerekli (açık alan)", t.Cadir, v => t.Cadir = v), Onay("Sahne", t.Sahne, v => t.Sahne = v), Onay("Dans pisti", t.DansPisti, v => t.DansPisti = v), Onay("Nakliye ekle", t.Nakliye, v => t.Nakliye = v), Onay("Kurulum hizmeti ekle", t.Kurulum, v => t.Kurulum = v) })
        {
            if (o is FrameworkElement f) f.Margin = new Thickness(0, 0, 18, 6);
            onaylar.Children.Add(o);
        }

        // The blacklist warning wins over the agency-price note, and other customers get no
        // warning. It reflects the customer passed in at draw time, not a selection made since.
        var uyari = musteri is not null && musteri.Bool("kara_liste")
            ? Uyari("Müşteri kara listede: " + musteri.Metin("kara_liste_nedeni") + ". Teklif kaydedilir, siparişe dönüştürülemez.", "hata")
            : musteri is not null && musteri.Metin("fiyat_grubu") == "ajans_meslektas"
                ? Uyari("Ajans / meslektaş fiyatı uygulanır" + (musteri.Ondalik("iskonto_orani") > 0 ? "; müşteri iskontosu " + Ed.Yuzde(musteri.Ondalik("iskonto_orani"), 1) : "") + ".", "bilgi")
                : null;
        var izgara = Form((musteriSecim, AlanGenisligi.Yarim), (yeniAd, AlanGenisligi.Ceyrek), (yeniTel, AlanGenisligi.Ceyrek), (mekan, AlanGenisligi.Yarim), (ad, AlanGenisligi.Yarim), (tur, AlanGenisligi.Ceyrek), (duzen, AlanGenisligi.Ceyrek), (kisi, AlanGenisligi.Ceyrek), (iskonto, AlanGenisligi.Ceyrek), (kurulum.Alan, AlanGenisligi.Ceyrek), (etkin.Alan, AlanGenisligi.Ceyrek), (etkinBit.Alan, AlanGenisligi.Ceyrek), (sokum.Alan, AlanGenisligi.Ceyrek));
        // Redraws only when KayitIslemleri.Dene reports success.
        var ihtiyac = Buton("İhtiyacı hesapla", "ana", "hesap", () => { if (KayitIslemleri.Dene(app, () => IhtiyaciHesapla(app, t))) yenile(); });
        // Rebuilds the service rows and redraws; KalemKarti then recomputes prices and
        // availability during the draw.
        var hizmetler = Buton("Fiyat ve müsaitliği güncelle", "ikincil", "yenile", () => { HizmetleriYenile(app, t); yenile(); });
        // The hint shows the current setting values, with 10 and 5 as the fallbacks passed to
        // Ed.AyarD.
        return Kart(Dikey(12, uyari, izgara, onaylar, Yatay(10, ihtiyac, hizmetler, Ipucu("Masa = kişi / " + Tr.SayiBicim(Ed.AyarD(app, "masa_kisi", 10), 0) + ", sandalye = kişi + %" + Tr.SayiBicim(Ed.AyarD(app, "yedek_orani", 5), 0) + " yedek, çadır m² = kişi × düzen katsayısı + sahne + dans pisti."))), "Etkinlik bilgileri");

        OnayAlani Onay(string metin, bool deger, Action<bool> yaz)
        {
            var alan = OnayKutusu(metin, deger);
            alan.Degisti += (_, _) => yaz(alan.Deger);
            return alan;
        }
    }

    static UIElement KalemKarti(Uygulama app, Taslak t, Kayit belge, Kayit? musteri, Action yenile)
    {
        // Rows are priced once per draw with the customer and kira_gun. Index r of kalemler
        // matches index r of Satirlar, and the loop below relies on that.
        var kiraGun = belge.Tam("kira_gun");
        var kalemler = t.Satirlar.Select(s => Ed.KalemHazirla(app, SatirKaydi(s), musteri, kiraGun)).ToList();
        // Totals come from the priced rows and the general discount, and genel is built from them.
        var (ara, kdv) = Ed.Toplamlar(kalemler, t.GenelIskonto);
        var genel = Ed.GenelToplam(ara, t.GenelIskonto, kdv);

        var satirlar = new List<IEnumerable<object>>();
        var eksikVar = false;
        // Each row's availability is checked against the header dates. Any shortage sets eksikVar,
        // which shows the warning further down.
        for (var r = 0; r < t.Satirlar.Count; r++)
        {
            var s = t.Satirlar[r];
            var k = kalemler[r];
            var (uygun, eksik) = Ed.KalemMusaitligi(app, belge, k, 0L);
            eksikVar |= eksik > 0;
            var adetA = Sayi(null, s.Adet, 0, minimum: 1);
            adetA.SabitBasamak = false;
            adetA.Width = 78;
            // Edits write to the row at once, but totals change only after a redraw. An empty box
            // or a value below 1 becomes 1.
            adetA.Degisti += (_, _) => s.Adet = Math.Max(1, (long)(adetA.Deger ?? 1));
            // The box shows the priced row's iskonto_orani, not s.Iskonto directly. Clearing the
            // box sets Iskonto back to null.
            var iskA = Sayi(null, k.Ondalik("iskonto_orani"), 1, minimum: 0, maksimum: 100);
            iskA.SabitBasamak = false;
            iskA.Width = 66;
            iskA.Degisti += (_, _) => s.Iskonto = iskA.Deger;
            // Removes this exact row object and redraws.
            var sil = SimgeButon("sil", "Satırı sil", () => { t.Satirlar.Remove(s); yenile(); });
            // Service rows show a dash instead of an availability badge.
            var hizmet = Ed.HizmetKalemleri.Contains(s.Tur);
            satirlar.Add(new object[]
            {
                IkiSatir(k.Metin("aciklama"), app.Goster("teklif_kalem", "kalem_turu", s.Tur)), adetA, k.Tam("gun").ToString(Ed.Inv),
                Ed.Para(k["birim_gunluk_fiyat"]), Tr.SayiBicim(k.Ondalik("gun_carpani"), 2), iskA, Kalin(Ed.Para(k["tutar"])),
                hizmet ? "—" : Rozet(eksik > 0 ? "Eksik " + eksik : uygun + " müsait", eksik > 0 ? "kirmizi" : "yesil"),
                sil
            });
        }

        // The footer row puts the grand total in the Tutar column and leaves the other cells
        // empty.
        var kalemTablo = Tablo(new[]
        {
            new TabloSutunu("Kalem", false, "2*", 180, false),
            new TabloSutunu("Adet", false, "Auto", 0, false),
            new TabloSutunu("Gün", true, "Auto", 0, false),
            new TabloSutunu("Günlük fiyat", true, "Auto", 0, false),
            new TabloSutunu("Çarpan", true, "Auto", 0, false),
            new TabloSutunu("İsk. %", false, "Auto", 0, false),
            new TabloSutunu("Tutar", true, "Auto", 0, false),
            new TabloSutunu("Müsaitlik", false, "Auto", 0, false),
            new TabloSutunu("", false, "Auto", 0, false)
        }, satirlar, new object[] { "Genel toplam (KDV dahil)", "", "", "", "", "", Kalin(Ed.Para(genel)), "", "" },
        null, "Kalem yok. «İhtiyacı hesapla» ile önerileri doldurun ya da ürün / set ekleyin.", false, null, true);

        // Products and sets share one list. Their values are prefixed "u" or "s", and the Ekle
        // handler decodes the prefix.
        var urunSecim = AramaliSecim(null,
            app.Listele("urun", new Kosul { ["aktif"] = 1, ["teklifte_goster"] = 1 }, "ad ASC").Select(u => new SecimOgesi("u" + u.Id.ToString(Ed.Inv), u.Metin("ad"), null, app.Goster("urun", "kategori", u["kategori"]))).Concat(
            app.Listele("set_paket", new Kosul { ["aktif"] = 1 }, "ad ASC").Select(s => new SecimOgesi("s" + s.Id.ToString(Ed.Inv), s.Metin("ad"), null, "Set / paket"))),
            null, "Ürün ya da set ara…");
        urunSecim.Width = 320;
        var yeniAdet = Sayi(null, 1, 0, minimum: 1);
        yeniAdet.SabitBasamak = false;
        yeniAdet.Width = 90;
        var ekleyici = Buton("Ekle", "ikincil", "ekle", () =>
        {
            var secili = urunSecim.SeciliDeger;
            if (string.IsNullOrEmpty(secili)) return;
            // The first character is stripped to get the id. An 's' marks a set, and anything else
            // is read as a product.
            var id = Cevir.Tam(secili.Substring(1));
            var set = secili[0] == 's';
            // New items go before the first service row so transport and setup stay last. When
            // there is no service row they are appended.
            var hizmetSirasi = t.Satirlar.FindIndex(x => Ed.HizmetKalemleri.Contains(x.Tur));
            t.Satirlar.Insert(Math.Max(0, hizmetSirasi >= 0 ? hizmetSirasi : t.Satirlar.Count), new Satir { Tur = set ? "set" : "urun", UrunId = set ? 0 : id, SetId = set ? id : 0, Adet = Math.Max(1, (long)(yeniAdet.Deger ?? 1)), Aciklama = Ed.Ad(app, set ? "set_paket" : "urun", id) });
            yenile();
        });
        // The discount shown is ara × GenelIskonto / 100, rounded to two places. The deposit is
        // genel × kapora_orani / 100; for example, 10000 at 30 gives 3000.00.
        var tanim = TanimListesi(("Ara toplam", Ed.Para(ara)), ("İskonto", Ed.Para(Ed.Yuvarla(ara * t.GenelIskonto / 100, 2))), ("KDV", Ed.Para(kdv)), ("Genel toplam", Ed.Para(genel)), ("Kapora (%" + Tr.SayiBicim(Ed.AyarD(app, "kapora_orani", 30), 0) + ")", Ed.Para(Ed.Yuvarla(genel * Ed.AyarD(app, "kapora_orani", 30) / 100, 2))), ("Kira günü / çarpan", kiraGun + " gün · " + Tr.SayiBicim(Ed.GunCarpani(app, kiraGun), 2)));
        var sinir = Ed.AyarD(app, "max_iskonto", 15);
        // Warns only users with the "satis" role, when the general discount or any row discount
        // exceeds max_iskonto (15 is the fallback). A discount exactly at the limit gives no
        // warning.
        var onayUyari = Ed.RolMu(app, "satis") && (t.GenelIskonto > sinir || kalemler.Any(h => h.Ondalik("iskonto_orani") > sinir))
            ? Uyari("İskonto %" + Tr.SayiBicim(sinir, 0) + " sınırını aşıyor; teklif yönetici onayına düşer.") : null;
        var kaydet = Buton(t.TeklifId == 0 ? "Teklifi kaydet" : "Teklifi güncelle", "ana", "kaydet", () =>
        {
            // Announces and notifies only on success, when TeklifId holds the saved or newly
            // created quote.
            if (KayitIslemleri.Dene(app, () => Kaydet(app, t))) { KayitIslemleri.Duyur("teklif", t.TeklifId); app.Bildir("basari", Ed.Ad(app, "teklif", t.TeklifId) + " kaydedildi."); yenile(); }
        });
        var ayir = Buton("Kaydet ve siparişe dönüştür", "basari", "onay", () =>
        {
            long kid = 0;
            // The save and the conversion both run inside one outer app.Db.Islem wrapped by
            // KimliklerGeriAlinir, so a failed conversion fails the whole call and the draft ids
            // go back. On success the draft is reset and the new order opens.
            if (KayitIslemleri.Dene(app, () => KimliklerGeriAlinir(t, () => app.Db.Islem(() => { Kaydet(app, t); return kid = Ed.TeklifiDonustur(app, t.TeklifId, "opsiyon"); })))) { KayitIslemleri.Duyur("kiralama", kid); app.Bildir("basari", "Opsiyonlu sipariş açıldı: " + Ed.Ad(app, "kiralama", kid)); Durum = YeniTaslak(); Gezgin.Ac("kiralama", kid); }
        });
        // The PDF and WhatsApp buttons exist only for saved quotes; otherwise null is passed to
        // Yatay.
        var pdf = t.TeklifId != 0 ? Buton("Teklif PDF", "hayalet", "pdf", () => Gezgin.Yazdir("teklif", t.TeklifId, "teklif")) : null;
        // Uses the selected customer's phone when it is non-empty, and the typed new phone
        // otherwise.
        var tel = musteri?.Metin("telefon") is { Length: > 0 } y ? y : t.YeniTelefon;
        // The message uses genel as computed at draw time, so edits made since the last redraw are
        // not in it.
        var wa = t.TeklifId != 0 && tel.Length > 0 ? Buton("WhatsApp", "hayalet", "whatsapp", () => Ileti.Baglanti(Ed.WhatsApp(tel, "Merhaba, " + t.EtkinlikAdi + " için teklifimiz " + Ed.Ad(app, "teklif", t.TeklifId) + ": toplam " + Ed.Para(genel) + " (KDV dahil). PDF ekte iletilmiştir."))) : null;
        var uyari2 = eksikVar
            ? Uyari("Kırmızı kalemlerde stok yetmiyor; müsaitlik ekranından alt kiralama talebi açabilir ya da adedi azaltabilirsiniz.") : null;
        // The row count in the header includes the service rows.
        return Kart(Dikey(12, Yatay(8, urunSecim, yeniAdet, ekleyici), kalemTablo, uyari2, onayUyari, tanim, Yatay(8, kaydet, ayir, pdf, wa)), "Teklif kalemleri", null, t.Satirlar.Count + " kalem");
    }
}
