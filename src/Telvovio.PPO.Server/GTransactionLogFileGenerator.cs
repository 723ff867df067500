/*
 * Copies a period's events from vas.ginsevn and vas.gindevn into the vas.gintevn and vas.gintevd
 * rows keyed by g_log_por_cislo, and builds an XML transaction log through GTPGenerator.
 * NaplnitDataLogu first clears those rows, then inserts the event rows, then their details.
 */
using System.Collections.Generic;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Ppo.Interface;

namespace Telvovio.Ppo.Server
{
	/// <summary>
	/// Transakcni log (udalosti vas.ginsevn/gindevn) pro protokoly
	/// </summary>
	public class GTransactionLogFileGenerator : GAppLogic
	{
		/// <summary>
		/// Naplni vas.gintevn/gintevd session udalostmi obdobi (dny od - do vcetne) v kategoriich s priz_gen = 1
		/// </summary>
		public void NaplnitDataLogu(GDateTime dateOd, GDateTime dateDo, bool newTransaction)
		{
			Proved(newTransaction, () =>
			{
				// Details are deleted first and inserted last, because the final insert finds its
				// events by joining to the vas.gintevn rows that the previous statement has just
				// written.
				Database.SQL.Execute("DELETE FROM vas.gintevd WHERE log_por_cislo = g_log_por_cislo");
				Database.SQL.Execute("DELETE FROM vas.gintevn WHERE log_por_cislo = g_log_por_cislo");
				// Only categories with priz_gen = 1 are copied. Adding a day to dateDo makes the
				// end day inclusive: from day D to day D covers D 00:00 up to, but not including,
				// D+1 00:00.
				Database.SQL.Execute(@"INSERT INTO vas.gintevn (log_por_cislo, evn_por_cislo, dat_evn, ktg_evn, proces_txt, sxs_subj, zmenu_prov, typ_subj)
	SELECT g_log_por_cislo, evn_por_cislo, dat_evn, ktg_evn, proces_txt, sxs_subj, zmenu_prov, typ_subj FROM vas.ginsevn
	WHERE dat_evn >= ? AND dat_evn < ? AND ktg_evn IN (SELECT ktg_evn FROM vas.gincevn WHERE priz_gen = 1)", dateOd, dateDo.AddDays(1));
				return Database.SQL.Execute(@"INSERT INTO vas.gintevd (log_por_cislo, evn_por_cislo, radek, var_name_txt, var_value_txt)
	SELECT g_log_por_cislo, d.evn_por_cislo, d.radek, d.var_name_txt, d.var_value_txt FROM vas.gindevn d
	JOIN vas.gintevn t ON t.evn_por_cislo = d.evn_por_cislo AND t.log_por_cislo = g_log_por_cislo");
			});
		}

		/// <summary>
		/// XML transakcni log: objektu, je-li zadan config.IdObjektu, jinak za obdobi
		/// </summary>
		public List<string> GenerateTransactionLog_XML(GTransactionLogGeneratorConfig config)
		{
			GTPGenerator generator = new GTPGenerator();
			// Both branches return a one-element list; a Null or empty IdObjektu selects the
			// period log.
			if (config.IdObjektu != null && !config.IdObjektu.IsNullOrEmpty)
				return new List<string> { generator.GenerateXmlNsesss3_Objekt(config) };
			return new List<string> { generator.GenerateXmlNsesss3WriteText(config) };
		}
	}
}
