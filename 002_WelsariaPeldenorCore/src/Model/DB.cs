/*
 * Provides the single process-wide SQLite access point: one DB instance holds the connection
 * string and hands out recordsets and commands. Transactions are per thread. BeginTrans counts
 * nesting in a thread-local counter and opens one connection and transaction only at the first
 * level, and CommitTrans or RollbackTrans count down and finish and close it at zero. While a
 * thread has a transaction, its recordsets and commands are given that transaction; otherwise
 * CreateCommand opens a new connection per call, which Scalar and Exec close afterwards.
 * SetConnection must run before any access, and it calls Close first.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using NLog;

namespace Welsaria.Peldenor.Core.Model
{
    internal class DB : IDisposable
    {
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A second logger that receives the shortened stack trace built in TraceAccess.
        /// </summary>
        private static readonly Logger LOG_LIGHT = LogManager.GetLogger(typeof(DB).FullName + "-light");
        #region Singleton pattern

        /// <summary>
        /// Created by the static field initializer, so Db always returns this same object.
        /// </summary>
        private static readonly DB instance = new DB();

        /// <summary>
        /// Shared public static field, assigned once in the static constructor.
        /// </summary>
        public static EmptyRecordset EmptyRecordset;
        static DB()
        {
            EmptyRecordset = new EmptyRecordset();
        }

        public static DB Db
        {
            get { return instance; }
        }
        #endregion

        public string ConnectionString { get; private set; }

        /// <summary>
        /// trackAllValues lets Close enumerate the transactions of every thread, not only the
        /// calling one.
        /// </summary>
        private ThreadLocal<int> m_transactionCounter;
        private ThreadLocal<SQLiteTransaction> m_transaction;


        private DB()
        {
            m_transactionCounter = new ThreadLocal<int>(trackAllValues: true);
            m_transaction = new ThreadLocal<SQLiteTransaction>(trackAllValues: true);
        }

        /// <summary>
        /// Close runs first so no transaction or pooled connection survives a switch of database.
        /// Pooling lets the per-call connections reuse pooled ones, and FailIfMissing makes opening
        /// throw instead of creating a new file.
        /// </summary>
        public void SetConnection(string dbPath, string password)
        {
            LOG.Info("Opening database {0}", dbPath);
            Close();

            var csb = new SQLiteConnectionStringBuilder();
            csb.Pooling = true;
            csb.FailIfMissing = true;
            csb.DataSource = dbPath;

            ConnectionString = csb.ConnectionString;
        }

        /// <summary>
        /// Ideally this method should be called only when the app closes, but some times AFTER ToolKit.Current was opened, useful after an updater
        /// </summary>
        public void Close()
        {
            // Discards every thread's nesting count at once.
            m_transactionCounter = new ThreadLocal<int>(trackAllValues: true);

            // Each thread's open transaction has its connection closed without a commit.
            foreach (var trans in m_transaction.Values)
            {
                if (trans != null && trans.Connection != null)
                {
                    trans.Connection.Close();
                }
            }
            m_transaction = new ThreadLocal<SQLiteTransaction>(trackAllValues: true);

            // Clears pooled connections and runs finalizers so that connections no longer
            // referenced let go of the database file.
            SQLiteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public void BeginTrans()
        {
            // Nested calls only raise the counter; for example, two BeginTrans calls give a count
            // of 2 and one transaction.
            m_transactionCounter.Value++;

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
                    // If opening the connection or the transaction fails, the count is undone and
                    // the connection closed before rethrowing, so the thread is left with no
                    // transaction.
                    m_transactionCounter.Value--;
                    if (conn != null) conn.Close();
                    throw;
                }
            }
        }

        /// <summary>
        /// Ends a BeginTrans. Nested calls only count down; the outermost one commits the
        /// transaction and closes its connection.
        /// </summary>
        public void CommitTrans()
        {
            TerminateTrans(() => m_transaction.Value.Commit());
        }

        /// <summary>
        /// Ends a BeginTrans. Nested calls only count down; the outermost one rolls the
        /// transaction back and closes its connection. Callers rethrow after it, so each enclosing
        /// level rolls back in turn.
        /// </summary>
        public void RollbackTrans()
        {
            TerminateTrans(() => m_transaction.Value.Rollback());
        }

        #region DataAccess
        private void TerminateTrans(Action action)
        {
            // Each end call takes one level off; with a count of 2, the first commit only brings
            // it to 1 and the second one commits.
            m_transactionCounter.Value--;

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

        /// <summary>
        /// The recordset is opened at once and given the thread's current transaction, or null; the
        /// caller must dispose it.
        /// </summary>
        public ForwardRecordset Forward(string sql, bool oneRow = false)
        {
            TraceAccess();
            var rs = new ForwardRecordset(ConnectionString, m_transaction.Value, oneRow);
            rs.Open(sql);
            return rs;
        }

        /// <summary>
        /// The callback sees each row in turn and must not advance the recordset itself, because
        /// the loop does that.
        /// </summary>
        public void Iterate(string sql, Action<ForwardRecordset> iterationAction)
        {
            using (var rs = Forward(sql))
            {
                while (!rs.EOF)
                {
                    iterationAction(rs);
                    rs.MoveNext();
                }
            }
        }

        /// <summary>
        /// More convenient that a Iterate without the need to check EOF, it returns the same result
        /// </summary>
        public bool IterateOnce(string sql, Action<ForwardRecordset> iterationAction)
        {
            using (var rs = Forward(sql, oneRow: true))
            {
                if (!rs.EOF)
                {
                    iterationAction(rs);
                }

                // True when a row was found and passed to the callback.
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
                // The raw result is normalised by ConvertADOValue, so DBNull becomes null and
                // small integer types become int.
                return ConvertADOValue(cmd.ExecuteScalar());
            }
            finally
            {
                // clase the connection if no transaction is running
                if (m_transaction.Value == null) cmd.Connection.Close();
            }
        }

        public int IntScalar(string sql, int defaultValue = 0)
        {
            var result = Scalar(sql);
            // A null result from DBNull or no row gives defaultValue. Any other value must be an
            // int after conversion, or the cast throws.
            return result != null ? (int)result : defaultValue;
        }

        /// <summary>
        /// The column name is passed to the recordset; callers read that column after Update to get
        /// the generated key.
        /// </summary>
        public DynaRecordset Insert(string sql, string autoIncrementColumn)
        {
            TraceAccess();
            var rec = new DynaRecordset(ConnectionString, m_transaction.Value, autoIncrementColumn);
            rec.Open(sql);
            return rec;
        }

        /// <summary>
        /// Means that the sql string is not select * from table .... but select column1, column2, ... The difference is that it will perform the insert if not found
        /// </summary>
        public DynaRecordset InsertNoAutoIncrement(string sql)
        {
            return Update(sql);
        }

        public DynaRecordset Update(string sql)
        {
            TraceAccess();
            // A null auto-increment column means the caller supplies every key value.
            // InsertNoAutoIncrement and Browse both come here.
            var rec = new DynaRecordset(ConnectionString, m_transaction.Value, null);
            rec.Open(sql);
            return rec;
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
                // Parameters are attached before execution; with none, the params array is simply
                // empty.
                cmd.Parameters.AddRange(parameters);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                // clase the connection if no transaction is running
                if (m_transaction.Value == null) cmd.Connection.Close();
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
            // Without a transaction, each command gets its own new connection, which the caller
            // must close.
            if (m_transaction.Value == null)
            {
                return new SQLiteCommand(sql, NewConnection());    
            }
            else
            {
                return new SQLiteCommand(sql, m_transaction.Value.Connection, m_transaction.Value);
            }
        }
        #endregion

        #region
        internal static object ConvertADOValue(object value)
        {
            // DBNull becomes null so callers can test results with a plain null check.
            if (value == DBNull.Value) return null;

            // SqLite returns int64 values for int columns, so downcast them
            if (value is long || value is short || value is byte)
            {
                // For example, 5L becomes 5; Convert.ToInt32 throws OverflowException for a long
                // outside the int range.
                return Convert.ToInt32(value);
            }

            return value;
        }
        #endregion

        #region
        public string Str(string s)
        {
            // Wraps the text in single quotes and doubles any embedded quote, so it's becomes
            // 'it''s'. Character code 146 is also replaced by two quotes. A null argument throws.
            return "'" + s.Replace("'", "''").Replace(Convert.ToChar(146).ToString(), "''") + "'";
        }
        #endregion
        #region Debug helpers
        /// <summary>
        /// Does work only when trace logging is on for either logger. The full message lists every
        /// caller frame outside DB. The light one keeps frames whose type name starts with either
        /// prefix and collapses each run of other frames into one "..." line. appMode starts true,
        /// so a leading run of other frames also gets a marker.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void TraceAccess()
        {
            // this is kind of slow so only activate for higher levels ...
            if (LOG.IsTraceEnabled || LOG_LIGHT.IsTraceEnabled)
            {
                var msg = new StringBuilder("Database access in thread ").AppendLine(Thread.CurrentThread.ToString());
                var msgLight = new StringBuilder("Database access in thread ").AppendLine(Thread.CurrentThread.ToString());
                var appMode = true;
                foreach (var frame in (new StackTrace(1)).GetFrames())
                {
                    if (frame.GetMethod().DeclaringType != typeof(DB))
                    {
                        msg.Append("\t").Append(frame.GetMethod().DeclaringType.ToString()).Append(".").Append(frame.GetMethod().Name);
                        msg.Append("() line: ").AppendLine(frame.GetFileLineNumber().ToString());

                        // Light version
                        var fullName = frame.GetMethod().DeclaringType.FullName;
                        if (fullName.StartsWith("Welsaria") || fullName.StartsWith("Zallanex"))
                        {
                            appMode = true;
                            msgLight.Append("\t").Append(frame.GetMethod().DeclaringType.ToString()).Append(".").Append(frame.GetMethod().Name);
                            msgLight.Append("() line: ").AppendLine(frame.GetFileLineNumber().ToString());
                        }
                        else
                        {
                            if (appMode) msgLight.AppendLine("\t...");
                            appMode = false;
                        }
                    }
                }
                LOG.Trace(msg.ToString());
                LOG_LIGHT.Trace(msgLight.ToString());
            }
        }
        #endregion

        #region IDisposable Support

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool m_disposedValue = false; // Pour détecter les appels redondants

        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposedValue)
            {
                // Only the thread-local holders are disposed; open connections are not touched
                // here.
                if (disposing)
                {
                    m_transactionCounter.Dispose();
                    m_transaction.Dispose();
                }

                m_disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
