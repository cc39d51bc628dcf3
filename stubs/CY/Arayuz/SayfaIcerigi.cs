// Stand-in for the missing CY framework: what a page returns when it has a title and header actions.
using System.Windows;

namespace CY.Arayuz;

public sealed class SayfaIcerigi(UIElement icerik, string baslik)
{
    public UIElement Icerik { get; } = icerik;
    public string Baslik { get; } = baslik;
    public string? AltBaslik { get; init; }
    public List<UIElement> Aksiyonlar { get; } = [];
}
