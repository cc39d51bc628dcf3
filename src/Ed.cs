/*
 * Validation and bookkeeping rules for a rental business's records: customers, payments, deposits,
 * rentals, products, sets, equipment units and damage/loss entries. The methods ending in "Once"
 * take a record about to be saved, plus its stored version or null for a new one. They normalise
 * and fill derived fields, throw DogrulamaHatasi or Hata to stop the save, and return the same
 * record. Other methods act after or outside a save: they refresh rental finances, settle deposits
 * against damages inside a database transaction, compute profitability, close rentals, and keep
 * serial-tracked stock counts in line with the unit table. Damage amounts are stored net of VAT,
 * and the hasar_kdv_orani setting (default 20) is added wherever a gross figure is needed.
 */
using CY.Veri;

namespace RaldaRix;

/// <summary>
/// Girdi ve değer nesnesi kuralları.
/// </summary>
public static partial class Ed
{
    public const string SonsuzTarih = "9999-12-31";

    /// <summary>
    /// ThreadStatic gives each thread its own dictionary, and it starts null on every thread.
    /// </summary>
    [System.ThreadStatic] private static Dictionary<string, int>? _bayrak;

    /// <summary>Müsteri kaydet öncesi (yeni kaydetme için `eski` null).</summary>
    public static Kayit MusteriOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        k["unvan"] = Metin(k["unvan"]);
        // A reason is required only when the customer is being put on the blacklist; an empty
        // reason is accepted when the flag is off.
        if (k.Bool("kara_liste") && Cevir.Bos(k["kara_liste_nedeni"]))
        {
            throw new DogrulamaHatasi("kara_liste_nedeni", "Kara liste nedenini yazın.");
        }

        decimal iskonto = k.Ondalik("iskonto_orani");
        // Both ends are allowed, so 0 and 100 pass while -1 or 100.5 are rejected.
        if (iskonto < 0 || iskonto > 100)
        {
            throw new DogrulamaHatasi("iskonto_orani", "İskonto %0–100 arasında olmalı.");
        }

        // Logged only on updates, and only when the flag actually flips. A customer created
        // already blacklisted gets no log entry. The reason appears in the text only when the
        // customer is added to the list.
        if (eski != null && k.Bool("kara_liste") != eski.Bool("kara_liste"))
        {
            app.KayitEkle(
                "kara_liste",
                "musteri",
                eski.Id,
                k.Metin("unvan") + (k.Bool("kara_liste") ? " kara listeye alındı: " + k.Metin("kara_liste_nedeni") : " kara listeden çıkarıldı"));
        }

