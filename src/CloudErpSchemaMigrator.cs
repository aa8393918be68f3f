using Microsoft.Data.SqlClient;

namespace CloudErp.Schema;

/// <summary>
/// Applies the embedded cloudErp SQL scripts to a database. It is called by products at
/// install / update / first run; it is not SQL that anyone runs by hand.
///
/// Main contract decisions:
///   * the schema goes onto an ALREADY EXISTING database. The cloudErp module does not create it
///     ("Moduł cloudErp nie tworzy bazy").
///     <see cref="CloudErpAppDatabaseGuard"/> fails before any script runs when the connection
///     string does not point at one. The bootstrap below only creates the `[cloudErp]` schema INSIDE
///     such a database,
///   * several processes may migrate the same database. A process-exclusive mutex would not
///     protect it. Instead the migration is serialized WITHIN THE DATABASE, by a session-scoped
///     `sp_getapplock` held on the migration connection,
///   * <see cref="CheckAsync"/> is the safe way to ask "is the schema there" without taking that
///     lock,
///   * there is no cloudErp-local error/result type: a failed script throws SqlException /
///     InvalidOperationException and the caller catches it.
/// </summary>
public static class CloudErpSchemaMigrator
{
    /// <summary>
    /// The upper bound accepted for the lock wait. A larger value is a configuration mistake, and an
    /// unboundedly long wait is not what the caller asked for.
    /// </summary>
    internal static readonly TimeSpan MaxLockTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Session options set before the scripts run. They are the settings that filtered indexes
    /// and indexed computed columns depend on: ANSI_NULLS, QUOTED_IDENTIFIER, ANSI_PADDING,
    /// ANSI_WARNINGS, ARITHABORT and CONCAT_NULL_YIELDS_NULL ON, NUMERIC_ROUNDABORT OFF. They are
    /// pinned explicitly in case the connection's session uses something else.
    /// </summary>
    internal const string SessionOptionsSql =
        "SET ANSI_NULLS ON; SET QUOTED_IDENTIFIER ON; SET ANSI_PADDING ON; SET ANSI_WARNINGS ON; " +
        "SET ARITHABORT ON; SET CONCAT_NULL_YIELDS_NULL ON; SET NUMERIC_ROUNDABORT OFF;";

    /// <summary>
    /// Session-scoped application lock name. Application locks are per database, so sessions
    /// against OTHER databases do not contend.
    /// </summary>
    internal const string LockResource = "cloudErp.schema";

    /// <summary>
    /// Idempotent setup of the <c>[cloudErp]</c> schema and the version-tracking table. CREATE SCHEMA
    /// goes through EXEC because it must be the only statement in its batch.
    /// </summary>
    internal const string BootstrapSql =
        "IF SCHEMA_ID(N'cloudErp') IS NULL EXEC(N'CREATE SCHEMA [cloudErp] AUTHORIZATION [dbo]');\r\n" +
        "IF OBJECT_ID(N'[cloudErp].[SchemaVersions]', N'U') IS NULL\r\n" +
        "CREATE TABLE [cloudErp].[SchemaVersions] (\r\n" +
        "    [Script]        nvarchar(200) NOT NULL CONSTRAINT [PK_cloudErp_SchemaVersions] PRIMARY KEY,\r\n" +
        "    [AppliedAtUtc]  datetime2(0)  NOT NULL CONSTRAINT [DF_cloudErp_SchemaVersions_AppliedAtUtc] DEFAULT (SYSUTCDATETIME()),\r\n" +
        "    [Checksum]      char(64)      NOT NULL);";

    /// <summary>
    /// Upserts the version row for a repeatable script by hand. It updates the row first and
    /// inserts one when no row was touched.
    /// </summary>
    internal const string RecordRepeatableSql =
        "UPDATE [cloudErp].[SchemaVersions] SET [Checksum] = @checksum, [AppliedAtUtc] = SYSUTCDATETIME() WHERE [Script] = @script;\r\n" +
        "IF @@ROWCOUNT = 0 INSERT [cloudErp].[SchemaVersions] ([Script], [Checksum]) VALUES (@script, @checksum);";

    /// <summary>
    /// Upper bound, in milliseconds, of the LOCK_TIMEOUT set for the script run. Waits for metadata
    /// locks held by unrelated transactions stay short.
    /// </summary>
    internal const int MaxDdlLockTimeoutMs = 5000;

