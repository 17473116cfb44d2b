// The backup service's part in a migration: it migrates a legacy store into a SQLite store,
// then lists the store's tables with their row counts.
using System;
using System.Linq;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Data;
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Data.Statements;
using SybeVan.ImageManager.Stubs;

static class Program
{
    static int Main(string[] args)
    {
        // Accepts exactly two paths, optionally followed by the literal flag --registry; any other
        // third argument or any other count is rejected.
        if (args.Length < 2 || args.Length > 3 || (args.Length == 3 && args[2] != "--registry"))
        {
            Console.Error.WriteLine("usage: mono Migrate.exe LEGACY_FILE STORE_FILE [--registry]");
            // Exit code 2 marks bad arguments; success returns 0.
            return 2;
        }

        OleDbStandIn.Register();
        // The third argument is true only when --registry was given, because the check above
        // rejects any other third argument.
        var migration = new DatabaseMigration(args[0], args[1], args.Length == 3);
        migration.SetLogger(new CallbackLogger(Console.WriteLine), LoggingLevel.Normal);
        migration.ExecuteMigration();

        var store = new SQLiteDBInstance(args[1], null, LoggingLevel.Off);
        Console.WriteLine("Store {0}, schema version {1}:", args[1], store.UserSchemaVersion);
        using (var conn = store.Connection())
        {
            // Ordinal ordering keeps the listing independent of the current culture.
            foreach (var table in store.GetUserTables(conn).OrderBy(name => name, StringComparer.Ordinal))
            {
                // Each table name fills the shared getFileCount statement, giving one count query
                // per table.
                using (var cmd = store.Command(store.FormatString(Strings.getFileCount, table), conn))
                    Console.WriteLine("  {0}: {1} rows", table, store.ExecuteQuery(cmd, null, table));
            }
        }
        return 0;
    }
}
