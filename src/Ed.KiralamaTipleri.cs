/*
 * Declares records nested in Ed that carry rental figures; only Karlilik derives a value, the
 * others just hold what they are built with.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RaldaRix;

public static partial class Ed
{
    public sealed partial record TeminatHesabi;

    public sealed record Karlilik(decimal NetKira, decimal HasarGeliri, decimal AltKiralama, decimal Personel, decimal Arac, decimal YansitilmayanOnarim)
    {
        /// <summary>
        /// Recomputed on each read: NetKira 1000 plus HasarGeliri 200, less costs 100, 50, 150 and
        /// 0, gives 900.
        /// </summary>
        public decimal Kar => NetKira + HasarGeliri - AltKiralama - Personel - Arac - YansitilmayanOnarim;
    }

    public sealed record EksikKalem(long Urun, string Ad, long Gerekli, long Musait, long Adet, string EnDarGun);

    /// <summary>
    /// No check ties Saglam, Hasarli, Kirli and Kayip to Donen.
    /// </summary>
    public sealed record MutabakatSatiri(long Urun, string Ad, long Gerekli, long Cikan, long Donen, long Saglam, long Hasarli, long Kirli, long Kayip, bool DonusVar);

    public sealed partial record Blok(long Id, string Kaynak, string Yon, string Bas, string Bit, long Adet, long Kiralama, long Bakim, long AltKiralama, long HasarKayip);
}
