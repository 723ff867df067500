/*
 * Nullable string wrapper whose Null is a wrapped null string rather than a null reference. Most
 * members treat a null reference the same way as Null. Equality compares the wrapped strings, and
 * the conversions to string turn Null into an empty string.
 */
using System;

namespace Telvovio.General
{
	/// <summary>
	/// Retezec, ktery muze mit hodnotu Null
	/// </summary>
	public class GString : IEquatable<GString>
	{
		private readonly string m_Value;

		public static readonly GString Null = new GString(null);

		public GString(string value)
		{
			m_Value = value;
		}

		/// <param name="notNull">Hodnota null se nahradi prazdnym retezcem</param>
		public GString(string value, bool notNull)
		{
			// With notNull, null is stored as an empty string, so IsNull is false.
			m_Value = ((object)value == null && notNull) ? string.Empty : value;
		}

		public bool IsNull
		{
			get { return m_Value == null; }
		}

		public bool IsNullOrEmpty
		{
			get { return string.IsNullOrEmpty(m_Value); }
		}

		public string BaseValue
		{
			get { return m_Value ?? string.Empty; }
		}

		public string BaseValueTrimmed
		{
			get { return BaseValue.Trim(); }
		}

		/// <summary>
		/// Levych n znaku retezce
		/// </summary>
		public static GString Left(GString value, int length)
		{
			// Returns the same instance when nothing is cut off. Left("abcdef", 3) gives a new
			// "abc".
			if ((object)value == null || value.IsNull || value.m_Value.Length <= length)
				return value;
			return new GString(value.m_Value.Substring(0, length));
		}

		public static implicit operator GString(string value)
		{
			return new GString(value);
		}

		/// <summary>
		/// Hodnota Null je prazdny retezec
		/// </summary>
		public static implicit operator string(GString value)
		{
			// A null reference stays null, while GString.Null becomes an empty string.
			return (object)value == null ? null : value.BaseValue;
		}

		public static GString operator +(GString value1, string value2)
		{
			// Concatenation treats null as empty, so Null + "x" gives "x".
			return new GString(((object)value1 == null ? null : value1.m_Value) + value2);
		}

		public static bool operator ==(GString value1, GString value2)
		{
			// A null reference and GString.Null compare equal, because both map to a null string.
			return ((object)value1 == null ? null : value1.m_Value) == ((object)value2 == null ? null : value2.m_Value);
		}

		public static bool operator !=(GString value1, GString value2)
		{
			return !(value1 == value2);
		}

		public bool Equals(GString other)
		{
			return this == other;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as GString);
		}

		public override int GetHashCode()
		{
			return m_Value == null ? 0 : m_Value.GetHashCode();
		}

		public override string ToString()
		{
			return BaseValue;
		}
	}
}
