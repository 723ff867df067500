using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Gin.Interface;

namespace Telvovio.Gin.Server
{
	/// <summary>
	/// Databazova funkce vas.gspg_ssl_mkpidevn: udalosti jednoho objektu do vas.gintevn/gintevd session
	/// </summary>
	public class gspg_ssl_mkpidevn : GAppLogic
	{
		private int m_LogPorCislo;
		private GInt16 m_Typ;
		private GString m_Ixp;

		public void SetInParams(int logPorCislo, GInt16 typ, GString ixp)
		{
			m_LogPorCislo = logPorCislo;
			m_Typ = typ;
			m_Ixp = ixp;
		}

		public void Execute()
		{
			Database.SQL.ExecuteScalar("SELECT vas.gspg_ssl_mkpidevn(?, ?, ?)", m_LogPorCislo, m_Typ, m_Ixp);
		}
	}

	/// <summary>
	/// Externi systemy spisove sluzby (vas.gintsext)
	/// </summary>
	public class GExterniSsl : GAppLogic
	{
		/// <summary>
		/// Radek teto instalace, null kdyz neni
		/// </summary>
		public GIntsextDataSet.SeznamRow Trans_ThisGinisRow()
		{
			GIntsextDataSet.SeznamDataTable table = new GIntsextDataSet.SeznamDataTable();
			FillDataTable(table, "SELECT id_nss FROM vas.gintsext WHERE priz_this = 1");
			return table.Rows.Count > 0 ? table[0] : null;
		}
	}
}
