-- Stand-in data: the catalog of the SQL Server stand-in (stubs/SqlServer), with every database that
-- stubs/farm.xml names. File sizes are in 8-KB pages, as in sys.master_files; type 1 is a log file.
CREATE TABLE master.dbo.sysdatabases (dbid INTEGER PRIMARY KEY, name TEXT, crdate TEXT, cmptlevel INTEGER,
    recovery TEXT, status TEXT, user_access TEXT, has_dbaccess INTEGER);
CREATE VIEW databasepropertyex AS
    SELECT name, 'Recovery' AS property, recovery AS value FROM "master.dbo.sysdatabases"
    UNION ALL SELECT name, 'Status', status FROM "master.dbo.sysdatabases"
    UNION ALL SELECT name, 'UserAccess', user_access FROM "master.dbo.sysdatabases";
CREATE TABLE serverproperty (property TEXT PRIMARY KEY, value);
CREATE TABLE sys.master_files (database_id INTEGER, file_id INTEGER, name TEXT, physical_name TEXT, type INTEGER,
    data_space_id INTEGER, size INTEGER);
CREATE TABLE catalog_filegroups (database_id INTEGER, data_space_id INTEGER, name TEXT);
CREATE TABLE catalog_partitions (database_id INTEGER, partition_id INTEGER, object_id INTEGER, rows INTEGER,
    data_compression INTEGER);
CREATE TABLE sys.dm_database_encryption_keys (database_id INTEGER, encryption_state INTEGER);
CREATE VIEW sys.database_files AS SELECT file_id, name, physical_name, type, data_space_id, size
    FROM sys.master_files WHERE database_id = DB_ID();
CREATE VIEW sys.filegroups AS SELECT data_space_id, name FROM catalog_filegroups WHERE database_id = DB_ID();
CREATE VIEW sys.partitions AS SELECT partition_id, object_id, rows, data_compression
    FROM catalog_partitions WHERE database_id = DB_ID();

INSERT INTO serverproperty VALUES
    ('@@VERSION', 'Microsoft SQL Server 2008 R2 (SP3) - 10.50.6000.34 (X64) ' || char(10) || char(9)
        || 'Aug 19 2014 12:21:34 ' || char(10) || char(9) || 'Copyright (c) Microsoft Corporation'
        || char(10) || char(9) || 'Enterprise Edition (64-bit) on Windows NT 6.1 <X64> (Build 7601: Service Pack 1)'),
    ('IsClustered', 0),
    ('ProductVersion', '10.50.6000.34');

INSERT INTO master.dbo.sysdatabases VALUES
    (1, 'master', '2003-04-08 09:13:36', 100, 'SIMPLE', 'ONLINE', 'MULTI_USER', 1),
    (5, 'SharePoint_AdminContent', '2024-03-02 10:11:00', 100, 'FULL', 'ONLINE', 'MULTI_USER', 1),
    (6, 'WSS_Content_Intranet', '2024-03-02 10:40:12', 100, 'FULL', 'ONLINE', 'MULTI_USER', 1),
    (7, 'WSS_Content_Archive', '2024-05-17 16:02:45', 100, 'SIMPLE', 'ONLINE', 'RESTRICTED_USER', 1),
    (8, 'WSS_Content_MySites', '2024-03-04 08:30:00', 100, 'BULK_LOGGED', 'ONLINE', 'MULTI_USER', 1),
    (9, 'Search_Service_Application_DB', '2024-03-03 11:00:00', 100, 'SIMPLE', 'ONLINE', 'MULTI_USER', 1),
    (10, 'Search_Service_Application_CrawlStoreDB', '2024-03-03 11:00:05', 100, 'SIMPLE', 'ONLINE', 'MULTI_USER', 1),
    (11, 'Social_DB', '2024-03-03 12:00:00', 100, 'FULL', 'ONLINE', 'MULTI_USER', 1),
    (12, 'Profile_DB', '2024-03-03 12:00:04', 100, 'FULL', 'ONLINE', 'MULTI_USER', 1),
    (13, 'Sync_DB', '2024-03-03 12:00:09', 100, 'SIMPLE', 'ONLINE', 'SINGLE_USER', 0),
    (14, 'WebAnalyticsServiceApplication_StagingDB', '2024-03-03 13:00:00', 100, 'SIMPLE', 'ONLINE', 'MULTI_USER', 1),
    (15, 'WebAnalyticsServiceApplication_ReportingDB', '2024-03-03 13:00:03', 100, 'SIMPLE', 'OFFLINE', 'MULTI_USER', 1),
    (16, 'Managed_Metadata_DB', '2024-03-03 14:00:00', 100, 'FULL', 'ONLINE', 'MULTI_USER', 1);

