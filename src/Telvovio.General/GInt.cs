/*
 * Nullable 16-bit and 32-bit integers that pair the number with a has-value flag. The default
 * struct value is Null with an underlying 0. Equality needs a matching null state, while ordering
 * and the explicit int conversion read the raw number, so Null behaves as 0 there.
 */
using System;

namespace Telvovio.General
{
	/// <summary>
	/// Cele cislo (short), ktere muze mit hodnotu Null
	/// </summary>
	public struct GInt16 : IEquatable<GInt16>
	{
		private readonly short m_Value;
		private readonly bool m_HasValue;

		public static readonly GInt16 Null = new GInt16();

		public GInt16(int value)
		{
			// The int argument is narrowed, and in the default unchecked context it wraps: 40000
			// becomes -25536.
			m_Value = (short)value;
			m_HasValue = true;
		}

		public bool IsNull
		{
			get { return !m_HasValue; }
		}

		public short BaseValue
		{
			get { return m_Value; }
		}

		public override string ToString()
		{
			return m_HasValue ? m_Value.ToString() : string.Empty;
		}

		public static implicit operator GInt16(int value)
		{
			return new GInt16(value);
		}

		/// <summary>
		/// Explicit because Null has no number of its own; it yields 0.
		/// </summary>
		public static explicit operator int(GInt16 value)
		{
			return value.m_Value;
		}

		public static bool operator ==(GInt16 value1, GInt16 value2)
		{
			return value1.Equals(value2);
		}

		public static bool operator !=(GInt16 value1, GInt16 value2)
		{
			return !value1.Equals(value2);
		}

		/// <summary>
		/// Null is compared as 0, so Null &lt; 1 and Null &gt; -1 are both true.
		/// </summary>
		public static bool operator <(GInt16 value1, GInt16 value2)
		{
			return value1.m_Value < value2.m_Value;
		}

		public static bool operator >(GInt16 value1, GInt16 value2)
		{
			return value1.m_Value > value2.m_Value;
		}

		/// <summary>
		/// A stored 0 and Null differ here, though they share a hash code.
		/// </summary>
		public bool Equals(GInt16 other)
		{
			return m_HasValue == other.m_HasValue && m_Value == other.m_Value;
		}

		public override bool Equals(object obj)
		{
			return obj is GInt16 && Equals((GInt16)obj);
		}

		public override int GetHashCode()
		{
			return m_Value.GetHashCode();
		}
	}

	/// <summary>
	/// Cele cislo (int), ktere muze mit hodnotu Null
	/// </summary>
	public struct GInt32 : IEquatable<GInt32>
	{
		private readonly int m_Value;
		private readonly bool m_HasValue;

		public static readonly GInt32 Null = new GInt32();

		/// <summary>
		/// Takes the full int range, so nothing is narrowed.
		/// </summary>
		public GInt32(int value)
		{
			m_Value = (int)value;
			m_HasValue = true;
		}

		public bool IsNull
		{
			get { return !m_HasValue; }
		}

		public int BaseValue
		{
			get { return m_Value; }
		}

		public override string ToString()
		{
			return m_HasValue ? m_Value.ToString() : string.Empty;
		}

		public static implicit operator GInt32(int value)
		{
			return new GInt32(value);
		}

		public static explicit operator int(GInt32 value)
		{
			return value.m_Value;
		}

		public static bool operator ==(GInt32 value1, GInt32 value2)
		{
			return value1.Equals(value2);
		}

		public static bool operator !=(GInt32 value1, GInt32 value2)
		{
			return !value1.Equals(value2);
		}

		/// <summary>
		/// As with GInt16, Null takes part in ordering as 0.
		/// </summary>
		public static bool operator <(GInt32 value1, GInt32 value2)
		{
			return value1.m_Value < value2.m_Value;
		}

		public static bool operator >(GInt32 value1, GInt32 value2)
		{
			return value1.m_Value > value2.m_Value;
		}

		/// <summary>
		/// Equal only when both are Null or both hold the same number.
		/// </summary>
		public bool Equals(GInt32 other)
		{
			return m_HasValue == other.m_HasValue && m_Value == other.m_Value;
		}

		public override bool Equals(object obj)
		{
			return obj is GInt32 && Equals((GInt32)obj);
		}

		public override int GetHashCode()
		{
			return m_Value.GetHashCode();
		}
	}
}
