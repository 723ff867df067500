/*
 * Carries the inputs and results of one transaction-protocol run: the period and names, signing
 * settings, which partial protocols to build, the paths of the files produced, and the identifier
 * used for a single-object log. The two interfaces declare no members.
 */
using Telvovio.General;
using Telvovio.Security.Service;
using Telvovio.Wfl.Interface;

namespace Telvovio.Ppo.Interface
{
	public interface IGTppoZudGenerator
	{
	}

	public interface IGTPGenerator
	{
	}

	/// <summary>
	/// Zadani a vysledky generovani transakcniho protokolu za obdobi
	/// </summary>
	public class GTransactionLogGeneratorConfig
	{
		public GTransactionLogGeneratorConfig(GDate dateOd, GDate dateDo)
		{
			DateOd = dateOd;
			DateDo = dateDo;
			// Nazev uses dd.MM.yyyy, while FileName uses yyyyMMdd, which keeps dots out of the
			// file name except before the extension.
			Nazev = string.Format("Transakční protokol {0:dd.MM.yyyy}-{1:dd.MM.yyyy}", dateOd.BaseValue, dateDo.BaseValue);
			FileName = string.Format("Transakcni protokol {0:yyyyMMdd}-{1:yyyyMMdd}.pdf", dateOd.BaseValue, dateDo.BaseValue);
			// GenerateTpHistAdm and CreateDataFiles are not set here and stay false; the other
			// four flags start true.
			GenerateTpHistZmen = true;
			GenerateTpPrijmu = true;
			GenerateTpOdeslani = true;
			GenerateTpPrehledTp = true;
		}

		/// <summary>
		/// IXP, IXB and IdObjektu start as GString.Null; GenerateTransactionLog_XML checks
		/// IdObjektu to choose the object log.
		/// </summary>
		public GString IXP = GString.Null;
		public GString IXB = GString.Null;
		public GDate DateOd;
		public GDate DateDo;
		public string Nazev;
		public string FileName;
		public GPpoTpTypeEnum TypProtokolu;

		// podpis
		public GString IxsCer;
		public string Otisk;
		public GCertificateInfoDTO CertInfo;
		public bool AddTs;
		public bool AddTsPrilohy;
		public string HashAlg;
		public string HashOid;

		// ktere protokoly se generuji
		public bool CreateDataFiles;
		public bool GenerateTpHistAdm;
		public bool GenerateTpHistZmen;
		public bool GenerateTpPrijmu;
		public bool GenerateTpOdeslani;
		public bool GenerateTpPrehledTp;

		// vygenerovane soubory
		public string TpHistAdmFile;
		public string TpHistZmenFile;
		public string TpPrijmuFile;
		public string TpOdeslaniFile;
		public string TpPrehledTpFile;
		public string KompletniTPFile;

		// transakcni log objektu
		public GString IdObjektu = GString.Null;
		public int TypObjektuId;
		public byte[] Protocol;
	}
}
