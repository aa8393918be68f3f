/*
 * Checks CloudErpSchemaScripts and CloudErpSqlScript without a database. It covers the order of
 * the embedded scripts, a checksum that ignores line endings, and how GO lines split a script into
 * batches.
 */
namespace CloudErp.Schema.Tests;

/// <summary>Jobs 5 and 6: the embedded scripts and their GO batches, without a database.</summary>
public class ScriptsTests
{
    [Fact]
    public void Embedded_scripts_come_numbered_first_and_the_last_numbered_is_required()
    {
        var names = CloudErpSchemaScripts.All.Select(s => s.Name).ToList();

        Assert.Equal(["0001_Tables.sql", "9001_PendingOutbox.sql"], names);
        // All must be exactly the numbered scripts followed by the repeatable ones, and every
        // repeatable script must say so.
        Assert.Equal(CloudErpSchemaScripts.Numbered.Concat(CloudErpSchemaScripts.Repeatable), CloudErpSchemaScripts.All);
        Assert.True(CloudErpSchemaScripts.Repeatable.All(s => s.IsRepeatable));
        Assert.Equal("0001_Tables.sql", CloudErpSchemaScripts.RequiredVersion);
    }

    [Fact]
    public void Checksum_is_the_same_for_crlf_and_lf()
    {
        // The two texts differ only in CRLF versus LF, so the checksum must normalize line endings
        // before hashing.
        Assert.Equal(new CloudErpSqlScript("1", "SELECT 1;\r\nGO\r\n").Checksum, new CloudErpSqlScript("1", "SELECT 1;\nGO\n").Checksum);
    }

    [Fact]
    public void SplitBatches_cuts_at_bare_go_lines_and_drops_empty_batches()
    {
        // The leading GO and the back-to-back "  go " and "\tGo" lines yield empty batches, which
        // are dropped. Case and surrounding whitespace do not matter, "-- GOTO" is not a bare GO
        // line, the final GO needs no newline, and the kept batches come back trimmed.
        var batches = CloudErpSchemaScripts.SplitBatches("GO\r\nSELECT 1;\r\n  go \r\n\tGo\r\nSELECT 2; -- GOTO\nGO");

        Assert.Equal(["SELECT 1;", "SELECT 2; -- GOTO"], batches);
    }

    [Fact]
    public void SplitBatches_rejects_a_go_line_with_a_count()
    {
        // The "GO 5" count form is rejected with a FormatException rather than being treated as a
        // separator.
        var ex = Assert.Throws<FormatException>(() => CloudErpSchemaScripts.SplitBatches("SELECT 1;\nGO 5\nSELECT 2;"));

        Assert.StartsWith("cloudErp:", ex.Message);
    }
}
