/*
 * Checks SQLiteDBInstance on stores it creates in the test folder. The tests cover new-store
 * settings and version, the table helpers, typed parameters, data adapters, sizes and vacuum,
 * retry and stop handling in Execute, and error wrapping in ExecuteQuery, along with ToProvider,
 * the scalar command helpers and CallbackLogger. Tests mix the instance's own calls with Sql,
 * which writes to the same file over a separate connection, and read results back with Rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data;
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Data.Statements;
using Xunit;

namespace BackEnd.Tests
{
    public class StoreTests : StoreFolder
    {
        [Fact]
        public void NewStoreIsCreatedInWalWithIncrementalVacuumAtVersion2AndReopeningReadsItsVersion()
        {
            var db = Open("store.db");
            // A store file that didn't exist before starts at user version 2.
            Assert.Equal(2, db.UserSchemaVersion);
            using (var conn = db.Connection())
            using (var cmd = conn.CreateCommand())
            {
                var config = db.GetConfiguration(cmd);
                // The new file uses WAL journaling, auto_vacuum 2, which is incremental, and
                // secure_delete 2.
                Assert.Equal("wal", config.journalMode);
                Assert.Equal(2, config.autoVacuumMode);
                Assert.Equal(2, config.secureDeleteMode);
                Assert.Equal(2, cmd.ExecuteScalarInt("pragma user_version;"));
                cmd.CommandText = "pragma user_version=0;";
                cmd.ExecuteNonQuery();
            }

            Assert.Equal(0, Open("store.db").UserSchemaVersion);
        }

        [Fact]
        public void TablesAreCreatedOnceClearedDroppedListedAndTheirColumnsChecked()
        {
            var db = Open("store.db");
            var def = db.GetString(Strings.wFilesDef);
            using (var conn = db.Connection())
            {
                db.CreateTable("w1Files", null, conn, def);
                // The AUTOINCREMENT table makes SQLite create sqlite_sequence, which GetTables
                // lists and GetUserTables leaves out.
                Sql("store.db", "INSERT INTO w1Files (Name, FileGuid, ParentGuid, SetGuid, SyncTime, CreateTime, ImageType, LastInSpanSet, FileSize) " +
                                "VALUES ('a.spi', 'g', 'p', 's', '2026-01-01', '2026-01-01', 1, 1, 10)",
                    "CREATE TABLE counter (Id INTEGER PRIMARY KEY AUTOINCREMENT)", "INSERT INTO counter DEFAULT VALUES");
                // ExecuteQuery returns COUNT(*) as a long.
                Func<object> count = () => db.ExecuteQuery(db.Command("SELECT COUNT(*) FROM w1Files", conn), null, "w1Files");

                Assert.True(db.TableExists("w1Files", null, conn));
                // With false the existing table keeps its row; with true it is made again empty,
                // so the count goes from 1 to 0.
                db.CreateTable("w1Files", null, conn, def, false);
                Assert.Equal(1L, count());
                db.CreateTable("w1Files", null, conn, def, true);
                Assert.Equal(0L, count());

                Assert.Contains("sqlite_sequence", db.GetTables(conn));
                Assert.Equal(new[] { "counter", "w1Files" }, db.GetUserTables(conn).OrderBy(n => n));

                // The current file definition already has CreationTimeSourceLocal.
                Assert.True(db.CheckTableColumnExist("w1Files", null, conn, "CreationTimeSourceLocal"));
                Assert.False(db.CheckTableColumnExist("w1Files", null, conn, "Hash"));
                // The array form answers true only when every listed column exists; the single
                // missing Hash makes it false.
                Assert.True(db.CheckTableColumnExist("w1Files", conn, new[] { "Name", "FileGuid", "MD5" }));
                Assert.False(db.CheckTableColumnExist("w1Files", conn, new[] { "Name", "Hash" }));

                db.DropTable("w1Files", null, conn);
                Assert.False(db.TableExists("w1Files", null, conn));
            }
        }

        [Fact]
        public void FileRecordsAreInsertedWithTypedParamsAndReadBack()
        {
            var db = Open("store.db");
            var created = new DateTime(2026, 3, 4, 5, 6, 7);
            var guids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            using (var conn = db.Connection())
            {
                db.CreateTable("w1Files", null, conn, db.GetString(Strings.wFilesDef));
                for (var i = 0; i < 2; i++)
                {
                    // insertIntoFileTable is formatted with the table name, and each column is
                    // bound through the typed helper for its type.
                    using (var cmd = db.Command(db.FormatString(Strings.insertIntoFileTable, "w1Files"), conn))
                    {
                        db.AddStringParam(cmd, "@Name", "f" + i + ".spi");
                        db.AddDateParam(cmd, "@SyncTime", created);
                        db.AddDateParam(cmd, "@CreateTime", created);
                        db.AddGuidParam(cmd, "@FileGuid", guids[i]);
                        db.AddGuidParam(cmd, "@ParentGuid", Guid.Empty);
                        db.AddGuidParam(cmd, "@SetGuid", Guid.Empty);
                        // SnapshotGuid is bound as a NULL typed Guid.
                        db.AddNullParam(cmd, "@SnapshotGuid", DbType.Guid);
                        db.AddInt32Param(cmd, "@Flags", 8);
                        db.AddInt32Param(cmd, "@ImageType", i + 1);
                        db.AddBooleanParam(cmd, "@LastInSpanSet", true);
                        db.AddDoubleParam(cmd, "@FileSize", 1.5 * (i + 1));
                        db.AddInt16Param(cmd, "@VerifyStatus", 0);
                        db.AddDateParam(cmd, "@CreationTimeSourceLocal", null);
                        // Execute answers the number of changed rows, 1 per insert.
                        Assert.Equal(1, db.Execute(cmd, null, "w1Files", "insert file"));
                    }
                }

                Assert.Equal(2L, db.ExecuteQuery(db.Command(db.FormatString(Strings.getFileCount, "w1Files"), conn), null, "w1Files"));
            }

            // The callback binds @Name. f1.spi is the second row inserted, so it has guids[1],
            // size 1.5 × 2 = 3.0 and image type 2, read from fields 0, 2, 3 and 6.
            var rows = db.ExecuteReader(db.FormatString(Strings.fileDetailsByName, "w1Files"),
                cmd => db.AddStringParam(cmd, "@Name", "f1.spi"), null, "w1Files")
                .Select(r => new { FileGuid = r.GetGuid(0), FileSize = r.GetDouble(2), ImageType = r.GetInt32(3), CreateTime = r.GetDateTime(6) })
                .ToList();
            Assert.Equal(new[] { new { FileGuid = guids[1], FileSize = 3.0, ImageType = 2, CreateTime = created } }, rows);
        }

        [Fact]
        public void DataAdapterReadsATableAndWritesChangedRowsBack()
        {
            var db = Open("store.db");
            using (var conn = db.Connection())
            {
                db.CreateTable("w1Sets", null, conn, db.GetString(Strings.imageSetDef));
                Sql("store.db", "INSERT INTO w1Sets (Machine, SetGuid, Images, LatestCreateTime, SyncTime) VALUES ('pc', 's', 1, '2026-01-01', '2026-01-01')");

                // The commands use positional ? placeholders, and the column helpers bind them in
                // order, each to the DataTable column named last.
                var da = db.DataAdapter();
                da.SelectCommand = db.Command("SELECT Id, Machine, Images FROM w1Sets", conn);
                da.InsertCommand = db.Command("INSERT INTO w1Sets (Machine, SetGuid, LatestCreateTime, SyncTime) VALUES (?, 's', '2026-01-01', '2026-01-01')", conn);
                db.AddTextColumn(da.InsertCommand, "@Machine", "Machine");
                da.UpdateCommand = db.Command("UPDATE w1Sets SET Images=? WHERE Id=?", conn);
                db.AddInt32Column(da.UpdateCommand, "@Images", "Images");
                db.AddInt32Column(da.UpdateCommand, "@Id", "Id");

                // Read fills a DataSet through SelectCommand; Update then runs UpdateCommand for
                // the changed pc row and InsertCommand for the added row.
                var ds = db.Read(null, da, "w1Sets");
                var table = ds.Tables[0];
                Assert.Equal("pc", table.Rows[0]["Machine"]);
                table.Rows[0]["Images"] = 7;
                // The new row leaves Id null, so SQLite assigns one and the row sorts after pc.
                table.Rows.Add(null, "laptop", 0);
                db.Update(null, da, ds, "w1Sets", conn);
            }

            Assert.Equal(new[] { "pc 7", "laptop 0" },
                Rows(db, "SELECT Machine, Images FROM w1Sets ORDER BY Id").Select(r => r[0] + " " + r[1]));
        }

        [Fact]
        public void SizesEmptinessAndVacuum()
        {
            var db = Open("store.db");
            using (var conn = db.Connection())
            {
                Assert.True(db.IsEmptyDataBase(conn));
                // Any user table, even an empty one, makes the database count as not empty.
                db.CreateTable("blobs", null, conn, "Data BLOB");
                Assert.False(db.IsEmptyDataBase(conn));

                // Inserting 100 blobs of 8000 bytes and then deleting them puts all their pages on
                // the free list, so well over 100 pages are free.
                Sql("store.db", "WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100) " +
                                "INSERT INTO blobs SELECT randomblob(8000) FROM n", "DELETE FROM blobs");
                var before = db.GetSizes(conn);
                // Size is Pages × PageSize, and FreeRatio is the free share of all pages.
                Assert.Equal(before.Pages * before.PageSize, before.Size);
                Assert.True(before.FreePages > 100);
                Assert.Equal((double)before.FreePages / before.Pages, before.FreeRatio);

                // With incremental auto-vacuum, vacuuming as many pages as are free returns all of
                // them, so the page count drops by exactly that many.
                db.VaccuumDB(conn, before.FreePages);
                var after = db.GetSizes(conn);
                Assert.Equal(0, after.FreePages);
                Assert.Equal(before.Pages - before.FreePages, after.Pages);
            }
            // 600000 pages × 4096 bytes = 2457600000, which is past the Int32 range, so this
            // checks that Size comes out as a long; with every page free, UnusedSize equals Size.
            var big = new SQLiteDBInstance.DBSizes { PageSize = 4096, Pages = 600000, FreePages = 600000 };
            Assert.Equal(2457600000L, big.Size);
            Assert.Equal(big.Size, big.UnusedSize);
        }

        [Fact]
        public void FailingExecuteIsRetriedLoggedAndThrownButAChangeOfNoRowAnswersFalse()
        {
            var db = Open("store.db");
            // A small wait keeps the retries of the failing insert short.
            db.RetryWait = 1;
            using (var cmd = db.Command("INSERT INTO missing VALUES (1)"))
                Assert.Throws<System.Data.SQLite.SQLiteException>(() => db.Execute(cmd, null, "missing", "insert missing"));

            // Each retry logs one line with the operation and the SQLite message, MaxRetryCount
            // lines in all, and the failing statement's text is logged last.
            Assert.Equal(db.MaxRetryCount, LogLines.Count(l => l.Contains("retrying operation: insert missing - SQL logic error")));
            Assert.Equal("INSERT INTO missing VALUES (1)", LogLines.Last());
            Sql("store.db", "CREATE TABLE t (x INT)");
            using (var cmd = db.Command("UPDATE t SET x = 1"))
                Assert.False(db.Execute(cmd, null, "t", "update", true));
        }

        [Fact]
        public void ScalarsAnswerTheDefaultForNullAndNullForNoRow()
        {
            var db = Open("store.db");
            using (var conn = db.Connection())
            using (var cmd = conn.CreateCommand())
            {
                // max() over an empty sqlite_master is NULL, so the default 5 is returned; a query
                // that yields no row answers null.
                Assert.Equal(5, cmd.ExecuteScalarInt("SELECT max(type) FROM sqlite_master", 5));
                Assert.Null(cmd.ExecuteScalarString("SELECT name FROM sqlite_master WHERE 0"));
            }
        }

        [Fact]
        public void ExecuteDoesNothingWhenTheThreadIsStoppingOrTheStopCallbackSaysSo()
        {
            var db = Open("store.db");
            using (var conn = db.Connection())
                db.CreateTable("t", null, conn, "x INT");
            // A thread that is already stopping makes Execute skip the insert and answer 0, and so
            // does a StopCallback returning true; the row goes in only after both are cleared.
            var thread = new ThreadObject("job", null, LoggingLevel.Off) { IsStopping = true };
            Func<int> insert = () => db.Execute(db.Command("INSERT INTO t VALUES (1)"), thread, "t", "insert");

            Assert.Equal(0, insert());
            thread.IsStopping = false;
            db.StopCallback = () => true;
            Assert.Equal(0, insert());
            db.StopCallback = null;
            // Both skipped inserts left the table empty.
            Assert.Empty(Rows(db, "SELECT x FROM t"));
            Assert.Equal(1, insert());
        }

        [Fact]
        public void FailingQueryIsLoggedAndThrownWrappedWhenAThreadRunsIt()
        {
            var db = Open("store.db");
            // The thread logs into the same LogLines, so its lines are counted together with the
            // instance's lines.
            var thread = new ThreadObject("job", new CallbackLogger(LogLines.Add), LoggingLevel.Normal);

            // Without a thread the SQLiteException surfaces unchanged; with a thread it arrives
            // wrapped in an ApplicationException.
            Assert.Throws<System.Data.SQLite.SQLiteException>(() => db.ExecuteQuery(db.Command("SELECT * FROM missing"), null, "missing"));
            var wrapped = Assert.Throws<ApplicationException>(() => db.ExecuteQuery(db.Command("SELECT * FROM missing"), thread, "missing"));
            Assert.IsType<System.Data.SQLite.SQLiteException>(wrapped.InnerException);
            Assert.Contains(LogLines, l => l.EndsWith(" job"));
            // Across the two failing calls, three log lines carry the SQLite error.
            Assert.Equal(3, LogLines.Count(l => l.Contains("Execute query SQLiteException: SQL logic error")));
        }

        [Fact]
        public void ToProviderKnowsEachProviderNameInAnyCase()
        {
            // A name's index in ProviderNames is its Provider value, matched without regard to
            // case; an unknown name throws.
            for (var i = 0; i < DatabaseInstance.ProviderNames.Length; i++)
                Assert.Equal((Provider)i, DatabaseInstance.ToProvider(DatabaseInstance.ProviderNames[i].ToUpperInvariant()));
            Assert.Throws<ApplicationException>(() => DatabaseInstance.ToProvider("Oracle"));
        }

        [Fact]
        public void CallbackLoggerWritesWithAndWithoutTimeStamp()
        {
            var logger = new CallbackLogger(LogLines.Add);
            // false writes the text alone; the timestamped form puts the day, month, year and time
            // before the formatted text.
            logger.Write("plain", false);
            logger.Write(true, "{0} files", 2);
            Assert.Equal("plain", LogLines[0]);
            Assert.Matches(@"^\d\d-\w{3}-\d{4} \d\d:\d\d:\d\d 2 files$", LogLines[1]);
        }
    }
}
