-- LPA database update script. Batches end at GO lines. Each step reads the stored version
-- (0 before the version table exists) and runs only when its IF @CurrentVersion line matches it;
-- the last step's version plus one is the latest version. Lines end with CR LF.
DECLARE @CurrentVersion int;
SET @CurrentVersion = 0;
IF OBJECT_ID(N'[dbo].[Version_Table]') IS NOT NULL
SELECT @CurrentVersion = [VersionNumber] FROM [dbo].[Version_Table];
IF @CurrentVersion = 0
BEGIN
CREATE TABLE [dbo].[Version_Table] (
    [VersionNumber] int NOT NULL
);
CREATE TABLE [dbo].[Log_Table] (
    [LogID] uniqueidentifier NOT NULL PRIMARY KEY,
    [Machine] nvarchar(50) NULL,
    [TestNumber] int NULL,
    [Type] int NULL,
    [DateTime] datetime2(7) NULL,
    [TestRef] nvarchar(255) NULL,
    [NASClass] nvarchar(50) NULL,
    [Volume] int NULL,
    [RH] float NULL,
    [Temperature] float NULL,
    [Customer] nvarchar(255) NULL,
    [TestPoint] nvarchar(255) NULL,
    [CustomerInfo] nvarchar(4000) NULL
);
CREATE TABLE [dbo].[Count_Table] (
    [CountID] uniqueidentifier NOT NULL PRIMARY KEY,
    [ForeignID] uniqueidentifier NOT NULL REFERENCES [dbo].[Log_Table] ([LogID]),
    [CountType] tinyint NOT NULL,
    [CountIndex] int NOT NULL,
    [CountValue] int NOT NULL,
    [ISO] int NULL
);
INSERT INTO [dbo].[Version_Table] ([VersionNumber]) VALUES (16);
END
GO
DECLARE @CurrentVersion int;
SET @CurrentVersion = 0;
IF OBJECT_ID(N'[dbo].[Version_Table]') IS NOT NULL
SELECT @CurrentVersion = [VersionNumber] FROM [dbo].[Version_Table];
IF @CurrentVersion = 16
BEGIN
UPDATE [dbo].[Version_Table] SET [VersionNumber] = 17;
END
GO
