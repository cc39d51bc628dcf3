/*
 * Runs the rental record's save hooks and the stock, deposit, finance and shipment checks they
 * rely on. KiralamaOnce validates and fills derived fields before a save, and KiralamaSonra
 * rebuilds line values, blocks and money totals after it. Shortages come from EksikListesi, which
 * compares each product's need from UrunIhtiyaci with Musait over the product's BlokDonemi.
 * Mutabakat totals completed depot exits and returns per product, and KalemAdetleriYenile spreads
 * those totals back over the rental lines. User-facing rules are skipped when Sistem is set, which
 * is how SistemKaydet-driven status moves get through.
 */
using System.Data;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;

namespace RaldaRix;

/// <summary>Etkinlik / podyum ekipmanı kiralama modülü — çekirdek iş mantığı (kiralama, filo, denetim hesapları).</summary>
public static partial class Ed
{
	/// <summary>
	/// k is the incoming record and eski the stored one, or null on create. A non-null kalemler is
	/// treated as a line change. The method fills derived fields, rejects disallowed changes by
	/// throwing Hata, and returns k for saving.
	/// </summary>
	public static Kayit KiralamaOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
	{
		TarihSirasi(k);
		var eskiDurum = eski?.Metin("durum") ?? "";
		var durum = k.Metin("durum");

		// Uygulamanın yazdığı alanlar (kullanıcı dokunsa da tutarlı kalsın)
		if (durum.Length == 0) k["durum"] = durum = "opsiyon";
		k["kira_gun"] = KiraGun(app, k);
		// The departure date is recomputed when it is empty, or when its stored value still equals
		// the default derived from eski and kurulum_bas has moved. A date the user typed differs
		// from that default and so survives a setup date change.
		if (Cevir.Bos(k["depo_cikis_plan"]) || (eski != null && Metin(eski["depo_cikis_plan"]) == VarsayilanCikis(app, eski) && Metin(k["kurulum_bas"]) != Metin(eski["kurulum_bas"]))) k["depo_cikis_plan"] = VarsayilanCikis(app, k);
		// This mirrors the departure rule, but the return default also follows sokum_bit and
		// mekan_id, so changing the venue re-derives it unless it was set by hand.
		if (Cevir.Bos(k["depo_donus_plan"]) || (eski != null && Metin(eski["depo_donus_plan"]) == VarsayilanDonus(app, eski) && (Metin(k["sokum_bit"]) != Metin(eski["sokum_bit"]) || Metin(k["mekan_id"]) != Metin(eski["mekan_id"])))) k["depo_donus_plan"] = VarsayilanDonus(app, k);

		if (!Sistem)
		{
			// An empty previous status means a new record, so cancelling on create is allowed.
			// Otherwise cancellation is only accepted from opsiyon, kesin or hazirlaniyor.
			if (durum == "iptal" && eskiDurum != "iptal" && eskiDurum.Length > 0 && !(eskiDurum is "opsiyon" or "kesin" or "hazirlaniyor"))
				throw new Hata("İptal yalnızca opsiyon, kesin ve hazırlanıyor durumlarında yapılabilir.");
			// Keeping the same automatic status passes. Only moving into one of these statuses
			// needs Yetkili.
			if (OtomatikDurumlar.Contains(durum) && durum != eskiDurum && !Yetkili(app))
				throw new Hata("Bu durum okutma, görev ve kapanış ekranlarından kendiliğinden ilerler; elle seçilemez.");
			if (SevkSonrasi.Contains(eskiDurum) && kalemler != null && eski != null)
			{
				// Kiralama fazlası: sevk sonrası yalnızca ek sevk — adet artabilir, kalem silinemez
				var yeni = kalemler.Where(s => !Cevir.Bos(s["id"])).ToDictionary(s => s.Tam("id"), s => s.Tam("adet"));
				foreach (var es in app.Kalemler("kiralama", eski.Id))
					if (!yeni.TryGetValue(es.Id, out var adet) || adet < es.Tam("adet"))
						throw new Hata("Sevk edilmiş kiralamada kalem silinemez ve adet azaltılamaz; yalnızca adet artırılabilir (ek sevk).");
			}
		}

		// Gün çarpanı elle ezildi → denetim
		if (eski != null && kalemler != null)
		{
			// An audit row is written only when carpan_elle is positive and the line is new or its
			// value changed. The old gun_carpani is logged, or 0 for a new line.
			var eskiS = app.Kalemler("kiralama", eski.Id).ToDictionary(s => s.Id);
			foreach (var s in kalemler.Where(s => s.Ondalik("carpan_elle") > 0))
			{
				var onceki = Cevir.Bos(s["id"]) ? null : eskiS.GetValueOrDefault(s.Tam("id"));
				if (onceki == null || onceki.Ondalik("carpan_elle") != s.Ondalik("carpan_elle"))
					app.KayitEkle("carpan_elle", "kiralama", eski.Id, $"{Metin(s["aciklama"])}: gün çarpanı elle {CY.Veri.Tr.SayiBicim(onceki?.Ondalik("gun_carpani") ?? 0, 2)} → {CY.Veri.Tr.SayiBicim(s.Ondalik("carpan_elle"), 2)}");
			}
		}
		var belgeKalemleri = BelgeKalemleri(app, "kiralama", k, eski, kalemler);
		var genel = GenelToplam(k.Ondalik("ara_toplam"), k.Ondalik("genel_iskonto_orani"), k.Ondalik("kdv_tutari"));
		var musteri = Bul(app, "musteri", k["musteri_id"]);

		// Opsiyon bitişi — oluşturmadan itibaren AYAR'daki gün (varsayılan 3); elle girilmişse dokunulmaz
		if (durum == "opsiyon" && Cevir.Bos(k["opsiyon_bitis"]))
		{
			// The ceiling is the creation time, or now for a new record, plus opsiyon_gun days in
			// hours. With the default of 3, a rental created at noon gets a ceiling 72 hours
			// later. It is stored only when opsiyon_bitis is empty.
			var tavan = SaatEkle(eski?.MetinVeyaNull("olusturma") ?? CY.Veri.Tr.Simdi(), 24.0 * AyarT(app, "opsiyon_gun", 3));
			var altInis = Cevir.Bos(k["kurulum_bas"]) ? tavan : SaatEkle(k["kurulum_bas"], -48.0); // opsiyon etkinlikten en geç 48 saat önce düşer
			k["opsiyon_bitis"] = En(tavan, altInis, true);
		}
		// Ödeme vadeleri
		if (Cevir.Bos(k["bakiye_vade"]) && Gun(k["etkinlik_bas"]).Length == 10)
		{
			// With no customer or vade_gun 0, the balance falls due on the event start. Otherwise
			// it falls due vade_gun days after the event end, so an end on the 10th with 30 days
			// gives the 40th day counted from the start of that month.
			var gun = musteri?.Tam("vade_gun") ?? 0;
			k["bakiye_vade"] = gun == 0 ? Gun(k["etkinlik_bas"]) : GunEkle(Gun(k["etkinlik_bit"]), (int)gun);
		}
		// The length check of 10 means only a full day value triggers the due-date defaults.
		if (Cevir.Bos(k["kapora_vade"]) && Gun(k["etkinlik_bas"]).Length == 10)
			k["kapora_vade"] = En(GunEkle(CY.Veri.Tr.Bugun(), 3), Gun(k["etkinlik_bas"]), true); // etkinlikten sonra kapora istenmez

		// Kesin sipariş denetimi — kesinleşmede ve kesin siparişin tarih / kalemi değişince
		var kesinOldu = KesinDurumlar.Contains(durum) && !KesinDurumlar.Contains(eskiDurum);
		// An already firm order counts as changed when lines were submitted or its dates moved.
		// Only the first case, kesinOldu, runs the deposit and risk checks.
		var kesinDegisti = KesinDurumlar.Contains(durum) && KesinDurumlar.Contains(eskiDurum) && (kalemler != null || TarihDegisti(k, eski));
		if (!Sistem && (kesinOldu || kesinDegisti))
		{
			if (musteri != null && musteri.Bool("kara_liste")) throw new Hata($"Müşteri kara listede ({musteri.Metin("kara_liste_nedeni")}); kiralama kesinleştirilemez.");
			if (k.Bool("onay_bekliyor")) throw new Hata("İskonto yönetici onayı bekliyor; kiralama kesinleştirilemez.");
			if (kesinOldu)
			{
				// Deposit and risk are checked once, at the move into a firm status. Stock is
				// checked on every firm change.
				KaporaDenetimi(app, k, eski, genel);
				RiskDenetimi(app, musteri, eski?.Id ?? 0, genel);
			}
			StokDenetimi(app, k, eski?.Id ?? 0, belgeKalemleri);
			// Kesin siparişin tarih / kalemi değişti → denetim kaydı
			if (kesinDegisti && !kesinOldu && eski != null)
				app.KayitEkle("kesin_degisiklik", "kiralama", eski.Id, $"{eski.Metin("kiralama_no")}: kesin siparişte tarih / kalem değişti");
		}
		else if (!Sistem && durum == "opsiyon" && (eski == null || kalemler != null || TarihDegisti(k, eski)))
		{
			// Opsiyon stok bloklamaz; yetersiz stok yalnızca uyarılır
			var eksik = EksikListesi(app, k, eski?.Id ?? 0, belgeKalemleri, false);
			// Options pass false to EksikListesi, so other options' blocks also count against
			// availability, and the save goes ahead with only a warning.
			if (eksik.Count > 0) app.Bildir("uyari", "Opsiyon kaydedildi ancak stok yetersiz: " + string.Join(", ", eksik.Select(e => $"{e.Adet} adet {e.Ad}")) + ".");
		}
		// The reason is filled only on the move into iptal and only when the user left it empty.
		if (durum == "iptal" && eskiDurum != "iptal" && Cevir.Bos(k["iptal_nedeni"])) k["iptal_nedeni"] = "Kullanıcı tarafından iptal";
		return k;
	}

