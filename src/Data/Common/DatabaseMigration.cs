using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data.Statements;

namespace SybeVan.ImageManager.Data.Common
{
    /// <summary>
    /// Copies the OleDb database at src into the SQLite database at dst, table by table.
    /// </summary>
    public class DatabaseMigration: LogClient
    {
        public CallbackLogger Logger { private get; set; }

        private readonly string src;
        private readonly string dst;

        private OleDBInstance oledbInstance;
        private SQLiteDBInstance sqliteInstance;

        private readonly bool driveThroughRegistry;

        public DatabaseMigration(string src, string dst, bool useRegistry)
        {
            if (src == null || dst == null)
            {
                throw new ArgumentNullException("Source Path and Destination Path cannot be null");
            }
            this.src = src;
            this.dst = dst;
            driveThroughRegistry = useRegistry;
        }

        public void ExecuteMigration()
        {
            try
            {
                oledbInstance = new OleDBInstance(src);
                oledbInstance.SetLogger(Log, LoggingLevel);

                sqliteInstance = new SQLiteDBInstance(dst, Log, LoggingLevel);

                MigrationWorker();
            }
            catch (Exception ex)
            {
                // The failure is logged only when logging is enabled and is always rethrown.
                if (LoggingLevel > 0)
                {
                    LogUt.LogException(this, ex);
                }
                throw;
            }
            finally
            {
                // Both instances are dropped whether or not the migration succeeded.
                oledbInstance = null;
                sqliteInstance = null;
            }
        }

        private void MigrationWorker()
        {
            // Only a source at schema version 0 is accepted; anything else stops before the
            // destination is opened.
            var schemaVersion = oledbInstance.UserSchemaVersion;
            if (schemaVersion != 0)
            {
                throw new ApplicationException(string.Format("Unsupported source schema version: {0}", schemaVersion));
            }

            using (var sqliteConn = sqliteInstance.Connection())
            {
                var tableNames = SchemaUtils.GetSourceTables(oledbInstance, false);

                if (!tableNames.HasWatchPaths)
                {
                    LogUt.Write(this, true, "Found no tables to migrate");
                    return;
                }

                if (driveThroughRegistry)
                {
                    // Loaded only when driving through the registry; the same flag decides the
                    // schema upgrade at the end.
                    tableNames.LoadRegistryInfo();
                }

                //WatchPaths
                if (MigratePathsTable(sqliteConn, "WatchPaths", tableNames.WatchPathsIndex, tableNames.IsFolderManaged) == 0)
                {
                    // Zero migrated watch paths ends the migration before target paths, dependent
                    // tables and the schema version are written.
                    LogUt.Write(this, true, "Found no managed folders to migrate");
                    return; //nothing to migrate
                }

                //TargetPaths
                if (tableNames.HasTargetPaths)
                {
                    MigratePathsTable(sqliteConn, "TargetPaths", tableNames.TargetPathsIndex, tableNames.IsTargetManaged);
                }

                // WatchPathsIndex is filled by MigratePathsTable above, so only folders that
                // passed IsFolderManaged have their dependent tables copied; this loop has to
                // follow that call.
                foreach (var pair in tableNames.WatchPathsIndex)
                {
                    List<string> dependantTables;
                    if (!tableNames.IndexedTables.TryGetValue(pair.Value, out dependantTables))
                    {
                        continue;
                    }

                    // Dispatch is by name suffix; a dependent table matching none of them is not
                    // copied.
                    foreach (var dependent in dependantTables)
                    {
                        if (dependent.EndsWith("Sets"))
                        {
                            MigrateSetsTable(sqliteConn, dependent);
                        }
                        else if (dependent.EndsWith("Files"))
                        {
                            MigrateFilesTable(sqliteConn, dependent);
                        }
                        else if (dependent.EndsWith("Verify"))
                        {
                            MigrateVerifyTable(sqliteConn, dependent);
                        }
                    }
                }

                foreach (var pair in tableNames.TargetPathsIndex)
                {
                    List<string> dependantTables;
                    if (!tableNames.IndexedTables.TryGetValue(pair.Value, out dependantTables))
                    {
                        continue;
                    }

                    foreach (var dependent in dependantTables)
                    {
                        if (dependent.EndsWith("Sent"))
                        {
                            MigrateSentTable(sqliteConn, dependent);
                        }
                        else if (dependent.EndsWith("Remote"))
                        {
                            MigrateRemoteTable(sqliteConn, dependent);
                        }
                        else if (dependent.EndsWith("Queue"))
                        {
                            MigrateQueueTable(sqliteConn, dependent);
                        }
                        else if (dependent.EndsWith("Parts"))
                        {
                            MigratePartsTable(sqliteConn, dependent);
                        }
                    }
                }

                // The destination version is written only after every table is copied and equals
                // the source version, 0; the upgrade to the current version then runs only when
                // driving through the registry.
                sqliteInstance.SetUserSchemaVersion(sqliteConn, schemaVersion);
                if (driveThroughRegistry)
                {
                    sqliteInstance.UpgradeSchema(sqliteConn);
                }
            }
        }

