// Stand-in for the missing CY framework: document content (blocks written as HTML), text markup and its parts.
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;
using QRCoder;

namespace CY.Belge;

public enum Hiza { Sol, Sag, Orta, IkiYana }

public sealed record Imza(string Baslik, string? Ad, string? AltYazi = null);

public sealed record KutuIcerigi(string Baslik, string[] Satirlar);

public static class BelgeBicim
{
    /// <summary>Escapes user text so that "*" and "\" print as they are and are not read as markup.</summary>
    public static string Kacis(string metin) => metin.Replace("\\", "\\\\").Replace("*", "\\*");

    // Markup to HTML: **bold**, \n line breaks, backslash escapes; everything else is HTML-escaped.
    internal static string Html(string? metin)
    {
        var m = metin ?? "";
        var sb = new StringBuilder();
        bool kalin = false;
        for (int i = 0; i < m.Length; i++)
        {
            char c = m[i];
            if (c == '\\' && i + 1 < m.Length && m[i + 1] is '\\' or '*') sb.Append(m[++i]);
            else if (c == '*' && i + 1 < m.Length && m[i + 1] == '*') { sb.Append(kalin ? "</b>" : "<b>"); kalin = !kalin; i++; }
            else if (c == '\n') sb.Append("<br>");
            else if (c != '\r') sb.Append(Kod(c));
        }
        if (kalin) sb.Append("</b>");
        return sb.ToString();
    }

    internal static string Duz(string? metin) => string.Concat((metin ?? "").Where(c => c != '\r').Select(c => c == '\n' ? "<br>" : Kod(c)));

    private static string Kod(char c) => c switch { '&' => "&amp;", '<' => "&lt;", '>' => "&gt;", '"' => "&quot;", _ => c.ToString() };
}

public class BelgeIcerigi
{
    internal readonly StringBuilder Govde = new();

