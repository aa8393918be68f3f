/*
 * Drives CloudErpSchemaMigrator on a new database per test and inspects the outcome with plain
 * queries. ApplyToAppDatabaseAsync runs the guard, takes the session-owned applock on the resource
 * the constants name, and returns the names of the scripts it ran. ApplyAsync applies without the
 * guard, and CheckAsync only reads. Between them the tests cover script order, the lock wait and
 * its release on failure, rollback of a failed script, checksum tampering, and column defaults.
 */
using Microsoft.Data.SqlClient;
using static CloudErp.Schema.Tests.StandIn;

namespace CloudErp.Schema.Tests;

/// <summary>Jobs 1, 3, 4 and 7 through the stand-in, called as a product calls them.</summary>
public class MigratorTests
{
    private const string SchemaExists = "SELECT SCHEMA_ID(N'cloudErp');";
    /// <summary>
    /// With LockTimeout 0, sp_getapplock returns at once. A result of 0 means the lock was granted,
    /// and a negative result means it was not. A Session owner keeps the lock until it is released
    /// or the session ends.
    /// </summary>
    private const string TakeLock =
        "DECLARE @r int; EXEC @r = sp_getapplock @Resource = N'cloudErp.schema', @LockMode = N'Exclusive', @LockOwner = N'Session', @LockTimeout = 0; SELECT @r;";