    /// <summary>
    /// Installer / first-run entry point. It opens <c>connectionString</c> and checks the target
    /// database with <see cref="CloudErpAppDatabaseGuard"/>. It then takes the schema lock and
    /// applies the pending scripts.
    ///
    /// Steps:
    ///   * the lock wait is validated first (default 60 s, at most ten minutes),
    ///   * the connection string must point at an existing application database, otherwise
    ///     <see cref="CloudErpTargetDatabaseException"/> is thrown and nothing is created,
    ///   * a session-scoped <c>sp_getapplock</c> serializes migrations of the same database. When
    ///     the lock call itself fails, the connection pool is cleared,
    ///   * under the lock, an already current schema is left alone. Otherwise
    ///     <see cref="ApplyAsync(SqlConnection, CancellationToken)"/> runs and the version rows of
    ///     the repeatable scripts are recorded,
    ///   * the lock is released in every case.
    /// </summary>
    /// <param name="connectionString">Points at the application database — an existing one.</param>
    /// <param name="allowInitialize">Passed to the database guard: whether this call may initialize the schema.</param>
    /// <param name="lockTimeout">The wait for the schema lock; 60 seconds when omitted, at most ten minutes.</param>
    /// <param name="ct">Cancellation of the lock wait and the migration.</param>
    /// <returns>
    /// Names of the scripts run in this call. The list is empty when the schema was already up to
    /// date.
    /// </returns>
    /// <exception cref="CloudErpTargetDatabaseException">
    /// The connection string does not point at an existing application database (nothing is created).
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">The lock wait is not greater than zero or above ten minutes.</exception>
    /// <exception cref="TimeoutException">Another session is already migrating this database; retrying shortly is safe.</exception>
    /// <exception cref="InvalidOperationException">An applied script was changed since it ran (checksum mismatch), or the lock failed for another reason.</exception>
    /// <exception cref="Microsoft.Data.SqlClient.SqlException">A script failed to execute - only its own transaction is rolled back.</exception>
    public static async Task<IReadOnlyList<string>> ApplyToAppDatabaseAsync(
        string connectionString,
        bool allowInitialize,
        TimeSpan? lockTimeout = null,
        CancellationToken ct = default)
    {
        // validate before anything else is opened
        var timeout = lockTimeout ?? TimeSpan.FromSeconds(60);
        if (timeout <= TimeSpan.Zero || timeout > MaxLockTimeout)
        {
            throw new ArgumentOutOfRangeException(nameof(lockTimeout), lockTimeout,
                $"cloudErp: czas oczekiwania na blokade schematu musi byc wiekszy od zera i nie wiekszy niz {MaxLockTimeout.TotalMinutes} min.");
        }
        // sp_getapplock takes the wait in whole milliseconds. The floor of 1 keeps a
        // sub-millisecond TimeSpan from becoming 0, which would mean "do not wait at all".
        var lockTimeoutMs = Math.Max(1, (int)timeout.TotalMilliseconds);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        var refusal = await CloudErpAppDatabaseGuard.CheckAsync(connection, allowInitialize, ct);
        if (refusal is not null)
        {
            throw new CloudErpTargetDatabaseException(refusal);
        }

        int code;
        try
        {
            await using (var lockCmd = new SqlCommand(
                "DECLARE @r int; EXEC @r = sp_getapplock @Resource = @res, @LockMode = N'Exclusive', " +
                "@LockOwner = N'Session', @LockTimeout = @ms; SELECT @r;", connection))
            {
                // The command timeout is in seconds and must outlast the server-side wait, so the
                // lock wait is rounded down to whole seconds and given 30 seconds of slack. For
                // the default 60 s wait: 60000 / 1000 + 30 = 90 s.
                lockCmd.CommandTimeout = lockTimeoutMs / 1000 + 30;
                lockCmd.Parameters.AddWithValue("@res", LockResource);
                lockCmd.Parameters.AddWithValue("@ms", lockTimeoutMs);

                code = Convert.ToInt32(await lockCmd.ExecuteScalarAsync(ct));
            }
        }
        catch
        {
            // the server may still have granted the lock to this session; keep it out of the pool
            SqlConnection.ClearPool(connection);
            throw;
        }

        // sp_getapplock returns 0 or 1 when the lock is granted and a negative value otherwise.
        // Only a negative value means this session does not own the lock, so it is thrown before
        // the try/finally that releases it.
        if (code < 0)
        {
            throw LockFailure(code);
        }

        try
        {
            // another session may have finished the same migration while this one waited for the lock
            if (await IsCurrentAsync(connection, ct))
            {
                // Returning here still passes through the finally, so the lock is released on this
                // path as well.
                return [];
            }

            // hold the application lock, but do not wait long on metadata locks of unrelated transactions
            await ExecAsync(connection, null,
                $"SET LOCK_TIMEOUT {Math.Min(lockTimeoutMs, MaxDdlLockTimeoutMs)};", ct);
            var ran = await ApplyAsync(connection, ct);

            // Repeatable scripts run on every apply and record no row inside their own
            // transaction. Their rows are written only here, under the lock, so that
            // IsCurrentAsync later sees every checksum and a second run can return early.
            foreach (var script in CloudErpSchemaScripts.Repeatable)
            {
                await using var record = new SqlCommand(RecordRepeatableSql, connection);
                record.Parameters.AddWithValue("@script", script.Name);
                record.Parameters.AddWithValue("@checksum", script.Checksum);
                await record.ExecuteNonQueryAsync(ct);
            }

            return ran;
        }
        finally
        {
            // This runs on success, on failure and on the early return, and it ignores ct so that
            // a cancelled migration still gives the lock back.
            await ReleaseLockAsync(connection, LockResource);
        }
    }

