// Stand-in for the licence check of the product (licence certificates of modules and functions).
// There is no licence server here: it always answers that the licence does not exist.
using Telvovio.General;

namespace Telvovio.Gin.Server
{
	public static class SharedLogic
	{
		public static bool LicencniCertifikatExists(GString modul, GString funkce)
		{
			return false;
		}
	}
}
