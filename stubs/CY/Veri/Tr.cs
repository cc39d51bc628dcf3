// Stand-in for the missing CY framework: Turkish formatting and ISO date strings.
using System.Globalization;
using System.Text;

namespace CY.Veri;

public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly NumberFormatInfo Sayilar = new()
    {
        NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NumberGroupSizes = new[] { 3 }, NegativeSign = "-",
    };

    private static readonly string[] Aylar =
        { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };

    private static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string AyBasi() => Saat.Bugun.ToString("yyyy-MM-01", Inv);

    public static string TarihEkle(string tarih, int n, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not { } t) return string.Empty;
        t = birim switch { "year" => t.AddYears(n), "month" => t.AddMonths(n), "week" => t.AddDays(7 * n), _ => t.AddDays(n) };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    public static int GunFarki(string bas, string bit) =>
        Cevir.Tarih(bas) is { } a && Cevir.Tarih(bit) is { } b ? (b.Date - a.Date).Days : 0;

    public static string TarihBicim(object? tarih) =>
        Cevir.Tarih(tarih) is { } t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);

    public static string TarihSaatBicim(object? tarih)
    {
        if (Cevir.Tarih(tarih) is not { } t) return Cevir.Metin(tarih);
        return Cevir.Metin(tarih).Trim().Length <= 10 && t.TimeOfDay == TimeSpan.Zero ? t.ToString("dd.MM.yyyy", Inv) : t.ToString("dd.MM.yyyy HH:mm", Inv);
    }

    public static string TarihUzun(string gun, bool haftaGunu)
    {
        if (Cevir.Tarih(gun) is not { } t) return gun;
        var s = t.Day + " " + Aylar[t.Month - 1] + " " + t.Year;
        return haftaGunu ? s + ", " + Gunler[IsoGun(t) - 1] : s;
    }

    /// <summary>Formats like PHP's date(): d j m n Y y H G i s D l M F; other characters are kept.</summary>
    public static string PhpTarih(string bicim, DateTime? tarih)
    {
        // Unlike PHP's date(), a null date gives an empty string here instead of the current time,
        // and D, l, M and F give Turkish names, with D and M taking the first three letters of
        // those names.
        if (tarih is not { } t) return string.Empty;
        var sb = new StringBuilder();
        foreach (var c in bicim)
            sb.Append(c switch
            {
                'd' => t.ToString("dd", Inv), 'j' => t.Day.ToString(Inv), 'm' => t.ToString("MM", Inv), 'n' => t.Month.ToString(Inv),
                'Y' => t.ToString("yyyy", Inv), 'y' => t.ToString("yy", Inv), 'H' => t.ToString("HH", Inv), 'G' => t.Hour.ToString(Inv),
                'i' => t.ToString("mm", Inv), 's' => t.ToString("ss", Inv), 'D' => GunAdi(IsoGun(t))[..3], 'l' => GunAdi(IsoGun(t)),
                'M' => AyAdi(t.Month)[..3], 'F' => AyAdi(t.Month), _ => c.ToString(),
            });
        return sb.ToString();
    }

    public static string AyAdi(int ay) => Aylar[(ay - 1 + 1200) % 12];

    public static string GunAdi(int isoGun) => Gunler[(isoGun - 1 + 700) % 7];

    public static int IsoGun(DateTime t) => ((int)t.DayOfWeek + 6) % 7 + 1;

    public static string SayiBicim(object? deger, int basamak = 0) =>
        Math.Round(Cevir.Ondalik(deger), basamak, MidpointRounding.AwayFromZero).ToString("N" + basamak, Sayilar);

    public static string ParaBicim(object? deger, string sembol) => SayiBicim(deger, 2) + "\u00A0" + sembol; // one line: no break before the symbol

    public static string TelefonBicim(string? telefon)
    {
        var r = new string((telefon ?? string.Empty).Where(char.IsDigit).ToArray());
        if (r.Length == 10 && r[0] != '0') r = "0" + r;
        return r.Length == 11 && r[0] == '0' ? $"{r[..4]} {r[4..7]} {r[7..9]} {r[9..]}" : (telefon ?? string.Empty).Trim();
    }

    public static string TrKucuk(string? metin) => (metin ?? string.Empty).Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    public static string TrBuyuk(this string? metin) => (metin ?? string.Empty).Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    public static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    private static readonly string[] Buyukler = { "", "bin", "milyon", "milyar", "trilyon" };

    /// <summary>An amount in Turkish words with its currency, e.g. "bin iki yüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(decimal tutar)
    {
        tutar = Math.Round(Math.Abs(tutar), 2, MidpointRounding.AwayFromZero);
        var lira = (long)decimal.Truncate(tutar);
        var kurus = (int)((tutar - lira) * 100);
        var s = (lira == 0 ? "sıfır" : Kelimeler(lira)) + " Türk lirası";
        return kurus > 0 ? s + " " + Kelimeler(kurus) + " kuruş" : s;
    }

    private static string Kelimeler(long n)
    {
        var parcalar = new List<string>();
        for (var i = 0; n > 0 && i < Buyukler.Length; i++, n /= 1000)
        {
            var u = (int)(n % 1000);
            if (u == 0) continue;
            var y = u / 100 == 0 ? "" : (u / 100 == 1 ? "" : Birler[u / 100] + " ") + "yüz";
            var uc = string.Join(" ", new[] { y, Onlar[u % 100 / 10], Birler[u % 10] }.Where(x => x.Length > 0));
            parcalar.Insert(0, i == 1 && u == 1 ? "bin" : string.Join(" ", new[] { uc, Buyukler[i] }.Where(x => x.Length > 0)));
        }
        return string.Join(" ", parcalar);
    }
}
