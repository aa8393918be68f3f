/*
 * Runs CloudErpAppDatabaseGuard.CheckAsync against freshly created databases and against master,
 * with the helper opening the connection first so the guard always receives an open one. A null
 * result means the database passes. A refusal comes back as a message string that names the
 * database, and the tests match it exactly or by its prefix.
 */
using Microsoft.Data.SqlClient;
using static CloudErp.Schema.Tests.StandIn;

namespace CloudErp.Schema.Tests;

/// <summary>Job 2: the start guard, on the connection as the migrator hands it in.</summary>
public class GuardTests
{
    private static async Task<string?> CheckAsync(string cs, bool allowInitialize)
    {
        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync();
        return await CloudErpAppDatabaseGuard.CheckAsync(connection, allowInitialize);
    }

    [Fact]
    public async Task An_application_database_passes_when_initialization_is_allowed()
    {
        Assert.Null(await CheckAsync(await DatabaseAsync(WebApi), allowInitialize: true));
    }

    [Fact]
    public async Task A_system_database_is_refused()
    {
        Assert.Equal("cloudErp: baza master jest baza systemowa SQL Server - schemat cloudErp nalezy do bazy aplikacji (emos2s).",
            await CheckAsync(ConnectionString("master"), allowInitialize: true));
    }

    /// <summary>
    /// The first case still has dbo.webAPI but also carries the two extra dbo tables, so it is
    /// refused for that reason; the second has a cloudErp schema but lacks dbo.webAPI.
    /// </summary>
    [Theory]
    [InlineData(WebApi + "CREATE TABLE [dbo].[ARTYKUL] ([Id] int); CREATE TABLE [dbo].[tw__Towar] ([Id] int);", "jest baza ERP (Subiekt GT)")]
    [InlineData("EXEC(N'CREATE SCHEMA [cloudErp]');", "nie jest baza aplikacji emo (brak tabeli dbo.webAPI)")]
    public async Task Other_databases_are_refused_with_their_name_and_kind(string setup, string reason)
    {
        var cs = await DatabaseAsync(setup);
        // The generated database name is read back from the connection string because the refusal
        // message embeds it.
        var database = new SqlConnectionStringBuilder(cs).InitialCatalog;

        Assert.StartsWith($"cloudErp: baza {database} {reason}", await CheckAsync(cs, allowInitialize: true));
    }
}