INSERT INTO sys.master_files VALUES
    (1, 1, 'master', 'C:\Program Files\Microsoft SQL Server\MSSQL10_50.SHAREPOINT\MSSQL\DATA\master.mdf', 0, 1, 512),
    (1, 2, 'mastlog', 'C:\Program Files\Microsoft SQL Server\MSSQL10_50.SHAREPOINT\MSSQL\DATA\mastlog.ldf', 1, 0, 128),
    (5, 1, 'SharePoint_AdminContent', 'D:\SQLData\SharePoint_AdminContent.mdf', 0, 1, 12800),
    (5, 2, 'SharePoint_AdminContent_log', 'L:\SQLLogs\SharePoint_AdminContent_log.ldf', 1, 0, 2560),
    (6, 1, 'WSS_Content_Intranet', 'D:\SQLData\WSS_Content_Intranet.mdf', 0, 1, 131072),
    (6, 2, 'WSS_Content_Intranet_log', 'L:\SQLLogs\WSS_Content_Intranet_log.ldf', 1, 0, 16384),
    (7, 1, 'WSS_Content_Archive', 'E:\SQLArchive\WSS_Content_Archive.mdf', 0, 2, 262144),
    (7, 2, 'WSS_Content_Archive_log', 'L:\SQLLogs\WSS_Content_Archive_log.ldf', 1, 0, 8192),
    (8, 1, 'WSS_Content_MySites', 'D:\SQLData\WSS_Content_MySites.mdf', 0, 1, 64000),
    (8, 2, 'WSS_Content_MySites_log', 'L:\SQLLogs\WSS_Content_MySites_log.ldf', 1, 0, 6400),
    (9, 1, 'Search_Service_Application_DB', 'D:\SQLData\Search_Service_Application_DB.mdf', 0, 1, 6400),
    (9, 2, 'Search_Service_Application_DB_log', 'L:\SQLLogs\Search_Service_Application_DB_log.ldf', 1, 0, 1280),
    (10, 1, 'Search_Service_Application_CrawlStoreDB', 'D:\SQLData\Search_Service_Application_CrawlStoreDB.mdf', 0, 1, 25600),
    (10, 2, 'Search_Service_Application_CrawlStoreDB_log', 'L:\SQLLogs\Search_Service_Application_CrawlStoreDB_log.ldf', 1, 0, 2560),
    (11, 1, 'Social_DB', 'D:\SQLData\Social_DB.mdf', 0, 1, 3200),
    (11, 2, 'Social_DB_log', 'L:\SQLLogs\Social_DB_log.ldf', 1, 0, 640),
    (12, 1, 'Profile_DB', 'D:\SQLData\Profile_DB.mdf', 0, 1, 3200),
    (12, 2, 'Profile_DB_log', 'L:\SQLLogs\Profile_DB_log.ldf', 1, 0, 640),
    (13, 1, 'Sync_DB', 'D:\SQLData\Sync_DB.mdf', 0, 1, 3200),
    (13, 2, 'Sync_DB_log', 'L:\SQLLogs\Sync_DB_log.ldf', 1, 0, 640),
    (14, 1, 'WebAnalyticsServiceApplication_StagingDB', 'D:\SQLData\WebAnalyticsServiceApplication_StagingDB.mdf', 0, 1, 12800),
    (14, 2, 'WebAnalyticsServiceApplication_StagingDB_log', 'L:\SQLLogs\WebAnalyticsServiceApplication_StagingDB_log.ldf', 1, 0, 1280),
    (15, 1, 'WebAnalyticsServiceApplication_ReportingDB', 'D:\SQLData\WebAnalyticsServiceApplication_ReportingDB.mdf', 0, 1, 51200),
    (15, 2, 'WebAnalyticsServiceApplication_ReportingDB_log', 'L:\SQLLogs\WebAnalyticsServiceApplication_ReportingDB_log.ldf', 1, 0, 5120),
    (16, 1, 'Managed_Metadata_DB', 'D:\SQLData\Managed_Metadata_DB.mdf', 0, 1, 3200),
    (16, 2, 'Managed_Metadata_DB_log', 'L:\SQLLogs\Managed_Metadata_DB_log.ldf', 1, 0, 640);

INSERT INTO catalog_filegroups SELECT dbid, 1, 'PRIMARY' FROM master.dbo.sysdatabases;
INSERT INTO catalog_filegroups VALUES (7, 2, 'ARCHIVE');

INSERT INTO catalog_partitions VALUES
    (6, 72057594038321152, 245575913, 1520, 0),
    (6, 72057594038386688, 261575970, 48210, 0),
    (7, 72057594039304192, 245575913, 310, 0),
    (7, 72057594039369728, 261575970, 912004, 2),
    (8, 72057594040287232, 261575970, 20140, 0);

INSERT INTO sys.dm_database_encryption_keys VALUES (6, 3), (8, 1);
