using System;
using System.IO;
using Telvovio.General.ApplicationServer;

namespace Telvovio.General
{
	/// <summary>
	/// Spolecny predek objektu aplikace
	/// </summary>
	public interface IGObject
	{
	}

	/// <summary>
	/// Docasne soubory a adresare (cesty k adresarum konci oddelovacem)
	/// </summary>
	public static class GTempFiles
	{
		public static string CreateTempDirectory()
		{
			string path = Path.Combine(Path.GetTempPath(), "tp" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			return path + Path.DirectorySeparatorChar;
		}

		public static string CreateTempFile()
		{
			return Path.GetTempFileName();
		}

		public static string GetTempDirectory()
		{
			return Path.GetTempPath();
		}
	}

	public static class GIOSupport
	{
		public static byte[] FileToBytes(string path)
		{
			return File.ReadAllBytes(path);
		}

		public static void BytesToFile(byte[] data, string path)
		{
			File.WriteAllBytes(path, data);
		}
	}

	/// <summary>
	/// Datum a cas databazoveho serveru
	/// </summary>
	public static class GDatabaseDateTime
	{
		public static DateTime Now
		{
			get { return GServerContext.Current.GetServerDateTime(); }
		}
	}

	/// <summary>
	/// Oblast, ktera pri opusteni odvola transakci, kterou v ni nekdo otevrel a neukoncil
	/// </summary>
	public class GTransactionScope : IDisposable
	{
		private readonly bool m_TransakceOtevrena = GServerContext.Current.TransakceOtevrena;

		public void Dispose()
		{
			if (!m_TransakceOtevrena && GServerContext.Current.TransakceOtevrena)
				GServerContext.Current.Rollback();
		}
	}

	public enum OperatorEnum
	{
		Equal,
		EqualTo
	}

	/// <summary>
	/// Podminka na hodnotu sloupce
	/// </summary>
	public class GFilter<TCol>
	{
		public GFilter(TCol sloupec, OperatorEnum operatorFiltru, object hodnota)
		{
			Sloupec = sloupec;
			Operator = operatorFiltru;
			Hodnota = hodnota;
		}

		public TCol Sloupec { get; private set; }
		public OperatorEnum Operator { get; private set; }
		public object Hodnota { get; private set; }
	}

	public static class GStringExtensions
	{
		public static bool IsNullOrEmpty(this string value)
		{
			return string.IsNullOrEmpty(value);
		}
	}
}
