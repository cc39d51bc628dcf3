// Stand-in for the missing CY framework: the session user and role permissions.
namespace CY.Veri;

public sealed class Kimlik
{
    private readonly Sema sema;

    internal Kimlik(Sema sema) => this.sema = sema;

    /// <summary>The signed-in user (a sistem_kullanici row); null means system context with full rights.</summary>
    public Kayit? Kullanici { get; private set; }

    public bool Yonetici => Kullanici?.Metin("rol") == "yonetici";

    public void OturumAc(Kayit? kullanici) => Kullanici = kullanici;

    /// <summary>Permission from the schema's "izinler" (role -> table or "*" -> "yaz"); "yaz" implies every right.</summary>
    public bool Izin(string tablo, string islem)
    {
        if (Kullanici == null) return true;
        if (!sema.Izinler.TryGetValue(Kullanici.Metin("rol"), out var t)) return false;
        var hak = t.TryGetValue(tablo, out var h) ? h : t.GetValueOrDefault("*");
        return hak == islem || hak == "yaz";
    }
}
