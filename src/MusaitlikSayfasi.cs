/*
 * Builds an availability and stock calendar page. Ciz stacks it top to bottom: a filter card, a
 * free-text quick query, an optional set component card, an optional single-day detail card, a
 * product-by-day grid and a legend. All page state travels through the SayfaBaglami. Ciz reads
 * bas, bit, mod, kategori, urun, set, gun and q with b.Al, and every button, segment, text box and
 * grid cell writes those keys into b.Parametreler and calls b.Yenile. SorguCoz turns query text
 * into a quantity, a product or set record and a date range, which HizliSorgu then checks with
 * Ed.Musait or Ed.SetMusait. Dates are passed around as "yyyy-MM-dd" strings.
 */
using CY.Arayuz;
using CY.Veri;

namespace RaldaRix;

public static class MusaitlikSayfasi
{
    /// <summary>
    /// Month names in calendar order. SorguCoz joins them into a regex alternation and turns a
    /// matched name's index into the month number, so the order must stay January to December.
    /// </summary>
    static readonly string[] Aylar =
    {
        "ocak","şubat","mart","nisan","mayıs","haziran",
        "temmuz","ağustos","eylül","ekim","kasım","aralık",
    };

    /// <summary>
    /// On success exactly one of Urun and Set is non-null and Hata is null. On failure both records
    /// are null and Hata carries the message.
    /// </summary>
    public sealed record SorguSonucu(long Adet, Kayit? Urun, Kayit? Set, string Bas, string Bit, string? Hata);

