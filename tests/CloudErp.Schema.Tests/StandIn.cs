using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace CloudErp.Schema.Tests;

/// <summary>The SQL Server stand-in, started in-process once on a free port; each test takes a database of its own.</summary>
internal static class StandIn
{
    public const string WebApi = "CREATE TABLE [dbo].[webAPI] ([Id] int NOT NULL);";

    private static readonly StandInServer Server = Start();

    private static StandInServer Start()
    {
        var server = new StandInServer(0);
        server.Start();
        return server;
    }

    public static string ConnectionString(string database) =>
        $"Server=127.0.0.1,{Server.Port};Database={database};User Id=sa;Password=stand-in;Encrypt=false";

    /// <summary>A new database, with <paramref name="setup"/> run on it first.</summary>
    public static async Task<string> DatabaseAsync(string setup)
    {
        var cs = ConnectionString($"t{Guid.NewGuid():N}");
        await QueryAsync(cs, setup);
        return cs;
    }

    /// <summary>Runs plain SQL as a product would and returns the first row, or null when there is none.</summary>
    public static async Task<object?[]?> QueryAsync(string cs, string sql)
    {
        await using var connection = new SqlConnection(cs);
        await connection.OpenAsync();
        await using var cmd = new SqlCommand(sql, connection);
        await using var reader = await cmd.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        var row = new object?[reader.FieldCount];
        reader.GetValues(row);
        return row;
    }
}
