/*
 * Reads a query result forward only through a SQLite data reader: Open runs the command and reads
 * the first row, each MoveNext advances the reader, and EOF holds whether the last read found no
 * row. Column reads come from the reader's current row, and writes always throw.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
	internal sealed class ForwardRecordset : Recordset
	{
		#region Fields
		private DbDataReader m_reader;
		private DbConnection m_conn;
		private bool m_isEof;
		private CommandBehavior m_behavior;
		#endregion

		#region Constructor
		public ForwardRecordset(string connString, SQLiteTransaction transaction, bool oneRow = false)
			: base(connString, transaction)
		{
			// optimisation for getting one row only
			m_behavior = oneRow ? CommandBehavior.SingleRow : CommandBehavior.Default;
		}
		#endregion

		#region Override methods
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
				SQLiteCommand cmd = CreateCommand(sql);
				m_conn = cmd.Connection;
				m_reader = cmd.ExecuteReader(m_behavior);
				m_isEof = !m_reader.Read();
			}
			catch (Exception)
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
			catch (Exception)
			{
				Close();
				throw;
			}
		}

		public override bool EOF => m_isEof;

		public override void Close()
		{
			// The reader is closed before the base class closes its connection, which it only does
			// when no transaction was given.
			if (m_reader != null && !m_reader.IsClosed)
			{
				m_reader.Close();
			}
			base.Close();
		}
		#endregion
	}
}
