// Stand-in for the missing CY framework: the document registrations of the behaviour registry.
using CY.Belge;

namespace CY.Veri;

public partial class Davranis
{
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilar { get; } = new();

    public void BelgeYaz(string sablon, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilar[sablon] = yaz;
}
