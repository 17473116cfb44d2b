/*
 * Discovers the tables of a database instance and the watch and target paths configured in the
 * registry, and builds SQL text and parameter values for copying rows. GetSourceTables sorts table
 * names into ImTables, grouping those whose names carry a number by that number and noting the
 * WatchPaths and TargetPaths tables, whose name-to-number rows it can load.
 * ImTables.LoadRegistryInfo adds the registry view, which maps each target path to its watch path,
 * and the lookups combine both views. BuildSelectCommand and BuildInsertCommand list columns in
 * parameter order, which SetParams relies on when it copies a record's columns by position.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SybeVan.ImageManager.Common;
using SybeVan.ImageManager.Common.Win32;

namespace SybeVan.ImageManager.Data.Common
{
    internal static class SchemaUtils
    {
        private const string watchesKey = @"System\CurrentControlSet\Services\SybeVan ImageManager\Parameters\Watches";
        /// <summary>
        /// Captures the digits between a leading letter prefix and a trailing letter suffix; the
        /// sst2 alternative is tried first, so "sst27Items" gives 7, and "Images12Data" gives 12.
        /// </summary>
        private static readonly Regex regexIndexedTable = new Regex(@"^(?:sst2|[a-zA-Z]+)(\d+)[a-zA-Z]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal class ImTables
        {
            /// <summary>
            /// Groups numbered table names by their parsed number; several names can share one
            /// number.
            /// </summary>
            private readonly Dictionary<int, List<string>> indexedTables = new Dictionary<int, List<string>>();
            /// <summary>
            /// Filled from the WatchPaths and TargetPaths tables by GetSourceTables when
            /// loadIndices is set; keys are path strings and values are their numbers.
            /// </summary>
            private readonly Dictionary<string, int> watchPathsIndex = new Dictionary<string, int>();
            private readonly Dictionary<string, int> targetPathsIndex = new Dictionary<string, int>();

            internal Dictionary<int, List<string>> IndexedTables { get { return indexedTables; } }
            internal bool HasWatchPaths { get; private set; }
            internal bool HasTargetPaths { get; private set; }
            internal Dictionary<string, int> WatchPathsIndex { get { return watchPathsIndex; } }
            internal Dictionary<string, int> TargetPathsIndex { get { return targetPathsIndex; } }
            /// <summary>
            /// Null until LoadRegistryInfo runs, which makes IsFolderManaged and IsTargetManaged
            /// accept every path.
            /// </summary>
            internal HashSet<string> WatchPaths { get; private set; }
            internal Dictionary<string, string> TargetPaths { get; private set; }

            internal void Add(string tableName)
            {
                int index = GetTableIndex(tableName);
                if (index != -1)
                {
                    List<string> tables;

                    if (!indexedTables.TryGetValue(index, out tables))
                    {
                        tables = new List<string>();
                        indexedTables.Add(index, tables);
                    }

                    tables.Add(tableName);

                    return;
                }

                // A name that is neither numbered nor one of the two path tables is dropped.
                if (tableName == "WatchPaths")
                {
                    HasWatchPaths = true;
                    return;
                }

                if (tableName == "TargetPaths")
                {
                    HasTargetPaths = true;
                }
            }

            internal void LoadRegistryInfo()
            {
                HashSet<string> watchPaths;
                Dictionary<string, string> targetPaths;
                SchemaUtils.LoadRegistryInfo(out watchPaths, out targetPaths);
                WatchPaths = watchPaths;
                TargetPaths = targetPaths;
            }

            internal bool IsFolderManaged(string path)
            {
                // Matching is exact and case-sensitive while registry paths are stored lowercased,
                // so callers need to pass lowercased paths; an absent registry key leaves an empty
                // set, and then nothing is managed.
                return WatchPaths == null || WatchPaths.Contains(path);
            }

            internal bool IsTargetManaged(string path)
            {
                return TargetPaths == null || TargetPaths.ContainsKey(path);
            }

            internal int GetAssociatedFolderIndex(int targetIndex)
            {
                // Walks from the target number to the target path, then to the watch path, then to
                // the watch number; for example, target 3 named "d:\vm\a.vmdk", mapped to watch
                // "c:\data" numbered 1, returns 1, and a break in any link returns -1.
                if (TargetPaths == null || targetIndex == -1)
                {
                    return -1;
                }

                var entry = TargetPathsIndex.FirstOrDefault(pair => pair.Value == targetIndex);
                // FirstOrDefault yields a default pair with a null key when no target has this
                // number.
                if (string.IsNullOrEmpty(entry.Key))
                {
                    return -1;
                }

                string watchPath;
                int watchPathIndex;
                if (TargetPaths.TryGetValue(entry.Key, out watchPath) && WatchPathsIndex.TryGetValue(watchPath, out watchPathIndex))
                {
                    return watchPathIndex;
                }

                return -1;
            }

            internal IEnumerable<string> GetAllTables()
            {
                // Only numbered tables are returned; the two path tables are reported through
                // flags instead.
                return from list in indexedTables.Values
                       from item in list
                       select item;
            }
        }

        internal static ImTables GetSourceTables(DatabaseInstance instance, bool loadIndices)
        {
            ImTables tables = new ImTables();
            // The connection is disposed before the mappings are loaded; LoadMappings reads
            // through the instance on its own.
            using (var conn = instance.Connection())
            {
                foreach (string table in instance.GetUserTables(conn))
                {
                    // Names starting with sCloud are excluded from every group.
                    if (!table.StartsWith("sCloud"))
                        tables.Add(table);
                }
            }

            if (loadIndices)
            {
                // Each mapping table is read only when it was found among the user tables.
                if (tables.HasWatchPaths)
                {
                    LoadMappings(instance, "WatchPaths", tables.WatchPathsIndex);
                }

                if (tables.HasTargetPaths)
                {
                    LoadMappings(instance, "TargetPaths", tables.TargetPathsIndex);
                }
            }

            return tables;
        }

        /// <summary>
        /// Always returns non-null collections, which are empty when the Watches key is absent.
        /// Each watch subkey supplies a Path, and the target paths under its HeadStart\*\Targets
        /// and Replicate\* subkeys are mapped to that lowercased path.
        /// </summary>
        internal static void LoadRegistryInfo(out HashSet<string> watchPaths, out Dictionary<string, string> targetPaths)
        {
            watchPaths = new HashSet<string>();
            targetPaths = new Dictionary<string, string>();
            using (var reg = Registry.LocalMachine.OpenSubKey(watchesKey))
            {
                if (reg != null)
                {
                    string[] watchIds = reg.GetSubKeyNames();
                    for (int i = 0; i < watchIds.Length; i++)
                    {
                        var watchId = watchIds[i];
                        if (string.IsNullOrEmpty(watchId))
                            continue;

                        using (var watchKey = reg.OpenSubKey(watchId))
                        {
                            if (watchKey != null)
                            {
                                string watch = string.Empty;
                                try
                                {
                                    // A missing Path makes ToString throw, and the catch skips the
                                    // whole watch, including its HeadStart and Replicate entries;
                                    // the set ignores duplicate paths.
                                    watch = watchKey.GetValue("Path").ToString().ToLower();
                                    watchPaths.Add(watch);
                                }
                                catch { continue; }

                                using (var headStartKey = watchKey.OpenSubKey("HeadStart"))
                                {
                                    if (headStartKey != null)
                                    {
                                        string[] keys = headStartKey.GetSubKeyNames();
                                        for (int j = 0; j < keys.Length; j++)
                                        {
                                            using (var itemKey = headStartKey.OpenSubKey(keys[j]))
                                            {
                                                if (itemKey != null)
                                                {
                                                    int headStartOperation;
                                                    try
                                                    {
                                                        // A missing or non-integer Type makes the cast
                                                        // throw, which skips this HeadStart item and all its
                                                        // targets.
                                                        headStartOperation = (int)itemKey.GetValue("Type");
                                                    }
                                                    catch { continue; }

                                                    using (var targetsKey = itemKey.OpenSubKey("Targets"))
                                                    {
                                                        if (targetsKey != null)
                                                        {
                                                            string[] targetKeys = targetsKey.GetSubKeyNames();
                                                            for (int k = 0; k < targetKeys.Length; k++)
                                                            {
                                                                var targetId = targetKeys[k];
                                                                if (string.IsNullOrEmpty(targetId))
                                                                    continue;

                                                                using (var target = targetsKey.OpenSubKey(targetId))
                                                                {
                                                                    // Any failure for one target, such as a missing
                                                                    // value, a missing subkey or a path already in
                                                                    // targetPaths, skips only that target.
                                                                    try
                                                                    {
                                                                        string vmdkPath;
                                                                        // AlienRestore uses the virtual file name alone;
                                                                        // other operations join Destination and VirtualFile
                                                                        // with a backslash.
                                                                        if (headStartOperation == (int)HeadStartOperation.AlienRestore)
                                                                        {
                                                                            vmdkPath = target.GetValue("VirtualFile").ToString().ToLower();
                                                                        }
                                                                        else
                                                                        {
                                                                            vmdkPath = target.GetValue("Destination").ToString().ToLower() + @"\" + target.GetValue("VirtualFile").ToString().ToLower();
                                                                            if (headStartOperation == (int)HeadStartOperation.BareMetal)
                                                                            {
                                                                                // For BareMetal every slash, pipe and backslash
                                                                                // becomes %, so Destination "D:\Vm" plus "disk.vmdk"
                                                                                // gives "d:%vm%disk.vmdk".
                                                                                vmdkPath = vmdkPath.Replace('/', '%');
                                                                                vmdkPath = vmdkPath.Replace('|', '%');
                                                                                vmdkPath = vmdkPath.Replace('\\', '%');
                                                                            }
                                                                        }
                                                                        targetPaths.Add(vmdkPath, watch);
                                                                    }
                                                                    catch { continue; }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                using (var replicateKey = watchKey.OpenSubKey("Replicate"))
                                {
                                    if (replicateKey != null)
                                    {
                                        string[] keys = replicateKey.GetSubKeyNames();
                                        for (int j = 0; j < keys.Length; j++)
                                        {
                                            using (var itemKey = replicateKey.OpenSubKey(keys[j]))
                                            {
                                                if (itemKey != null)
                                                {
                                                    try
                                                    {
                                                        // Replicate destinations are mapped to the watch
                                                        // path unchanged apart from lowercasing; a missing
                                                        // Destination or a duplicate key skips that item.
                                                        targetPaths.Add(itemKey.GetValue("Destination").ToString().ToLower(), watch);
                                                    }
                                                    catch { continue; }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        internal static int GetTableIndex(string tableName)
        {
            // Returns -1 for names the pattern rejects, such as WatchPaths, which has no digits.
            var match = regexIndexedTable.Match(tableName);
            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value);
            }
            return -1;
        }

        public static void SetParams(this IList<DbParameter> param, IDataRecord val)
        {
            // Copies by position: parameter i gets column i, so the record must have at least as
            // many columns, in the order the parameters were mapped.
            for (int i = 0; i < param.Count; ++i)
            {
                param[i].Value = val[i];
            }
        }

        public static byte[] FromHexString(string hexStr)
        {
            // Reads two characters per byte, so "0aFf" gives {0x0A, 0xFF}; a trailing odd
            // character is ignored, and a non-hex pair makes Convert.ToByte throw.
            int numChars = hexStr.Length / 2;
            byte[] bytes = new byte[numChars];
            for (int i = 0; i < numChars; ++i)
                bytes[i] = Convert.ToByte(hexStr.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static string BuildInsertCommand(IList<DBParam> @params, string tableName)
        {
            var query = new StringBuilder("INSERT INTO ");
            query.Append(tableName);
            query.Append("(");
            int commaSeparatedCount = 0;
            foreach (var p in @params.Where(p => p.IsDstParam))
            {
                // Drops the first character of each name, so a parameter named "@Id" becomes
                // column Id.
                query.Append(p.Name, 1, p.Name.Length - 1);
                query.Append(",");
                commaSeparatedCount++;
            }
            // Removes the trailing comma before the column list is closed.
            query.Remove(query.Length - 1, 1);
            query.Append(") VALUES (");
            // Writes count minus one "?," placeholders and a final "?)", so destination names
            // "@Id" and "@Name" on table T give "INSERT INTO T(Id,Name) VALUES (?,?)".
            for (int c = 0; c < commaSeparatedCount - 1; ++c)
            {
                query.Append("?,");
            }
            query.Append("?)");

            return query.ToString();
        }

        public static string BuildSelectCommand(IList<DBParam> @params, string tableName)
        {
            var query = new StringBuilder("SELECT ");
            // Only source parameters are listed, in list order, so "@Id" and "@Name" give "SELECT
            // Id,Name FROM T" once the last comma is removed.
            foreach (var p in @params.Where(p => p.IsSrcParam))
            {
                query.Append(p.Name, 1, p.Name.Length - 1);
                query.Append(",");
            }
            query.Remove(query.Length - 1, 1);
            query.Append(" FROM ");
            query.Append(tableName);

            return query.ToString();
        }

        private static void LoadMappings(DatabaseInstance db, string table, Dictionary<string, int> dict)
        {
            foreach (var r in db.ExecuteReader(string.Format("SELECT * FROM {0}", table), null, table))
            {
                // Each row's first column must be a string key and its second an int;
                // Dictionary.Add throws on a repeated key.
                dict.Add(r.GetString(0), r.GetInt32(1));
            }
        }
    }
}
