CREATE TABLE [cloudErp].[Documents] (
    [Id]           int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_Documents] PRIMARY KEY,
    [Kind]         tinyint NOT NULL,
    [State]        tinyint NOT NULL CONSTRAINT [DF_cloudErp_Documents_State] DEFAULT (0),
    [VatProcedure] tinyint NOT NULL CONSTRAINT [DF_cloudErp_Documents_VatProcedure] DEFAULT (0));
GO
CREATE TABLE [cloudErp].[NumberSeries] (
    [Id]   int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_NumberSeries] PRIMARY KEY,
    [Kind] tinyint NOT NULL);
GO
CREATE TABLE [cloudErp].[Orders] (
    [Id]     int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_Orders] PRIMARY KEY,
    [Status] tinyint NOT NULL CONSTRAINT [DF_cloudErp_Orders_Status] DEFAULT (0));
GO
CREATE TABLE [cloudErp].[Outbox] (
    [Id]         int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_Outbox] PRIMARY KEY,
    [EntityType] tinyint NOT NULL,
    [Operation]  tinyint NOT NULL,
    [State]      tinyint NOT NULL CONSTRAINT [DF_cloudErp_Outbox_State] DEFAULT (0));
GO
CREATE TABLE [cloudErp].[SyncRuns] (
    [Id]       int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_SyncRuns] PRIMARY KEY,
    [Provider] tinyint NOT NULL,
    [Result]   tinyint NOT NULL);
GO
CREATE TABLE [cloudErp].[FiscalPrinters] (
    [Id]    int     IDENTITY(1,1) NOT NULL CONSTRAINT [PK_cloudErp_FiscalPrinters] PRIMARY KEY,
    [Brand] tinyint NOT NULL);
