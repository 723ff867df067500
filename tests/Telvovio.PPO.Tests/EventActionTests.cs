/*
 * Runs the event processor end to end against the rebuilt test database and checks what each
 * protocol action files. The constructor gives every test a fresh database, GTestDb.Spust calls
 * the program's Main with the action name, and the checks then read committed rows through
 * separate connections, the PDF written to the protocol directory and its extracted text.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using Telvovio.Ppo.Server;
using Telvovio.Wfl.Interface;
using Xunit;

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Akce procesoru udalosti: denni protokol (ppo_traprotzudf = 0)
	/// </summary>
	public class EventActionTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test starts from a freshly dropped
		/// and recreated database and a new, empty ProtPath directory.
		/// </summary>
		public EventActionTests()
		{
			GTestDb.Priprav();
		}

		[Fact]
		public void TP_PodaPodepsanyProtokolZaVcerejsekSeSeznamemDokumentu()
		{
			string chyby;
			// A nonzero return code fails the test and shows the captured error output as the
			// message.
			Assert.True(GTestDb.Spust("TP", out chyby) == 0, chyby);

			Assert.Equal(1L, GTestDb.Hodnota("SELECT count(*) FROM vas.ppotprt WHERE typ = 0 AND dat_od = current_date - 1 AND dat_do = current_date - 1"));
			string ixp = (string)GTestDb.Hodnota("SELECT ixp FROM vas.ppotprt");
			// The expected mark follows the function-number/year format that ZalozCj builds, with
			// number 1 of the FUN1 series for the current year.
			Assert.Equal("FUN1-1/" + DateTime.Today.Year, GTestDb.Hodnota("SELECT akt_znacka FROM vas.wflspid WHERE priz_vl = 1 AND s_ele = 1 AND ixp = '" + ixp + "'"));

			// Single throws unless exactly one file was written to the directory, so a stray
			// second output also fails here.
			string pdf = Directory.GetFiles(GTestDb.ProtPath).Single();
			// The file on disk must match byte for byte the stored image (typ_elp 0,
			// ElektronickyObraz) of the filed document.
			Assert.Equal(File.ReadAllBytes(pdf), (byte[])GTestDb.Hodnota("SELECT data FROM vas.wflsele WHERE typ_elp = 0 AND ixp = '" + ixp + "'"));
			AcroFields podpisy = new PdfReader(pdf).AcroFields;
			// iTextSharp checks that the bytes covered by the first signature field are unchanged
			// since signing.
			Assert.True(podpisy.VerifySignature(podpisy.GetSignatureNames()[0]).Verify());

			// In the seed data PRIJ1 was delivered yesterday with a file, ODES1 was sent yesterday
			// and ZMEN1 has two history rows from yesterday, while PRIJ2 has no file and PRIJ0 is
			// from the day before, so only the first three may appear.
			string text = GTestDb.Text(pdf);
			foreach (string dokument in new[] { "PRIJ1", "ODES1", "ZMEN1" })
				Assert.Contains(dokument, text);
			Assert.DoesNotContain("PRIJ2", text);
			Assert.DoesNotContain("PRIJ0", text);
		}

		/// <summary>
		/// Each action is run twice: the first run must file one protocol of the type paired with
		/// it here, and the second must return 1 with the "already created" message.
		/// </summary>
		[Theory]
		[InlineData("TP", GPpoTpTypeEnum.Ppo012)]
		[InlineData("KTP", GPpoTpTypeEnum.KONTROLA_TRANSPORTU)]
		[InlineData("TPPO", GPpoTpTypeEnum.GCEL)]
		[InlineData("TPZ", GPpoTpTypeEnum.ZAPSANI_DO_TPZ)]
		public void Akce_PodaProtokolSvehoTypuAZnovuOdmitne(string akce, GPpoTpTypeEnum typ)
		{
			string chyby;
			Assert.True(GTestDb.Spust(akce, out chyby) == 0, chyby);
			Assert.Equal(1L, GTestDb.Hodnota("SELECT count(*) FROM vas.ppotprt WHERE typ = " + (int)typ));

			Assert.Equal(1, GTestDb.Spust(akce, out chyby));
			Assert.Contains("Pro tento den protokol již byl vytvořen", chyby);
			// The count stays at one, so the refused run added no second document with an
			// electronic file.
			Assert.Equal(1L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflspid WHERE priz_vl = 1 AND s_ele > 0"));
		}

		/// <summary>
		/// Both cases insert CER9, whose thumbprint is not the one Certifikat put in the store; an
		/// empty ppo_sgncert and a pointer to CER9 must each fail with their message and file no
		/// protocol document.
		/// </summary>
		[Theory]
		[InlineData("", "Certifikát pro podepsání nebyl nalezen.")]
		[InlineData("CER9", "nebyl nalezen v úložišti certifikátů")]
		public void BezCertifikatuVUlozistiOdmitne(string certifikat, string zprava)
		{
			GTestDb.Proved("INSERT INTO vas.wflscer VALUES ('CER9', '00112233445566778899AABBCCDDEEFF00112233', 'Jinde'); UPDATE vas.gintsconf SET hodnota = '" + certifikat + "' WHERE nazev = 'ppo_sgncert'");

			string chyby;
			Assert.Equal(1, GTestDb.Spust("TP", out chyby));
			Assert.Contains(zprava, chyby);
			Assert.Equal(0L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflspid WHERE priz_vl = 1 AND nazev LIKE '%protokol%'"));
		}

		[Fact]
		public void GenerujTppoZUD_VraciProtokolZaKazdyDen()
		{
			GTestDb.Proved("INSERT INTO vas.ppotprt (ixp, typ, dat_od, dat_do) VALUES ('X', " + (int)GPpoTpTypeEnum.Zud + ", current_date - 3, current_date - 3)");
			// The generator is called directly rather than through Spust, so the server context
			// has to be set up first.
			GTestDb.Kontext();

			// With a ZUD protocol recorded three days back, one item is expected for each day
			// after it: the day before yesterday and yesterday; GCEL has no recorded row, and only
			// yesterday is expected for it.
			Assert.Equal(new[] { GTestDb.Vcera.AddDays(-1), GTestDb.Vcera }, new GTppoZudGenerator().GenerujTppoZUD().Select(p => p.DateOd.BaseValue));
			Assert.Equal(new[] { GTestDb.Vcera }, new GTppoZudGenerator().GenerujTppoZUD(GPpoTpTypeEnum.GCEL).Select(p => p.DateOd.BaseValue));
		}
	}
}