	/// <summary>Kapora şartı AYAR'da açıksa kapora tahsil edilmeden kesinleştirme yönetici onayı ister.</summary>
	static void KaporaDenetimi(Uygulama app, Kayit k, Kayit? eski, decimal genel)
	{
		// Returns unless the kapora_sarti setting is on, and the setting is on when absent.
		if (!AyarB(app, "kapora_sarti", true)) return;
		// kapora is genel × kapora_orani / 100, rounded to 2 places. For example, 12,000 at 25
		// gives 3,000. A zero or negative result means no deposit is due.
		var kapora = Yuvarla(genel * k.Ondalik("kapora_orani") / 100, 2);
		if (kapora <= 0) return;
		// A record not yet saved has no collections, so alinan is 0. Only incoming kapora rows
		// count.
		var alinan = eski == null ? 0 : app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `kiralama_id` = ? AND `yon` = 'giris' AND `tur` = 'kapora'", eski.Id);
		if (alinan >= kapora) return;
		if (!Yetkili(app)) throw new Hata($"Kapora ({Para(kapora)}) tahsil edilmeden kesinleştirme yönetici onayı ister; alınan kapora {Para(alinan)}.");
		// An authorized user passes. The bypass is logged only when there is a logged-in user and
		// a stored record.
		if (app.Kimlik.Kullanici != null && eski != null) app.KayitEkle("kapora_onay", "kiralama", eski.Id, $"Kapora tahsil edilmeden yönetici onayıyla kesinleştirildi ({Para(alinan)} / {Para(kapora)})");
	}