    private static string M(string? s) => BelgeBicim.Html(s);
    private static string D(string? s) => BelgeBicim.Duz(s);
    private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    private static string H(Hiza h) => h switch { Hiza.Sag => "right", Hiza.Orta => "center", Hiza.IkiYana => "justify", _ => "left" };

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol, bool kucuk = false, float? punto = null) =>
        Govde.Append($"<p{(kucuk ? " class=\"kucuk\"" : "")} style=\"text-align:{H(hiza)}{(punto is { } p ? ";font-size:" + F(p) + "pt" : "")}\">{M(metin)}</p>\n");

    public void Bolum(string baslik) => Govde.Append($"<h2>{D(baslik)}</h2>\n");

    public void Not(string metin) => Govde.Append($"<p class=\"not\">{M(metin)}</p>\n");

    public void BilgiKutusu(string metin) => Govde.Append($"<div class=\"bilgi\">{M(metin)}</div>\n");

    public void Cizgi() => Govde.Append("<hr>\n");

    public void UzunMetin(string baslik, string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return;
        Govde.Append($"<h3>{D(baslik)}</h3>\n<div class=\"uzun\">{M(metin)}</div>\n");
    }

    public void Kutu(string baslik, string[] satirlar) => Kutular(new KutuIcerigi(baslik, satirlar));

    public void Kutular(params KutuIcerigi[] kutular)
    {
        Govde.Append("<div class=\"kutular\">");
        foreach (var k in kutular)
            Govde.Append($"<div class=\"kutu\"><div class=\"kb\">{D(k.Baslik)}</div>{string.Join("<br>", k.Satirlar.Select(M))}</div>");
        Govde.Append("</div>\n");
    }

    public void TanimTablosu((string Ad, string Deger)[] ciftler, int sutunSayisi)
    {
        Govde.Append("<table class=\"tanim\">");
        for (int i = 0; i < ciftler.Length; i += sutunSayisi)
        {
            Govde.Append("<tr>");
            for (int j = i; j < i + sutunSayisi; j++)
                Govde.Append(j < ciftler.Length ? $"<th>{M(ciftler[j].Ad)}</th><td>{M(ciftler[j].Deger)}</td>" : "<th></th><td></td>");
            Govde.Append("</tr>");
        }
        Govde.Append("</table>\n");
    }

    /// <summary>hizalar: right-aligned columns; ortalar: centred columns; satirYuksekligi: row height in pt (checklists).</summary>
    public void Tablo(string[] basliklar, IEnumerable<IReadOnlyList<string>> satirlar, int[]? hizalar = null, string[]? toplamSatir = null,
        int[]? ortalar = null, float? satirYuksekligi = null)
    {
        string S(int i) => hizalar?.Contains(i) == true ? " class=\"sag\"" : ortalar?.Contains(i) == true ? " class=\"orta\"" : "";
        string Satir(IReadOnlyList<string> s, string tr) => tr + string.Concat(s.Select((x, i) => $"<td{S(i)}>{M(x)}</td>")) + "</tr>";
        Govde.Append("<table class=\"tablo\"><thead><tr>").Append(string.Concat(basliklar.Select((x, i) => $"<th{S(i)}>{D(x)}</th>"))).Append("</tr></thead><tbody>");
        int n = 0;
        foreach (var s in satirlar)
        {
            Govde.Append(Satir(s, satirYuksekligi is { } y ? $"<tr style=\"height:{F(y)}pt\">" : "<tr>"));
            n++;
        }
        if (n == 0) Govde.Append($"<tr><td class=\"bos\" colspan=\"{basliklar.Length}\">—</td></tr>");
        Govde.Append("</tbody>");
        if (toplamSatir != null) Govde.Append("<tfoot>").Append(Satir(toplamSatir, "<tr>")).Append("</tfoot>");
        Govde.Append("</table>\n");
    }

    public void Toplamlar(IEnumerable<(string Ad, string Deger)> satirlar)
    {
        Govde.Append("<table class=\"toplamlar\">");
        foreach (var (ad, deger) in satirlar) Govde.Append($"<tr><th>{M(ad)}</th><td>{M(deger)}</td></tr>");
        Govde.Append("</table>\n");
    }

    public void Toplamlar(IEnumerable<(string Ad, decimal Tutar)> satirlar, string paraSembolu) =>
        Toplamlar(satirlar.Select(s => (s.Ad, Tr.ParaBicim(s.Tutar, paraSembolu))));

    public void Imzalar(params Imza[] imzalar)
    {
        Govde.Append("<table class=\"imzalar\"><tr>");
        foreach (var i in imzalar)
            Govde.Append($"<td><div class=\"ib\">{D(i.Baslik)}</div><div class=\"ia\">{D(i.Ad)}</div><div class=\"ic\"></div><div class=\"iy\">{D(i.AltYazi)}</div></td>");
        Govde.Append("</tr></table>\n");
    }

    public void Imzalar(string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b, null)).ToArray());

    /// <summary>genislik and yukseklik in pt; the image is embedded as a data URI.</summary>
    public void Gorsel(string dosyaYolu, float genislik, float? yukseklik, Hiza hiza)
    {
        string tur = Path.GetExtension(dosyaYolu).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", ".bmp" => "image/bmp", ".svg" => "image/svg+xml", _ => "image/png",
        };
        Govde.Append($"<div style=\"text-align:{H(hiza)}\"><img src=\"data:{tur};base64,{Convert.ToBase64String(File.ReadAllBytes(dosyaYolu))}\" style=\"width:{F(genislik)}pt{(yukseklik is { } y ? ";height:" + F(y) + "pt" : "")}\"></div>\n");
    }

    /// <summary>QR code of icerik as an inline SVG, boyut pt wide.</summary>
    public void Karekod(string icerik, float boyut, Hiza hiza)
    {
        using var gen = new QRCodeGenerator();
        using var veri = gen.CreateQrCode(icerik, QRCodeGenerator.ECCLevel.M);
        var m = veri.ModuleMatrix;
        var yol = new StringBuilder();
        for (int y = 0; y < m.Count; y++)
            for (int x = 0, n; x < m[y].Length; x += n + 1)
            {
                for (n = 0; x + n < m[y].Length && m[y][x + n]; n++) { }
                if (n > 0) yol.Append($"M{x} {y}h{n}v1h-{n}z");
            }
        Govde.Append($"<div style=\"text-align:{H(hiza)}\"><svg class=\"karekod\" viewBox=\"0 0 {m.Count} {m.Count}\" width=\"{F(boyut)}pt\" height=\"{F(boyut)}pt\" shape-rendering=\"crispEdges\"><title>{D(icerik)}</title><path d=\"{yol}\"/></svg></div>\n");
    }

    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        BelgeIcerigi a = new(), b = new();
        sol(a);
        sag(b);
        Govde.Append($"<div class=\"iki\"><div>{a.Govde}</div><div>{b.Govde}</div></div>\n");
    }
}
