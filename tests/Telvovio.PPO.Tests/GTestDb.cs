/*
 * Builds the shared fixture: a PostgreSQL database recreated from schema.sql plus seed rows for
 * yesterday and the day before, a signing certificate in the current user's store and a fresh
 * protocol directory, both registered in the configuration tables. Tests run the program's Main
 * through Spust with the error output captured, read results through new connections with Hodnota
 * and turn PDFs into text with pdftotext. Test parallelism is switched off for the assembly
 * because every test drops and recreates the same database and the class keeps static state.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Npgsql;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Testovaci databaze ze schematu s daty za vcerejsek (V) a predvcerejsek, podpisovy certifikat v ulozisti
	/// </summary>
	public static class GTestDb
	{
		/// <summary>
		/// Thumbprint cached by Certifikat, so the openssl and certmgr chain runs once per test
		/// process while every Priprav still inserts the CER1 row again.
		/// </summary>
		private static string m_Otisk;

		/// <summary>
		/// Midnight starting yesterday, taken once when the class is first used; the seed rows and
		/// expected protocols are relative to it.
		/// </summary>
		public static readonly DateTime Vcera = DateTime.Today.AddDays(-1);

		/// <summary>
		/// Set anew by each Priprav; it ends with a directory separator, as CreateTempDirectory
		/// returns it.
		/// </summary>
		public static string ProtPath;

		/// <summary>
		/// Event seed used by the XML tests: 1 is yesterday at 8:00 in category 1, 2 is a login in
		/// category 2, 3 is at 23:59:59 yesterday (one second before today), 4 is from the day
		/// before, and 5 is a print in category 3, whose two flags are 0. The parameter with angle
		/// brackets and an ampersand checks escaping in the XML.
		/// </summary>
		private const string m_Data = @"
INSERT INTO vas.ginszmp VALUES ('ZMP1', 'ppo', 'Servisní uživatel PPO', 'FUN1'), ('ZMP2', 'novak', 'Jan Novák', 'FUN2');
INSERT INTO vas.ginsesu VALUES ('ISU1', 'Město Telvovice', 'Náměstí 1', '530 02', 'Telvovice', '00274046', 'CZ00274046'), ('ESU2', 'Petr Dvořák', 'Dlouhá 5', '110 00', 'Praha', '', '');
INSERT INTO vas.gintsconf VALUES ('isu', 'ISU1'), ('lic_adr', 'TLV'), ('ppo_sgncert', 'CER1'), ('ppo_sppl', 'SP1,1.1'), ('ppo_typdok', 'STYP1'),
	('ssl_cj_pridel', '20'), ('ssl_rad_cj_vytv', '1'), ('ppo_traprotzudf', '0'), ('ppo_casraz', '1');
INSERT INTO vas.sslstyp VALUES ('STYP1', 'STYP1', 'Transakční protokol', 1, 0);
INSERT INTO vas.gincobj VALUES (1, 'Dokument');
INSERT INTO vas.gincevn VALUES (1, 'Dokumenty', 1, 1), (2, 'Přihlášení', 1, 0), (3, 'Tisk', 0, 0);
INSERT INTO vas.wflspid (ixp, nazev, akt_znacka, priz_vl, ixs_esu, zpusob_dor_txt, dat_mpd0) VALUES
	('PRIJ1', 'Žádost o stavební povolení', 'MT-1/2026', 0, 'ESU2', 'Datová schránka', current_date - 1 + interval '9 hour'),
	('PRIJ2', 'Dopis bez souborů', 'MT-2/2026', 0, 'ESU2', 'Pošta', current_date - 1 + interval '10 hour'),
	('PRIJ0', 'Předvčerejší podání', 'MT-0/2026', 0, 'ESU2', 'Pošta', current_date - 2 + interval '10 hour'),
	('ODES1', 'Rozhodnutí', 'MT-3/2026', 1, NULL, NULL, current_date - 2),
	('ZMEN1', 'Změněný dokument', 'MT-4/2026', 1, NULL, NULL, current_date - 2);
INSERT INTO vas.wflsele (ixb, ixp, typ_elp, por_cis, soubor, hash1, alg_hash1, dat_zmena) VALUES
	('B1', 'PRIJ1', 0, 1, 'zadost_o_stavebni_povoleni_vcetne_vsech_priloh_a_vykresu.pdf', 'aa11', 'SHA256', current_date - 1 + interval '9 hour 1 minute'),
	('B2', 'PRIJ1', 20, 2, 'pozdni_priloha.pdf', 'aa22', 'SHA256', current_date - 1 + interval '12 hour'),
	('B3', 'PRIJ0', 0, 1, 'stare.pdf', 'aa33', 'SHA256', current_date - 2 + interval '10 hour'),
	('B4', 'ODES1', 0, 1, 'rozhodnuti.pdf', 'bb44', 'SHA256', current_date - 2),
	('B5', 'ODES1', 20, 2, 'odůvodnění.pdf', 'bb55', 'SHA256', current_date - 2);
INSERT INTO vas.sslodes VALUES ('ODES1', current_date - 1 + interval '11 hour', 'ESU2', 'Datová schránka');
INSERT INTO vas.wflhist VALUES ('ZMEN1', current_date - 1 + interval '13 hour', 'ZMP2', 'Změna věci', 'první'),
	('ZMEN1', current_date - 1 + interval '14 hour', 'ZMP2', 'Změna čj.', 'druhá');
INSERT INTO vas.ginsevn VALUES (1, current_date - 1 + interval '8 hour', 1, 'Založení dokumentu', 'PRIJ1', 'ZMP2', 1),
	(2, current_date - 1 + interval '9 hour', 2, 'Přihlášení', 'ZMP2', 'ZMP2', 1),
	(3, current_date - interval '1 second', 1, 'Změna dokumentu', 'ODES1', 'ZMP2', 1),
	(4, current_date - 2 + interval '10 hour', 1, 'Změna dokumentu', 'PRIJ1', 'ZMP2', 1),
	(5, current_date - 1 + interval '10 hour', 3, 'Tisk', 'PRIJ1', 'ZMP2', 1);
INSERT INTO vas.gindevn VALUES (1, 1, 'Věc', 'Žádost <a> & b č'), (1, 2, 'Čj', 'MT-1/2026'), (2, 1, 'IP', '127.0.0.1'), (3, 1, 'Pole', 'nazev'),
	(4, 1, 'Pole', 'x'), (5, 1, 'Tiskárna', 'T1');";

		private static string PripojeniTestu
		{
			get { return ConfigurationManager.ConnectionStrings["Telvovio"].ConnectionString; }
		}

		/// <summary>
		/// Zalozi databazi znovu ze schematu a dat, nastavi certifikat a adresar ppo_protpath
		/// </summary>
		public static void Priprav()
		{
			// The server-side steps run on the postgres database, since a database cannot be
			// dropped over a connection to itself; the seed must follow the schema, and the
			// certificate row needs the thumbprint made by Certifikat.
			NpgsqlConnectionStringBuilder spravce = new NpgsqlConnectionStringBuilder(PripojeniTestu);
			string databaze = spravce.Database;
			spravce.Database = "postgres";
			// Clearing the pools closes this process's idle connections to the test database left
			// from the previous test, so they do not hold it open.
			NpgsqlConnection.ClearAllPools();
			Proved(spravce.ConnectionString, "DROP DATABASE IF EXISTS " + databaze + " WITH (FORCE)");
			Proved(spravce.ConnectionString, "CREATE DATABASE " + databaze);
			// schema.sql is read from the test output directory, not the working directory.
			Proved(PripojeniTestu, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
			Proved(PripojeniTestu, m_Data);
			ProtPath = GTempFiles.CreateTempDirectory();
			Proved(PripojeniTestu, string.Format("INSERT INTO vas.wflscer VALUES ('CER1', '{0}', 'Podpis TP'); INSERT INTO vas.gintsconf VALUES ('ppo_protpath', '{1}')", Certifikat(), ProtPath));
		}

		/// <summary>
		/// Kontext serveru jako pri startu programu
		/// </summary>
		public static void Kontext()
		{
			// The service user name comes from appSettings; tests that call server classes
			// directly need this context.
			GServerContext.Init(PripojeniTestu, ConfigurationManager.AppSettings["ServiceUser"]);
		}

		public static void Proved(string sql)
		{
			Proved(PripojeniTestu, sql);
		}

		/// <summary>
		/// Hodnota dotazu z jineho pripojeni (vidi jen potvrzena data)
		/// </summary>
		public static object Hodnota(string sql)
		{
			// A new connection each call sees only committed rows, so anything the program left
			// uncommitted counts as not written. ExecuteScalar returns the first column of the
			// first row, and count(*) comes back as a long, hence 1L in the checks.
			using (NpgsqlConnection pripojeni = new NpgsqlConnection(PripojeniTestu))
			{
				pripojeni.Open();
				using (NpgsqlCommand prikaz = new NpgsqlCommand(sql, pripojeni))
					return prikaz.ExecuteScalar();
			}
		}

		/// <summary>
		/// Spusti procesor udalosti s akci; vraci navratovy kod a chybovy vystup
		/// </summary>
		public static int Spust(string akce, out string chyby)
		{
			// Console.Error is swapped for a StringWriter; the finally block restores it and fills
			// chyby even when Main throws, in which case the exception still propagates.
			TextWriter puvodni = Console.Error;
			StringWriter vystup = new StringWriter();
			Console.SetError(vystup);
			try
			{
				return Telvovio.Ppo.Server.Program.Main(new[] { akce });
			}
			finally
			{
				Console.SetError(puvodni);
				chyby = vystup.ToString();
			}
		}

		public static string Text(string pdf)
		{
			// -layout keeps the column layout of the page, and the trailing "-" sends the text to
			// standard output.
			return Program("pdftotext", "-layout \"" + pdf + "\" -");
		}

		public static string Program(string program, string args)
		{
			// Standard error is read and discarded; a nonzero exit code throws with the command
			// line and the code.
			using (Process proces = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				string vystup = proces.StandardOutput.ReadToEnd();
				proces.StandardError.ReadToEnd();
				proces.WaitForExit();
				if (proces.ExitCode != 0)
					throw new Exception(program + " " + args + ": " + proces.ExitCode);
				return vystup;
			}
		}

		/// <summary>
		/// The whole string is sent as one command, so several statements separated by semicolons
		/// run in one call.
		/// </summary>
		private static void Proved(string pripojeni, string sql)
		{
			using (NpgsqlConnection spojeni = new NpgsqlConnection(pripojeni))
			{
				spojeni.Open();
				using (NpgsqlCommand prikaz = new NpgsqlCommand(sql, spojeni))
					prikaz.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Testovaci certifikat s privatnim klicem v ulozisti CurrentUser/My (jednou za beh testu)
		/// </summary>
		private static string Certifikat()
		{
			// A self-signed RSA certificate and unencrypted key are made with openssl, packed into
			// a password-protected PKCS#12 file, and added with its private key to the current
			// user's My store by certmgr; the thumbprint is read from the PEM certificate.
			if (m_Otisk != null)
				return m_Otisk;
			string adresar = GTempFiles.CreateTempDirectory();
			Program("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + adresar + "k.pem -out " + adresar + "c.pem -days 30 -subj /CN=TP-test/O=Telvovio");
			Program("openssl", "pkcs12 -export -in " + adresar + "c.pem -inkey " + adresar + "k.pem -out " + adresar + "c.pfx -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
			Program("certmgr", "-add -c -p test My " + adresar + "c.pfx");
			Program("certmgr", "-importKey -c -p test My " + adresar + "c.pfx");
			return m_Otisk = new X509Certificate2(adresar + "c.pem").Thumbprint;
		}
	}
}
