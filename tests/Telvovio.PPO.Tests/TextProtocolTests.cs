using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Telvovio.General.ApplicationServer;
using Telvovio.Ppo.Interface;
using Telvovio.Ppo.Server;
using Telvovio.Wfl.Interface;
using Xunit;

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Textove protokoly, obalujici protokol a jejich podani (ppo_traprotzudf = 1 a volajici GTPGeneratoru)
	/// </summary>
	public class TextProtocolTests
	{
		public TextProtocolTests()
		{
			GTestDb.Priprav();
		}

		private static GTransactionLogGeneratorConfig Generuj(GPpoTpTypeEnum typ, bool dataSoubory = false)
		{
			GTestDb.Kontext();
			GTransactionLogGeneratorConfig config = new GTransactionLogGeneratorConfig(GTestDb.Vcera, GTestDb.Vcera) { TypProtokolu = typ, CreateDataFiles = dataSoubory };
			new GTPGenerator().GenerujTransakcniProtokol(config);
			return config;
		}

		private static string[] DataSoubor(string pdf)
		{
			// The .dat file sits next to the PDF, with a backslash join and Encoding.Default.
			return File.ReadAllLines(Path.GetDirectoryName(pdf) + "\\" + Path.GetFileNameWithoutExtension(pdf) + ".dat", Encoding.Default);
		}

		[Fact]
		public void Mod1_ServerExeTP_PodaObalujiciProtokolDoSpisu()
		{
			// Mode 1 with a file SPIS1 whose type and function match par_vlospityp and
			// par_vlospifun. The wrapper protocol is filed into it.
			GTestDb.Proved(@"UPDATE vas.gintsconf SET hodnota = '1' WHERE nazev = 'ppo_traprotzudf';
INSERT INTO vas.gintsconf VALUES ('par_vlospityp', 'SPIS'), ('par_vlospifun', 'FUN1');
INSERT INTO vas.wflspid (ixp, nazev, ixs_typ, ixs_fun, priz_spis, dat_mpd0) VALUES ('SPIS1', 'Transakční protokoly', 'SPIS', 'FUN1', 1, current_date - 10)");

			string chyby;
			Assert.True(GTestDb.Spust("TP", out chyby) == 0, chyby);

			string ixp = (string)GTestDb.Hodnota("SELECT ixp FROM vas.ppotprt WHERE typ = 0 AND dat_od = current_date - 1");
			Assert.Equal("SPIS1", GTestDb.Hodnota("SELECT ixp_spis FROM vas.wflspid WHERE ixp = '" + ixp + "'"));
			// Name pattern: period as two 8-digit dates, then an 8-digit date and a 6-digit time.
			Assert.Matches(@"^Transakcni protokol \d{8}-\d{8} \d{8} \d{6}\.pdf$", (string)GTestDb.Hodnota("SELECT soubor FROM vas.ppotprt WHERE ixp = '" + ixp + "'"));
			string obraz = Path.GetTempFileName();
			File.WriteAllBytes(obraz, (byte[])GTestDb.Hodnota("SELECT data FROM vas.wflsele WHERE typ_elp = 0 AND ixp = '" + ixp + "'"));
			Assert.Contains(ixp + " - Kompletní Transakční Protokol", GTestDb.Text(obraz));
			Assert.Equal(File.ReadAllBytes(obraz), File.ReadAllBytes(Directory.GetFiles(GTestDb.ProtPath).Single()));
		}

		[Fact]
		public void Vsechny_CtyriPodepsaneProtokolyAObalSJejichOtisky()
		{
			GTransactionLogGeneratorConfig config = Generuj(GPpoTpTypeEnum.Vsechny);

			// Four signed attachments (typ_elp 20), one per protocol. The wrapper is the main
			// image (typ_elp 0) under config.IXB.
			Assert.Equal(4L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflsele WHERE typ_elp = 20 AND podepsano = 1 AND ixp = '" + config.IXP + "'"));
			Assert.Equal(config.IXB.BaseValue, GTestDb.Hodnota("SELECT ixb FROM vas.wflsele WHERE typ_elp = 0 AND ixp = '" + config.IXP + "'"));
			string obal = GTestDb.Text(config.KompletniTPFile);
			// The wrapper lists the SHA-256 hex of each attachment's stored bytes.
			foreach (string otisk in ((string)GTestDb.Hodnota("SELECT string_agg(encode(sha256(data), 'hex'), ',') FROM vas.wflsele WHERE typ_elp = 20 AND ixp = '" + config.IXP + "'")).Split(','))
				Assert.Contains("HASH: " + otisk, obal);

			string prijate = GTestDb.Text(config.TpPrijmuFile);
			Assert.Contains("PID: PRIJ1", prijate);
			Assert.Contains("Odesílatel: Petr Dvořák", prijate);
			// sloupec Soubor oriznut na 45 znaku a doplnen mezerami, zbytek jmena na dalsim radku
			Assert.Matches(@"B1\s+zadost_o_stavebni_povoleni_vcetne_vsech_prilo\s+aa11\s+SHA256\s*\n\s{40,}h_a_vykresu\.pdf", prijate);
			Assert.Contains("Změna čj.", GTestDb.Text(config.TpHistZmenFile));
			Assert.Contains("PID: ODES1", GTestDb.Text(config.TpOdeslaniFile));
		}

		[Fact]
		public void PrijmuOdeslani_DvaProtokolySDatovymiSoubory()
		{
			GTransactionLogGeneratorConfig config = Generuj(GPpoTpTypeEnum.Prijmu_Odeslani, true);

			Assert.Equal(2L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflsele WHERE typ_elp = 20 AND ixp = '" + config.IXP + "'"));
			// Without the history type, TpHistZmenFile stays null.
			Assert.Null(config.TpHistZmenFile);

			// prijate: jen soubory do 5 minut od podani
			string[] prijate = DataSoubor(config.TpPrijmuFile);
			Assert.StartsWith("Datum||Pid||Vec", prijate[0]);
			// Field 9 is the ixb. B2 was added at 12:00, three hours after the 09:00 submission,
			// so only B1 is within 5 minutes.
			Assert.Equal(new[] { "B1" }, prijate.Skip(1).Select(r => r.Split(new[] { "||" }, StringSplitOptions.None)[9]));

			// odeslane: typ 0 Original, 20 Priloha
			string[] odeslane = DataSoubor(config.TpOdeslaniFile);
			// Field 6 is the type text and field 10 the file name.
			Assert.Equal(new[] { "Originál rozhodnuti.pdf", "Příloha odůvodnění.pdf" }, odeslane.Skip(1).Select(r => r.Split(new[] { "||" }, StringSplitOptions.None)).Select(p => p[6] + " " + p[10]));
		}

		[Fact]
		public void ChybaPoPodaniOdvolaVse()
		{
			// A directory that does not exist makes writing fail after filing. Everything must
			// then be rolled back: no open transaction, no documents, no TLV attachments.
			GTestDb.Proved("UPDATE vas.gintsconf SET hodnota = '/neexistuje/tp' WHERE nazev = 'ppo_protpath'");

			Assert.ThrowsAny<Exception>(() => Generuj(GPpoTpTypeEnum.Prijmu_Odeslani));
			Assert.False(GServerContext.Current.TransakceOtevrena);

			Assert.Equal(0L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflspid WHERE priz_vl = 1 AND nazev LIKE 'Transakční%'"));
			Assert.Equal(0L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflsele WHERE ixp LIKE 'TLV%'"));
		}
	}
}
