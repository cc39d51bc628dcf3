// Stand-in for the missing CY framework: navigation, safe writes and dialogs of the WPF shell (Kabuk).
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class Gezgin
{
    internal static AnaPencere? Pencere;

    static AnaPencere P => Pencere ?? throw new InvalidOperationException("Ana pencere açık değil.");

    /// <summary>Opens a record's view.</summary>
    public static void Ac(string tablo, long id) => P.KayitAc(tablo, id);

    public static void Sayfa(string kod, object? parametreler = null) => P.SayfaAc(kod, false, new SayfaBaglami(parametreler));

    public static void Rapor(string kod) => P.SayfaAc(kod, true, new SayfaBaglami());

    /// <summary>The table's list filtered by equality on the given properties (PascalCase → snake_case columns).</summary>
    public static void Liste(string tablo, object filtre)
    {
        var kosul = new Kosul();
        foreach (var (ad, deger) in SayfaBaglami.Ozellikler(filtre)) kosul[Yilan(ad)] = deger;
        P.ListeAc(tablo, kosul);
    }

    /// <summary>Writes the document of the record and opens the file.</summary>
    public static void Yazdir(string tablo, long id, string sablon)
    {
        string? dosya = null;
        if (KayitIslemleri.Dene(P.App, () => dosya = BelgeYazici.Dosya(P.App, sablon, id))) Ileti.Baglanti(dosya!);
    }

    /// <summary>The new-record form prefilled from PascalCase properties; opens the record once saved.</summary>
    public static void YeniKayit(string tablo, object onDeger)
    {
        var k = new Kayit();
        foreach (var (ad, deger) in SayfaBaglami.Ozellikler(onDeger)) k[Yilan(ad)] = deger;
        if (KayitFormu.Goster(P.App, tablo, 0, k) is long id) Ac(tablo, id);
    }

    /// <summary>Edit form of the record; true when it was saved.</summary>
    public static bool Duzenle(string tablo, long id) => KayitFormu.Goster(P.App, tablo, id, null) != null;

    internal static string Yilan(string ad) => Regex.Replace(ad, "(?<=.)([A-Z])", "_$1").ToLowerInvariant();
}

public static class KayitIslemleri
{
    /// <summary>Runs the action; a Hata is shown to the user and gives false.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (Hata h) { MessageBox.Show(h.Message, "İşlem yapılamadı", MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
    }

    /// <summary>Tells the open views that records of this table changed.</summary>
    public static void Duyur(string varlik, long id = 0) => Gezgin.Pencere?.Duyuruldu();
}

public static class Ileti
{
    /// <summary>Yes/no question with the given button texts; true for yes.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir = "Vazgeç")
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 520, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Gezgin.Pencere,
        };
        var evetB = Ui.Buton(evet, "ana", "onay", () => w.DialogResult = true);
        var hayirB = Ui.Buton(hayir, "hayalet", "kapat", () => { });
        evetB.IsDefault = true;
        evetB.Margin = new Thickness(0, 0, 8, 0);
        hayirB.IsCancel = true;
        var dugmeler = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { evetB, hayirB } };
        w.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { new TextBlock { Text = mesaj, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) }, dugmeler },
        };
        return w.ShowDialog() == true;
    }

    /// <summary>Opens a link (or file) with the system's handler.</summary>
    public static void Baglanti(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
