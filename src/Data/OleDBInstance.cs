/*
 * Supplies the OLE DB (Jet/ACE) flavour of the image manager's database layer. The constructor
 * resolves the System.Data.OleDb factory and builds a connection string whose Provider depends on
 * process bitness. GetString maps every Strings value to Access SQL text. That text holds
 * composite-format slots such as {0} for table names, which must be filled before execution, and
 * "?" or "@Name" markers, which OLE DB binds by position. The remaining overrides add date
 * parameters, filter system tables out of the table list, and give every thread the instance
 * itself as its lock.
 */
using SybeVan.ImageManager.Data.Common;
using SybeVan.ImageManager.Data.Statements;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;

namespace SybeVan.ImageManager.Data
{
    public class OleDBInstance : DatabaseInstance
    {
        /// <summary>
        /// Invariant name passed to DbProviderFactories.GetFactory; it must match a registered
        /// ADO.NET provider for the constructor to get a factory.
        /// </summary>
        const string OleDbFactory = "System.Data.OleDb";
        /// <summary>
        /// Value for the Provider keyword in 32-bit processes; the constructor picks between this
        /// and MSAceProvider.
        /// </summary>
        const string MSJetProvider = "Microsoft.Jet.Oledb.4.0";
        const string MSAceProvider = "Microsoft.ACE.OLEDB.12.0";