	/// <summary>
	/// A risk_limiti of zero or less means no limit. haric keeps this rental's own balance out of
	/// the sum.
	/// </summary>
	static void RiskDenetimi(Uygulama app, Kayit? musteri, long haric, decimal genel)
	{
		if (musteri == null || musteri.Ondalik("risk_limiti") <= 0) return;
		var bakiye = MusteriBakiye(app, musteri.Id, haric);
		// With bakiye 40,000, an order of 15,000 and a limit of 50,000, the sum of 55,000 exceeds
		// the limit, so an unauthorized user is rejected. An authorized user passes with no audit
		// row.
		if (bakiye + genel <= musteri.Ondalik("risk_limiti")) return;
		if (!Yetkili(app)) throw new Hata($"Risk limiti aşılıyor (bakiye {Para(bakiye)} + sipariş {Para(genel)} > limit {Para(musteri.Ondalik("risk_limiti"))}); kesinleştirme yönetici onayı ister.");
	}

	/// <summary>Kalemlerin ürün ihtiyacına göre blok döneminde yetmeyen stok satırları (kesinleştirmede hata, opsiyonda uyarı buna dayanır).</summary>
	public static List<EksikKalem> EksikListesi(Uygulama app, Kayit k, long kiralamaId, IEnumerable<Kayit> kalemler, bool yalnizKesin)
	{
		var liste = new List<EksikKalem>();
		foreach (var (urunId, toplam) in UrunIhtiyaci(app, kalemler))
		{
			var urun = app.Bul("urun", urunId);
			if (urun == null) continue;
			var (bas, bit) = BlokDonemi(app, k, urun);
			var mus = Musait(app, urunId, bas, bit, yalnizKesin, kiralamaId);
			// The shortfall is toplam minus the availability floored at zero. A need of 10 against
			// an availability of 4 gives 6, and against -2 it gives 10.
			if (toplam > mus.Musait)
				liste.Add(new EksikKalem(urunId, urun.Metin("ad"), toplam, mus.Musait, toplam - Math.Max(0, mus.Musait), mus.EnDarGun));
		}
		return liste;
	}

