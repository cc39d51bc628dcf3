using System;
using System.Collections.Generic;
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// Etkinlik depo (kira) modülü yardımcıları.
/// </summary>
public static partial class Ed
{
    /// <summary>Bakım / hasarlı / kayıp blokajı kaydı.</summary>
    public sealed partial record Blok
    {
        /// <summary>
        /// Positional deconstruction into ten values; callers bind by position, so any reordering
        /// or insertion here silently shifts every caller's variables.
        /// </summary>
        public void Deconstruct(out long Id, out string Kaynak, out string Yon, out string Bas, out string Bit,
            out long Adet, out long Kiralama, out long Bakim, out long AltKiralama, out long HasarKayip)
        {
            // Each out parameter shadows the property of the same name, so the right side must say
            // this. or the parameter would be assigned to itself.
            Id = this.Id;
            Kaynak = this.Kaynak;
            Yon = this.Yon;
            // Bas and Bit are passed through as strings exactly as stored; nothing here parses or
            // checks that they form a valid date range.
            Bas = this.Bas;
            Bit = this.Bit;
            // Adet and the four counters after it (Kiralama, Bakim, AltKiralama, HasarKayip) are
            // all long and sit next to each other, so swapping two of them compiles without error
            // and only shows up as wrong blocked quantities.
            Adet = this.Adet;
            Kiralama = this.Kiralama;
            Bakim = this.Bakim;
            AltKiralama = this.AltKiralama;
            HasarKayip = this.HasarKayip;
        }
    }

    /// <summary>Belli gün aralığı için müsaitlik sonucu.</summary>
    /// <param name="EnDarGun">En düşük müsait adetin göründüğü gün.</param>
    public sealed record MusaitlikSonucu(long Stok, long Musait, string EnDarGun, long Dusen, long Ekleyen)
    {
        /// <summary>Gereken miktara göre eksik adet (negatife düşmez).</summary>
        public long Eksik(long gerekli) => Math.Max(0, gerekli - Musait);
    }

    /// <summary>Tek bir günün müsaitlik hücresi.</summary>
    public sealed record GunHucresi(string Gun, long Musait, long MusaitKesin, bool Bakim, bool Opsiyon);

    // -------------------------------------------------------------
    // Set içeriği
    // -------------------------------------------------------------

    /// <summary>Setin bileşen bazlı müsaitlik bilgisi.</summary>
    /// <param name="Urun">Bileşen ürünün Id'si.</param>
    /// <param name="BilesenAdet">Sette bu bileşenden kaç adet var.</param>
    /// <param name="Zorunlu">Bileşen zorunlu mu.</param>
    /// <param name="Musaitlik">Bileşen için o tarih aralığındaki müsaitlik.</param>
    /// <param name="SetKarsiligi">Bu bileşene göre verilebilecek set adedi.</param>
    public sealed record SetBileseniMusaitligi(long Urun, long BilesenAdet, bool Zorunlu,
        MusaitlikSonucu Musaitlik, long SetKarsiligi);

    /// <summary>Setin genel müsaitliği ve sınırlayan ürün.</summary>
    public sealed record SetMusaitlikSonucu(long Musait, long SinirlayanUrun,
        List<SetBileseniMusaitligi> Bilesenler);

    // -------------------------------------------------------------
    // Kurulum / görev tahmini
    // -------------------------------------------------------------

    /// <summary>Kurulum için tahmini süre/ekip ihtiyacı.</summary>
    public sealed record KurulumTahmini(
        long IsDk,              // dakika
        decimal SureSaat,
        bool Yetismez,
        long OnerilenEkip);

    /// <summary>Otomatik görev önerisi.</summary>
    public sealed record GorevOnerisi(
        string Tur,
        string Baslangic,
        string Bitis);

    // -------------------------------------------------------------
    // İhtiyaç tahmini: etkinlik için ekipman/personel ihtiyacı ÖNERİSİ.
    // -------------------------------------------------------------

    /// <summary>
    /// Tek bir ihtiyaç önerisi satırı.
    /// UrunId > 0 ise ürün önerisidir, değilse serbest sayıdır.
    /// Aciklama: öneriyi belli eden açıklama.
    /// </summary>
    public sealed partial record IhtiyacOnerisi(string Rol, long UrunId, long Adet, string? Aciklama);
}