        /// <summary>
        /// Builds everything from the file path alone, so callers never assemble connection strings
        /// for this provider themselves.
        /// </summary>
        public OleDBInstance(string dataSource)
            : base(Provider.OleDB)
        {
            // Stored in the inherited dbFactory field, so the rest of the base class creates its
            // objects from the OLE DB factory.
            dbFactory = DbProviderFactories.GetFactory(OleDbFactory);
            // The builder quotes values when needed, so a dataSource containing a semicolon or an
            // equals sign still ends up as one Data Source value.
            DbConnectionStringBuilder builder = dbFactory.CreateConnectionStringBuilder();
            builder.Add("Data Source", dataSource);

            // JET doesn't work on 64-bit processes for some reason
            builder.Add("Provider", SybeVan.ImageManager.Common.Utils.Is64BitProcess ? MSAceProvider : MSJetProvider);
            // Only the finished string is kept in the inherited field; changing the path or
            // provider later means building a new instance.
            connectionString = builder.ConnectionString;
        }
        /// <summary>
        /// OleDbType.Date is the OLE Automation date type that Access DateTime columns use, so
        /// parameters compared with CreateTime, SyncTime and similar columns bind with a matching
        /// type.
        /// </summary>
        public override DbParameter NewDateParam(string name) { return new OleDbParameter(name, OleDbType.Date); }
        /// <summary>
        /// The Where is deferred, so the filter only runs when the caller enumerates the result.
        /// Matching is case-insensitive on the first four letters, so a user table named "msysLog"
        /// is dropped along with "MSysObjects".
        /// </summary>
        public override IEnumerable<string> GetUserTables(DbConnection conn)
        {
            return GetTables(conn) // for some reason OLEDB gives us access to system objects
                                   // filter out the system tables (start with MSys)
                    .Where(name => !name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns Access SQL for the requested Strings key; any key without a case here throws.
        /// The table-definition cases return only the column list and key clause, not a full CREATE
        /// TABLE statement.
        /// </summary>
        public override string GetString(Strings s)
        {
            switch (s)
            {
                case Strings.checkForTable: 
                    // The table name goes into a quoted literal through {0} rather than a
                    // parameter, and the result is a count, so any value above zero means the
                    // table exists.
                    return "SELECT COUNT(*) FROM MSYSObjects WHERE Type = 1 AND [Name]='{0}'";

                case Strings.mapTableDef: 
                    // "Index" here is a column name, and AUTOINCREMENT gives it increasing numbers
                    // while Path alone is the primary key.
                    return "Path String NOT NULL, Index AUTOINCREMENT, Primary Key (Path)";

                case Strings.wFilesDef: 
                    // The key is (Name, FileGuid), so one Name can appear on several rows with
                    // different FileGuid values; Id is AUTOINCREMENT but not part of the key.
                    // Marked, Flags and VerifyStatus default to 0.
                    return "Id AUTOINCREMENT, Name String NOT NULL, FileGuid Guid NOT NULL, ParentGuid Guid NOT NULL, " +
                        "SetGuid Guid NOT NULL, SnapshotGuid Guid, Flags Int DEFAULT 0 NOT NULL, SyncTime DateTime NOT NULL, " +
                        "CreateTime DateTime NOT NULL, ImageType Int NOT NULL, LastInSpanSet Bit NOT NULL, FileSize Double NOT NULL, " +
                        "Marked Int DEFAULT 0 NOT NULL, LastVerified DateTime, MD5 String(32), VerifyStatus SmallInt DEFAULT 0 NOT NULL, " +
                        "VerifyFailed DateTime, Primary Key (Name, FileGuid)";

                case Strings.imageSetDef:
                    // No primary key is declared, so nothing in this definition stops two rows
                    // from having the same SetGuid.
                    return "Id AUTOINCREMENT, Machine String(32), Volume Byte, BaseName String, SetGuid Guid NOT NULL, Images Int DEFAULT 0 NOT NULL, LatestCreateTime DateTime NOT NULL, SyncTime DateTime NOT NULL";

                case Strings.queueTableDef:
                    // Name alone is the key, so inserting a name that is already queued fails with
                    // a key violation. Column order matches the INSERT ... SELECT statements
                    // below, which rely on it.
                    return "Name String Primary Key NOT NULL, CreateTime DateTime NOT NULL, FileGuid Guid NOT NULL, ParentGuid Guid NOT NULL, SetGuid Guid NOT NULL, FileSize Double NOT NULL";

                case Strings.partsTableDef: 
                    // Key is (Name, PartNumber); BINARY(16) and BINARY(32) fit raw MD5 and SHA-256
                    // digests exactly, and PartNumber defaults to 1.
                    return "Name String NOT NULL, PartNumber Int DEFAULT 1 NOT NULL, Md5 BINARY(16), Sha256 BINARY(32), BytesSent Double, PRIMARY KEY (Name, PartNumber)";

                case Strings.advVerifyTableDef: 
                    // One verification row per (Name, Type); Comment is Memo, so it is not limited
                    // to the 255 characters of a Text column.
                    return "Name String NOT NULL, Type Int NOT NULL, VerifiedTime DateTime NOT NULL, Status Int NOT NULL, Comment Memo, PRIMARY KEY (Name, Type)";

                case Strings.sentTableDef: 
                    // Name is the only column with a uniqueness rule; most others may be NULL,
                    // which several cleanup queries below test for.
                    return "Name String Primary Key NOT NULL, CreateTime DateTime, FileGuid Guid, SetGuid Guid, FileSize Double NOT NULL, StartSend DateTime, Sent DateTime, BytesSent Double NOT NULL, Sync DateTime, SrcDeleted DateTime";
                
                case Strings.selectMapEntry: 
                    return "SELECT Index, Path FROM {0}";

                case Strings.selectMapIndex: 
                    // The path is formatted into a quoted literal through {1} rather than bound as
                    // a parameter.
                    return "SELECT Index FROM {0} WHERE path='{1}'";

                case Strings.selectFileEntryId: 
                    return "SELECT Id FROM {0} WHERE Name=?";

                case Strings.selectRemoveEntries: 
                    // Ordered oldest first, so callers reading sequentially remove the oldest
                    // stale entries first.
                    return "SELECT Name, ImageType, Id FROM {0} WHERE SyncTime<? ORDER BY CreateTime ASC";

                case Strings.selectDeleteEntry: 
                    return "SELECT Id, SetGuid FROM {0} WHERE Name=?";

                case Strings.selectFilesCollapsed: 
                    // Only rows with a negative Marked value are returned; the reset statement
                    // further down sets these back to 0 for a set.
                    return "SELECT Name, Id, CreateTime FROM {0} WHERE SetGuid=? AND Marked<0";

                case Strings.enforceKeepPolicy: 
                    // Self-join in which w1.Marked holds the Id of another row w2. With {1}=2, it
                    // returns type-2 rows pointing at a row of type 3 or above that was created
                    // before the bound time, has VerifyStatus>0, and is either verified or itself
                    // marked. Parameters bind in order: SetGuid, then time.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType={1} AND w2.ImageType>{1} AND w2.CreateTime<? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";
                case Strings.enforceCDCWKeepPolicy:
                    // Same shape as the previous query, but w1 may be of type {1} or lower and
                    // w2's CreateTime may equal the bound.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType<={1} AND w2.ImageType>{1} AND w2.CreateTime<=? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";

                case Strings.enforceCMKeepPolicy:
                    // Same shape again, but w1 must be of type {1} or higher; w2 still needs a
                    // strictly higher type and a strictly earlier CreateTime.
                    return "SELECT w1.Name, w1.Id, w1.CreateTime FROM {0} w1 INNER JOIN {0} w2 ON w1.Marked=w2.Id WHERE w1.SetGuid=? AND w1.Marked>0 AND w1.ImageType>={1} AND w2.ImageType>{1} AND w2.CreateTime<? AND w2.VerifyStatus>0 AND (w2.LastVerified IS NOT NULL OR w2.Marked>0) ORDER BY w1.CreateTime";

                case Strings.nextFileInChain: 
                    // The newest row comes first, and the higher ImageType wins when two rows
                    // share a CreateTime.
                    return "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND ImageType>0 AND Marked=0 ORDER BY CreateTime DESC, ImageType DESC";

                case Strings.finalizeHSR:
                    // In Access SQL, "\" is integer division, so (Flags \ 8) mod 8 reads bits 3 to
                    // 5 as a value from 0 to 7. For example, Flags=41 gives 41\8=5 and 5 mod 8=5,
                    // so the row is excluded, while Flags=8 gives 1 and the row stays.
                    return "SELECT Name FROM {0} WHERE CreateTime=? AND SetGuid=? AND ImageType<=? AND (Flags \\ 8) mod 8 <> 5 ORDER BY ImageType DESC";

                case Strings.finalHSRFile1:
                    // Picks the newest .spi row of a set; on equal CreateTime the lowest positive
                    // ImageType is chosen.
                    return "SELECT TOP 1 Name, FileGuid, ParentGuid FROM {0} WHERE ImageType>0 " +
                        "AND Name LIKE '%.spi' AND SetGuid=? AND (Flags \\ 8) mod 8 <> 5 ORDER BY CreateTime DESC, ImageType ASC";

                case Strings.finalHSRFile2:
                    // Like the previous query, but narrowed to one FileGuid, so ordering by
                    // ImageType alone decides among that file's rows.
                    return "SELECT TOP 1 Name, FileGuid, ParentGuid FROM {0} WHERE Name " +
                        "LIKE '%.spi' AND SetGuid=? AND FileGuid=? AND ImageType>0 AND (Flags \\ 8) mod 8 <> 5 ORDER BY ImageType ASC";

                case Strings.nextHSRFile1:
                    // Returns every CreateTime in the set, newest first, with no TOP clause, so
                    // callers read as many rows as they need.
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND (Flags \\ 8) mod 8 <> 5 ORDER BY CreateTime DESC";

                case Strings.nextHSRFile2:
                    // Has no ORDER BY, so if several rows qualify, which one TOP 1 returns is not
                    // defined. The name in {2} is formatted into a literal, and {1} may name a
                    // different table from {0}.
                    return "SELECT TOP 1 Name, FileGuid, FileSize, CreateTime FROM {0} WHERE SetGuid=? " +
                        "AND ParentGuid IN (SELECT FileGuid FROM {1} WHERE Name='{2}') AND CreateTime<=?";

                case Strings.nextHSRFile3:
                    // Returns every .spf row of the set that passes the flag filter, in no
                    // particular order.
                    return "SELECT Name, FileGuid, FileSize, CreateTime FROM {0} WHERE Name LIKE '%.spf' " +
                        "AND SetGuid=? AND (Flags \\ 8) mod 8 <> 5";

                case Strings.nextHSRFile4:
                    // Finds the newest .spi child of the named file that is created no later than
                    // the bound; ties go to the higher ImageType.
                    return "SELECT TOP 1 Name, FileGuid, FileSize, CreateTime FROM {0} WHERE Name LIKE '%.spi' AND SetGuid=? " +
                        "AND ImageType>0 AND ParentGuid IN (SELECT FileGuid FROM {1} WHERE Name='{2}') AND CreateTime<=? " +
                        "AND (Flags \\ 8) mod 8 <> 5 ORDER BY CreateTime DESC, ImageType DESC";

                case Strings.dailyCollapse:
                    // AND binds tighter than OR, so rows qualify as either (Marked=0 and type 1)
                    // or (Marked>=0 and type above 1). The LIKE '{1}' branch lets a name matching
                    // the formatted pattern through even when its flag value is 5. The CreateTime
                    // window is half-open.
                    return "SELECT * FROM {0} WHERE SetGuid=? AND (Marked=0 AND ImageType=1 OR Marked>=0 AND " +
                        "ImageType>1) AND CreateTime>=? AND CreateTime<? AND Name LIKE '%.spi' AND ((Flags \\ 8) mod 8 <> 5 OR " +
                        "Name LIKE '{1}') ORDER BY CreateTime DESC, ImageType DESC";

                case Strings.otherCollapse: 
                    // The "?" markers bind as SetGuid, an upper CreateTime bound, then a minimum
                    // ImageType. The {1} pattern works as in dailyCollapse.
                    return "SELECT * FROM {0} WHERE SetGuid=? AND Marked>=0 AND CreateTime<? AND ImageType>=? AND Name LIKE " +
                        "'%.spi' AND ((Flags \\ 8) mod 8 <> 5 OR Name LIKE '{1}') ORDER BY CreateTime DESC, ImageType DESC";

                case Strings.oldestCollapsePriorToPolicyTime: 
                    // The two time markers bind in the order upper bound, then lower bound. Both
                    // are exclusive, and the oldest matching row is returned.
                    return "SELECT TOP 1 Name, FileGuid, CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} AND Marked=0 AND " + 
                        "CreateTime<? AND CreateTime>? ORDER BY CreateTime ASC";

                case Strings.dependentFiles: 
                    // {1} must already be a comma-separated list of quoted names. The query counts
                    // unmarked rows whose parent is one of those files and that are either newer
                    // than the bound or carry flag value 5.
                    return "SELECT COUNT(*) FROM {0} WHERE Marked=0 AND (CreateTime>? OR (Flags \\ 8) mod 8 = 5) AND ParentGuid " +
                        "IN (SELECT FileGuid FROM {0} WHERE Name IN ({1}))";

                case Strings.targetNextFile:
                    // Picks a queued file whose parent is not itself still queued. Ordering uses
                    // LEN before Name, so "img2.spi" (8 characters) comes before "img10.spi" (9),
                    // unlike a plain text sort.
                    return "SELECT TOP 1 q.Name, q.FileGuid, q.ParentGuid, q.FileSize, q.CreateTime, q.SetGuid FROM {0} q " +
                        "LEFT JOIN {1} f ON q.Name = f.Name WHERE q.ParentGuid NOT IN (SELECT FileGuid FROM {0}) " +
                        "ORDER BY q.CreateTime, q.FileGuid, f.LastInSpanSet DESC, LEN(q.Name), q.Name";

                case Strings.targetNextFileChain:
                    // Same selection as targetNextFile but restricted to one set; the only marker
                    // is SetGuid.
                    return "SELECT TOP 1 q.Name, q.FileGuid, q.ParentGuid, q.FileSize, q.CreateTime, q.SetGuid FROM {0} q " +
                        "LEFT JOIN {1} f ON q.Name = f.Name WHERE q.SetGuid=? AND q.ParentGuid NOT IN (SELECT FileGuid FROM {0}) " +
                        "ORDER BY q.CreateTime, q.FileGuid, f.LastInSpanSet DESC, LEN(q.Name), q.Name";

                case Strings.insertToQueueUsingSent:
                    // The LEFT JOIN with s.Name IS NULL keeps only files not already listed in
                    // {2}. {3} is a formatted list of image types. No column list is given, so the
                    // selected columns must stay in the same order as queueTableDef.
                    return "INSERT INTO {0} SELECT w.Name, w.CreateTime, w.FileGuid, w.ParentGuid, w.SetGuid, w.FileSize FROM {1} w " +
                        "LEFT JOIN {2} s ON w.Name=s.Name WHERE s.Name IS NULL AND w.SetGuid=? AND w.ImageType IN ({3}) " +
                        "AND w.VerifyStatus>=0 AND (w.Flags \\ 8) mod 8 <> 5";

                case Strings.insertToQueueWithoutSent: 
                    // Same as the previous statement without the check against the sent table, so
                    // names already queued will hit the queue's Name key.
                    return "INSERT INTO {0} SELECT Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} WHERE SetGuid=? AND " +
                        "ImageType IN ({2}) AND VerifyStatus>=0 AND (Flags \\ 8) mod 8 <> 5";

                case Strings.insertToQueueSubChain: 
                    // Queues at most one row, the highest ImageType of the given FileGuid that is
                    // above the bound and not yet present in {2}.
                    return "INSERT INTO {0} SELECT TOP 1 Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} w " +
                        "WHERE SetGuid=? AND FileGuid=? AND ImageType>? AND Name NOT IN (SELECT Name FROM {2}) AND (Flags \\ 8) " +
                        "mod 8 <> 5 ORDER BY ImageType DESC";

                case Strings.insertIntoPartsTable: 
                    // {1}/{2} add column names and {3}/{4} their value markers, so they must be
                    // filled in matching pairs. The OLE DB provider binds "@Name"-style markers by
                    // the order parameters are added, not by name.
                    return "INSERT INTO {0} (Name, PartNumber, BytesSent{1}{2}) VALUES (@Name, @PartNumber, @BytesSent{3}{4})";

                case Strings.insertIntoFileTable: 
                    // Twelve columns and twelve markers; parameters must be added in exactly this
                    // column order.
                    return "INSERT INTO {0} (Name,SyncTime,CreateTime,FileGuid,ParentGuid,SetGuid,SnapshotGuid,Flags,ImageType,LastInSpanSet,FileSize,VerifyStatus) VALUES (?,?,?,?,?,?,?,?,?,?,?,?)";

                case Strings.insertIntoFileTableOverloaded: 
                    // For each column appended through {1}, {2} must append one more marker,
                    // keeping the two lists the same length.
                    return "INSERT INTO {0} (Name,FileGuid,ParentGuid,SetGuid,SyncTime,CreateTime,ImageType,LastInSpanSet,FileSize,Marked,Flags,VerifyStatus{1}) " +
                        "VALUES (?,?,?,?,?,?,?,?,?,?,?,?{2})";

                case Strings.insertIntoHashTable: 
                    // The Hash column used here is not part of partsTableDef; removeHashColumn
                    // below drops a column of that name.
                    return "INSERT INTO {0} (Name, Hash) VALUES (?,?)";

                case Strings.insertIntoQueueTable: 
                    return "INSERT INTO {0} (Name, FileGuid, ParentGuid, SetGuid, CreateTime, FileSize) VALUES(?,?,?,?,?,?)";

                case Strings.insertIntoQueueTableBasedOnConditions: 
                    // Copies one file's row into the queue using the column order of
                    // queueTableDef; markers bind as Name, SetGuid, FileGuid.
                    return "INSERT INTO {0} SELECT Name, CreateTime, FileGuid, ParentGuid, SetGuid, FileSize FROM {1} WHERE Name=? AND SetGuid=? AND FileGuid=?";

                case Strings.insertIntoSetTable: 
                    return "INSERT INTO {0} (Machine,Volume,BaseName,SetGuid,Images,LatestCreateTime,SyncTime) VALUES (?,?,?,?,?,?,?)";

                case Strings.insertIntoRemoteTable: 
                    // Sync is NOT NULL in remoteTableDef, so a value must always be bound for the
                    // third marker.
                    return "INSERT INTO {0} (Name,FileSize,Sync) VALUES (?,?,?)";

                case Strings.insertIntoSentTable: 
                    return "INSERT INTO {0} (Name,CreateTime,FileGuid,SetGuid,FileSize,BytesSent,Sync) VALUES (?,?,?,?,?,?,?)";

                case Strings.insertIntoSentTableOverloaded: 
                    // The column order differs from insertIntoSentTable, so parameter order must
                    // follow this list and not that one.
                    return "INSERT INTO {0} (Name,FileGuid,FileSize,CreateTime,SetGuid,BytesSent,Sync,StartSend,Sent) VALUES (?,?,?,?,?,?,?,?,?)";

                case Strings.insertIntoAdvVerifyTable: 
                    return "INSERT INTO {0} (Name, Type, VerifiedTime, Status) VALUES (?,?,?,?)";

                case Strings.insertIntoAdvVerifyTableOverloaded:
                    return "INSERT INTO {0} (Name, Type, VerifiedTime, Status, Comment) VALUES (?,?,?,?,?)";

                case Strings.deleteFromAWSPartsTableByName:
                    // The name is formatted into a quoted literal rather than bound.
                    return "DELETE FROM {0} WHERE Name = '{1}'";

                case Strings.deleteFromTableWithoutCondition: 
                    return "DELETE FROM {0}";

                case Strings.deleteFromTableByName: 
                    return "DELETE FROM {0} WHERE Name=?";

                case Strings.deleteFromTableByNames: 
                    // {1} must be a ready-made comma-separated list of quoted names.
                    return "DELETE FROM {0} WHERE Name IN ({1})";

                case Strings.deleteFromSentTableWithConditions: 
                    // Removes a sent row only after SrcDeleted has been set, for example by the
                    // mark...ForRemoval updates below.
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
                    // The subquery selects names from {1} by SyncTime, so verification rows go
                    // with the file rows that the SyncTime-based delete targets.
                    return "DELETE FROM {0} WHERE Name IN (SELECT Name FROM {1} WHERE SyncTime<?)";

                case Strings.cloudGetNextFileInChain: 
                    // Returns the child with the highest ImageType among rows whose ParentGuid
                    // matches, within one set.
                    return "SELECT TOP 1 Name, FileGuid, ImageType, FileSize, CreateTime, Flags FROM {0} WHERE ParentGuid=? AND SetGuid=? ORDER BY ImageType DESC";

                case Strings.cloudGetNextSentFileInChain: 
                    // Only files already present in the sent table {1} are returned, matched on
                    // FileGuid.
                    return "SELECT TOP 1 s.Name, s.FileGuid FROM {0} f INNER JOIN {1} s ON f.FileGuid = s.FileGuid WHERE f.ParentGuid=?";

                case Strings.cloudSelectCreateTime: 
                    return "SELECT TOP 1 CreateTime FROM {0} WHERE FileGuid=? AND SetGuid=?";

                case Strings.cloudSelectNewestVerifiedCreateTime:
                    // Excludes ImageType 1 and requires VerifyStatus exactly 1.
                    return "SELECT TOP 1 CreateTime FROM {0} WHERE SetGuid=? AND ImageType<>1 AND VerifyStatus=1 ORDER BY CreateTime DESC";

                case Strings.cloudSelectNewestGuid: 
                    return "SELECT TOP 1 FileGuid FROM {0} WHERE SetGuid=? ORDER BY CreateTime DESC";

                case Strings.selectPartsHash: 
                    return "SELECT Name, PartNumber, Hash FROM {0} WHERE Hash IS NOT NULL";

                case Strings.remoteTableDef: 
                    return "Name String Primary Key NOT NULL, FileSize Double NOT NULL, Sync DateTime NOT NULL";

                case Strings.replicationRecentRecordsBySet: 
                    return "SELECT c.Machine, s.Name, s.FileSize, s.CreateTime, s.StartSend, s.Sent, s.SetGuid, s.FileGuid FROM ({0} s INNER JOIN " +
                        "(SELECT SetGuid, MAX({0}.Sent) AS Sent FROM {0} WHERE SetGuid IS NOT NULL AND Sent IS NOT NULL AND StartSend IS NOT NULL GROUP BY SetGuid) s1 ON " +
                        "(s.SetGuid=s1.SetGuid  AND s.Sent=s1.Sent)) LEFT OUTER JOIN {1} c ON (s.SetGuid=c.SetGuid)";

                case Strings.replicationHasZeroDate: 
                    // Returns one row holding 1 only if some Sent equals CDate(0), the zero value
                    // of the Access date type, so callers can test for any row at all.
                    return "SELECT TOP 1 1 FROM {0} WHERE Sent = CDate(0)";

                case Strings.replicationFixZeroDate: 
                    // Rows with a zero Sent take StartSend as their Sent time and count their full
                    // FileSize as BytesSent.
                    return "UPDATE {0} SET Sent=StartSend, BytesSent=FileSize WHERE Sent = CDate(0)";

                case Strings.replicationHistory: 
                    // {2} sits between the join and ORDER BY, so it must be a complete WHERE
                    // clause or nothing.
                    return "SELECT c.Machine, s.Name, s.FileSize, s.CreateTime, s.StartSend, s.Sent, s.SetGuid, s.FileGuid FROM {0} s LEFT OUTER " +
                        "JOIN {1} c ON (s.SetGuid=c.SetGuid) {2} ORDER BY s.Sent ASC";

                case Strings.selectPartsColumns: 
                    // Name is a formatted literal here, unlike most queries that bind it.
                    return "SELECT PartNumber, Md5, Sha256, BytesSent from {0} WHERE Name = '{1}'";

                case Strings.selectTopFileByMonthlyOrRollingFile: 
                    // Returns the CreateTime of the newest row at or before the bound whose
                    // ImageType is above the given value.
                    return "SELECT TOP 1 CreateTime FROM {0} WHERE SetGuid=? AND CreateTime<=? AND ImageType>? ORDER BY CreateTime DESC";

                case Strings.selectNewestIncrementalImage: 
                    // The LEFT JOIN keeps sent rows with no matching file row (f columns NULL);
                    // otherwise the file must have a nonzero LastInSpanSet. An Access Bit is -1 or
                    // 0, so "<>0" covers a true value.
                    return "SELECT TOP 1 s.CreateTime FROM {0} s LEFT JOIN {1} f ON f.Name=s.Name WHERE s.SetGuid=? AND s.ImageType>0 " +
                        "AND (f.LastInSpanSet IS NULL OR f.LastInSpanSet<>0) ORDER BY s.CreateTime DESC";

                case Strings.selectNewestImageByType: 
                    return "SELECT TOP 1 s.CreateTime FROM {0} s LEFT JOIN {1} f ON f.Name=s.Name WHERE s.SetGuid=? AND s.ImageType=? " +
                        "AND (f.LastInSpanSet IS NULL OR f.LastInSpanSet<>0) ORDER BY s.CreateTime DESC";

                case Strings.selectDistinctNameFromPartsTable: 
                    return "SELECT DISTINCT Name FROM {0} WHERE Name IS NOT NULL";

                case Strings.fileDetailsQuery:
                    // Markers bind as SetGuid, FileGuid, Marked; the highest ImageType row is
                    // returned.
                    return "SELECT TOP 1 ParentGuid, Name, VerifyStatus FROM {0} WHERE SetGuid=? AND FileGuid=? AND Marked=? ORDER BY ImageType DESC";

                case Strings.getFileVefiryStatus: 
                    return "SELECT VerifyStatus FROM {0} WHERE Name=?";

                case Strings.getFileCountBasedOnType: 
                    // The "=" subquery needs {1} to match at most one row; Jet raises an error if
                    // it returns several. fileCountByNameAndImageType below uses IN instead.
                    return "SELECT COUNT(*) FROM {0} WHERE FileGuid=(SELECT FileGuid FROM {0} WHERE Name='{1}') AND ImageType=?";

                case Strings.getFileCountBasedOnSetAndTime: 
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND CreateTime>?";

                case Strings.getMarkedFileBasedOnFileAndType: 
                    // Returns only ImageType 1 rows whose Marked is positive.
                    return "SELECT Marked FROM {0} WHERE Marked>0 AND SetGuid=? AND FileGuid=? AND ImageType=1";

                case Strings.getImageForAdvVerification: 
                    return "SELECT f.Name, f.ParentGuid, f.ImageType, f.CreateTime, v.Status FROM ({0} f INNER JOIN " +
                        "(SELECT TOP 1 Name FROM {0} WHERE SetGuid=? AND ImageType>=? AND (Name LIKE '%.spi' OR Name LIKE '%.spf') ORDER BY CreateTime DESC, ImageType ASC) f1 " +
                        "ON (f1.Name=f.Name)) LEFT JOIN {1} v ON f.Name=v.Name WHERE v.Name IS NULL OR v.Type=?";

                case Strings.getIntradailyImageCountInOneDay:
                    // The window is half-open: a row created exactly at the end bound belongs to
                    // the next day's count.
                    return "SELECT COUNT(*) FROM {0} WHERE ImageType>1 AND CreateTime>=? AND CreateTime<?";

                case Strings.getVerifiedImageCountInOneDay:
                    // Same half-open window as the previous count, applied to LastVerified.
                    return "SELECT COUNT(*) FROM {0} WHERE LastVerified>=? AND LastVerified<?";

                case Strings.getSumOfFileSizes: 
                    // SUM over no rows gives NULL rather than 0.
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
                    // Half-open time window plus an upper ImageType limit; markers bind as
                    // SetGuid, start, end, type.
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND CreateTime>=? AND CreateTime<? AND ImageType<=?";

                case Strings.getLatestCreateTimeBySetGuidAndImageTypeHSR: 
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND CreateTime>=? AND ImageType<=? ORDER BY CreateTime DESC";

                case Strings.getFileDetailsBySetGuidAndDateRangeHSR: 
                    // Same filter as getFinalizedFileCountHSR, but returns the rows in time order
                    // instead of a count.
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
                    // Counts rows whose Marked equals the bound value.
                    return "SELECT COUNT(*) FROM {0} WHERE Marked=?";

                case Strings.getSentFileCountInOneDay: 
                    return "SELECT COUNT(*) FROM {0} WHERE Sent>=? AND Sent<?";

                case Strings.getCreateTimeBySetImgTypeAndMarked: 
                    // {1} is a formatted ImageType; only unmarked rows strictly before the bound
                    // are returned, newest first.
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} AND Marked=0 AND CreateTime<? ORDER BY CreateTime DESC";

                case Strings.getCreateTimeBySetAndImageType: 
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType={1} ORDER BY CreateTime DESC";

                case Strings.getOrderedFilesByCreationTime: 
                    // Returns unmarked ImageType 1 rows from the bound onward, oldest first.
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType=1 AND Marked=0 AND CreateTime>=? ORDER BY CreateTime ASC";

                case Strings.getFileDetailsOrderedByVerifyFailed: 
                    // Returns rows with a negative VerifyStatus and a recorded failure time,
                    // newest failure first.
                    return "SELECT Name, FileGuid, LastVerified, VerifyFailed FROM {0} WHERE VerifyFailed IS NOT NULL AND VerifyStatus<0 ORDER BY VerifyFailed DESC";

                case Strings.selectAllFromTable:
                    return "SELECT * FROM {0}";

                case Strings.getFileNameFromTable: 
                    return "SELECT Name from {0}";

                case Strings.getFileNameByPatternOnName:
                    return "SELECT Name FROM {0} WHERE Name LIKE ?";

                case Strings.getLatestVerifiedName: 
                    return "SELECT TOP 1 Name FROM {0} WHERE LastVerified IS NOT NULL ORDER BY LastVerified DESC";

                case Strings.getVerificationDetailsByName: 
                    return "SELECT LastVerified, VerifyFailed, VerifyStatus FROM {0} WHERE Name='{1}'";

                case Strings.getLatestVerifiedDate: 
                    return "SELECT TOP 1 LastVerified FROM {0} WHERE LastVerified IS NOT NULL ORDER BY LastVerified DESC";

                case Strings.getFilesWithVerifyStatusAndLastVerified: 
                    // Selects the same rows that updateVerifyStatusBasedOnConditionsInFileTable
                    // changes: failed rows, or rows with VerifyStatus 1 last verified before the
                    // bound.
                    return "SELECT Name, LastInSpanSet, MD5, VerifyStatus FROM {0} WHERE SetGuid=? AND Marked>=0 " +
                        "AND (VerifyStatus<0 OR (VerifyStatus=1 AND LastVerified<?)) ORDER BY CreateTime ASC";

                case Strings.allFileColumnsBySetGuidAndFileGuid: 
                    // Slot order is reversed here: {0} is the column list and {1} the table.
                    return "SELECT {0} FROM {1} WHERE Marked>=0 AND SetGuid=? AND FileGuid=?";

                case Strings.fileNamesBySetAndParentGuid:
                    // Sorted by ImageType descending, then by name for rows of equal type.
                    return "SELECT Name FROM {0} WHERE SetGuid=? AND ParentGuid=? AND Marked>=0 ORDER BY ImageType DESC, Name";

                case Strings.fileNameGuidSizeBySrcDeleted:
                    // Returns the row whose SrcDeleted was set earliest.
                    return "SELECT TOP 1 Name, FileGuid, FileSize FROM {0} WHERE SrcDeleted IS NOT NULL ORDER BY SrcDeleted ASC";

                case Strings.fileTypeAndLastInSpanSetForVerifiedFile: 
                    return "SELECT ImageType, LastInSpanSet FROM {0} WHERE Name=? AND FileGuid=? AND VerifyStatus>0 AND LastVerified IS NOT NULL";

                case Strings.fileCountWithMatchingSetGuidAndImageType: 
                    // Joins on Name and also requires a matching FileGuid, so a sent row for an
                    // older file of the same name is not counted.
                    return "SELECT COUNT(*) FROM {0} w INNER JOIN {1} s ON w.Name = s.Name WHERE w.FileGuid=s.FileGuid " +
                        "AND w.SetGuid=? AND w.ImageType>=? AND w.CreateTime>?";

                case Strings.fileCountWithNoActivityInDateRange:
                    return "SELECT COUNT(*) FROM {0} WHERE CreateTime>?"; 
                
                case Strings.setDetailsWithGuidInSentTable:
                    // Returns sets whose Images count is 0 and that still have rows in the sent
                    // table {1}.
                    return "SELECT SetGuid, Machine, BaseName, Volume, LatestCreateTime FROM {0} WHERE Images=0 AND SetGuid IN " +
                        "(SELECT DISTINCT SetGuid FROM {1})";

                case Strings.fileCountByNameAndImageType:
                    // Uses IN, so a name matching several rows still works; {1} and {2} are
                    // formatted in.
                    return "SELECT COUNT(*) FROM {0} WHERE FileGuid IN (SELECT FileGuid FROM {0} WHERE Name='{1}') AND ImageType>{2}";

                case Strings.fileCountByNameAndLastInSet:
                    // {1} must be a ready-made list of quoted names.
                    return "SELECT COUNT(*) FROM {0} WHERE Name IN ({1}) AND LastInSpanSet=0";

                case Strings.creationTimeOfLastMonthlyVerified:
                    // Compares against the literal ImageType 5 and needs both a positive status
                    // and a LastVerified time.
                    return "SELECT CreateTime FROM {0} WHERE SetGuid=? AND ImageType=5 AND VerifyStatus>0 AND LastVerified IS NOT NULL ORDER BY CreateTime DESC";

                case Strings.getParentGuidBySetGuid:
                    return "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND CreateTime>? AND ImageType=? AND Marked>=0 ORDER BY CreateTime ASC";

                case Strings.getFilesToCleanup:
                    // Self-join on FileGuid: returns unmarked type {1} rows that share a FileGuid
                    // with a higher-type row. A w1 row appears once for each matching w2 row.
                    return "SELECT w1.Name FROM {0} w1 INNER JOIN {0} w2 ON w1.FileGuid=w2.FileGuid WHERE w1.SetGuid=? AND w1.Marked=0 AND w2.ImageType>{1} AND w1.ImageType={1}";

                case Strings.nonVerifiedFileCount:
                    // A row counts if it was never verified or its status is negative; markers
                    // bind as SetGuid, type, time.
                    return "SELECT COUNT(*) FROM {0} WHERE SetGuid=? AND ImageType>? AND (LastVerified IS NULL OR VerifyStatus<0) AND CreateTime<?";

                case Strings.getFileCreateTimeWhenTypeIsDailyWeeklyOrAbove:
                    return "SELECT TOP 1 CreateTime FROM {0} WHERE SetGuid=? AND ImageType>{1} AND CreateTime<? ORDER BY CreateTime DESC";

                case Strings.fileDetailsByTypeSetAndParentGuidWithOrderedImgType:
                    // Only unmarked rows with positive ImageType are returned, lowest type first.
                    return "SELECT FileGuid, Name, CreateTime, ImageType FROM {0} WHERE ImageType>0 AND Marked=0 AND SetGuid=? AND ParentGuid=? ORDER BY ImageType ASC";

                case Strings.fileDetailsByName:
                    return "SELECT FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime FROM {0} WHERE Name=?";

                case Strings.redundantImagesNotrequiredInSnapshot:
                    // {1} is a formatted list of names to keep out of the result.
                    return "SELECT FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime, Name FROM {0} WHERE SetGuid=? AND CreateTime<=? AND Name NOT IN ({1})";

                case Strings.filesInfoByFileOrSnapshotGuid:
                    // Has no WHERE clause, so it reads every row of {0}.
                    return "SELECT Name, FileGuid, SetGuid, FileSize, ImageType, Flags, VerifyStatus, CreateTime FROM {0}";

                case Strings.failedVerificationFileCount:
                    return "SELECT COUNT(*) FROM {0} WHERE VerifyStatus<0";

                case Strings.getLatestCreateTimeForImageTypeAboveBase:
                    return "SELECT TOP 1 CreateTime FROM {0} WHERE ImageType>1 ORDER BY CreateTime DESC";

                case Strings.fileDetailsForBaseImageType:
                    // Returns only ImageType 0 rows, newest first.
                    return "SELECT CreateTime, FileGuid, SetGuid, SnapshotGuid, VerifyStatus FROM {0} WHERE ImageType=0 ORDER BY CreateTime DESC";

                case Strings.getFileNameForImageTypeAboveBase:
                    return "SELECT TOP 1 Name FROM {0} WHERE ImageType>1 ORDER BY CreateTime DESC";

                case Strings.fileDetailsByCreateTimeRange:
                    // Half-open time window; ties on CreateTime list the higher ImageType first.
                    return "SELECT CreateTime, FileGuid, SetGuid, SnapshotGuid, VerifyStatus, Name, FileSize, ImageType, Flags FROM {0} WHERE CreateTime>=? AND CreateTime<? ORDER BY CreateTime ASC, ImageType DESC";

                case Strings.queueFileNameByParentGuid:
                    return "SELECT Name FROM {0} WHERE ParentGuid=?";

                case Strings.sentFileCountByNameAndFileGuid:
                    // Counts only rows that still carry a FileGuid;
                    // resetColumnsInsentTableOnConditions sets FileGuid to NULL.
                    return "SELECT COUNT(*) FROM {0} WHERE Name=? AND FileGuid IS NOT NULL";

                case Strings.sentFilesTimeInDescOrder:
                    return "SELECT Sent FROM {0} WHERE Sent IS NOT NULL ORDER BY Sent DESC";

                case Strings.queueFilesByOrderedCreateTime:
                    return "SELECT Name, FileSize FROM {0} ORDER BY CreateTime";

                case Strings.getLastSentFile:
                    return "SELECT Name FROM {0} WHERE Sent IS NOT NULL ORDER BY Sent DESC";

                case Strings.getFileNamesPresentInSentTable:
                    return "SELECT Name FROM {0} WHERE SetGuid=? AND FileGuid=? AND ImageType>? AND Name IN (SELECT Name FROM {1}) ORDER BY ImageType DESC";

                case Strings.getNamesOfSentFilesWithSrcDeletedHasValue:
                    // Sync is compared strictly; only rows already flagged SrcDeleted are
                    // returned, oldest CreateTime first.
                    return "SELECT Name FROM {0} WHERE Sync<? AND SrcDeleted IS NOT NULL ORDER BY CreateTime ASC";

                case Strings.getNamesOfSentFilesInOrderByTime:
                    return "SELECT Name FROM {0} WHERE Sync<? ORDER BY CreateTime ASC";

                case Strings.getFileDetailsWithNoSourceDeleted:
                    // The inner join keeps queued files whose parent is in the sent table and has
                    // not been flagged SrcDeleted.
                    return "SELECT q.Name, q.FileGuid, q.ParentGuid, q.FileSize, q.CreateTime, q.SetGuid FROM {0} q INNER JOIN {1} s ON q.ParentGuid = s.FileGuid WHERE s.SrcDeleted IS NULL ORDER BY q.CreateTime, q.Name";

                case Strings.getOrphanedParentGuidsFromQueue:
                    // Returns parents that are neither queued in {0} nor present in {1}, excluding
                    // the given FileGuid's own row.
                    return "SELECT ParentGuid FROM {0} WHERE SetGuid=? AND FileGuid<>? AND ParentGuid NOT IN (SELECT FileGuid FROM {0}) AND ParentGuid NOT IN (SELECT FileGuid FROM {1}) ORDER BY CreateTime DESC";

                case Strings.removeHashColumn: 
                    // Together with the next statement, changes an older parts table to the
                    // Md5/Sha256 layout of partsTableDef.
                    return "ALTER TABLE {0} DROP COLUMN Hash";

                case Strings.addColumnsToPartsTable: 
                    return "ALTER TABLE {0} ADD Md5 BINARY(16), Sha256 BINARY(32)";

                case Strings.updatePartsMd5ByNameAndPartNumber: 
                    // Md5 is bound through the marker, while name and part number are formatted
                    // in.
                    return "UPDATE {0} SET Md5=@Md5 WHERE Name='{1}' AND PartNumber={2}";

                case Strings.updateByteSentInPartsTableByFileAndPartNumber:
                    // {1}{2} may add more "col=@col" assignments after BytesSent, and their
                    // parameters must be added in the same order.
                    return "UPDATE {0} SET BytesSent=@BytesSent{1}{2} WHERE Name='{3}' AND PartNumber={4}";

                case Strings.updateMarkedInFileTable: 
                    // {1} must be a ready-made list; every row whose Marked is in it goes back to
                    // 0.
                    return "UPDATE {0} SET Marked=0 WHERE Marked IN ({1})";

                case Strings.updateFileDetailsWhileSync:
                    // Markers bind as SyncTime, CreateTime, VerifyStatus, then the (Name,
                    // FileGuid) key.
                    return "UPDATE {0} SET SyncTime=?, CreateTime=?, VerifyStatus=? WHERE Name=? AND FileGuid=?";

                case Strings.updateImageCountInSetTable:
                    return "UPDATE {0} SET Images=0 WHERE SetGuid=?";

                case Strings.updateSetTableDetailsBySetWhileSync: 
                    return "UPDATE {0} SET Images=?, LatestCreateTime=?, SyncTime=? WHERE SetGuid=?";

                case Strings.updateImagesToZeroInSetBySyncTime: 
                    // Only sets whose Images is already above 0 are touched, so zero rows are not
                    // rewritten.
                    return "UPDATE {0} SET Images=0 WHERE SyncTime<? AND Images>0";

                case Strings.updateFileTableMarkedToZeroBySetGuidIfNegative: 
                    // Undoes negative markings for one set, the rows selectFilesCollapsed returns.
                    return "UPDATE {0} SET Marked=0 WHERE SetGuid=? AND Marked<0";

                case Strings.markRollingOrMonthlyFilesForRemoval: 
                    // NOW() is evaluated by Jet when the statement runs. Markers bind as SetGuid,
                    // the general CreateTime limit, and a second limit applied only to ImageType
                    // 5.
                    return "UPDATE {0} SET SrcDeleted = NOW() WHERE SrcDeleted is NULL AND SetGuid=? AND CreateTime <=? AND (ImageType=4 OR (ImageType=5 AND CreateTime<?))";

                case Strings.markWeeklyOrDailyFilesForRemoval:
                    // Rows already flagged are left untouched because of SrcDeleted is NULL, so
                    // their first removal time is kept.
                    return "UPDATE {0} SET SrcDeleted = NOW() WHERE SrcDeleted is NULL AND SetGuid=? AND CreateTime <=? AND (ImageType=3 OR ImageType=2)";

                case Strings.updateVerifyFailedAndStatusByNameInFileTable: 
                    return "UPDATE {0} SET VerifyFailed=?, VerifyStatus=? WHERE Name=?";

                case Strings.replaceOldWithNewFileNameInFileTable: 
                    return "UPDATE {0} SET Name=? WHERE Name=?";

                case Strings.resetMarkedStatusIfGreaterThanZero: 
                    return "UPDATE {0} SET Marked=0 WHERE Marked={1}";

                case Strings.updateVerificationDetailsInFileTable: 
                    return "UPDATE {0} SET LastVerified=?, MD5=?, VerifyStatus=? WHERE Name=?";

                case Strings.decrementVerifyStatusWhereFailedIsNull: 
                    // Only statuses above 1 change: 3 becomes 1 and 2 becomes 0, while 1 and below
                    // stay as they are.
                    return "UPDATE {0} SET VerifyStatus=VerifyStatus-2 WHERE VerifyStatus>1 AND Name=? AND VerifyFailed IS NULL";

                case Strings.updateVerifyStatusBasedOnConditionsInFileTable: 
                    // After this, the rows matched by getFilesWithVerifyStatusAndLastVerified hold
                    // 3, and decrementVerifyStatusWhereFailedIsNull later brings them to 1.
                    return "UPDATE {0} SET VerifyStatus=3 WHERE SetGuid=? AND Marked>=0 AND (VerifyStatus<0 OR (VerifyStatus=1 AND LastVerified<?))";

                case Strings.updateValuesInAdvVerifyTableByNameAndType: 
                    return "UPDATE {0} SET VerifiedTime=?, Status=?, Comment=? WHERE Name=? AND Type=?";

                case Strings.updateSrcDeletedInSentTableOnCondition: 
                    return "UPDATE {0} SET SrcDeleted=? WHERE";

                case Strings.updateSentTableValuesByName: 
                    // Markers bind in the order of the SET list, with Name last.
                    return "UPDATE {0} SET CreateTime=?, Sync=?, FileGuid=?, SetGuid=?, FileSize=? WHERE Name=?";

                case Strings.resetColumnsInsentTableOnConditions: 
                    // Sent rows older than the bound that were not flagged SrcDeleted lose their
                    // file identity and size but keep their Name row.
                    return "UPDATE {0} SET CreateTime=NULL, FileGuid=NULL, FileSize=0 WHERE Sync<? AND SrcDeleted IS NULL";

                case Strings.updateMarkedStatusForNamesInList: 
                    // {1} is the new Marked value and {2} a ready-made list of quoted names, both
                    // formatted in.
                    return "UPDATE {0} SET Marked={1} WHERE Name IN ({2})";

                case Strings.deleteChain:
                    return "DELETE FROM {0} WHERE SetGuid=?";

                default: 
                    // The message names the unmatched enum value, so a new Strings member without
                    // a case here fails on first use.
                    throw new ApplicationException(s + " is not defined in Database.Strings");
            } 
        }

        /// <summary>
        /// The thread object is ignored, so every caller locks on this same instance.
        /// </summary>
        protected override object LockObject(SybeVan.ImageManager.Common.ThreadObject threadObj)
        {
            return this;
        }
    }
}
