// Stand-in for the missing CY framework: business-rule and validation errors.
namespace CY.Veri;

public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(string alan, string mesaj) : base(mesaj) { }
}

public sealed class KaydetSecenek
{
    internal bool Sessiz { get; private init; }

    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
}
