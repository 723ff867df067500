/*
 * Defines the column enum for filtering vas.sslstyp and the dataset whose table receives the
 * selected type rows.
 */
using Telvovio.General;

namespace Telvovio.Ssl.Interface
{
	/// <summary>
	/// Sloupce tabulky typu pisemnosti (vas.sslstyp)
	/// </summary>
	public enum ColSslstyp
	{
		/// <summary>
		/// GSslstyp lowercases member names and uses them as SQL column names, so renaming a member
		/// changes the queried column.
		/// </summary>
		Ixs,
		C_styp
	}

	public class SeznamTypuPisemnostiDataSet
	{
		public SeznamTypuPisemnostiDataTable SeznamTypuPisemnosti = new SeznamTypuPisemnostiDataTable();

		public class SeznamTypuPisemnostiDataTable : GDataTable<SeznamTypuPisemnostiRow> { }
		public class SeznamTypuPisemnostiRow
		{
			public GString ixs;
			public GString c_styp;
			public GString nazev;
			public GInt16 s_gen_cj;
			public GInt16 st_utaj_id;
		}
	}
}
