/*
 * Gives each test a new temporary folder, a LogLines list that its stores and migrations log into,
 * and a ServiceConfiguration for registry watches. Helpers open a store by name, run raw SQLite
 * statements on a file, and read query results as object arrays or column names. Dispose removes
 * the watches, clears the SQLite connection pools so no pooled connection keeps a file open, and
 * then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data;
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Stubs;

namespace BackEnd.Tests
{
    // A temporary folder for the store files of a test, removed afterwards, and the log lines of its instances.
    public abstract class StoreFolder : IDisposable
    {
        static StoreFolder()
        {
            // A static constructor runs once, before the first derived test class is used, so
            // every OleDBInstance afterwards opens legacy files through SQLite.
            OleDbStandIn.Register();
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, named with a
        /// fresh Guid.
        /// </summary>
        protected readonly string Folder =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"))).FullName;
        protected readonly List<string> LogLines = new List<string>();
        protected readonly ServiceConfiguration Config = new ServiceConfiguration();

        protected string PathOf(string name) => Path.Combine(Folder, name);

        protected SQLiteDBInstance Open(string name) =>
            new SQLiteDBInstance(PathOf(name), new CallbackLogger(LogLines.Add), LoggingLevel.Normal);

        // Runs statements on a plain SQLite file: a legacy store, or a store laid out by hand.
        protected string Sql(string name, params string[] statements)
        {
            using (var conn = new SQLiteConnection("Data Source=" + PathOf(name)))
            {
                conn.Open();
                foreach (var statement in statements)
                    using (var cmd = new SQLiteCommand(statement, conn))
                        cmd.ExecuteNonQuery();
            }
            return PathOf(name);
        }

        /// <summary>
        /// Copies the field values of each row into an object array, so whole rows can be compared
        /// with Assert.Equal.
        /// </summary>
        protected static List<object[]> Rows(DatabaseInstance db, string query) =>
            db.ExecuteReader(query, null, null).Select(r =>
            {
                var values = new object[r.FieldCount];
                r.GetValues(values);
                return values;
            }).ToList();

        protected static List<string> Columns(DatabaseInstance db, string table) =>
            Rows(db, $"SELECT name FROM pragma_table_info('{table}')").Select(r => (string)r[0]).ToList();

        // The column names of a table definition of GetString.
        protected static IEnumerable<string> ColumnsOf(string tableDef) =>
            tableDef.Split(',').Select(c => c.Trim().Split(' ')[0]).TakeWhile(c => !c.StartsWith("PRIMARY") && !c.StartsWith("UNIQUE"));

        public void Dispose()
        {
            Config.Dispose();
            // Pooled connections would otherwise keep the store files open while the folder is
            // being deleted.
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
