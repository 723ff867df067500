using System.IO;
using Telvovio.General;

namespace Telvovio.Wfl.Interface
{
	/// <summary>
	/// Typ elektronickeho souboru dokumentu
	/// </summary>
	public enum TypElpEpxEnum
	{
		ElektronickyObraz = 0,
		NeElektronickyObraz = 20
	}

	/// <summary>
	/// Zadani vlozeni souboru k dokumentu
	/// </summary>
	public class GFileInsertConfig
	{
		public GFileInsertConfig(GString ixp, GString ixb, TypElpEpxEnum typ, string fileName, byte[] data)
		{
			Ixp = ixp;
			Ixb = ixb;
			Typ = typ;
			FileName = fileName;
			Data = data;
		}

		public GString Ixp;
		public GString Ixb;
		public TypElpEpxEnum Typ;
		public string FileName;
		public byte[] Data;
		public string FilePath;
		public GWflSignVerifyConfig SignVerifyConfig;
		public bool IsSigned;
		public GString Popis;
		public GString Titulek;
		public int PrizRo;

		/// <summary>
		/// Identifikator vlozeneho souboru
		/// </summary>
		public GString IxbNew;
	}

	/// <summary>
	/// Zadani overeni podpisu vkladaneho souboru
	/// </summary>
	public class GWflSignVerifyConfig
	{
		public GWflSignVerifyConfig(GString ixp, GString ixb)
		{
			Ixp = ixp;
			Ixb = ixb;
		}

		public GString Ixp;
		public GString Ixb;
	}

	/// <summary>
	/// Zadani podpisu souboru a jeho vysledek
	/// </summary>
	public class GWflSignCreateConfig
	{
		public GWflSignCreateConfig(GString ixp, GDateTime datum, bool addTs, string thumbprint)
		{
			Ixp = ixp;
			Datum = datum;
			AddTs = addTs;
			Thumbprint = thumbprint;
		}

		public GString Ixp;
		public GDateTime Datum;
		public bool AddTs;
		public string Thumbprint;
		public GWflSignFile FileToSign = new GWflSignFile();
		public GWflSignFile SignedFile = new GWflSignFile();
	}

	/// <summary>
	/// Soubor v souboru na disku nebo v pameti
	/// </summary>
	public class GWflSignFile
	{
		public string FilePath;
		public string FileName;
		public byte[] Data;

		public bool IsSet()
		{
			return Data != null || FilePath != null;
		}

		public bool IsFromFile()
		{
			return Data == null && FilePath != null;
		}

		public byte[] GetFileData()
		{
			return Data ?? File.ReadAllBytes(FilePath);
		}
	}

	/// <summary>
	/// Spolecne sluzby WFL (trida, protoze net48 nema staticke cleny rozhrani)
	/// </summary>
	public static class IGWflCommon
	{
		/// <summary>
		/// Adresar pro docasne elektronicke soubory (konci oddelovacem)
		/// </summary>
		public static string GetEleTempPath()
		{
			return Path.GetTempPath();
		}
	}
}
