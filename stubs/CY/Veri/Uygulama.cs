// Stand-in for the missing CY framework: the application (database, schema, records, settings, session).
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public sealed partial class Uygulama : IDisposable
{
    private readonly Sema sema;
    private readonly string dosyaKlasoru;
    private int sessiz;

    public Uygulama(string dosyaYolu, Davranis davranis)
    {
        Davranis = davranis;
        sema = Sema.Yukle();
        var tam = Path.GetFullPath(dosyaYolu);
        Directory.CreateDirectory(Path.GetDirectoryName(tam)!);
        dosyaKlasoru = Path.Combine(Path.GetDirectoryName(tam)!, Path.GetFileNameWithoutExtension(tam) + "_dosyalar");
        var baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tam, Pooling = false }.ToString());
        baglanti.Open();
        // The schema formulas round the decimal value half away from zero, as the sector does, not the binary REAL.
        baglanti.CreateFunction("ROUND", (double? x, long n) => x is { } d ? (double?)Math.Round(Cevir.Sayi(d), (int)n, MidpointRounding.AwayFromZero) : null);
        Db = new Db(baglanti);
        Kimlik = new Kimlik(sema);
        Db.Sorgu("PRAGMA journal_mode = WAL");
        Db.Sorgu("PRAGMA synchronous = NORMAL");
        Db.Islem(() =>
        {
            foreach (var sql in sema.Olustur()) Db.Sorgu(sql);
            if (sema.Tablolar.ContainsKey("sistem_kullanici") && Db.DegerTam("SELECT COUNT(*) FROM `sistem_kullanici`") == 0)
                Kaydet("sistem_kullanici", new Kayit { ["ad_soyad"] = "Yönetici", ["kullanici_adi"] = "yonetici", ["rol"] = "yonetici", ["aktif"] = 1 },
                    kayitSec: KaydetSecenek.SessizSecenek);
        });
    }

    public Davranis Davranis { get; }

    /// <summary>Closes the database.</summary>
    public void Dispose() => Db.Kapat();
    public Db Db { get; }
    public Kimlik Kimlik { get; }

    public IReadOnlyList<string> Tablolar => sema.Sira;

    public IReadOnlyDictionary<string, (string Tablo, string Baslik)> Belgeler => sema.Belgeler;

    public VarlikBilgisi Varlik(string tablo) =>
        sema.Tablolar.TryGetValue(tablo, out var v) ? v : throw new Hata("Bilinmeyen tablo: " + tablo);

    // ------------------------------------------------------------ reading

    public Kayit? Bul(string tablo, long id)
    {
        if (id <= 0) return null;
        var k = Db.Oku($"SELECT * FROM `{tablo}` WHERE `id` = ?", [id], 1).FirstOrDefault();
        return k == null ? null : Sanallar(tablo, k);
    }

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? sirala = null, int limit = 0)
    {
        var p = new List<object?>();
        var sql = $"SELECT * FROM `{tablo}` WHERE {(kosul ?? new Kosul()).Sql(p)} ORDER BY {(string.IsNullOrWhiteSpace(sirala) ? "`id`" : sirala)}";
        if (limit > 0) { sql += " LIMIT ?"; p.Add(limit); }
        return Db.Oku(sql, [.. p], 0).Select(k => Sanallar(tablo, k)).ToList();
    }

    public List<Kayit> Kalemler(string tablo, long ustId)
    {
        var (kt, fk) = Kalem(tablo);
        return Db.Oku($"SELECT * FROM `{kt}` WHERE `{fk}` = ? ORDER BY `id`", [ustId], 0).Select(k => Sanallar(kt, k)).ToList();
    }

    public long Say(string tablo, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return Db.DegerTam($"SELECT COUNT(*) FROM `{tablo}` WHERE {(kosul ?? new Kosul()).Sql(p)}", [.. p]);
    }

    public string Goster(string tablo, string alan, object? deger)
    {
        var m = Cevir.Metin(deger);
        // The audit log's action codes are labelled by what the sector registers with IslemAdi.
        if (tablo == "sistem_kayit" && alan == "islem") return Davranis.IslemAdlari.GetValueOrDefault(m, m);
        if (!sema.Tablolar.TryGetValue(tablo, out var v)) return m;
        foreach (var (a, e) in v.Alan(alan).Secenekler) if (a == m) return e;
        return m;
    }

    public string GorunumAdi(string tablo, long id)
    {
        var k = Db.Satir($"SELECT * FROM `{tablo}` WHERE `id` = ?", id);
        if (k == null) return string.Empty;
        var sablon = sema.Tablolar.GetValueOrDefault(tablo)?.AdSablonu;
        var ad = sablon == null ? "" : Regex.Replace(SablonRegex().Replace(sablon, m => k.Metin(m.Groups[1].Value)), @"\s+", " ").Trim(' ', '-', '·', ',');
        return ad.Length > 0 ? ad : (sema.Tablolar.GetValueOrDefault(tablo)?.Etiket ?? tablo) + " #" + id;
    }

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex SablonRegex();

    private Kayit Sanallar(string tablo, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(tablo, out var l))
            foreach (var (alan, hesap) in l) k[alan] = hesap(k, this);
        return k;
    }

    private (string Tablo, string Fk) Kalem(string tablo)
    {
        var v = sema.Tablolar.GetValueOrDefault(tablo);
        return (v?.KalemTablosu ?? tablo + "_kalem", v?.KalemFk ?? tablo + "_id");
    }

    // ------------------------------------------------------------ writing

    /// <summary>
    /// Insert (no id) or update (id): defaults, KaydetOnce, the row, its lines (when given, as the
    /// new line set), schema formulas, KaydetSonra; all in one transaction.
    /// </summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? kayitSec = null)
    {
        if (kayitSec?.Sessiz == true) sessiz++;
        try { return Db.Islem(() => KaydetIc(tablo, kayit, id is > 0 ? id.Value : 0, kalemler?.ToList())); }
        finally { if (kayitSec?.Sessiz == true) sessiz--; }
    }

    private long KaydetIc(string tablo, Kayit kayit, long id, List<Kayit>? kalemler)
    {
        var (kt, fk) = Kalem(tablo);
        Kayit? eski = null;
        Kayit k;
        if (id > 0)
        {
            eski = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
            k = eski.Kopya().Birlestir(kayit);
            k["id"] = id;
        }
        else
        {
            k = kayit;
            k.Remove("id");
            Varsayilanlar(tablo, k);
        }
        if (kalemler != null)
        {
            // A line with an id is its stored row under the sent fields; a line without one gets the defaults.
            var kayitli = id > 0 ? Db.Oku($"SELECT * FROM `{kt}` WHERE `{fk}` = ?", [id], 0).ToDictionary(s => s.Id) : new();
            foreach (var s in kalemler)
                if (s.Id > 0 && kayitli.TryGetValue(s.Id, out var es)) { foreach (var (a, d) in es) if (!s.ContainsKey(a)) s[a] = d; }
                else Varsayilanlar(kt, s);
        }

        if (Davranis.KaydetOnceler.TryGetValue(tablo, out var onceler))
            foreach (var fn in onceler) k = fn(k, eski, this, kalemler);
        if (eski != null) k["id"] = id;

        if (eski == null) id = SatirEkle(tablo, k);
        else SatirGuncelle(tablo, k, kayit, eski);

        if (kalemler != null)
        {
            var mevcut = Db.KolonTam($"SELECT `id` FROM `{kt}` WHERE `{fk}` = ?", id).ToHashSet();
            var kalan = new HashSet<long>();
            for (var i = 0; i < kalemler.Count; i++)
            {
                var s = kalemler[i];
                s[fk] = id;
                if (s.Id > 0 && mevcut.Contains(s.Id))
                {
                    kalan.Add(s.Id);
                    s["guncelleme"] = Tr.Simdi();
                    Db.Guncelle(kt, s, s.Id);
                    continue;
                }
                s.Remove("id");
                Varsayilanlar(kt, s);
                if (Davranis.KaydetOnceler.TryGetValue(kt, out var ko))
                    foreach (var fn in ko) kalemler[i] = s = fn(s, null, this, null);
                SatirEkle(kt, s);
            }
            foreach (var sil in mevcut.Where(x => !kalan.Contains(x)))
                Db.Sorgu($"DELETE FROM `{kt}` WHERE `id` = ?", sil);
        }

        if (sema.Tablolar.TryGetValue(kt, out var kv) && kv.Alanlar.Any(a => a.Formul != null) && Db.Kolonlar(kt).Contains(fk))
        {
            foreach (var a in kv.Alanlar.Where(a => a.Formul != null))
                Db.Sorgu($"UPDATE `{kt}` SET `{a.Ad}` = ({a.Formul}) WHERE `{fk}` = ?", id);
            if (kalemler != null) foreach (var s in kalemler) FormulleriOku(kt, s);
        }
        if (sema.Tablolar.TryGetValue(tablo, out var v) && v.Alanlar.Any(a => a.Formul != null))
        {
            foreach (var a in v.Alanlar.Where(a => a.Formul != null))
                Db.Sorgu($"UPDATE `{tablo}` SET `{a.Ad}` = ({a.Formul}) WHERE `id` = ?", id);
            FormulleriOku(tablo, k);
        }

        if (Davranis.KaydetSonralar.TryGetValue(tablo, out var sonralar))
            foreach (var fn in sonralar) fn(k, eski, this, kalemler);
        return id;
    }

    /// <summary>Absent (or null) fields get the registered Varsayilan value, else the schema default.</summary>
    private void Varsayilanlar(string tablo, Kayit k)
    {
        if (Davranis.Varsayilanlar.TryGetValue(tablo, out var l))
            foreach (var (alan, deger) in l)
                if (k[alan] is null) k[alan] = deger(this);
        if (sema.Tablolar.TryGetValue(tablo, out var v))
            foreach (var a in v.Alanlar)
                if (a.Varsayilan != null && k[a.Ad] is null) k[a.Ad] = a.Varsayilan;
    }

    private long SatirEkle(string tablo, Kayit k)
    {
        var simdi = Tr.Simdi();
        if (Cevir.Bos(k["olusturma"])) k["olusturma"] = simdi;
        k["guncelleme"] = simdi;
        if (Cevir.Bos(k["kaydeden"]) && Kimlik.Kullanici != null) k["kaydeden"] = Kimlik.Kullanici.Id;
        if (sema.Tablolar.GetValueOrDefault(tablo) is { NoAlan: { } no, NoOnek: { } onek } && Cevir.Bos(k[no]))
        {
            var on = onek + "-" + Saat.Simdi.Year + "-";
            var son = Db.DegerTam($"SELECT MAX(CAST(substr(`{no}`, ?) AS INTEGER)) FROM `{tablo}` WHERE `{no}` LIKE ?", on.Length + 1, on + "%");
            k[no] = on + (son + 1).ToString("0000");
        }
        var kolonlar = Db.Kolonlar(tablo);
        var id = Db.Ekle(tablo, k.Where(x => x.Key != "id" && kolonlar.Contains(x.Key)).Select(x => (x.Key, x.Value)));
        k["id"] = id;
        return id;
    }

    /// <summary>Writes the incoming fields and every field a hook changed.</summary>
    private void SatirGuncelle(string tablo, Kayit k, Kayit gelen, Kayit eski)
    {
        k["guncelleme"] = Tr.Simdi();
        var yaz = new Kayit();
        foreach (var (a, d) in k)
            if (a == "guncelleme" || gelen.ContainsKey(a) || !eski.ContainsKey(a) || Cevir.Metin(eski[a]) != Cevir.Metin(d) || (eski[a] is null) != (d is null))
                yaz[a] = d;
        Db.Guncelle(tablo, yaz, k.Id);
    }

    private void FormulleriOku(string tablo, Kayit k)
    {
        var alanlar = sema.Tablolar[tablo].Alanlar.Where(a => a.Formul != null).Select(a => a.Ad).ToList();
        if (k.Id <= 0 || alanlar.Count == 0) return;
        if (Db.Oku($"SELECT {string.Join(", ", alanlar.Select(a => $"`{a}`"))} FROM `{tablo}` WHERE `id` = ?", [k.Id], 1).FirstOrDefault() is { } r)
            foreach (var (a, d) in r) k[a] = d;
    }

    public void Sil(string tablo, long id) => Db.Islem(() =>
    {
        var k = Bul(tablo, id) ?? throw new Hata("Kayıt bulunamadı: " + tablo + " #" + id);
        if (Davranis.SilOnceler.TryGetValue(tablo, out var onceler)) foreach (var fn in onceler) fn(k, this);
        var (kt, fk) = Kalem(tablo);
        if (sema.Tablolar.ContainsKey(kt) && Db.Kolonlar(kt).Contains(fk)) Db.Sorgu($"DELETE FROM `{kt}` WHERE `{fk}` = ?", id);
        Db.Sorgu($"DELETE FROM `{tablo}` WHERE `id` = ?", id);
        if (Davranis.SilSonralar.TryGetValue(tablo, out var sonralar)) foreach (var fn in sonralar) fn(k, this);
    });

    // ------------------------------------------------------------ log, notifications, settings, users, files

    public void KayitEkle(string islem, string? varlik = null, long kayitId = 0, string? data = null) =>
        Db.Ekle("sistem_kayit", [("islem", islem), ("varlik", varlik), ("kayit_id", kayitId), ("data", data),
            ("kullanici_id", Kimlik.Kullanici?.Id), ("zaman", Tr.Simdi()), ("olusturma", Tr.Simdi())]);

    public void Bildir(string tur, string mesaj)
    {
        if (sessiz == 0) Db.Ekle("sistem_bildirim", [("tur", tur), ("mesaj", mesaj), ("zaman", Tr.Simdi()), ("olusturma", Tr.Simdi())]);
    }

    /// <summary>Takes the stored notifications (oldest first) and removes them.</summary>
    public List<Kayit> BildirimleriAl()
    {
        var l = Db.Satirlar("SELECT * FROM `sistem_bildirim` ORDER BY `id`");
        if (l.Count > 0) Db.Sorgu("DELETE FROM `sistem_bildirim` WHERE `id` <= ?", l[^1].Id);
        return l;
    }

    public object? Ayar(string anahtar, object? varsayilan = null) =>
        Db.Satir("SELECT `deger` FROM `sistem_ayar` WHERE `anahtar` = ? ORDER BY `id` DESC LIMIT 1", anahtar) is { } r ? r["deger"] : varsayilan;

    public void AyarYaz(string anahtar, object? deger) => Db.Islem(() =>
    {
        var d = deger is null ? null : Cevir.Metin(deger);
        if (Db.Sorgu("UPDATE `sistem_ayar` SET `deger` = ?, `guncelleme` = ? WHERE `anahtar` = ?", d, Tr.Simdi(), anahtar) == 0)
            Db.Ekle("sistem_ayar", [("anahtar", anahtar), ("deger", d), ("olusturma", Tr.Simdi())]);
    });

    /// <summary>Sector settings are stored with the prefix "sektor_".</summary>
    public string SektorAyarMetin(string anahtar, string varsayilan = "") =>
        Ayar("sektor_" + anahtar) is { } v ? Cevir.Metin(v) : varsayilan;

    public void FirmaKaydet(Dictionary<string, object?> bilgiler) => Db.Islem(() =>
    {
        foreach (var (a, d) in bilgiler) AyarYaz(a, d);
    });

    /// <summary>Creates a login user; kullanici_adi is the part of the e-mail before '@'.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol, string telefon) =>
        Kaydet("sistem_kullanici", new Kayit
        {
            ["ad_soyad"] = adSoyad, ["kullanici_adi"] = eposta.Split('@')[0], ["eposta"] = eposta,
            ["sifre"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sifre))), ["rol"] = rol, ["telefon"] = telefon, ["aktif"] = 1,
        }, kayitSec: KaydetSecenek.SessizSecenek);

    public string KullaniciAdi(long kullaniciId) =>
        Db.Satir("SELECT `ad_soyad`, `kullanici_adi` FROM `sistem_kullanici` WHERE `id` = ?", kullaniciId) is { } u
            ? u.MetinVeyaNull("ad_soyad") ?? u.Metin("kullanici_adi") : string.Empty;

    /// <summary>Absolute path of a stored file reference (relative to the folder next to the database).</summary>
    public string? DosyaYolu(string dosyaRef) =>
        string.IsNullOrWhiteSpace(dosyaRef) ? null : Path.IsPathRooted(dosyaRef) ? dosyaRef : Path.Combine(dosyaKlasoru, dosyaRef);

    /// <summary>Copies a file into storage under klasor and returns its reference.</summary>
    public string DosyaKaydet(string kaynakYol, string klasor)
    {
        var ad = Guid.NewGuid().ToString("N") + Path.GetExtension(kaynakYol);
        Directory.CreateDirectory(Path.Combine(dosyaKlasoru, klasor));
        File.Copy(kaynakYol, Path.Combine(dosyaKlasoru, klasor, ad));
        return klasor + "/" + ad;
    }

    /// <summary>Test assertion: fails the current test. Deliberately not a Hata (a Hata means "blocked").</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException(mesaj);
    }
}
