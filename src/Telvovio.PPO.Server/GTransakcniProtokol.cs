/*
 * Reads and records the data behind transaction protocols: period queries over received, sent and
 * changed documents and over administration history, the list of stored protocols, and the signing
 * and insertion of a finished protocol file. Most public methods pass their work as a lambda to
 * Proved together with their newTransaction flag; SeznamDokumentyOdeslaneNew,
 * SeznamTransakcniProtokoly, VlozProtokolJakoObraz and GenerujHistAdmZud run directly. Methods
 * that take GDate add one day to dateDo before querying. The SQL uses a half-open range (>= from,
 * < to), so the whole end day is included.
 */
using System;
using System.IO;
using System.Text;
using Telvovio.DocConv.Common;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Ppo.Interface;
using Telvovio.Security.Service;
using Telvovio.Wfl.Interface;
using Telvovio.Wfl.Server;

namespace Telvovio.Ppo.Server
{
	/// <summary>
	/// Data transakcnich protokolu a jejich ulozeni (vygenerovane protokoly v vas.ppotprt)
	/// </summary>
	public class GTransakcniProtokol : GAppLogic
	{
		// dokumenty prijate: zaznamy o podani (dat_mpd0) cizich dokumentu
		private const string m_SqlPrijate = @"SELECT s.ixp, s.dat_mpd0, (SELECT count(*) FROM vas.wflsele e WHERE e.ixp = s.ixp) AS poc_soub
FROM vas.wflspid s WHERE s.priz_vl = 0 AND s.dat_mpd0 >= ? AND s.dat_mpd0 < ? ORDER BY s.dat_mpd0";

		// dokumenty odeslane: vypravy (vas.sslodes)
		private const string m_SqlOdeslane = @"SELECT o.ixp, o.dat_odes, (SELECT count(*) FROM vas.wflsele e WHERE e.ixp = o.ixp) AS poc_soub
FROM vas.sslodes o WHERE o.dat_odes >= ? AND o.dat_odes < ? ORDER BY o.dat_odes";

		// dokumenty zmenene: historie zmen (vas.wflhist)
		private const string m_SqlZmenene = @"SELECT h.ixp, h.dat_zmena, z.nazev_rf AS zmenu_prov_txt, s.akt_znacka, s.nazev, h.zmena_txt, h.poznamka
FROM vas.wflhist h JOIN vas.wflspid s ON s.ixp = h.ixp LEFT JOIN vas.ginszmp z ON z.ixs_zmp = h.zmenu_prov
WHERE h.dat_zmena >= ? AND h.dat_zmena < ? ORDER BY h.dat_zmena";

		/// <summary>
		/// Podepise protokol item.FullName a ulozi ho jako elektronicky obraz dokumentu item.Ixp; nastavi item.Ixb
		/// </summary>
		public void VlozProtokolJakoObraz(GPpoItem item, string thumbPrint, GCertificateInfoDTO certInfo)
		{
			// Names the certificate by its subject when certInfo is supplied, otherwise by the
			// thumbprint string, so certInfo may be null here.
			Log.Info("Signing TP {0} with certificate {1}", item.FileName, certInfo == null ? thumbPrint : certInfo.Subject);

			GWflEle ele = new GWflEle();
			// The ppo_casraz database parameter supplies the addTs argument, and the current
			// server time supplies Datum.
			GWflSignCreateConfig podpis = new GWflSignCreateConfig(item.Ixp, GetServerDateTime(), Configuration.GetDatabaseParameter("ppo_casraz", true), thumbPrint);
			podpis.FileToSign.FilePath = item.FullName;
			podpis.FileToSign.FileName = item.FileName;
			// podpis is passed by ref, and its SignedFile is read right after, so the signed
			// result has to be on it when this call returns.
			ele.PodepisElektronickyDokument(ref podpis);
			// GetFileData returns SignedFile.Data, or reads SignedFile.FilePath if Data is null.
			// The signed bytes overwrite the protocol at item.FullName, and the next statement
			// reads that path back, so the stored image is the signed file.
			GIOSupport.BytesToFile(podpis.SignedFile.GetFileData(), item.FullName);

			// No existing ixb is given; the identifier of the inserted file comes back in IxbNew.
			GFileInsertConfig obraz = new GFileInsertConfig(item.Ixp, GString.Null, TypElpEpxEnum.ElektronickyObraz, item.FileName, GIOSupport.FileToBytes(item.FullName));
			obraz.IsSigned = true;
			obraz.PrizRo = 2;
			obraz.Titulek = item.Nazev;
			// Titulek keeps the whole Nazev, while Popis gets GString.Left(item.Nazev, 100).
			obraz.Popis = GString.Left(item.Nazev, 100);
			obraz.SignVerifyConfig = new GWflSignVerifyConfig(item.Ixp, GString.Null);
			ele.VlozEDokument(ref obraz);
			// Changes only document item.Ixp and only when s_ele > 0; a row with s_ele of 0 is
			// left as it was.
			Database.SQL.Execute("UPDATE vas.wflspid SET s_fyz = 0, typ_ag = 20 WHERE s_ele > 0 and ixp = ?", item.Ixp);

			// VlozProtokolDoDB writes item.Ixb into vas.ppotprt.ixb, so this method must run first
			// for the protocol row to reference the stored image.
			item.Ixb = obraz.IxbNew;
		}

