using System;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// A result from a SQL query (base class derived to dynaset or forward-only)
    /// </summary>
    public abstract class Recordset : IDisposable
    {
        /// <summary>
        /// Either m_transaction is set and its connection is reused for every command, or a
        /// connection is opened per command from m_connString and held in m_conn.
        /// </summary>
        private string m_connString;
        private SQLiteTransaction m_transaction;
        private SQLiteConnection m_conn;
        protected abstract object GetColumnValue(string columnName);
        protected abstract void SetColumnValue(string columnName, object value);

        /// <summary>
        /// Executes the query
        /// </summary>
        /// <param name="sql">The SQL query</param>
        public abstract void Open(string sql);

        /// <summary>
        /// Checks whether the end of the results has been reached
        /// </summary>
        public abstract bool EOF { get; }

        /// <summary>
        /// Moves to the next result
        /// </summary>
        public abstract void MoveNext();


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connString">The connection string</param>
        /// <param name="transaction">The transaction or null</param>
        internal Recordset(string connString, SQLiteTransaction transaction)
        {
            m_connString = connString;
            m_transaction = transaction;
        }

        /// <summary>
        /// Returns the value of a column as integer (optional default value produced when an error occurs converting the value or query returns NULL)
        /// </summary>
        public int Int(string columnName, int defaultValue = 0)
        {
            // A null from ConvertADOValue, as for a database NULL, yields defaultValue. A non-null
            // result is unboxed directly as int.
            object val = DB.ConvertADOValue(GetColumnValue(columnName));
            return val == null ? defaultValue : (int)val;
        }

        /// <summary>
        /// Returns the value of a column as nullable integer
        /// </summary>
        public int? IntNullable(string columnName)
        {
            object val = DB.ConvertADOValue(GetColumnValue(columnName));
            return val == null ? (int?)null : (int)val;
        }

        /// <summary>
        /// Returns the value of a column as double (optional default value produced when an error occurs converting the value or query returns NULL)
        /// </summary>
        public double Double(string columnName, double defaultValue = 0)
        {
            object val = DB.ConvertADOValue(GetColumnValue(columnName));
            return val == null ? defaultValue : (double)val;
        }

        /// <summary>
        /// Returns the value of a column as bool (optional default value produced when an error occurs converting the value or query returns NULL)
        /// </summary>
        public bool Bool(string columnName, bool defaultValue = false)
        {
            object val = DB.ConvertADOValue(GetColumnValue(columnName));
            // Any non-zero stored integer reads as true. A null result gives defaultValue.
            return val == null ? defaultValue : (int)val != 0;
        }

        /// <summary>
        /// Returns the value of a column as string
        /// </summary>
        public string String(string columnName)
        {
            // There is no default value here: when ConvertADOValue gives null, the caller gets
            // null.
            return (string)DB.ConvertADOValue(GetColumnValue(columnName));
        }

        /// <summary>
        /// Returns the value of a column as byte array
        /// </summary>
        public byte[] Bytes(string columnName)
        {
            return (byte[])DB.ConvertADOValue(GetColumnValue(columnName));
        }

        /// <summary>
        /// Returns the value of a column as nullable
        /// </summary>
        public T? Nullable<T>(string columnName) where T : struct
        {
            if(typeof(T) == typeof(bool))
                return (T?)(object)Bool(columnName);

            object val = DB.ConvertADOValue(GetColumnValue(columnName));
            // After conversion, a non-null value must already be of type T, because it is unboxed
            // directly.
            return val == null ? (T?)null : (T)val;
        }

        /// <summary>
        /// Closes the recordset
        /// </summary>
        public virtual void Close()
        {
            // When a transaction was given, the connection belongs to it and stays open. Only a
            // connection that CreateCommand opened itself is closed here.
            if(m_transaction == null && m_conn != null)
                m_conn.Close();
        }

        /// <summary>
        /// Frees the recordset
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing only calls Close, so disposing a recordset releases its own connection but
        /// never a transaction's connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                Close();
            }
        }

        /// <summary>
        /// Without a transaction, each call opens a new connection and stores it in m_conn for
        /// Close. With a transaction, the command is bound to that transaction's connection.
        /// </summary>
        protected SQLiteCommand CreateCommand(string sql)
        {
           if (m_transaction == null)
            {
                m_conn = new SQLiteConnection(m_connString);
                m_conn.Open();
                return new SQLiteCommand(sql, m_conn);
            }
            else
            {
                return new SQLiteCommand(sql, m_transaction.Connection, m_transaction);
            }
        }
    }
}
