/*
 * Holds the single process-wide database context: one PostgreSQL connection through Npgsql, an
 * optional open transaction, configuration, session and application info, and the GSql layer that
 * runs commands on them. Init replaces the current context, loads the service user's session and
 * takes a fresh log number. The connection opens lazily on the first command and is closed again
 * by CondDbDisconnect whenever no transaction is open. GSql rewrites ? placeholders and the
 * g_log_por_cislo token before binding arguments, converting the nullable G types to database
 * values.
 */
using System;
using System.Reflection;
using System.Text;
using Npgsql;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.ApplicationServer
{
	/// <summary>
	/// Kontext serveru: jedno pripojeni k databazi, konfigurace, session a aplikace.
	/// Bez otevrene transakce se kazdy prikaz potvrzuje hned.
	/// </summary>
	public class GServerContext
	{
		/// <summary>
		/// Static, so one context is shared by all callers in the process. Current throws until
		/// Init has run.
		/// </summary>
		private static GServerContext m_Current;

		private readonly NpgsqlConnection m_Connection;
		private NpgsqlTransaction m_Transakce;
		private readonly GConfiguration m_Configuration;
		private readonly GSql m_Sql;
		private GSessionInfo m_SessionInfo;
		private GApplicationInfo m_ApplicationInfo;

		private GServerContext(string connectionString)
		{
			m_Connection = new NpgsqlConnection(connectionString);
			m_Sql = new GSql(this);
			m_Configuration = new GConfiguration(m_Sql);
		}

		public static GServerContext Current
		{
			get
			{
				if (m_Current == null)
					throw new InvalidOperationException("Kontext serveru není nastaven.");
				return m_Current;
			}
		}

		/// <summary>
		/// Nastavi kontext serveru pro servisniho uzivatele: jeho radek v ginszmp, ostatni z gintsconf, nove cislo logu
		/// </summary>
		public static GServerContext Init(string connectionString, string serviceUser)
		{
			// The previous context is disconnected, dropping any transaction it still had.
			if (m_Current != null)
				m_Current.Odpoj();

			GServerContext context = new GServerContext(connectionString);
			// Set before the queries below. GSql reads the session of its own context, which is
			// still null at this point, so these statements see log number 0.
			m_Current = context;

			GDataTable<GSessionInfo> zmp = new GDataTable<GSessionInfo>();
			context.SQL.Fill(zmp, "SELECT ixs_zmp AS IxsZmp, nazev_rf AS NazevRf, ixs_fun AS IxsFun FROM vas.ginszmp WHERE login = ?", serviceUser);
			// Zero rows and several rows for the login are both rejected.
			if (zmp.Rows.Count != 1)
				throw new GException(string.Format("Servisní uživatel {0} nebyl nalezen v tabulce ginszmp.", serviceUser));

			GSessionInfo session = zmp[0];
			session.IxsIsu = context.m_Configuration.GetDatabaseParameter("isu");
			session.LicAdr = context.m_Configuration.GetDatabaseParameter("lic_adr");
			session.VerzeDb = context.m_Configuration.GetDatabaseParameter("verze_db");
			session.SubVerzeDb = context.m_Configuration.GetDatabaseParameter("subverze_db");
			session.RevizeAdz = context.m_Configuration.GetDatabaseParameter("revize_adz");
			// A blank prizd gives 0, which the implicit int conversion turns into a GInt16.
			session.PrizD = context.m_Configuration.GetDatabaseParameter("prizd", 0);
			session.LogPorCislo = Convert.ToInt32(context.SQL.ExecuteScalar("SELECT nextval('vas.gin_log_seq')"));
			context.m_SessionInfo = session;

			AssemblyName aplikace = typeof(GServerContext).Assembly.GetName();
			context.m_ApplicationInfo = new GApplicationInfo { Faze = aplikace.Name, Revize = aplikace.Version.ToString() };
			// No transaction is open yet, so this closes the connection until the next command.
			context.CondDbDisconnect();
			return context;
		}

		public GSessionInfo GetSessionInfo()
		{
			return m_SessionInfo;
		}

		public GApplicationInfo GetApplicationInfo()
		{
			return m_ApplicationInfo;
		}

		public GConfiguration GetConfiguration()
		{
			return m_Configuration;
		}

		public GSql SQL
		{
			get { return m_Sql; }
		}

		public bool TransakceOtevrena
		{
			get { return m_Transakce != null; }
		}

		internal NpgsqlTransaction Transakce
		{
			get { return m_Transakce; }
		}

		internal NpgsqlConnection Pripojeni
		{
			get
			{
				// Reopens the connection on demand after CondDbDisconnect has closed it.
				if (m_Connection.State != System.Data.ConnectionState.Open)
					m_Connection.Open();
				return m_Connection;
			}
		}

		public DateTime GetServerDateTime()
		{
			return (DateTime)m_Sql.ExecuteScalar("SELECT localtimestamp");
		}

		/// <summary>
		/// Otevre transakci, neni-li zadna otevrena
		/// </summary>
		public void ReinitServerContext()
		{
			if (m_Transakce == null)
				m_Transakce = Pripojeni.BeginTransaction();
		}

		/// <summary>
		/// Commit and Rollback clear the transaction even when none was open, so calling them twice
		/// does nothing more.
		/// </summary>
		public void Commit()
		{
			if (m_Transakce != null)
				m_Transakce.Commit();
			m_Transakce = null;
		}

		public void Rollback()
		{
			if (m_Transakce != null)
				m_Transakce.Rollback();
			m_Transakce = null;
		}

		/// <summary>
		/// Zavre pripojeni, neni-li otevrena transakce
		/// </summary>
		public void CondDbDisconnect()
		{
			if (m_Transakce == null)
				m_Connection.Close();
		}

		/// <summary>
		/// Zavre pripojeni; neukoncena transakce se tim odvola
		/// </summary>
		private void Odpoj()
		{
			m_Transakce = null;
			m_Connection.Close();
		}
	}

	/// <summary>
	/// SQL vrstva: ? jsou parametry v poradi argumentu, g_log_por_cislo je cislo logu session
	/// </summary>
	public class GSql
	{
		private readonly GServerContext m_Context;

		internal GSql(GServerContext context)
		{
			m_Context = context;
		}

		public int Execute(string sql, params object[] args)
		{
			using (NpgsqlCommand prikaz = Prikaz(sql, args))
				return prikaz.ExecuteNonQuery();
		}

		public object ExecuteScalar(string sql, params object[] args)
		{
			using (NpgsqlCommand prikaz = Prikaz(sql, args))
				return prikaz.ExecuteScalar();
		}

		public void Fill(GDataTable table, string sql, params object[] args)
		{
			using (NpgsqlCommand prikaz = Prikaz(sql, args))
			using (NpgsqlDataReader reader = prikaz.ExecuteReader())
				table.Load(reader);
		}

		/// <summary>
		/// Prevede text prikazu do tvaru pro Npgsql (@p1, @p2...) a pripoji hodnoty parametru
		/// </summary>
		public static string PrevedText(string sql, int logPorCislo)
		{
			// Example: with log number 42, WHERE log = g_log_por_cislo AND a = ? AND b = '?'
			// becomes WHERE log = 42 AND a = @p1 AND b = '?'. Each quote toggles the in-string
			// state, so ? inside literals stays, and a doubled quote toggles twice.
			StringBuilder text = new StringBuilder();
			int cislo = 0;
			bool vRetezci = false;
			foreach (char znak in sql.Replace("g_log_por_cislo", logPorCislo.ToString()))
			{
				if (znak == '\'')
					vRetezci = !vRetezci;
				if (znak == '?' && !vRetezci)
					text.Append("@p" + (++cislo));
				else
					text.Append(znak);
			}
			return text.ToString();
		}

		private NpgsqlCommand Prikaz(string sql, object[] args)
		{
			GSessionInfo session = m_Context.GetSessionInfo();
			// Argument i binds to p(i+1), matching the numbering made by PrevedText. A null
			// argument, or a G value that IsNull, is sent as DBNull.
			NpgsqlCommand prikaz = new NpgsqlCommand(PrevedText(sql, session == null ? 0 : session.LogPorCislo), m_Context.Pripojeni, m_Context.Transakce);
			for (int i = 0; i < args.Length; i++)
				prikaz.Parameters.AddWithValue("p" + (i + 1), DbHodnota(args[i]) ?? DBNull.Value);
			return prikaz;
		}

		/// <summary>
		/// Unwraps G types to their base value, or to null for Null. Any other object passes
		/// through unchanged.
		/// </summary>
		private static object DbHodnota(object hodnota)
		{
			if (hodnota is GString)
				return ((GString)hodnota).IsNull ? null : ((GString)hodnota).BaseValue;
			if (hodnota is GDateTime)
				return ((GDateTime)hodnota).IsNull ? null : (object)((GDateTime)hodnota).BaseValue;
			if (hodnota is GDate)
				return ((GDate)hodnota).IsNull ? null : (object)((GDate)hodnota).BaseValue;
			if (hodnota is GInt16)
				return ((GInt16)hodnota).IsNull ? null : (object)((GInt16)hodnota).BaseValue;
			if (hodnota is GInt32)
				return ((GInt32)hodnota).IsNull ? null : (object)((GInt32)hodnota).BaseValue;
			return hodnota;
		}
	}
}
