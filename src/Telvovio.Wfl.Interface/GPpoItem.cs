/*
 * Builds the display title and PDF file name of one generated transaction protocol from its type
 * and its day or range of days, and checks that the protocol is complete before it is written to
 * the database. The constructor fills the names for whole days. SetNazev replaces them for part of
 * a day and needs DateOdDt and DateDoDt set first.
 */
using Telvovio.General;

namespace Telvovio.Wfl.Interface
{
	public enum GPpoTpTypeEnum
	{
		Ppo012,
		KONTROLA_TRANSPORTU,
		GCEL,
		ZAPSANI_DO_TPZ,
		Zud,
		JenXml,
		Prijmu_Odeslani,
		ZmenHistorieSpravy,
		Vsechny,
		PZZ
	}

	/// <summary>
	/// Jeden generovany protokol (den nebo cast dne)
	/// </summary>
	public class GPpoItem
	{
		public GPpoItem(GDate dateOd, GDate dateDo, GPpoTpTypeEnum typ, string spisPl, string spisZnak)
		{
			DateOd = dateOd;
			DateDo = dateDo;
			SpisPl = spisPl;
			SpisZnak = spisZnak;
			TypProtokolu = typ;
			// The report identifier is "TP_" plus the enum member's name, for example GCEL gives
			// "TP_GCEL". It also prefixes every file name built here.
			IxsALV = "TP_" + typ.ToString();
			IxsALF = "PDF";
			Nazev = string.Format("{0} {1:dd.MM.yyyy}", NazevTypu(typ), dateOd.BaseValue);
			FileName = string.Format("{0}_{1:yyyyMMdd}.pdf", IxsALV, dateOd.BaseValue);
			// A range over several days appends "-dd.MM.yyyy" of the end date to the title. It
			// also rebuilds the file name with both dates, for example
			// TP_GCEL_yyyyMMdd-yyyyMMdd.pdf.
			if (dateDo != dateOd)
			{
				Nazev += dateDo.BaseValue.ToString("-dd.MM.yyyy");
				FileName = string.Format("{0}_{1:yyyyMMdd}-{2:yyyyMMdd}.pdf", IxsALV, dateOd.BaseValue, dateDo.BaseValue);
			}
		}

		public GString Ixp;
		public GString Ixb;
		public GString SpisPl;
		public GString SpisZnak;
		public GString Nazev;
		public string FileName;
		public string FullName;
		public string TpSs;
		public GDate DateOd;
		public GDate DateDo;
		public GDateTime DateOdDt;
		public GDateTime DateDoDt;
		public bool PodanoDoSSL;
		public GPpoTpTypeEnum TypProtokolu;

		/// <summary>
		/// Identifikace sestavy (ALV) a jejiho formatu (ALF)
		/// </summary>
		public GString IxsALV;
		public GString IxsALF;

		/// <summary>
		/// Nazev a jmeno souboru protokolu za cast dne DateOdDt - DateDoDt
		/// </summary>
		public void SetNazev(GPpoTpTypeEnum typ)
		{
			// This overwrites both names set by the constructor, using minute precision so that
			// several protocols of one day get distinct file names.
			Nazev = string.Format("{0} {1:dd.MM.yyyy HH:mm}-{2:dd.MM.yyyy HH:mm}", NazevTypu(typ), DateOdDt.BaseValue, DateDoDt.BaseValue);
			FileName = string.Format("{0}_{1:yyyyMMdd_HHmm}-{2:yyyyMMdd_HHmm}.pdf", IxsALV, DateOdDt.BaseValue, DateDoDt.BaseValue);
		}

		/// <summary>
		/// Kontrola, ze je protokol kompletni pro zapis do databaze
		/// </summary>
		public bool CheckAktion(ref string err)
		{
			// The checks run in this order and only the first failing reason goes into err. On
			// success err is left unchanged.
			if (Ixp == null || Ixp.IsNullOrEmpty)
				err = "Protokol nebyl podán jako vlastní písemnost.";
			else if (Ixb == null || Ixb.IsNullOrEmpty)
				err = "Protokol nemá elektronický obraz.";
			else if (DateOd.IsNull || DateDo.IsNull || DateOd > DateDo)
				err = "Protokol nemá platné období.";
			else
				return true;
			return false;
		}

		/// <summary>
		/// Types without their own case, such as Ppo012, JenXml or PZZ, get the generic title.
		/// </summary>
		private static string NazevTypu(GPpoTpTypeEnum typ)
		{
			switch (typ)
			{
				case GPpoTpTypeEnum.KONTROLA_TRANSPORTU:
					return "Protokol kontroly transportu";
				case GPpoTpTypeEnum.GCEL:
					return "Transakční protokol podatelny";
				case GPpoTpTypeEnum.ZAPSANI_DO_TPZ:
					return "Protokol zápisu do TPZ";
				case GPpoTpTypeEnum.Zud:
					return "Zákonný úřední deník";
				default:
					return "Transakční protokol";
			}
		}
	}
}
