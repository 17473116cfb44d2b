-- A small legacy store: the tables of OleDBInstance's definitions, in their column order.
-- Folder 1 (c:\data) keeps its images in w1Sets, w1Files and w1Verify; target 2 sends them on (t2...).
CREATE TABLE WatchPaths (Path TEXT NOT NULL PRIMARY KEY, "Index" INTEGER);
CREATE TABLE TargetPaths (Path TEXT NOT NULL PRIMARY KEY, "Index" INTEGER);
INSERT INTO WatchPaths VALUES ('c:\data', 1);
INSERT INTO TargetPaths VALUES ('\\nas\backup', 2);

CREATE TABLE w1Sets (Id INTEGER PRIMARY KEY, Machine TEXT, Volume Byte, BaseName TEXT, SetGuid Guid,
    Images INT, LatestCreateTime DateTime, SyncTime DateTime);
INSERT INTO w1Sets VALUES (1, 'office-pc', 3, 'C_VOL', '0b6d8d1e-7d1e-4b8e-9a51-0e1b7c1d2e01', 2,
    '2026-01-02 10:00:00', '2026-01-02 10:05:00');

CREATE TABLE w1Files (Id INTEGER PRIMARY KEY, Name TEXT, FileGuid Guid, ParentGuid Guid, SetGuid Guid,
    SnapshotGuid Guid, Flags INT, SyncTime DateTime, CreateTime DateTime, ImageType INT, LastInSpanSet Bit,
    FileSize Double, Marked INT, LastVerified DateTime, MD5 TEXT, VerifyStatus SmallInt, VerifyFailed DateTime);
INSERT INTO w1Files VALUES (1, 'C_VOL-b001.spf', '5f0c4a3e-1111-4c2b-8e7d-000000000001', '00000000-0000-0000-0000-000000000000',
    '0b6d8d1e-7d1e-4b8e-9a51-0e1b7c1d2e01', NULL, 0, '2026-01-01 10:05:00', '2026-01-01 10:00:00', 0, 1, 1048576, 0, NULL, NULL, 1, NULL);
INSERT INTO w1Files VALUES (2, 'C_VOL-b001-i001.spi', '5f0c4a3e-1111-4c2b-8e7d-000000000002', '5f0c4a3e-1111-4c2b-8e7d-000000000001',
    '0b6d8d1e-7d1e-4b8e-9a51-0e1b7c1d2e01', NULL, 0, '2026-01-02 10:05:00', '2026-01-02 10:00:00', 1, 1, 65536, 0, NULL, NULL, 0, NULL);

CREATE TABLE w1Verify (Name TEXT, Type INT, VerifiedTime DateTime, Status INT, Comment TEXT);
INSERT INTO w1Verify VALUES ('C_VOL-b001.spf', 1, '2026-01-01 12:00:00', 1, 'verified');

CREATE TABLE t2Sent (Name TEXT PRIMARY KEY, CreateTime DateTime, FileGuid Guid, SetGuid Guid, FileSize Double,
    StartSend DateTime, Sent DateTime, BytesSent Double, Sync DateTime, SrcDeleted DateTime);
INSERT INTO t2Sent VALUES ('C_VOL-b001.spf', '2026-01-01 10:00:00', '5f0c4a3e-1111-4c2b-8e7d-000000000001',
    '0b6d8d1e-7d1e-4b8e-9a51-0e1b7c1d2e01', 1048576, '2026-01-01 11:00:00', '1899-12-30 00:00:00', 0, '2026-01-01 11:30:00', NULL);

CREATE TABLE t2Queue (Name TEXT PRIMARY KEY, CreateTime DateTime, FileGuid Guid, ParentGuid Guid, SetGuid Guid, FileSize Double);
INSERT INTO t2Queue VALUES ('C_VOL-b001-i001.spi', '2026-01-02 10:00:00', '5f0c4a3e-1111-4c2b-8e7d-000000000002',
    '5f0c4a3e-1111-4c2b-8e7d-000000000001', '0b6d8d1e-7d1e-4b8e-9a51-0e1b7c1d2e01', 65536);
