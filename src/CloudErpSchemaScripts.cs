/*
 * Loads the SQL scripts embedded as assembly resources under a fixed prefix, orders them, and
 * splits each one into batches at lone GO lines without running any SQL. Scripts whose name after
 * the prefix starts with '9' are repeatable and are placed after all numbered ones, with each
 * group sorted ordinally. The last numbered name serves as the required schema version.
 */
using System.Reflection;
using System.Text.RegularExpressions;

namespace CloudErp.Schema;

public sealed record CloudErpSqlScript(string Name, string Sql)
{
    public bool IsRepeatable => Name.StartsWith('9');
    /// <summary>
    /// CRLF is turned into LF before hashing, so a script gives the same uppercase SHA-256 hex
    /// whichever line endings it was saved with.
    /// </summary>
    public string Checksum => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Sql.Replace("\r\n", "\n", StringComparison.Ordinal))));
    public IReadOnlyList<string> Batches() => CloudErpSchemaScripts.SplitBatches(Sql);
}

/// <summary>
/// Osadzone skrypty SQL schematu lokalnej bazy cloudErp.
/// </summary>
public static class CloudErpSchemaScripts
{
    private const string Prefix = "CloudErp.Schema.Sql.";
    public static IReadOnlyList<CloudErpSqlScript> All { get; } = Load();
    public static IReadOnlyList<CloudErpSqlScript> Numbered { get; } = All.Where(s => !s.IsRepeatable).ToList();
    public static IReadOnlyList<CloudErpSqlScript> Repeatable { get; } = All.Where(s => s.IsRepeatable).ToList();
    /// <summary>
    /// Throws if no numbered script is embedded, because ^1 on an empty list is out of range.
    /// </summary>
    public static string RequiredVersion => Numbered[^1].Name;

    private static IReadOnlyList<CloudErpSqlScript> Load()
    {
        var asm = typeof(CloudErpSchemaScripts).Assembly;
        var scripts = asm.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(".sql", StringComparison.Ordinal))
            .Select(n => { using var s = asm.GetManifestResourceStream(n) ?? throw new InvalidOperationException($"Missing embedded cloudErp script {n}."); using var r = new StreamReader(s, System.Text.Encoding.UTF8); return new CloudErpSqlScript(n[Prefix.Length..], r.ReadToEnd()); })
            .ToList();
        // The ordinal sort compares text, so '10_x.sql' sorts before '2_x.sql'. Numbered names
        // need equal-width prefixes to run in numeric order.
        return scripts.Where(s => !s.IsRepeatable).OrderBy(s => s.Name, StringComparer.Ordinal)
            .Concat(scripts.Where(s => s.IsRepeatable).OrderBy(s => s.Name, StringComparer.Ordinal)).ToList();
    }

    private static readonly Regex GoLine = new(@"^[ \t]*GO[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
    // Linia zaczynajaca sie od GO, ale nie bedaca samym GO (np. 'GO 5'), nie jest tnieta przez GoLine.
    // SplitBatches odrzuca taka linie, zeby naruszenie bylo glosne.
    private static readonly Regex GoLike = new(@"^[ \t]*GO\b.*$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

    /// <summary>Dzieli skrypt na batche GO bez wykonywania SQL-a.</summary>
    public static IReadOnlyList<string> SplitBatches(string sql)
    {
        var normalized = sql.Replace("\r\n", "\n", StringComparison.Ordinal);
        foreach (Match match in GoLike.Matches(normalized))
            if (!GoLine.IsMatch(match.Value))
                throw new FormatException($"cloudErp: nieobslugiwana linia separatora '{match.Value.Trim()}' - dozwolone jest tylko samo GO.");
        // Splitting on GoLine drops the GO lines themselves. Trimming and discarding empty pieces
        // removes blank batches, such as the one after a trailing GO.
        return GoLine.Split(normalized).Select(b => b.Trim()).Where(b => b.Length > 0).ToList();
    }
}
