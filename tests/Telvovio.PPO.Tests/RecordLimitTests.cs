/*
 * Checks splitting of the TPZ protocol (typ 3) under a record limit of 2. The constructor rebuilds
 * the database and adds eight documents H1 to H8 changed yesterday at 2:00, 4:00 and so on to
 * 16:00; each test seeds the last recorded part as row X, runs TPZ and reads the new parts back
 * through Casti.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Limit zaznamu (ppo_traprolim): den po hodinovych castech
	/// </summary>
	public class RecordLimitTests
	{
		public RecordLimitTests()
		{
			GTestDb.Priprav();
			// 8 dokumentu zmenenych vcera ve 2, 4, ... 16 hodin, limit 2
			GTestDb.Proved(@"INSERT INTO vas.gintsconf VALUES ('ppo_traprolim', '2');
INSERT INTO vas.wflspid (ixp, nazev, priz_vl) SELECT 'H' || i, 'Dokument ' || i, 1 FROM generate_series(1, 8) i;
INSERT INTO vas.wflhist SELECT 'H' || i, current_date - 1 + (i * 2 || ' hour')::interval, 'ZMP2', 'Změna', '' FROM generate_series(1, 8) i;");
		}

		/// <summary>
		/// Parts in start order, each as "dd HH-dd HH", for example "dd 00-dd 06" for a part from
		/// midnight to 6:00; row X is left out.
		/// </summary>
		private static string Casti()
		{
			return (string)GTestDb.Hodnota("SELECT string_agg(to_char(dat_od, 'DD HH24') || '-' || to_char(dat_do, 'DD HH24'), ',' ORDER BY dat_od) FROM vas.ppotprt WHERE typ = 3 AND ixp <> 'X'");
		}

		[Fact]
		public void DenSeRozdeliNaNavazujiciCastiDoPulnoci()
		{
			// The last recorded part ends at yesterday's midnight, so the new parts must start at
			// yesterday 00, end at today 00 and each start where the previous one ended.
			GTestDb.Proved("INSERT INTO vas.ppotprt (ixp, typ, dat_od, dat_do) VALUES ('X', 3, current_date - 2 + interval '20 hour', current_date - 1)");

			string chyby;
			Assert.True(GTestDb.Spust("TPZ", out chyby) == 0, chyby);

			string[] casti = Casti().Split(',');
			Assert.True(casti.Length > 2, Casti());
			Assert.StartsWith(GTestDb.Vcera.ToString("dd ") + "00-", casti[0]);
			Assert.EndsWith("-" + DateTime.Today.ToString("dd ") + "00", casti.Last());
			for (int i = 1; i < casti.Length; i++)
				Assert.Equal(casti[i - 1].Split('-')[1], casti[i].Split('-')[0]);
			// Relies on file names sorting in the order of the parts: H3, changed at 6:00, must be
			// in the first file and H4, changed at 8:00, must not.
			string prvni = GTestDb.Text(Directory.GetFiles(GTestDb.ProtPath).OrderBy(f => f).First());
			Assert.Contains("H3", prvni);
			Assert.DoesNotContain("H4", prvni);

			// Once the day is covered up to midnight, a second run is refused.
			Assert.Equal(1, GTestDb.Spust("TPZ", out chyby));
			Assert.Contains("již byl vytvořen", chyby);
		}

		[Fact]
		public void CastKonciciVPoledneDalsiBehNavaze()
		{
			// The recorded part ends at noon yesterday, so the next run must continue from
			// yesterday 12 and still reach today's midnight.
			GTestDb.Proved("INSERT INTO vas.ppotprt (ixp, typ, dat_od, dat_do) VALUES ('X', 3, current_date - 1, current_date - 1 + interval '12 hour')");

			string chyby;
			Assert.True(GTestDb.Spust("TPZ", out chyby) == 0, chyby);

			Assert.StartsWith(GTestDb.Vcera.ToString("dd ") + "12-", Casti());
			Assert.EndsWith("-" + DateTime.Today.ToString("dd ") + "00", Casti());
		}
	}
}
