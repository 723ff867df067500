/*
 * Base class for server application logic, plus the configuration reader and the log writer it
 * exposes. Every context property reads the static GServerContext.Current, so GServerContext.Init
 * must run first. Proved wraps work in a transaction on that shared context: it is opened, then
 * committed or rolled back, and the connection is closed afterwards.
 */
using System;
using Telvovio.General.ApplicationInterface;

namespace Telvovio.General.ApplicationServer
{
	/// <summary>
	/// Predek aplikacni logiky serveru; pracuje v kontextu serveru, ktery nastavil start
	/// </summary>
	public class GAppLogic
	{
		protected GServerContext ServerContext
		{
			get { return GServerContext.Current; }
		}

		protected GServerContext Database
		{
			get { return GServerContext.Current; }
		}

		protected GConfiguration Configuration
		{
			get { return ServerContext.GetConfiguration(); }
		}

		protected GSessionInfo SessionInfo
		{
			get { return ServerContext.GetSessionInfo(); }
		}

		protected GApplicationInfo ApplicationInfo
		{
			get { return ServerContext.GetApplicationInfo(); }
		}

		protected GLog Log
		{
			get { return GLog.Default; }
		}

		protected void FillDataTable(GDataTable table, string sql, params object[] args)
		{
			Database.SQL.Fill(table, sql, args);
		}

		protected GDateTime GetServerDateTime()
		{
			return new GDateTime(ServerContext.GetServerDateTime());
		}

		/// <summary>
		/// Provede akci; s newTransaction ve vlastni transakci, kterou potvrdi (pri chybe odvola)
		/// </summary>
		protected T Proved<T>(bool newTransaction, Func<T> akce)
		{
			try
			{
				// With newTransaction false, the action just runs on the context as it is, inside
				// whatever transaction is already open.
				if (newTransaction)
					ReinitServerContext();
				T vysledek = akce();
				// ReinitServerContext keeps an existing transaction, so this Commit also commits a
				// transaction opened earlier by the caller.
				if (newTransaction)
					Commit();
				return vysledek;
			}
			catch
			{
				if (newTransaction)
					Rollback();
				throw;
			}
			finally
			{
				// Runs after commit or rollback has cleared the transaction, so the connection
				// really is closed.
				if (newTransaction)
					CondDbDisconnect();
			}
		}

		protected void ReinitServerContext()
		{
			ServerContext.ReinitServerContext();
		}

		protected void Commit()
		{
			ServerContext.Commit();
		}

		protected void Rollback()
		{
			ServerContext.Rollback();
		}

		protected void CondDbDisconnect()
		{
			ServerContext.CondDbDisconnect();
		}
	}

	/// <summary>
	/// Parametry aplikace z tabulky vas.gintsconf
	/// </summary>
	public class GConfiguration
	{
		private readonly GSql m_Sql;

		internal GConfiguration(GSql sql)
		{
			m_Sql = sql;
		}

		/// <summary>
		/// A missing row and a database NULL both give an empty string, which the typed overloads
		/// treat as absent.
		/// </summary>
		public string GetDatabaseParameter(string nazev)
		{
			object hodnota = m_Sql.ExecuteScalar("SELECT hodnota FROM vas.gintsconf WHERE nazev = ?", nazev);
			return hodnota == null || hodnota is DBNull ? string.Empty : (string)hodnota;
		}

		public string GetDatabaseParameter(string nazev, string defaultValue)
		{
			string hodnota = GetDatabaseParameter(nazev);
			return hodnota.Trim() == "" ? defaultValue : hodnota;
		}

		public bool GetDatabaseParameter(string nazev, bool defaultValue)
		{
			// The comparison ignores case: 1 or true give true, and any other non-blank text, such
			// as yes, gives false.
			string hodnota = GetDatabaseParameter(nazev).Trim().ToLower();
			return hodnota == "" ? defaultValue : (hodnota == "1" || hodnota == "true");
		}

		public int GetDatabaseParameter(string nazev, int defaultValue)
		{
			string hodnota = GetDatabaseParameter(nazev).Trim();
			// Non-numeric text makes int.Parse throw a FormatException.
			return hodnota == "" ? defaultValue : int.Parse(hodnota);
		}
	}

	/// <summary>
	/// Zapis do logu serveru (standardni chybovy vystup)
	/// </summary>
	public class GLog
	{
		public static readonly GLog Default = new GLog();

		public void Debug(string format, params object[] args)
		{
			Zapis("DEBUG", format, args);
		}

		public void Info(string format, params object[] args)
		{
			Zapis("INFO", format, args);
		}

		public void Warn(string format, params object[] args)
		{
			Zapis("WARN", format, args);
		}

		public void Error(string message)
		{
			Zapis("ERROR", message, new object[0]);
		}

		public void Error(Exception ex, string message)
		{
			Zapis("ERROR", message + ": " + ex.Message, new object[0]);
		}

		/// <summary>
		/// When there are no arguments, the text is written as is, so braces in an exception
		/// message are not read as format placeholders. Each line carries the local time and the
		/// level.
		/// </summary>
		private void Zapis(string uroven, string format, object[] args)
		{
			Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2}", DateTime.Now, uroven, args.Length == 0 ? format : string.Format(format, args));
		}
	}
}