        /// <summary>
        /// Each table gets its own destination transaction, so a failure leaves tables copied
        /// earlier committed. The failure is logged with the table name and rethrown.
        /// </summary>
        private int MigrateTable(DbConnection sqliteConn, string tableName, IList<DBParam> @params, Strings defStatement, Func<IList<DbParameter>, IDataRecord, bool> bindAction)
        {
            try
            {
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                int count = 0;

                sqliteConn.RunInTransaction(tran =>
                {
                    count = MigrateTable(oledbInstance, null, tableName, "SELECT * FROM {0}", sqliteInstance, sqliteConn, tran, tableName, @params, defStatement, bindAction);
                });

                stopwatch.Stop();

                LogUt.Write(this, true, "[{0}ms] {1}: Migrated {2} records", stopwatch.ElapsedMilliseconds, tableName, count);

                return count;
            }
            catch (Exception ex)
            {
                LogUt.LogException(this, ex, string.Format("Migration of {0} failed.\n", tableName));
                throw;
            }
        }

        /// <summary>
        /// Copies one source table into the destination inside dstTran. srcSelectStatementFmt takes
        /// the table name as {0}; when empty, the select is built from the parameter list. The
        /// source is read lazily through its own connection and transaction, which stay open for
        /// the whole copy.
        /// </summary>
        internal static int MigrateTable(DatabaseInstance srcDb, DbConnection srcConn, string srcTableName, string srcSelectStatementFmt, DatabaseInstance dstDb, DbConnection dstConn, DbTransaction dstTran, string dstTableName, IList<DBParam> @params, Strings defStatement, Func<IList<DbParameter>, IDataRecord, bool> bindAction)
        {
            int count = 0;

            using (var insertCmd = dstDb.Command(SchemaUtils.BuildInsertCommand(@params, dstTableName), dstConn))
            {
                insertCmd.Transaction = dstTran;

                var primarySelectCommand = !string.IsNullOrEmpty(srcSelectStatementFmt) ? string.Format(srcSelectStatementFmt, srcTableName) : SchemaUtils.BuildSelectCommand(@params, srcTableName);

                var srcRecords = srcDb.ExecuteReader(primarySelectCommand, null, srcTableName);

                var tableCreated = false;

                // Parameters are mapped to insertCmd once; bindAction overwrites their values for
                // each record before the same command runs again.
                var parameters = DbUtils.MapDstParameters(insertCmd, dstDb.Factory, @params);

                foreach (var record in srcRecords)
                {
                    if (!bindAction(parameters, record))
                    {
                        continue;
                    }

                    if (!tableCreated) //Create the destination table only if there are records do migrate
                    {
                        // The create runs inside dstTran, so it rolls back together with the rows
                        // if the table's copy fails.
                        dstDb.CreateTable(dstTableName, null, dstConn, dstDb.GetString(defStatement), transaction: dstTran);
                        tableCreated = true;
                    }

                    // The insert is enlisted through insertCmd.Transaction set above. With no
                    // thread object it locks on the destination instance, and a failure is
                    // rethrown unwrapped once retries run out.
                    dstDb.Execute(insertCmd, null, dstTableName, "migrate table");

                    count++;
                }
            }

            return count;
        }