        return k;
    }

    /// <summary>Açık bakiye: opsiyon ve iptal dışındaki kiralamaların kalan tutarları toplamı.</summary>
    public static decimal MusteriBakiye(Uygulama app, long musteriId, long haricKiralama = 0)
        => app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `kiralama` WHERE `musteri_id` = ? AND `durum` NOT IN ('opsiyon','iptal') AND `id` != ?", musteriId, haricKiralama);

    /// <summary>Tahsilat / ödeme kaydetmeden önce doğrulama + cari çözümü.</summary>
    public static Kayit TahsilatOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        string tur = k.Metin("tur");
        // Sales users may record only kapora. Sistem skips this role check.
        if (!Sistem && RolMu(app, "satis") && tur != "kapora")
        {
            throw new Hata("Satış temsilcisi yalnızca kapora tahsilatı girebilir.");
        }

        // yon is always recomputed, so a value sent in is kept only when tur is "diger" and the
        // value is "cikis". Types in CikisTurleri become "cikis", and every other type is forced
        // to "giris".
        k["yon"] = CikisTurleri.Contains(tur)
            ? "cikis"
            : tur == "diger" && k.Metin("yon") == "cikis" ? "cikis" : "giris";

        if (tur == "alt_kiralama_odemesi" && Cevir.Bos(k["alt_kiralama_id"]))
        {
            throw new DogrulamaHatasi("alt_kiralama_id", "Alt kiralama ödemesinde alt kiralama kaydını seçin.");
        }

        // A payment tied to a damage record inherits that record's rental when no rental was
        // chosen, which the later cari lookup and rental requirement then use.
        Kayit? hk = Bul(app, "hasar_kayip", k["hasar_kayip_id"]);
        if (hk != null && Cevir.Bos(k["kiralama_id"]))
        {
            k["kiralama_id"] = hk["kiralama_id"];
        }

        // cari_id is filled only when empty: first from the rental's customer, otherwise from the
        // sub-rental's supplier.
        if (Cevir.Bos(k["cari_id"]))
        {
            Kayit? kr = Bul(app, "kiralama", k["kiralama_id"]);
            if (kr != null)
            {
                k["cari_id"] = kr["musteri_id"];
            }
            else
            {
                Kayit? ak = Bul(app, "alt_kiralama", k["alt_kiralama_id"]);
                if (ak != null)
                {
                    k["cari_id"] = ak["tedarikci_id"];
                }
            }
        }

        // For sub-rental payments, the supplier overrides any cari_id already present, including
        // one entered by hand.
        if (tur == "alt_kiralama_odemesi")
        {
            Kayit? ak = Bul(app, "alt_kiralama", k["alt_kiralama_id"]);
            if (ak != null)
            {
                k["cari_id"] = ak["tedarikci_id"];
            }
        }

        // The refund cap is the current deposit balance. When an existing refund is edited, its
        // stored amount is added back, so the edit is treated as replacing it. Example: balance
        // 300, stored refund 200, so the cap is 500.
        if (tur == "teminat_iade" && !Cevir.Bos(k["kiralama_id"]))
        {
            decimal bakiye = TeminatBakiye(app, "kiralama_id", k.Tam("kiralama_id"))
                + (eski != null && eski.Metin("tur") == "teminat_iade" ? eski.Ondalik("tutar") : 0);
            if (k.Ondalik("tutar") > bakiye)
            {
                throw new Hata("Teminat iadesi teminat bakiyesini (" + Para(bakiye) + ") aşamaz.");
            }
        }

        // This check runs after the fills above, so a rental taken from a damage record satisfies
        // it.
        if ((tur == "kapora" || tur == "ara_odeme" || tur == "bakiye" || tur == "teminat_alis" || tur == "teminat_iade")
            && Cevir.Bos(k["kiralama_id"]))
        {
            throw new DogrulamaHatasi("kiralama_id", "Bu tahsilat türünde kiralama seçin.");
        }

        string odeme = k.Metin("odeme_sekli");
        // A due date is kept only for cek and senet; any other payment form has it cleared.
        if (odeme != "cek" && odeme != "senet")
        {
            k["vade_tarihi"] = null;
        }

        return k;
    }

    /// <summary>
    /// Runs after a payment is saved. Both the new and the previous rental and sub-rental are
    /// refreshed, so moving a payment updates both sides. Zero ids are dropped, and Distinct avoids
    /// refreshing the same one twice.
    /// </summary>
    public static void TahsilatYansit(Uygulama app, Kayit k, Kayit? eski)
    {
        foreach (long krId in new[] { k.Tam("kiralama_id"), eski?.Tam("kiralama_id") ?? 0L }.Where(x => x > 0).Distinct())
        {
            KiralamaFinansYenile(app, krId);
        }
        foreach (long akId in new[] { k.Tam("alt_kiralama_id"), eski?.Tam("alt_kiralama_id") ?? 0L }.Where(x => x > 0).Distinct())
        {
            AltKiralamaFinansYenile(app, akId);
        }

        if (k.Tam("hasar_kayip_id") > 0)
        {
            Kayit? hk = app.Bul("hasar_kayip", k.Tam("hasar_kayip_id"));
            if (hk != null)
            {
                decimal odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `hasar_kayip_id` = ? AND `yon` = 'giris' AND `tur` = 'hasar_kayip_bedeli'", hk.Id);
                // The target includes VAT: musteri_bedeli 1000 at 20% gives 1200. The 0.01
                // tolerance lets 1199.99 in payments count as paid.
                decimal hedef = Yuvarla(hk.Ondalik("musteri_bedeli")
                    * (1 + AyarD(app, "hasar_kdv_orani", 20) / 100), 2);
                // Statuses are only ever moved forward to tahsil_edildi, never back. Records
                // already in a closing status are left alone.
                if (hedef > 0 && odenen >= hedef - 0.01m && hk.Metin("durum") is not ("tahsil_edildi" or "bulundu_iptal" or "vazgecildi"))
                {
                    SistemKaydet(app, "hasar_kayip", hk.Id, new Kayit { ["durum"] = "tahsil_edildi" });
                }
            }
        }
    }

    /// <summary>
    /// Splits the deposit balance between damages still to be charged and the amount to return to
    /// the customer.
    /// </summary>
    public static TeminatHesabi TeminatIadeHesapla(Uygulama app, long kiralamaId)
    {
        decimal bakiye = TeminatBakiye(app, "kiralama_id", kiralamaId);
        decimal kdv = AyarD(app, "hasar_kdv_orani", 20);
        // Only accepted or invoiced damages charged to the customer count, and only if no payment
        // of any kind is linked to them yet.
        List<Kayit> hasarlar = app.Db.Satirlar("SELECT * FROM `hasar_kayip` h WHERE h.`kiralama_id` = ? AND h.`musteriye_yansit` = 1 AND h.`durum` IN ('kabul','faturalandi') AND NOT EXISTS (SELECT 1 FROM `tahsilat` t WHERE t.`hasar_kayip_id` = h.`id`)", kiralamaId);
        decimal hasarToplam = Yuvarla(hasarlar.Sum(h => h.Ondalik("musteri_bedeli") * (1 + kdv / 100)), 2);

        // Example: balance 1000, damages 1200 gives offset 1000, refund 0, owed 200. Balance 1500
        // gives offset 1200, refund 300. A negative balance of -100 with no damages gives offset
        // 0, refund 0, owed 100.
        decimal mahsuptaEdilecek = Math.Min(hasarToplam, Math.Max(0, bakiye));
        decimal iadeEdilecek = Math.Max(0, bakiye - hasarToplam);
        decimal borcluHasar = bakiye - hasarToplam < 0 ? -(bakiye - hasarToplam) : 0;
        return new TeminatHesabi(bakiye, mahsuptaEdilecek, iadeEdilecek, borcluHasar, hasarlar);
    }

    public static void TeminatIadeYap(Uygulama app, long kiralamaId, bool mahsupEt, string odemeSekli = "havale_eft")
    {
        Kayit kr = app.Bul("kiralama", kiralamaId) ?? throw new Hata("Kiralama bulunamadı.");
        TeminatHesabi h = TeminatIadeHesapla(app, kiralamaId);
        // The split is computed before the transaction, and the call fails when nothing is held.
        if (h.Bakiye <= 0)
        {
            throw new Hata("Teminat bakiyesi yok.");
        }

        decimal kdv = AyarD(app, "hasar_kdv_orani", 20);
        // All payment records and log entries are written in one database transaction.
        app.Db.Islem(() =>
        {
            decimal kalanTeminat = h.Bakiye;
            if (mahsupEt)
            {
                // Damages are settled in query order. Each is rounded gross on its own, and the
                // last one may be covered only partly. Example: balance 1000, damages 600 and 720
                // gives 600, then 400, then the loop stops.
                foreach (Kayit hk in h.MahsupKayitlari)
                {
                    decimal ham = Yuvarla(hk.Ondalik("musteri_bedeli") * (1 + kdv / 100), 2);
                    decimal tutar = Math.Min(kalanTeminat, ham);
                    if (tutar <= 0)
                    {
                        break;
                    }

                    string aciklama = hk.Metin("kayit_no") + " teminattan mahsup";
                    SistemOlarak(() =>
                    {
                        // Each offset writes an equal pair: a deposit refund and a damage payment
                        // linked to the damage. Cash leaves the deposit and enters the damage with
                        // the same amount.
                        app.Kaydet("tahsilat", new Kayit
                        {
                            ["tarih"] = Tr.Bugun(),
                            ["cari_id"] = kr["musteri_id"],
                            ["kiralama_id"] = kiralamaId,
                            ["tur"] = "teminat_iade",
                            ["odeme_sekli"] = "havale_eft",
                            ["kasa_banka"] = "kasa",
                            ["tutar"] = tutar,
                            ["aciklama"] = aciklama,
                        });
                        app.Kaydet("tahsilat", new Kayit
                        {
                            ["tarih"] = Tr.Bugun(),
                            ["cari_id"] = kr["musteri_id"],
                            ["kiralama_id"] = kiralamaId,
                            ["hasar_kayip_id"] = hk.Id,
                            ["tur"] = "hasar_kayip_bedeli",
                            ["odeme_sekli"] = "havale_eft",
                            ["kasa_banka"] = "kasa",
                            ["tutar"] = tutar,
                            ["aciklama"] = aciklama,
                        });
                    });
                    kalanTeminat -= tutar;
                    app.KayitEkle("teminat_mahsup", "kiralama", kiralamaId, aciklama + " " + Para(tutar));
                }
            }

            // Whatever is left goes back through the caller's payment form to banka_1. Without
            // mahsupEt, this is the whole balance, even when damages are pending.
            if (kalanTeminat > 0)
            {
                SistemOlarak(() => app.Kaydet("tahsilat", new Kayit
                {
                    ["tarih"] = Tr.Bugun(),
                    ["cari_id"] = kr["musteri_id"],
                    ["kiralama_id"] = kiralamaId,
                    ["tur"] = "teminat_iade",
                    ["odeme_sekli"] = odemeSekli,
                    ["kasa_banka"] = "banka_1",
                    ["tutar"] = kalanTeminat,
                    ["aciklama"] = "Teminat iadesi",
                }));
            }
        });
    }

    public static Karlilik KiralamaKarliligi(Uygulama app, Kayit kr)
    {
        // The workday length is at least 1 hour so the wage division can't be by zero.
        decimal mesai = Math.Max(1, AyarD(app, "gunluk_mesai_saat", 9));
        decimal perso = 0, nakliye = 0;
        foreach (Kayit gp in app.Listele("gorev_plani", new Kosul { ["kiralama_id"] = kr.Id, ["durum !="] = "iptal" }))
        {
            decimal saat = gp.Ondalik("mesai_saat");
            // Crew comes from the plan's line items plus the team leader. Distinct pays a leader
            // who is also listed as crew only once.
            List<long> ids = app.Kalemler("gorev_plani", gp.Id).Select(e => e.Tam("personel_id")).ToList();
            if (!Cevir.Bos(gp["ekip_lideri_id"]))
            {
                ids.Add(gp.Tam("ekip_lideri_id"));
            }

            foreach (long pid in ids.Distinct())
            {
                Kayit? p = app.Bul("personel", pid);
                if (p != null)
                {
                    // Example: daily wage 900, 11 hours, 9-hour workday gives 900×11/9 = 1100,
                    // plus 2 overtime hours × saatlik_fazla_mesai. Missing personnel rows add
                    // nothing.
                    perso += p.Ondalik("gunluk_ucret") * saat / mesai + Math.Max(0, saat - mesai) * p.Ondalik("saatlik_fazla_mesai");
                }
            }

            Kayit? arac = Bul(app, "arac", gp["arac_id"]);
            // Transport cost needs a positive starting odometer reading and an end reading above
            // it.
            if (arac != null && gp.Tam("km_bitis") > gp.Tam("km_baslangic") && gp.Tam("km_baslangic") > 0)
            {
                nakliye += (gp.Tam("km_bitis") - gp.Tam("km_baslangic")) * arac.Ondalik("km_maliyeti");
            }
        }

        // Damage income is net of VAT, from damages charged to the customer that aren't waived or
        // found.
        decimal hasarGelir = app.Db.DegerOndalik("SELECT COALESCE(SUM(`musteri_bedeli`),0) FROM `hasar_kayip` WHERE `kiralama_id` = ? AND `musteriye_yansit` = 1 AND `durum` NOT IN ('vazgecildi','bulundu_iptal')", kr.Id);
        // Maintenance counts as a cost unless its linked damage is charged to the customer and
        // still active.
        decimal bakim = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(b.`maliyet`),0) FROM `bakim` b LEFT JOIN `hasar_kayip` h ON h.`id` = b.`hasar_kayip_id` WHERE b.`kiralama_id` = ? AND b.`durum` != 'iptal' "
            + "AND (h.`id` IS NULL OR h.`musteriye_yansit` = 0 OR h.`durum` IN ('vazgecildi','bulundu_iptal'))",
            kr.Id);
        // Revenue is the grand total minus VAT. Each figure is rounded to 2 places in the order
        // revenue, damage income, sub-rental, personnel, transport, maintenance.
        return new Karlilik(
            Yuvarla(kr.Ondalik("genel_toplam") - kr.Ondalik("kdv_tutari"), 2),
            Yuvarla(hasarGelir, 2),
            Yuvarla(kr.Ondalik("alt_kiralama_maliyeti"), 2),
            Yuvarla(perso, 2),
            Yuvarla(nakliye, 2),
            Yuvarla(bakim, 2));
    }

    /// <summary>Kiralama kapat.</summary>
    public static void KiralamaKapat(Uygulama app, long kiralamaId, bool kayipOnay)
    {
        Kayit kr = app.Bul("kiralama", kiralamaId) ?? throw new Hata("Kiralama bulunamadı.");
        if (kr.Metin("durum") != "donus_tamam")
        {
            throw new Hata("Yalnızca dönüşü tamamlanan kiralama kapatılabilir.");
        }

        // Losses not yet deducted from stock and not found, plus the candidate units, both require
        // the confirmation flag and an authorised user.
        List<Kayit> kayiplar = app.Listele("hasar_kayip", new Kosul { ["kiralama_id"] = kiralamaId, ["tur"] = "kayip", ["durum !="] = "bulundu_iptal", ["stok_dusuldu"] = 0 });
        List<Kayit> aday = KayipAdaylari(app, kiralamaId);
        if ((kayiplar.Count > 0 || aday.Count > 0) && !kayipOnay)
        {
            throw new Hata("Kayıp kayıtları var; kapanış için kayıp onayı gerekli.");
        }

        if ((kayiplar.Count > 0 || aday.Count > 0) && !Yetkili(app))
        {
            throw new Hata("Kayıp onayını yalnızca yönetici verebilir.");
        }

        app.Db.Islem(() =>
        {
            foreach (Kayit k in kayiplar)
            {
                StokDus(app, k);
            }

            // Candidates are fetched again inside the transaction rather than reusing the earlier
            // list. Each marked unit recomputes its product's serial stock.
            foreach (Kayit bir in KayipAdaylari(app, kiralamaId))
            {
                app.Db.Guncelle("ekipman_birim", new Kayit { ["durum"] = "kayip", ["guncelleme"] = Tr.Simdi() }, bir.Id);
                SeriStokYenile(app, bir.Tam("urun_id"));
                app.KayitEkle("kayip_onay", "ekipman_birim", bir.Id, bir.Metin("barkod") + " dönmedi; kayıp olarak işaretlendi");
            }

            var degisim = new Kayit { ["durum"] = "kapandi" };
            // Only an empty or hazir_degil e-document state moves to aktarima_hazir; other states
            // are kept.
            if (kr.Metin("e_belge_durumu") is "" or "hazir_degil")
            {
                degisim["e_belge_durumu"] = "aktarima_hazir";
            }

            SistemKaydet(app, "kiralama", kiralamaId, degisim);
            KiralamaFinansYenile(app, kiralamaId);
            // kalan is read again after the finance refresh, because kr still holds the value from
            // before closing.
            app.KayitEkle("kiralama_kapandi", "kiralama", kiralamaId, kr.Metin("kiralama_no") + " kapatıldı; kalan " + Para(app.Bul("kiralama", kiralamaId)!.Ondalik("kalan")));
        });
    }

    public static Kayit UrunOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Prices may be zero but not negative.
        k["kod"] = Tr.TrBuyuk(Metin(k["kod"]));
        foreach (string alan in new[] { "gunluk_fiyat", "ajans_fiyati", "min_kira_bedeli", "yenileme_bedeli", "alis_maliyeti" })
        {
            if (k.Ondalik(alan) < 0)
            {
                throw new DogrulamaHatasi(alan, "Negatif olamaz.");
            }
        }

        if (k.Tam("stok_adet") < 0)
        {
            throw new DogrulamaHatasi("stok_adet", "Stok adedi negatif olamaz.");
        }

        // On update, serial-tracked products ignore the entered stok_adet. It is replaced by the
        // count of owned single units that aren't lost, scrapped, sold or returned. New products
        // keep the typed value.
        if (k.Metin("takip_tipi") == "seri_no" && eski != null)
        {
            k["stok_adet"] = app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `urun_id` = ? AND `birim_tipi` = 'tekil' AND COALESCE(`sahip`,'kendi') = 'kendi' AND `durum` NOT IN ('kayip','hurda','satildi','tedarikciye_iade')", eski.Id);
        }

        if (eski != null && eski.Metin("takip_tipi") != k.Metin("takip_tipi")
            && app.Db.DegerTam("SELECT COUNT(*) FROM `stok_blok` WHERE `urun_id` = ? AND `aktif` = 1", eski.Id) > 0)
        {
            throw new Hata("Aktif bloğu olan ürünün takip tipi değiştirilemez.");
        }

        return k;
    }

    /// <summary>
    /// Deletion is blocked only while a unit is in the field, in maintenance or in cleaning; other
    /// unit states don't block it.
    /// </summary>
    public static void UrunSilOnce(Kayit k, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `urun_id` = ? AND `durum` IN ('sahada','bakimda','temizlikte')", k.Id) > 0)
        {
            throw new Hata("Sahada, bakımda ya da temizlikte birimi olan ürün silinemez.");
        }
    }

    /// <summary>Set paketi kaydet öncesi.</summary>
    public static Kayit SetOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // Items come from the argument when given, else from the stored set, else an empty list.
        List<Kayit> liste = kalemler ?? (eski != null ? app.Kalemler("set_paket", eski.Id) : []);
        if (liste.GroupBy(b => b.Tam("urun_id")).Any(g => g.Count() > 1))
        {
            throw new Hata("Aynı ürün sette iki kez yazılamaz; adedi artırın.");
        }

        k["kod"] = Tr.TrBuyuk(Metin(k["kod"]));
        // The fixed price is used only when the mode is sabit and the price is positive; otherwise
        // the price is computed from the items with the set discount.
        k["hesaplanan_gunluk_fiyat"] = k.Metin("fiyat_modu") == "sabit" && k.Ondalik("set_gunluk_fiyat") > 0
            ? k.Ondalik("set_gunluk_fiyat")
            : SetHesaplananFiyat(app, liste, k.Ondalik("set_iskonto_orani"));

        // Setup minutes add up adet × product kurulum_dk; for example 4×15 + 2×30 = 120. Items
        // with no product add nothing.
        long kurulumDk = 0;
        foreach (Kayit b in liste)
        {
            Kayit? u = Bul(app, "urun", b["urun_id"]);
            if (u != null)
            {
                kurulumDk += b.Tam("adet") * u.Tam("kurulum_dk");
            }
        }

        k["kurulum_dk"] = kurulumDk;
        // This runs after the derived fields are set, but throwing discards the save anyway.
        if (k.Metin("fiyat_modu") == "sabit" && k.Ondalik("set_gunluk_fiyat") <= 0)
        {
            throw new DogrulamaHatasi("set_gunluk_fiyat", "Sabit fiyatlı sette set günlük fiyatını girin.");
        }

        return k;
    }

    public static Kayit EkipmanOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        Kayit? u = Bul(app, "urun", k["urun_id"]);
        if (k.Metin("birim_tipi") == "konteyner")
        {
            if (k.Tam("icerik_adet") <= 0)
            {
                // A container without a count takes the product's istif_adet. If there is no
                // product or no positive value, the error below is raised.
                k["icerik_adet"] = u?.Tam("istif_adet") is > 0 ? u.Tam("istif_adet") : 0;
            }

            if (k.Tam("icerik_adet") <= 0)
            {
                throw new DogrulamaHatasi("icerik_adet", "Kasa / araba için içerik adedini girin.");
            }
        }
        else
        {
            // Single units always hold 1. Using one for a non-serial product only warns and does
            // not stop the save.
            k["icerik_adet"] = 1L;
            if (u != null && u.Metin("takip_tipi") != "seri_no")
            {
                app.Bildir("uyari", u.Metin("ad") + " adetli ürün; tekil birim seri numaralı ürünlerde kullanılır (stok bu birimden sayılmaz).");
            }
        }

        if (k.Metin("sahip") == "alt_kiralama" && Cevir.Bos(k["alt_kiralama_id"]))
        {
            throw new DogrulamaHatasi("alt_kiralama_id", "Alt kiralama birimi için alt kiralama kaydını seçin.");
        }

        // An empty serial number is stored as null rather than an empty string.
        k["seri_no"] = Metin(k["seri_no"]).Length == 0 ? null : Tr.TrBuyuk(Metin(k["seri_no"]));

        // The next maintenance date is a base date plus the product period. The base is the last
        // maintenance date, else the purchase date, else today. A date counts only when Gun yields
        // 10 characters. With no product or a period of 0, the field is cleared.
        long periyot = u?.Tam("bakim_periyot_gun") ?? 0;
        k["sonraki_bakim"] = periyot > 0
            ? GunEkle(Gun(k["son_bakim"]).Length == 10 ? Gun(k["son_bakim"]) : (Gun(k["alis_tarihi"]).Length == 10 ? Gun(k["alis_tarihi"]) : Tr.Bugun()), (int)periyot)
            : null;

        return k;
    }

    public static void SeriStokYenile(Uygulama app, long urunId)
    {
        Kayit? u = app.Bul("urun", urunId);
        if (u == null || u.Metin("takip_tipi") != "seri_no")
        {
            return;
        }

        long kullanilabilir = KullanilabilirStok(app, u);
        // The product row is written only when the count differs.
        if (kullanilabilir != u.Tam("stok_adet"))
        {
            app.Db.Guncelle("urun", new Kayit { ["stok_adet"] = kullanilabilir }, urunId);
        }
    }

    public static decimal BedelHesapla(Uygulama app, Kayit k)
    {
        // Order matters. Not charged or found gives 0; yansitilmaz gives 0; sabit_tutar uses the
        // fixed amount; heavy soiling charges adet × the cleaning fee (default 150) whatever the
        // method.
        if (!k.Bool("musteriye_yansit") || k.Metin("durum") == "bulundu_iptal")
        {
            return 0;
        }

        string yontem = k.Metin("bedel_yontemi");
        long adet = k.Tam("adet");
        Kayit? urun = Bul(app, "urun", k["urun_id"]);
        decimal yenilemeBedeli = adet * (urun?.Ondalik("yenileme_bedeli") ?? 0);

        if (yontem == "yansitilmaz")
        {
            return 0;
        }

        if (yontem == "sabit_tutar")
        {
            return Yuvarla(k.Ondalik("sabit_tutar"), 2);
        }

        if (k.Metin("tur") == "asiri_kirlenme")
        {
            return Yuvarla(adet * AyarD(app, "ekstra_temizlik_ucreti", 150), 2);
        }

        if (yontem == "onarim_maliyeti")
        {
            decimal onarimToplam = k.Ondalik("onarim_maliyeti") * (1 + AyarD(app, "hasar_hizmet_orani", 20) / 100);
            // Example: repair 1000 plus a 20% service share is 1200. Capped at replacement cost
            // 2×500 = 1000, the result is 1000. With no replacement cost, it stays 1200. The
            // result is net of VAT.
            return Yuvarla(yenilemeBedeli > 0 ? Math.Min(onarimToplam, yenilemeBedeli) : onarimToplam, 2);
        }

        return Yuvarla(yenilemeBedeli, 2);
    }

    public static Kayit HasarOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        string durum = k.Metin("durum");
        string eskiDurum = eski?.Metin("durum") ?? string.Empty;
        // Depot users may leave the status unchanged or set it to tespit. New records from them
        // must therefore start in tespit.
        if (!Sistem && RolMu(app, "depo") && durum != "tespit" && durum != eskiDurum)
        {
            throw new Hata("Depo sorumlusu hasar / kayıp kaydını yalnızca 'tespit' durumunda açabilir.");
        }

        if (durum == "bulundu_iptal" && k.Metin("tur") != "kayip")
        {
            throw new Hata("Yalnızca kayıp kaydı 'bulundu' olarak kapatılabilir.");
        }

        Kayit? kr = Bul(app, "kiralama", k["kiralama_id"]);
        if (kr != null && Cevir.Bos(k["musteri_id"]))
        {
            k["musteri_id"] = kr["musteri_id"];
        }

        Kayit? birim = Bul(app, "ekipman_birim", k["ekipman_birim_id"]);
        if (birim != null)
        {
            if (Cevir.Bos(k["urun_id"]))
            {
                k["urun_id"] = birim["urun_id"];
            }

            // A single unit always means one piece, whatever adet was sent.
            if (birim.Metin("birim_tipi") == "tekil")
            {
                k["adet"] = 1L;
            }

            if (birim.Metin("sahip") == "alt_kiralama" && Cevir.Bos(k["alt_kiralama_id"]))
            {
                k["alt_kiralama_id"] = birim["alt_kiralama_id"];
            }
        }

        // The notification date is stamped only on first entry into musteriye_bildirildi and only
        // if empty.
        if (durum == "musteriye_bildirildi" && eskiDurum != "musteriye_bildirildi" && Cevir.Bos(k["musteri_bildirim_tarihi"]))
        {
            k["musteri_bildirim_tarihi"] = Tr.Bugun();
        }

        // The follow-up date is notification plus 7 days while in that status, and is cleared in
        // any other status.
        k["takip_tarihi"] = durum == "musteriye_bildirildi" && Gun(k["musteri_bildirim_tarihi"]).Length == 10
            ? GunEkle(Gun(k["musteri_bildirim_tarihi"]), 7)
            : null;

        // The charge is recomputed on every save, after urun_id and adet are filled above.
        k["musteri_bedeli"] = BedelHesapla(app, k);

        // A lost sub-rented item owes the supplier adet × replacement cost, unless a positive
        // amount was entered.
        if (!Cevir.Bos(k["alt_kiralama_id"]) && k.Ondalik("tedarikciye_odenecek") <= 0
            && k.Metin("tur") == "kayip" && durum != "bulundu_iptal")
        {
            k["tedarikciye_odenecek"] = Yuvarla(k.Tam("adet") * (Bul(app, "urun", k["urun_id"])?.Ondalik("yenileme_bedeli") ?? 0), 2);
        }

        // A found item owes the supplier nothing, overriding any entered amount.
        if (durum == "bulundu_iptal")
        {
            k["tedarikciye_odenecek"] = 0m;
        }

        return k;
    }
}
