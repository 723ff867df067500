/*
 * Central table of error codes and message texts. The constants name numeric ids, and
 * GetResourceText turns an id into its text. GException then formats that text with its arguments
 * and appends the code in brackets.
 */
using System.Collections.Generic;

namespace Telvovio.General
{
	/// <summary>
	/// Kody chyb a texty hlaseni
	/// </summary>
	public static class GResources
	{
		/// <summary>
		/// Each constant's value equals its id. Not every id here has a text below, and those
		/// without one resolve to the fallback message.
		/// </summary>
		public const int Error21900039 = 21900039;
		public const int Error21900044 = 21900044;
		public const int Error21900045 = 21900045;
		public const int Error21900046 = 21900046;
		public const int Error29300002 = 29300002;
		public const int Error29300003 = 29300003;
		public const int Error29300005 = 29300005;
		public const int Error29300006 = 29300006;
		public const int Error29300009 = 29300009;
		public const int Error29300010 = 29300010;
		public const int Error29300015 = 29300015;
		public const int Error29350001 = 29350001;
		public const int Error29350002 = 29350002;
		public const int Error29350003 = 29350003;
		public const int Error29350004 = 29350004;
		public const int Error29350005 = 29350005;
		public const int Error29350008 = 29350008;
		public const int Error29350009 = 29350009;
		public const int Error29350012 = 29350012;

		/// <summary>
		/// Texts containing {0} expect one format argument when they are used through GException.
		/// </summary>
		private static readonly Dictionary<int, string> m_Texty = new Dictionary<int, string>
		{
			{ 21900012, "Certifikát [{0}] pro podepsání nebyl nalezen v úložišti certifikátů." },
			{ 29350001, "Protokol se nepodařilo podat jako vlastní písemnost." },
			{ 29350002, "Storno: transakční protokol se nepodařilo vygenerovat." },
			{ 29350003, "Nepodařilo se vygenerovat tiskový transakční protokol." },
			{ 29350004, "Nepodařilo se načíst dokumenty protokolu do dočasné tabulky." },
			{ 29350005, "Certifikát pro elektronické podepisování se nepodařilo nastavit." },
			{ 29350008, "Pro tento den protokol již byl vytvořen ({0})." },
			{ 29350009, "Nepodařilo se zjistit datum posledního protokolu." },
			{ 29350010, "Nepodařilo se vygenerovat protokol KTP." },
			{ 29350011, "Nepodařilo se vygenerovat protokol TPZ." },
			{ 29350012, "Vyskytla se chyba při generování přídělu č.j." },
			{ 29350013, "Nepodařilo se vygenerovat protokol TPPO." },
			{ 29550001, "Nepodařilo se převést text protokolu do PDF." },
			{ 29550002, "Nepodařilo se vytvořit XML transakční protokol." },
			{ 29550003, "Nepodařilo se načíst data transakčního logu." },
			{ 29550004, "Transakční log nemá právě jednu část." }
		};

		public static string GetResourceText(int textId)
		{
			string text;
			// Unknown ids never throw. 29300002 has a constant but no text, so it yields Chyba
			// 29300002, which GException shows followed by its code.
			return m_Texty.TryGetValue(textId, out text) ? text : "Chyba " + textId;
		}
	}
}