        private int MigratePathsTable(DbConnection sqliteConn, string tableName, Dictionary<string, int> seenIndexes, Func<string, bool> migrateCheckFunc)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam{ Name = "@Path", Type = DbType.String},
                new DBParam { Name = "@Id", Type = DbType.Int32 },
            },
                Strings.mapTableDef,
                (@params, val) =>
                {
                    // Column 0 is the path and column 1 its id; rows rejected by migrateCheckFunc
                    // are neither copied nor indexed.
                    var path = val.GetString(0);
                    if (!migrateCheckFunc(path))
                    {
                        return false;
                    }

                    // Dictionary.Add throws on a path seen twice, which fails this table and rolls
                    // it back.
                    seenIndexes.Add(path, val.GetInt32(1));

                    @params.SetParams(val);

                    return true;
                });
        }

        private int MigrateSetsTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam>
            {
                new DBParam { Name = "@Id", Type = DbType.Int32 },
                new DBParam { Name = "@Machine", Type = DbType.String },
                new DBParam { Name = "@Volume", Type = DbType.Byte },
                new DBParam { Name = "@BaseName", Type = DbType.String },
                new DBParam { Name = "@SetGuid", Type = DbType.Guid },
                new DBParam { Name = "@Images", Type = DbType.Int32 },
                new DBParam { Name = "@LatestCreateTime", Type = DbType.DateTime },
                new DBParam { Name = "@SyncTime", Type = DbType.DateTime },
            },
                Strings.imageSetDef,
                (@params, val) => { @params.SetParams(val); return true; });
        }

        private int MigrateFilesTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Id", Type = DbType.Int32 },
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@FileGuid", Type = DbType.Guid },
                new DBParam { Name = "@ParentGuid", Type = DbType.Guid },
                new DBParam { Name = "@SetGuid", Type = DbType.Guid },
                new DBParam { Name = "@SnapshotGuid", Type = DbType.Guid },
                new DBParam { Name = "@Flags", Type = DbType.Int32 },
                new DBParam { Name = "@SyncTime", Type = DbType.DateTime },
                new DBParam { Name = "@CreateTime", Type = DbType.DateTime },
                new DBParam { Name = "@ImageType", Type = DbType.Int32 },
                new DBParam { Name = "@LastInSpanSet", Type = DbType.Boolean },
                new DBParam { Name = "@FileSize", Type = DbType.Double },
                new DBParam { Name = "@Marked", Type = DbType.Int32 },
                new DBParam { Name = "@LastVerified", Type = DbType.DateTime },
                new DBParam { Name = "@MD5", Type = DbType.String },
                new DBParam { Name = "@VerifyStatus", Type = DbType.Int32 },
                new DBParam { Name = "@VerifyFailed", Type = DbType.DateTime },
            },
                Strings.wFilesDef_0,
                (@params, val) => { @params.SetParams(val); return true; });
        }

        private int MigrateSentTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@CreateTime", Type = DbType.DateTime },
                new DBParam { Name = "@FileGuid", Type = DbType.Guid },
                new DBParam { Name = "@SetGuid", Type = DbType.Guid },
                new DBParam { Name = "@FileSize", Type = DbType.Double },
                new DBParam { Name = "@StartSend", Type = DbType.Date },
                new DBParam { Name = "@Sent", Type = DbType.Date },
                new DBParam { Name = "@BytesSent", Type = DbType.Double },
                new DBParam { Name = "@Sync", Type = DbType.DateTime },
                new DBParam { Name = "@SrcDeleted", Type = DbType.DateTime },
            },
                Strings.sentTableDef,
                (@params, val) =>
                {
                    // Source columns map by position, val[i] into @params[i], except where the
                    // Sent check below substitutes.
                    @params[0].Value = val[0];
                    @params[1].Value = val[1];
                    @params[2].Value = val[2];
                    @params[3].Value = val[3];
                    @params[4].Value = val[4];
                    //StartSend
                    @params[5].Value = val[5];
                    //Sent
                    if (Convert.IsDBNull(val[6]) || Convert.ToDateTime(val[6]) == Convert.ToDateTime("1899-12-30 00:00:00"))
                    {
                        // When Sent is null or holds 1899-12-30, Sent takes StartSend and
                        // BytesSent takes FileSize instead of the source values.
                        @params[6].Value = val[5];
                        @params[7].Value = val[4];
                    }
                    else
                    {
                        @params[6].Value = val[6];
                        @params[7].Value = val[7];
                    }
                    @params[8].Value = val[8];
                    @params[9].Value = val[9];
                    return true;
                });
        }

        private int MigrateRemoteTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@FileSize", Type = DbType.Double },
                new DBParam { Name = "@Sync", Type = DbType.DateTime },        
            },
                Strings.remoteTableDef,
                (@params, val) =>
                {
                    @params[0].Value = val[0];
                    @params[1].Value = val[1];
                    @params[2].Value = val[2];
                    return true;
                });
        }

        private int MigrateQueueTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@CreateTime", Type = DbType.DateTime },
                new DBParam { Name = "@FileGuid", Type = DbType.Guid },
                new DBParam { Name = "@ParentGuid", Type = DbType.Guid },
                new DBParam { Name = "@SetGuid", Type = DbType.Guid },
                new DBParam { Name = "@FileSize", Type = DbType.Double },
            },
                Strings.queueTableDef,
                (@params, val) => { @params.SetParams(val); return true; });
        }

        private int MigratePartsTable(DbConnection sqliteConn, string tableName)
        {
            bool hashColumnExists;
            bool eTagColumnExists;

            // Both columns are looked up on the source table before copying. An ETag column means
            // the table is not copied at all and counts as 0 rows.
            using (var conn = oledbInstance.Connection())
            {
                eTagColumnExists = oledbInstance.CheckTableColumnExist(tableName, null, conn, "ETag");
                hashColumnExists = oledbInstance.CheckTableColumnExist(tableName, null, conn, "Hash");
            }

            if (eTagColumnExists) { return 0; } //skip new images

            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@PartNumber", Type = DbType.Int32 },
                new DBParam { Name = "@MD5", Type = DbType.Binary },
                new DBParam { Name = "@SHA256", Type = DbType.Binary },
                new DBParam { Name = "@BytesSent", Type = DbType.Double },
            },
                Strings.partsTableDef,
                (@params, val) =>
                {
                    // A Hash column means a four-column source: its hex text goes into the MD5
                    // slot as bytes, SHA256 stays null, and BytesSent comes from column 3.
                    // Otherwise the five columns copy by position.
                    if (hashColumnExists)
                    {
                        @params[0].Value = val[0];//Name
                        @params[1].Value = val[1];//PartNumber
                        @params[2].Value = SchemaUtils.FromHexString(val[2].ToString());//Hash
                        @params[3].Value = DBNull.Value;//SHA256
                        @params[4].Value = val[3];//BytesSent
                    }
                    else
                    {
                        @params.SetParams(val);
                    }
                    return true;
                });
        }

        private int MigrateVerifyTable(DbConnection sqliteConn, string tableName)
        {
            return MigrateTable(sqliteConn, tableName, new List<DBParam> {
                new DBParam { Name = "@Name", Type = DbType.String },
                new DBParam { Name = "@Type", Type = DbType.Int32 },
                new DBParam { Name = "@VerifiedTime", Type = DbType.DateTime },
                new DBParam { Name = "@Status", Type = DbType.Int32 },
                new DBParam { Name = "@Comment", Type = DbType.String },
            },
                Strings.advVerifyTableDef,
                (@params, val) => { @params.SetParams(val); return true; });
        }
    }
}
