/*
 * Provides one shared SQLite access point through the static Db instance. Each call opens a
 * short-lived connection unless the calling thread is inside a transaction. Transactions are
 * counted per thread: the outermost BeginTrans opens a connection and a transaction, and nested
 * calls only raise the count. TerminateTrans runs its action and closes the connection when the
 * count returns to zero. Every query, recordset and command method picks up the current thread's
 * transaction, so all work between BeginTrans and the matching terminate shares one connection.
 * SetConnection must run before any access, because every connection is built from
 * ConnectionString.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using NLog;
using System.Data.SQLite;
using System.Data.Common;

namespace Welsaria.Peldenor.Core.Model
{
    internal class DB : IDisposable
    {
        private static Logger LOG = LogManager.GetCurrentClassLogger();
        private static Logger LOG_LIGHT = LogManager.GetLogger(typeof(DB).FullName + "-light");

        private static DB instance = new DB();

        public static DB Db { get { return DB.instance; } }

        public static EmptyRecordset EmptyRecordset = new EmptyRecordset();

        private ThreadLocal<int> m_transactionCounter;

        private ThreadLocal<SQLiteTransaction> m_transaction;

        public string ConnectionString { get; private set; }

        private DB()
        {
            // Both stores track their values, so Close can reach the transactions of every thread,
            // not only the calling one.
            m_transactionCounter = new ThreadLocal<int>(true);
            m_transaction = new ThreadLocal<SQLiteTransaction>(true);
        }

        public void SetConnection(string dbPath, string password)
        {
            LOG.Info("Opening database {0}", dbPath);
            // Closing first releases connections opened against the previous database before the
            // new path is used.
            Close();
            // FailIfMissing makes opening fail when the file does not exist, instead of creating
            // an empty database.
            var cs = new SQLiteConnectionStringBuilder()
            {
                Pooling = true,
                FailIfMissing = true,
                DataSource = dbPath,
            };
            ConnectionString = cs.ConnectionString;
        }

        public void Close()
        {
            // Replacing the counter store resets every thread's nesting depth to zero, so the next
            // BeginTrans starts a new outermost transaction.
            m_transactionCounter = new ThreadLocal<int>(true);
            foreach (var t in m_transaction.Values)
            {
                if (t != null && t.Connection != null)
                    t.Connection.Close();
            }
            m_transaction = new ThreadLocal<SQLiteTransaction>(true);
            // Clearing the pools and then forcing collection and finalization lets pooled and
            // unreferenced connections be released before Close returns.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void BeginTrans()
        {
            m_transactionCounter.Value++;
            // Only the outermost call opens a connection; when a nested call raises the count to
            // 2, nothing new is opened.
            if (m_transactionCounter.Value == 1)
            {
                SQLiteConnection conn = null;
                try
                {
                    conn = NewConnection();
                    m_transaction.Value = conn.BeginTransaction();
                }
                catch
                {
                    // Undoing the increment and closing the connection returns the count to zero
                    // after a failed start, so the next BeginTrans tries again.
                    m_transactionCounter.Value--;
                    if (conn != null) conn.Close();
                    throw;
                }
            }
        }

        private void TerminateTrans(Action action)
        {
            m_transactionCounter.Value--;
            // Inner terminates only lower the count. The action runs once, at the outermost level,
            // and the connection is closed and the slot cleared even if the action throws.
            if (m_transactionCounter.Value == 0)
            {
                var conn = m_transaction.Value.Connection;
                try
                {
                    action();
                }
                finally
                {
                    conn.Close();
                    m_transaction.Value = null;
                }
            }
        }

        public ForwardRecordset Forward(string sql, bool oneRow = false)
        {
            TraceAccess();
            // Outside a transaction, the recordset gets a null transaction along with the
            // connection string.
            var rs = new ForwardRecordset(ConnectionString, m_transaction.Value, oneRow);
            rs.Open(sql);
            return rs;
        }

        public void Iterate(string sql, Action<ForwardRecordset> iterationAction)
        {
            using (var rs = Forward(sql))
            {
                // The action must not advance the cursor itself, or rows are skipped.
                while (!rs.EOF)
                {
                    iterationAction(rs);
                    rs.MoveNext();
                }
            }
        }

        public bool IterateOnce(string sql, Action<ForwardRecordset> iterationAction)
        {
            using (var rs = Forward(sql, oneRow: true))
            {
                if (!rs.EOF)
                {
                    iterationAction(rs);
                }
                // Returns true when the query produced a row, as long as the action leaves the
                // cursor in place.
                return !rs.EOF;
            }
        }

        public bool HasAny(string sql)
        {
            using (var rs = Forward(sql, oneRow: true))
            {
                return !rs.EOF;
            }
        }

        public object Scalar(string sql)
        {
            TraceAccess();
            var cmd = CreateCommand(sql);
            try
            {
                return ConvertADOValue(cmd.ExecuteScalar());
            }
            finally
            {
                // Only a connection opened for this command is closed; a transaction's connection
                // stays open until the transaction ends.
                if (m_transaction.Value == null)
                {
                    cmd.Connection.Close();
                }
            }
        }

        public int IntScalar(string sql, int defaultValue = 0)
        {
            object val = this.Scalar(sql);
            if (val == null)
            {
                return defaultValue;
            }    
            // The cast works because ConvertADOValue turns SQLite integers into int. A NULL result
            // or no row returns defaultValue.
            return (int)val;
        }

        public DynaRecordset Insert(string sql, string autoIncrementColumn)
        {
            TraceAccess();
            var rs = new DynaRecordset(ConnectionString, m_transaction.Value, autoIncrementColumn);
            rs.Open(sql);
            return rs;
        }

        /// <summary>
        /// Same as Update, with no auto-increment column.
        /// </summary>
        public DynaRecordset InsertNoAutoIncrement(string sql)
        {
            return Update(sql);
        }

        public DynaRecordset Update(string sql)
        {
            TraceAccess();
            var rs = new DynaRecordset(ConnectionString, m_transaction.Value, null);
            rs.Open(sql);
            return rs;
        }

        public DynaRecordset Browse(string sql)
        {
            return Update(sql);
        }

        public void Exec(string sql, params SQLiteParameter[] parameters)
        {
            TraceAccess();
            var cmd = CreateCommand(sql);
            try
            {
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (m_transaction.Value == null)
                {
                    cmd.Connection.Close();
                }
            }
        }

        private SQLiteConnection NewConnection()
        {
            var conn = new SQLiteConnection(ConnectionString);
            conn.Open();
            return conn;
        }

        private SQLiteCommand CreateCommand(string sql)
        {
            // Outside a transaction, each command gets its own newly opened connection, which
            // Scalar and Exec close afterwards.
            if (m_transaction.Value == null)
            {
                return new SQLiteCommand(sql, NewConnection());
            }
            else
            {
                return new SQLiteCommand(sql, m_transaction.Value.Connection, m_transaction.Value);
            }
        }

        internal static object ConvertADOValue(object value)
        {
            if (value == DBNull.Value) return null;

            // SQLite reads integers as long, so 5L becomes 5; a value outside the int range makes
            // Convert.ToInt32 throw OverflowException.
            if (value is long || value is short || value is byte)
            {
                return Convert.ToInt32(value);
            }
            return value;
        }

        // String manipulation

        public string Str(string s)
        {
            // Quotes a value so it can be placed directly in SQL, doubling each single quote, so
            // it's becomes 'it''s'. A second character is also replaced by two single quotes, and
            // a null s throws.
            return "'" + s.Replace("'", "''").Replace(Convert.ToChar(146).ToString(), "''") + "'";
        }

        // Aspects
        private bool m_disposedValue;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void TraceAccess()
        {
            // Nothing happens unless trace logging is on for either logger, so normal runs skip
            // the stack walk.
            if (LOG.IsTraceEnabled || LOG_LIGHT.IsTraceEnabled)
            {
                var fullTrace = new StringBuilder("Database access in thread ").AppendLine(Thread.CurrentThread.ToString());
                var lightTrace = new StringBuilder("Database access in thread ").AppendLine(Thread.CurrentThread.ToString());
                bool addEllipse = true;
                // Frames from DB itself are skipped, and the full trace lists every other frame.
                // The light trace lists only frames whose type name starts with one of the two
                // checked prefixes, and it collapses each run of other frames into one "..." line.
                // So project A, library B, library C, project D becomes A, ..., D.
                foreach (var frame in new StackTrace(1).GetFrames())
                {
                    if (frame.GetMethod().DeclaringType != typeof(DB))
                    {
                        fullTrace.Append('\t').Append(frame.GetMethod().DeclaringType.ToString()).Append('.').Append(frame.GetMethod().Name);
                        fullTrace.Append("() line: ").AppendLine(frame.GetFileLineNumber().ToString());

                        string dtype = frame.GetMethod().DeclaringType.FullName;
                        if (dtype.StartsWith("Welsaria") || dtype.StartsWith("Zallanex"))
                        {
                            addEllipse = true;
                            lightTrace.Append('\t').Append(frame.GetMethod().DeclaringType.ToString()).Append('.').Append(frame.GetMethod().Name);
                            lightTrace.Append("() line: ").AppendLine(frame.GetFileLineNumber().ToString());
                        }
                        else
                        {
                            if (addEllipse)
                            {
                                lightTrace.AppendLine("\t...");
                            }
                            addEllipse = false;
                        }
                    }
                }
                LOG.Trace(fullTrace.ToString());
                LOG_LIGHT.Trace(lightTrace.ToString());
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.m_disposedValue)
            {
                if (disposing)
                {
                    // Disposes the per-thread stores; any later access to them throws
                    // ObjectDisposedException.
                    m_transactionCounter.Dispose();
                    m_transaction.Dispose();
                }

                this.m_disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
