using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// A result from a SQL query (dynaset)
    /// </summary>
    public sealed class DynaRecordset : Recordset
    {
        private static IDictionary<string, string> AUTO_INCREMENT_COLUMNS = new Dictionary<string, string>();
        private DbConnection m_conn;
        private string m_autoIncrementColumn;
        private DataTable m_table;
        private SQLiteDataAdapter m_adapter;
        private bool m_autoIncrementCallbackRegistered;
        private int m_currentRowIndex;
        /// <summary>
        /// The setter keeps m_currentRow in step with the index. Any index outside the rows becomes
        /// int.MaxValue, which means past the end and clears the current row. For example, MoveNext
        /// from the last of 3 rows sets 3, which becomes int.MaxValue.
        /// </summary>
        private int CurrentRowIndex
        {
            get => m_currentRowIndex;
            set
            {
                m_currentRowIndex = value;
                if(m_currentRowIndex >= 0 && m_currentRowIndex < m_table.Rows.Count)
                    m_currentRow = m_table.Rows[m_currentRowIndex];
                else if(m_currentRowIndex == int.MaxValue)
                    m_currentRow = null;
                else if(m_currentRowIndex < 0 || m_currentRowIndex >= m_table.Rows.Count)
                    CurrentRowIndex = int.MaxValue;
            }
        }

        /// <summary>
        /// Accesses the value of a column in the current row
        /// </summary>
        public object this[string columnName]
        {
            set
            {
                // Booleans are stored as 1 or 0, which is what Bool reads back.
                if(value is bool)
                    SetColumnValue(columnName, (bool)value ? 1 : 0);
                else
                    SetColumnValue(columnName, value);
            }
        }
        private DataRow m_currentRow;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connString">The connection string</param>
        /// <param name="transaction">The transaction or null</param>
        /// <param name="autoIncrementColumn">The name of the column which is automatically incremented when inserting a new row, default none</param>
        public DynaRecordset(string connString, SQLiteTransaction transaction, string autoIncrementColumn)
            : base(connString, transaction)
        {
            m_autoIncrementColumn = autoIncrementColumn;
        }

        protected override object GetColumnValue(string fieldName)
        {
            return m_currentRow[fieldName];
        }

        protected override void SetColumnValue(string fieldName, object value)
        {
            // null is turned into DBNull so the adapter writes SQL NULL.
            m_currentRow[fieldName] = value ?? (object)DBNull.Value;
        }

        public override void Open(string sql)
        {
            try
            {
                var cmd = CreateCommand(sql);
                m_conn = cmd.Connection;
                m_adapter = new SQLiteDataAdapter(cmd);
                m_adapter.AcceptChangesDuringUpdate = true;
                // Constructing the builder on the adapter lets it generate the insert, update and
                // delete commands from the select. The variable itself is not used afterwards.
                var builder = new SQLiteCommandBuilder(m_adapter);
                m_table = new DataTable();
                m_adapter.Fill(m_table);
                // With an empty result, the index starts at the end marker so EOF is true straight
                // after Open.
                CurrentRowIndex = m_table.Rows.Count > 0 ? 0 : int.MaxValue;
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Prepares to add a new row (user needs to call Update afterwards)
        /// </summary>
        public void AddNew()
        {
            try
            {
                // The handler is registered once per recordset, and only when an auto-increment
                // column was named. Repeated AddNew calls therefore do not subscribe it again.
                if(m_autoIncrementColumn != null && !m_autoIncrementCallbackRegistered)
                {
                    m_adapter.RowUpdated += OnRowUpdated;
                    m_autoIncrementCallbackRegistered = true;
                }

                // The new row stays detached until Update adds it to the table. Writes through
                // this[] go into it meanwhile.
                m_currentRow = m_table.NewRow();
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        private void OnRowUpdated(object sender, RowUpdatedEventArgs e)
        {
            try
            {
                // After an insert, last_insert_rowid on the same connection and transaction gives
                // the generated key. The key is copied into the row so callers can read it after
                // Update.
                if(e.StatementType == StatementType.Insert)
                {
                    SQLiteCommand cmd = ((SQLiteDataAdapter)sender).SelectCommand;

                    SQLiteCommand cmd2;
                    if(cmd.Transaction == null)
                        cmd2 = new SQLiteCommand("select last_insert_rowid()", cmd.Connection);
                    else
                        cmd2 = new SQLiteCommand("select last_insert_rowid()", cmd.Connection, cmd.Transaction);

                    e.Row[m_autoIncrementColumn] = (int)DB.ConvertADOValue(cmd2.ExecuteScalar());
                }
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Updates the current row with the values entered through this[] (use "Update" as well after "AddNew")
        /// </summary>
        public void Update()
        {
            try
            {
                // A detached row comes from AddNew. It is appended and made the current row, so
                // its values, including a generated ID, can be read after Update.
                if(m_currentRow.RowState == DataRowState.Detached)
                {
                    m_table.Rows.Add(m_currentRow);
                    CurrentRowIndex = m_table.Rows.Count - 1;
                }
                // Sends every pending change in the table, not only the current row.
                m_adapter.Update(m_table);
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Deletes the current row (invalidates all other rows)
        /// </summary>
        public void Delete()
        {
            try
            {
                m_currentRow.Delete();
                m_adapter.Update(m_table);
                // AcceptChanges removes the deleted row from the table, so the indexes of the rows
                // after it shift down by one.
                m_table.AcceptChanges();
                // The next row now sits at the deleted row's index, so step back one and let
                // MoveNext land on it.
                m_currentRowIndex--;
            }
            catch(Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Moves to the first row
        /// </summary>
        public void MoveFirst()
        {
            if(m_table.Rows.Count > 0)
                CurrentRowIndex = 0;
            else
                CurrentRowIndex = int.MaxValue;
        }

        /// <summary>
        /// Moves to the next row
        /// </summary>
        public override void MoveNext()
        {
            CurrentRowIndex++;
        }

        /// <summary>
        /// Scans forward from the current row and stops on the first match or at EOF. Rows before
        /// the current one are never checked.
        /// </summary>
        public void Find(Predicate<DataRow> search)
        {
            while(!EOF)
            {
                if(search(m_currentRow))
                    break;

                CurrentRowIndex++;
            }
        }

        /// <summary>
        /// Checks whether the end of the results has been reached
        /// </summary>
        public override bool EOF => m_currentRowIndex >= m_table.Rows.Count;

        public override void Close()
        {
            // Removing a handler that was never added has no effect, so this is fine even when
            // AddNew was not called.
            if(m_adapter != null)
                m_adapter.RowUpdated -= OnRowUpdated;

            base.Close();
        }
    }
}
