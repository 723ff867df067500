/*
 * Tests the transaction event log in XML: modes 2 and 3 of ppo_traprotzudf through the TP action,
 * and the XML-only generation and the two writer methods called directly. Poradi lists the order
 * numbers of all Poradi elements, which shows which seeded events were included.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Telvovio.Ppo.Interface;
using Telvovio.Ppo.Server;
using Telvovio.Wfl.Interface;
using Xunit;

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Transakcni log udalosti: mody 2 a 3, XML pro volajiciho
	/// </summary>
	public class XmlLogTests
	{
		/// <summary>
		/// Namespace of the protocol elements; Poradi matches by local name, but the element
		/// lookups need it.
		/// </summary>
		private static readonly XNamespace m_Trp = "http://nsess.public.cz/erms_trans/v_01_01";

		public XmlLogTests()
		{
			GTestDb.Priprav();
		}

		/// <summary>
		/// Sets up the server context and generates the XML-only log for yesterday, for one object
		/// when objekt is given; the bytes are read from config.Protocol.
		/// </summary>
		private static GTransactionLogGeneratorConfig JenXml(string objekt = null)
		{
			GTestDb.Kontext();
			GTransactionLogGeneratorConfig config = new GTransactionLogGeneratorConfig(GTestDb.Vcera, GTestDb.Vcera) { TypProtokolu = GPpoTpTypeEnum.JenXml, IdObjektu = objekt };
			new GTPGenerator().GenerujTransakcniProtokol_Xml(config);
			return config;
		}

		private static int[] Poradi(XDocument xml)
		{
			return xml.Descendants().Where(e => e.Name.LocalName == "Poradi").Select(e => (int)e).ToArray();
		}

		[Fact]
		public void Mod2_ProtokolDneVypisujeJehoUdalosti()
		{
			// In mode 2 the PDF must list the creation and login events, "Změna dokumentu" only
			// once (event 3 from yesterday, not event 4 from the day before), and no print event.
			GTestDb.Proved("UPDATE vas.gintsconf SET hodnota = '2' WHERE nazev = 'ppo_traprotzudf'");

			string chyby;
			Assert.True(GTestDb.Spust("TP", out chyby) == 0, chyby);

			string text = GTestDb.Text(Directory.GetFiles(GTestDb.ProtPath).Single());
			Assert.Contains("Založení dokumentu", text);
			Assert.Contains("Přihlášení", text);
			Assert.Single(text.Split('\n').Where(r => r.Contains("Změna dokumentu")));
			Assert.DoesNotContain("Tisk", text);
		}

		[Fact]
		public void Mod3_PodaDokumentSXmlPrilohou()
		{
			// In mode 3 the protocol gets an XML file with typ_elp 20 holding events 1 and 3, and
			// still exactly one typ_elp 0 image.
			GTestDb.Proved("UPDATE vas.gintsconf SET hodnota = '3' WHERE nazev = 'ppo_traprotzudf'");

			string chyby;
			Assert.True(GTestDb.Spust("TP", out chyby) == 0, chyby);

			string ixp = (string)GTestDb.Hodnota("SELECT ixp FROM vas.ppotprt WHERE typ = 0");
			byte[] xml = (byte[])GTestDb.Hodnota("SELECT data FROM vas.wflsele WHERE typ_elp = 20 AND soubor LIKE '%.xml' AND ixp = '" + ixp + "'");
			Assert.Equal(new[] { 1, 3 }, Poradi(XDocument.Parse(Encoding.UTF8.GetString(xml))));
			Assert.Equal(1L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflsele WHERE typ_elp = 0 AND ixp = '" + ixp + "'"));
		}

		[Fact]
		public void JenXml_UdalostiObdobiSParametryNicNepoda()
		{
			// Only events 1 and 3 are expected; login and print are excluded by category, event 4
			// by period. The performer ZMP2 appears as the name from ginszmp, parameters keep
			// their order, and the raw text shows the escaped form. No document with an ixp
			// starting TLV may be filed.
			string text = Encoding.UTF8.GetString(JenXml().Protocol);
			XDocument xml = XDocument.Parse(text);

			// kategorie bez priz_xml a mimo obdobi vynechany, udalost z 23:59:59 posledniho dne zahrnuta
			Assert.Equal(new[] { 1, 3 }, Poradi(xml));
			XElement prvni = xml.Descendants(m_Trp + "Udalost").First();
			Assert.Equal("Jan Novák", (string)prvni.Element(m_Trp + "provedlKdo"));
			Assert.Equal(new[] { "Věc=Žádost <a> & b č", "Čj=MT-1/2026" }, prvni.Element(m_Trp + "ParametryUdalosti").Elements()
				.Select(p => (string)p.Element(m_Trp + "NazevParametru") + "=" + (string)p.Element(m_Trp + "HodnotaParametru")));
			Assert.Contains("&lt;a&gt; &amp; b", text);
			Assert.Equal(0L, GTestDb.Hodnota("SELECT count(*) FROM vas.wflspid WHERE priz_vl = 1 AND ixp LIKE 'TLV%'"));
		}

		[Fact]
		public void LogObjektu_JenJehoUdalostiADocasneTabulkyPrazdne()
		{
			// For PRIJ1, event 4 from the day before comes before 1, and print event 5 is absent.
			// The count over a separate connection shows no committed rows left in gintevn or
			// gintevd.
			XDocument xml = XDocument.Parse(Encoding.UTF8.GetString(JenXml("PRIJ1").Protocol));

			Assert.Equal(new[] { 4, 1 }, Poradi(xml));
			Assert.Equal(0L, GTestDb.Hodnota("SELECT (SELECT count(*) FROM vas.gintevn) + (SELECT count(*) FROM vas.gintevd)"));
		}

		[Fact]
		public void LinqZapisy_UdalostiObdobi()
		{
			GTestDb.Kontext();
			GTransactionLogGeneratorConfig config = new GTransactionLogGeneratorConfig(GTestDb.Vcera, GTestDb.Vcera);

			// Both writer methods return a file path and must give events 1 and 3; the check after
			// it needs both events' parameters in the protocol namespace.
			XDocument linq = XDocument.Parse(File.ReadAllText(new GTPGenerator().GenerateXmlNsesss3WriteTextLinq(config)));
			Assert.Equal(new[] { 1, 3 }, Poradi(linq));
			// parametry kazde udalosti v jmennem prostoru protokolu
			Assert.Equal(2, linq.Descendants(m_Trp + "Udalost").Count(u => u.Elements(m_Trp + "ParametryUdalosti").Elements(m_Trp + "ParametrUdalosti").Any()));
			Assert.Equal(new[] { 1, 3 }, Poradi(XDocument.Parse(File.ReadAllText(new GTPGenerator().GenerateXmlNsesss3XmlWriterLinq(config)))));
		}
	}
}
