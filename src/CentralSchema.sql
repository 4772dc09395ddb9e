-- Central database schema of the DDCDropBox module: the tables that DropBoxSQLInsertion and
-- DropBoxREDEClassification write. tblDropBoxErrorInfo is filled by SqlBulkCopy, which maps by
-- position, so its columns stand in the order of CreateColumnInDBxFailedDataTable; FolderName,
-- written by ErrorReport, follows them.
CREATE TABLE [dbo].[tblDropBoxSensitiveData] (
    [Id] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [_When] [datetime] NULL,
    [ServerName] [nvarchar](256) NULL,
    [ClassificationType] [nvarchar](2048) NULL,
    [PropertyValue] [nvarchar](2048) NULL,
    [DataOwner] [nvarchar](256) NULL,
    [InsertionTime] [datetime] NULL,
    [Confidence] [nvarchar](50) NULL,
    [ProfileId] [int] NULL,
    [LastAccessTime] [datetime] NULL,
    [FilePath] [nvarchar](2048) NULL,
    [FileName] [nvarchar](256) NULL,
    [FileNameId] [int] NULL,
    [FolderName] [nvarchar](256) NULL,
    [ObjectType] [nvarchar](256) NULL,
    [ReservedInt1] [int] NULL,
    [ReservedInt2] [int] NULL,
    [ReservedStr1] [nvarchar](2048) NULL
)
GO
CREATE TABLE [dbo].[tblDropBoxErrorInfo] (
    [Id] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ProfileId] [int] NULL,
    [ServerName] [nvarchar](256) NULL,
    [ClassifierType] [nvarchar](50) NULL,
    [AgentServer] [nvarchar](256) NULL,
    [FileName] [nvarchar](256) NULL,
    [FolderPath] [nvarchar](2048) NULL,
    [FilePath] [nvarchar](2048) NULL,
    [FileNameId] [int] NULL,
    [SiteCollectionURL] [nvarchar](256) NULL,
    [WebURL] [nvarchar](1024) NULL,
    [ListName] [nvarchar](256) NULL,
    [ObjectType] [nvarchar](256) NULL,
    [ErrorMessage] [nvarchar](4000) NULL,
    [ErrorTime] [datetime] NULL,
    [Criticality] [nvarchar](50) NULL,
    [FolderName] [nvarchar](256) NULL
)
GO
CREATE TABLE [dbo].[DropBoxServerDetails] (
    [DropBoxServer] [nvarchar](1024) NOT NULL PRIMARY KEY
)
GO