	static void StokDenetimi(Uygulama app, Kayit k, long kiralamaId, List<Kayit> kalemler)
	{
		// The first pass counts only firm blocks, and any shortfall there stops the save.
		var eksikler = EksikListesi(app, k, kiralamaId, kalemler, true);
		if (eksikler.Count > 0) throw new Hata("Eksik " + string.Join(", ", eksikler.Select(e => $"{e.Adet} adet {e.Ad}")) + "; alt kiralama oluşturun ya da adedi azaltın.");
		// Opsiyonlar sayılınca stok yetmiyorsa çakışan opsiyonlar için personel uyarılır
		var sinir = EksikListesi(app, k, kiralamaId, kalemler, false);
		if (sinir.Count == 0) return;
		var cakisan = new List<string>();
		foreach (var eksik in sinir)
		{
			var urun = app.Bul("urun", eksik.Urun);
			var (bas, bit) = BlokDonemi(app, k, urun);
			// For each such product, the rentals whose option blocks overlap the period are
			// collected, excluding this rental. Distinct names are reported once.
			cakisan.AddRange(Bloklar(app, eksik.Urun, bas, bit)
				.Where(b => b.Kaynak == "kiralama_opsiyon" && b.Kiralama != kiralamaId)
				.Select(b => app.GorunumAdi("kiralama", b.Kiralama)));
		}
		if (cakisan.Count > 0) app.Bildir("uyari", "Kesinleştirildi; çakışan opsiyonlar stoksuz kalabilir: " + string.Join(", ", cakisan.Distinct()) + ". Satış temsilcilerine haber verin.");
	}

