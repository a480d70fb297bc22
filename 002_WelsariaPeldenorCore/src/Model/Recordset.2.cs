/*
 * Base for query cursors: subclasses supply Open, EOF, MoveNext and raw column access, while this
 * class handles connections and typed readers. Each reader passes the raw value through
 * DB.ConvertADOValue and maps null to a default or to null. Without a transaction, CreateCommand
 * opens a connection this recordset owns and Close shuts; with one, commands run on the
 * transaction's connection, which is left open.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
	public abstract class Recordset : IDisposable
	{
		#region Fields
		private string m_connString;
		private SQLiteTransaction m_transaction;
		private SQLiteConnection m_conn;
		#endregion

		#region Override methods
		protected abstract object GetColumnValue(string columnName);

		protected abstract void SetColumnValue(string columnName, object value);
		#endregion

		#region Virtual methods
		public abstract void Open(string sql);

		public abstract bool EOF { get; }

		public abstract void MoveNext();
		#endregion

		#region Constructor
		internal Recordset(string connString, SQLiteTransaction transaction)
		{
			m_connString = connString;
			m_transaction = transaction;
		}
		#endregion

		#region Public methods
		public int Int(string columnName, int defaultValue = 0)
		{
			object value = DB.ConvertADOValue(GetColumnValue(columnName));
			if (value == null)
			{
				return defaultValue;
			}
			// The unboxing cast needs the converted value to be exactly an int; any other numeric
			// type throws InvalidCastException.
			return (int)value;
		}

		public int? IntNullable(string columnName)
		{
			object value = DB.ConvertADOValue(GetColumnValue(columnName));
			if (value != null)
			{
				return (int)value;
			}
			return null;
		}

		public double Double(string columnName, double defaultValue = 0.0)
		{
			object value = DB.ConvertADOValue(GetColumnValue(columnName));
			if (value == null)
			{
				return defaultValue;
			}
			return (double)value;
		}

		public bool Bool(string columnName, bool defaultValue = false)
		{
			object value = DB.ConvertADOValue(GetColumnValue(columnName));
			if (value == null)
			{
				return defaultValue;
			}
			// Booleans are held as integers, so 0 is false and any other value true.
			return (int)value != 0;
		}

		public string String(string columnName)
		{
			return (string)DB.ConvertADOValue(GetColumnValue(columnName));
		}

		public byte[] Bytes(string columnName)
		{
			return (byte[])DB.ConvertADOValue(GetColumnValue(columnName));
		}

		public T? Nullable<T>(string columnName) where T : struct
		{
			// Booleans go through Bool with a false default, so a NULL boolean column yields
			// false, never null.
			if (typeof(T) == typeof(bool))
			{
				return (T?)(object)Bool(columnName, false);
			}
			object value = DB.ConvertADOValue(GetColumnValue(columnName));
			if (value == null)
			{
				return null;
			}
			return (T)value;
		}

		public virtual void Close()
		{
			if (m_transaction == null && m_conn != null)
			{
				m_conn.Close();
			}
		}
		#endregion

		#region IDisposable
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose only closes; using blocks rely on this to release an owned connection.
				Close();
			}
		}
		#endregion

		#region Protected methods
		protected SQLiteCommand CreateCommand(string sql)
		{
			if (m_transaction == null)
			{
				m_conn = new SQLiteConnection(m_connString);
				m_conn.Open();
				return new SQLiteCommand(sql, m_conn);
			}

			return new SQLiteCommand(sql, m_transaction.Connection, m_transaction);
		}
		#endregion
	}
}
