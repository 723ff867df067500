/*
 * Gives the row shape for reading the id_nss column of vas.gintsext rows, as GExterniSsl does.
 */
using Telvovio.General;

namespace Telvovio.Gin.Interface
{
	/// <summary>
	/// Externi systemy (vas.gintsext)
	/// </summary>
	public class GIntsextDataSet
	{
		public class SeznamDataTable : GDataTable<SeznamRow> { }
		public class SeznamRow
		{
			public GString id_nss;
		}
	}
}
