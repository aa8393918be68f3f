CREATE TABLE [dbo].[webAPI] ([Id] int NOT NULL);
