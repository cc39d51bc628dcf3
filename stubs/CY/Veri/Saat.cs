// Stand-in for the missing CY framework: the application clock, which can be frozen.
namespace CY.Veri;

public static class Saat
{
    private static DateTime? sabit;

    public static DateTime Simdi => sabit ?? DateTime.Now;

    public static DateTime Bugun => Simdi.Date;

    public static IDisposable Sabitle(DateTime t)
    {
        var once = sabit;
        sabit = t;
        return new Birak(() => sabit = once);
    }

    private sealed class Birak(Action geri) : IDisposable
    {
        private Action? geri = geri;

        public void Dispose() { geri?.Invoke(); geri = null; }
    }
}