    /// <summary>
    /// Maps a negative <c>sp_getapplock</c> return value to the exception documented on
    /// <see cref="ApplyToAppDatabaseAsync"/>:
    ///   * -1 is a timed-out wait: another session owns the lock right now,
    ///   * -2 means the request was cancelled,
    ///   * -3 means it was chosen as a deadlock victim,
    ///   * any other value is a failure of the call itself.
    /// </summary>
    internal static Exception LockFailure(int code) => code switch
    {
        -1 => new TimeoutException(
            $"cloudErp: inny proces nanosi teraz schemat na te baze (sp_getapplock = {code}) - sprobuj ponownie za chwile."),
        -2 => new InvalidOperationException(
            $"cloudErp: zadanie blokady schematu zostalo anulowane (sp_getapplock = {code}) - sprobuj ponownie."),
        -3 => new InvalidOperationException(
            $"cloudErp: zadanie blokady schematu wybrano jako ofiare zakleszczenia (sp_getapplock = {code}) - sprobuj ponownie."),
        _ => new InvalidOperationException(
            $"cloudErp: blad wywolania sp_getapplock przy blokadzie schematu (sp_getapplock = {code}) - schemat nie zostal naniesiony."),
    };

    /// <summary>
    /// "Is the schema already there and up to date", asked on the given connection without creating
    /// anything. It is true only when the version table exists and every script has a version row
    /// with a matching checksum.
    /// </summary>
    private static async Task<bool> IsCurrentAsync(SqlConnection connection, CancellationToken ct)
    {
        // The version table is probed first because reading it before the bootstrap has run is a
        // SQL error.
        await using (var probe = new SqlCommand("SELECT OBJECT_ID(N'[cloudErp].[SchemaVersions]', N'U')", connection))
        {
            var id = await probe.ExecuteScalarAsync(ct);
            if (id is null or DBNull)
            {
                return false;
            }
        }

        var applied = await ReadAppliedAsync(connection, ct);
        // A repeatable script counts too, so changing a repeatable script's text makes the schema
        // non-current and forces a full apply on the next call.
        return CloudErpSchemaScripts.All.All(s =>
            applied.TryGetValue(s.Name, out var sum) && string.Equals(sum, s.Checksum, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resets the session's LOCK_TIMEOUT and releases the session-owned application lock. If either
    /// step fails, the connection pool is cleared, so that a pooled session cannot carry the lock
    /// into another caller's work.
    /// Release failures are swallowed — the primary apply outcome must survive a secondary
    /// failure.
    /// </summary>
    internal static async Task ReleaseLockAsync(SqlConnection connection, string resource)
    {
        try
        {
            // the apply run sets LOCK_TIMEOUT and nothing restores it, so reset it before the release
            await using (var reset = new SqlCommand("SET LOCK_TIMEOUT -1;", connection))
            {
                // CancellationToken.None is used so that a cancellation that ended the apply
                // cannot also skip the cleanup.
                await reset.ExecuteNonQueryAsync(CancellationToken.None);
            }

            await using (var release = new SqlCommand(
                "EXEC sp_releaseapplock @Resource = @res, @LockOwner = N'Session';", connection))
            {
                release.Parameters.AddWithValue("@res", resource);
                await release.ExecuteNonQueryAsync(CancellationToken.None);
            }
        }
        catch (Exception)
        {
            // Both failures are swallowed, so the caller sees the apply result or the apply's own
            // exception. Clearing the pool keeps this session, which may still hold the lock or a
            // short LOCK_TIMEOUT, from being reused.
            SqlConnection.ClearPool(connection);
        }
    }

    /// <summary>
    /// Opens a connection and applies the scripts on it. This takes no migration lock, so it can
    /// race a concurrent migration on the same database.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ApplyAsync(
        string connectionString,
        CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        return await ApplyAsync(connection, ct);
    }

    /// <summary>
    /// Applies the scripts on an already-open connection. It sets the session options, bootstraps
    /// the version table and runs every numbered script that has not been applied. Each numbered
    /// script runs in its own transaction, together with its version row. It then runs every
    /// repeatable script, each in its own transaction.
    /// It does not open or close the connection and takes no migration lock. For an install or
    /// update, use <see cref="ApplyToAppDatabaseAsync"/>.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ApplyAsync(
        SqlConnection connection,
        CancellationToken ct = default)
    {
        // pin the options filtered indexes and indexed computed columns depend on
        await ExecAsync(connection, null, SessionOptionsSql, ct);
        await ExecAsync(connection, null, BootstrapSql, ct);

        var applied = await ReadAppliedAsync(connection, ct);
        var ran = new List<string>();

        foreach (var script in CloudErpSchemaScripts.Numbered)
        {
            // A numbered script with a version row is never run again. A differing checksum stops
            // the whole run before any later numbered script runs, because released scripts are
            // expected not to change.
            if (applied.TryGetValue(script.Name, out var previous))
            {
                if (!string.Equals(previous, script.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"cloudErp: skrypt {script.Name} zmieniono po zastosowaniu (inna suma kontrolna). " +
                        "Wydanego skryptu nie wolno edytowac - zmiana schematu to nowy numerowany skrypt.");
                }

                continue;
            }

            // The script's batches and its version row commit together, so a failure leaves
            // neither behind and the script is retried on the next run.
            await RunInTransactionAsync(connection, script, record: true, ct);
            ran.Add(script.Name);
        }

        foreach (var script in CloudErpSchemaScripts.Repeatable)
        {
            // Repeatable scripts run on every call, after all numbered scripts, so they can depend
            // on the latest tables. The returned list therefore includes them even when no
            // numbered script was pending.
            await RunInTransactionAsync(connection, script, record: false, ct);
            ran.Add(script.Name);
        }

        return ran;
    }

    /// <summary>
    /// Safe way to ask "is the schema already applied". It opens the connection, creates nothing and
    /// takes no migration lock. When the version table does not exist yet, every numbered script
    /// is reported as pending.
    /// </summary>
    public static async Task<CloudErpSchemaStatus> CheckAsync(
        string connectionString,
        CancellationToken ct = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);

        // Until the migration table exists, reading it is an error, so a missing table counts as
        // nothing applied.
        Dictionary<string, string> applied;
        await using (var probe = new SqlCommand("SELECT OBJECT_ID(N'[cloudErp].[SchemaVersions]', N'U')", connection))
        {
            var id = await probe.ExecuteScalarAsync(ct);
            applied = id is null or DBNull
                ? new Dictionary<string, string>(StringComparer.Ordinal)
                : await ReadAppliedAsync(connection, ct);
        }

        var numbered = CloudErpSchemaScripts.Numbered;

        return new CloudErpSchemaStatus(
            numbered.Select(s => s.Name).Where(applied.ContainsKey).LastOrDefault(),
            CloudErpSchemaScripts.RequiredVersion,
            numbered.Where(s => !applied.ContainsKey(s.Name)).Select(s => s.Name).ToList(),
            numbered
                .Where(s => applied.TryGetValue(s.Name, out var sum)
                            && !string.Equals(sum, s.Checksum, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Name)
                .ToList());
    }

    private static async Task RunInTransactionAsync(
        SqlConnection connection, CloudErpSqlScript script, bool record, CancellationToken ct)
    {
        // One transaction per script. An earlier script that committed stays applied when a later
        // one fails.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);

        try
        {
            foreach (var batch in script.Batches())
            {
                await ExecAsync(connection, transaction, batch, ct);
            }

            if (record)
            {
                await using var history = new SqlCommand(
                    "INSERT [cloudErp].[SchemaVersions] ([Script], [Checksum]) VALUES (@script, @checksum)",
                    connection, transaction);

                history.Parameters.AddWithValue("@script", script.Name);
                history.Parameters.AddWithValue("@checksum", script.Checksum);
                await history.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            try
            {
                // Rollback ignores ct, so cancellation cannot leave the transaction open. A
                // rollback failure is dropped so the original exception is rethrown.
                await transaction.RollbackAsync(CancellationToken.None);
            }
            catch (Exception)
            {
                // the original error is the one worth reporting; a dead connection needs no rollback
            }

            throw;
        }
    }

    private static async Task<Dictionary<string, string>> ReadAppliedAsync(
        SqlConnection connection, CancellationToken ct)
    {
        // Ordinal comparison means script names must match the recorded names exactly, including
        // case. Checksums, by contrast, are compared ignoring case.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);

        await using var cmd = new SqlCommand(
            "SELECT [Script], [Checksum] FROM [cloudErp].[SchemaVersions]", connection);

        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            // A repeated Script value would overwrite the earlier one, but the primary key on
            // [Script] prevents duplicates.
            result[reader.GetString(0)] = reader.GetString(1);
        }

        return result;
    }

    private static async Task ExecAsync(
        SqlConnection connection, SqlTransaction? transaction, string sql, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, connection, transaction)
        {
            // DDL is the one case worth a patient timeout
            CommandTimeout = 300
        };

        // A batch that fails throws SqlException here, and RunInTransactionAsync then rolls back
        // the whole script.
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
