// Stand-in for the missing CY framework: SQL access on SQLite with "?" placeholders bound by position.
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public sealed class Db
{
    private readonly SqliteConnection baglanti;
    private readonly Dictionary<string, HashSet<string>> kolonlar = new(StringComparer.Ordinal);
    private int derinlik;

    internal Db(SqliteConnection baglanti) => this.baglanti = baglanti;

    internal void Kapat() => baglanti.Dispose();

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));

    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } v ? Cevir.Metin(v) : null;

    public Kayit? Satir(string sql, params object?[] p) => Oku(sql, p, 1).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] p) => Oku(sql, p, 0);

    public List<object?> Kolon(string sql, params object?[] p)
    {
        var l = new List<object?>();
        using var c = Komut(sql, p);
        using var r = c.ExecuteReader();
        while (r.Read()) l.Add(Deger(r, 0));
        return l;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    public int Sorgu(string sql, params object?[] p)
    {
        using var c = Komut(sql, p);
        return c.ExecuteNonQuery();
    }

    /// <summary>Plain UPDATE of the given columns (those the table has): no hooks, no timestamps.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        var alanlar = degerler.Keys.Where(a => a != "id" && Kolonlar(tablo).Contains(a)).ToList();
        if (alanlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(a => $"`{a}` = ?"))} WHERE `id` = ?",
            [.. alanlar.Select(a => degerler[a]), id]);
    }

    /// <summary>A transaction; nested calls become savepoints, and a throw rolls back its level.</summary>
    public void Islem(Action islem) => Islem(() => { islem(); return 0; });

    public T Islem<T>(Func<T> islem)
    {
        var ad = "sp" + derinlik;
        Sorgu("SAVEPOINT " + ad);
        derinlik++;
        try
        {
            var sonuc = islem();
            derinlik--;
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            derinlik--;
            try { Sorgu("ROLLBACK TO " + ad); Sorgu("RELEASE " + ad); }
            catch (SqliteException) { } // SQLite already rolled the whole transaction back
            throw;
        }
    }

    internal HashSet<string> Kolonlar(string tablo)
    {
        if (!kolonlar.TryGetValue(tablo, out var k))
        {
            k = new HashSet<string>(Kolon("SELECT name FROM pragma_table_info(?)", tablo).Select(Cevir.Metin), StringComparer.Ordinal);
            if (k.Count == 0) throw new Hata("Tablo bulunamadı: " + tablo);
            kolonlar[tablo] = k;
        }
        return k;
    }

    internal long Ekle(string tablo, IEnumerable<(string Alan, object? Deger)> degerler)
    {
        var l = degerler.ToList();
        Sorgu(l.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", l.Select(x => $"`{x.Alan}`"))}) VALUES ({string.Join(", ", l.Select(_ => "?"))})",
            [.. l.Select(x => x.Deger)]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    internal List<Kayit> Oku(string sql, object?[] p, int limit)
    {
        var l = new List<Kayit>();
        using var c = Komut(sql, p);
        using var r = c.ExecuteReader();
        while ((limit == 0 || l.Count < limit) && r.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = Deger(r, i);
            l.Add(k);
        }
        return l;
    }

    private object? Deger(string sql, object?[] p)
    {
        using var c = Komut(sql, p);
        using var r = c.ExecuteReader();
        return r.Read() && r.FieldCount > 0 ? Deger(r, 0) : null;
    }

    private static object? Deger(SqliteDataReader r, int i) => r.GetValue(i) switch
    {
        DBNull => null,
        double d => Cevir.Sayi(d),
        var v => v,
    };

    private SqliteCommand Komut(string sql, object?[]? p)
    {
        p ??= [];
        var c = baglanti.CreateCommand();
        var sb = new StringBuilder(sql.Length + 16);
        var n = 0;
        char? tirnak = null;
        foreach (var ch in sql)
        {
            if (tirnak is { } t) { if (ch == t) tirnak = null; sb.Append(ch); }
            else if (ch is '\'' or '"' or '`') { tirnak = ch; sb.Append(ch); }
            else if (ch == '?') sb.Append("@p").Append(n++);
            else sb.Append(ch);
        }
        if (n != p.Length) throw new InvalidOperationException($"SQL {n} parametre bekliyor, {p.Length} verildi: {sql}");
        c.CommandText = sb.ToString();
        for (var i = 0; i < p.Length; i++) c.Parameters.AddWithValue("@p" + i, Param(p[i]));
        return c;
    }

    private static object Param(object? v) => v switch
    {
        null or DBNull => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal d => decimal.Truncate(d) == d && Math.Abs(d) < long.MaxValue ? (long)d : (double)d,
        int or short or byte or uint or ushort or sbyte => Convert.ToInt64(v),
        float f => (double)f,
        DateTime t => Cevir.Metin(t),
        Enum e => e.ToString(),
        _ => v,
    };
}
