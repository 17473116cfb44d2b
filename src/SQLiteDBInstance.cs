/*
 * Wraps one SQLite database file for the image manager's data layer. The constructor builds a
 * fixed connection string and hooks provider-wide logging and connection-close events. On a
 * brand-new file it sets incremental auto-vacuum, WAL journaling and the current user schema
 * version; for an existing file it reads the stored version back. Every connection returned by
 * Connection is opened and given per-connection settings, and closing an open connection runs a
 * planner optimize through the static Changed handler. Schema upgrades are an ordered array of
 * actions that run inside a caller's transaction and rebuild tables by copying them to a temporary
 * table, dropping the original and renaming the copy, while GetString supplies SQL text whose {n}
 * placeholders callers fill and whose ? or @ markers they bind.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;

using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data.Common;
using static SybeVan.ImageManager.Data.Common.SchemaUtils;
using SybeVan.ImageManager.Data.Statements;

namespace SybeVan.ImageManager.Data
{
    /// <summary>
    /// SQLite flavour of DatabaseInstance: it supplies the connection setup, the retry rule for
    /// busy errors, the upgrade steps and the SQL text for every Strings value.
    /// </summary>
    public class SQLiteDBInstance : DatabaseInstance
    {
        /// <summary>
        /// The order matters: connectionString and dbFactory are both assigned before the first
        /// connection is opened near the end of this constructor.
        /// </summary>
        public SQLiteDBInstance(string dataSource, ILog log, LoggingLevel level)
            : base(Provider.SQLite, log, level)
        {
            // SQLiteFactory.Instance is a process-wide singleton, so each constructed instance
            // adds its own handler to the singleton's Log event below.
            var sqlFactory = SQLiteFactory.Instance;
            var builder = sqlFactory.CreateConnectionStringBuilder() as SQLiteConnectionStringBuilder;

            // ReadCommitted becomes the level for transactions that are begun without an explicit
            // isolation level.
            builder.DefaultIsolationLevel = IsolationLevel.ReadCommitted;
            // With BinaryGUID off, Guid values are stored and bound as text rather than 16-byte
            // blobs, so the GUID comparisons and joins in GetString operate on that text form.
            builder.BinaryGUID = false;
            // 30 seconds becomes 30000 ms: how long SQLite waits on a locked database before
            // reporting Busy, which IsRetriable then treats as worth retrying.
            builder.BusyTimeout = (int) TimeSpan.FromSeconds(30).TotalMilliseconds;
            builder.PrepareRetries = 10;
            builder.StepRetries = 100;
            // The F specifiers in the format string drop trailing zero digits, so whole-second
            // values are written without a fraction while the text still sorts in time order for
            // the CreateTime<? style comparisons.
            builder.DateTimeFormat = SQLiteDateFormats.ISO8601;
            // Unspecified kind means values are written without conversion and come back with no
            // UTC or local marker.
            builder.DateTimeKind = DateTimeKind.Unspecified;
            builder.DateTimeFormatString = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
            builder.Flags = SQLiteConnectionFlags.Default | // default connection options
                            SQLiteConnectionFlags.Default &
                            ~SQLiteConnectionFlags.NoLoadExtension;
            // ToFullPath false keeps a relative data source exactly as given instead of expanding
            // it to an absolute path.
            builder.DataSource = dataSource;
            builder.ToFullPath = false;
            // Normal synchronous mode is the usual pairing with the WAL journal that new files are
            // switched to below.
            builder.SyncMode = SynchronizationModes.Normal;
            connectionString = builder.ConnectionString;

            // Changed is a static event on SQLiteConnection, so this handler sees events from
            // every SQLiteConnection in the process, not only from connections opened by this
            // instance.
            sqlFactory.Log += SqlFactory_Log;
            SQLiteConnection.Changed += SQLiteConnection_Changed;

            // The native library and interop build details are logged at detail level once for
            // each instance constructed.
            LogUt.WriteDetail(this, true, "SQLite source id: {0}", SQLiteConnection.SQLiteSourceId);
            LogUt.WriteDetail(this, true, "SQLite version: {0}", SQLiteConnection.SQLiteVersion);
            LogUt.WriteDetail(this, true, "SQLite compile options: {0}", SQLiteConnection.SQLiteCompileOptions);

            LogUt.WriteDetail(this, true, "Interop source id: {0}", SQLiteConnection.InteropSourceId);
            LogUt.WriteDetail(this, true, "Interop version: {0}", SQLiteConnection.InteropVersion);
            LogUt.WriteDetail(this, true, "Interop compile options: {0}", SQLiteConnection.InteropCompileOptions);

            dbFactory = sqlFactory;

            // Existence is checked before any connection is opened, because opening a path that
            // does not exist creates an empty database file, after which new and old files could
            // not be told apart.
            var dbExists = FileOperations.Exists(dataSource);

            // This calls the base Connection, not the override below, so secure_delete=FAST and
            // defensive mode are not applied to this setup connection.
            using (var conn = base.Connection())
            {
                using (var cmd = conn.CreateCommand())
                {
                    // auto_vacuum can only take effect before the first table is created (or after
                    // a full VACUUM), which is why it is set only on a file that did not exist.
                    if (!dbExists)
                    {
                        cmd.CommandText = "pragma auto_vacuum=INCREMENTAL;";
                        cmd.ExecuteNonQuery();

                        // The WAL journal mode is stored in the file itself, so only a new
                        // database needs it; files that already existed keep whatever mode they
                        // had.
                        cmd.CommandText = "pragma journal_mode=WAL;";
                        cmd.ExecuteNonQuery();

                        // A new file is stamped with the current schema version, and
                        // SetUserSchemaVersion also updates the cached UserSchemaVersion.
                        SetUserSchemaVersion(conn, CurrentUserSchemaVersion);
                    }
                    else
                    {
                        // For an existing file the cached version comes from the file; a file that
                        // was never stamped reports 0, SQLite's default user_version.
                        UserSchemaVersion = cmd.ExecuteScalarInt("pragma user_version;");
                    }
                }

                // GetSizes reuses this same connection, which is still open at this point.
                var sizes = GetSizes(conn);
                LogUt.WriteDetail(this, true, "Database sizes: {0}", sizes);
            }
        }

        private void SQLiteConnection_Changed(object sender, ConnectionEventArgs e)
        {
            if (e.EventType != SQLiteConnectionEventType.Closing)
                return;

            // A sender that is not a DbConnection becomes null and is ignored by the check that
            // follows.
            var conn = sender as DbConnection;

            // The state check matters because Optimize goes through ExecuteSimpleNonQuery, which
            // would reopen a connection that was already closed.
            if (conn == null || conn.State != ConnectionState.Open)
                return;

            Optimize(conn);
        }

        /// <summary>
        /// Snapshot of the three page counters of one database; Size, UnusedSize and FreeRatio are
        /// derived from them each time they are read.
        /// </summary>
        public struct DBSizes
        {
            internal static DBSizes Query(DbConnection conn)
            {
                if (conn.State != ConnectionState.Open)
                    conn.Open();

                using (var cmd = conn.CreateCommand())
                {
                    return new DBSizes
                    {
                        PageSize = cmd.ExecuteScalarInt("pragma page_size;"),
                        Pages = cmd.ExecuteScalarInt("pragma page_count;"),
                        FreePages = cmd.ExecuteScalarInt("pragma freelist_count;")
                    };
                }
            }

            public int PageSize { get; set; }

            /// <summary>
            /// Total pages in the file as reported by page_count, free pages included.
            /// </summary>
            public int Pages { get; set; }

            public int FreePages { get; set; }

            /// <summary>
            /// The cast to long happens before the multiply so large files do not overflow int:
            /// 1,000,000 pages of 4096 bytes give 4,096,000,000, above int.MaxValue of
            /// 2,147,483,647.
            /// </summary>
            public long Size
            {
                get { return (long) Pages*PageSize; }
            }

            /// <summary>
            /// Bytes held by freelist pages, for example 300 free pages of 4096 bytes give
            /// 1,228,800 bytes.
            /// </summary>
            public long UnusedSize
            {
                get { return (long) FreePages*PageSize; }
            }

            /// <summary>
            /// Fraction of pages that are free; a zero page count returns 0.0 rather than the NaN
            /// that 0/0 would give. For example, 250 free of 1000 pages gives 0.25.
            /// </summary>
            public double FreeRatio
            {
                get
                {
                    var pages = Pages;
                    return pages != 0 ? Convert.ToDouble(FreePages)/Convert.ToDouble(pages) : 0.0;
                }
            }

            /// <summary>
            /// The "0.##" pattern prints at most two decimals and no trailing zeros: 0.25 prints as
            /// "0.25", 0.5 as "0.5", and one third as "0.33".
            /// </summary>
            public override string ToString()
            {
                return "Database sizes: total " + Format.ByteSize(Size)
                       + ", free " + Format.ByteSize(UnusedSize)
                       + ", free ratio " + string.Format("{0:0.##}", FreeRatio);
            }
        }

        /// <summary>
        /// Thin wrapper over DBSizes.Query; the connection is opened if needed and left open.
        /// </summary>
        public DBSizes GetSizes(DbConnection conn)
        {
            return DBSizes.Query(conn);
        }

        /// <summary>
        /// A database counts as empty when sqlite_master lists no object at all: the row count is
        /// read as a boolean and negated, so a count of zero returns true.
        /// </summary>
        public bool IsEmptyDataBase(DbConnection conn)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                return !cmd.ExecuteScalarBool("select count(*) from sqlite_master");
            }
        }

        /// <summary>
        /// Shared helper for single statements: opens the connection if needed and leaves it open,
        /// and enlists the command in the transaction only when one is given, which must belong to
        /// the same connection.
        /// </summary>
        private void ExecuteSimpleNonQuery(DbConnection conn, DbTransaction tran, string cmdText)
        {
            if (conn.State != ConnectionState.Open)
                conn.Open();

            using (var cmd = conn.CreateCommand())
            {
                if (tran != null)
                    cmd.Transaction = tran;

                cmd.CommandText = cmdText;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Overload for statements that run outside any transaction.
        /// </summary>
        private void ExecuteSimpleNonQuery(DbConnection conn, string cmdText)
        {
            ExecuteSimpleNonQuery(conn, null, cmdText);
        }

        /// <summary>
        /// Releases up to maxNumberOfPages pages from the freelist; SQLite clears the whole
        /// freelist when the count is zero or negative. The file only shrinks when auto_vacuum is
        /// incremental, as the constructor sets for new files.
        /// </summary>
        public void VaccuumDB(DbConnection conn, int maxNumberOfPages)
        {
            ExecuteSimpleNonQuery(conn, $"pragma incremental_vacuum({maxNumberOfPages});");
        }

        /// <summary>
        /// Lets SQLite refresh planner statistics it considers stale; called from the Closing
        /// handler on each open connection.
        /// </summary>
        private void Optimize(DbConnection conn)
        {
            ExecuteSimpleNonQuery(conn, "pragma optimize;");
        }

        /// <summary>
        /// Forwards provider log messages to this instance's detail log.
        /// </summary>
        private void SqlFactory_Log(object sender, LogEventArgs e)
        {
            LogUt.WriteDetail(this, e.Message, true);
        }

        public override bool CheckTableColumnExist(string tableName, ThreadObject thread, DbConnection conn, string columnName)
        {
            const string cmdText = "SELECT COUNT(*) FROM pragma_table_info(@tableName) WHERE name=@name";

            using (var cmd = Command(cmdText, conn))
            {
                AddStringParam(cmd, "@tableName", tableName);
                AddStringParam(cmd, "@name", columnName);
                var count = ExecuteQuery(cmd, thread, tableName);
                return Convert.ToBoolean(count);
            }
        }

        /// <summary>
        /// Returns true only when every distinct name in names is a column of the table.
        /// </summary>
        public override bool CheckTableColumnExist(string tableName, DbConnection conn, IEnumerable<string> names)
        {
            const string cmdText = "SELECT name FROM pragma_table_info(@tableName)";

            // The HashSet collapses duplicates, so {"A","B","A"} needs only the two columns A and
            // B. Matching uses the default case-sensitive string comparer.
            var setNames = names.ToHashSet();
            var count = 0;

            using (var cmd = Command(cmdText, conn))
            {
                AddStringParam(cmd, "@tableName", tableName);

                using (var reader = ExecuteReader(cmd, null, tableName))
                {
                    while (reader.Read())
                    {
                        // The && short-circuit increments count only on a match, and the method
                        // returns on the match that brings count to the set size. For example,
                        // with the set {A,B} and columns A, C, B, it returns true when B is read.
                        if (setNames.Contains(reader.GetString(0)) && ++count == setNames.Count)
                        {
                            return true;
                        }
                    }
                }
            }

            // Reached when the columns run out before every name is found, which includes an empty
            // names set (count never equals 0 after an increment) and a table that does not exist.
            return false;
        }

        public struct DBConfiguration
        {
            public string journalMode;
            public int synchronousMode;
            public int autoVacuumMode;
            public int secureDeleteMode;

            public override string ToString()
            {
                return $"journal: {journalMode}, synch: {synchronousMode}, vacuum: {autoVacuumMode}, secure_delete: {secureDeleteMode}";
            }

            public static DBConfiguration Query(DbCommand cmd)
            {
                return new DBConfiguration
                {
                    journalMode = cmd.ExecuteScalarString("pragma journal_mode;"),
                    synchronousMode = cmd.ExecuteScalarInt("pragma synchronous;"),
                    autoVacuumMode = cmd.ExecuteScalarInt("pragma auto_vacuum;"),
                    secureDeleteMode = cmd.ExecuteScalarInt("pragma secure_delete;")
                };
            }
        }

        public DBConfiguration GetConfiguration(DbCommand cmd)
        {
            return DBConfiguration.Query(cmd);
        }

        /// <summary>
        /// Writes the current configuration to the Trace listeners rather than to the instance log.
        /// </summary>
        private void VerifyActualConfiguration(DbCommand cmd)
        {
            Trace.TraceInformation(GetConfiguration(cmd).ToString());
        }

        public override DbConnection Connection()
        {
            var conn = base.Connection() as SQLiteConnection;

            // secure_delete is a per-connection setting, so it has to be reapplied on each new
            // connection; FAST overwrites deleted content when that costs no extra I/O.
            ExecuteSimpleNonQuery(conn, "pragma secure_delete=FAST;");
            // This runs after the connection was opened above; defensive mode blocks SQL features
            // that could corrupt the file directly, such as writing to the schema table.
            conn.SetConfigurationOption(SQLiteConfigDbOpsEnum.SQLITE_DBCONFIG_DEFENSIVE, true);

            return conn;
        }

        /// <summary>
        /// A Busy error returns true before the base logic sees it, so the retries count is left
        /// unchanged for those errors; every other exception is left to the base class.
        /// </summary>
        protected override bool Retry(Exception ex, ref int retries)
        {
            if (IsRetriable(ex))
            {
                return true;
            }

            return base.Retry(ex, ref retries);
        }

        /// <summary>
        /// Only Busy counts as retriable. Masking strips the extended part of the code:
        /// BUSY_SNAPSHOT is 517, and 517 &amp; 0xFF gives 5, the plain Busy code.
        /// </summary>
        protected override bool IsRetriable(Exception ex)
        {
            var sqlEx = ex as SQLiteException;

            // don't use .Message property as the error codes may not be an exhastive list
            return sqlEx != null && (sqlEx.ResultCode & SQLiteErrorCode.NonExtendedMask) == SQLiteErrorCode.Busy;
        }

        /// <summary>
        /// Supplies no lock object for any thread.
        /// </summary>
        protected override object LockObject(ThreadObject threadObj)
        {
            return null;
        }

        public override IEnumerable<string> GetUserTables(DbConnection conn)
        {
            return GetTables(conn).Where(name => !name.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase));
        }

        internal override void SetUserSchemaVersion(DbConnection conn, int version)
        {
            ExecuteSimpleNonQuery(conn, $"pragma user_version={version};");
            UserSchemaVersion = version;
        }

        /// <summary>
        /// Upgrade steps listed in ascending order, UpgradeVersion_0 first; the position of each
        /// action in the array is what ties it to a version.
        /// </summary>
        internal override Action<ImTables, DbConnection, DbTransaction>[] InitUpgradeTable()
        {
            return new Action<ImTables, DbConnection, DbTransaction>[]
            {
                UpgradeVersion_0,
                UpgradeVersion_1
            };
        }

        /// <summary>
        /// Adds CreationTimeSourceLocal, the only column in wFilesDef that wFilesDef_0 lacks, to
        /// every table whose name ends in "Files". Existing rows get NULL for it, and the statement
        /// runs in the caller's transaction.
        /// </summary>
        private void UpgradeVersion_1(ImTables tables, DbConnection conn, DbTransaction tran)
        {
            var fileTables = tables.GetAllTables().Where(name => name.EndsWith("Files"));

            foreach (var fileTable in fileTables)
            {
                ExecuteSimpleNonQuery(conn, tran, $"ALTER TABLE {fileTable} ADD COLUMN CreationTimeSourceLocal DateTime;");
            }
        }

        /// <summary>
        /// Rebuilds each aws…Sent and aws…Remote table into its new layout through AlterTable, and
        /// drops tables that yield no rows.
        /// </summary>
        private void UpgradeVersion_0(ImTables tables, DbConnection conn, DbTransaction tran)
        {
            // The name list is fixed here, before any table is created, dropped or renamed, so
            // both loops below work from the same set of names.
            var allTables = tables.GetAllTables().ToList();

            var awsSentTables = allTables.Where(name => name.StartsWith("aws") && name.EndsWith("Sent"));

            foreach (var awsSentTable in awsSentTables)
            {
                AlterTable(conn, tran, awsSentTable,
                    (origTableName, tmpTableName) =>
                    {
                        // When at least one row was copied, ParentGuid and ImageType are filled
                        // from the associated files table where one exists, and true asks
                        // AlterTable to swap the new table in.
                        if (MigrateAwsSentTable_Version_0(conn, tran, origTableName, tmpTableName) > 0)
                        {
                            // An index of -1 means no associated folder; the patch is then skipped
                            // and migrated rows keep a NULL ParentGuid and an ImageType of -1.
                            var fileTableIndex = tables.GetAssociatedFolderIndex(SchemaUtils.GetTableIndex(origTableName));
                            if (fileTableIndex != -1)
                            {
                                var fileTable = $"w{fileTableIndex}Files";
                                PatchAwsSentTable_Version_0(conn, tran, tmpTableName, fileTable);
                            }

                            return true;
                        }

                        // When no rows were copied, the original is dropped here and false tells
                        // AlterTable not to rename anything.
                        ExecuteSimpleNonQuery(conn, tran, $"DROP TABLE {origTableName}");
                        return false;
                    });
            }

            // Remote tables follow the same pattern but need no patch step.
            var awsRemoteTables = allTables.Where(name => name.StartsWith("aws") && name.EndsWith("Remote"));
            foreach (var awsRemoteTable in awsRemoteTables)
            {
                AlterTable(conn, tran, awsRemoteTable,
                    (origTableName, tmpTableName) =>
                    {
                        if (MigrateRemoteTable_Version_0(conn, tran, origTableName, tmpTableName) == 0)
                        {
                            ExecuteSimpleNonQuery(conn, tran, $"DROP TABLE {origTableName}");
                            return false;
                        }

                        return true;
                    });
            }

            LogUt.WriteDetail(this, true, "Database sizes: {0}", GetSizes(conn));
        }

        /// <summary>
        /// copyAction receives the original and temporary table names and returns whether data was
        /// moved into the temporary table.
        /// </summary>
        private void AlterTable(DbConnection conn, DbTransaction tran, string table, Func<string, string, bool> copyAction)
        {
            // The temporary name is the original plus "_temp", for example "aws3Sent" becomes
            // "aws3Sent_temp".
            var tmp = table + "_temp";
            var dataMigrated = false;
            try
            {
                dataMigrated = copyAction(table, tmp);
            }
            catch (Exception)
            {
                // A failed copy removes the partly built temporary table, then throw; rethrows
                // with the original stack trace.
                ExecuteSimpleNonQuery(conn, tran, $"DROP TABLE IF EXISTS {tmp}");
                throw;
            }

            // The swap happens only when the copy reports success and the temporary table really
            // exists.
            if (!dataMigrated || !TableExists(tmp, null, conn, tran))
                return;

            // The original has to be dropped before the rename, because the temporary table cannot
            // take a name that is still in use.
            ExecuteSimpleNonQuery(conn, tran, $"DROP TABLE {table}");
            ExecuteSimpleNonQuery(conn, tran, $"ALTER TABLE {tmp} RENAME TO {table}");
        }

        /// <summary>
        /// Copies the three old remote columns and fills the two new columns with constants,
        /// returning the number of rows migrated.
        /// </summary>
        private int MigrateRemoteTable_Version_0(DbConnection conn, DbTransaction tran, string tableName, string dstTableName)
        {
            var columns = new List<DBParam>
            {
                new DBParam{Name = "@Name", Type = DbType.String},
                new DBParam{Name = "@FileSize", Type = DbType.Double},
                new DBParam{Name = "@Sync", Type = DbType.DateTime},

                new DBParam{Name = "@VersionId", Type = DbType.String, Flags = DBParamFlags.DstPresent},
                new DBParam{Name = "@ETag", Type = DbType.String, Flags = DBParamFlags.DstPresent}
            };

            // The same instance and connection act as both source and destination: reads run with
            // no transaction, and writes run in tran into the temporary table defined by
            // awsRemoteTableDef.
            return DatabaseMigration.MigrateTable(this, conn, tableName, null, this, conn, tran, dstTableName, columns, Strings.awsRemoteTableDef,
                    (@params, val) =>
                    {
                        // The first three parameters take the source row's values in order: Name,
                        // FileSize, Sync.
                        @params[0].Value = val[0];
                        @params[1].Value = val[1];
                        @params[2].Value = val[2];

                        // map key is an empty and specially interpreted string
                        @params[3].Value = string.Empty;
                        // VersionId must be non-null because awsRemoteTableDef declares it NOT
                        // NULL and part of the primary key; ETag has no source value and stays
                        // NULL.
                        @params[4].Value = DBNull.Value;
                        return true;
                    });
        }

        /// <summary>
        /// Fills ParentGuid and ImageType of migrated sent rows from the files table row with the
        /// same Name.
        /// </summary>
        private void PatchAwsSentTable_Version_0(DbConnection sqliteConn, DbTransaction tran, string tableName, string filesTableName)
        {
            // This is SQLite's UPDATE … FROM join form; rows with no matching Name keep their
            // migrated values.
            const string cmdText =
                @"UPDATE {0} SET ParentGuid = f.ParentGuid, ImageType = f.ImageType FROM {1} f WHERE {0}.Name = f.Name";

            // Table names are formatted into the text because identifiers cannot be bound as
            // parameters.
            var safeCmdText = string.Format(cmdText, tableName, filesTableName);

            using (var cmd = Command(safeCmdText, sqliteConn))
            {
                Execute(cmd, null, tableName, "0->1: patching ParentGuid and ImageType fields", tran);
            }
        }

        /// <summary>
        /// Maps the ten columns of the old sent layout onto the fifteen columns of awsSentTableDef.
        /// </summary>
        private int MigrateAwsSentTable_Version_0(DbConnection conn, DbTransaction tran, string tableName, string dstTableName)
        {
            var columns = new List<DBParam>
            {
                new DBParam{Name = "@Name", Type = DbType.String},
                new DBParam{Name = "@CreateTime", Type = DbType.DateTime},
                new DBParam{Name = "@FileGuid", Type = DbType.Guid},
                new DBParam{Name = "@ParentGuid", Type = DbType.Guid, Flags = DBParamFlags.DstPresent},
                new DBParam{Name = "@SetGuid", Type = DbType.Guid},
                new DBParam{Name = "@ImageType", Type = DbType.Int32, Flags = DBParamFlags.DstPresent},
                new DBParam{Name = "@FileSize", Type = DbType.Double},
                new DBParam{Name = "@StartSend", Type = DbType.Date},
                new DBParam{Name = "@Sent", Type = DbType.Date},
                new DBParam{Name = "@BytesSent", Type = DbType.Double},
                new DBParam{Name = "@Sync", Type = DbType.DateTime},
                new DBParam{Name = "@SrcDeleted", Type = DbType.DateTime},

                new DBParam{Name = "@VersionId", Type = DbType.String, Flags = DBParamFlags.DstPresent},
                new DBParam{Name = "@RetainUntil", Type = DbType.DateTime, Flags = DBParamFlags.DstPresent},
                new DBParam{Name = "@ETag", Type = DbType.String, Flags = DBParamFlags.DstPresent}
            };

            return DatabaseMigration.MigrateTable(this, conn, tableName, null, this, conn, tran, dstTableName, columns, Strings.awsSentTableDef,
                    (@params, val) =>
                    {
                        // val[0] to val[2] are Name, CreateTime and FileGuid, following the column
                        // order of sentTableDef.
                        @params[0].Value = val[0];
                        @params[1].Value = val[1];
                        @params[2].Value = val[2];

                        // The old layout has no ParentGuid; it stays NULL unless
                        // PatchAwsSentTable_Version_0 fills it later, and SetGuid comes from
                        // val[3].
                        @params[3].Value = DBNull.Value;
                        @params[4].Value = val[3];

                        // image type is set to -1 which really means that it is unknown. 
                        @params[5].Value = -1;
                        // val[4] to val[9] carry FileSize, StartSend, Sent, BytesSent, Sync and
                        // SrcDeleted, in the order sentTableDef declares them.
                        @params[6].Value = val[4];
                        @params[7].Value = val[5];
                        @params[8].Value = val[6];
                        @params[9].Value = val[7];
                        @params[10].Value = val[8];
                        @params[11].Value = val[9];

                        // VersionId, RetainUntil and ETag have no counterpart in the old layout.
                        @params[12].Value = DBNull.Value;
                        @params[13].Value = DBNull.Value;
                        @params[14].Value = DBNull.Value;
                        return true;
                    });
        }

        public override string GetString(Strings s)
        {
            switch (s)
            {
                case Strings.checkForTable:
                    // The table name is inserted inside a string literal here, not as an
                    // identifier.
                    return "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='{0}'";
                case Strings.mapTableDef:
                    // INTEGER PRIMARY KEY makes Id an alias of the rowid, so it is assigned
                    // automatically when an insert leaves it out.
                    return "Path String NOT NULL, Id INTEGER PRIMARY KEY, UNIQUE(Path)";
                case Strings.wFilesDef:
                    // Current files layout; it differs from wFilesDef_0 only by the trailing
                    // CreationTimeSourceLocal column added by UpgradeVersion_1.
                    return
                        "Id INTEGER PRIMARY KEY, Name String NOT NULL, FileGuid Guid NOT NULL, ParentGuid Guid NOT NULL, SetGuid Guid NOT NULL, SnapshotGuid Guid, Flags Int DEFAULT 0 NOT NULL, SyncTime DateTime NOT NULL, CreateTime DateTime NOT NULL, ImageType Int NOT NULL, LastInSpanSet Bit NOT NULL, FileSize Double NOT NULL, Marked Int DEFAULT 0 NOT NULL, LastVerified DateTime, MD5 String(32), VerifyStatus SmallInt DEFAULT 0 NOT NULL, VerifyFailed DateTime, CreationTimeSourceLocal DateTime, UNIQUE(Name, FileGuid)";
                case Strings.wFilesDef_0:
                    return
                        "Id INTEGER PRIMARY KEY, Name String NOT NULL, FileGuid Guid NOT NULL, ParentGuid Guid NOT NULL, SetGuid Guid NOT NULL, SnapshotGuid Guid, Flags Int DEFAULT 0 NOT NULL, SyncTime DateTime NOT NULL, CreateTime DateTime NOT NULL, ImageType Int NOT NULL, LastInSpanSet Bit NOT NULL, FileSize Double NOT NULL, Marked Int DEFAULT 0 NOT NULL, LastVerified DateTime, MD5 String(32), VerifyStatus SmallInt DEFAULT 0 NOT NULL, VerifyFailed DateTime, UNIQUE(Name, FileGuid)";
                case Strings.imageSetDef:
                    return
                        "Id INTEGER PRIMARY KEY, Machine String(32), Volume Byte, BaseName String, SetGuid Guid NOT NULL, Images Int DEFAULT 0 NOT NULL, LatestCreateTime DateTime NOT NULL, SyncTime DateTime NOT NULL";
                case Strings.queueTableDef:
                    return
                        "Name String Primary Key NOT NULL, CreateTime DateTime NOT NULL, FileGuid Guid NOT NULL, ParentGuid Guid NOT NULL, SetGuid Guid NOT NULL, FileSize Double NOT NULL";
                case Strings.sentTableDef:
                    return
                        "Name String Primary Key NOT NULL, CreateTime DateTime, FileGuid Guid, SetGuid Guid, FileSize Double NOT NULL, StartSend DateTime, Sent DateTime, BytesSent Double NOT NULL, Sync DateTime, SrcDeleted DateTime";
                case Strings.awsSentTableDef:
                    return
                        "Name String Primary Key NOT NULL, CreateTime DateTime, FileGuid Guid, ParentGuid Guid, SetGuid Guid, ImageType Int Default -1, FileSize Double NOT NULL, StartSend DateTime, Sent DateTime, BytesSent Double NOT NULL, Sync DateTime, SrcDeleted DateTime, VersionId String, RetainUntil DateTime, ETag String";
                case Strings.remoteTableDef:
                    return "Name String Primary Key NOT NULL, FileSize Double NOT NULL, Sync DateTime NOT NULL";
                case Strings.awsRemoteTableDef:
                    // The composite key lets one Name hold several rows, one per VersionId;
                    // migrated rows use the '' default.
                    return "Name String NOT NULL, FileSize Double NOT NULL, Sync DateTime NOT NULL, VersionId TEXT NOT NULL DEFAULT '', ETag String, PRIMARY KEY (Name, VersionId)";
                case Strings.partsTableDef:
                    // PartNumber defaults to 1, and each (Name, PartNumber) pair can appear only
                    // once.
                    return
                        "Name String NOT NULL, PartNumber Int DEFAULT 1 NOT NULL, Md5 BINARY(16), Sha256 BINARY(32), BytesSent Double, PRIMARY KEY (Name, PartNumber)";
                case Strings.advVerifyTableDef:
                    return
                        "Name String NOT NULL, Type Int NOT NULL, VerifiedTime DateTime NOT NULL, Status Int NOT NULL, Comment TEXT, PRIMARY KEY (Name, Type)";
                case Strings.selectMapEntry:
                    return "SELECT Id, Path FROM {0}";
                case Strings.selectMapIndex:
                    return "SELECT Id FROM {0} WHERE path='{1}'";
                case Strings.selectFileEntryId:
                    return "SELECT Id FROM {0} WHERE Name=?";
                case Strings.selectRemoveEntries:
                    return "SELECT Name, ImageType, Id FROM {0} WHERE SyncTime<? ORDER BY CreateTime ASC";
                case Strings.selectCountOfReferencedFiles:
                    return
                        "SELECT 1 FROM {0} WHERE CreationTimeSourceLocal >= ? AND CreationTimeSourceLocal < ? LIMIT 1";
                case Strings.selectDeleteEntry:
                    return "SELECT Id, SetGuid FROM {0} WHERE Name=?";
                case Strings.selectFilesCollapsed:
                    return "SELECT Name, Id, CreateTime, CreationTimeSourceLocal FROM {0} WHERE SetGuid=? AND Marked<0";
                case Strings.enforceKeepPolicy:
                    // A self-join: a row's Marked value holds the Id of another row in the same
                    // table, w2, which must be of a higher type, verified, and older than the
                    // bound time.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime, w1.CreationTimeSourceLocal FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType={1} AND w2.ImageType>{1} AND w2.CreateTime<? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";
                case Strings.enforceCDCWKeepPolicy:
                    // Same join as enforceKeepPolicy but accepts w1 types up to {1} and a w2
                    // CreateTime equal to the bound time.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime, w1.CreationTimeSourceLocal FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType<={1} AND w2.ImageType>{1} AND w2.CreateTime<=? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";
                case Strings.enforceCMKeepPolicy:
                    // Same join again, but keeps w1 types of {1} and above with a strict time
                    // bound.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime, w1.CreationTimeSourceLocal FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType>={1} AND w2.ImageType>{1} AND w2.CreateTime<? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";
                case Strings.nextFileInChain:
                    return "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND ImageType>0 AND Marked=0 ORDER BY CreateTime DESC, ImageType DESC";
                case Strings.finalizeHSR:
                    // (Flags / 8) % 8 extracts bits 3 to 5 of Flags as a value from 0 to 7, and
                    // rows where it equals 5 are excluded. For example, Flags 42 gives 42/8 = 5
                    // and 5 % 8 = 5, so that row is skipped.
                    return "SELECT Name FROM {0} WHERE CreateTime=? AND SetGuid=? AND ImageType<=? AND (Flags / 8) % 8 <> 5 ORDER BY ImageType DESC";
                case Strings.finalHSRFile1:
                    return "SELECT Name, FileGuid, ParentGuid FROM {0} WHERE ImageType>0 AND Name LIKE '%.spi' AND SetGuid=? AND (Flags / 8) % 8 <> 5 ORDER BY CreateTime DESC, ImageType ASC LIMIT 1";
                case Strings.finalHSRFile2:
                    return "SELECT Name, FileGuid, ParentGuid FROM {0} WHERE Name LIKE '%.spi' AND SetGuid=? AND FileGuid=? AND ImageType>0 AND (Flags / 8) % 8 <> 5 ORDER BY ImageType ASC LIMIT 1";
                case Strings.nextHSRFile1:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND (Flags / 8) % 8 <> 5 ORDER BY CreateTime DESC";
                case Strings.nextHSRFile2:
                    return "SELECT Name, FileGuid, FileSize, CreateTime FROM {0} WHERE SetGuid=? AND ParentGuid IN (SELECT FileGuid FROM {1} WHERE Name='{2}') AND CreateTime<=? LIMIT 1";
                case Strings.nextHSRFile3:
                    return "SELECT Name, FileGuid, FileSize, CreateTime FROM {0} WHERE Name LIKE '%.spf' AND SetGuid=? AND (Flags / 8) % 8 <> 5";
                case Strings.nextHSRFile4:
                    return "SELECT Name, FileGuid, FileSize, CreateTime FROM {0} WHERE Name LIKE '%.spi' AND SetGuid=? AND ImageType>0 AND ParentGuid IN (SELECT FileGuid FROM {1} WHERE Name='{2}') AND CreateTime<=? AND (Flags / 8) % 8 <> 5 ORDER BY CreateTime DESC, ImageType DESC LIMIT 1";
                case Strings.dailyCollapse:
                    // AND binds tighter than OR, so the type test reads (Marked=0 AND ImageType=1)
                    // OR (Marked>=0 AND ImageType>1). The Name LIKE '{1}' branch lets one named
                    // file through the Flags filter.
                    return "SELECT * FROM {0} WHERE SetGuid=? AND (Marked=0 AND ImageType=1 OR Marked>=0 AND ImageType>1) AND CreateTime>=? AND CreateTime<? AND Name LIKE '%.spi' AND ((Flags / 8) % 8 <> 5 OR Name LIKE '{1}') ORDER BY CreateTime DESC, ImageType DESC";
                case Strings.otherCollapse:
                    return "SELECT * FROM {0} WHERE SetGuid=? AND Marked>=0 AND CreateTime<? AND ImageType>=? AND Name LIKE '%.spi' AND ((Flags / 8) % 8 <> 5 OR Name LIKE '{1}') ORDER BY CreateTime DESC, ImageType DESC";
                case Strings.oldestCollapsePriorToPolicyTime:
                    return "SELECT Name, FileGuid, CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} AND Marked=0 AND CreateTime<? AND CreateTime>? ORDER BY CreateTime ASC LIMIT 1";
                case Strings.dependentFiles:
                    // Counts unmarked children of the named files that are newer than the bound
                    // time or carry the Flags value 5 in bits 3 to 5; {1} is a caller-built list
                    // of names.
                    return "SELECT COUNT(*) FROM {0} WHERE Marked=0 AND (CreateTime>? OR (Flags / 8) % 8 = 5) AND ParentGuid IN (SELECT FileGuid FROM {0} WHERE Name IN ({1}))";
                case Strings.targetNextFile:
                    // Picks a row whose parent is not in the table, the oldest first. Ties on time
                    // sort by name length and then by name, so "x9.spi" (6 characters) comes
                    // before "x10.spi" (7).
                    return "SELECT Name, FileGuid, ParentGuid, FileSize, CreateTime, SetGuid FROM {0} WHERE ParentGuid NOT IN (SELECT FileGuid FROM {0}) ORDER BY CreateTime, LENGTH(Name), Name LIMIT 1";
                case Strings.targetNextFileChain:
                    return "SELECT Name, FileGuid, ParentGuid, FileSize, CreateTime, SetGuid FROM {0} WHERE SetGuid=? AND ParentGuid NOT IN (SELECT FileGuid FROM {0}) ORDER BY CreateTime, LENGTH(Name), Name LIMIT 1";
                case Strings.insertToQueueUsingSent:
                    // The LEFT JOIN with s.Name IS NULL keeps only files that have no row in the
                    // sent table; {3} is a caller-supplied list of image types.
                    return "INSERT INTO {0} SELECT w.Name, w.CreateTime, w.FileGuid, w.ParentGuid, w.SetGuid, w.FileSize FROM {1} w LEFT JOIN {2} s ON w.Name=s.Name WHERE s.Name IS NULL AND w.SetGuid=? AND w.ImageType IN ({3}) AND w.VerifyStatus>=0 AND (Flags / 8) % 8 <> 5";
                case Strings.insertToQueueWithoutSent:
                    return "INSERT INTO {0} SELECT Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} w WHERE SetGuid=? AND ImageType IN ({2}) AND VerifyStatus>=0 AND (Flags / 8) % 8 <> 5";
                case Strings.insertToQueueSubChain:
                    return "INSERT INTO {0} SELECT Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} WHERE SetGuid=? AND FileGuid=? AND ImageType>? AND Name NOT IN (SELECT Name FROM {2}) AND (Flags / 8) % 8 <> 5 ORDER BY ImageType DESC LIMIT 1";
                case Strings.insertIntoPartsTable:
                    // {1}{2} are optional extra column names and {3}{4} their matching value
                    // markers, supplied in pairs by the caller.
                    return
                        "INSERT INTO {0} (Name, PartNumber, BytesSent{1}{2}) VALUES (@Name, @PartNumber, @BytesSent{3}{4})";
                case Strings.insertIntoFileTable:
                    return
                        "INSERT INTO {0} (Name,SyncTime,CreateTime,FileGuid,ParentGuid,SetGuid,SnapshotGuid,Flags,ImageType,LastInSpanSet,FileSize,VerifyStatus,CreationTimeSourceLocal) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?)";
                case Strings.insertIntoFileTableOverloaded:
                    // {1} and {2} insert an optional column and its ? marker together, so the
                    // number of markers stays equal to the number of columns.
                    return
                        "INSERT INTO {0} (Name,FileGuid,ParentGuid,SetGuid,SyncTime,CreateTime,ImageType,LastInSpanSet,FileSize,Marked,Flags,VerifyStatus{1},CreationTimeSourceLocal) VALUES (?,?,?,?,?,?,?,?,?,?,?,?{2},?)";
                case Strings.insertIntoHashTable:
                    return "INSERT INTO {0} (Name, Hash) VALUES (?,?)";
                case Strings.insertIntoQueueTable:
                    return "INSERT INTO {0} (Name, FileGuid, ParentGuid, SetGuid, CreateTime, FileSize) VALUES(?,?,?,?,?,?)";
                case Strings.insertIntoQueueTableBasedOnConditions:
                    return "INSERT INTO {0} SELECT Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} WHERE Name=? AND SetGuid=? AND FileGuid=?";
                case Strings.insertIntoSetTable:
                    return
                        "INSERT INTO {0} (Machine,Volume,BaseName,SetGuid,Images,LatestCreateTime,SyncTime) VALUES (?,?,?,?,?,?,?)";
                case Strings.insertIntoRemoteTable:
                    return "INSERT INTO {0} (Name,FileSize,Sync) VALUES (?,?,?)";
                case Strings.insertIntoAWSRemoteTable:
                    return "INSERT INTO {0} (Name,FileSize,Sync,VersionId,ETag) VALUES (?,?,?,?,?)";
                case Strings.insertIntoSentTable:
                    return
                        "INSERT INTO {0} (Name,CreateTime,FileGuid,SetGuid,FileSize,BytesSent,Sync) VALUES (?,?,?,?,?,?,?)";
                case Strings.insertIntoAWSSentTable:
                    return
                        "INSERT INTO {0} (Name,CreateTime,FileGuid,ParentGuid,SetGuid,ImageType,FileSize,BytesSent,Sync,VersionId,RetainUntil,ETag) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)";
                case Strings.insertIntoSentTableOverloaded:
                    return
                        "INSERT INTO {0} (Name,FileGuid,FileSize,CreateTime,SetGuid,BytesSent,Sync,StartSend,Sent) VALUES (?,?,?,?,?,?,?,?,?)";
                case Strings.insertIntoAWSSentTableOverloaded:
                    return
                        "INSERT INTO {0} (Name,FileGuid,ParentGuid,FileSize,CreateTime,SetGuid,ImageType,BytesSent,Sync,StartSend,Sent,VersionId,RetainUntil,ETag) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
                case Strings.insertIntoAdvVerifyTable:
                    return "INSERT INTO {0} (Name, Type, VerifiedTime, Status) VALUES (?,?,?,?)";
                case Strings.insertIntoAdvVerifyTableOverloaded:
                    return "INSERT INTO {0} (Name, Type, VerifiedTime, Status, Comment) VALUES (?,?,?,?,?)";
                case Strings.deleteFromAWSPartsTableByName:
                    // The name is inserted inside quotes by the caller rather than bound as a
                    // parameter.
                    return "DELETE FROM {0} WHERE Name = '{1}'";
                case Strings.deleteFromTableWithoutCondition:
                    return "DELETE FROM {0}";
                case Strings.deleteFromTableByName:
                    return "DELETE FROM {0} WHERE Name=?";
                case Strings.deleteFromTableByNames:
                    return "DELETE FROM {0} WHERE Name IN ({1})";
                case Strings.deleteFromSentTableWithConditions:
                    return "DELETE FROM {0} WHERE Name=? AND FileGuid=? AND SrcDeleted IS NOT NULL";
                case Strings.deleteFromQueueTableByParentGuid:
                    return "DELETE FROM {0} WHERE ParentGuid=?";
                case Strings.deleteFromTableBySyncTime:
                    return "DELETE FROM {0} WHERE SyncTime<?";
                case Strings.deleteFromSentTableBySyncTime:
                    return "DELETE FROM {0} WHERE Sync<?";
                case Strings.deleteFromPathTable:
                    return "DELETE FROM {0} WHERE Path=?";
                case Strings.removeRecordsFromAdvVerifyTable:
                    return "DELETE FROM {0} WHERE Name IN (SELECT Name FROM {1} WHERE SyncTime<?)";
                case Strings.deleteChain:
                    return "DELETE FROM {0} WHERE SetGuid=?";
                case Strings.cloudGetNextFileInChain:
                    return
                        "SELECT Name, FileGuid, ImageType, FileSize, CreateTime, Flags FROM {0} WHERE ParentGuid=? ORDER BY ImageType DESC";
                case Strings.cloudGetNextSentFileInChain:
                    return "SELECT s.Name, s.FileGuid FROM {0} f INNER JOIN {1} s ON f.FileGuid = s.FileGuid WHERE f.ParentGuid=? AND f.SetGuid=? LIMIT 1";
                case Strings.cloudSelectCreateTime:
                    return "SELECT CreateTime FROM {0} WHERE FileGuid=? AND SetGuid=? LIMIT 1";
                case Strings.cloudSelectNewestVerifiedCreateTime:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType<>1 AND VerifyStatus=1 ORDER BY CreateTime DESC LIMIT 1";
                case Strings.cloudSelectNewestGuid:
                    return "SELECT FileGuid FROM {0} WHERE SetGuid=? ORDER BY CreateTime DESC LIMIT 1";
                case Strings.selectPartsHash:
                    return "SELECT Name, PartNumber, Hash FROM {0} WHERE Hash IS NOT NULL";
                case Strings.replicationRecentRecordsBySet:
                    // For each SetGuid, returns the row(s) whose Sent equals that set's latest
                    // Sent value; two rows that share that time both appear. The machine comes
                    // from the set table when a matching row exists.
                    return "SELECT c.Machine, s.Name, s.FileSize, s.CreateTime, s.StartSend, s.Sent, s.SetGuid, s.FileGuid FROM ({0} s INNER JOIN (SELECT SetGuid, MAX({0}.Sent) AS Sent FROM {0} WHERE SetGuid IS NOT NULL AND Sent IS NOT NULL AND StartSend IS NOT NULL GROUP BY SetGuid) s1 ON (s.SetGuid=s1.SetGuid  AND s.Sent=s1.Sent)) LEFT OUTER JOIN {1} c ON (s.SetGuid=c.SetGuid)";
                case Strings.replicationHasZeroDate:
                    return "SELECT 1 FROM {0} WHERE Sent IS NULL LIMIT 1";
                case Strings.replicationFixZeroDate:
                    // Rows never marked as sent take StartSend as their Sent time and count as
                    // fully sent.
                    return "UPDATE {0} SET Sent = StartSend, BytesSent = FileSize WHERE Sent IS NULL";
                case Strings.replicationHistory:
                    return "SELECT c.Machine, s.Name, s.FileSize, s.CreateTime, s.StartSend, s.Sent, s.SetGuid, s.FileGuid FROM {0} s LEFT OUTER JOIN {1} c ON (s.SetGuid=c.SetGuid) {2} ORDER BY s.Sent ASC";
                case Strings.selectPartsColumns:
                    return "SELECT PartNumber, Md5, Sha256, BytesSent from {0} WHERE Name = '{1}'";
                case Strings.selectTopFileByMonthlyOrRollingFile:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND CreateTime<=? AND ImageType>? ORDER BY CreateTime DESC LIMIT 1";
                case Strings.selectNewestIncrementalImage:
                    // The LEFT JOIN keeps sent rows with no files-table match, since
                    // f.LastInSpanSet is then NULL.
                    return "SELECT s.CreateTime FROM {0} s LEFT JOIN {1} f ON f.Name=s.Name WHERE s.SetGuid=? AND s.ImageType>0 AND (f.LastInSpanSet IS NULL OR f.LastInSpanSet<>0) ORDER BY s.CreateTime DESC LIMIT 1";
                case Strings.selectNewestImageByType:
                    return "SELECT s.CreateTime FROM {0} s LEFT JOIN {1} f ON f.Name=s.Name WHERE s.SetGuid=? AND s.ImageType=? AND (f.LastInSpanSet IS NULL OR f.LastInSpanSet<>0) ORDER BY s.CreateTime DESC LIMIT 1";
                case Strings.selectDistinctNameFromPartsTable:
                    return "SELECT DISTINCT Name FROM {0} WHERE Name IS NOT NULL";
                case Strings.fileDetailsQuery:
                    return "SELECT ParentGuid, Name, VerifyStatus FROM {0} WHERE SetGuid=? AND FileGuid=? AND Marked=? ORDER BY ImageType DESC LIMIT 1";
                case Strings.getFileVefiryStatus:
                    return "SELECT VerifyStatus FROM {0} WHERE Name=?";
                case Strings.getFileCountBasedOnType:
                    return "SELECT COUNT(*) FROM {0} WHERE FileGuid=(SELECT FileGuid FROM {0} WHERE Name='{1}') AND ImageType=?";
                case Strings.getFileCountBasedOnSetAndTime:
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND CreateTime>?";
                case Strings.getMarkedFileBasedOnFileAndType:
                    return "SELECT Marked FROM {0} WHERE Marked>0 AND SetGuid=? AND FileGuid=? AND ImageType=1";
                case Strings.getImageForAdvVerification:
                    // The inner query picks the single newest .spi or .spf image, and the outer
                    // LEFT JOIN keeps it when it has no verify record or one of the requested
                    // type.
                    return "SELECT f.Name, f.ParentGuid, f.ImageType, f.CreateTime, v.Status FROM {0} f INNER JOIN (SELECT Name FROM {0} WHERE SetGuid=? AND ImageType>=? AND (Name LIKE '%.spi' OR Name LIKE '%.spf') ORDER BY CreateTime DESC, ImageType ASC LIMIT 1) f1 ON f1.Name=f.Name LEFT JOIN {1} v ON f.Name=v.Name WHERE v.Name IS NULL OR v.Type=?";
                case Strings.getIntradailyImageCountInOneDay:
                    return "SELECT COUNT(*) FROM {0} WHERE ImageType>1 AND CreateTime>=? AND CreateTime<?";
                case Strings.getVerifiedImageCountInOneDay:
                    return "SELECT COUNT(*) FROM {0} WHERE LastVerified>=? AND LastVerified<?";
                case Strings.getSumOfFileSizes:
                    return "SELECT SUM(FileSize) FROM {0}";
                case Strings.getBaseImageFileCountInOneDay:
                    return "SELECT COUNT(*) FROM {0} WHERE ImageType<=1 AND CreateTime>=? AND CreateTime<?";
                case Strings.getFileCount:
                    return "SELECT COUNT(*) FROM {0}";
                case Strings.getFileCountByName:
                    return "SELECT COUNT(*) FROM {0} WHERE Name=?";
                case Strings.getFileCountByNameAndGuid:
                    return "SELECT COUNT(*) FROM {0} WHERE Name=? AND FileGuid=?";
                case Strings.getFileCountByFileGuid:
                    return "SELECT COUNT(*) FROM {0} WHERE FileGuid=?";
                case Strings.getFinalizedFileCountHSR:
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND CreateTime>=? AND CreateTime<? AND ImageType<=?";
                case Strings.getLatestCreateTimeBySetGuidAndImageTypeHSR:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND CreateTime>=? AND ImageType<=? ORDER BY CreateTime DESC";
                case Strings.getFileDetailsBySetGuidAndDateRangeHSR:
                    return "SELECT CreateTime, FileGuid, SnapshotGuid, VerifyStatus, Flags FROM {0} WHERE SetGuid=? AND CreateTime>=? AND CreateTime<? AND ImageType<=? ORDER BY CreateTime";
                case Strings.getLatestFileDetailsBySetGuidAndImageTypeHSR:
                    return "SELECT CreateTime, FileGuid, SnapshotGuid, VerifyStatus, Flags FROM {0} WHERE SetGuid=? AND ImageType<=? ORDER BY CreateTime DESC";
                case Strings.getFileDetailsBySetGuidAndNameHSR:
                    return "SELECT Name, FileGuid, FileSize, CreateTime FROM {0} WHERE SetGuid=? AND Name=?";
                case Strings.getFileDetailsFromTableHSR:
                    return "SELECT Name, FileGuid, ParentGuid FROM {0}";
                case Strings.getFileCreateTimeByNameHSR:
                    return "SELECT CreateTime FROM {0} WHERE Name=?";
                case Strings.getFileGuidAndCreationTimeByNameInHSRorTarget:
                    return "SELECT FileGuid, CreateTime FROM {0} WHERE Name=?";
                case Strings.getFileCountBySetGuid:
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=?";
                case Strings.getFileCountNotMarkedForCleanup:
                    return "SELECT COUNT(*) FROM {0} WHERE Marked=?";
                case Strings.getSentFileCountInOneDay:
                    return "SELECT COUNT(*) FROM {0} WHERE Sent>=? AND Sent<?";
                case Strings.getCreateTimeBySetImgTypeAndMarked:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} AND Marked=0 AND CreateTime<? ORDER BY CreateTime DESC";
                case Strings.getCreateTimeBySetAndImageType:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} ORDER BY CreateTime DESC";
                case Strings.getOrderedFilesByCreationTime:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType=1 AND Marked=0 AND CreateTime>=? ORDER BY CreateTime ASC";
                case Strings.getFileDetailsOrderedByVerifyFailed:
                    return "SELECT Name, FileGuid, LastVerified, VerifyFailed FROM {0} WHERE VerifyFailed IS NOT NULL AND VerifyStatus<0 ORDER BY VerifyFailed DESC";
                case Strings.selectAllFromTable:
                    return "SELECT * FROM {0}";
                case Strings.getFileNameFromTable:
                    return "SELECT Name from {0}";
                case Strings.getFileNameByPatternOnName:
                    return "SELECT Name FROM {0} WHERE Name LIKE ?";
                case Strings.getLatestVerifiedName:
                    return "SELECT Name FROM {0} WHERE LastVerified IS NOT NULL ORDER BY LastVerified DESC LIMIT 1";
                case Strings.getVerificationDetailsByName:
                    return "SELECT LastVerified, VerifyFailed, VerifyStatus FROM {0} WHERE Name='{1}'";
                case Strings.getLatestVerifiedDate:
                    return "SELECT LastVerified FROM {0} WHERE LastVerified IS NOT NULL ORDER BY LastVerified DESC LIMIT 1";
                case Strings.getFilesWithVerifyStatusAndLastVerified:
                    return
                        "SELECT Name, LastInSpanSet, MD5, VerifyStatus FROM {0} WHERE SetGuid=? AND Marked>=0 AND (VerifyStatus<0 OR (VerifyStatus=1 AND LastVerified<?)) ORDER BY CreateTime ASC";
                case Strings.allFileColumnsBySetGuidAndFileGuid:
                    return "SELECT {0} FROM {1} WHERE Marked>=0 AND SetGuid=? AND FileGuid=?";
                case Strings.fileNamesBySetAndParentGuid:
                    return
                        "SELECT Name FROM {0} WHERE SetGuid=? AND ParentGuid=? AND Marked>=0 ORDER BY ImageType DESC, Name";
                case Strings.fileNameGuidSizeBySrcDeleted:
                    return
                        "SELECT Name, FileGuid, FileSize FROM {0} WHERE SrcDeleted IS NOT NULL ORDER BY SrcDeleted ASC LIMIT 1";
                case Strings.fileTypeAndLastInSpanSetForVerifiedFile:
                    return
                        "SELECT ImageType, LastInSpanSet FROM {0} WHERE Name=? AND FileGuid=? AND VerifyStatus>0 AND LastVerified IS NOT NULL";
                case Strings.fileCountWithMatchingSetGuidAndImageType:
                    return
                        "SELECT COUNT(*) FROM {0} w INNER JOIN {1} s ON w.Name = s.Name WHERE w.FileGuid=s.FileGuid AND w.SetGuid=? AND w.ImageType>=? AND w.CreateTime>?";
                case Strings.fileCountWithNoActivityInDateRange:
                    return "SELECT COUNT(*) FROM {0} WHERE CreateTime>?";
                case Strings.filesCountGroupedByCreationTime:
                    return
                        "select count(*) from {0} where CreateTime = ?";
                case Strings.setDetailsWithGuidInSentTable:
                    return "SELECT SetGuid, Machine, BaseName, Volume, LatestCreateTime FROM {0} WHERE Images=0 AND SetGuid IN (SELECT DISTINCT SetGuid FROM {1})";
                case Strings.fileCountByNameAndImageType:
                    // Counts files sharing the named file's FileGuid whose type is above the
                    // number formatted into {2}.
                    return "SELECT COUNT(*) FROM {0} WHERE FileGuid IN (SELECT FileGuid FROM {0} WHERE Name='{1}') AND ImageType>{2}";
                case Strings.fileCountByNameAndLastInSet:
                    return "SELECT COUNT(*) FROM {0} WHERE Name IN ({1}) AND LastInSpanSet=0";
                case Strings.creationTimeOfLastMonthlyVerified:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType=5 AND VerifyStatus>0 AND LastVerified IS NOT NULL ORDER BY CreateTime DESC";
                case Strings.getParentGuidBySetGuid:
                    return "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND CreateTime>? AND ImageType=? AND Marked>=0 ORDER BY CreateTime ASC";
                case Strings.getFilesToCleanup:
                    return "SELECT w1.Name FROM {0} w1 INNER JOIN {0} w2 ON w1.FileGuid=w2.FileGuid WHERE w1.SetGuid=? AND w1.Marked=0 AND w2.ImageType>{1} AND w1.ImageType={1}";
                case Strings.nonVerifiedFileCount:
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND ImageType>? AND (LastVerified IS NULL OR VerifyStatus<0) AND CreateTime<?";
                case Strings.getFileCreateTimeWhenTypeIsDailyWeeklyOrAbove:
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType>{1} AND CreateTime<? ORDER BY CreateTime DESC LIMIT 1";
                case Strings.fileDetailsByTypeSetAndParentGuidWithOrderedImgType:
                    return "SELECT FileGuid, Name, CreateTime, ImageType FROM {0} WHERE ImageType>0 AND Marked=0 AND SetGuid=? AND ParentGuid=? ORDER BY ImageType ASC";
                case Strings.fileDetailsByName:
                    return "SELECT FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime, CreationTimeSourceLocal FROM {0} WHERE Name=?";
                case Strings.redundantImagesNotrequiredInSnapshot:
                    return "SELECT FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime, CreationTimeSourceLocal, Name FROM {0} WHERE SetGuid=? AND CreateTime<=? AND Name NOT IN ({1})";
                case Strings.filesInfoByFileOrSnapshotGuid:
                    return "SELECT Name, FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime FROM {0}";
                case Strings.failedVerificationFileCount:
                    return "SELECT COUNT(*) FROM {0} WHERE VerifyStatus<0";
                case Strings.getLatestCreateTimeForImageTypeAboveBase:
                    return "SELECT CreateTime FROM {0} WHERE ImageType>1 ORDER BY CreateTime DESC LIMIT 1";
                case Strings.fileDetailsForBaseImageType:
                    return "SELECT CreateTime, FileGuid, SetGuid, SnapshotGuid, VerifyStatus FROM {0} WHERE ImageType=0 ORDER BY CreateTime DESC";
                case Strings.getFileNameForImageTypeAboveBase:
                    return "SELECT Name FROM {0} WHERE ImageType>1 ORDER BY CreateTime DESC LIMIT 1";
                case Strings.fileDetailsByCreateTimeRange:
                    return "SELECT CreateTime, FileGuid, SetGuid, SnapshotGuid, VerifyStatus, Name, FileSize, ImageType, Flags FROM {0} WHERE CreateTime>=? AND CreateTime<? ORDER BY CreateTime ASC, ImageType DESC";
                case Strings.queueFileNameByParentGuid:
                    return "SELECT Name FROM {0} WHERE ParentGuid=?";
                case Strings.sentFileCountByNameAndFileGuid:
                    return "SELECT COUNT(*) FROM {0} WHERE Name=? AND FileGuid IS NOT NULL";
                case Strings.sentFilesTimeInDescOrder:
                    return "SELECT Sent FROM {0} WHERE Sent IS NOT NULL ORDER BY Sent DESC";
                case Strings.queueFilesByOrderedCreateTime:
                    return "SELECT Name, FileSize FROM {0} ORDER BY CreateTime";
                case Strings.getLastSentFile:
                    return "SELECT Name FROM {0} WHERE Sent IS NOT NULL ORDER BY Sent DESC";
                case Strings.getFileNamesPresentInSentTable:
                    return
                        "SELECT Name FROM {0} WHERE SetGuid=? AND FileGuid=? AND ImageType>? AND Name IN (SELECT Name FROM {1}) ORDER BY ImageType DESC";
                case Strings.getNamesOfSentFilesWithSrcDeletedHasValue:
                    return "SELECT Name FROM {0} WHERE Sync<? AND SrcDeleted IS NOT NULL ORDER BY CreateTime ASC";
                case Strings.getNamesOfSentFilesInOrderByTime:
                    return "SELECT Name FROM {0} WHERE Sync<? ORDER BY CreateTime ASC";
                case Strings.getFileDetailsWithNoSourceDeleted:
                    return "SELECT q.Name, q.FileGuid, q.ParentGuid, q.FileSize, q.CreateTime, q.SetGuid FROM {0} q INNER JOIN {1} s ON q.ParentGuid = s.FileGuid WHERE s.SrcDeleted IS NULL ORDER BY q.CreateTime, q.Name";
                case Strings.getOrphanedParentGuidsFromQueue:
                    return
                        "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND FileGuid<>? AND ParentGuid NOT IN (SELECT FileGuid FROM {0}) AND ParentGuid NOT IN (SELECT FileGuid FROM {1} Where FileGuid IS NOT NULL) ORDER BY CreateTime DESC";
                case Strings.removeHashColumn:
                    return "ALTER TABLE {0} DROP COLUMN Hash";
                case Strings.addColumnsToPartsTable:
                    return "ALTER TABLE {0} ADD Md5 BINARY(16), Sha256 BINARY(32)";
                case Strings.updatePartsMd5ByNameAndPartNumber:
                    return "UPDATE {0} SET Md5=@Md5 WHERE Name='{1}' AND PartNumber={2}";
                case Strings.updateByteSentInPartsTableByFileAndPartNumber:
                    return
                        "UPDATE {0} SET BytesSent=@BytesSent{1}{2} WHERE Name='{3}' AND PartNumber={4}";
                case Strings.updateMarkedInFileTable:
                    return "UPDATE {0} SET Marked=0 WHERE Marked IN ({1})";
                case Strings.updateFileDetailsWhileSync:
                    return "UPDATE {0} SET SyncTime=?, CreateTime=?, VerifyStatus=?, CreationTimeSourceLocal=? WHERE Name=? AND FileGuid=?";
                case Strings.updateImageCountInSetTable:
                    return "UPDATE {0} SET Images=0 WHERE SetGuid=?";
                case Strings.updateSetTableDetailsBySetWhileSync:
                    return "UPDATE {0} SET Images=?, LatestCreateTime=?, SyncTime=? WHERE SetGuid=?";
                case Strings.updateImagesToZeroInSetBySyncTime:
                    return "UPDATE {0} SET Images=0 WHERE SyncTime<? AND Images>0";
                case Strings.updateFileTableMarkedToZeroBySetGuidIfNegative:
                    return "UPDATE {0} SET Marked=0 WHERE SetGuid=? AND Marked<0";
                case Strings.markRollingOrMonthlyFilesForRemoval:
                    // CURRENT_TIMESTAMP is UTC text in "YYYY-MM-DD HH:MM:SS" form. Type 4 rows
                    // need only the first time bound, while type 5 rows must also be older than
                    // the second.
                    return "UPDATE {0} SET SrcDeleted = CURRENT_TIMESTAMP WHERE SrcDeleted is NULL AND SetGuid=? AND CreateTime <=? AND (ImageType=4 OR (ImageType=5 AND CreateTime<?))";
                case Strings.markWeeklyOrDailyFilesForRemoval:
                    return "UPDATE {0} SET SrcDeleted = CURRENT_TIMESTAMP WHERE SrcDeleted is NULL AND SetGuid=? AND CreateTime <=? AND (ImageType=3 OR ImageType=2)";
                case Strings.updateVerifyFailedAndStatusByNameInFileTable:
                    return "UPDATE {0} SET VerifyFailed=?, VerifyStatus=? WHERE Name=?";
                case Strings.replaceOldWithNewFileNameInFileTable:
                    return "UPDATE {0} SET Name=? WHERE Name=?";
                case Strings.resetMarkedStatusIfGreaterThanZero:
                    return "UPDATE {0} SET Marked=0 WHERE Marked={1}";
                case Strings.updateVerificationDetailsInFileTable:
                    return "UPDATE {0} SET LastVerified=?, MD5=?, VerifyStatus=? WHERE Name=?";
                case Strings.decrementVerifyStatusWhereFailedIsNull:
                    // Lowers the status by 2 only when it is above 1, so a status of 3, as set by
                    // updateVerifyStatusBasedOnConditionsInFileTable, becomes 1.
                    return "UPDATE {0} SET VerifyStatus=VerifyStatus-2 WHERE VerifyStatus>1 AND Name=? AND VerifyFailed IS NULL";
                case Strings.updateVerifyStatusBasedOnConditionsInFileTable:
                    return "UPDATE {0} SET VerifyStatus=3 WHERE SetGuid=? AND Marked>=0 AND (VerifyStatus<0 OR (VerifyStatus=1 AND LastVerified<?))";
                case Strings.updateValuesInAdvVerifyTableByNameAndType:
                    return "UPDATE {0} SET VerifiedTime=?, Status=?, Comment=? WHERE Name=? AND Type=?";
                case Strings.updateSrcDeletedInSentTableOnCondition:
                    // The text ends at WHERE, so the caller must append a condition before
                    // executing it.
                    return "UPDATE {0} SET SrcDeleted=? WHERE";
                case Strings.updateSentTableValuesByName:
                    return "UPDATE {0} SET CreateTime=?, Sync=?, FileGuid=?, SetGuid=?, FileSize=? WHERE Name=?";
                case Strings.updateAwsSentTableValuesByName:
                    return "UPDATE {0} SET CreateTime=?, Sync=?, FileGuid=?, ParentGuid=?, SetGuid=?, ImageType=?, FileSize=?, VersionId=?, RetainUntil=?, ETag=? WHERE Name=?";
                case Strings.resetColumnsInsentTableOnConditions:
                    return "UPDATE {0} SET CreateTime=NULL, FileGuid=NULL, FileSize=0 WHERE Sync<? AND SrcDeleted IS NULL";
                case Strings.updateMarkedStatusForNamesInList:
                    return "UPDATE {0} SET Marked={1} WHERE Name IN ({2})";
                case Strings.updateAwsSentRetentionDate:
                    return "UPDATE {0} SET RetainUntil=?, Sync=? WHERE Name=?";
                case Strings.upsertAwsRemote:
                    // The conflict target is left out, so any uniqueness clash, here the (Name,
                    // VersionId) key, turns the insert into an update of Sync. The caller binds
                    // six values, and the sixth is the Sync used by that update.
                    return "INSERT INTO {0} (Name,FileSize,Sync,VersionId,ETag) VALUES (?,?,?,?,?) ON CONFLICT DO UPDATE SET Sync=?";
                case Strings.awsHasImagesToDelete:
                    // The same filter as awsFindNextImageToDelete, used as a cheap existence test:
                    // rows whose source was deleted and whose retention is unset or already past.
                    return "SELECT 1 FROM {0} WHERE SrcDeleted IS NOT NULL AND ImageType>=0 AND (RetainUntil IS NULL OR RetainUntil<?) LIMIT 1";
                case Strings.awsFindNextImageToDelete:
                    return "SELECT Name From {0} WHERE SrcDeleted IS NOT NULL AND ImageType>=0 AND (RetainUntil IS NULL OR RetainUntil<?) ORDER BY SrcDeleted ASC LIMIT 1";
                default:
                    // Any Strings value without a case here fails at run time with its name in the
                    // message.
                    throw new ApplicationException(s + " is not defined in Database.Strings");
            }
        }
    }
}