	/// <summary>
	/// Runs after the save, so k.Id is set. The stored lines are read back rather than the
	/// submitted ones.
	/// </summary>
	public static void KiralamaSonra(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
	{
		var musteri = Bul(app, "musteri", k["musteri_id"]);
		// Kalem hesapları siparişin o anki gün ve müşteri bilgisiyle yeniden kurulur; uygunluk da o zaman damgalanır
		var tarihDegisti = kalemler != null || eski == null || TarihDegisti(k, eski);
		foreach (var s in app.Kalemler("kiralama", k.Id))
		{
			var veri = KalemHazirla(app, s, musteri, k.Tam("kira_gun"));
			var eklenenAlanlar = KalemHesapAlanlari.ToList();
			if (tarihDegisti && AktifDurumlar.Contains(k.Metin("durum")))
			{
				// musait_adet is refreshed only for active statuses. Otherwise it keeps its last
				// value, because it is not in the written field list.
				veri["musait_adet"] = KalemMusaitligi(app, k, veri, k.Id).musait;
				eklenenAlanlar.Add("musait_adet");
			}
			KalemYaz(app, "kiralama_kalem", s, veri, eklenenAlanlar);
			// Yeni satırda gün çarpanı elle girildiyse denetim kaydı
			if (eski == null && s.Ondalik("carpan_elle") > 0) app.KayitEkle("carpan_elle", "kiralama", k.Id, $"{veri.Metin("aciklama")}: gün çarpanı elle {CY.Veri.Tr.SayiBicim(s.Ondalik("carpan_elle"), 2)}");
		}
		// Blocks and money totals are refreshed after all lines are written, so both read the rows
		// just stored.
		KiralamaBloklari(app, k.Id);
		KiralamaFinansYenile(app, k.Id);
		// A new rental created from a quote marks that quote as accepted and links it to this
		// rental.
		if (eski == null && !Cevir.Bos(k["teklif_id"])) // talep → kiralamaya çevrilmiş teklif
			app.Db.Guncelle("teklif", new Kayit { ["durum"] = "kabul", ["kiralama_id"] = k.Id, ["guncelleme"] = CY.Veri.Tr.Simdi() }, k.Tam("teklif_id"));

		// Kesin siparişi iptal → iade edilmeyecek kapora denetimi
		var eskiDurum = eski?.Metin("durum") ?? "";
		if (k.Metin("durum") == "iptal" && KesinDurumlar.Contains(eskiDurum))
		{
			// The retained deposit is the incoming kapora total × iptal_kesinti_orani / 100, with
			// a default of 100. For example, 5,000 at 40 gives 2,000.
			var kapora = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `kiralama_id` = ? AND `tur` = 'kapora' AND `yon` = 'giris'", k.Id) * AyarD(app, "iptal_kesinti_orani", 100) / 100, 2);
			app.KayitEkle("kesin_iptal", "kiralama", k.Id, $"{k.Metin("kiralama_no")} kesin siparişi iptal edildi; iade edilmeyecek kapora {Para(kapora)}");
		}
	}

	/// <summary>Yalnızca opsiyon / iptal durumundaki kiralama silinebilir; kesin siparişler iptal edilir.</summary>
	public static void KiralamaSilOnce(Kayit k, Uygulama app)
	{
		// Any status other than opsiyon or iptal is refused before anything is deleted.
		if (k.Metin("durum") is not ("opsiyon" or "iptal")) throw new Hata("Yalnızca opsiyon ya da iptal durumundaki kiralama silinebilir; kesin siparişi iptal edin.");
		BloklariSil(app, "kiralama_id", k.Id);
		// Linked quotes are unlinked and set back to gonderildi, so they can be converted again.
		app.Db.Sorgu("UPDATE `teklif` SET `kiralama_id` = NULL, `durum` = 'gonderildi' WHERE `kiralama_id` = ?", k.Id);
	}

	/// <summary>Olaydan doğan otomatik ilerlemeler (ilk sevk, tam dönüş…); gerekçeleri denetim kaydına geçer.</summary>
	public static void DurumIlerlet(Uygulama app, long kiralamaId, string yeni, string neden)
	{
		var k = app.Bul("kiralama", kiralamaId);
		// A missing rental or an unchanged status does nothing, which keeps repeated events from
		// writing duplicate audit rows.
		if (k == null || k.Metin("durum") == yeni) return;
		SistemKaydet(app, "kiralama", kiralamaId, new Kayit { ["durum"] = yeni });
		app.KayitEkle("durum_ilerledi", "kiralama", kiralamaId, $"{k.Metin("kiralama_no")}: {app.Goster("kiralama", "durum", k["durum"])} → {app.Goster("kiralama", "durum", yeni)} ({neden})");
	}
	/// <summary>tahsilat'tan tahsil edilen / kalan ve alt kiralama maliyeti toplamları.</summary>
	public static void KiralamaFinansYenile(Uygulama app, long kiralamaId)
	{
		var k = app.Bul("kiralama", kiralamaId);
		if (k == null) return;
		// The total counts incoming kapora, interim, balance and damage payments, minus outgoing
		// iade rows. teminat rows are left out, so deposits held as security do not reduce the
		// amount due.
		var tahsil = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'giris' AND `tur` IN ('kapora','ara_odeme','bakiye','hasar_kayip_bedeli') THEN `tutar` WHEN `yon` = 'cikis' AND `tur` = 'iade' THEN -`tutar` ELSE 0 END),0) FROM `tahsilat` WHERE `kiralama_id` = ?", kiralamaId);
		// Müşteriye yansıyan hasar / kayıp bedelleri (KDV dahil) kalana eklenir
		var hasarKdv = AyarD(app, "hasar_kdv_orani", 20);
		// Damage charges passed to the customer, excluding waived or cancelled ones, get VAT at
		// hasar_kdv_orani, with a default of 20. A charge of 1,000 becomes 1,200.
		var hasar = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`musteri_bedeli`),0) FROM `hasar_kayip` WHERE `kiralama_id` = ? AND `musteriye_yansit` = 1 AND `durum` NOT IN ('vazgecildi','bulundu_iptal')", kiralamaId) * (1 + hasarKdv / 100), 2);
		var altMaliyet = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_maliyet`),0) FROM `alt_kiralama` WHERE `kiralama_id` = ? AND `durum` != 'iptal'", kiralamaId);
		// kalan = genel_toplam + damage − collected, so an overpayment makes it negative.
		var kalan = Yuvarla(k.Ondalik("genel_toplam") + hasar - tahsil, 2);
		app.Db.Guncelle("kiralama", new Kayit { ["tahsil_edilen"] = Yuvarla(tahsil, 2), ["hasar_kayip_toplam"] = hasar, ["alt_kiralama_maliyeti"] = Yuvarla(altMaliyet, 2), ["kalan"] = kalan }, kiralamaId);
		// Kalemin fiilen gelen alt kiralama adedi (iptal hariç)
		foreach (var s in app.Kalemler("kiralama", kiralamaId))
			if (s.Metin("kalem_turu") is "urun" or "alt_kiralama" && !Cevir.Bos(s["urun_id"]))
			{
				// Only sub-rental rows in onaylandi or a later status count as actually arriving.
				// The count is summed per product across every sub-rental of this rental.
				var n = app.Db.DegerTam("SELECT COALESCE(SUM(c.`adet`),0) FROM `alt_kiralama_kalem` c JOIN `alt_kiralama` a ON a.`id` = c.`alt_kiralama_id` WHERE a.`kiralama_id` = ? AND c.`urun_id` = ? AND a.`durum` IN ('onaylandi','teslim_alindi','sahada','iade_edildi','kapandi')", kiralamaId, s.Tam("urun_id"));
				// yalnızca gerçekten değişince yaz
				if (n != s.Tam("alt_kiralama_adet")) app.Db.Guncelle("kiralama_kalem", new Kayit { ["alt_kiralama_adet"] = n }, s.Id);
			}
	}

	public static decimal TeminatBakiye(Uygulama app, string alan, long id)
	{
		// alan is placed into the SQL text as a column name, so anything other than letters,
		// digits and underscore returns 0 without a query.
		if (alan == null || !Regex.IsMatch(alan, "^[A-Za-z0-9_]+$")) return 0;
		// The balance is security received in minus security refunded out, for rows where the
		// chosen column equals id.
		return app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `tur` = 'teminat_alis' AND `yon` = 'giris' THEN `tutar` WHEN `tur` = 'teminat_iade' AND `yon` = 'cikis' THEN -`tutar` ELSE 0 END),0) FROM `tahsilat` WHERE `" + alan + "` = ?", id);
	}

	public static List<MutabakatSatiri> Mutabakat(Uygulama app, long kiralamaId)
	{
		var ihtiyac = UrunIhtiyaci(app, app.Kalemler("kiralama", kiralamaId));
		// Only completed depo_exit shipments count, using the scanned quantity per product.
		var cikan = app.Db.Satirlar("SELECT c.`urun_id`, SUM(c.`okutulan_adet`) AS `n` FROM `sevk_kalem` c JOIN `sevk` s ON s.`id` = c.`sevk_id` WHERE s.`kiralama_id` = ? AND s.`tur` = 'depo_cikis' AND s.`durum` = 'tamamlandi' GROUP BY c.`urun_id`", kiralamaId).ToDictionary(r => r.Tam("urun_id"), r => r.Tam("n"));
		var donen = app.Db.Satirlar("SELECT c.`urun_id`, SUM(c.`saglam_adet`) AS `s`, SUM(c.`hasarli_adet`) AS `h`, SUM(c.`kirli_adet`) AS `k` FROM `sevk_kalem` c JOIN `sevk` s ON s.`id` = c.`sevk_id` WHERE s.`kiralama_id` = ? AND s.`tur` = 'depo_donus' AND s.`durum` = 'tamamlandi' GROUP BY c.`urun_id`", kiralamaId).ToDictionary(r => r.Tam("urun_id"));
		// The product list is the union of planned, shipped and returned products, so an unplanned
		// shipment still gets a row with a plan of 0.
		var urunIdleri = ihtiyac.Keys.Concat(cikan.Keys).Concat(donen.Keys).Distinct();
		var liste = new List<MutabakatSatiri>();
		foreach (var urunId in urunIdleri)
		{
			var plan = ihtiyac.GetValueOrDefault(urunId);
			var cikanAdet = cikan.GetValueOrDefault(urunId);
			var varsa = donen.TryGetValue(urunId, out var d);
			var saglam = d?.Tam("s") ?? 0;
			var hasar = d?.Tam("h") ?? 0;
			var kirli = d?.Tam("k") ?? 0;
			var iade = saglam + hasar + kirli;
			// Missing is shipped minus returned, floored at zero. It is computed only once a
			// completed return exists for the product; before that it is 0 with varsa false.
			liste.Add(new MutabakatSatiri(urunId, Ad(app, "urun", urunId), plan, cikanAdet, iade, saglam, hasar, kirli, varsa ? Math.Max(0, cikanAdet - iade) : 0, varsa));
		}
		return liste.OrderBy(m => m.Ad, StringComparer.CurrentCulture).ToList();
	}
	public static void KalemAdetleriYenile(Uygulama app, long kiralamaId)
	{
		var mut = Mutabakat(app, kiralamaId).ToDictionary(m => m.Urun);
		// aynı ürün birden çok satırda geçerse çıkan / dönen adetler satırlara sırayla dağıtılır
		var kalan = mut.ToDictionary(kv => kv.Key, kv => (cikan: kv.Value.Cikan, donen: kv.Value.Donen));
		foreach (var s in app.Kalemler("kiralama", kiralamaId))
		{
			long cikan = 0, donen = 0;
			if (s.Metin("kalem_turu") is "urun" or "alt_kiralama" && kalan.TryGetValue(s.Tam("urun_id"), out var kt))
			{
				// If 15 of a product shipped and two lines ask for 10 and 8, the first line takes
				// 10 and the second 5. Returned is capped at the line's own shipped amount.
				cikan = Math.Min(s.Tam("adet"), kt.cikan); donen = Math.Min(cikan, kt.donen);
				kalan[s.Tam("urun_id")] = (kt.cikan - cikan, kt.donen - donen);
			}
			else if (s.Metin("kalem_turu") == "set" && !Cevir.Bos(s["set_paket_id"]))
			{
				// Set adedi, bileşenlerden en az tamamlanana göre sayılır; eksik parçadan tam set yazılmaz.
				var bilesenler = app.Kalemler("set_paket", s.Tam("set_paket_id"));
				if (bilesenler.Count > 0)
				{
					// A set counts as shipped only as many whole times as its scarcest component
					// allows. Example: component adet 3, 10 of it left gives 10 / 3 = 3 sets, then
					// capped at the line's adet; the line's 3 × 3 = 9 leave 1 for later lines.
					// Integer division drops partial sets.
					cikan = bilesenler.Min(b => kalan.TryGetValue(b.Tam("urun_id"), out var m) ? m.cikan / Math.Max(1, b.Tam("adet")) : 0);
					// The returned count uses the same scarcest-component rule as shipped and is
					// then capped at the sets shipped.
					donen = bilesenler.Min(b => kalan.TryGetValue(b.Tam("urun_id"), out var m) ? m.donen / Math.Max(1, b.Tam("adet")) : 0);
					cikan = Math.Min(cikan, s.Tam("adet"));
					// Each component's budget is reduced by the whole sets counted times its
					// per-set adet, so partial leftovers stay for later lines.
					donen = Math.Min(donen, cikan);
					foreach (var b in bilesenler)
						if (kalan.TryGetValue(b.Tam("urun_id"), out var m)) kalan[b.Tam("urun_id")] = (m.cikan - cikan * b.Tam("adet"), m.donen - donen * b.Tam("adet"));
				}
			}
			else continue;
			// Lines of other types were skipped by continue and keep their stored counts.
			app.Db.Guncelle("kiralama_kalem", new Kayit { ["cikan_adet"] = cikan, ["donen_adet"] = donen, ["eksik_adet"] = Math.Max(0, cikan - donen) }, s.Id);
		}
	}

	// Ürünün kullanılabilir stoğu — seri numaralı ürünlerde ekipman_birim sayımı, diğerlerinde stok_adet
	public static long KullanilabilirStok(Uygulama app, Kayit urun)
	{
		// Serial-tracked products count their own single units, excluding lost, scrapped, sold or
		// supplier-returned ones. All other products use the stored stok_adet.
		if (urun.Metin("takip_tipi") == "seri_no")
			return app.Db.DegerTam("SELECT COUNT(*) FROM `ekipman_birim` WHERE `urun_id` = ? AND `birim_tipi` = 'tekil' AND COALESCE(`sahip`,'kendi') = 'kendi' AND `durum` NOT IN ('kayip','hurda','satildi','tedarikciye_iade')", urun.Id);
		return urun.Tam("stok_adet");
	}
	public static long KullanilabilirStok(Uygulama app, long urunId)
	{
		var urun = app.Bul("urun", urunId);
		// An unknown product id yields 0 available.
		return urun == null ? 0 : KullanilabilirStok(app, urun);
	}
}
