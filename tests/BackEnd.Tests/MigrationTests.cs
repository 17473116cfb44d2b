/*
 * Builds legacy stores as plain SQLite files through Sql, runs DatabaseMigration on them into a
 * new store, and checks the store's tables, rows, user version and log lines. Each test writes its
 * legacy file, calls Migrate and then opens the result with Open. Migrate reads the legacy file
 * through OleDBInstance, which works because the StoreFolder base registers OleDbStandIn before
 * any test runs. Tests that pass true for the registry read the watches that Config writes, and
 * the base removes those watches again in Dispose.
 */
using System;
using System.Linq;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data;
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Data.Statements;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Shares the Registry collection with UpgradeTests, so xUnit never runs the two classes in
    /// parallel while both write watches under the same registry key through Config.
    /// </summary>
    [Collection("Registry")]
    public class MigrationTests : StoreFolder
    {
        // The legacy tables, named and ordered as OleDBInstance's definitions.
        internal const string WatchPaths = "CREATE TABLE WatchPaths (Path TEXT NOT NULL PRIMARY KEY, \"Index\" INTEGER)";
        internal const string TargetPaths = "CREATE TABLE TargetPaths (Path TEXT NOT NULL PRIMARY KEY, \"Index\" INTEGER)";
        /// <summary>
        /// Column list of a legacy file table, used for w1Files and w3Files; its 17 columns line up
        /// with the 17 values of FileRow.
        /// </summary>
        const string Files = "(Id INTEGER PRIMARY KEY, Name TEXT, FileGuid Guid, ParentGuid Guid, SetGuid Guid, SnapshotGuid Guid, Flags INT, " +
                             "SyncTime DateTime, CreateTime DateTime, ImageType INT, LastInSpanSet Bit, FileSize Double, Marked INT, " +
                             "LastVerified DateTime, MD5 TEXT, VerifyStatus SmallInt, VerifyFailed DateTime)";
        /// <summary>
        /// A composite format whose {0} string.Format fills with Guid1 for FileGuid, ParentGuid and
        /// SetGuid; replacing the leading "1, 'a.spi'" gives the second row, Id 2, named b.spi.
        /// </summary>
        const string FileRow = "(1, 'a.spi', '{0}', '{0}', '{0}', NULL, 0, '2026-01-01 10:00:00', '2026-01-01 10:00:00', 1, 1, 100, 0, NULL, NULL, 0, NULL)";
        /// <summary>
        /// One Guid for the whole run, so the rows written and the w1Sets assertion compare against
        /// the same value.
        /// </summary>
        static readonly string Guid1 = Guid.NewGuid().ToString();

        /// <summary>
        /// The legacy argument may already be a full path returned by Sql, and Path.Combine then
        /// keeps it unchanged, so both bare names and full paths work here; the store's bare name
        /// is returned for Open.
        /// </summary>
        string Migrate(string legacy, string store, bool useRegistry = false)
        {
            var migration = new DatabaseMigration(PathOf(legacy), PathOf(store), useRegistry);
            migration.SetLogger(new CallbackLogger(LogLines.Add), LoggingLevel.Normal);
            // Exceptions from the migration reach the caller, which the failing-table test relies
            // on.
            migration.ExecuteMigration();
            return store;
        }

        /// <summary>
        /// One table of each kind: the path tables hold watch 1 and target 2, then come the w1
        /// Sets, Files and Verify tables and the t2 Sent, Remote, Queue and Parts tables. The three
        /// t2Sent rows have a Sent that is NULL, the legacy zero date and a real time, with
        /// BytesSent 0, 5 and 250.
        /// </summary>
        string LegacyWithEveryKind() => Sql("legacy.mdb", WatchPaths, TargetPaths,
            "INSERT INTO WatchPaths VALUES ('c:\\data', 1)",
            "INSERT INTO TargetPaths VALUES ('\\\\nas\\backup', 2)",
            "CREATE TABLE w1Sets (Id INTEGER PRIMARY KEY, Machine TEXT, Volume Byte, BaseName TEXT, SetGuid Guid, Images INT, LatestCreateTime DateTime, SyncTime DateTime)",
            $"INSERT INTO w1Sets VALUES (1, 'pc', 3, 'C_VOL', '{Guid1}', 2, '2026-01-01 10:00:00', '2026-01-02 10:00:00')",
            "CREATE TABLE w1Files " + Files,
            string.Format("INSERT INTO w1Files VALUES " + FileRow, Guid1),
            string.Format("INSERT INTO w1Files VALUES " + FileRow.Replace("1, 'a.spi'", "2, 'b.spi'"), Guid1),
            "CREATE TABLE w1Verify (Name TEXT, Type INT, VerifiedTime DateTime, Status INT, Comment TEXT)",
            "INSERT INTO w1Verify VALUES ('a.spi', 1, '2026-01-03 10:00:00', 1, 'ok')",
            "CREATE TABLE t2Sent (Name TEXT PRIMARY KEY, CreateTime DateTime, FileGuid Guid, SetGuid Guid, FileSize Double, StartSend DateTime, " +
                "Sent DateTime, BytesSent Double, Sync DateTime, SrcDeleted DateTime)",
            $"INSERT INTO t2Sent VALUES ('never.spi', '2026-01-01', '{Guid1}', '{Guid1}', 100, '2026-02-01 08:00:00', NULL, 0, '2026-02-02', NULL)",
            $"INSERT INTO t2Sent VALUES ('zero.spi', '2026-01-01', '{Guid1}', '{Guid1}', 200, '2026-02-01 09:00:00', '1899-12-30 00:00:00', 5, '2026-02-02', NULL)",
            $"INSERT INTO t2Sent VALUES ('sent.spi', '2026-01-01', '{Guid1}', '{Guid1}', 300, '2026-02-01 10:00:00', '2026-02-01 11:00:00', 250, '2026-02-02', NULL)",
            "CREATE TABLE t2Remote (Name TEXT PRIMARY KEY, FileSize Double, Sync DateTime)",
            "INSERT INTO t2Remote VALUES ('a.spi', 100, '2026-02-02')",
            "CREATE TABLE t2Queue (Name TEXT PRIMARY KEY, CreateTime DateTime, FileGuid Guid, ParentGuid Guid, SetGuid Guid, FileSize Double)",
            $"INSERT INTO t2Queue VALUES ('b.spi', '2026-01-01', '{Guid1}', '{Guid1}', '{Guid1}', 100)",
            "CREATE TABLE t2Parts (Name TEXT, PartNumber INT, Hash TEXT, BytesSent Double)",
            "INSERT INTO t2Parts VALUES ('a.spi', 1, '000102030405060708090a0b0c0d0eff', 64)");

        [Fact]
        public void EveryRowOfEveryKindArrivesInTheSQLiteDefinitionsAtTheLegacyVersion()
        {
            // Without the registry every table moves across and the store is left at user version
            // 0, not upgraded.
            var db = Open(Migrate(LegacyWithEveryKind(), "store.db"));

            Assert.Equal(0, db.UserSchemaVersion);
            using (var conn = db.Connection())
                Assert.Equal(new[] { "TargetPaths", "WatchPaths", "t2Parts", "t2Queue", "t2Remote", "t2Sent", "w1Files", "w1Sets", "w1Verify" },
                    db.GetUserTables(conn).OrderBy(n => n, StringComparer.Ordinal));
            // The legacy Index column arrives renamed to Id and keeps its value.
            Assert.Equal(new[] { "Path", "Id" }, Columns(db, "WatchPaths"));
            // w1Files takes the column list of the version 0 file definition, not the current one.
            Assert.Equal(ColumnsOf(db.GetString(Strings.wFilesDef_0)), Columns(db, "w1Files"));
            Assert.Equal(new object[] { "c:\\data", 1L }, Rows(db, "SELECT Path, Id FROM WatchPaths").Single());
            Assert.Equal(new[] { "a.spi", "b.spi" }, Rows(db, "SELECT Name FROM w1Files ORDER BY Id").Select(r => r[0]));
            // The Guid-typed column reads back as a Guid, so the text Guid1 is compared as new
            // Guid(Guid1).
            Assert.Equal(new Guid(Guid1), Rows(db, "SELECT SetGuid FROM w1Sets").Single()[0]);
            Assert.Equal("ok", Rows(db, "SELECT Comment FROM w1Verify").Single()[0]);
            Assert.Equal(3, Rows(db, "SELECT * FROM t2Sent").Count);
            Assert.Equal("a.spi", Rows(db, "SELECT Name FROM t2Remote").Single()[0]);
            Assert.Equal("b.spi", Rows(db, "SELECT Name FROM t2Queue").Single()[0]);
            // Each table logs its record count, so the two file rows give 2.
            Assert.Contains(LogLines, l => l.EndsWith("w1Files: Migrated 2 records"));
        }

        [Fact]
        public void SentRowsNeverSentOrAtTheAccessZeroDateTakeStartSendAndFileSize()
        {
            var db = Open(Migrate(LegacyWithEveryKind(), "store.db"));

            // never.spi had no Sent time and zero.spi had the zero date, so both take their
            // StartSend time and their FileSize as BytesSent: 100 and 200, although zero.spi held
            // 5. sent.spi keeps its own Sent time and its 250 bytes.
            Assert.Equal(new[] { "never.spi 2026-02-01 08:00 100", "sent.spi 2026-02-01 11:00 250", "zero.spi 2026-02-01 09:00 200" },
                Rows(db, "SELECT Name, Sent, BytesSent FROM t2Sent ORDER BY Name")
                    .Select(r => $"{r[0]} {(DateTime)r[1]:yyyy-MM-dd HH:mm} {r[2]}"));
        }

        [Fact]
        public void OldHashPartsArriveAsMd5AndPartsWithAnETagAreLeftBehind()
        {
            // Targets 2 and 3 are both configured: t2Parts has the legacy Hash text column and
            // t3Parts has the newer Md5, Sha256 and ETag columns.
            var db = Open(Migrate(Sql("legacy.mdb", WatchPaths, TargetPaths,
                "INSERT INTO WatchPaths VALUES ('c:\\data', 1)",
                "INSERT INTO TargetPaths VALUES ('\\\\nas\\one', 2)",
                "INSERT INTO TargetPaths VALUES ('\\\\nas\\two', 3)",
                "CREATE TABLE t2Parts (Name TEXT, PartNumber INT, Hash TEXT, BytesSent Double)",
                "INSERT INTO t2Parts VALUES ('a.spi', 1, '000102030405060708090a0b0c0d0eff', 64)",
                "CREATE TABLE t3Parts (Name TEXT, PartNumber INT, Md5 BINARY, Sha256 BINARY, BytesSent Double, ETag TEXT)",
                "INSERT INTO t3Parts VALUES ('b.spi', 1, NULL, NULL, 64, 'etag')"), "store.db"));

            var part = Rows(db, "SELECT Name, PartNumber, Md5, Sha256, BytesSent FROM t2Parts").Single();
            // The 32-digit hex Hash text arrives as its 16 bytes in Md5, Sha256 stays NULL and
            // PartNumber reads back as an Int32.
            Assert.Equal(new object[] { "a.spi", 1, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 255 }, DBNull.Value, 64.0 }, part);
            using (var conn = db.Connection())
                Assert.False(db.TableExists("t3Parts", null, conn));
        }

        [Fact]
        public void ATableThatFailsToMigrateStopsTheMigrationBeforeItsVersionIsSetAndFailsIt()
        {
            // This w1Verify lacks the Comment column that the first test's w1Verify has, and the
            // test expects an IndexOutOfRangeException to escape Migrate.
            Assert.Throws<IndexOutOfRangeException>(() => Migrate(Sql("legacy.mdb", WatchPaths, TargetPaths,
                "INSERT INTO WatchPaths VALUES ('c:\\data', 1)",
                "CREATE TABLE w1Verify (Name TEXT, Type INT, VerifiedTime DateTime, Status INT)",
                "INSERT INTO w1Verify VALUES ('a.spi', 1, '2026-01-03 10:00:00', 1)"), "store.db"));
            // The store file is still left behind after the failure, so its state can be checked.
            var db = Open("store.db");

            Assert.Contains(LogLines, l => l.Contains("Migration of w1Verify failed."));
            // A completed migration leaves version 0, as the first test checks; here the version
            // must differ from that.
            Assert.NotEqual(0, db.UserSchemaVersion);
        }

        [Fact]
        public void NothingIsMigratedWithoutWatchPaths()
        {
            // Without a WatchPaths table nothing is copied, not even TargetPaths, so the store has
            // no user tables.
            var db = Open(Migrate(Sql("legacy.mdb", TargetPaths), "store.db"));

            Assert.Contains(LogLines, l => l.EndsWith("Found no tables to migrate"));
            using (var conn = db.Connection())
                Assert.True(db.IsEmptyDataBase(conn));
        }

        [Fact]
        public void LegacyStoreHidesSystemTablesAndRefusesStatementsItDoesNotDefine()
        {
            // The legacy file is opened by OleDBInstance, through the provider name that the
            // base's registration points at SQLite.
            var legacy = new OleDBInstance(Sql("legacy.mdb", WatchPaths, "CREATE TABLE MSysObjects (Name TEXT)"));

            using (var conn = legacy.Connection())
                Assert.Equal(new[] { "WatchPaths" }, legacy.GetUserTables(conn));
            // Asking the legacy store for a statement it has no definition for throws, and the
            // message names that statement.
            var ex = Assert.Throws<ApplicationException>(() => legacy.GetString(Strings.awsSentTableDef));
            Assert.Contains("awsSentTableDef", ex.Message);
        }

        [Fact]
        public void WithTheRegistryOnlyConfiguredFoldersAreMigratedAndTheStoreIsUpgraded()
        {
            // The registry configures only C:\Data replicating to \\NAS\Backup. The legacy file
            // also has watch d:\other (3) and target \\nas\other (4), which must be skipped.
            Config.Replicate(Config.Watch("C:\\Data"), "\\\\NAS\\Backup");
            var legacy = Sql("legacy.mdb", WatchPaths, TargetPaths,
                "INSERT INTO WatchPaths VALUES ('c:\\data', 1)", "INSERT INTO WatchPaths VALUES ('d:\\other', 3)",
                "INSERT INTO TargetPaths VALUES ('\\\\nas\\backup', 2)", "INSERT INTO TargetPaths VALUES ('\\\\nas\\other', 4)",
                "CREATE TABLE w1Files " + Files, string.Format("INSERT INTO w1Files VALUES " + FileRow, Guid1),
                "CREATE TABLE w3Files " + Files, string.Format("INSERT INTO w3Files VALUES " + FileRow, Guid1),
                "CREATE TABLE t2Remote (Name TEXT PRIMARY KEY, FileSize Double, Sync DateTime)", "INSERT INTO t2Remote VALUES ('a.spi', 100, '2026-02-02')",
                "CREATE TABLE t4Remote (Name TEXT PRIMARY KEY, FileSize Double, Sync DateTime)", "INSERT INTO t4Remote VALUES ('a.spi', 100, '2026-02-02')");

            // With the registry the store is also upgraded, to version 2.
            var db = Open(Migrate("legacy.mdb", "store.db", true));

            Assert.Equal(2, db.UserSchemaVersion);
            using (var conn = db.Connection())
            {
                // Only tables of watch 1 and target 2, the configured pair, are kept; w3Files and
                // t4Remote are left out even though their rows are valid.
                Assert.Equal(new[] { "TargetPaths", "WatchPaths", "t2Remote", "w1Files" }, db.GetUserTables(conn).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(db.CheckTableColumnExist("w1Files", null, conn, "CreationTimeSourceLocal"));
            }
            // The lower-case legacy path is kept as it was, and it matched the mixed-case registry
            // path.
            Assert.Equal("c:\\data", Rows(db, "SELECT Path FROM WatchPaths").Single()[0]);

            // Removing the only configured watch from the legacy file leaves the second migration
            // with no folder to move.
            Sql("legacy.mdb", "DELETE FROM WatchPaths WHERE Path = 'c:\\data'");
            Migrate("legacy.mdb", "other.db", true);
            Assert.Contains(LogLines, l => l.EndsWith("Found no managed folders to migrate"));
        }
    }
}
