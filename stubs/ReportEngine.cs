// Stand-in for the report engine (a renderer of report layouts, not rebuilt here): a report is a plain PDF that lists
// its parameters, the documents of the session's temp list (vas.ssltprd) and, where filled, the session's events
// (vas.gintevn), written through Telvovio.DocConv.Common.GFileConversion.WriteTextToPdf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telvovio.DocConv.Common;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Report.Interface;

namespace Telvovio.Report.Interface
{
	public enum GReportSource
	{
		Table
	}

	public class GReportIdentity
	{
		public GReportIdentity(string nazev, GString ixsAlv, GString ixsAlf)
		{
			Nazev = nazev;
			IxsAlv = ixsAlv;
		}

		public string Nazev;
		public GString IxsAlv;
	}

	public class GEkoDate
	{
		public GEkoDate(DateTime datum)
		{
			Datum = datum;
		}

		public DateTime Datum;
	}
}

namespace Telvovio.Report.Server
{
	public class GReport : GAppLogic
	{
		private readonly GReportIdentity m_Identita;
		private readonly GEkoDate m_Datum;
		private readonly List<string> m_Radky = new List<string>();

		public GReport(GReportIdentity identita, GReportSource zdroj, GEkoDate datum)
		{
			m_Identita = identita;
			m_Datum = datum;
			Parameters = new Dictionary<string, object>();
		}

		public Dictionary<string, object> Parameters { get; private set; }

		public List<string> Radky
		{
			get { return m_Radky; }
		}

		public void Generate(object nastaveni)
		{
			m_Radky.Clear();
			m_Radky.Add(string.Format("Sestava {0} {1} ({2:dd.MM.yyyy HH:mm})", m_Identita.IxsAlv, m_Identita.Nazev, m_Datum.Datum));
			foreach (KeyValuePair<string, object> parametr in Parameters)
				m_Radky.Add(string.Format("{0}: {1}", parametr.Key, parametr.Value));

			m_Radky.Add("");
			m_Radky.Add("Dokumenty:");
			Pridej("SELECT t.poradi::text AS c1, s.ixp AS c2, s.akt_znacka AS c3, s.nazev AS c4 FROM vas.ssltprd t JOIN vas.wflspid s ON s.ixp = t.ixp WHERE t.log_por_cislo = g_log_por_cislo ORDER BY t.poradi");
			Pridej("SELECT to_char(dat_evn, 'DD.MM.YYYY HH24:MI:SS') AS c1, evn_por_cislo::text AS c2, proces_txt AS c3, sxs_subj AS c4 FROM vas.gintevn WHERE log_por_cislo = g_log_por_cislo ORDER BY dat_evn, evn_por_cislo", "Události:");
		}

		private GDataTable<GReportRadek> Pridej(string sql, string nadpis = null)
		{
			GDataTable<GReportRadek> radky = new GDataTable<GReportRadek>();
			FillDataTable(radky, sql);
			if (nadpis != null && radky.Rows.Count > 0)
			{
				m_Radky.Add("");
				m_Radky.Add(nadpis);
			}
			foreach (GReportRadek radek in radky)
				m_Radky.Add(string.Format("{0,-20} {1,-14} {2,-20} {3}", radek.c1, radek.c2, radek.c3, radek.c4));
			return radky;
		}
	}

	public class GReportRadek
	{
		public GString c1;
		public GString c2;
		public GString c3;
		public GString c4;
	}

	/// <summary>
	/// Parametr X0009: jmeno podavajici osoby a datum
	/// </summary>
	public class GReportX0009
	{
		public GReportX0009(GServerContext context)
		{
			ParameterValue = string.Format("{0}, {1:dd.MM.yyyy}", context.GetSessionInfo().NazevRf, context.GetServerDateTime());
		}

		public object ParameterValue { get; private set; }
	}

	public class GFileConversion
	{
		public void GeneratePdfReport(string path, GReport report)
		{
			string txt = GTempFiles.CreateTempFile();
			File.WriteAllLines(txt, report.Radky, Encoding.Default);
			Telvovio.DocConv.Common.GFileConversion.WriteTextToPdf(txt, path, GGDIPrintFormat.AdHocFormat(new System.Drawing.Point(20997, 29696),
				new System.Windows.Forms.Padding(10, 10, 10, 10), new System.Drawing.Point(190, 336), "Courier New", 9, 0, GGDIPrintFormat.PrinterOrientation.Portrait));
			File.Delete(txt);
		}
	}
}
