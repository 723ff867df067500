using System;

namespace Telvovio.General
{
	/// <summary>
	/// Vyjimka aplikace s kodem chyby a textem z resources
	/// </summary>
	public class GException : Exception
	{
		private readonly int m_Kod;

		public GException(string message)
			: base(message)
		{
		}

		public GException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		public GException(int kod, int textId)
			: this(kod, textId, null, new object[0])
		{
		}

		public GException(int kod, int textId, Exception innerException)
			: this(kod, textId, innerException, new object[0])
		{
		}

		public GException(int kod, int textId, Exception innerException, object[] args)
			: base(string.Format("{0} [{1}]", string.Format(GResources.GetResourceText(textId), args), kod), innerException)
		{
			m_Kod = kod;
		}

		/// <summary>
		/// Kod chyby (0 u vyjimek jen s textem)
		/// </summary>
		public int Kod
		{
			get { return m_Kod; }
		}
	}

	/// <summary>
	/// Vyjimka, ktera oznamuje stav, ne poruchu (napr. protokol jiz byl vytvoren)
	/// </summary>
	public class GNonFatalException : GException
	{
		public GNonFatalException(string message)
			: base(message)
		{
		}

		public GNonFatalException(int kod, int textId, params object[] args)
			: base(kod, textId, null, args)
		{
		}
	}
}
