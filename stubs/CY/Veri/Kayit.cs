// Stand-in for the missing CY framework: a record (column name -> value).
namespace CY.Veri;

public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var v) ? v : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");

    public string Metin(string alan) => Cevir.Metin(this[alan]);

    public long Tam(string alan) => Cevir.Tam(this[alan]);

    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    public bool Bool(string alan) => this[alan] switch
    {
        null => false,
        bool b => b,
        string s => s.Trim() is "true" or "True" or "evet" || Cevir.Ondalik(s) != 0,
        var v => Cevir.Ondalik(v) != 0,
    };

    public string? MetinVeyaNull(string alan) => Metin(alan) is { Length: > 0 } s ? s : null;

    public long? TamVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Tam(alan) : null;

    public decimal? OndalikVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Ondalik(alan) : null;

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in this) k[a] = v;
        return k;
    }

    public Kayit Sec(params string[] alanlar)
    {
        var k = new Kayit();
        foreach (var a in alanlar)
            if (TryGetValue(a, out var v)) k[a] = v;
        return k;
    }

    public Kayit Birlestir(Kayit diger)
    {
        foreach (var (a, v) in diger) this[a] = v;
        return this;
    }
}
