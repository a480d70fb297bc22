/*
 * Reads query results forward only, one row at a time, through a data reader, and allows no
 * writes. Open builds the command through the base class, runs it and reads the first row so that
 * EOF is right at once. MoveNext reads the next row. If Open or MoveNext fails, the reader and
 * connection are closed before the exception is rethrown.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// A result from a SQL query (forward only)
    /// </summary>
    sealed class ForwardRecordset : Recordset
    {
        private DbDataReader m_reader;
        DbConnection m_conn;
        private bool m_isEof;
        private CommandBehavior m_behavior;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connString">The connection string</param>
        /// <param name="transaction">The transaction or null</param>
        /// <param name="oneRow">Whether only a single row is expected</param>
        public ForwardRecordset(string connString, SQLiteTransaction transaction, bool oneRow = false)
            : base(connString, transaction)
        {
            // SingleRow tells the provider that only one row is wanted.
            m_behavior = oneRow ? CommandBehavior.SingleRow : CommandBehavior.Default;
        }

        protected override object GetColumnValue(string columnName)
        {
            return m_reader[columnName];
        }

        protected override void SetColumnValue(string fieldName, object value)
        {
            throw new InvalidOperationException("The recordset is read-only");
        }

        public override void Open(string sql)
        {
            try
            {
                var cmd = CreateCommand(sql);
                m_conn = cmd.Connection;
                m_reader = cmd.ExecuteReader(m_behavior);
                // Reading here makes the first row current, so callers can loop on while(!EOF)
                // without calling MoveNext first. An empty result sets EOF at once.
                m_isEof = !m_reader.Read();
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        public override void MoveNext()
        {
            try
            {
                m_isEof = !m_reader.Read();
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        public override bool EOF => m_isEof;

        public override void Close()
        {
            // The reader is null if Open failed before ExecuteReader. IsClosed stops a second
            // Close from closing it again. Base Close then closes the connection only when no
            // transaction was given.
            if(m_reader != null && !m_reader.IsClosed)
                m_reader.Close();

            base.Close();
        }
    }
}
