// Stand-in for the missing CY framework: value conversions.
using System.Globalization;

namespace CY.Veri;

public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly string[] TarihBicimleri =
        { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm", "dd.MM.yyyy HH:mm", "d.M.yyyy", "dd.MM.yyyy" };

    public static bool Bos(object? deger) => deger is null or DBNull || deger is string s && string.IsNullOrWhiteSpace(s);

    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        decimal d => Sade(d).ToString(Inv),
        double d => d.ToString("R", Inv),
        float f => f.ToString("R", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? string.Empty,
    };

    public static long Tam(object? deger) => deger switch
    {
        long l => l,
        int i => i,
        bool b => b ? 1 : 0,
        _ => (long)decimal.Truncate(Ondalik(deger)),
    };

    internal static decimal Ondalik(object? deger)
    {
        try
        {
            return deger switch
            {
                null or DBNull => 0m,
                decimal d => d,
                double d => Sayi(d),
                float f => Sayi(f),
                bool b => b ? 1m : 0m,
                string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : 0m,
                IConvertible c => c.ToDecimal(Inv),
                _ => 0m,
            };
        }
        catch (Exception e) when (e is OverflowException or InvalidCastException or FormatException) { return 0m; }
    }

    /// <summary>A REAL from SQLite as a decimal, rounded so that float noise does not reach the value.</summary>
    internal static decimal Sayi(double d) =>
        double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? Sade(Math.Round((decimal)d, 8)) : 0m;

    private static decimal Sade(decimal d) => d / 1.000000000000000000000000000000000m;

    public static bool SayisalMi(object? deger) => deger switch
    {
        null or DBNull => false,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        bool => false,
        IConvertible => true,
        _ => false,
    };

    public static DateTime? Tarih(object? deger) => deger switch
    {
        DateTime t => t,
        string s when DateTime.TryParseExact(s.Trim(), TarihBicimleri, Inv, DateTimeStyles.None, out var t) => t,
        _ => null,
    };
}
