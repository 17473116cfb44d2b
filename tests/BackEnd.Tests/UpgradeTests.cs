/*
 * Builds a version 0 store by hand from the statement definitions, with a registry watch of
 * C:\Data replicating to \\NAS\Backup. It checks that UpgradeSchema lifts the store to version 2
 * and that a second run changes nothing. Another test writes registry watches of several kinds and
 * checks how SchemaUtils.LoadRegistryInfo turns them into lower-case watch paths and a map from
 * target path to watch path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SybeVan.ImageManager.Common.Win32;
using SybeVan.ImageManager.Data;
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Data.Statements;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Never runs in parallel with MigrationTests, which writes the same registry key.
    /// </summary>
    [Collection("Registry")]
    public class UpgradeTests : StoreFolder
    {
        /// <summary>
        /// Parent Guids of the two file rows, which aws2Sent is expected to hold after the upgrade.
        /// </summary>
        static readonly string Parent1 = Guid.NewGuid().ToString(), Parent2 = Guid.NewGuid().ToString();

        SQLiteDBInstance VersionZeroStore()
        {
            var db = Open("store.db");
            Func<Strings, string> def = db.GetString;
            // A w1Files row after its Id: {0} is the name, {1} the file Guid that also fills
            // SetGuid, {2} the parent Guid and {3} the image type.
            const string file = "'{0}', '{1}', '{2}', '{1}', NULL, 0, '2026-01-01 00:00:00', '2026-01-01 00:00:00', {3}, 1, 10, 0, NULL, NULL, 0, NULL";
            // The rest of an aws2Sent row after its name, with NULL Guids, size 10 and 10 bytes
            // sent.
            const string sent = "', '2026-01-01 00:00:00', NULL, NULL, 10, '2026-01-02 00:00:00', '2026-01-03 00:00:00', 10, '2026-01-04 00:00:00', NULL)";
            Sql("store.db",
                $"CREATE TABLE WatchPaths ({def(Strings.mapTableDef)})", "INSERT INTO WatchPaths VALUES ('c:\\data', 1)",
                $"CREATE TABLE TargetPaths ({def(Strings.mapTableDef)})", "INSERT INTO TargetPaths VALUES ('\\\\nas\\backup', 2)",
                $"CREATE TABLE w1Files ({def(Strings.wFilesDef_0)})",
                "INSERT INTO w1Files VALUES (1, " + string.Format(file, "a.spi", Guid.NewGuid(), Parent1, 3) + ")",
                "INSERT INTO w1Files VALUES (2, " + string.Format(file, "b.spi", Guid.NewGuid(), Parent2, 5) + ")",
                $"CREATE TABLE aws2Sent ({def(Strings.sentTableDef)})",
                "INSERT INTO aws2Sent VALUES ('a.spi" + sent, "INSERT INTO aws2Sent VALUES ('b.spi" + sent, "INSERT INTO aws2Sent VALUES ('c.spi" + sent,
                $"CREATE TABLE aws3Sent ({def(Strings.sentTableDef)})",
                $"CREATE TABLE aws2Remote ({def(Strings.remoteTableDef)})", "INSERT INTO aws2Remote VALUES ('a.spi', 10, '2026-01-04 00:00:00')",
                "pragma user_version=0");
            // The registry entries match the store's own WatchPaths and TargetPaths, and reopening
            // makes the instance read version 0.
            Config.Replicate(Config.Watch("C:\\Data"), "\\\\NAS\\Backup");
            return Open("store.db");
        }

        [Fact]
        public void UpgradeFrom0To2RebuildsTheAwsTablesAndAddsTheLocalCreationTime()
        {
            var db = VersionZeroStore();
            Assert.Equal(0, db.UserSchemaVersion);
            using (var conn = db.Connection())
            {
                db.UpgradeSchema(conn);

                Assert.Equal(2, db.UserSchemaVersion);
                Assert.Equal(ColumnsOf(db.GetString(Strings.awsSentTableDef)), Columns(db, "aws2Sent"));
                // a.spi and b.spi take ParentGuid and ImageType from their w1Files rows; c.spi has
                // no file row, so its ParentGuid is empty or null and its ImageType is -1.
                Assert.Equal(new[] { $"a.spi {Parent1} 3 10 10", $"b.spi {Parent2} 5 10 10", "c.spi  -1 10 10" },
                    Rows(db, "SELECT Name, ParentGuid, ImageType, FileSize, BytesSent FROM aws2Sent ORDER BY Name").Select(r => string.Join(" ", r)));
                // aws3Sent belongs to target 3, which TargetPaths doesn't hold, so the upgrade
                // drops it.
                Assert.False(db.TableExists("aws3Sent", null, conn));
                Assert.Equal(new[] { "Name", "FileSize", "Sync", "VersionId", "ETag" }, Columns(db, "aws2Remote"));
                // Rebuilt remote rows get an empty VersionId and a NULL ETag.
                Assert.Equal(new object[] { "a.spi", "", DBNull.Value }, Rows(db, "SELECT Name, VersionId, ETag FROM aws2Remote").Single());
                Assert.True(db.CheckTableColumnExist("w1Files", null, conn, "CreationTimeSourceLocal"));
            }

            // The reopened store reads version 2, and a second UpgradeSchema leaves the rows as
            // they were; both upgrade log lines come from the first run.
            var reopened = Open("store.db");
            Assert.Equal(2, reopened.UserSchemaVersion);
            var before = Rows(reopened, "SELECT * FROM aws2Sent");
            using (var conn = reopened.Connection())
                reopened.UpgradeSchema(conn);
            Assert.Equal(before, Rows(reopened, "SELECT * FROM aws2Sent"));
            Assert.Equal(2, LogLines.Count(l => l.Contains("DB schema upgraded to version")));
        }

        [Fact]
        public void RegistryInfoMapsEachTargetKindInLowerCaseToItsWatchPath()
        {
            var watch = Config.Watch("C:\\Data");
            // An AlienRestore with no destination is keyed by the virtual file itself.
            Config.HeadStart(watch, HeadStartOperation.AlienRestore, null, "X:\\VMs\\Alien.VMDK");
            // In a BareMetal destination the backslashes and the / and | separators become %, and
            // the virtual file follows after one more %, giving %%host%share%dir%disk.vmdk.
            Config.HeadStart(watch, HeadStartOperation.BareMetal, "\\\\Host/Share|Dir", "Disk.vmdk");
            // The unknown operation 7 joins destination and virtual file as a plain path.
            Config.HeadStart(watch, (HeadStartOperation)7, "E:\\Dest", "Img.vmdk");
            Config.Replicate(watch, "\\\\NAS\\Backup");
            // A watch without a Path adds nothing, not even its HeadStart item.
            Config.HeadStart(Config.Watch(null), HeadStartOperation.AlienRestore, null, "Y:\\Skipped.vmdk");

            SchemaUtils.LoadRegistryInfo(out var watchPaths, out var targetPaths);

            // Every key and value comes back in lower case.
            Assert.Equal(new[] { "c:\\data" }, watchPaths);
            Assert.Equal(new Dictionary<string, string>
            {
                ["x:\\vms\\alien.vmdk"] = "c:\\data",
                ["%%host%share%dir%disk.vmdk"] = "c:\\data",
                ["e:\\dest\\img.vmdk"] = "c:\\data",
                ["\\\\nas\\backup"] = "c:\\data",
            }, targetPaths);
        }
    }
}