    /// <summary>"set bean bag 70" / "400 tiffany sandalye 14-15 Haziran" → ürün ya da set + adet + dönem.</summary>
    public static SorguSonucu SorguCoz(Uygulama app, string metin)
    {
        // Every regex below and the word matching in Skor work on this normalized text, and each
        // matched span is cut out of it once it has been consumed.
        var yazi = Tr.TrKucuk(Ed.Metin(metin));
        if (yazi.Length == 0)
            return new(0, null, null, Tr.Bugun(), Tr.Bugun(), "Sorgu boş.");

        // Both stay null when no date is recognized, and later steps fall back to Tr.Bugun().
        string? bas = null, bit = null;

        // Tam tarihler: 14.06.2026 veya 14.06.2026-15.06.2026.
        var tam = System.Text.RegularExpressions.Regex.Match(yazi,
            @"(\d{1,2})\.(\d{1,2})\.(\d{4})(?:\s*-\s*(\d{1,2})\.(\d{1,2})\.(\d{4}))?");
        if (tam.Success)
        {
            bas = Alan.TarihCoz($"{tam.Groups[1].Value}.{tam.Groups[2].Value}.{tam.Groups[3].Value}");
            bit = tam.Groups[4].Success
                ? Alan.TarihCoz($"{tam.Groups[4].Value}.{tam.Groups[5].Value}.{tam.Groups[6].Value}") : bas;
            // Removing the matched date keeps its digits from being read as the quantity below.
            yazi = yazi.Remove(tam.Index, tam.Length);
        }
        else
        {
            // "14-15 haziran" / "14 haziran" — yılı bu yıl varsay; geçtiyse gelecek yıl.
            var doga = System.Text.RegularExpressions.Regex.Match(yazi,
                $@"(\d{{1,2}})(?:\s*-\s*(\d{{1,2}}))?\s+({string.Join("|", Aylar)})(?:\s+(\d{{4}}))?");
            if (doga.Success)
            {
                // Index in Aylar plus one gives the month number, e.g. "haziran" is at index 5,
                // giving month 6.
                var ayNo = Array.IndexOf(Aylar, doga.Groups[3].Value) + 1;
                var yil = doga.Groups[4].Success
                    ? int.Parse(doga.Groups[4].Value, Ed.Inv) : Saat.Bugun.Year;
                // Gun captures yil by reference, so the year bump below, which runs after this
                // definition but before either call, is seen by both days. The day is clamped into
                // the month: "31 şubat" gives the 28th (the 29th in a leap year), and "0" gives
                // the 1st.
                string Gun(string g)
                {
                    var n = int.Parse(g, Ed.Inv);
                    return new DateTime(yil, ayNo, Math.Clamp(n, 1, DateTime.DaysInMonth(yil, ayNo)))
                        .ToString("yyyy-MM-dd", Ed.Inv);
                }
                // Without an explicit year, a date already past rolls to next year, judged by the
                // start day only. If today is 20 June 2026, "14-15 haziran" has an equal month and
                // 14 < 20, so yil becomes 2027 and the range is 2027-06-14 to 2027-06-15.
                if (!doga.Groups[4].Success && (ayNo < Saat.Bugun.Month
                    || (ayNo == Saat.Bugun.Month && int.Parse(doga.Groups[1].Value, Ed.Inv) < Saat.Bugun.Day)))
                    yil++;
                bas = Gun(doga.Groups[1].Value);
                bit = doga.Groups[2].Success ? Gun(doga.Groups[2].Value) : bas;
                yazi = yazi.Remove(doga.Index, doga.Length);
            }
        }

        // Başka bir sayı = adet; yoksa 1. (Tarih ve dönem sayıları bundan önce çıkarıldı.)
        var adetM = System.Text.RegularExpressions.Regex.Match(yazi, @"\b(\d+)\b");
        // The first standalone number left is the quantity, and 1 is used when there is none. For
        // "400 tiffany sandalye 14-15 haziran" the date was already removed, so 400 is taken.
        var adet = adetM.Success ? long.Parse(adetM.Groups[1].Value, Ed.Inv) : 1;
        if (adetM.Success) yazi = yazi.Remove(adetM.Index, adetM.Length);

        // The remainder is split on spaces, commas and semicolons, and single characters and the
        // listed filler words are dropped, so "tiffany sandalye" yields the two words tiffany and
        // sandalye.
        var sozcukler = System.Text.RegularExpressions.Regex.Split(yazi, @"[\s,;]+")
            .Where(s => s.Length >= 2 && s is not ("adet" or "tane" or "arası" or "ile" or "için"))
            .ToList();
        if (sozcukler.Count == 0)
            return new(adet, null, null, bas ?? Tr.Bugun(), bit ?? bas ?? Tr.Bugun(), "Ürün ya da set adı yazın.");

        // Eşleşme: ürün ve setlerin ad+kalite anahtarı yazıdaki sözcüklerini ne çok içeriyorsa.
        // Ürün ile set aynı puanda yarışır; eşitlikte ürün öne geçer.
        int Skor(string ad) => sozcukler.Count(s => Tr.TrKucuk(ad).Contains(s, StringComparison.Ordinal));
        // Skor counts how many query words occur as substrings of the normalized "ad kod" text.
        // Products scoring 0 are dropped, the highest score wins, and ties go to the shorter name.
        // FirstOrDefault on the value tuple yields Kayit null and Puan 0 when nothing matches.
        var enUrun = app.Listele("urun", new Kosul { ["aktif"] = 1 })
            .Select(u => (Kayit: u, Puan: Skor(u.Metin("ad") + " " + u.Metin("kod"))))
            .Where(x => x.Puan > 0).OrderByDescending(x => x.Puan).ThenBy(x => x.Kayit.Metin("ad").Length)
            .FirstOrDefault();
        // Sets are ranked by score alone. OrderByDescending is stable, so among equal scores the
        // one listed first by Listele wins.
        var enSet = app.Listele("set_paket", new Kosul { ["aktif"] = 1 })
            .Select(s => (Kayit: s, Puan: Skor(s.Metin("ad") + " " + s.Metin("kod"))))
            .Where(x => x.Puan > 0).OrderByDescending(x => x.Puan)
            .FirstOrDefault();
        if (enUrun.Kayit is null && enSet.Kayit is null)
            return new(adet, null, null, bas ?? Tr.Bugun(), bit ?? bas ?? Tr.Bugun(),
                $"\"{string.Join(" ", sozcukler)}\" ile eşleşen ürün ya da set bulunamadı.");

        // A set is chosen only on a strictly higher score, so equal scores keep the product. With
        // no product match enUrun.Puan is 0, and any matching set wins.
        var setSecili = enSet.Kayit is not null && enSet.Puan > enUrun.Puan;
        // Missing dates default to today as a single day, and the pair is swapped when
        // Ed.Once(bit, bas) holds.
        bas ??= Tr.Bugun();
        bit ??= bas;
        if (Ed.Once(bit, bas)) (bas, bit) = (bit, bas);
        return new SorguSonucu(adet, setSecili ? null : enUrun.Kayit, setSecili ? enSet.Kayit : null, bas, bit, null);
    }

