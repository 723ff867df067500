using Telvovio.General;

namespace Telvovio.General.ApplicationInterface
{
	/// <summary>
	/// Informace o session servisniho uzivatele
	/// </summary>
	public class GSessionInfo
	{
		public GString IxsZmp;
		public GString NazevRf;
		public GString IxsFun;
		public GString IxsIsu;
		public GString LicAdr;
		public GString VerzeDb;
		public GString SubVerzeDb;
		public GString RevizeAdz;
		public GInt16 PrizD;
		public int LogPorCislo;
	}

	/// <summary>
	/// Informace o aplikaci
	/// </summary>
	public class GApplicationInfo
	{
		public GString Faze;
		public GString Revize;
	}
}
