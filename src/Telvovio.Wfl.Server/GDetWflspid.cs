using System;
using Telvovio.General;
using Telvovio.General.ApplicationServer;

namespace Telvovio.Wfl.Server
{
	/// <summary>
	/// Dokumenty a spisy workflow (vas.wflspid)
	/// </summary>
	public class GDetWflspid : GAppLogic
	{
		/// <summary>
		/// Stupen utajeni, ktery urcuje typ pisemnosti
		/// </summary>
		public GInt16 GetStUtajIdDleIxsTypu(GString ixsTyp)
		{
			object stUtaj = Database.SQL.ExecuteScalar("SELECT st_utaj_id FROM vas.sslstyp WHERE ixs = ?", ixsTyp);
			return stUtaj == null || stUtaj is DBNull ? GInt16.Null : new GInt16(Convert.ToInt32(stUtaj));
		}

		public void VlozitDokumentDoSpisuWfl(GString ixpSpis, GString ixp, GDateTime datum, bool newTransaction)
		{
			Proved(newTransaction, () => Database.SQL.Execute("UPDATE vas.wflspid SET ixp_spis = ?, dat_zmena = ?, zmenu_prov = ? WHERE ixp = ?",
				ixpSpis, datum.IsNull ? GetServerDateTime() : datum, SessionInfo.IxsZmp, ixp));
		}
	}

	/// <summary>
	/// Cisla jednaci (ciselne rady vas.wflsdcj)
	/// </summary>
	public class GWflsdcj : GAppLogic
	{
		/// <summary>
		/// Prideli dokumentu dalsi cislo jednaci rady roku a funkcniho mista (bez zadani: rok data, funkcni misto session)
		/// </summary>
		public void ZalozCj(GString ixp, GDateTime datum, GInt16 rok, GString oe, GInt32 porCislo, ref GString outOE, ref GInt16 outRok, ref GString outZkratka, ref GInt32 outPorCislo)
		{
			outRok = rok.IsNull ? new GInt16(datum.BaseValue.Year) : rok;
			outOE = oe.IsNullOrEmpty ? SessionInfo.IxsFun : oe;
			outPorCislo = porCislo;
			if (porCislo.IsNull)
			{
				object cislo = Database.SQL.ExecuteScalar("UPDATE vas.wflsdcj SET posl_cislo = posl_cislo + 1 WHERE rok = ? AND ixs_fun = ? RETURNING posl_cislo", outRok, outOE);
				if (cislo == null)
					throw new GException(string.Format("Číselná řada č.j. {0}/{1} není založena.", outOE, outRok));
				outPorCislo = Convert.ToInt32(cislo);
			}
			outZkratka = outOE.BaseValueTrimmed + "-" + outPorCislo + "/" + outRok;
			Database.SQL.Execute("UPDATE vas.wflspid SET akt_znacka = ? WHERE ixp = ?", outZkratka, ixp);
		}
	}
}
