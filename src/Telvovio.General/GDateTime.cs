/*
 * Nullable wrappers for date-time and date values that carry an explicit has-value flag, so Null
 * is distinct from DateTime.MinValue while still converting to it. GDate wraps a GDateTime holding
 * only the date part and hands its null state, equality and ordering to that GDateTime.
 */
using System;

namespace Telvovio.General
{
	/// <summary>
	/// Datum a cas, ktery muze mit hodnotu Null
	/// </summary>
	public struct GDateTime : IEquatable<GDateTime>
	{
		private readonly DateTime m_Value;
		/// <summary>
		/// The default struct value has this flag false, so new GDateTime() and any uninitialised
		/// field are Null.
		/// </summary>
		private readonly bool m_HasValue;

		public static readonly GDateTime Null = new GDateTime();

		public GDateTime(DateTime value)
		{
			m_Value = value;
			m_HasValue = true;
		}

		public bool IsNull
		{
			get { return !m_HasValue; }
		}

		/// <summary>
		/// Null reads as DateTime.MinValue. The Day, Hour and Add members build on this, so
		/// Null.AddDays(1) gives a non-null value one day after MinValue.
		/// </summary>
		public DateTime BaseValue
		{
			get { return m_HasValue ? m_Value : DateTime.MinValue; }
		}

		public int Day
		{
			get { return BaseValue.Day; }
		}

		public int Hour
		{
			get { return BaseValue.Hour; }
		}

		public GDateTime AddDays(double days)
		{
			return new GDateTime(BaseValue.AddDays(days));
		}

		public GDateTime AddHours(double hours)
		{
			return new GDateTime(BaseValue.AddHours(hours));
		}

		public string ToString(string format)
		{
			return m_HasValue ? m_Value.ToString(format) : string.Empty;
		}

		public override string ToString()
		{
			return m_HasValue ? m_Value.ToString() : string.Empty;
		}

		public static implicit operator GDateTime(DateTime value)
		{
			return new GDateTime(value);
		}

		public static implicit operator DateTime(GDateTime value)
		{
			return value.BaseValue;
		}

		/// <summary>
		/// Drops the time part and keeps Null as Null.
		/// </summary>
		public static explicit operator GDate(GDateTime value)
		{
			return value.IsNull ? GDate.Null : new GDate(value.m_Value);
		}

		public static bool operator ==(GDateTime value1, GDateTime value2)
		{
			return value1.Equals(value2);
		}

		public static bool operator !=(GDateTime value1, GDateTime value2)
		{
			return !value1.Equals(value2);
		}

		/// <summary>
		/// Ordering uses BaseValue, so Null sorts before every real value. Null also counts as
		/// &lt;= and &gt;= a non-null MinValue, although == tells the two apart.
		/// </summary>
		public static bool operator <(GDateTime value1, GDateTime value2)
		{
			return value1.BaseValue < value2.BaseValue;
		}

		public static bool operator >(GDateTime value1, GDateTime value2)
		{
			return value1.BaseValue > value2.BaseValue;
		}

		public static bool operator <=(GDateTime value1, GDateTime value2)
		{
			return value1.BaseValue <= value2.BaseValue;
		}

		public static bool operator >=(GDateTime value1, GDateTime value2)
		{
			return value1.BaseValue >= value2.BaseValue;
		}

		public bool Equals(GDateTime other)
		{
			return m_HasValue == other.m_HasValue && BaseValue == other.BaseValue;
		}

		public override bool Equals(object obj)
		{
			return obj is GDateTime && Equals((GDateTime)obj);
		}

		/// <summary>
		/// Null and a non-null MinValue share a hash code, which is allowed because Equals still
		/// separates them.
		/// </summary>
		public override int GetHashCode()
		{
			return BaseValue.GetHashCode();
		}
	}

	/// <summary>
	/// Datum bez casu, ktere muze mit hodnotu Null
	/// </summary>
	public struct GDate : IEquatable<GDate>
	{
		private readonly GDateTime m_Value;

		public static readonly GDate Null = new GDate();

		public GDate(DateTime value)
		{
			// The time of day is dropped: 14:30 on a day becomes midnight of that day.
			m_Value = new GDateTime(value.Date);
		}

		public bool IsNull
		{
			get { return m_Value.IsNull; }
		}

		public DateTime BaseValue
		{
			get { return m_Value.BaseValue; }
		}

		public int Day
		{
			get { return BaseValue.Day; }
		}

		public GDate AddDays(double days)
		{
			return new GDate(BaseValue.AddDays(days));
		}

		public string ToString(string format)
		{
			return m_Value.ToString(format);
		}

		/// <summary>
		/// Uses the short date pattern of the current culture. Null gives an empty string.
		/// </summary>
		public override string ToString()
		{
			return m_Value.ToString("d");
		}

		public static implicit operator GDate(DateTime value)
		{
			return new GDate(value);
		}

		public static implicit operator DateTime(GDate value)
		{
			return value.BaseValue;
		}

		/// <summary>
		/// Gives the midnight value, or Null for Null, with nothing lost.
		/// </summary>
		public static implicit operator GDateTime(GDate value)
		{
			return value.m_Value;
		}

		/// <summary>
		/// Compares the wrapped GDateTime values, so two Nulls are equal and Null differs from any
		/// date.
		/// </summary>
		public static bool operator ==(GDate value1, GDate value2)
		{
			return value1.m_Value == value2.m_Value;
		}

		public static bool operator !=(GDate value1, GDate value2)
		{
			return value1.m_Value != value2.m_Value;
		}

		public static bool operator <(GDate value1, GDate value2)
		{
			return value1.m_Value < value2.m_Value;
		}

		public static bool operator >(GDate value1, GDate value2)
		{
			return value1.m_Value > value2.m_Value;
		}

		public static bool operator <=(GDate value1, GDate value2)
		{
			return value1.m_Value <= value2.m_Value;
		}

		public static bool operator >=(GDate value1, GDate value2)
		{
			return value1.m_Value >= value2.m_Value;
		}

		public bool Equals(GDate other)
		{
			return m_Value == other.m_Value;
		}

		public override bool Equals(object obj)
		{
			return obj is GDate && Equals((GDate)obj);
		}

		public override int GetHashCode()
		{
			return m_Value.GetHashCode();
		}
	}
}
