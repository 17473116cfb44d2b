// Stand-in for the Jet/ACE OLE DB engine, which exists on Windows only: Mono's System.Data.OleDb
// throws NotImplemented and Mono ignores provider entries in App.config. Register() points the provider
// name System.Data.OleDb at System.Data.SQLite in Mono's provider table, so that OleDBInstance runs
// unchanged and a legacy "Access file" is a SQLite file holding the legacy tables.
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Reflection;

namespace SybeVan.ImageManager.Stubs
{
    public static class OleDbStandIn
    {
        private const string InvariantName = "System.Data.OleDb";

        public static void Register()
        {
            var table = (DataTable)typeof(DbProviderFactories)
                .GetMethod("GetProviderTable", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
            lock (table)
            {
                foreach (var row in table.Select("InvariantName = '" + InvariantName + "'"))
                    table.Rows.Remove(row);
                // GetFactory("System.Data.OleDb") now yields SQLite's factory, not OLE DB's.
                table.Rows.Add("OLE DB stand-in", "Legacy store read through SQLite", InvariantName,
                    typeof(SQLiteFactory).AssemblyQualifiedName);
            }
        }
    }
}
