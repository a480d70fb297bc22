/*
 * Gives an editable, scrollable view of a query: Open fills a DataTable through a SQLite data
 * adapter, the cursor walks its rows, and column writes go to the current DataRow. AddNew makes a
 * detached row that Update attaches before the adapter writes all pending changes back, while
 * Delete sends its removal at once. With an auto-increment column named, a RowUpdated handler
 * copies each inserted row id into that column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
	public sealed class DynaRecordset : Recordset
	{
		#region Constructor
		public DynaRecordset(string connString, SQLiteTransaction transaction, string autoIncrementColumn)
			: base(connString, transaction)
		{
			m_autoIncrementColumn = autoIncrementColumn;
		}
		#endregion

		#region Fields
		/// <summary>
		/// Past-the-end marker; as int.MaxValue it is never below Rows.Count, so EOF reports true
		/// for it.
		/// </summary>
		private const int EOL = int.MaxValue;
		private DbConnection m_conn;
		private static IDictionary<string, string> AUTO_INCREMENT_COLUMNS = new Dictionary<string, string>();
		private string m_autoIncrementColumn;
		private DataTable m_table;
		private SQLiteDataAdapter m_adapter;
		private bool m_autoIncrementCallbackRegistered;
		private int m_currentRowIndex;
		private DataRow m_currentRow;
		#endregion

		#region Properties
		private int CurrentRowIndex
		{
			get => m_currentRowIndex;
			// Out-of-range values fold into EOL through a recursive set, which clears the current
			// row; with 3 rows, setting 3 or -1 both end as EOL.
			set
			{
				m_currentRowIndex = value;
				if (m_currentRowIndex >= 0 && m_currentRowIndex < m_table.Rows.Count)
				{
					m_currentRow = m_table.Rows[m_currentRowIndex];
				}
				else if (m_currentRowIndex == EOL)
				{
					m_currentRow = null;
				}
				else if (m_currentRowIndex < 0 || m_currentRowIndex >= m_table.Rows.Count)
				{
					CurrentRowIndex = EOL;
				}
			}
		}

		public object this[string columnName]
		{
			set
			{
				// Booleans are stored as 1 or 0, matching the base class Bool reader, which treats
				// any non-zero integer as true.
				if (value is bool)
				{
					SetColumnValue(columnName, ((bool)value ? 1 : 0));
				}
				else
				{
					SetColumnValue(columnName, value);
				}
			}
		}
		#endregion

		#region Override methods

		protected override object GetColumnValue(string fieldName)
		{
			return m_currentRow[fieldName];
		}

		protected override void SetColumnValue(string fieldName, object value)
		{
			m_currentRow[fieldName] = value ?? DBNull.Value;
		}

		public override void Open(string sql)
		{
			try
			{
				SQLiteCommand cmd = CreateCommand(sql);
				m_conn = cmd.Connection;
				m_adapter = new SQLiteDataAdapter(cmd);
				m_adapter.AcceptChangesDuringUpdate = true;

				// The builder attaches itself to the adapter so Update can generate the insert,
				// update and delete statements; the local is not used afterwards.
				SQLiteCommandBuilder builder = new SQLiteCommandBuilder(m_adapter);
				m_table = new DataTable();
				m_adapter.Fill(m_table);
				CurrentRowIndex = m_table.Rows.Count == 0 ? EOL : 0;
			}
			catch (Exception)
			{
				Close();
				throw;
			}
		}

		public void AddNew()
		{
			try
			{
				if (m_autoIncrementColumn != null && !m_autoIncrementCallbackRegistered)
				{
					m_adapter.RowUpdated += new EventHandler<RowUpdatedEventArgs>(OnRowUpdated);
					m_autoIncrementCallbackRegistered = true;
				}
				// The new row is detached and not yet in the table, so the cursor index and EOF
				// stay unchanged until Update.
				m_currentRow = m_table.NewRow();
			}
			catch (Exception)
			{
				Close();
				throw;
			}
		}

		private void OnRowUpdated(object sender, RowUpdatedEventArgs e)
		{
			try
			{
				if (e.StatementType == StatementType.Insert)
				{
					SQLiteCommand cmd = ((SQLiteDataAdapter)sender).SelectCommand;
					SQLiteCommand lastRowIdCmd;

					if (cmd.Transaction == null)
					{
						lastRowIdCmd = new SQLiteCommand("select last_insert_rowid()", cmd.Connection);
					}
					else
					{
						lastRowIdCmd = new SQLiteCommand("select last_insert_rowid()", cmd.Connection, cmd.Transaction);
					}
					// Run on the same connection and transaction as the insert so that
					// last_insert_rowid sees that insert's row id.
					e.Row[m_autoIncrementColumn] = (int)DB.ConvertADOValue(lastRowIdCmd.ExecuteScalar());
				}
			}
			catch (Exception)
			{
				Close();
				throw;
			}
		}

		public void Update()
		{
			try
			{
				// A row from AddNew is attached and becomes current; the adapter then sends every
				// pending change in the table, not only the current row.
				if (m_currentRow.RowState == DataRowState.Detached)
				{
					m_table.Rows.Add(m_currentRow);
					CurrentRowIndex = m_table.Rows.Count - 1;
				}
				m_adapter.Update(m_table);
			}
			catch (Exception)
			{
				Close();
				throw;
			}
		}

		public void Delete()
		{
			try
			{
				m_currentRow.Delete();
				m_adapter.Update(m_table);
				m_table.AcceptChanges();
				// The next row now sits at the deleted row's index, so step back one and let
				// MoveNext land on it.
				m_currentRowIndex--;
			}
			catch (Exception)
			{
				Close();
				throw;
			}
		}
		#endregion

		public void MoveFirst()
		{
			if (m_table.Rows.Count > 0)
			{
				CurrentRowIndex = 0;
			}
			else
			{
				CurrentRowIndex = EOL;
			}
		}

		public override void MoveNext()
		{
			++CurrentRowIndex;
		}

		public void Find(Predicate<DataRow> search)
		{
			// Searching starts at the current row, not the first; it stops on the first match,
			// which stays current, or at EOF.
			while (!EOF)
			{
				if (search(m_currentRow))
				{
					break;
				}
				++CurrentRowIndex;
			}
		}

		public override bool EOF => m_currentRowIndex >= m_table.Rows.Count;


		public override void Close()
		{
			if (m_adapter != null)
			{
				m_adapter.RowUpdated -= new EventHandler<RowUpdatedEventArgs>(OnRowUpdated);
			}
			base.Close();
		}
	}
}
