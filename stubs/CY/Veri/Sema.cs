// Stand-in for the missing CY framework: the schema (embedded resource "sema.json") and its metadata.
using System.Reflection;
using System.Text.Json;

namespace CY.Veri;

public sealed class AlanBilgisi
{
    public required string Ad { get; init; }
    public string Tip { get; init; } = "metin";
    public string? Tablo { get; init; }
    public required string Etiket { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> Secenekler { get; init; } = Array.Empty<KeyValuePair<string, string>>();
    internal object? Varsayilan { get; init; }
    internal string? Formul { get; init; }
    /// <summary>Written by the program's rules, not typed ("hesap": true).</summary>
    internal bool Hesap { get; init; }

    internal string SqlTipi => Tip switch { "tam" or "bool" or "ref" => "INTEGER", "ondalik" => "REAL", _ => "TEXT" };
}

public sealed class VarlikBilgisi
{
    public required string Ad { get; init; }
    public required string Etiket { get; init; }
    public string? KalemTablosu { get; init; }
    public IReadOnlyList<(string Ad, string? Sayfa)> Islemler { get; init; } = Array.Empty<(string, string?)>();
    public IReadOnlyList<AlanBilgisi> Alanlar { get; init; } = Array.Empty<AlanBilgisi>();
    internal string KalemFk { get; init; } = "";
    internal string? AdSablonu { get; init; }
    internal string? NoAlan { get; init; }
    internal string? NoOnek { get; init; }

    /// <summary>Field metadata; a field the schema does not list gets a plain text meta.</summary>
    public AlanBilgisi Alan(string ad) =>
        Alanlar.FirstOrDefault(a => a.Ad == ad) ?? new AlanBilgisi { Ad = ad, Etiket = Sema.Etiketle(ad) };
}

internal sealed class Sema
{
    public Dictionary<string, VarlikBilgisi> Tablolar { get; } = new(StringComparer.Ordinal);
    public List<string> Sira { get; } = new();
    public Dictionary<string, Dictionary<string, string>> Izinler { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (string Tablo, string Baslik)> Belgeler { get; } = new(StringComparer.Ordinal);

    internal static readonly string[] CerceveAlanlari = { "olusturma", "guncelleme", "kaydeden" };

    public static string Etiketle(string ad) => ad.Length == 0 ? ad : char.ToUpperInvariant(ad[0]) + ad[1..].Replace('_', ' ');

    public static Sema Yukle()
    {
        using var akis = Assembly.GetExecutingAssembly().GetManifestResourceStream("sema.json")
            ?? throw new InvalidOperationException("sema.json kaynağı bulunamadı.");
        using var doc = JsonDocument.Parse(akis, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var s = new Sema();
        var kok = doc.RootElement;
        if (kok.TryGetProperty("izinler", out var iz))
            foreach (var rol in iz.EnumerateObject())
                s.Izinler[rol.Name] = rol.Value.EnumerateObject().ToDictionary(t => t.Name, t => t.Value.GetString() ?? "", StringComparer.Ordinal);
        if (kok.TryGetProperty("belgeler", out var bl))
            foreach (var b in bl.EnumerateObject())
                s.Belgeler[b.Name] = (Metin(b.Value, "tablo") ?? "", Metin(b.Value, "baslik") ?? Etiketle(b.Name));
        if (kok.TryGetProperty("tablolar", out var tl))
            foreach (var t in tl.EnumerateObject())
            {
                s.Tablolar[t.Name] = Varlik(t.Name, t.Value);
                s.Sira.Add(t.Name);
            }
        return s;
    }

    private static string? Metin(JsonElement e, string ad) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static VarlikBilgisi Varlik(string ad, JsonElement e)
    {
        var alanlar = new List<AlanBilgisi>();
        if (e.TryGetProperty("alanlar", out var al))
            foreach (var a in al.EnumerateObject())
            {
                if (a.Name == "id" || CerceveAlanlari.Contains(a.Name)) continue;
                var secenekler = new List<KeyValuePair<string, string>>();
                if (a.Value.TryGetProperty("secenekler", out var sc))
                    foreach (var o in sc.EnumerateObject()) secenekler.Add(new(o.Name, o.Value.ToString()));
                alanlar.Add(new AlanBilgisi
                {
                    Ad = a.Name, Tip = Metin(a.Value, "tip") ?? "metin", Tablo = Metin(a.Value, "tablo"),
                    Etiket = Metin(a.Value, "etiket") ?? Etiketle(a.Name), Secenekler = secenekler,
                    Varsayilan = a.Value.TryGetProperty("varsayilan", out var v) ? Deger(v) : null, Formul = Metin(a.Value, "formul"),
                    Hesap = a.Value.TryGetProperty("hesap", out var h) && h.ValueKind == JsonValueKind.True,
                });
            }
        var islemler = new List<(string, string?)>();
        if (e.TryGetProperty("islemler", out var il))
            foreach (var i in il.EnumerateArray()) islemler.Add((Metin(i, "ad") ?? "", Metin(i, "sayfa")));
        e.TryGetProperty("no", out var no);
        return new VarlikBilgisi
        {
            Ad = ad, Etiket = Metin(e, "etiket") ?? Etiketle(ad), KalemTablosu = Metin(e, "kalem"),
            KalemFk = Metin(e, "kalem_fk") ?? ad + "_id", AdSablonu = Metin(e, "ad"),
            NoAlan = Metin(no, "alan"), NoOnek = Metin(no, "onek"), Islemler = islemler, Alanlar = alanlar,
        };
    }

    private static object? Deger(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.TryGetInt64(out var l) ? l : v.GetDecimal(),
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        _ => null,
    };

    /// <summary>CREATE statements for every table (idempotent).</summary>
    public IEnumerable<string> Olustur()
    {
        foreach (var t in Sira.Select(x => Tablolar[x]))
        {
            var kolonlar = new List<string> { "`id` INTEGER PRIMARY KEY" };
            foreach (var a in t.Alanlar)
                kolonlar.Add($"`{a.Ad}` {a.SqlTipi}" + (a.Varsayilan is null ? "" : " DEFAULT " + Literal(a.Varsayilan)));
            kolonlar.Add("`olusturma` TEXT");
            kolonlar.Add("`guncelleme` TEXT");
            kolonlar.Add("`kaydeden` INTEGER");
            yield return $"CREATE TABLE IF NOT EXISTS `{t.Ad}` ({string.Join(", ", kolonlar)})";
            foreach (var a in t.Alanlar.Where(a => a.Tip == "ref"))
                yield return $"CREATE INDEX IF NOT EXISTS `ix_{t.Ad}_{a.Ad}` ON `{t.Ad}` (`{a.Ad}`)";
        }
    }

    private static string Literal(object v) => v switch
    {
        string s => "'" + s.Replace("'", "''") + "'",
        _ => "(" + Cevir.Metin(v) + ")",
    };
}
