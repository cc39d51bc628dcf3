// Stand-in for the missing CY framework: the context a page or report is drawn with, and date parsing of inputs.
// Headless (no WPF type): reports' helpers and the query parser use it off-screen.
using System.Globalization;

namespace CY.Arayuz;

public sealed class SayfaBaglami
{
    /// <summary>Page parameters as text; anonymous-object parameters arrive here by property name.</summary>
    public Dictionary<string, string?> Parametreler { get; } = new();
    /// <summary>The record the page was opened on (a record action), else null.</summary>
    public string? Varlik { get; init; }
    public long? Id { get; init; }
    internal Action? Yenileyici { get; set; }

    public SayfaBaglami(object? parametreler = null)
    {
        foreach (var (ad, deger) in Ozellikler(parametreler))
            Parametreler[ad] = deger is null ? null : Convert.ToString(deger, CultureInfo.InvariantCulture);
    }

    public string? Al(string ad, string? varsayilan = null)
        => Parametreler.TryGetValue(ad, out var v) && v != null ? v : varsayilan;

    /// <summary>Draws the page again with the current Parametreler.</summary>
    public void Yenile() => Yenileyici?.Invoke();

    /// <summary>Properties of an anonymous object in declaration order.</summary>
    internal static IEnumerable<(string Ad, object? Deger)> Ozellikler(object? o)
        => o == null ? [] : o.GetType().GetProperties().Select(p => (p.Name, p.GetValue(o)));
}

public static class Alan
{
    static readonly string[] Bicimler =
        ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "d.M.yyyy", "d.M.yyyy HH:mm", "d/M/yyyy"];

    /// <summary>A typed or stored date as "yyyy-MM-dd"; null when empty or not a date.</summary>
    public static string? TarihCoz(string? metin)
        => DateTime.TryParseExact(metin?.Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
}
