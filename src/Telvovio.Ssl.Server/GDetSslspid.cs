/*
 * Handles document rows in vas.wflspid and related tables. It creates document ids from a
 * sequence, records and cancels own documents, and reads document types by a column filter. It
 * also creates this year's number-series row and keeps an ordered ixp list keyed by
 * g_log_por_cislo. Methods with a newTransaction flag run their work as a lambda through Proved;
 * the rest execute directly.
 */
using System;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Ssl.Interface;

namespace Telvovio.Ssl.Server
{
	/// <summary>
	/// Dokumenty spisove sluzby (vas.wflspid)
	/// </summary>
	public class GDetSslspid : GAppLogic
	{
		public GString GeneratePid()
		{
			return GeneratePid(true);
		}

		/// <summary>
		/// Novy identifikator dokumentu: zkratka licence a poradove cislo
		/// </summary>
		public GString GeneratePid(bool newTransaction)
		{
			// Builds the id from GString.Left(SessionInfo.LicAdr, 3) followed by the sequence
			// value padded to at least nine digits. Prefix ABC and value 42 give ABC000000042;
			// larger values just get longer.
			return Proved(newTransaction, () => (GString)string.Format("{0}{1:D9}", GString.Left(SessionInfo.LicAdr, 3),
				Convert.ToInt64(Database.SQL.ExecuteScalar("SELECT nextval('vas.gin_pid_seq')"))));
		}

		public GDateTime PodaniVlastniPisemnosti(GString ixp, GString ixpSouvis, GString vec, GString ixsTyp, GInt16 stUtajId, GString spisPl, GString spisZnak,
			GString nazev, GString soubor, GString poznamka, GInt16 pocetListu, GInt16 pocetPriloh, GInt16 pocetListuPriloh,
			GString druhPriloh, GString ixsEsu, GString zpusobDor, GDateTime datum)
		{
			// This overload drops the three counts by passing GInt32.Null instead, and uses
			// newTransaction = false.
			return PodaniVlastniPisemnosti(ixp, ixpSouvis, vec, ixsTyp, stUtajId, spisPl, spisZnak, nazev, soubor, poznamka,
				GInt32.Null, GInt32.Null, GInt32.Null, druhPriloh, ixsEsu, zpusobDor, datum, false);
		}

		/// <summary>
		/// Podani vlastni pisemnosti (pocty listu se u elektronickych protokolu neevidují); vraci datum podani
		/// </summary>
		public GDateTime PodaniVlastniPisemnosti(GString ixp, GString ixpSouvis, GString vec, GString ixsTyp, GInt16 stUtajId, GString spisPl, GString spisZnak,
			GString nazev, GString soubor, GString poznamka, GInt32 pocetListu, GInt32 pocetPriloh, GInt32 pocetListuPriloh,
			GString druhPriloh, GString ixsEsu, GString zpusobDor, GDateTime datum, bool newTransaction)
		{
			return Proved(newTransaction, () =>
			{
				// A Null datum falls back to server time. That single value fills both dat_mpd0
				// and dat_zmena and is returned.
				GDateTime datumPodani = datum.IsNull ? GetServerDateTime() : datum;
				// priz_vl is fixed to 1, so these rows are left out of the received-document
				// queries, which require priz_vl = 0. An empty vec makes nazev the stored title.
				Database.SQL.Execute(@"INSERT INTO vas.wflspid (ixp, ixp_souvis, nazev, ixs_typ, st_utaj_id, spis_pl, spis_znak, poznamka, priz_vl,
	ixs_esu, zpusob_dor_txt, ixs_fun, dat_mpd0, dat_zmena, zmenu_prov) VALUES (?, ?, ?, ?, ?, ?, ?, ?, 1, ?, ?, ?, ?, ?, ?)",
					ixp, ixpSouvis, vec.IsNullOrEmpty ? nazev : vec, ixsTyp, stUtajId, spisPl, spisZnak, poznamka, ixsEsu, zpusobDor,
					SessionInfo.IxsFun, datumPodani, datumPodani, SessionInfo.IxsZmp);
				return datumPodani;
			});
		}

		public void StornovaniDokumentu(GString ixp, GString duvod, GDateTime datum)
		{
			// Sets stav 1, which DohledejSpisSTypemZalozenyUzivatelem excludes and
			// SeznamTransakcniProtokoly shows as cancelled.
			Database.SQL.Execute("UPDATE vas.wflspid SET stav = 1, duvod_storna = ?, dat_storna = ? WHERE ixp = ?", duvod, datum, ixp);
		}
	}

	/// <summary>
	/// Typy pisemnosti (vas.sslstyp)
	/// </summary>
	public class GSslstyp : GAppLogic
	{
		public SeznamTypuPisemnostiDataSet SeznamTypuPisemnosti(GFilter<ColSslstyp> filter)
		{
			SeznamTypuPisemnostiDataSet dataSet = new SeznamTypuPisemnostiDataSet();
			// The column name is the enum member lowercased, so C_styp gives c_styp; only the
			// value is passed as a parameter.
			FillDataTable(dataSet.SeznamTypuPisemnosti, "SELECT ixs, c_styp, nazev, s_gen_cj, st_utaj_id FROM vas.sslstyp WHERE "
				+ filter.Sloupec.ToString().ToLower() + " = ?", filter.Hodnota);
			return dataSet;
		}
	}

	/// <summary>
	/// Inicializace prace se spisovou sluzbou
	/// </summary>
	public class GSSLInit : GAppLogic
	{
		/// <summary>
		/// Zalozi ciselnou radu c.j. funkcniho mista session na tento rok, neni-li zalozena
		/// </summary>
		public void InitProcedure()
		{
			int rok = GetServerDateTime().BaseValue.Year;
			// Inserts a zero counter only when no row exists for this year and SessionInfo.IxsFun,
			// so repeated calls add nothing. Both values are passed twice because each ? is
			// positional.
			Database.SQL.Execute(@"INSERT INTO vas.wflsdcj (rok, ixs_fun, posl_cislo) SELECT ?, ?, 0
	WHERE NOT EXISTS (SELECT 1 FROM vas.wflsdcj WHERE rok = ? AND ixs_fun = ?)", rok, SessionInfo.IxsFun, rok, SessionInfo.IxsFun);
		}
	}

	/// <summary>
	/// Docasny seznam dokumentu session (vas.ssltprd)
	/// </summary>
	public class GSsltprd : GAppLogic
	{
		public void SmazVsechnyZaznamy()
		{
			Database.SQL.Execute("DELETE FROM vas.ssltprd WHERE log_por_cislo = g_log_por_cislo");
		}

		public void PridejIxpPoradi(GString[] ixps, int startIndex)
		{
			// Each ixp gets its own INSERT, with poradi numbered from startIndex + 1: startIndex
			// 10 and three ixps give 11, 12 and 13. An empty array inserts nothing.
			for (int i = 0; i < ixps.Length; i++)
				Database.SQL.Execute("INSERT INTO vas.ssltprd (log_por_cislo, ixp, poradi) VALUES (g_log_por_cislo, ?, ?)", ixps[i], startIndex + i + 1);
		}
	}
}
