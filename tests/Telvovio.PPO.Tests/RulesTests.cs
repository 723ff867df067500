/*
 * Checks the rules the daily protocol stands on: the temporary document list, the image check on a
 * protocol item, the null, equality and comparison rules of GString, GDate, GDateTime and the GInt
 * types, and the rewrite of SQL text by GSql.
 */
using System;
using System.Collections.Generic;
using Telvovio.General;
using Telvovio.General.ApplicationServer;
using Telvovio.Ppo.Server;
using Telvovio.Wfl.Interface;
using Xunit;

namespace Telvovio.Ppo.Tests
{
	/// <summary>
	/// Pravidla, na kterych stoji denni protokol
	/// </summary>
	public class RulesTests
	{
		[Fact]
		public void DocasnySeznam_JenDokumentyDneSeSouboryKazdyJednou()
		{
			// This class has no constructor, so the test prepares the database and server context
			// itself.
			GTestDb.Priprav();
			GTestDb.Kontext();

			bool nalezeno;
			new GTppoZudGenerator().LoadTempWflIxbTable(GTestDb.Vcera, GTestDb.Vcera, 0, out nalezeno);

			Assert.True(nalezeno);
			// PRIJ1 and ODES1 each have two files and ZMEN1 two history rows, yet each must be
			// listed once; g_log_por_cislo limits the count to this session's rows.
			Assert.Equal("1 ODES1,1 PRIJ1,1 ZMEN1", GServerContext.Current.SQL.ExecuteScalar(
				"SELECT string_agg(pocet || ' ' || ixp, ',' ORDER BY ixp) FROM (SELECT ixp, count(*) AS pocet FROM vas.ssltprd WHERE log_por_cislo = g_log_por_cislo GROUP BY ixp) x"));
			GServerContext.Current.Rollback();
		}

		[Fact]
		public void CheckAktion_OdmitneProtokolBezObrazu()
		{
			// With Ixp but no Ixb the check fails and fills the message; setting Ixb makes it
			// pass.
			GPpoItem item = new GPpoItem(GTestDb.Vcera, GTestDb.Vcera, GPpoTpTypeEnum.Ppo012, "SP1", "1.1") { Ixp = "TLV000000001" };
			string chyba = string.Empty;

			Assert.False(item.CheckAktion(ref chyba));
			Assert.Equal("Protokol nemá elektronický obraz.", chyba);
			item.Ixb = "TLV0000000001";
			Assert.True(item.CheckAktion(ref chyba));
		}

		[Fact]
		public void GString_HodnotaNullARovnost()
		{
			// A null reference equals GString.Null, while an empty string does not. Null casts to
			// "" but a null reference casts to null, and GString(null, true) is empty without
			// being Null. Left keeps leading spaces (" a b" gives " a "), equal values hash alike
			// so the set holds one item, and + appends a string.
			GString nic = null;
			Assert.True(GString.Null == nic);
			Assert.False(new GString("") == GString.Null);
			Assert.Equal("", (string)GString.Null);
			Assert.Null((string)nic);
			Assert.True(new GString(null, true).IsNullOrEmpty && !new GString(null, true).IsNull);
			Assert.Equal(" a ", (string)GString.Left(" a b", 3));
			Assert.Equal("a", new GString(" a ").BaseValueTrimmed);
			Assert.Equal(1, new HashSet<GString> { "PID1", new GString("PID1") }.Count);
			Assert.Equal(new GString("PID12"), new GString("PID1") + "2");
		}

		[Fact]
		public void GDate_PrevodyAPorovnani()
		{
			// 13:30 converts to the date with the time dropped, and dates compare equal whatever
			// the time (23:00 the same day). GDate.Null keeps MinValue as BaseValue, yet
			// GDateTime.Null is not equal to MinValue and formats as "".
			GDateTime cas = new GDateTime(new DateTime(2026, 12, 9, 13, 30, 0));
			Assert.Equal(new DateTime(2026, 12, 9), ((GDate)cas).BaseValue);
			Assert.Equal(new GDateTime(new DateTime(2026, 12, 9)), (GDateTime)new GDate(cas));
			Assert.True((GDate)cas == new GDate(new DateTime(2026, 12, 9, 23, 0, 0)));
			Assert.True(new GDate(cas).AddDays(1) > (GDate)cas);
			Assert.True(GDateTime.Null.IsNull && ((GDate)GDateTime.Null).IsNull);
			Assert.Equal(DateTime.MinValue, GDate.Null.BaseValue);
			Assert.False(GDateTime.Null == new GDateTime(DateTime.MinValue));
			Assert.Equal("", GDateTime.Null.ToString("yyyy"));
		}

		[Fact]
		public void GInt_PorovnaniSCislem()
		{
			// Null is not equal to zero and prints as "".
			Assert.True(new GInt16(20) == (GInt16)20);
			Assert.False(GInt16.Null == (GInt16)0);
			Assert.True(new GInt32(3) > 2);
			Assert.Equal("", GInt32.Null.ToString());
		}

		[Fact]
		public void SqlVrstva_OtaznikyJsouParametryCisloLoguDoplni()
		{
			// Each ? outside quotes becomes @p1, @p2 and so on in order, a quoted '?' is kept, and
			// g_log_por_cislo becomes the given log number, here 42.
			Assert.Equal("SELECT @p1, '?', x FROM t WHERE a = @p2 AND log_por_cislo = 42",
				GSql.PrevedText("SELECT ?, '?', x FROM t WHERE a = ? AND log_por_cislo = g_log_por_cislo", 42));
		}
	}
}
