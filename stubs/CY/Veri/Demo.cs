// Stand-in for the missing CY framework: random demo-data helpers.
using System.Globalization;
using System.Numerics;

namespace CY.Veri;

public static class Demo
{
    private static readonly Random R = Random.Shared;

    private static readonly string[] Adlar =
        { "Ahmet", "Mehmet", "Ayşe", "Fatma", "Zeynep", "Elif", "Can", "Emre", "Burcu", "Deniz", "Ece", "Murat", "Seda", "Kerem", "Gizem", "Onur", "Derya", "Cem", "İpek", "Tuna" };

    private static readonly string[] Soyadlar =
        { "Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Aydın", "Öztürk", "Arslan", "Doğan", "Koç", "Kurt", "Özdemir", "Polat", "Erdem", "Güneş", "Aksoy", "Tekin" };

    private static readonly string[] Mahalleler =
        { "Atatürk Mah.", "Cumhuriyet Mah.", "İnönü Mah.", "Yeni Mah.", "Gazi Mah.", "Fatih Mah.", "Mimar Sinan Mah.", "Barbaros Mah." };

    public static long Sayi(long min, long max) => min >= max ? min : R.NextInt64(min, max + 1);

    public static decimal Ondalik(decimal min, decimal max, int basamak) =>
        Math.Round(min + (max - min) * (decimal)R.NextDouble(), basamak, MidpointRounding.AwayFromZero);

    public static string Sec(params string[] secenekler) => secenekler[R.Next(secenekler.Length)];

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);

    public static string Telefon() => "05" + Sec("30", "32", "33", "35", "42", "44", "46", "52", "55") + Rakamlar(7);

    public static string Eposta(string adSoyad)
    {
        var s = Tr.TrKucuk(adSoyad).Replace('ç', 'c').Replace('ğ', 'g').Replace('ı', 'i').Replace('ö', 'o').Replace('ş', 's').Replace('ü', 'u');
        return string.Join(".", s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => new string(p.Where(char.IsAsciiLetterOrDigit).ToArray()))) + "@ornek.example";
    }

    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (var i = 1; i < 9; i++) d[i] = R.Next(10);
        d[9] = ((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10;
        if (d[9] < 0) d[9] += 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    public static string Vkn()
    {
        var d = new int[10];
        for (var i = 0; i < 9; i++) d[i] = R.Next(10);
        var toplam = 0;
        for (var i = 0; i < 9; i++)
        {
            var t = (d[i] + 9 - i) % 10;
            var v = t == 0 ? 0 : t * (int)Math.Pow(2, 9 - i) % 9;
            toplam += t != 0 && v == 0 ? 9 : v;
        }
        d[9] = (10 - toplam % 10) % 10;
        return string.Concat(d);
    }

    public static string Iban()
    {
        var bban = Rakamlar(5) + "0" + Rakamlar(16);
        var kontrol = 98 - (int)(BigInteger.Parse(bban + "292700", CultureInfo.InvariantCulture) % 97);
        return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + bban;
    }

    public static string Plaka(string ilKodu) =>
        ilKodu + " " + new string(Enumerable.Range(0, (int)Sayi(1, 3)).Select(_ => "ABCDEFGHJKLMNPRSTUVYZ"[R.Next(21)]).ToArray()) + " " + Sayi(10, 9999).ToString(CultureInfo.InvariantCulture);

    public static string Adres(string il) =>
        $"{Sec(Mahalleler)} {Sayi(1, 2500)}. Sok. No: {Sayi(1, 120)} / {il}";

    private static string Rakamlar(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => R.Next(10)));
}