    /// <summary>Dönemdeki günler (ISO). En çok 31 gün.</summary>
    static List<string> Gunler(string bas, string bit)
    {
        var liste = new List<string>();
        // Ordinal comparison orders "yyyy-MM-dd" strings by date. The loop also stops at 31
        // entries, so a longer range keeps only its first 31 days, and a bas ordinally after bit
        // gives an empty list.
        for (var g = bas; string.CompareOrdinal(g, bit) <= 0 && liste.Count < 31; g = Ed.GunEkle(g, 1))
            liste.Add(g);
        return liste;
    }

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        Ed.ZamanliIsler(app);
        // Without parameters the window runs from Tr.Bugun() to Ed.GunEkle(bas, 13).
        var bas = Alan.TarihCoz(Ed.Metin(b.Al("bas"))) ?? Tr.Bugun();
        var bit = Alan.TarihCoz(Ed.Metin(b.Al("bit"))) ?? Ed.GunEkle(bas, 13);
        if (Ed.Once(bit, bas)) (bas, bit) = (bit, bas);
        var gunler = Gunler(bas, bit);
        // bit is reset to the last listed day so that the filters and subtitle show the end left
        // after the 31-day cap.
        bit = gunler[^1];
        var kesin = b.Al("mod") == "kesin";
        var kategori = Ed.Metin(b.Al("kategori"));
        // Non-numeric or missing urun and set parameters become 0, meaning no selection.
        var urunId = Cevir.SayisalMi(b.Al("urun")) ? Cevir.Tam(b.Al("urun")) : 0;
        var setId = Cevir.SayisalMi(b.Al("set")) ? Cevir.Tam(b.Al("set")) : 0;
        string? gun = Alan.TarihCoz(Ed.Metin(b.Al("gun")));
        // A clicked day outside the window moves the window to start on that day with the same
        // 13-day offset. A day inside the window leaves it unchanged.
        if (gun is not null && (Ed.Once(gun, bas) || Ed.Once(bit, gun)))
        {
            bas = gun;
            bit = Ed.GunEkle(gun, 13);
            gunler = Gunler(bas, bit);
        }

        var govde = Ui.Dikey(16, Filtreler(app, b, bas, bit, kategori, urunId, setId, kesin), HizliSorgu(app, b));

        // Set başlığı.
        if (setId > 0 && app.Bul("set_paket", setId) is { } setKaydi)
            govde.Children.Add(SetKarti(app, setKaydi, bas, bit, kesin));

        var kosul = new Kosul { ["aktif"] = 1 };
        if (kategori.Length > 0) kosul["kategori"] = kategori;
        // A selected set limits the grid to its component products. DefaultIfEmpty(0) makes a set
        // without components give the array {0} rather than an empty id array.
        if (setId > 0) kosul["id"] = app.Kalemler("set_paket", setId)
            .Select(x => x.Tam("urun_id")).DefaultIfEmpty(0).ToArray();
        // A product selection replaces the whole condition, dropping the aktif, category and set
        // filters. The list then holds only that product, which is why the detail card takes
        // urunler[0].
        if (urunId > 0) kosul = new Kosul { ["id"] = urunId };
        var urunler = app.Listele("urun", kosul, "kategori ASC, ad ASC", 60);

        // Hücre ayrıntısı (tıklanmışsa).
        if (urunId > 0 && gun is not null && urunler.Count > 0)
            govde.Children.Add(HucreAyrintisi(app, b, urunler[0], gun));

