// Stand-in for the missing CY framework (CY.Arayuz): spreadsheet export through ClosedXML.
using ClosedXML.Excel;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    /// <summary>Asks where to save, then writes one sheet: the header row and the rows as they are
    /// (numbers stay numbers). Returns the file's path, or null when the user cancels.</summary>
    public static string? Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, string[] basliklar, List<IReadOnlyList<object?>> satirlar)
    {
        var pencere = new Microsoft.Win32.SaveFileDialog
        {
            FileName = dosyaAdi + ".xlsx", DefaultExt = ".xlsx", Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx",
        };
        if (pencere.ShowDialog() != true) return null;

        using var kitap = new XLWorkbook();
        // Sheet names are limited to 31 characters and may not hold : \ / ? * [ ].
        var ad = new string(sayfaAdi.Select(c => ":\\/?*[]".Contains(c) ? ' ' : c).ToArray());
        var sayfa = kitap.Worksheets.Add(ad.Length > 31 ? ad[..31] : ad.Length == 0 ? "Sayfa1" : ad);
        for (var c = 0; c < basliklar.Length; c++) sayfa.Cell(1, c + 1).Value = basliklar[c];
        sayfa.Row(1).Style.Font.Bold = true;
        for (var r = 0; r < satirlar.Count; r++)
            for (var c = 0; c < satirlar[r].Count; c++)
                sayfa.Cell(r + 2, c + 1).Value = satirlar[r][c] switch
                {
                    null => Blank.Value,
                    string s => s,
                    bool b => b,
                    DateTime d => d,
                    IConvertible n => Convert.ToDouble(n, System.Globalization.CultureInfo.InvariantCulture),
                    var o => o.ToString(),
                };
        sayfa.SheetView.FreezeRows(1);
        sayfa.Columns().AdjustToContents();
        kitap.SaveAs(pencere.FileName);
        app.Bildir("basari", "Excel dosyası kaydedildi: " + System.IO.Path.GetFileName(pencere.FileName));
        return pencere.FileName;
    }
}
