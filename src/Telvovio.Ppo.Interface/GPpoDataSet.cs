/*
 * Defines the row and table shapes filled by the GTransakcniProtokol queries. Field names match
 * the selected column names or aliases, such as vec for p.nazev and esu_txt for u.ob_jmeno. Each
 * table class only binds GDataTable to its row type. Nsesss3ProtocolDS holds event rows joined
 * with their name/value detail lines.
 */
using System;
using Telvovio.General;

namespace Telvovio.Ppo.Interface
{
	/// <summary>
	/// Data transakcnich protokolu
	/// </summary>
	public class GPpoDataSet
	{
		public class GDokumentyPrijateDataTable : GDataTable<GDokumentyPrijateRow> { }
		public class GDokumentyPrijateRow
		{
			public GString ixp;
			public GDateTime dat_mpd0;
			/// <summary>
			/// Number of vas.wflsele rows for the document; 0 when it has no files.
			/// </summary>
			public GInt32 poc_soub;
		}

		public class GDokumentyOdeslaneDataTable : GDataTable<GDokumentyOdeslaneRow> { }
		public class GDokumentyOdeslaneRow
		{
			public GString ixp;
			public GDateTime dat_odes;
			public GInt32 poc_soub;
		}

		public class GDokumentyZmeneneDataTable : GDataTable<GDokumentyZmeneneRow> { }
		public class GDokumentyZmeneneRow
		{
			public GString ixp;
			public GDateTime dat_zmena;
			/// <summary>
			/// Filled from ginszmp.nazev_rf through a LEFT JOIN, so it can be Null.
			/// </summary>
			public GString zmenu_prov_txt;
			public GString akt_znacka;
			public GString nazev;
			public GString zmena_txt;
			public GString poznamka;
		}

		public class GTpPrijateDataTable : GDataTable<GTpPrijateRow> { }
		public class GTpPrijateRow
		{
			public GDateTime dat_mpd0;
			public GString ixp;
			public GString nazev;
			public GString akt_znacka;
			public GString esu_txt;
			public GString zpusob_dor_txt;
			/// <summary>
			/// Text, because the received-files query maps typ_elp 0 to 'Originál' and any other
			/// value to 'Příloha'.
			/// </summary>
			public GString typ_elp;
			public GInt16 por_cis;
			public GDateTime dat_zmena;
			public GString ixb;
			public GString soubor;
			public GString hash1;
			public GString alg_hash1;
			public GString hash2;
			public GString alg_hash2;
		}

		public class GTpOdeslaneDataTable : GDataTable<GTpOdeslaneRow> { }
		public class GTpOdeslaneRow
		{
			public GDateTime dat_odes;
			public GString ixp;
			public GString nazev;
			public GString akt_znacka;
			public GString esu_txt;
			public GString zpusob_dor_txt;
			/// <summary>
			/// Numeric here, unlike in GTpPrijateRow, because the dispatch query selects e.typ_elp
			/// unchanged.
			/// </summary>
			public GInt16 typ_elp;
			public GString typ_elp_txt;
			/// <summary>
			/// Holds e.por_cis, which the query renames pri_cislo.
			/// </summary>
			public GInt16 pri_cislo;
			public GInt16 ser_cislo;
			public GDateTime dat_zmena;
			public GString ixb;
			public GString soubor;
			public GString hash1;
			public GString alg_hash1;
			public GString hash2;
			public GString alg_hash2;
		}

		public class GPpoHistAdmDataTable : GDataTable<GPpoHistAdmRow> { }
		public class GPpoHistAdmRow
		{
			public GDateTime datum;
			public GString nazev_rf;
			public GString faze;
			public GString login_uziv;
			public GString ip_adr;
			public GString typ_obj_txt;
			public GString nazev;
			public GString sxs;
		}

		public class GtpSeznamTPDataTable : GDataTable<GtpSeznamTPRow> { }
		public class GtpSeznamTPRow
		{
			public GString ixp;
			/// <summary>
			/// Holds the protocol's nazev, which the query selects AS vec.
			/// </summary>
			public GString vec;
			public GDateTime dat_zmena;
			public GString zmenu_prov_txt;
			public GDateTime dat_od;
			public GDateTime dat_do;
			/// <summary>
			/// 'Stornováno' when the protocol's document has stav 1, otherwise 'Aktivní'.
			/// </summary>
			public GString aktivita_txt;
			public GString soubor;
			public GString hash1;
			public GString alg_hash1;
			public GString hash2;
			public GString alg_hash2;
		}

		public class GPpoEsuDetailDataTable : GDataTable<GPpoEsuDetailRow> { }
		public class GPpoEsuDetailRow
		{
			public GString ob_jmeno;
			public GString ulice;
			public GString psc;
			public GString obec;
			public GString ico;
			public GString dic;
		}
	}

	/// <summary>
	/// Udalosti transakcniho logu (NSESSS) s jejich parametry
	/// </summary>
	public class Nsesss3ProtocolDS
	{
		public class Nsesss3ProtocolDataTable : GDataTable<Nsesss3ProtocolRow> { }
		public class Nsesss3ProtocolRow
		{
			/// <summary>
			/// evn_por_cislo, radek, var_name_txt and var_value_txt match the vas.gintevd columns
			/// written by NaplnitDataLogu. Event fields such as zmenu_prov_txt and typ_subj_txt
			/// carry text forms rather than raw codes.
			/// </summary>
			public string var_name_txt;
			public string var_value_txt;
			public int evn_por_cislo;
			public int radek;
			public DateTime dat_evn;
			public int ktg_evn;
			public string proces_txt;
			public string sxs_subj;
			public string zmenu_prov_txt;
			public string typ_subj_txt;
		}
	}
}