		public void VlozProtokolDoDB(GPpoItem item)
		{
			// Shortcut that always passes newTransaction = true.
			VlozProtokolDoDB(item, true);
		}

		/// <summary>
		/// Zapis vygenerovaneho protokolu: cely den ma od = do = den, cast dne sve DateOdDt/DateDoDt
		/// </summary>
		public void VlozProtokolDoDB(GPpoItem item, bool newTransaction)
		{
			// DateOdDt and DateDoDt are used when they are not Null; otherwise the GDate values
			// are cast to GDateTime. TypProtokolu is stored as its integer value, so renumbering
			// that enum changes what existing rows mean. dat_zmena comes from the database clock
			// (localtimestamp).
			Proved(newTransaction, () => Database.SQL.Execute(@"INSERT INTO vas.ppotprt (ixp, ixb, typ, dat_od, dat_do, nazev, soubor, dat_zmena, zmenu_prov)
	VALUES (?, ?, ?, ?, ?, ?, ?, localtimestamp, ?)", item.Ixp, item.Ixb, (int)item.TypProtokolu,
				item.DateOdDt.IsNull ? (GDateTime)item.DateOd : item.DateOdDt, item.DateDoDt.IsNull ? (GDateTime)item.DateDo : item.DateDoDt,
				item.Nazev, item.FileName, SessionInfo.IxsZmp));
		}

		/// <summary>
		/// Den posledniho protokolu daneho typu
		/// </summary>
		public GDate GetLastProtokolDateZud(int typ, bool newTransaction)
		{
			// od exists only to satisfy the ref parameter; just the end of the last protocol is
			// returned, cast to GDate.
			GDateTime od = GDateTime.Null;
			return (GDate)GetLastProtokolDateTimeZud(typ, ref od, newTransaction);
		}

		/// <summary>
		/// Konec posledniho protokolu daneho typu (Null, kdyz neni); dateOd dostane jeho zacatek
		/// </summary>
		public GDateTime GetLastProtokolDateTimeZud(int typ, ref GDateTime dateOd, bool newTransaction)
		{
			// Sorting by dat_do and then dat_od, both descending, with LIMIT 1 picks the protocol
			// that ends latest. Among equal ends it picks the one that starts latest, which is the
			// shorter one.
			GPpoDataSet.GtpSeznamTPDataTable posledni = Proved(newTransaction, () => Seznam(new GPpoDataSet.GtpSeznamTPDataTable(),
				"SELECT dat_od, dat_do FROM vas.ppotprt WHERE typ = ? ORDER BY dat_do DESC, dat_od DESC LIMIT 1", typ));
			// When no protocol of this type exists, dateOd is left untouched and Null is returned,
			// so callers should check IsNull first.
			if (posledni.Rows.Count == 0)
				return GDateTime.Null;
			dateOd = posledni[0].dat_od;
			return posledni[0].dat_do;
		}

