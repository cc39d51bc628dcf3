namespace RaldaRix;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

public static partial class Ed
{
    public sealed partial record IhtiyacOnerisi;

    /// <summary>
    /// Etkinliğin kapsamı: kişi sayısı, düzen, çadır, sahne, dans pisti ve saat aralığı.
    /// </summary>
    public sealed record IhtiyacGirdisi(long Kisi, string Duzen, bool Cadir, bool Sahne, bool DansPisti, string Bas, string Bit);

    /// <summary>
    /// Okutma işleminin sonucu: başarılı mı, mesajı ve onay gerekip gerekmediği.
    /// </summary>
    public sealed record OkutmaSonucu(bool Basarili, string Mesaj, bool OnayGerekli = false);

    /// <summary>
    /// Bir setin içindeki parça: ürün, adet, kalem ve set.
    /// </summary>
    public sealed record Bilesen(long Urun, long Adet, long KalemId, long SetId);
}
