// Stand-in for the missing CY framework: a list filter. Keys are "column" or "column <op>".
using System.Collections;

namespace CY.Veri;

public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }

    public new object? this[string anahtar]
    {
        get => TryGetValue(anahtar, out var v) ? v : null;
        set => base[anahtar] = value;
    }

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var (x, v) in a) k[x] = v;
        foreach (var (x, v) in b) k[x] = v;
        return k;
    }

    /// <summary>SQL condition (ANDed, "1=1" when empty) with its parameters in order.</summary>
    internal string Sql(List<object?> p)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in this)
        {
            var bosluk = anahtar.Trim().IndexOf(' ');
            var kolon = bosluk < 0 ? anahtar.Trim() : anahtar.Trim()[..bosluk];
            var op = bosluk < 0 ? "=" : anahtar.Trim()[(bosluk + 1)..].Trim().ToLowerInvariant();
            var k = "`" + kolon + "`";
            var degil = op is "!=" or "<>" or "not in";
            if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (op is not ("=" or "in" or "!=" or "<>" or "not in")) throw new Hata("Geçersiz koşul: " + anahtar);
                if (ogeler.Count == 0) { parcalar.Add(degil ? "1=1" : "1=0"); continue; }
                parcalar.Add(k + (degil ? " NOT IN (" : " IN (") + string.Join(",", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else if (deger is null)
                parcalar.Add(k + (degil ? " IS NOT NULL" : " IS NULL"));
            else
            {
                var sqlOp = op switch
                {
                    "=" or "in" => "=",
                    "!=" or "<>" or "not in" => "<>",
                    ">" or "<" or ">=" or "<=" => op,
                    _ => throw new Hata("Geçersiz koşul: " + anahtar),
                };
                parcalar.Add(k + " " + sqlOp + " ?");
                p.Add(deger);
            }
        }
        return parcalar.Count == 0 ? "1=1" : string.Join(" AND ", parcalar);
    }
}
