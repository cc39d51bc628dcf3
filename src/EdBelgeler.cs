/*
 * Renders the printable documents of an equipment rental workflow onto a BelgeYazici: quotes and
 * public procurement papers, the rental contract, payment and guarantee receipts, the account
 * statement, dispatch, delivery and return sheets, damage notices, work orders, labels, equipment
 * history, sub-rental and maintenance forms. Each public method takes the writer, the record being
 * printed and the Uygulama, and writes blocks in the order they should appear on the page. Private
 * helpers build the customer, venue and event boxes, the priced item table with its totals and the
 * dispatch header, so several documents share the same layout. Data comes from the record's own
 * fields, from related records resolved with Ed.Bul or app.Bul, from child rows via app.Kalemler,
 * and in a few places from direct SQL sums. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace RaldaRix
{
    // ═════════════ Hesap ve okuma yardımcıları (paylaşılan) ═════════════

    public static class EdBelgeler
    {
        /// <summary>
        /// Replaces null with an empty string before calling BelgeBicim.Kacis, so callers can pass
        /// possibly-null text such as urun?.Metin("ad"). Free text is wrapped in K wherever it is
        /// placed next to markup like the ** bold markers.
        /// </summary>
        private static string K(string x) => BelgeBicim.Kacis(x ?? "");
        /// <summary>
        /// Money cells and totals go through Tr.ParaBicim with the "₺" symbol, whether the value is
        /// a raw field or a computed decimal.
        /// </summary>
        private static string P(object x) => Tr.ParaBicim(x, "₺");
        /// <summary>
        /// T and TS print an em dash when Cevir.Bos reports the value as empty, so a missing date
        /// never reaches the date formatter. T is used for day-only values and TS for values with a
        /// time.
        /// </summary>
        private static string T(object x) => Cevir.Bos(x) ? "—" : Tr.TarihBicim(x);
        private static string TS(object x) => Cevir.Bos(x) ? "—" : Tr.TarihSaatBicim(x);

        /// <summary>
        /// Builds the lines of a customer box. A null record yields the single line "—". Optional
        /// lines are produced as null and then dropped together with empty strings, so the box has
        /// no blank rows. For example, district "Kadıköy" and city "İstanbul" give "Kadıköy /
        /// İstanbul", only the city gives "İstanbul", and neither gives "" which is filtered out.
        /// The tax office is appended only when a VKN/TCKN is present.
        /// </summary>
        private static string[] MusteriSatirlari(Uygulama app, Kayit m)
        {
            if (m == null) return new[] { "—" };
            return new[]
            {
                "**" + K(m.Metin("unvan")) + "**",
                m.Metin("yetkili").Length > 0 ? "Yetkili: " + K(m.Metin("yetkili")) : null,
                K(m.Metin("adres")),
                string.Join(" / ", new[] { m.Metin("ilce"), m.Metin("il") }.Where(x => x.Length > 0)),
                m.Metin("telefon").Length > 0 ? "Tel: " + Tr.TelefonBicim(m.Metin("telefon")) : null,
                m.Metin("vkn_tckn").Length > 0 ? "VKN/TCKN: " + m.Metin("vkn_tckn") + (m.Metin("vergi_dairesi").Length > 0 ? " · " + K(m.Metin("vergi_dairesi")) : "") : null,
            }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray();
        }

        /// <summary>
        /// Builds the lines of a venue box, with "—" for a null venue. Here the contact line is ""
        /// rather than null when no contact person is set, and the filter drops empty strings. The
        /// phone is appended after a space even when the phone field is empty.
        /// </summary>
        private static string[] MekanSatirlari(Uygulama app, Kayit mekan)
        {
            if (mekan == null) return new[] { "—" };
            return new[]
            {
                "**" + K(mekan.Metin("ad")) + "**",
                K(mekan.Metin("adres")),
                string.Join(" / ", new[] { mekan.Metin("ilce"), mekan.Metin("il") }.Where(x => x.Length > 0)),
                mekan.Metin("yetkili").Length > 0 ? "Yetkili: " + K(mekan.Metin("yetkili")) + " " + Tr.TelefonBicim(mekan.Metin("telefon")) : "",
            }.Where(x => x.Length > 0).ToArray();
        }

        /// <summary>
        /// Builds the event box from a quote or rental record. The venue line is omitted when no
        /// venue is resolved. The last line shows the head count only when kisi_sayisi is above
        /// zero; otherwise it shows only the rental day count. For example, 250 people and 3 days
        /// give "Kişi sayısı: 250 · Kira günü: 3", while 0 people gives "Kira günü: 3".
        /// </summary>
        private static string[] EtkinlikSatirlari(Uygulama app, Kayit k)
        {
            var mekan = Ed.Bul(app, "mekan", k["mekan_id"]);
            return new[]
            {
                "**" + K(k.Metin("etkinlik_adi")) + "**" + (k.Metin("etkinlik_turu").Length > 0 ? " · " + app.Goster("kiralama", "etkinlik_turu", k["etkinlik_turu"]) : ""),
                mekan == null ? null : "Mekan: " + K(mekan.Metin("ad")) + (mekan.Metin("ilce").Length > 0 ? " (" + K(mekan.Metin("ilce")) + ")" : ""),
                "Kurulum: " + TS(k["kurulum_bas"]),
                "Etkinlik: " + TS(k["etkinlik_bas"]) + " – " + TS(k["etkinlik_bit"]),
                "Söküm bitişi: " + TS(k["sokum_bit"]),
                k.Tam("kisi_sayisi") > 0 ? "Kişi sayısı: " + Tr.SayiBicim(k["kisi_sayisi"], 0) + " · Kira günü: " + k.Tam("kira_gun") : "Kira günü: " + k.Tam("kira_gun"),
            }.Where(x => !string.IsNullOrEmpty(x)).Select(x => x!).ToArray();
        }

        /// <summary>
        /// Prints the priced items of record k, fetched with app.Kalemler(v, k.Id), as a numbered
        /// table, followed by the totals block and an explanatory note. Callers pass "teklif" or
        /// "kiralama" as v. Row amounts and the totals are read from stored fields and are not
        /// recalculated here.
        /// </summary>
        private static void KalemTablosu(BelgeYazici b, Uygulama app, string v, Kayit k)
        {
            var satirlar = app.Kalemler(v, k.Id);
            // The counter is incremented inside the Select projection. Numbering starts at 1 only
            // because ToList enumerates the projection once, in order.
            int s = 0;
            // A set item gets a second line under its description that lists its set_paket
            // components as "count× product". Every other item shows only its description.
            var tablo = satirlar.Select(x => new[]
            {
                (++s).ToString(Ed.Inv),
                K(x.Metin("aciklama")) + (x.Metin("kalem_turu") == "set" ? "\n" + string.Join(", ", app.Kalemler("set_paket", x.Tam("set_paket_id")).Select(y => y.Tam("adet") + "× " + Ed.Ad(app, "urun", y["urun_id"]))) : ""),
                Tr.SayiBicim(x["adet"], 0),
                x.Tam("gun").ToString(Ed.Inv),
                P(x["birim_gunluk_fiyat"]),
                Tr.SayiBicim(x.Ondalik("gun_carpani"), 2),
                x.Ondalik("iskonto_orani") > 0 ? "%" + Tr.SayiBicim(x.Ondalik("iskonto_orani"), 1) : "—",
                P(x["tutar"]),
            }).ToList();
            // Column indexes 2 to 7 are passed as hizalar. These are the numeric columns, from
            // Adet to Tutar.
            b.Tablo(new[] { "#", "Açıklama", "Adet", "Gün", "Günlük fiyat", "Çarpan", "İsk.", "Tutar" }, tablo, hizalar: new[] { 2, 3, 4, 5, 6, 7 });
            // The subtotal, VAT and grand total rows are always printed. The general discount row
            // is inserted between them only when iskonto_tutari is above zero. That row shows the
            // discount rate in its label and a minus sign before the amount.
            var toplamlar = new List<(string, string)>
            {
                ("Ara toplam", P(k["ara_toplam"])),
            };
            if (k.Ondalik("iskonto_tutari") > 0)
                toplamlar.Add(("Genel iskonto (%" + Tr.SayiBicim(k.Ondalik("genel_iskonto_orani"), 1) + ")", "−" + P(k["iskonto_tutari"])));
            toplamlar.Add(("KDV", P(k["kdv_tutari"])));
            toplamlar.Add(("Genel toplam", P(k["genel_toplam"])));
            b.Toplamlar(toplamlar);
            // Spells out the grand total and describes the day multiplier rule using the
            // ek_gun_orani and haftalik_carpan settings, with 50 and 3 as the fallback arguments.
            // The Çarpan column above comes from the stored gun_carpani of each item, so this note
            // only explains it.
            b.Not("Yalnız " + Tr.Yaziyla(k.Ondalik("genel_toplam")) + ". Gün çarpanı: ilk gün tam, ek günler %" + Tr.SayiBicim(Ed.AyarD(app, "ek_gun_orani", 50), 0) + ", haftalık tavan " + Tr.SayiBicim(Ed.AyarD(app, "haftalik_carpan", 3), 1) + " gün.");
        }

        // ════════════ Teklif ════════════
        public static void Teklif(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The customer may be null. In that case MusteriSatirlari prints "—" and the
            // acceptance signature receives null through m?.
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            b.Kutular(new KutuIcerigi("Sayın", MusteriSatirlari(app, m)), new KutuIcerigi("Etkinlik", EtkinlikSatirlari(app, k)));
            // The quote number gets a revision suffix only when revizyon is above zero; a revizyon
            // of 2 appends " · Rev. 2".
            b.TanimTablosu(new[]
            {
                ("Teklif no", k.Metin("teklif_no") + (k.Tam("revizyon") > 0 ? " · Rev. " + k.Tam("revizyon") : "")),
                ("Tarih", T(k["tarih"])),
                ("Geçerlilik", T(k["gecerlilik_tarihi"])),
                ("Satış temsilcisi", Ed.Ad(app, "personel", k["satis_temsilcisi_id"])),
            }, 2);
            b.Bolum("Teklif kalemleri");
            // The item table and totals are rendered from the quote's own items, owner type
            // "teklif".
            KalemTablosu(b, app, "teklif", k);

            // Görseller ve sertifika özeti.
            var urunler = app.Kalemler("teklif", k.Id).Select(s => Ed.Bul(app, "urun", s["urun_id"])).ToList();
            // Collects product images. Products without a resim value are skipped, paths that
            // DosyaYolu returns as null or that do not exist on disk are dropped, duplicate paths
            // are removed, and at most four images are kept. The heading is printed only when at
            // least one image remains.
            var resimler = urunler.Where(u => u != null && u.Metin("resim").Length > 0).Select(u => app.DosyaYolu(u!.Metin("resim"))).Where(y => y != null && File.Exists(y)).Distinct().Take(4).ToList();
            if (resimler.Count > 0)
            {
                b.Bolum("Ürün görselleri");
                foreach (var y in resimler)
                    b.Gorsel(y!, 90f, null, Hiza.Orta);
            }
            // Keeps the products whose sertifika_turu is non-empty and not "yok". Null products
            // are filtered first, which is why u! is used in the note. Distinct relies on the
            // default equality of Kayit.
            var sert = urunler.Where(u => u != null && u.Metin("sertifika_turu") is { Length: > 0 } t && t != "yok").Distinct().ToList();
            // Each certificate entry shows the product name, the certificate type label and the
            // expiry date.
            if (sert.Count > 0)
                b.Not("Sertifikalar: " + string.Join("; ", sert.Select(u => K(u!.Metin("ad")) + " — " + app.Goster("urun", "sertifika_turu", u["sertifika_turu"]) + " (" + T(u["sertifika_bitis"]) + "'e kadar)")) + ". Sertifika kopyaları talep üzerine eklenir.");

            // The free-text terms of the quote are printed under "Şartlar".
            b.UzunMetin("Şartlar", k.Metin("sartlar"));
            // The issuer signature uses the firma_adi setting with "" as its fallback. The
            // acceptor signature uses the customer's title, or null when no customer was found.
            b.Imzalar(new Imza("Teklifi veren", app.Ayar("firma_adi", "")?.ToString()), new Imza("Kabul eden", m?.Metin("unvan")));
        }

        // ════════════ Kamu birim fiyat cetveli ════════════
        public static void KamuTeklifCetveli(BelgeYazici b, Kayit k, Uygulama app)
        {
            // In the procurement schedule the customer is shown as the contracting authority, in a
            // single box without an event box.
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            b.Kutu("İdare", MusteriSatirlari(app, m));
            // Fixed legal text citing Law 4734, article 22/d, with the event name in bold.
            b.Paragraf("4734 sayılı Kamu İhale Kanunu'nun 22/d maddesi kapsamında **" + K(k.Metin("etkinlik_adi")) + "** işi için birim fiyat teklif cetvelimiz aşağıdadır.");
            int s = 0;
            // The unit price column is tutar / (adet × max(1, gun)) when adet × gun is positive,
            // and 0 otherwise. For example, 10 units for 3 days totalling 4500 give 4500 / 30 =
            // 150 per unit per day. Set items are labelled "Takım" and all other items "Adet". The
            // footer total is ara_toplam − iskonto_tutari, excluding VAT, so with a general
            // discount it is lower than the sum of the row amounts.
            b.Tablo(new[] { "Sıra", "İş kaleminin adı ve kısa açıklaması", "Birim", "Miktar", "Teklif edilen birim fiyat", "Tutarı" },
                app.Kalemler("teklif", k.Id).Select(x => (new[] { (++s).ToString(Ed.Inv), K(x.Metin("aciklama")), x.Metin("kalem_turu") == "set" ? "Takım" : "Adet", Tr.SayiBicim(x["adet"], 0) + " × " + x.Tam("gun") + " gün", P(x.Tam("adet") * x.Tam("gun") > 0 ? x.Ondalik("tutar") / (x.Tam("adet") * Math.Max(1, x.Tam("gun"))) : 0), P(x["tutar"]) })).ToList(),
                new[] { 3, 4, 5 },
                toplamSatir: new[] { "", "TOPLAM (KDV hariç)", "", "", "", P(k.Ondalik("ara_toplam") - k.Ondalik("iskonto_tutari")) });
            // States that the unit price already includes the day multiplier and discount, that
            // VAT is added separately, and the validity date.
            b.Not("Birim fiyat, gün çarpanı ve iskonto uygulanmış günlük fiyattır. KDV ayrıca uygulanır. Teklif geçerlilik tarihi: " + T(k["gecerlilik_tarihi"]) + ".");
            b.Imzalar(new Imza("İstekli", app.Ayar("firma_adi", "")?.ToString(), "Kaşe / imza"));
        }

        // ════════════ Doğrudan temin teklif mektubu ════════════
        public static void DogrudanTeminMektubu(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The direct procurement letter reuses the customer box, but without the event box
            // that the quote shows.
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            b.Kutu("Sayın", MusteriSatirlari(app, m));
            // The committed price is ara_toplam − iskonto_tutari, printed in bold as money and
            // again in words. This is the same figure as the procurement schedule footer, so the
            // letter and the schedule agree; for example, 12000 − 1200 = 10800.
            b.Paragraf("İdarenizce 4734 sayılı Kanun'un 22/d maddesine göre doğrudan temin usulüyle temin edilecek **" + K(k.Metin("etkinlik_adi")) + "** etkinliği için gerekli organizasyon ekipmanının kurulum, nakliye ve söküm dahil kiralanması işini, ekli birim fiyat teklif cetvelindeki şartlarla KDV hariç **" + P(k.Ondalik("ara_toplam") - k.Ondalik("iskonto_tutari")) + "** (" + Tr.Yaziyla(k.Ondalik("ara_toplam") - k.Ondalik("iskonto_tutari")) + ") bedelle yapmayı kabul ve taahhüt ederiz.", Hiza.IkiYana);
            // The summary table lists the event period, setup time, venue name and quote validity,
            // with 1 passed as the table's column argument.
            b.TanimTablosu(new[]
            {
                ("Etkinlik tarihi", TS(k["etkinlik_bas"]) + " – " + TS(k["etkinlik_bit"])),
                ("Kurulum", TS(k["kurulum_bas"])),
                ("Mekan", Ed.Ad(app, "mekan", k["mekan_id"])),
                ("Teklif geçerliliği", T(k["gecerlilik_tarihi"])),
            }, 1);
            // Fixed declaration about timely delivery and about safety documents being provided on
            // request.
            b.Paragraf("Teklifimizin geçerlilik süresi içinde kabul edilmesi hâlinde işi zamanında ve eksiksiz yerine getireceğimizi, ekipmanın yangın güvenliği ve elektrik güvenliği belgelerinin talep hâlinde ibraz edileceğini beyan ederiz.");
            b.Imzalar(new Imza("Teklif sahibi", app.Ayar("firma_adi", "")?.ToString(), "Ad soyad / kaşe / imza"));
        }

        // ════════════ Kira sözleşmesi ════════════
        public static void Sozlesme(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The contract uses the same two-box header as the quote, with the customer labelled
            // as tenant.
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            b.Kutular(new KutuIcerigi("Kiracı", MusteriSatirlari(app, m)), new KutuIcerigi("Etkinlik ve mekan", EtkinlikSatirlari(app, k)));
            // Contract header: number, status label, planned warehouse departure and return, the
            // person receiving the goods with an optional phone, and the sales representative.
            b.TanimTablosu(new[]
            {
                ("Sözleşme no", k.Metin("kiralama_no")),
                ("Durum", app.Goster("kiralama", "durum", k["durum"])),
                ("Depo çıkış", TS(k["depo_cikis_plan"])),
                ("Depo dönüş", TS(k["depo_donus_plan"])),
                ("Teslim alacak kişi", K(k.Metin("teslim_alacak_kisi")) + (k.Metin("teslim_alacak_tel").Length > 0 ? " · " + Tr.TelefonBicim(k.Metin("teslim_alacak_tel")) : "")),
                ("Satış temsilcisi", Ed.Ad(app, "personel", k["satis_temsilcisi_id"])),
            }, 2);
            b.Bolum("Kiralanan ekipman");
            // The contract reprints the priced items of the rental itself, owner type "kiralama".
            KalemTablosu(b, app, "kiralama", k);
            b.Bolum("Ödeme planı ve teminat");
            // The payment plan has a deposit row with its rate and amount, and a balance row
            // computed as genel_toplam − kapora_tutari; for example, 20000 − 6000 = 14000.
            var plan = new List<IReadOnlyList<string>>
            {
                new[] { "Kapora (%" + Tr.SayiBicim(k.Ondalik("kapora_orani"), 0) + ")", T(k["kapora_vade"]), P(k["kapora_tutari"]) },
                new[] { "Bakiye", T(k["bakiye_vade"]), P(k.Ondalik("genel_toplam") - k.Ondalik("kapora_tutari")) },
            };
            // The guarantee row is added only when teminat_tutari is positive. It is due at
            // delivery and is not subtracted from the balance.
            if (k.Ondalik("teminat_tutari") > 0)
                plan.Add(new[] { "Teminat (iade edilir)", "Teslimde", P(k["teminat_tutari"]) });
            b.Tablo(new[] { "Kalem", "Vade", "Tutar" }, plan, hizalar: new[] { 2 });
            // Certificate products are taken from the keys of Ed.UrunIhtiyaci's result, which are
            // looked up as product ids. Because dictionary keys are unique, each product appears
            // once even if several items use it.
            var sert = Ed.UrunIhtiyaci(app, app.Kalemler("kiralama", k.Id)).Keys.Select(u => app.Bul("urun", u)).Where(u => u != null && u!.Metin("sertifika_turu") is { Length: > 0 } t && t != "yok")
                .ToList();
            if (sert.Count > 0)
                b.Not("Sözleşme eki sertifikalar: " + string.Join("; ", sert.Select(u => K(u!.Metin("ad")) + " (" + app.Goster("urun", "sertifika_turu", u["sertifika_turu"]) + ", " + T(u["sertifika_bitis"]) + ")")) + ".");
            // The general rental terms come from the sector setting sozlesme_sartlari, not from
            // the rental record.
            b.UzunMetin("Genel kiralama şartları", app.SektorAyarMetin("sozlesme_sartlari", ""));

            // Products with a positive yenileme_bedeli, taken from the same UrunIhtiyaci keys, are
            // capped at 12 rows in dictionary enumeration order.
            var urunler = Ed.UrunIhtiyaci(app, app.Kalemler("kiralama", k.Id)).Select(kv => app.Bul("urun", kv.Key)).Where(u => u != null && u!.Ondalik("yenileme_bedeli") > 0).Take(12).ToList();
            // The replacement price section and its heading are printed only when at least one
            // product qualifies.
            if (urunler.Count > 0)
            {
                b.Bolum("Kayıp / kullanılamaz hâle gelme hâlinde yenileme bedelleri (birim, KDV hariç)");
                b.Tablo(new[] { "Ürün", "Yenileme bedeli" }, urunler.Select(u => (IReadOnlyList<string>)new[] { K(u!.Metin("ad")), P(u["yenileme_bedeli"]) }).ToList(), new[] { 1 });
            }
            b.UzunMetin("Kurulum notu", k.Metin("kurulum_notu"));
            // The lessor signature is the firm name setting and the lessee signature is the
            // customer title, which may be null.
            b.Imzalar(new Imza("Kiraya veren", app.Ayar("firma_adi", "")?.ToString()), new Imza("Kiracı", m?.Metin("unvan")));
        }

        // ════════════ Proforma / ödeme talebi ════════════
        public static void Proforma(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The proforma reuses the customer and event boxes, then the rental's item table
            // without a definition table.
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            b.Kutular(new KutuIcerigi("Sayın", MusteriSatirlari(app, m)), new KutuIcerigi("Etkinlik", EtkinlikSatirlari(app, k)));
            KalemTablosu(b, app, "kiralama", k);
            // Sums the incoming deposit payments of this rental. COALESCE makes the result 0 when
            // there are none, and the rental id is passed as a query parameter.
            decimal kapTah = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `kiralama_id` = ? AND `tur` = 'kapora' AND `yon` = 'giris'", k.Id);
            b.Bolum("Ödeme talebi");
            // Remaining deposit is max(0, kapora_tutari − paid): 5000 due and 6000 paid shows 0
            // rather than −1000. The balance row amount is genel_toplam + hasar_kayip_toplam, and
            // its paid and remaining cells come directly from the stored tahsil_edilen and kalan
            // fields.
            b.Tablo(new[] { "Kalem", "Vade", "Tutar", "Ödenen", "Kalan" }, new List<IReadOnlyList<string>>
            {
                new[] { "Kapora", T(k["kapora_vade"]), P(k["kapora_tutari"]), P(kapTah), P(Math.Max(0, k.Ondalik("kapora_tutari") - kapTah)) },
                new[] { "Bakiye (hasar-kayıp dahil)", T(k["bakiye_vade"]), P(k.Ondalik("genel_toplam") + k.Ondalik("hasar_kayip_toplam")), P(k["tahsil_edilen"]), P(k["kalan"]) },
            }, new[] { 2, 3, 4 });
            // The payment reference shown to the customer is the rental number.
            b.BilgiKutusu("Ödemelerinizi açıklamaya **" + K(k.Metin("kiralama_no")) + "** yazarak firma hesabımıza yapabilirsiniz. Bu belge fatura yerine geçmez.");
        }

        // ════════════ Tahsilat makbuzu ════════════
        public static void Makbuz(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The payer is read through cari_id from the musteri table.
            var m = Ed.Bul(app, "musteri", k["cari_id"]);
            // The transaction box adds a due date to the payment method only when vade_tarihi is
            // not empty.
            b.Kutular(new KutuIcerigi("Ödeyen", MusteriSatirlari(app, m)),
                new KutuIcerigi("İşlem", new[] { "İşlem no: " + k.Metin("islem_no"), "Tarih: " + T(k["tarih"]), "Tür: " + app.Goster("tahsilat", "tur", k["tur"]), "Ödeme şekli: " + app.Goster("tahsilat", "odeme_sekli", k["odeme_sekli"]) + (Cevir.Bos(k["vade_tarihi"]) ? "" : " · vade " + T(k["vade_tarihi"])) }));
            // An empty description is shown as "—". The escaped text is computed twice, once for
            // the test and once for the value.
            b.TanimTablosu(new[] { ("Kiralama", Ed.Ad(app, "kiralama", k["kiralama_id"])), ("Açıklama", K(k.Metin("aciklama")).Length > 0 ? K(k.Metin("aciklama")) : "—") }, 1);
            // The amount is passed as a decimal together with the currency symbol, not
            // pre-formatted with P.
            b.Toplamlar(new[] { ("Tahsil edilen tutar", k.Ondalik("tutar")) }, "₺");
            b.Not("Yalnız " + Tr.Yaziyla(k.Ondalik("tutar")) + " tahsil edilmiştir.");
            // The remaining balance of the related rental is noted only when that rental is found.
            var sip = Ed.Bul(app, "kiralama", k["kiralama_id"]);
            if (sip != null)
                b.Not("Sipariş kalan bakiyesi: " + P(sip["kalan"]));
            // The collector name comes from app.KullaniciAdi applied to the kaydeden user id of
            // the payment.
            b.Imzalar(new Imza("Ödeyen", m?.Metin("unvan")), new Imza("Tahsil eden", app.KullaniciAdi(k.Tam("kaydeden"))));
        }

        // ════════════ Teminat iade makbuzu ════════════
        public static void TeminatIade(BelgeYazici b, Kayit k, Uygulama app)
        {
            var m = Ed.Bul(app, "musteri", k["cari_id"]);
            // The rental may be null. Every later use goes through ?. or K, so missing rental
            // fields print as "—" or empty.
            var sip = Ed.Bul(app, "kiralama", k["kiralama_id"]);
            b.Kutu("Teminat sahibi", MusteriSatirlari(app, m));
            // Sums the guarantee amounts received (tur teminat_alis, direction giris) for the
            // rental, and uses 0 without querying when there is no rental.
            decimal alinan = sip == null ? 0 : app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `kiralama_id` = ? AND `tur` = 'teminat_alis' AND `yon` = 'giris'", sip.Id);
            b.TanimTablosu(new[]
            {
                ("Kiralama", sip?.Metin("kiralama_no") ?? "—"),
                ("Etkinlik", K(sip?.Metin("etkinlik_adi"))),
                ("Alınan teminat", P(alinan)),
                ("İade tarihi", T(k["tarih"])),
            }, 1);
            // The refunded amount is this record's own tutar, which may differ from the total
            // received shown above.
            b.Toplamlar(new[] { ("İade edilen teminat", k.Ondalik("tutar")) }, "₺");
            // A description containing "mahsup", compared case-insensitively, switches the note to
            // an offset-against-damage text that repeats the description. Otherwise the refunded
            // amount is spelled out.
            if (k.Metin("aciklama").Contains("mahsup", StringComparison.OrdinalIgnoreCase))
                b.Not("Bu tutar hasar / kayıp bedeline mahsup edilmiştir: " + K(k.Metin("aciklama")) + ".");
            else
                b.Not("Yalnız " + Tr.Yaziyla(k.Ondalik("tutar")) + " teminat iade edilmiştir.");
            // The receiving signature is the customer title, and the refunding one is the user who
            // recorded the transaction.
            b.Imzalar(new Imza("Teslim alan", m?.Metin("unvan")), new Imza("İade eden", app.KullaniciAdi(k.Tam("kaydeden"))));
        }

        // ════════════ Cari ekstre ════════════
        public static void CariEkstre(BelgeYazici b, Kayit k, Uygulama app)
        {
            // Here k is the customer record itself, so it is passed straight to MusteriSatirlari.
            b.Kutu("Cari", MusteriSatirlari(app, k));
            var satir = new List<(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak)>();
            // Rentals in status opsiyon or iptal are excluded. Each remaining rental adds a debit
            // of genel_toplam dated at event start. When damage or loss was charged, a second
            // debit is added, dated at event end.
            foreach (var s in app.Listele("kiralama", new Kosul { ["musteri_id"] = k.Id, ["durum not in"] = new[] { "opsiyon", "iptal" } }, "etkinlik_bas ASC"))
            {
                satir.Add((Ed.Gun(s["etkinlik_bas"]), s.Metin("kiralama_no"), s.Metin("etkinlik_adi"), s.Ondalik("genel_toplam"), 0));
                if (s.Ondalik("hasar_kayip_toplam") > 0)
                    satir.Add((Ed.Gun(s["etkinlik_bit"]), s.Metin("kiralama_no"), "Hasar / kayıp bedeli", s.Ondalik("hasar_kayip_toplam"), 0));
            }
            // Only the listed payment types are included. An incoming payment (yon "giris")
            // becomes a credit and anything else becomes a debit, so an outgoing refund raises the
            // balance.
            foreach (var t in app.Listele("tahsilat", new Kosul { ["cari_id"] = k.Id, ["tur"] = new[] { "kapora", "ara_odeme", "bakiye", "hasar_kayip_bedeli", "iade" } }, "tarih ASC"))
            {
                bool giris = t.Metin("yon") == "giris";
                satir.Add((t.Metin("tarih"), t.Metin("islem_no"), app.Goster("tahsilat", "tur", t["tur"]), giris ? 0 : t.Ondalik("tutar"), giris ? t.Ondalik("tutar") : 0));
            }
            decimal bakiye = 0;
            // Rows are ordered by their Tarih text with ordinal comparison, so the order is
            // chronological only while both sources yield the same sortable date text. OrderBy is
            // stable, so on equal dates the rental rows keep their place ahead of the payments.
            var tablo = satir.OrderBy(h => h.Tarih, StringComparer.Ordinal).Select(h =>
            {
                // The running balance is updated inside the projection and depends on ToList
                // enumerating it exactly once. A debit of 10000 followed by a credit of 4000
                // prints balances of 10000 and then 6000. After the loop, bakiye holds the final
                // figure used in the footer.
                bakiye += h.Borc - h.Alacak;
                return new[] { T(h.Tarih), h.Belge, K(h.Aciklama), h.Borc > 0 ? P(h.Borc) : "", h.Alacak > 0 ? P(h.Alacak) : "", P(bakiye) };
            }).ToList();
            b.Tablo(new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" }, tablo, new[] { 3, 4, 5 },
                toplamSatir: new[] { "", "", "Toplam", P(satir.Sum(x => x.Borc)), P(satir.Sum(x => x.Alacak)), P(bakiye) });
            // The guarantee balance is kept out of the statement and is noted below it only when
            // it is non-zero.
            decimal teminat = Ed.TeminatBakiye(app, "cari_id", k.Id);
            if (teminat != 0)
                b.Not("Teminat bakiyesi (ekstreye dahil değildir): " + P(teminat));
            b.Imzalar(new[] { "Hazırlayan", "Mutabakat (cari)" });
        }

        // ═════════════ Sevk yardımcıları ═════════════

        private static (Kayit? Kiralama, Kayit? Musteri, Kayit? Mekan) SevkBaglami(Uygulama app, Kayit sevk)
        {
            // Resolves the rental of a dispatch record, then the customer and venue through that
            // rental. When no rental is found, null ids are passed on through ?., and callers
            // treat all three results as possibly null.
            var kir = Ed.Bul(app, "kiralama", sevk["kiralama_id"]);
            return (kir, Ed.Bul(app, "musteri", kir?["musteri_id"]), Ed.Bul(app, "mekan", kir?["mekan_id"]));
        }

        /// <summary>
        /// Shared header of the dispatch, delivery and return documents: the buyer and venue boxes,
        /// then the dispatch details.
        /// </summary>
        private static void SevkBasligi(BelgeYazici b, Uygulama app, Kayit s)
        {
            var (kir, musteri, mekan) = SevkBaglami(app, s);
            b.Kutular(new KutuIcerigi("Alıcı", MusteriSatirlari(app, musteri)), new KutuIcerigi("Sevk adresi (mekan)", MekanSatirlari(app, mekan)));
            var sofor = Ed.Bul(app, "personel", s["sofor_id"]);
            // The driver's TCKN is appended only when present. The load line joins weight, volume
            // to two decimals and the required trip count.
            b.TanimTablosu(new[]
            {
                ("Sevk no", s.Metin("sevk_no")),
                ("Kiralama", kir == null ? "—" : kir.Metin("kiralama_no") + " · " + K(kir.Metin("etkinlik_adi"))),
                ("Plan", TS(s["plan_tarih_saat"])),
                ("Gerçek", TS(s["gercek_tarih_saat"])),
                ("Araç", Ed.Ad(app, "arac", s["arac_id"])),
                ("Şoför", sofor == null ? "—" : K(sofor.Metin("ad_soyad")) + (sofor.Metin("tckn").Length > 0 ? " · TCKN " + sofor.Metin("tckn") : "")),
                ("İrsaliye no", s.Metin("irsaliye_no").Length > 0 ? s.Metin("irsaliye_no") : "—"),
                ("Yük", Ed.Kg(s["toplam_kg"]) + " · " + Tr.SayiBicim(s.Ondalik("toplam_m3"), 2) + " m³ · " + s.Tam("gerekli_sefer") + " sefer"),
            }, 2);
        }

        /// <summary>
        /// Turns the comma-separated scanned codes of a dispatch item into an extra line. An empty
        /// list returns "". Otherwise a newline is added, a space follows each comma, and the text
        /// is passed to Tr.Kisalt with 160; "A1,A2" becomes "\nA1, A2".
        /// </summary>
        private static string Birimler(Kayit kalem)
        {
            string kodlar = Ed.Metin(kalem["okutulan_kodlar"]);
            return kodlar.Length == 0 ? "" : "\n" + Tr.Kisalt(kodlar.Replace(",", ", ", StringComparison.Ordinal), 160);
        }

        // ════════════ Toplama listesi ════════════
        public static void ToplamaListesi(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The picking list uses only the rental and the venue from the dispatch context; the
            // customer is discarded.
            var (kir, _, mekan) = SevkBaglami(app, k);
            b.TanimTablosu(new[]
            {
                ("Sevk", k.Metin("sevk_no")),
                ("Kiralama", kir?.Metin("kiralama_no") ?? "—"),
                ("Mekan", mekan?.Metin("ad") ?? "—"),
                ("Depo çıkış", TS(k["plan_tarih_saat"])),
            }, 2);
            // Items are sorted by shelf location with ordinal comparison, then by product name
            // with current-culture comparison. Items whose product is not found sort first with
            // empty keys.
            var satirlar = app.Kalemler("sevk", k.Id)
                .Select(s => (Kalem: s, Urun: Ed.Bul(app, "urun", s["urun_id"])))
                .OrderBy(x => x.Urun?.Metin("raf_yeri") ?? "", StringComparer.Ordinal)
                .ThenBy(x => x.Urun?.Metin("ad") ?? "", StringComparer.CurrentCulture)
                .Select(x =>
                {
                    // The counting hint depends on the product. When istif_adet is positive it is
                    // the number of crates, ceil(planned / istif): 45 planned at 20 per crate
                    // gives ceil(2.25) = 3 "kasa/araba". Otherwise serial-tracked products get
                    // "birim barkodu" and all others get "elle adet".
                    long istif = x.Urun?.Tam("istif_adet") ?? 0;
                    string sayim = istif > 0 ? Math.Ceiling(x.Kalem.Ondalik("planlanan_adet") / istif) + " kasa/araba"
                        : x.Urun?.Metin("takip_tipi") == "seri_no" ? "birim barkodu" : "elle adet";
                    string raf = x.Urun?.Metin("raf_yeri") ?? "";
                    // The last cell is an empty checkbox to tick by hand.
                    return (IReadOnlyList<string>)new[] { raf.Length > 0 ? raf : "—", K(x.Urun?.Metin("kod")), K(x.Urun?.Metin("ad")), Tr.SayiBicim(x.Kalem["planlanan_adet"], 0), sayim, "□" };
                }).ToList();
            b.Bolum("Raf sırasına göre toplama");
            b.Tablo(new[] { "Raf", "Kod", "Ürün", "Adet", "Sayım", "Alındı" }, satirlar, new[] { 3 }, null, null, 20f);
            // Set items are read from the rental's items, not the dispatch's. The list is empty
            // when the dispatch has no rental.
            var setler = kir == null ? new List<Kayit>() : app.Kalemler("kiralama", kir.Id).Where(s => s.Metin("kalem_turu") == "set").ToList();
            if (setler.Count > 0)
            {
                b.Bolum("Set bileşenleri");
                // Component quantities are multiplied by the set quantity, so a set holding 4 of a
                // product and ordered 10 times lists 40.
                foreach (var s in setler)
                    b.Not("**" + K(s.Metin("aciklama")) + "** × " + s.Tam("adet") + ": " + string.Join(", ", app.Kalemler("set_paket", s.Tam("set_paket_id")).Select(x => x.Tam("adet") * s.Tam("adet") + " " + K(Ed.Ad(app, "urun", x["urun_id"])))));
            }
            b.Imzalar(new[] { "Toplayan", "Kontrol eden" });
        }

        // ════════════ Sevk irsaliyesi ════════════
        public static void SevkIrsaliyesi(BelgeYazici b, Kayit k, Uygulama app)
        {
            // Builds the shared dispatch header before the item table.
            SevkBasligi(b, app, k);
            int sira = 0;
            // Items with neither a scanned nor a planned quantity are skipped. The printed
            // quantity is the scanned count when it is positive, otherwise the planned count: 50
            // planned with 48 scanned shows 48, and 50 planned with nothing scanned shows 50.
            var satirlar = app.Kalemler("sevk", k.Id).Where(s => s.Tam("okutulan_adet") > 0 || s.Tam("planlanan_adet") > 0).Select(s =>
            {
                var urun = Ed.Bul(app, "urun", s["urun_id"]);
                long adet = s.Tam("okutulan_adet") > 0 ? s.Tam("okutulan_adet") : s.Tam("planlanan_adet");
                // When the unit label is null or empty, the row falls back to "Adet".
                string birim = app.Goster("urun", "birim", urun?["birim"]);
                return (IReadOnlyList<string>)new[]
                {
                    (++sira).ToString(Ed.Inv),
                    K(urun?.Metin("ad")) + (urun?.Metin("takip_tipi") == "seri_no" ? Birimler(s) : ""),
                    Tr.SayiBicim(adet, 0),
                    birim is { Length: > 0 } ? birim : "Adet",
                };
            }).ToList();
            b.Bolum("Sevk edilen malzeme (kiralık; satış değildir)");
            b.Tablo(new[] { "#", "Malın cinsi (seri numaraları açıklamada)", "Miktar", "Birim" }, satirlar, new[] { 2 });
            string eDurum = k.Metin("e_irsaliye_durumu");
            // The e-İrsaliye status is mentioned only for the states aktarima_hazir, aktarildi and
            // onaylandi.
            bool eIrsaliye = eDurum == "aktarima_hazir" || eDurum == "aktarildi" || eDurum == "onaylandi";
            b.Not("Bu irsaliye 213 sayılı VUK md. 230 kapsamında kiralık ekipmanın mekana taşınması için düzenlenmiştir." + (eIrsaliye ? " e-İrsaliye: " + app.Goster("sevk", "e_irsaliye_durumu", k["e_irsaliye_durumu"]) + "." : ""));
            // Signature names come from the dispatch's own teslim_eden and teslim_alan fields.
            b.Imzalar(new Imza("Teslim eden", k.Metin("teslim_eden")), new Imza("Teslim alan", k.Metin("teslim_alan")));
        }

        // ════════════ Teslim tutanağı ════════════
        public static void TeslimTutanagi(BelgeYazici b, Kayit k, Uygulama app)
        {
            SevkBasligi(b, app, k);
            // Resolves the dispatch context a second time to reach the rental for the setup note
            // and the receiver fallback.
            var kir = SevkBaglami(app, k).Kiralama;
            // Unlike the waybill, every item is listed, including ones with zero quantities. The
            // quantity is the scanned count when positive, otherwise the planned count.
            var satirlar = app.Kalemler("sevk", k.Id).Select(s => (IReadOnlyList<string>)new[]
            {
                K(Ed.Ad(app, "urun", s["urun_id"])),
                Tr.SayiBicim(s.Tam("okutulan_adet") > 0 ? s["okutulan_adet"] : s["planlanan_adet"], 0),
                "□ Tam   □ Eksik",
                "",
            }).ToList();
            b.Bolum("Mekanda teslim edilen ürünler");
            b.Tablo(new[] { "Ürün", "Adet", "Kontrol", "Not" }, satirlar, new[] { 1 }, null, null, 22f);
            b.UzunMetin("Kurulum notu", kir?.Metin("kurulum_notu"));
            // The captured signature image is shown only when the field is set, a path is resolved
            // and the file exists on disk.
            if (k.Metin("imza").Length > 0)
            {
                string? yol = app.DosyaYolu(k.Metin("imza"));
                if (yol != null && File.Exists(yol))
                {
                    b.Bolum("Müşteri yetkilisi imzası");
                    b.Gorsel(yol, 60f, null, Hiza.Sol);
                }
            }
            b.Paragraf("Yukarıdaki ürünleri sağlam ve eksiksiz teslim aldım. Etkinlik süresince ürünlerin korunmasından, kayıp ve hasardan sözleşme şartlarına göre sorumluyum.", Hiza.IkiYana);
            // The receiver name is the dispatch's teslim_alan, or the rental's teslim_alacak_kisi
            // when that is empty.
            b.Imzalar(new Imza("Teslim eden", k.Metin("teslim_eden")),
                new Imza("Teslim alan (müşteri yetkilisi)", k.Metin("teslim_alan").Length > 0 ? k.Metin("teslim_alan") : kir?.Metin("teslim_alacak_kisi")));
        }

        // ════════════ Dönüş tutanağı ════════════
        public static void DonusTutanagi(BelgeYazici b, Kayit k, Uygulama app)
        {
            SevkBasligi(b, app, k);
            // Returned = sound + damaged + dirty, and the Eksik column shows the stored
            // kayip_adet, in bold when positive. With 20 out, 15 sound, 2 damaged, 1 dirty and 2
            // lost, the row reads Dönen 18 and Eksik **2**.
            var satirlar = app.Kalemler("sevk", k.Id).Select(s => (IReadOnlyList<string>)new[]
            {
                K(Ed.Ad(app, "urun", s["urun_id"])),
                Tr.SayiBicim(s["planlanan_adet"], 0),
                Tr.SayiBicim(s.Tam("saglam_adet") + s.Tam("hasarli_adet") + s.Tam("kirli_adet"), 0),
                Tr.SayiBicim(s["saglam_adet"], 0),
                Tr.SayiBicim(s["hasarli_adet"], 0),
                Tr.SayiBicim(s["kirli_adet"], 0),
                s.Tam("kayip_adet") > 0 ? "**" + s.Tam("kayip_adet") + "**" : "0",
            }).ToList();
            b.Bolum("Söküm / dönüş sayımı");
            b.Tablo(new[] { "Ürün", "Çıkan", "Dönen", "Sağlam", "Hasarlı", "Kirli", "Eksik" }, satirlar, new[] { 1, 2, 3, 4, 5, 6 });
            b.UzunMetin("Fark notu", k.Metin("fark_notu"));
            // Fixed text explaining that missing and damaged items lead to a damage record and how
            // the charge is based.
            b.Not("Eksik ve hasarlı ürünler için hasar / kayıp kaydı açılır; bedel sözleşmedeki yenileme bedeli ya da onarım maliyetinden hesaplanır.");
            b.Imzalar(new[] { "Teslim eden (müşteri)", "Teslim alan (depo)" });
        }

        // ════════════ Hasar / kayıp bildirimi ════════════
        public static void HasarBildirim(BelgeYazici b, Kayit k, Uygulama app)
        {
            var m = Ed.Bul(app, "musteri", k["musteri_id"]);
            var urun = Ed.Bul(app, "urun", k["urun_id"]);
            // The VAT rate is the hasar_kdv_orani setting, with 20 passed as the fallback.
            decimal kdv = Ed.AyarD(app, "hasar_kdv_orani", 20);
            b.Kutular(new KutuIcerigi("Sayın", MusteriSatirlari(app, m)),
                new KutuIcerigi("Kayıt", new[] { "Kayıt no: " + k.Metin("kayit_no"), "Tespit: " + TS(k["tespit_tarihi"]) + " · " + app.Goster("hasar_kayip", "tespit_yeri", k["tespit_yeri"]), "Kiralama: " + Ed.Ad(app, "kiralama", k["kiralama_id"]) }));
            // The damage type label is lower-cased with Tr.TrKucuk so it reads inside the
            // sentence.
            b.Paragraf(Ed.Ad(app, "kiralama", k["kiralama_id"]) + " sözleşmesi kapsamında kiraladığınız ekipmanın dönüş sayımında aşağıdaki " + Tr.TrKucuk(app.Goster("hasar_kayip", "tur", k["tur"])) + " tespit edilmiştir.", Hiza.IkiYana);
            b.TanimTablosu(new[]
            {
                ("Ürün", K(urun?.Metin("ad"))),
                ("Adet", Tr.SayiBicim(k["adet"], 0)),
                ("Birim", Cevir.Bos(k["ekipman_birim_id"]) ? "—" : Ed.Ad(app, "ekipman_birim", k["ekipman_birim_id"])),
                ("Bedel yöntemi", app.Goster("hasar_kayip", "bedel_yontemi", k["bedel_yontemi"])),
                ("Yenileme bedeli (birim)", P(urun?["yenileme_bedeli"])),
                ("Onarım maliyeti", P(k["onarim_maliyeti"])),
            }, 2);
            b.UzunMetin("Açıklama", k.Metin("aciklama"));
            // Only one photo is shown: the whole fotograflar value is resolved as a single path,
            // and it is drawn only if that file exists.
            if (k.Metin("fotograflar").Length > 0)
            {
                string? foto = app.DosyaYolu(k.Metin("fotograflar"));
                if (foto != null && File.Exists(foto))
                    b.Gorsel(foto, 180f, null, Hiza.Orta);
            }
            // VAT and the payable amount are each rounded to 2 decimals from the unrounded charge.
            // A charge of 1250.00 at 20 gives 250.00 VAT and 1500.00 payable.
            decimal bedel = k.Ondalik("musteri_bedeli");
            b.Toplamlar(new[]
            {
                ("Bedel (KDV hariç)", bedel),
                ("KDV (%" + Tr.SayiBicim(kdv, 0) + ")", Ed.Yuvarla(bedel * kdv / 100, 2)),
                ("Ödenecek tutar", Ed.Yuvarla(bedel * (1 + kdv / 100), 2)),
            }, "₺");
            b.Paragraf("Bedelin 7 gün içinde ödenmesini ya da itirazınızı yazılı olarak bildirmenizi rica ederiz. Teminatınız varsa bedel teminattan mahsup edilebilir.", Hiza.IkiYana);
            b.Imzalar(new Imza("Firma yetkilisi", app.Ayar("firma_adi", "")?.ToString()), new Imza("Müşteri", m?.Metin("unvan")));
        }

        // ════════════ İş emri ════════════
        public static void IsEmri(BelgeYazici b, Kayit k, Uygulama app)
        {
            // Both the rental and the venue are read directly from the task record and may be
            // null.
            var kir = Ed.Bul(app, "kiralama", k["kiralama_id"]);
            var mekan = Ed.Bul(app, "mekan", k["mekan_id"]);
            b.Kutular(new KutuIcerigi("Görev", new[]
            {
                app.Goster("gorev_plani", "tur", k["tur"]) + " · " + k.Metin("gorev_no"),
                "Başlangıç: " + TS(k["baslangic"]),
                "Bitiş: " + TS(k["bitis"]),
                "Tahmini süre: " + Tr.SayiBicim(k.Ondalik("tahmini_sure_saat"), 1) + " saat",
                "Araç: " + Ed.Ad(app, "arac", k["arac_id"]),
            }), new KutuIcerigi("Mekan", MekanSatirlari(app, mekan)));
            // Team member names come from the task's own items through their personnel ids.
            var ekip = app.Kalemler("gorev_plani", k.Id).Select(e => Ed.Ad(app, "personel", e["personel_id"])).ToList();
            // The customer contact and map link fall back to "—" when there is no rental or the
            // link is empty.
            b.TanimTablosu(new[]
            {
                ("Etkinlik", K(kir?.Metin("etkinlik_adi"))),
                ("Etkinlik başlangıcı", TS(kir?["etkinlik_bas"])),
                ("Ekip lideri", Ed.Ad(app, "personel", k["ekip_lideri_id"])),
                ("Ekip", ekip.Count == 0 ? "—" : string.Join(", ", ekip)),
                ("Müşteri yetkilisi", kir == null ? "—" : K(kir.Metin("teslim_alacak_kisi")) + " " + Tr.TelefonBicim(kir.Metin("teslim_alacak_tel"))),
                ("Harita", mekan?.Metin("konum_url") is { Length: > 0 } harita ? K(harita) : "—"),
            }, 1);
            // The access note joins the non-empty lines. Its last line, about vehicle access,
            // lift, floor and power, is always present, so the block is never empty when a venue
            // exists.
            if (mekan != null)
                b.UzunMetin("Erişim notu", string.Join("\n", new[]
                {
                    mekan.Metin("erisim_notu"),
                    mekan.Metin("kurulum_saat_kisiti").Length > 0 ? "Saat kısıtı: " + mekan.Metin("kurulum_saat_kisiti") : "",
                    "Araç erişimi: " + app.Goster("mekan", "arac_erisimi", mekan["arac_erisimi"]) + " · Yük asansörü: " + (mekan.Bool("yuk_asansoru") ? "var" : "yok") + " · Zemin: " + app.Goster("mekan", "zemin", mekan["zemin"]) + " · Elektrik: " + app.Goster("mekan", "elektrik", mekan["elektrik"]),
                }.Where(x => x.Length > 0)));
            // The loading checklist is printed only when a rental is found, with rows from
            // Ed.MalzemeListesi.
            if (kir != null)
            {
                b.Bolum("Malzeme listesi");
                b.Tablo(new[] { "Raf", "Ürün", "Adet", "Yüklendi" },
                    Ed.MalzemeListesi(app, kir.Id).Select(x => (IReadOnlyList<string>)new[] { x.RafYeri.Length > 0 ? x.RafYeri : "—", K(x.Ad), Tr.SayiBicim(x.Adet, 0), "□" }).ToList(),
                    new[] { 2 }, null, null, 18f);
            }
            b.UzunMetin("Uyarılar", k.Metin("uyarilar"));
            b.UzunMetin("Görev notu", k.Metin("gorev_notu"));
            b.Imzalar(new[] { "Ekip lideri", "Operasyon sorumlusu" });
        }

        // ════════════ Ekipman etiketleri ════════════
        private static void Etiket(BelgeIcerigi b, Uygulama app, Kayit birim)
        {
            // Draws one label into a single column: QR code of the barcode, the barcode in bold,
            // then the product name. A container shows its content count; any other unit shows its
            // serial number when it has one.
            var urun = Ed.Bul(app, "urun", birim["urun_id"]);
            string barkod = birim.Metin("barkod");
            b.Karekod(barkod, 70f, Hiza.Sol);
            b.Paragraf("**" + K(barkod) + "**", Hiza.Sol, false, 13f);
            b.Paragraf(K(urun?.Metin("ad")) + (birim.Metin("birim_tipi") == "konteyner" ? " · " + birim.Tam("icerik_adet") + " adet" : birim.Metin("seri_no").Length > 0 ? " · SN " + K(birim.Metin("seri_no")) : ""), Hiza.Sol, true);
        }

        /// <summary>
        /// Prints the same unit's label four times, as two rows of two separated by a line.
        /// </summary>
        public static void EkipmanEtiketi(BelgeYazici b, Kayit k, Uygulama app)
        {
            b.IkiSutun(sol => Etiket(sol, app, k), sag => Etiket(sag, app, k));
            b.Cizgi();
            b.IkiSutun(sol => Etiket(sol, app, k), sag => Etiket(sag, app, k));
            b.Not("Karekod içeriği birim barkodudur (" + K(k.Metin("barkod")) + "); USB okuyucu ya da telefon kamerasıyla okutulur. Termal etiket yazıcıda 50×25 mm, A4'te kesilerek kullanılır.");
        }

        /// <summary>
        /// Prints labels for up to 40 units of the product, ordered by barcode and excluding units
        /// in status kayip, hurda, satildi or tedarikciye_iade.
        /// </summary>
        public static void UrunEtiketleri(BelgeYazici b, Kayit k, Uygulama app)
        {
            var birimler = app.Listele("ekipman_birim", new Kosul { ["urun_id"] = k.Id, ["durum not in"] = new[] { "kayip", "hurda", "satildi", "tedarikciye_iade" } }, "barkod ASC", 40);
            // Units are paired two per row. With an odd count the last right column stays empty.
            // solBirim and sagBirim are fresh locals in each pass, so each row's lambdas use their
            // own pair.
            for (int i = 0; i < birimler.Count; i += 2)
            {
                var solBirim = birimler[i];
                var sagBirim = i + 1 < birimler.Count ? birimler[i + 1] : null;
                b.IkiSutun(sol => Etiket(sol, app, solBirim), sag => { if (sagBirim != null) Etiket(sag, app, sagBirim); });
                b.Cizgi();
            }
            // The "(ilk 40 birim)" suffix appears whenever the count equals the limit, which
            // covers both exactly 40 units and more.
            b.Not(birimler.Count + " birim etiketi · " + K(k.Metin("ad")) + (birimler.Count == 40 ? " (ilk 40 birim)" : ""));
        }

        // ════════════ Ekipman geçmişi ════════════
        public static void EkipmanGecmisi(BelgeYazici b, Kayit k, Uygulama app)
        {
            var urun = Ed.Bul(app, "urun", k["urun_id"]);
            b.TanimTablosu(new[]
            {
                ("Barkod", k.Metin("barkod")),
                ("Ürün", K(urun?.Metin("ad"))),
                ("Seri no", k.Metin("seri_no").Length > 0 ? K(k.Metin("seri_no")) : "—"),
                ("Durum", app.Goster("ekipman_birim", "durum", k["durum"])),
                ("Alış", T(k["alis_tarihi"]) + (k.Ondalik("alis_bedeli") > 0 ? " · " + P(k["alis_bedeli"]) : "")),
                ("Garanti", T(k["garanti_bitis"])),
                ("Kullanım", Tr.SayiBicim(k["kullanim_sayisi"], 0) + " · çalışma " + Tr.SayiBicim(k.Ondalik("calisma_saati"), 1) + " saat"),
                ("Son / sonraki bakım", T(k["son_bakim"]) + " / " + T(k["sonraki_bakim"])),
            }, 2);
            // The QR code of the barcode is placed to the right, after the details table.
            b.Karekod(k.Metin("barkod"), 60f, Hiza.Sag);
            b.Bolum("Bakım ve servis geçmişi");
            // Maintenance history, newest start first. External work shows the service company,
            // and everything else shows "İç ekip".
            b.Tablo(new[] { "İş emri", "Tür", "Başlangıç", "Bitiş", "Yapan", "Maliyet", "Sonuç" },
                app.Listele("bakim", new Kosul { ["ekipman_birim_id"] = k.Id }, "baslangic DESC").Select(x => (IReadOnlyList<string>)new[]
                {
                    x.Metin("bakim_no"),
                    app.Goster("bakim", "tur", x["tur"]),
                    T(x["baslangic"]),
                    T(x["gercek_bitis"]),
                    x.Metin("yapan") == "dis_servis" ? K(x.Metin("servis_firma")) : "İç ekip",
                    P(x["maliyet"]),
                    app.Goster("bakim", "sonuc", x["sonuc"]),
                }).ToList(), new[] { 5 });
            b.Bolum("Kiralama hareketleri");
            // The scanned code list is wrapped in commas on both sides and matched against
            // "%,barcode,%", so barcode B1 does not match B12. COALESCE turns a null list into an
            // empty one. The barcode is passed as a parameter, and only the 30 latest scans are
            // returned.
            b.Tablo(new[] { "Sevk", "Tür", "Kiralama", "Okutma" },
                app.Db.Satirlar("SELECT s.`sevk_no`, s.`tur`, s.`kiralama_id`, c.`okutma_zamani` FROM `sevk_kalem` c JOIN `sevk` s ON s.`id` = c.`sevk_id` WHERE (',' || COALESCE(c.`okutulan_kodlar`,'') || ',') LIKE ? ORDER BY c.`okutma_zamani` DESC LIMIT 30", "%," + k.Metin("barkod") + ",%")
                    .Select(x => (IReadOnlyList<string>)new[] { x.Metin("sevk_no"), app.Goster("sevk", "tur", x["tur"]), Ed.Ad(app, "kiralama", x["kiralama_id"]), TS(x["okutma_zamani"]) }).ToList(),
                null);
            b.Bolum("Hasar / kayıp kayıtları");
            // Damage records of this unit are listed with null passed as the sort argument.
            b.Tablo(new[] { "Kayıt", "Tarih", "Tür", "Durum" },
                app.Listele("hasar_kayip", new Kosul { ["ekipman_birim_id"] = k.Id }, null)
                    .Select(x => (IReadOnlyList<string>)new[] { x.Metin("kayit_no"), TS(x["tespit_tarihi"]), app.Goster("hasar_kayip", "tur", x["tur"]), app.Goster("hasar_kayip", "durum", x["durum"]) }).ToList(),
                null);
        }

        // ════════════ Alt kiralama formu ════════════
        public static void AltKiralamaFormu(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The supplier is read from the musteri table through tedarikci_id. The rental may be
            // null, and its line then shows "—".
            var ted = Ed.Bul(app, "musteri", k["tedarikci_id"]);
            var kir = Ed.Bul(app, "kiralama", k["kiralama_id"]);
            b.Kutular(new KutuIcerigi("Tedarikçi (meslektaş)", MusteriSatirlari(app, ted)), new KutuIcerigi("Teslim", new[]
            {
                "Teslim alma: " + TS(k["teslim_alma"]),
                "İade: " + TS(k["iade_tarihi"]),
                "Teslim şekli: " + app.Goster("alt_kiralama", "teslim_sekli", k["teslim_sekli"]),
                kir == null ? "—" : "Etkinlik: " + K(kir.Metin("etkinlik_adi")) + " · " + Ed.Ad(app, "mekan", kir["mekan_id"]),
            }));
            int s = 0;
            b.Tablo(new[] { "#", "Ürün", "Adet", "Gün", "Günlük birim", "Tutar" },
                app.Kalemler("alt_kiralama", k.Id).Select(x => (IReadOnlyList<string>)new[] { (++s).ToString(Ed.Inv), K(Ed.Ad(app, "urun", x["urun_id"])), Tr.SayiBicim(x["adet"], 0), x.Tam("gun").ToString(Ed.Inv), P(x["gunluk_maliyet"]), P(x["tutar"]) }).ToList(),
                new[] { 2, 3, 4, 5 });
            // The total is the item total plus transport: 3000 + 500 = 3500.
            b.Toplamlar(new[]
            {
                ("Kalem toplamı", k.Ondalik("kalem_toplami")),
                ("Nakliye", k.Ondalik("nakliye_maliyeti")),
                ("Toplam", k.Ondalik("kalem_toplami") + k.Ondalik("nakliye_maliyeti")),
            }, "₺");
            b.UzunMetin("Hasar sorumluluğu", k.Metin("hasar_sorumlulugu_notu"));
            // The ordering party is the firm name setting, and the supplier's approval uses its
            // title.
            b.Imzalar(new Imza("Sipariş veren", app.Ayar("firma_adi", "")?.ToString()), new Imza("Tedarikçi onayı", ted?.Metin("unvan")));
        }

        // ════════════ Bakım formu ════════════
        public static void BakimFormu(BelgeYazici b, Kayit k, Uygulama app)
        {
            // The result row adds the scrap count only when hurda_adet is positive. The unit and
            // damage record rows fall back to "—" when their ids are empty.
            b.TanimTablosu(new[]
            {
                ("İş emri", k.Metin("bakim_no")),
                ("Tür", app.Goster("bakim", "tur", k["tur"])),
                ("Ürün", K(Ed.Ad(app, "urun", k["urun_id"]))),
                ("Birim", Cevir.Bos(k["ekipman_birim_id"]) ? "—" : Ed.Ad(app, "ekipman_birim", k["ekipman_birim_id"])),
                ("Adet", Tr.SayiBicim(k["adet"], 0)),
                ("Durum", app.Goster("bakim", "durum", k["durum"])),
                ("Başlangıç", T(k["baslangic"])),
                ("Planlanan bitiş", T(k["planlanan_bitis"])),
                ("Gerçek bitiş", T(k["gercek_bitis"])),
                ("Yapan", k.Metin("yapan") == "dis_servis" ? "Dış servis: " + K(k.Metin("servis_firma")) : "İç ekip"),
                ("Sorumlu", Ed.Ad(app, "personel", k["sorumlu_id"])),
                ("Maliyet", P(k["maliyet"])),
                ("Sonuç", Cevir.Bos(k["sonuc"]) ? "—" : app.Goster("bakim", "sonuc", k["sonuc"]) + (k.Tam("hurda_adet") > 0 ? " (" + k.Tam("hurda_adet") + " hurda)" : "")),
                ("Hasar kaydı", Cevir.Bos(k["hasar_kayip_id"]) ? "—" : Ed.Ad(app, "hasar_kayip", k["hasar_kayip_id"])),
            }, 2);
            b.Bolum("Yapılan işlemler");
            // A fixed checklist with empty cells filled in by hand. Array.Empty<int>() passes no
            // alignment columns.
            b.Tablo(new[] { "İşlem / kontrol", "Sonuç", "Not" }, new List<IReadOnlyList<string>>
            {
                new[] { "Gözle kontrol / temizlik", "□ Uygun  □ Değil", "" },
                new[] { "Elektrik / bağlantı kontrolü", "□ Uygun  □ Değil", "" },
                new[] { "Parça değişimi", "", "" },
                new[] { "Fonksiyon testi", "□ Uygun  □ Değil", "" },
            }, Array.Empty<int>(), null, null, 24f);
            b.UzunMetin("Not", k.Metin("aciklama"));
            // Two signature lines: the person who did the work and the warehouse manager.
            b.Imzalar(new[] { "Bakımı yapan", "Depo sorumlusu" });
        }
    }
}
