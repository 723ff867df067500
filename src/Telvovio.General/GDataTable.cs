/*
 * Loads query results into lists of typed rows by matching reader column names to the public
 * fields of the row type. Each value is converted to the field type, including the nullable G
 * wrappers. GSql.Fill passes its reader to Load, which appends rows, so a table filled twice keeps
 * the earlier rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace Telvovio.General
{
	/// <summary>
	/// Tabulka plnena z readeru
	/// </summary>
	public abstract class GDataTable
	{
		public abstract void Load(IDataReader reader);
	}

	/// <summary>
	/// Typova tabulka: radky se plni ze sloupcu stejneho jmena jako polozky radku
	/// </summary>
	public class GDataTable<TRow> : GDataTable, IEnumerable<TRow> where TRow : new()
	{
		private readonly List<TRow> m_Rows = new List<TRow>();

		public List<TRow> Rows
		{
			get { return m_Rows; }
		}

		public TRow this[int index]
		{
			get { return m_Rows[index]; }
		}

		/// <summary>
		/// Nacte vsechny radky readeru; polozky bez sloupce dostanou hodnotu Null
		/// </summary>
		public override void Load(IDataReader reader)
		{
			FieldInfo[] polozky = typeof(TRow).GetFields(BindingFlags.Public | BindingFlags.Instance);
			while (reader.Read())
			{
				TRow row = new TRow();
				foreach (FieldInfo polozka in polozky)
				{
					object hodnota = null;
					// Names match ignoring case. If several columns share a name, the last one
					// wins, and a field with no column receives the Null form of its type.
					for (int i = 0; i < reader.FieldCount; i++)
						if (string.Equals(reader.GetName(i), polozka.Name, StringComparison.OrdinalIgnoreCase))
							hodnota = reader.GetValue(i);
					polozka.SetValue(row, Preved(polozka.FieldType, hodnota));
				}
				m_Rows.Add(row);
			}
		}

		private static object Preved(Type typ, object hodnota)
		{
			bool isNull = hodnota == null || hodnota is DBNull;
			if (typ == typeof(GString))
				return isNull ? GString.Null : new GString(Convert.ToString(hodnota));
			if (typ == typeof(GDateTime))
				return isNull ? GDateTime.Null : new GDateTime((DateTime)hodnota);
			if (typ == typeof(GDate))
				return isNull ? GDate.Null : new GDate((DateTime)hodnota);
			if (typ == typeof(GInt16))
				return isNull ? GInt16.Null : new GInt16(Convert.ToInt32(hodnota));
			if (typ == typeof(GInt32))
				return isNull ? GInt32.Null : new GInt32(Convert.ToInt32(hodnota));
			// For other types, a database NULL gives the type's default, for example 0 for int. A
			// real value is converted by Convert.ChangeType, which throws when no conversion
			// exists.
			if (isNull)
				return typ.IsValueType ? Activator.CreateInstance(typ) : null;
			return Convert.ChangeType(hodnota, typ);
		}

		public IEnumerator<TRow> GetEnumerator()
		{
			return m_Rows.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_Rows.GetEnumerator();
		}
	}
}
