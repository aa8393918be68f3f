CREATE OR ALTER VIEW [cloudErp].[PendingOutbox]
AS
SELECT [Id], [EntityType], [Operation], [State]
FROM [cloudErp].[Outbox]
WHERE [State] = 0;
