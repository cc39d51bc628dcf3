// Stand-in for the missing CY framework: the behaviour registry a sector fills in Davranislar(d).
namespace CY.Veri;

public partial class Davranis
{
    internal Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> Sanallar { get; } = new();
    internal Dictionary<string, List<(string Alan, Func<Uygulama, object?> Deger)>> Varsayilanlar { get; } = new();
    internal Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> KaydetOnceler { get; } = new();
    internal Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> KaydetSonralar { get; } = new();
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();

    public Dictionary<string, Func<Kayit, Uygulama, object>> DetayEkler { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<(string Tablo, int No), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object>> PanoOzeller { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public List<Action<Uygulama>> Demolar { get; } = new();
    public List<(string Ad, Action<Uygulama> Calis)> Testler { get; } = new();

    private static void Ekle<T>(Dictionary<string, List<T>> d, string tablo, T deger)
    {
        if (!d.TryGetValue(tablo, out var l)) d[tablo] = l = new List<T>();
        l.Add(deger);
    }

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> hesap) => Ekle(Sanallar, tablo, (alan, hesap));

    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> deger) => Ekle(Varsayilanlar, tablo, (alan, deger));

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> fn) => Ekle(KaydetOnceler, tablo, fn);

    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> fn) => Ekle(KaydetSonralar, tablo, fn);

    public void SilOnce(string tablo, Action<Kayit, Uygulama> fn) => Ekle(SilOnceler, tablo, fn);

    public void SilSonra(string tablo, Action<Kayit, Uygulama> fn) => Ekle(SilSonralar, tablo, fn);

    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> fn) => DetayEkler[tablo] = fn;

    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> fn) => SatirRenkleri[tablo] = fn;

    public void IslemKosulu(string tablo, int islemNo, Func<Kayit, Uygulama, bool> fn) => IslemKosullari[(tablo, islemNo)] = fn;

    public void IslemAdi(string kod, string ad) => IslemAdlari[kod] = ad;

    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> fn) => ListeKosullari[tablo] = fn;

    public void PanoOzel(int yer, Func<Uygulama, object> fn) => PanoOzeller[yer] = fn;

    public void BelgeKosulu(string sablon, Func<Kayit, Uygulama, bool> fn) => BelgeKosullari[sablon] = fn;

    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);

    public void Test(string ad, Action<Uygulama> calis) => Testler.Add((ad, calis));
}
