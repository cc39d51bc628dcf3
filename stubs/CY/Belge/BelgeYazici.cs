// Stand-in for the missing CY framework: the document writer, one self-contained HTML file per document.
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public sealed class BelgeYazici : BelgeIcerigi
{
    private BelgeYazici() { }

    private const string Stil = """
        @page { size: A4; margin: 14mm; }
        body { font-family: "Segoe UI", Arial, sans-serif; font-size: 10pt; color: #222; max-width: 190mm; margin: 0 auto; }
        header { display: flex; justify-content: space-between; border-bottom: 2px solid #333; padding-bottom: 6pt; margin-bottom: 8pt; }
        header .firma b { font-size: 13pt; } header .tarih { text-align: right; color: #555; }
        h1 { font-size: 16pt; margin: 6pt 0 10pt; } h2 { font-size: 11.5pt; margin: 12pt 0 4pt; border-bottom: 1px solid #999; } h3 { font-size: 10.5pt; margin: 10pt 0 3pt; }
        p { margin: 4pt 0; } p.kucuk { font-size: 8.5pt; color: #444; } p.not { font-size: 8.5pt; color: #444; font-style: italic; }
        .bilgi { border: 1px solid #6a8fc0; background: #eef4fb; padding: 6pt; margin: 6pt 0; }
        .uzun { white-space: normal; text-align: justify; }
        .kutular { display: flex; gap: 8pt; margin: 6pt 0; } .kutu { flex: 1; border: 1px solid #999; padding: 5pt; }
        .kutu .kb { font-size: 8.5pt; color: #555; text-transform: uppercase; margin-bottom: 2pt; }
        table { border-collapse: collapse; width: 100%; margin: 4pt 0; }
        table.tanim th { text-align: left; font-weight: normal; color: #555; padding: 2pt 6pt 2pt 0; white-space: nowrap; width: 1%; }
        table.tanim td { padding: 2pt 12pt 2pt 0; }
        table.tablo th { background: #eee; border: 1px solid #999; padding: 3pt; text-align: left; }
        table.tablo td { border: 1px solid #bbb; padding: 3pt; vertical-align: top; } table.tablo tfoot td { font-weight: bold; background: #f5f5f5; }
        .sag { text-align: right !important; } .orta { text-align: center !important; } td.bos { text-align: center; color: #777; }
        table.toplamlar { width: auto; margin-left: auto; } table.toplamlar th { text-align: left; font-weight: normal; padding: 2pt 12pt 2pt 0; }
        table.toplamlar td { text-align: right; padding: 2pt 0; } table.toplamlar tr:last-child { font-weight: bold; border-top: 1px solid #333; }
        table.imzalar { margin-top: 24pt; page-break-inside: avoid; } table.imzalar td { text-align: center; vertical-align: top; padding: 0 10pt; }
        .imzalar .ib { font-weight: bold; } .imzalar .ic { border-bottom: 1px solid #333; height: 40pt; margin: 0 10%; } .imzalar .iy { font-size: 8.5pt; color: #555; }
        .iki { display: flex; gap: 10pt; } .iki > div { flex: 1; } hr { border: 0; border-top: 1px dashed #999; margin: 8pt 0; }
        """;

    /// <summary>Writes the template for the record with that id (of the template's table) as an HTML file in a temporary folder; returns its path.</summary>
    public static string Dosya(Uygulama app, string sablon, long id)
    {
        if (!app.Belgeler.TryGetValue(sablon, out var belge) || !app.Davranis.BelgeYazicilar.TryGetValue(sablon, out var yaz))
            throw new Hata("Bilinmeyen belge: " + sablon);
        var k = app.Bul(belge.Tablo, id) ?? throw new Hata(app.Varlik(belge.Tablo).Etiket + " kaydı bulunamadı (" + id + ").");
        if (app.Davranis.BelgeKosullari.TryGetValue(sablon, out var kosul) && !kosul(k, app))
            throw new Hata(belge.Baslik + " bu kayıt için yazdırılamaz.");
        var b = new BelgeYazici();
        yaz(b, k, app);

        string A(string anahtar) => BelgeBicim.Duz(Cevir.Metin(app.Ayar(anahtar)));
        var firma = new[]
        {
            A("firma_adi") is { Length: > 0 } ad ? "<b>" + ad + "</b>" : "",
            A("firma_adres"),
            string.Join(" · ", new[] { A("firma_telefon") is { Length: > 0 } tel ? "Tel: " + Tr.TelefonBicim(tel) : "", A("firma_eposta") }.Where(x => x.Length > 0)),
            string.Join(" · ", new[] { A("firma_vergi_dairesi") is { Length: > 0 } vd ? vd + " V.D." : "", A("firma_vergi_no") is { Length: > 0 } vn ? "VKN " + vn : "" }.Where(x => x.Length > 0)),
        }.Where(x => x.Length > 0);
        string baslik = BelgeBicim.Duz(belge.Baslik);
        var html = $"<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>{baslik}</title>\n<style>\n{Stil}\n</style>\n</head>\n<body>\n"
            + $"<header><div class=\"firma\">{string.Join("<br>", firma)}</div><div class=\"tarih\">{Tr.TarihBicim(Tr.Bugun())}</div></header>\n"
            + $"<h1>{baslik}</h1>\n{b.Govde}</body>\n</html>\n";
        var yol = Path.Combine(Directory.CreateTempSubdirectory("cy-belge-").FullName, sablon + "-" + id + ".html");
        File.WriteAllText(yol, html, new UTF8Encoding(false));
        return yol;
    }
}
