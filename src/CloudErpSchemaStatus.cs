namespace CloudErp.Schema;

/// <summary>
/// Wynik sprawdzenia stanu schematu <c>cloudErp.*</c>.
/// <see cref="ChecksumMismatches"/> to obiekty, ktore juz istnieja w bazie, ale ich zawartosc rozni sie od
/// oczekiwanej; <see cref="Missing"/> to obiekty brakujace.
/// </summary>
public sealed record CloudErpSchemaStatus(
    string? CurrentVersion,
    string RequiredVersion,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> ChecksumMismatches)
{
    /// <summary>
    /// CurrentVersion is not compared with RequiredVersion here; only missing objects and checksum
    /// mismatches decide this.
    /// </summary>
    public bool IsUpToDate => Missing.Count == 0 && ChecksumMismatches.Count == 0;
}
