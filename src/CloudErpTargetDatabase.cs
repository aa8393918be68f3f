using Microsoft.Data.SqlClient;

namespace CloudErp.Schema;

/// <summary>
/// Blad naruszenia reguly: schemat cloudErp i jego dane zyja wylacznie w bazie aplikacji (dev: emos2s).
/// Sygnalizuje odmowe startu na pustej/zlej bazie wskazanej jako cel.
/// </summary>
public sealed class CloudErpTargetDatabaseException : InvalidOperationException
{
    public CloudErpTargetDatabaseException(string message) : base(message) { }
}

/// <summary>
/// Straznik startowy "wlasciwej bazy" dla cloudErp. Nigdy nie zmienia bazy polaczenia; jedyna mozliwa decyzja to
/// odmowa startu (jawna, czytelna przyczyna) na pustej/zlej bazie - <b>bez cichego fallbacku</b> na inna baze.
/// Jedna komenda T-SQL (sonda obecnosci/ERP), propagujace sie wyjatki (np. przekroczenie timeoutu polaczenia)
/// nie sa lapane.
/// </summary>
public static class CloudErpAppDatabaseGuard
{
    /// <summary>
    /// Jedna sonda obecnosci i rodzaju bazy - <c>DB_NAME</c>, <c>dbo.webAPI</c>, <c>ModelDanychContainer</c>
    /// (ERP InsERT Nexo), <c>dbo.tw__Towar</c> (ERP Subiekt GT), <c>dbo.ARTYKUL</c> (ERP WAPRO), <c>cloudErp</c>
    /// - w jednej komendzie, bez osobnych zapytan.
    /// </summary>
    internal const string ProbeSql =
        "SELECT DB_NAME() AS [DbName],\r\n" +
        "       CASE WHEN OBJECT_ID(N'[dbo].[webAPI]', N'U') IS NULL THEN 0 ELSE 1 END AS [HasWebApi],\r\n" +
        "       CASE WHEN SCHEMA_ID(N'ModelDanychContainer') IS NULL THEN 0 ELSE 1 END AS [IsNexo],\r\n" +
        "       CASE WHEN OBJECT_ID(N'[dbo].[tw__Towar]', N'U') IS NULL THEN 0 ELSE 1 END AS [IsGt],\r\n" +
        "       CASE WHEN OBJECT_ID(N'[dbo].[ARTYKUL]', N'U') IS NULL THEN 0 ELSE 1 END AS [IsWapro],\r\n" +
        "       CASE WHEN OBJECT_ID(N'[cloudErp].[SchemaVersions]', N'U') IS NULL THEN 0 ELSE 1 END AS [HasSchema];";

    /// <summary>
    /// Compared against DB_NAME() from the probe.
    /// </summary>
    private static readonly string[] SystemDatabases = { "master", "model", "msdb", "tempdb" };

    /// <param name="allowInitialize">
    /// Czy host startowal z wlaczona inicjalizacja schematu (flaga CloudErp:SchemaInit:Enabled).
    /// <b>false</b> = brak schematu <c>cloudErp.SchemaVersions</c> oznacza odmowe startu.
    /// <b>true</b> = brak schematu nie blokuje startu.
    /// </param>
    public static async Task<string?> CheckAsync(SqlConnection connection, bool allowInitialize, CancellationToken ct = default)
    {
        await using var cmd = new SqlCommand(ProbeSql, connection);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // With no row there is no name to report, so the refusal text cannot name the database.
        if (!await r.ReadAsync(ct)) return "cloudErp: nie udalo sie odczytac nazwy bazy - schemat nie zostal naniesiony.";

        // The ordinals 0 to 5 follow the column order in ProbeSql; reordering the SELECT without
        // updating them reads the wrong flags.
        var name = r.GetString(0);
        var hasApi = r.GetInt32(1) == 1;
        var isNexo = r.GetInt32(2) == 1;
        var isGt = r.GetInt32(3) == 1;
        var isWapro = r.GetInt32(4) == 1;
        var hasSchema = r.GetInt32(5) == 1;

        // The system-database check runs before the ERP and webAPI checks, so master, model, msdb
        // or tempdb is always reported as a system database, whatever tables it holds. The match
        // ignores case.
        if (SystemDatabases.Contains(name, StringComparer.OrdinalIgnoreCase))
            return $"cloudErp: baza {name} jest baza systemowa SQL Server - schemat cloudErp nalezy do bazy aplikacji (emos2s).";

        if (isNexo || isGt || isWapro)
        {
            // When more than one ERP marker is present, the reported kind follows this order:
            // Nexo, then Subiekt GT, then WAPRO.
            var kind = isNexo ? "InsERT Nexo" : isGt ? "Subiekt GT" : "WAPRO";
            return $"cloudErp: baza {name} jest baza ERP ({kind}), nie baza aplikacji - polaczenie ERP dla cloudErp ma wskazywac emos2s.";
        }

        if (!hasApi)
            return $"cloudErp: baza {name} nie jest baza aplikacji emo (brak tabeli dbo.webAPI) - schemat cloudErp nie zostal naniesiony.";

        // A missing schema blocks startup only when initialization is off; with it on, a webAPI
        // database without cloudErp passes and null is returned.
        if (!hasSchema && !allowInitialize)
            return $"cloudErp: baza {name} nie ma schematu cloudErp, a inicjalizacja schematu nie jest wlaczona - ustaw CloudErp:SchemaInit:Enabled=true i CloudErp:AppConnectionString dla tej bazy (instalator) albo uruchom WebErpCloud.exe schema-apply. Nic nie zostalo zmienione.";

        // Null means the database is accepted; every refusal is a non-null message and nothing is
        // changed.
        return null;
    }
}