		/// <summary>
		/// Pocet zmenenych dokumentu od (vcetne) do (bez)
		/// </summary>
		public GInt32 PocetDokumentyZmenene2(GDateTime dateOd, GDateTime dateDo, bool newTransaction)
		{
			// count(DISTINCT ixp) counts documents, not changes: a document changed three times in
			// the range adds 1. dateDo is exclusive here and no day is added.
			return Proved(newTransaction, () => new GInt32(Convert.ToInt32(Database.SQL.ExecuteScalar(
				"SELECT count(DISTINCT ixp) FROM vas.wflhist WHERE dat_zmena >= ? AND dat_zmena < ?", dateOd, dateDo))));
		}

		public GPpoDataSet.GDokumentyPrijateDataTable SeznamDokumentyPrijate(GDate dateOd, GDate dateDo, bool newTransaction)
		{
			// Adding one day turns the inclusive end day into the exclusive bound of the DateTime
			// variant: days D to E query from D 00:00 up to, but not including, E+1 00:00.
			return SeznamDokumentyPrijate2(dateOd, dateDo.AddDays(1), newTransaction);
		}

		public GPpoDataSet.GDokumentyPrijateDataTable SeznamDokumentyPrijate2(GDateTime dateOd, GDateTime dateDo, bool newTransaction)
		{
			// Only documents with priz_vl = 0 are listed. poc_soub counts their vas.wflsele rows
			// through a correlated subquery, so a document without files gives 0.
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GDokumentyPrijateDataTable(), m_SqlPrijate, dateOd, dateDo));
		}

		public GPpoDataSet.GDokumentyOdeslaneDataTable SeznamDokumentyOdeslane(GDate dateOd, GDate dateDo, bool newTransaction)
		{
			// Same inclusive-end conversion as SeznamDokumentyPrijate.
			return SeznamDokumentyOdeslane2(dateOd, dateDo.AddDays(1), newTransaction);
		}

		public GPpoDataSet.GDokumentyOdeslaneDataTable SeznamDokumentyOdeslane2(GDateTime dateOd, GDateTime dateDo, bool newTransaction)
		{
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GDokumentyOdeslaneDataTable(), m_SqlOdeslane, dateOd, dateDo));
		}

		public GPpoDataSet.GDokumentyZmeneneDataTable SeznamDokumentyZmenene(GDate dateOd, GDate dateDo, bool newTransaction)
		{
			// Same inclusive-end conversion as SeznamDokumentyPrijate.
			return SeznamDokumentyZmenene2(dateOd, dateDo.AddDays(1), newTransaction);
		}

		public GPpoDataSet.GDokumentyZmeneneDataTable SeznamDokumentyZmenene2(GDateTime dateOd, GDateTime dateDo, bool newTransaction)
		{
			// vas.ginszmp is LEFT JOINed, so a change with no matching row keeps a null
			// zmenu_prov_txt. The inner join to vas.wflspid drops history rows that have no
			// document row.
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GDokumentyZmeneneDataTable(), m_SqlZmenene, dateOd, dateDo));
		}

		/// <summary>
		/// Soubory dokumentu prijatych za obdobi, s odesilatelem a otisky
		/// </summary>
		public GPpoDataSet.GTpPrijateDataTable SeznamDokumentyPrijateNew(GDate dateOd, GDate dateDo, bool newTransaction)
		{
			// Returns one row per file. The inner join to vas.wflsele drops documents without
			// files and repeats the document columns for each file. typ_elp 0 becomes 'Originál'
			// and any other value becomes 'Příloha'.
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GTpPrijateDataTable(), @"SELECT s.dat_mpd0, s.ixp, s.nazev, s.akt_znacka, u.ob_jmeno AS esu_txt, s.zpusob_dor_txt,
	CASE e.typ_elp WHEN 0 THEN 'Originál' ELSE 'Příloha' END AS typ_elp, e.por_cis, e.dat_zmena, e.ixb, e.soubor, e.hash1, e.alg_hash1, e.hash2, e.alg_hash2
FROM vas.wflspid s JOIN vas.wflsele e ON e.ixp = s.ixp LEFT JOIN vas.ginsesu u ON u.ixs_esu = s.ixs_esu
WHERE s.priz_vl = 0 AND s.dat_mpd0 >= ? AND s.dat_mpd0 < ? ORDER BY s.dat_mpd0, s.ixp, e.por_cis", dateOd, dateDo.AddDays(1)));
		}

		/// <summary>
		/// Vypravy za obdobi se soubory dokumentu, adresatem a otisky
		/// </summary>
		public GPpoDataSet.GTpOdeslaneDataTable SeznamDokumentyOdeslaneNew(GDate dateOd, GDate dateDo)
		{
			// Files are LEFT JOINed here, so a dispatch without files still yields one row with
			// null file columns. typ_elp stays numeric, and por_cis is renamed pri_cislo. This
			// method has no newTransaction flag.
			return Seznam(new GPpoDataSet.GTpOdeslaneDataTable(), @"SELECT o.dat_odes, s.ixp, s.nazev, s.akt_znacka, u.ob_jmeno AS esu_txt, o.zpusob_odes_txt AS zpusob_dor_txt,
	e.typ_elp, e.por_cis AS pri_cislo, e.ser_cislo, e.dat_zmena, e.ixb, e.soubor, e.hash1, e.alg_hash1, e.hash2, e.alg_hash2
FROM vas.sslodes o JOIN vas.wflspid s ON s.ixp = o.ixp LEFT JOIN vas.ginsesu u ON u.ixs_esu = o.ixs_esu LEFT JOIN vas.wflsele e ON e.ixp = o.ixp
WHERE o.dat_odes >= ? AND o.dat_odes < ? ORDER BY o.dat_odes, s.ixp, e.por_cis", dateOd, dateDo.AddDays(1));
		}

		public GPpoDataSet.GPpoHistAdmDataTable SeznamHistAdministrace(GDate dateOd, GDate dateDo, bool newTransaction)
		{
			// All joins are LEFT, so a history row still appears when its change type or object
			// type has no matching row.
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GPpoHistAdmDataTable(), @"SELECT h.datum, z.nazev_rf, h.faze, h.login_uziv, h.ip_adr, o.typ_obj_txt, h.nazev, h.sxs
FROM vas.ginhadm h LEFT JOIN vas.ginszmp z ON z.ixs_zmp = h.zmenu_prov LEFT JOIN vas.gincobj o ON o.typ_obj = h.typ_obj
WHERE h.datum >= ? AND h.datum < ? ORDER BY h.datum", dateOd, dateDo.AddDays(1)));
		}

		/// <summary>
		/// Vsechny vygenerovane protokoly s jejich obrazem
		/// </summary>
		public GPpoDataSet.GtpSeznamTPDataTable SeznamTransakcniProtokoly()
		{
			// Lists every vas.ppotprt row with no date filter, oldest change first. stav 1 shows
			// as 'Stornováno'; any other value, including a missing document, shows as 'Aktivní'.
			// The file and hash columns come from the vas.wflsele row whose ixb was stored with
			// the protocol.
			return Seznam(new GPpoDataSet.GtpSeznamTPDataTable(), @"SELECT p.ixp, p.nazev AS vec, p.dat_zmena, z.nazev_rf AS zmenu_prov_txt, p.dat_od, p.dat_do,
	CASE s.stav WHEN 1 THEN 'Stornováno' ELSE 'Aktivní' END AS aktivita_txt, e.soubor, e.hash1, e.alg_hash1, e.hash2, e.alg_hash2
FROM vas.ppotprt p LEFT JOIN vas.wflspid s ON s.ixp = p.ixp LEFT JOIN vas.wflsele e ON e.ixb = p.ixb LEFT JOIN vas.ginszmp z ON z.ixs_zmp = p.zmenu_prov
ORDER BY p.dat_zmena");
		}

		public GPpoDataSet.GPpoEsuDetailDataTable GetEsuDetail(GString ixsIsu, bool newTransaction)
		{
			// Returns a table rather than a single row; for an unknown ixsIsu the table is empty.
			return Proved(newTransaction, () => Seznam(new GPpoDataSet.GPpoEsuDetailDataTable(),
				"SELECT ob_jmeno, ulice, psc, obec, ico, dic FROM vas.ginsesu WHERE ixs_esu = ?", ixsIsu));
		}

		/// <summary>
		/// Posledni zalozeny spis daneho typu, ktery zalozilo funkcni misto; Null, kdyz neni
		/// </summary>
		public GString DohledejSpisSTypemZalozenyUzivatelem(string ixsTyp, string ixsFun, bool newTransaction)
		{
			// Only rows with priz_spis = 1 and stav = 0 are considered, so documents cancelled by
			// StornovaniDokumentu are excluded; the newest dat_mpd0 wins.
			object ixp = Proved(newTransaction, () => Database.SQL.ExecuteScalar(
				"SELECT ixp FROM vas.wflspid WHERE priz_spis = 1 AND ixs_typ = ? AND ixs_fun = ? AND stav = 0 ORDER BY dat_mpd0 DESC LIMIT 1", ixsTyp, ixsFun));
			// A null scalar becomes GString.Null; any other value is cast directly to string, so
			// the column has to come back as a string.
			return ixp == null ? GString.Null : new GString((string)ixp);
		}

		/// <summary>
		/// Protokol spravy systemu za obdobi do PDF; vraci cestu k souboru
		/// </summary>
		public string GenerujHistAdmZud(GDate dateOd, GDate dateDo, string thumbPrint, GString ixp)
		{
			// The text is staged in a temporary file because WriteTextToPdf takes a source path.
			string txt = GTempFiles.CreateTempFile();
			// The PDF gets a new GUID name in the temp directory and is not deleted here; the
			// caller owns the returned file.
			string pdf = GTempFiles.GetTempDirectory() + Guid.NewGuid().ToString() + ".pdf";
			StringBuilder text = new StringBuilder(string.Format("{0} - Transakční protokol správy systému   {1:dd.MM.yyyy}-{2:dd.MM.yyyy}\n", ixp, dateOd.BaseValue, dateDo.BaseValue));
			// Each administration-history row becomes one space-separated line that starts with
			// its timestamp; newTransaction is passed as false.
			foreach (GPpoDataSet.GPpoHistAdmRow row in SeznamHistAdministrace(dateOd, dateDo, false))
				text.AppendFormat("{0:dd.MM.yyyy HH:mm:ss} {1} {2} {3} {4} {5} {6}\n", row.datum.BaseValue, row.nazev_rf, row.login_uziv, row.ip_adr, row.typ_obj_txt, row.nazev, row.sxs);
			// Encoding.Default uses the machine's default encoding, so how the Czech header text
			// is written depends on that setting.
			File.WriteAllText(txt, text.ToString(), Encoding.Default);
			GFileConversion.WriteTextToPdf(txt, pdf, GGDIPrintFormat.AdHocFormat(new System.Drawing.Point(20997, 29696), new System.Windows.Forms.Padding(5, 10, 5, 10),
				new System.Drawing.Point(169, 299), "Courier New", 8, 0, GGDIPrintFormat.PrinterOrientation.Portrait));
			// The text file is removed only after the conversion returns; if WriteTextToPdf
			// throws, the file stays behind.
			File.Delete(txt);
			return pdf;
		}

		/// <summary>
		/// Fills the given table and returns the same instance, so each list method can create,
		/// fill and return its table in one expression.
		/// </summary>
		private TTable Seznam<TTable>(TTable table, string sql, params object[] args) where TTable : GDataTable
		{
			FillDataTable(table, sql, args);
			return table;
		}
	}
}