    [Fact]
    public async Task Apply_runs_every_script_numbered_first_then_finds_the_schema_current()
    {
        var cs = await DatabaseAsync(WebApi);

        // The first call runs both scripts in order. The second call, with allowInitialize false,
        // passes because the schema now exists, and it returns nothing because no script is due
        // again.
        Assert.Equal(["0001_Tables.sql", "9001_PendingOutbox.sql"], await CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, allowInitialize: true));
        Assert.Empty(await CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, allowInitialize: false));
    }

    /// <summary>
    /// Both 0 seconds and 660 seconds lie outside the accepted wait, and the
    /// ArgumentOutOfRangeException proves the check happens before any connection attempt.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(11 * 60)]
    public async Task Apply_refuses_a_lock_wait_out_of_range_before_connecting(int seconds)
    {
        // Nothing listens on port 1, so a connection attempt would fail with SqlException instead.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(
            "Server=127.0.0.1,1;Database=appdb;Encrypt=false;Connect Timeout=1", true, TimeSpan.FromSeconds(seconds)));
    }

    [Fact]
    public async Task Apply_refused_by_the_guard_creates_nothing()
    {
        var cs = await DatabaseAsync(WebApi);

        // With no cloudErp schema and initialization disallowed, the guard refuses before anything
        // runs.
        var ex = await Assert.ThrowsAsync<CloudErpTargetDatabaseException>(() => CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, allowInitialize: false));
        Assert.Contains("nie ma schematu cloudErp", ex.Message);
        // SCHEMA_ID yields NULL, read back as DBNull, so the schema was not created.
        Assert.Equal([DBNull.Value], await QueryAsync(cs, SchemaExists));
    }

    [Fact]
    public async Task Apply_times_out_while_another_session_holds_the_schema_lock()
    {
        var cs = await DatabaseAsync(WebApi);
        await using var holder = new SqlConnection(cs);
        await holder.OpenAsync();
        await using var take = new SqlCommand(TakeLock, holder);
        // ExecuteScalarAsync returns the boxed 0, so this connection holds the lock for the rest
        // of the test.
        Assert.Equal(0, await take.ExecuteScalarAsync());

        // The 200 ms wait expires while the holder keeps the lock, so the call surfaces a
        // TimeoutException.
        await Assert.ThrowsAsync<TimeoutException>(() => CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, true, TimeSpan.FromMilliseconds(200)));

        await using var release = new SqlCommand("EXEC sp_releaseapplock @Resource = N'cloudErp.schema', @LockOwner = N'Session';", holder);
        await release.ExecuteNonQueryAsync();
        // Once the lock is released, the same call with the same short wait succeeds and runs the
        // scripts.
        Assert.NotEmpty(await CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, true, TimeSpan.FromMilliseconds(200)));
    }

    [Fact]
    public async Task Apply_gives_the_lock_back_when_a_script_fails()
    {
        // The existing cloudErp.Orders table makes 0001 fail partway through.
        var cs = await DatabaseAsync(WebApi + "EXEC(N'CREATE SCHEMA [cloudErp]'); CREATE TABLE [cloudErp].[Orders] ([Id] int);");

        await Assert.ThrowsAsync<SqlException>(() => CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, allowInitialize: true));

        // The failed session stays in the pool; a session of another pool must get the lock at once.
        Assert.Equal([0], await QueryAsync(cs + ";Application Name=other", TakeLock));
    }

    [Fact]
    public async Task A_failing_script_leaves_neither_its_objects_nor_its_row()
    {
        // Orders is the third table of 0001, so the two before it are created and must be undone.
        var cs = await DatabaseAsync(WebApi + "EXEC(N'CREATE SCHEMA [cloudErp]'); CREATE TABLE [cloudErp].[Orders] ([Id] int);");

        // ApplyAsync skips the guard, so the existing schema and table reach script 0001 directly.
        var ex = await Assert.ThrowsAsync<SqlException>(() => CloudErpSchemaMigrator.ApplyAsync(cs));

        // 2714 is SQL Server's "object already exists" error, raised by the CREATE of Orders.
        Assert.Equal(2714, ex.Number);
        // Had the version table been absent, this query would throw, so that table survives, yet
        // it holds no row for 0001.
        Assert.Null(await QueryAsync(cs, "SELECT [Script] FROM [cloudErp].[SchemaVersions];"));
        // Documents was created before Orders in the same script, and its NULL OBJECT_ID shows it
        // was rolled back.
        Assert.Equal([DBNull.Value], await QueryAsync(cs, "SELECT OBJECT_ID(N'[cloudErp].[Documents]');"));
    }

    [Fact]
    public async Task Check_creates_nothing_and_reports_every_numbered_script_until_apply()
    {
        var cs = await DatabaseAsync(WebApi);

        // CheckAsync reports the state before any apply: no current version, every numbered script
        // missing in order, and no schema created.
        var before = await CloudErpSchemaMigrator.CheckAsync(cs);
        Assert.Null(before.CurrentVersion);
        Assert.Equal(CloudErpSchemaScripts.Numbered.Select(s => s.Name), before.Missing);
        Assert.False(before.IsUpToDate);
        Assert.Equal([DBNull.Value], await QueryAsync(cs, SchemaExists));

        await CloudErpSchemaMigrator.ApplyAsync(cs);
        var after = await CloudErpSchemaMigrator.CheckAsync(cs);
        Assert.True(after.IsUpToDate);
        // After apply, CurrentVersion equals RequiredVersion, the name of the last numbered
        // script.
        Assert.Equal(CloudErpSchemaScripts.RequiredVersion, after.CurrentVersion);
    }

    [Fact]
    public async Task A_changed_applied_script_is_refused_by_apply_and_listed_by_check()
    {
        var cs = await DatabaseAsync(WebApi);
        await CloudErpSchemaMigrator.ApplyAsync(cs);
        // Overwriting the stored checksum makes the recorded 0001 differ from the embedded text.
        await QueryAsync(cs, "UPDATE [cloudErp].[SchemaVersions] SET [Checksum] = N'0' WHERE [Script] = N'0001_Tables.sql';");

        // Apply stops with an error naming the script, while CheckAsync lists it among
        // ChecksumMismatches instead of throwing.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CloudErpSchemaMigrator.ApplyAsync(cs));
        Assert.Contains("0001_Tables.sql", ex.Message);
        var status = await CloudErpSchemaMigrator.CheckAsync(cs);
        Assert.Equal(["0001_Tables.sql"], status.ChecksumMismatches);
        Assert.False(status.IsUpToDate);
    }

    [Fact]
    public async Task Code_columns_store_the_byte_values_and_start_at_zero()
    {
        var cs = await DatabaseAsync(WebApi);
        await CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(cs, allowInitialize: true);

        // Only Kind is supplied, so State and VatProcedure come from column defaults.
        await QueryAsync(cs, $"INSERT [cloudErp].[Documents] ([Kind]) VALUES ({CloudErpCodes.DocumentKind.Receipt});");

        // Object equality means each column must read back with the same CLR type as its constant,
        // not just the same number.
        Assert.Equal(
            [CloudErpCodes.DocumentKind.Receipt, CloudErpCodes.DocumentState.Draft, CloudErpCodes.VatProcedure.Domestic],
            await QueryAsync(cs, "SELECT [Kind], [State], [VatProcedure] FROM [cloudErp].[Documents];"));
    }
}
