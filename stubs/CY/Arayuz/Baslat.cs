// Stand-in for the missing CY framework: the start (verbs, demo load, test runner).
using System.IO;
using System.Runtime.CompilerServices;
using CY.Belge;
using CY.Veri;
using Microsoft.Data.Sqlite;

namespace CY.Arayuz;

public static class Baslat
{
    const string Kullanim = "Kullanım: [--veri DOSYA] [--demo | --test | --belge SABLON ID | --ekran KLASOR]";

    public static Uygulama Ac(ArayuzSektoru sektor, string veriYolu)
    {
        var d = new Davranis();
        sektor.Davranislar(d);
        return new Uygulama(veriYolu, d);
    }

    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        string? veri = null, sablon = null, klasor = null;
        long id = 0;
        bool demo = false, test = false;
        try
        {
            for (var i = 0; i < args.Length; i++)
                switch (args[i])
                {
                    case "--veri": veri = args[++i]; break;
                    case "--demo": demo = true; break;
                    case "--test": test = true; break;
                    case "--belge": sablon = args[++i]; id = long.Parse(args[++i]); break;
                    case "--ekran": klasor = args[++i]; break;
                    default: throw new FormatException(args[i]);
                }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
        {
            Console.Error.WriteLine(Kullanim);
            return 2;
        }
        if (test) return Testler(sektor);

        veri ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), sektor.Marka.AsciiAd, sektor.Marka.AsciiAd + ".db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(veri))!);
        if ((klasor != null || !demo && sablon == null) && !OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Pencere ve ekran görüntüleri yalnız Windows'ta çalışır. " + Kullanim);
            return 2;
        }
        if (!demo && sablon == null && klasor == null) return Pencere(sektor, veri);

        using var app = Ac(sektor, veri);
        try
        {
            if (demo)
            {
                foreach (var yukle in app.Davranis.Demolar) yukle(app);
                Console.WriteLine("Demo verisi yüklendi: " + Path.GetFullPath(veri));
            }
            if (sablon != null) Console.WriteLine(BelgeYazici.Dosya(app, sablon, id));
        }
        catch (Hata h)
        {
            Console.Error.WriteLine(h.Message);
            return 1;
        }
        return klasor == null ? 0 : Ekranlar(sektor, app, klasor);
    }

    // The window and the screenshots are the only WPF paths; kept in their own methods so the
    // headless verbs never load a WPF type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Pencere(ArayuzSektoru sektor, string veri) => Kabuk.Calistir(sektor, veri);

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int Ekranlar(ArayuzSektoru sektor, Uygulama app, string klasor) => Kabuk.EkranlariYaz(sektor, app, klasor);

    /// <summary>
    /// Fresh temporary database with the demo data, signed in as the first manager; the tests run
    /// in registration order on that one database, each failing on any exception.
    /// </summary>
    static int Testler(ArayuzSektoru sektor)
    {
        var yol = Path.Combine(Path.GetTempPath(), sektor.Marka.AsciiAd + "-test-" + Guid.NewGuid().ToString("N") + ".db");
        int gecti = 0, kaldi = 0;
        Uygulama? app = null;
        try
        {
            app = Ac(sektor, yol);
            foreach (var yukle in app.Davranis.Demolar) yukle(app);
            app.Kimlik.OturumAc(app.Db.Satir("SELECT * FROM sistem_kullanici WHERE rol = 'yonetici' ORDER BY id LIMIT 1")!);
            foreach (var (ad, calis) in app.Davranis.Testler)
            {
                try
                {
                    calis(app);
                    gecti++;
                    Console.WriteLine("ok    " + ad);
                }
                catch (Exception e)
                {
                    kaldi++;
                    Console.WriteLine("FAIL  " + ad + " — " + e.GetType().Name + ": " + e.Message);
                }
            }
        }
        finally
        {
            app?.Dispose();
            SqliteConnection.ClearAllPools();
            foreach (var dosya in new[] { yol, yol + "-wal", yol + "-shm" }) File.Delete(dosya);
        }
        Console.WriteLine($"{gecti} passed, {kaldi} failed");
        return kaldi == 0 ? 0 : 1;
    }
}
