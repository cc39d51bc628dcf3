// Stand-in for the missing CY framework: the UI part of the registry (pages and reports), kept free of WPF types.
using CY.Arayuz;

namespace CY.Veri;

public partial class Davranis
{
    /// <summary>Registered pages, in registration order; the result is a SayfaIcerigi or a bare UI element.</summary>
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();

    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object> ciz) => Sayfalar[kod] = ciz;
    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object> ciz) => Raporlar[kod] = ciz;
}
