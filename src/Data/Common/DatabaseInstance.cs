/*
 * Wraps an ADO.NET provider factory and connection string, and gives the rest of the program one
 * place to build commands and parameters, run them, and manage tables and schema upgrades. Derived
 * classes supply the factory, connection string, provider SQL strings, the upgrade table and
 * placeholder rewriting. Each execution path checks a stop signal first, calls ModifyPlaceHolder,
 * then runs under MaybeLock, which locks the thread's DbLock or this instance. When a command has
 * no connection, ExecuteQuery and ExecuteCommand open a temporary one and detach it afterwards.
 * ExecuteCommand retries failures up to MaxRetryCount times, sleeping RetryWait milliseconds
 * between attempts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data.Statements;

namespace SybeVan.ImageManager.Data.Common {
    public class DatabaseInstance : LogClient {
        /// <summary>
        /// ToProvider casts the matching index to Provider, so the order of this array must match
        /// the numeric values of the Provider enum. For example, "sqlite" matches index 1 and gives
        /// (Provider)1.
        /// </summary>
        public static readonly string[] ProviderNames = new string[] {  "OleDb",
                                                                        "SQLite",
                                                                        "Sql",
                                                                        "SqlCE"
                                                                     };
        /// <summary>
        /// Target version for UpgradeSchema. The upgrade table must hold exactly this many steps,
        /// one per version step starting at 0.
        /// </summary>
        public const int CurrentUserSchemaVersion = 2;

        protected readonly Provider provider;
        /// <summary>
        /// Nothing in this class assigns dbFactory or connectionString. A derived class must set
        /// them before Connection, Command, DataAdapter or any parameter helper is used.
        /// </summary>
        protected DbProviderFactory dbFactory;
        protected string connectionString;

        protected DatabaseInstance(Provider type, ILog log, LoggingLevel level) : base(log, level) {
            provider = type;
            // The defaults give up to four attempts in ExecuteCommand: the first try plus three
            // retries, with a one-second pause between them.
            RetryWait = 1000;
            MaxRetryCount = 3;
        }

        protected DatabaseInstance(Provider type) : this(type, null, default(LoggingLevel)) {
        }

        public Provider Type { get { return provider; } }

        public DbProviderFactory Factory { get { return dbFactory; } }
        public string ConnectionString { get { return connectionString; } }
        public bool UseNameAsPlaceHolder { get { return provider == Provider.SqlDB; } }
        public bool IsVersioned { get; protected set; }
        public int UserSchemaVersion { get; protected set; }
        public int RetryWait { get; set; }
        public int MaxRetryCount { get; set; }
        /// <summary>
        /// Polled by ShouldStop together with the thread's own stop flag, so a stop can be
        /// requested even when no ThreadObject is passed.
        /// </summary>
        public ThreadObject.StopCallbackFunc StopCallback { private get; set; }

        /// <summary>
        /// The match ignores case under the current culture. An unknown name throws instead of
        /// falling back to a default provider.
        /// </summary>
        public static Provider ToProvider(string dbProvider) {
            for (var i = 0; i < ProviderNames.Length; i++) {
                if (ProviderNames[i].Equals(dbProvider, StringComparison.CurrentCultureIgnoreCase))
                    return (Provider)i;
            }
            throw new ApplicationException(string.Format("Unsupported provider type: {0}", dbProvider));
        }

        /// <summary>
        /// Opens the connection first if needed, because BeginTransaction on a closed connection
        /// fails.
        /// </summary>
        public static DbTransaction BeginTransaction(DbConnection conn) {
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn.BeginTransaction();
        }

        /// <summary>
        /// Returns a new, already opened connection on each call. The caller owns it and must
        /// dispose it.
        /// </summary>
        public virtual DbConnection Connection() {
            var conn = dbFactory.CreateConnection();
            conn.ConnectionString = connectionString;
            if (conn.State != ConnectionState.Open) conn.Open();
            return conn;
        }

        public DbCommand Command() {
            return dbFactory.CreateCommand();
        }

        public DbCommand Command(string cmdStr) {
            var cmd = dbFactory.CreateCommand();
            cmd.CommandText = cmdStr;
            return cmd;
        }

        public DbCommand Command(string cmdStr, DbConnection conn) {
            var cmd = conn.CreateCommand();
            cmd.CommandText = cmdStr;
            return cmd;
        }

        /// <summary>
        /// A "column" parameter binds through SourceColumn rather than Value. Here value names the
        /// DataSet column a DbDataAdapter reads when it updates rows.
        /// </summary>
        public DbParameter NewColumn(string name, DbType type, string value) {
            var param = dbFactory.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.SourceColumn = value;
            return param;
        }

        public void AddBooleanColumn(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.Boolean, value));
        }

        public void AddByteColumn(DbCommand cmd, string name, string value) {
            // Maps to DbType.Int16, the same DbType that AddInt16Column uses.
            cmd.Parameters.Add(NewColumn(name, DbType.Int16, value));
        }

        public void AddDateColumn(DbCommand cmd, string name, string value) {
            // Goes through the overridable NewDateParam so a provider-specific date type also
            // applies to bound columns.
            var param = NewDateParam(name);
            param.SourceColumn = value;
            cmd.Parameters.Add(param);
        }

        public void AddDoubleColumn(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.Double, value));
        }

        public void AddInt16Column(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.Int16, value));
        }

        public void AddInt32Column(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.Int32, value));
        }

        public void AddTextColumn(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.String, value));
        }

        public DbParameter NewParameter(string name, DbType type, object value) {
            var param = dbFactory.CreateParameter();
            param.ParameterName = name;
            param.DbType = type;
            param.Value = value;
            return param;
        }

        public void AddNullParam(DbCommand cmd, string name, DbType type) {
            cmd.Parameters.Add(NewParameter(name, type, DBNull.Value));
        }

        public void AddBooleanParam(DbCommand cmd, string name, bool value) {
            cmd.Parameters.Add(NewParameter(name, DbType.Boolean, value));
        }

        public void AddByteParam(DbCommand cmd, string name, byte value) {
            cmd.Parameters.Add(NewParameter(name, DbType.Byte, value));
        }

        public DbParameter AddDateParam(DbCommand cmd, string name, DateTime? value) {
            var param = NewDateParam(name);
            param.Value = value;
            cmd.Parameters.Add(param);
            return param;
        }

        /// <summary>
        /// UpgradeSchema relies on overrides both persisting the version and raising
        /// UserSchemaVersion. If the property does not advance, the upgrade loop never ends.
        /// </summary>
        internal virtual void SetUserSchemaVersion(DbConnection conn, int version) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns at once when already current. Otherwise upgrades[v] moves the schema from
        /// version v to v+1. With CurrentUserSchemaVersion 2 and a stored version 0, upgrades[0]
        /// runs and then upgrades[1], each in its own committed transaction. conn must already be
        /// open, because BeginTransaction is called on it directly.
        /// </summary>
        public virtual void UpgradeSchema(DbConnection conn) {
            if (UserSchemaVersion >= CurrentUserSchemaVersion)
                return;

            var upgrades = InitUpgradeTable();
            if (upgrades == null)
                throw new NotImplementedException("Upgrade schema is not implemented for the provider");

            // A table of the wrong length would leave a version without an upgrade step, or an
            // index out of range.
            if (upgrades.Length != CurrentUserSchemaVersion)
                throw new ArgumentException("Bad upgrade schema");

            var tables = SchemaUtils.GetSourceTables(this, true);
            tables.LoadRegistryInfo();

            while (UserSchemaVersion < CurrentUserSchemaVersion) {
                LogUt.Write(this, true, "Upgrading DB schema from version {0}", UserSchemaVersion);
                using (var tran = conn.BeginTransaction()) {
                    // The version is recorded only after this step commits. A failing step throws
                    // out of the loop with the stored version unchanged, so the next call resumes
                    // at the same step.
                    upgrades[UserSchemaVersion](tables, conn, tran);
                    tran.Commit();
                }
                SetUserSchemaVersion(conn, UserSchemaVersion + 1);
                LogUt.Write(this, true, "DB schema upgraded to version {0}", UserSchemaVersion);
            }
        }

        internal virtual Action<SchemaUtils.ImTables, DbConnection, DbTransaction>[] InitUpgradeTable() {
            throw new NotImplementedException();
        }

        public DbParameter AddDoubleParam(DbCommand cmd, string name, double value) {
            var param = NewParameter(name, DbType.Double, value);
            cmd.Parameters.Add(param);
            return param;
        }

        public void AddInt16Param(DbCommand cmd, string name, Int16 value) {
            cmd.Parameters.Add(NewParameter(name, DbType.Int16, value));
        }

        public void AddInt32Param(DbCommand cmd, string name, Int32 value) {
            cmd.Parameters.Add(NewParameter(name, DbType.Int32, value));
        }

        public DbParameter AddStringParam(DbCommand cmd, string name, string value) {
            var param = NewParameter(name, DbType.String, value);
            cmd.Parameters.Add(param);
            return param;
        }

        public DbParameter AddBinaryParam(DbCommand cmd, string name, byte[] value) {
            var param = NewParameter(name, DbType.Binary, value);
            cmd.Parameters.Add(param);
            return param;
        }

        public DbDataAdapter DataAdapter() {
            return dbFactory.CreateDataAdapter();
        }

        /// <summary>
        /// Fill runs the adapter's SelectCommand under the lock for threadObj and returns a new
        /// DataSet.
        /// </summary>
        public DataSet Read(ThreadObject threadObj, DbDataAdapter da, string table) {
            var ds = new DataSet();
            using (MaybeLock(threadObj))
                da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Select, Insert and Update commands must all be non-null, since each is enlisted in the
        /// transaction before Update writes the DataSet changes. Nothing is committed if Update
        /// throws.
        /// </summary>
        public void Update(ThreadObject threadObj, DbDataAdapter da, DataSet ds, string table, DbConnection transactConn) {
            using (MaybeLock(threadObj))
            using (var tran = BeginTransaction(transactConn)) {
                da.SelectCommand.Transaction = tran;
                da.InsertCommand.Transaction = tran;
                da.UpdateCommand.Transaction = tran;
                da.Update(ds);
                tran.Commit();
            }
        }

        /// <summary>
        /// The exception goes to this instance's log and, when a thread is given, also to the
        /// thread's log. The command text and each parameter then go to this instance's log; a null
        /// parameter value prints as an empty field.
        /// </summary>
        public void DisplayCommand(ThreadObject thread, DbCommand cmd, string message, Exception ex) {
            if (thread != null)
                LogUt.Write(this, thread.FullPath, true);
            LogUt.LogException(this, ex, message);
            if (thread != null)
                LogUt.LogException(thread, ex, message);
            LogUt.Write(this, cmd.CommandText, false);
            foreach (DbParameter p in cmd.Parameters)
                LogUt.Write(this, false, "{0} - {1}", p, p.Value == null ? "" : p.Value.ToString());
        }

        /// <summary>
        /// The thread's IsStopping flag is checked first. The callback is copied to a local so it
        /// cannot change between the null check and the call.
        /// </summary>
        private bool ShouldStop(ThreadObject thread) {
            if (thread != null && thread.IsStopping) {
                return true;
            }
            var stopCallback = StopCallback;
            return stopCallback != null && stopCallback();
        }

        /// <summary>
        /// Returns the first column of the first row, or null if a stop was requested before
        /// execution. A connection opened here is disposed and then cleared from cmd, so the
        /// command can be reused with another connection. A caller-supplied connection stays open.
        /// </summary>
        public object ExecuteQuery(DbCommand cmd, ThreadObject threadObj, string table) {
            object result = null;
            try {
                if (! ShouldStop(threadObj)) {
                    ModifyPlaceHolder(cmd);
                    using (MaybeLock(threadObj)) {
                        DbConnection conn = null;
                        if (cmd.Connection == null) {
                            conn = Connection();
                            cmd.Connection = conn;
                        }
                        using (conn) {
                            try {
                                if (cmd.Connection.State != ConnectionState.Open)
                                    cmd.Connection.Open();
                                result = cmd.ExecuteScalar();
                            } finally {
                                if (conn != null)
                                    cmd.Connection = null;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                DisplayCommand(threadObj, cmd, "Execute query", e);
                // When called from a thread, the error is wrapped in ApplicationException.
                // Otherwise the original exception is rethrown.
                if (threadObj != null)
                    throw new ApplicationException("ExecuteQuery failed", e);
                throw;
            }
            return result;
        }

        /// <summary>
        /// Unlike ExecuteQuery, this overload needs cmd.Connection to be set and takes no lock. The
        /// caller owns the returned reader and its connection.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand cmd, ThreadObject thread, string table) {
            try {
                ModifyPlaceHolder(cmd);
                if (cmd.Connection.State != ConnectionState.Open)
                    cmd.Connection.Open();
                return cmd.ExecuteReader();
            } catch (Exception e) {
                DisplayCommand(thread, cmd, "Execute reader", e);
                if (thread != null)
                    throw new ApplicationException("ExecuteReader failed", e);
                throw;
            }
        }

        /// <summary>
        /// Runs lazily: nothing executes until enumeration starts. The lock, connection and
        /// transaction are held until the enumeration ends. Each yield returns the same reader
        /// positioned on the next row, so values must be read before advancing. The transaction
        /// commits only when all rows have been read; stopping early disposes it without Commit.
        /// </summary>
        public IEnumerable<IDataRecord> ExecuteReader(string query, Action<DbCommand> setParams, ThreadObject thread, string table) {
            using (MaybeLock(thread))
            using (var conn = Connection())
            using (var tran = conn.BeginTransaction()) {
                using (var cmd = Command(query, conn)) {
                    cmd.Transaction = tran;
                    setParams(cmd);

                    using (var reader = ExecuteReader(cmd, thread, table)) {
                        while (reader.Read()) {
                            yield return reader;
                        }
                    }
                }
                tran.Commit();
            }
        }

        public IEnumerable<IDataRecord> ExecuteReader(string query, ThreadObject thread, string table) {
            return ExecuteReader(query, _ => { }, thread, table);
        }

        /// <summary>
        /// The base version retries any exception, whatever its type, and counts each attempt in
        /// retries. With MaxRetryCount 3, calls see retries 0, 1 and 2 and return true; the fourth
        /// failure sees 3 and returns false.
        /// </summary>
        protected virtual bool Retry(Exception ex, ref int retries) {
            if (retries < MaxRetryCount) {
                retries++;
                return true;
            }
            return false;
        }

        protected virtual bool IsRetriable(Exception ex) {
            return false;
        }

        /// <summary>
        /// With retry true, an execution that changes no rows counts as a failure and is retried.
        /// If every attempt changes nothing, the result is false rather than an exception.
        /// </summary>
        public bool Execute(DbCommand cmd, ThreadObject threadObj, string table, string operation, bool retry) {
            return ExecuteCommand(cmd, threadObj, table, operation, retry) > 0;
        }

        /// <summary>
        /// Passes retry false, which only turns off the zero-row check. Exceptions are still
        /// retried through Retry.
        /// </summary>
        public int Execute(DbCommand cmd, ThreadObject threadObj, string table, string operation,
                            DbTransaction transaction = null) {
            return ExecuteCommand(cmd, threadObj, table, operation, false, transaction);
        }

        private int ExecuteCommand(DbCommand cmd, ThreadObject threadObj, string table, string operation, bool retry,
                            DbTransaction transaction = null) {
            var count = 0;
            var retries = 0;
            // If a stop is requested, the loop ends and returns the last count, which is 0 when no
            // attempt succeeded.
            while (! ShouldStop(threadObj)) {
                using (MaybeLock(threadObj)) {
                    try {
                        ModifyPlaceHolder(cmd);
                        DbConnection conn = null;
                        if (cmd.Connection == null) {
                            conn = Connection();
                            cmd.Connection = conn;
                        }
                        using (conn) {
                            try {
                                if (cmd.Connection.State != ConnectionState.Open)
                                    cmd.Connection.Open();
                                // A transaction passed in replaces the command's own; otherwise
                                // the command keeps whatever transaction it already has.
                                cmd.Transaction = transaction ?? cmd.Transaction;
                                count = cmd.ExecuteNonQuery();
                            } finally {
                                if (conn != null)
                                    cmd.Connection = null;
                            }
                        }
                        if (count == 0 && retry) {
                            // Thrown so that a zero-row result goes through the same retry path as
                            // a real error.
                            throw new ApplicationException("failed");
                        }
                        return count;
                    } catch (Exception e) {
                        if (Retry(e, ref retries)) {
                            LogUt.Write(this, true, "retrying operation: {0} - {1}", operation, e.Message);
                            if (threadObj != null)
                                LogUt.LogExceptionFmt(threadObj, e, "retrying operation: {0}", operation);
                        } else {
                            DisplayCommand(threadObj, cmd, operation, e);
                            // When retries are exhausted, any ApplicationException, including the
                            // zero-row one above, ends the loop and returns count instead of
                            // propagating. Other exceptions are rethrown.
                            if (e is ApplicationException) // no row changed: Execute(.., retry) answers false
                                break;
                            throw;
                        }
                    }
                }
                // The sleep happens outside the lock, so other users of the same lock object can
                // proceed during the wait.
                Thread.Sleep(RetryWait);
            }
            return count;
        }

        /// <summary>
        /// Overridable so a provider can choose another date type; both date helpers create their
        /// parameters here.
        /// </summary>
        public virtual DbParameter NewDateParam(string name) {
            var param = dbFactory.CreateParameter();
            param.ParameterName = name;
            param.DbType = DbType.Date;
            return param;
        }

        public virtual void AddGuidColumn(DbCommand cmd, string name, string value) {
            cmd.Parameters.Add(NewColumn(name, DbType.Guid, value));
        }

        public virtual void AddGuidParam(DbCommand cmd, string name, Guid value) {
           cmd.Parameters.Add(NewParameter(name, DbType.Guid, value));
        }

        /// <summary>
        /// Derived classes map each Strings key to provider-specific SQL text. FormatString and the
        /// table helpers depend on it.
        /// </summary>
        public virtual string GetString(Strings s) {
            throw new ApplicationException("No implemented: "+s);
        }

        public string FormatString(Strings s, params object[] fmtargs) {
            return string.Format(GetString(s), fmtargs);
        }

        /// <summary>
        /// Work done for a thread locks on that thread's DbLock. Calls without a thread all share
        /// this instance as the lock.
        /// </summary>
        protected virtual Object LockObject(ThreadObject threadObj) {
            return threadObj != null ? threadObj.DbLock : this;
        }
        public MaybeLockable MaybeLock(ThreadObject threadObject) {
            return MaybeLockable.Lock(LockObject(threadObject));
        }

        /// <summary>
        /// Called before every execution in ExecuteQuery, ExecuteReader and ExecuteCommand. The
        /// base leaves the command unchanged.
        /// </summary>
        public virtual void ModifyPlaceHolder(DbCommand cmd) {
        }

        /// <summary>
        /// The checkForTable query is expected to return a count. A null result or a count of 0
        /// means the table is absent.
        /// </summary>
        public bool TableExists(string tableName, ThreadObject thread, DbConnection conn, DbTransaction transaction = null) {
            var str = FormatString(Strings.checkForTable, tableName);
            using (var cmd = Command(str, conn)) {
                if (transaction != null)
                    cmd.Transaction = transaction;
                var count = ExecuteQuery(cmd, thread, tableName);
                return count != null && Convert.ToInt32(count) > 0;
            }
        }

        public void ClearTable(string tableName, ThreadObject thread, DbConnection conn, DbTransaction transaction = null) {
            var str = FormatString(Strings.deleteFromTableWithoutCondition, tableName);

            using (var cmd = Command(str, conn)) {
                if (transaction != null)
                    cmd.Transaction = transaction;
                // Runs without the zero-row check, so clearing an empty table succeeds and logs 0
                // modified rows.
                var count = Execute(cmd, thread, tableName, "clear table");
                if (thread != null)
                    thread.Log.Write(true, "{0} cleared ({1} modified rows)", tableName, count);
            }
        }

        public void DropTable(string tableName, ThreadObject thread, DbConnection conn) {
            using (var cmd = Command(string.Format("DROP TABLE {0}", tableName), conn)) {
                // Passes no thread, so the thread's stop flag is not checked and the lock is taken
                // on this instance. The command runs outside any transaction.
                var count = Execute(cmd, null, tableName, "drop table");
                if (thread != null)
                    thread.Log.Write(true, "table {0} removed ({1} modified rows)", tableName, count);
            }
        }

        public void CreateTable(string tableName, ThreadObject thread, DbConnection conn, string tableDef, DbTransaction transaction = null) {
            using (var cmd = Command(string.Format("CREATE TABLE {0} ({1})", tableName, tableDef), conn)) {
                if (transaction != null)
                    cmd.Transaction = transaction;
                var count = Execute(cmd, thread, tableName, "create table");
                if (thread != null)
                    thread.Log.Write(true, "{0} created ({1} modified rows)", tableName, count);
            }
        }

        /// <summary>
        /// Creates the table only when it is missing. An existing table is emptied when clear is
        /// true and otherwise left as is.
        /// </summary>
        public void CreateTable(string tableName, ThreadObject thread, DbConnection conn, string tableDef, bool clear, DbTransaction transaction = null) {
            if (! TableExists(tableName, thread, conn, transaction))
                CreateTable(tableName, thread, conn, tableDef, transaction);
            else {
                if (clear)
                    ClearTable(tableName, thread, conn, transaction);
            }
        }

        /// <summary>
        /// Reads the provider's COLUMNS schema collection and filters it in memory with a DataTable
        /// filter expression.
        /// </summary>
        public virtual bool CheckTableColumnExist(string tableName, ThreadObject thread, DbConnection conn, string columnName) {
            var table = conn.GetSchema("COLUMNS");
            var rows = table.Select("TABLE_NAME='" + EscapeFilterValue(tableName) + "' AND COLUMN_NAME='" + EscapeFilterValue(columnName) + "'");
            return rows.Length > 0;
        }

        public virtual bool CheckTableColumnExist(string tableName, DbConnection conn, IEnumerable<string> names) {
            var tab = conn.GetSchema("COLUMNS");

            var count = 0;
            // count is incremented inside the projection, which ToArray runs once per name, so
            // count equals the number of names given. With names {"A","B"} and both present, rows
            // is 2 and count is 2, giving true. A duplicate such as {"A","A"} gives count 2
            // against one matching row, giving false.
            var quotedNames = string.Join(",", names.Select(name => { count++; return "'"+EscapeFilterValue(name)+"'";}).ToArray());
            var wClause = "TABLE_NAME = '" + EscapeFilterValue(tableName) + "' AND COLUMN_NAME IN (" + quotedNames + ")";
            var rows = tab.Select(wClause);
            return rows.Length == count;
        }

        /// <summary>
        /// Doubles single quotes so a value stays one quoted literal in the filter. For example,
        /// O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeFilterValue(string value) {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Lists the TABLE_NAME of every row in the provider's TABLES schema collection.
        /// </summary>
        public virtual IEnumerable<string> GetTables(DbConnection conn) {
            var table = conn.GetSchema("TABLES");
            return  from r in table.AsEnumerable()
                    select r.Field<string>("TABLE_NAME");
        }

        /// <summary>
        /// The base returns every table. Providers can override this to narrow the list to user
        /// tables.
        /// </summary>
        public virtual IEnumerable<string> GetUserTables(DbConnection conn) {
            return GetTables(conn);
        }
    }

    public static class ConnectionExtensions {
        /// <summary>
        /// Commits only when the action returns normally. If the action throws, the transaction is
        /// disposed without Commit.
        /// </summary>
        public static void RunInTransaction(this DbConnection conn, Action<DbTransaction> action) {
            using (var tran = DatabaseInstance.BeginTransaction(conn)) {
                action(tran);
                tran.Commit();
            }
        }
    }
}
