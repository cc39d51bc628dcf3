// Stand-in for the missing CY framework: the sector's entry into the shell (brand, start texts, registry, screens).
// Loaded by the headless start, so no WPF type appears here.
using CY.Veri;

namespace CY.Arayuz;

public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public abstract string GirisBasligi { get; }
    public abstract string SektorSatiri { get; }
    public abstract string FirmaEtiketi { get; }
    public abstract string FirmaOrnegi { get; }
    public abstract string DemoFirmaAdi { get; }

    public abstract void Davranislar(Davranis d);

    /// <summary>Screens rendered by --ekran; none unless the sector names some.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "#444444";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>Start-window points, each "ikon|metin".</summary>
    public string[] GirisMaddeleri { get; init; } = [];
}

/// <summary>A screen for --ekran: hedef is "s:&lt;page&gt;" or "r:&lt;report&gt;", parametreler an anonymous object.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler);