        govde.Children.Add(Izgara(app, b, urunler, gunler, kesin));
        govde.Children.Add(Ui.Yatay(12,
            Ui.Rozet("Yeterli", "yesil"), Ui.Rozet("Opsiyonla dolu", "sari"),
            Ui.Rozet("Eksik (negatif)", "kirmizi"), Ui.Rozet("Bakım / temizlik", "gri"),
            Ui.Ipucu(kesin ? "Yalnız kesin siparişler sayılıyor." : "Opsiyonlar dahil; hücreye tıklayınca o günün blokları listelenir.")));
        return new SayfaIcerigi(govde, "Müsaitlik ve stok takvimi")
        {
            AltBaslik = $"{Tr.TarihBicim(bas)} – {Tr.TarihBicim(bit)}" + (kesin ? " · yalnız kesin" : " · opsiyonlar dahil"),
        };
    }

    /// <summary>Dönem, kategori, ürün, set ve mod süzgeçleri.</summary>
    static System.Windows.UIElement Filtreler(Uygulama app, SayfaBaglami b, string bas, string bit, string kategori, long urunId, long setId, bool kesin)
    {
        // ParseExact requires bas and bit in "yyyy-MM-dd" form and throws on anything else.
        var basG = Ui.Tarih("Başlangıç", DateTime.ParseExact(bas, "yyyy-MM-dd", Ed.Inv));
        var bitG = Ui.Tarih("Bitiş", DateTime.ParseExact(bit, "yyyy-MM-dd", Ed.Inv));
        var kat = Ui.Secim("Kategori",
            app.Varlik("urun").Alan("kategori").Secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)),
            kategori.Length > 0 ? kategori : null, "Tüm kategoriler");
        var urun = Ui.Secim("Ürün",
            app.Listele("urun", new Kosul { ["aktif"] = 1 }, "ad ASC")
                .Select(u => new SecimOgesi(u.Id.ToString(Ed.Inv), u.Metin("ad"))),
            urunId > 0 ? urunId.ToString(Ed.Inv) : null, "Tüm ürünler");
        var set = Ui.Secim("Set / paket",
            app.Listele("set_paket", new Kosul { ["aktif"] = 1 }, "ad ASC")
                .Select(s => new SecimOgesi(s.Id.ToString(Ed.Inv), s.Metin("ad"))),
            setId > 0 ? setId.ToString(Ed.Inv) : null, "Set seçilmedi");

        // Uygula rebuilds the parameters from the controls, and Clear drops gun and q, so applying
        // filters closes the day detail and the quick query result. Empty date pickers fall back
        // to the current bas and bit. A null mod keeps the current mode, which is what the
        // "Göster" button passes.
        void Uygula(bool? mod = null)
        {
            b.Parametreler.Clear();
            b.Parametreler["bas"] = basG.Deger?.ToString("yyyy-MM-dd", Ed.Inv) ?? bas;
            b.Parametreler["bit"] = bitG.Deger?.ToString("yyyy-MM-dd", Ed.Inv) ?? bit;
            if (!string.IsNullOrEmpty(kat.SeciliDeger)) b.Parametreler["kategori"] = kat.SeciliDeger;
            if (!string.IsNullOrEmpty(urun.SeciliDeger)) b.Parametreler["urun"] = urun.SeciliDeger;
            if (!string.IsNullOrEmpty(set.SeciliDeger)) b.Parametreler["set"] = set.SeciliDeger;
            if (mod ?? kesin) b.Parametreler["mod"] = "kesin";
            b.Yenile();
        }

        // Each segment passes an explicit mode, so switching modes also applies any other filter
        // values edited on the form.
        var segment = Ui.Segment(new (string, bool, Action)[]
        {
            ("Opsiyonlar dahil", !kesin, () => Uygula(false)),
            ("Yalnız kesin", kesin, () => Uygula(true)),
        });
        var form = Ui.Form(
            (basG, AlanGenisligi.Ceyrek), (bitG, AlanGenisligi.Ceyrek), (kat, AlanGenisligi.Ceyrek),
            (urun, AlanGenisligi.Ceyrek), (set, AlanGenisligi.Yarim));
        return Ui.Kart(Ui.Dikey(10, form,
            Ui.Yatay(10, Ui.Buton("Göster", "ana", "filtre", () => Uygula()), segment)));
    }

    /// <summary>"400 tiffany sandalye 14-15 Haziran" tarzında hızlı sorgu: ürün/set ve adet çözümlenir,
    /// dönemin müsaitliği listelenir, yetmiyorsa tek tuşla alt kiralama talebi ya da teklife ekleme çıkar.</summary>
    static System.Windows.UIElement HizliSorgu(Uygulama app, SayfaBaglami b)
    {
        var sorgu = b.Al("q") ?? string.Empty;
        var kutu = Ui.Metin(null, sorgu, "Örn. 400 tiffany sandalye 14-15 Haziran");
        kutu.Width = 420;
        // Git only sets q and keeps every other parameter, so the grid's filters survive a query.
        void Git() { b.Parametreler["q"] = kutu.Deger; b.Yenile(); }
        kutu.Kutu.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Git(); };
        var sutun = Ui.Dikey(10, Ui.Yatay(8, kutu, Ui.Buton("Sorgula", "ikincil", "ara", Git)));
        if (sorgu.Trim().Length > 0)
        {
            var s = SorguCoz(app, sorgu);
            if (s.Hata is not null)
                sutun.Children.Add(Ui.Uyari(s.Hata, "uyari"));
            else if (s.Urun is not null)
            {
                // The two Ed.Musait calls differ only in the flag that Ciz passes as kesin, giving
                // a confirmed-only figure and an option-inclusive figure.
                var u = app.Bul("urun", s.Urun.Id)!;
                var kesinler = Ed.Musait(app, u.Id, s.Bas, s.Bit, true);
                var opsiyonlu = Ed.Musait(app, u.Id, s.Bas, s.Bit, false);
                // The shortage is measured against the option-inclusive figure and floored at 0.
                var eksik = Math.Max(0, s.Adet - opsiyonlu.Musait);
                var ozet = $"{s.Adet} adet {u.Metin("ad")} · {Tr.TarihBicim(s.Bas)}" + (s.Bit != s.Bas ? $" – {Tr.TarihBicim(s.Bit)}" : string.Empty)
                    + $": müsait {opsiyonlu.Musait} (yalnız kesin {kesinler.Musait}), en dar gün {Tr.TarihBicim(opsiyonlu.EnDarGun)}"
                    + (eksik > 0 ? $" · EKSİK {eksik} adet" : " · yeterli");
                // A shortage that the confirmed-only figure still covers is shown as "uyari", any
                // other shortage as "hata", and no shortage as "basari". E.g. adet 400,
                // option-inclusive 350 and confirmed-only 420 give eksik 50, shown as uyari.
                sutun.Children.Add(Ui.Uyari(ozet, eksik > 0 ? (kesinler.Musait >= s.Adet ? "uyari" : "hata") : "basari",
                    eksik > 0 ? "Stok yetmiyor" : "Boşta"));
                // An action button is built only when app.Kimlik.Izin allows writing its entity;
                // otherwise null takes its place.
                sutun.Children.Add(Ui.Yatay(8,
                    eksik > 0 && app.Kimlik.Izin("alt_kiralama", "yaz")
                        ? Ui.Buton("Alt kiralama talebi oluştur", "ikincil", "gelen",
                            () => EdArayuz.AltKiralamaSihirbazi(app, 0, new List<(long, long)> { (u.Id, eksik) }, s.Bas, s.Bit)) : null,
                    app.Kimlik.Izin("teklif", "yaz")
                        ? Ui.Buton("Teklife ekle", "hayalet", "ekle",
                            () => HizliTeklifSayfasi.KalemEkle(app, "urun", u.Id, s.Adet, s.Bas, s.Bit)) : null,
                    Ui.Baglanti("Izgarada göster", () =>
                    {
                        // All parameters are replaced. The grid starts at the query start and ends
                        // Ed.GunEkle(s.Bas, 13), whatever the query end was.
                        b.Parametreler.Clear();
                        b.Parametreler["urun"] = u.Id.ToString(Ed.Inv);
                        b.Parametreler["bas"] = s.Bas;
                        b.Parametreler["bit"] = Ed.GunEkle(s.Bas, 13);
                        b.Yenile();
                    })));
            }
            else if (s.Set is { } setKaydi)
            {
                // Set availability is computed with the flag false, the same option-inclusive
                // setting used for the product figure that drives the shortage.
                var mu = Ed.SetMusait(app, setKaydi.Id, s.Bas, s.Bit, false);
                var eksikSet = Math.Max(0, s.Adet - mu.Musait);
                sutun.Children.Add(Ui.Uyari($"{s.Adet} × {setKaydi.Metin("ad")}: müsait {mu.Musait} set; sınırlayan bileşen "
                    + $"{Ed.Ad(app, "urun", mu.SinirlayanUrun)}" + (eksikSet > 0 ? $" · EKSİK {eksikSet} set" : " · yeterli"),
                    eksikSet > 0 ? "hata" : "basari"));
                sutun.Children.Add(Ui.Yatay(8,
                    app.Kimlik.Izin("teklif", "yaz")
                        ? Ui.Buton("Teklife ekle", "hayalet", "ekle", () => HizliTeklifSayfasi.KalemEkle(app, "set", setKaydi.Id, s.Adet, s.Bas, s.Bit)) : null,
                    Ui.Baglanti("Bileşenleri göster", () =>
                    {
                        // Only set and bas are written, so Ciz derives bit from its own default.
                        b.Parametreler.Clear();
                        b.Parametreler["set"] = setKaydi.Id.ToString(Ed.Inv);
                        b.Parametreler["bas"] = s.Bas;
                        b.Yenile();
                    })));
            }
        }
        return Ui.Kart(sutun, "Hızlı sorgu");
    }

    /// <summary>Set başlığı + bileşen bazlı müsaitlik.</summary>
    static System.Windows.UIElement SetKarti(Uygulama app, Kayit set, string bas, string bit, bool kesin)
    {
        // The card follows the page mode. Each row shows a component, its count per set, whether
        // it is mandatory, its availability, its tightest day and how many sets it covers, and the
        // row matching SinirlayanUrun is highlighted.
        var m = Ed.SetMusait(app, set.Id, bas, bit, kesin);
        var sat = m.Bilesenler.Select(x => new object[]
        {
            x.Urun == m.SinirlayanUrun ? (object)Ui.IkiSatir(Ed.Ad(app, "urun", x.Urun), "sınırlayan bileşen", true, "WarnBrush")
                : Ed.Ad(app, "urun", x.Urun),
            x.BilesenAdet.ToString(Ed.Inv),
            x.Zorunlu ? "Evet" : "Hayır",
            Tr.SayiBicim(x.Musaitlik.Musait, 0),
            Tr.TarihBicim(x.Musaitlik.EnDarGun),
            Ui.Rozet($"{x.SetKarsiligi} set", x.SetKarsiligi <= 0 ? "kirmizi" : "yesil", false),
        });
        return Ui.Kart(Ui.Dikey(10,
            Ui.Uyari($"{set.Metin("ad")}: dönemde en çok {m.Musait} set müsait (en kısıtlı zorunlu bileşenden).",
                m.Musait <= 0 ? "hata" : "bilgi"),
            Ui.Tablo(new[]
            {
                new TabloSutunu("Bileşen", false, "2*"), new TabloSutunu("Set başı", true, "Auto"), new TabloSutunu("Zorunlu", false, "Auto"),
                new TabloSutunu("Müsait", true, "Auto"), new TabloSutunu("En dar gün", false, "Auto"), new TabloSutunu("Karşılık", false, "Auto"),
            }, sat, null, null, "Kayıt bulunamadı.")), "Set bileşen müsaitliği");
    }

    /// <summary>Ürün satırı × gün sütunu; hücreye tıklayınca o günün ayrıntısı açılır.</summary>
    static System.Windows.UIElement Izgara(Uygulama app, SayfaBaglami b, List<Kayit> urunler, List<string> gunler, bool kesin)
    {
        if (urunler.Count == 0)
            return Ui.Kart(Ui.Bos("Seçime uyan aktif ürün yok."));
        // The grid has a 230-wide product column, a 56-wide stock column and one 46-wide column
        // per day. Row 0 is the header, and product r goes in row r+1 while day c goes in column
        // c+2.
        var g = new System.Windows.Controls.Grid { SnapsToDevicePixels = true };
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(230) });
        g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(56) });
        foreach (var _ in gunler)
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(46) });
        g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

        void Koy(System.Windows.UIElement e, int r, int c)
        {
            System.Windows.Controls.Grid.SetRow(e, r);
            System.Windows.Controls.Grid.SetColumn(e, c);
            g.Children.Add(e);
        }
        Koy(Ui.Yazi("Ürün", false, 12, true, true), 0, 0);
        Koy(Ui.Yazi("Stok", false, 12, true, true), 0, 1);
        for (var i = 0; i < gunler.Count; i++)
        {
            var d = DateTime.ParseExact(gunler[i], "yyyy-MM-dd", Ed.Inv);
            // The header shows "dd.MM" above the first three characters of Tr.GunAdi.
            var baslik = Ui.IkiSatir(d.ToString("dd.MM", Ed.Inv), Tr.GunAdi(Tr.IsoGun(d))[..3], false, null);
            baslik.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Koy(baslik, 0, i + 2);
        }

        for (var r = 0; r < urunler.Count; r++)
        {
            var u = urunler[r];
            g.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(34) });
            var ad = Ui.IkiSatir(u.Metin("ad"), app.Goster("urun", "kategori", u["kategori"]), false, null);
            ad.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Koy(ad, r + 1, 0);
            var stok = Ed.KullanilabilirStok(app, u);
            var stokYazi = Ui.Yazi(Tr.SayiBicim(stok, 0), true, 12, false, true);
            stokYazi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Koy(stokYazi, r + 1, 1);
            // Day cells are filled from hucreler.Count, one per returned entry.
            var hucreler = Ed.GunlukMusait(app, u.Id, gunler);
            for (var c = 0; c < hucreler.Count; c++)
            {
                var h = hucreler[c];
                // In kesin mode the cell shows MusaitKesin, otherwise Musait.
                var deger = kesin ? h.MusaitKesin : h.Musait;
                // A negative MusaitKesin is red in either mode. Otherwise, in option mode, an
                // Opsiyon day with Musait ≤ 0 is yellow, then a Bakim day showing less than stok
                // is grey, and anything else is green. E.g. MusaitKesin 20, Musait 0 and Opsiyon
                // true is yellow with options included but falls through to the later checks in
                // kesin mode.
                var fırça = h.MusaitKesin < 0 ? "DangerLightBrush"
                    : (!kesin && h.Opsiyon && h.Musait <= 0) ? "WarnLightBrush"
                    : h.Bakim && deger < stok ? "CardAltBrush"   // eksilen stok — bakım/temizlik günü
                    : "OkLightBrush";
                var yazi = Ui.Yazi(Tr.SayiBicim(deger, 0), false, 12, deger < 0, false);
                yazi.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                yazi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                var hucre = new System.Windows.Controls.Border
                {
                    Child = yazi, Margin = new(1), CornerRadius = new(4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"{u.Metin("ad")} · {Tr.TarihBicim(h.Gun)}: müsait {h.Musait} (kesin {h.MusaitKesin})",
                };
                // SetResourceReference looks the brush up by key as a dynamic resource, so the
                // cell follows later changes to that resource.
                hucre.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, fırça);
                var gun = h.Gun; var uid = u.Id;
                // A click adds urun and gun while keeping the other parameters, so the refreshed
                // page narrows the grid to this product and opens its day detail. Ciz moves the
                // window only when gun falls outside it.
                hucre.MouseLeftButtonUp += (_, _) =>
                {
                    b.Parametreler["urun"] = uid.ToString(Ed.Inv);
                    b.Parametreler["gun"] = gun;
                    b.Yenile();
                };
                Koy(hucre, r + 1, c + 2);
            }
        }
        return Ui.Kart(Ui.YatayKaydirici(g), "Ürün × gün müsait adet", null, $"{urunler.Count} ürün · {gunler.Count} gün");
    }

    /// <summary>Hücreye tıklanınca o gün ürünü bloke eden kayıtlar (kesin + opsiyon).</summary>
    static System.Windows.UIElement HucreAyrintisi(Uygulama app, SayfaBaglami b, Kayit u, string gun)
    {
        // Blocks and availability are computed for the single day gun, with options included.
        var bloklar = Ed.Bloklar(app, u.Id, gun, gun);
        var m = Ed.Musait(app, u.Id, gun, gun, false);
        // The record column names the first non-zero of Kiralama, Bakim, AltKiralama and
        // HasarKayip. An end equal to Ed.SonsuzTarih prints as open-ended, and Yon "ekleyen"
        // prints "+" while any other value prints "−".
        var sat = bloklar.Select(x => new object[]
        {
            Ui.SecimRozeti(app, "stok_blok", "kaynak_turu", x.Kaynak),
            x.Kiralama != 0 ? Ed.Ad(app, "kiralama", x.Kiralama)
                : x.Bakim != 0 ? Ed.Ad(app, "bakim", x.Bakim)
                : x.AltKiralama != 0 ? Ed.Ad(app, "alt_kiralama", x.AltKiralama)
                : x.HasarKayip != 0 ? Ed.Ad(app, "hasar_kayip", x.HasarKayip) : "—",
            Tr.TarihBicim(x.Bas) + " – " + (x.Bit == Ed.SonsuzTarih ? "çözülene kadar" : Tr.TarihBicim(x.Bit)),
            (x.Yon == "ekleyen" ? "+" : "−") + x.Adet,
        }).ToList();
        // The shortage is the negative part of availability, e.g. Musait -12 gives 12 for the
        // sub-rental button. The quote button uses Math.Max(1, m.Musait), so it adds at least 1
        // even when nothing is free.
        var eksik = Math.Max(0, -m.Musait);
        var govde = Ui.Dikey(10,
            Ui.Yatay(8, Ui.Rozet($"Stok {m.Stok}", "mavi"), Ui.Rozet($"Müsait {m.Musait}", m.Musait < 0 ? "kirmizi" : "yesil"),
                eksik > 0 && app.Kimlik.Izin("alt_kiralama", "yaz")
                    ? Ui.Buton($"Alt kiralama talebi ({eksik})", "ikincil", "gelen",
                        () => EdArayuz.AltKiralamaSihirbazi(app, 0, new List<(long, long)> { (u.Id, eksik) }, gun, gun)) : null,
                app.Kimlik.Izin("teklif", "yaz")
                    ? Ui.Buton("Teklife ekle", "hayalet", "ekle",
                        () => HizliTeklifSayfasi.KalemEkle(app, "urun", u.Id, Math.Max(1, m.Musait), gun, gun)) : null),
            Ui.Tablo(new[]
            {
                new TabloSutunu("Kaynak", false, "Auto"), new TabloSutunu("Kayıt", false, "2*"),
                new TabloSutunu("Dönem", false, "*"), new TabloSutunu("Adet", true, "Auto"),
            }, sat, null, i =>
            {
                // Index i points into bloklar because sat was built from it in the same order, and
                // the record opened follows the same field priority as the record column.
                var k = bloklar[i];
                if (k.Kiralama != 0) CY.Arayuz.Gezgin.Ac("kiralama", k.Kiralama);
                else if (k.Bakim != 0) CY.Arayuz.Gezgin.Ac("bakim", k.Bakim);
                else if (k.AltKiralama != 0) CY.Arayuz.Gezgin.Ac("alt_kiralama", k.AltKiralama);
                else if (k.HasarKayip != 0) CY.Arayuz.Gezgin.Ac("hasar_kayip", k.HasarKayip);
            }, "Bu gün ürünü bloke eden kayıt yok."));
        return Ui.Kart(govde, $"{u.Metin("ad")} · {Tr.TarihUzun(gun, true)}");
    }
}
