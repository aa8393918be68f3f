// Czesc produktu: przy instalacji, aktualizacji i pierwszym starcie nanosi schemat cloudErp
// (apply) albo sprawdza jego stan (check).
using CloudErp.Schema;
using Microsoft.Data.SqlClient;

// Reads a command line of apply or check plus a connection string, runs the matching
// CloudErpSchemaMigrator call and prints its outcome. It returns 0 on success, 2 on bad usage and
// 1 on a handled failure. apply prints one line per entry of the list it gets back, or a single
// up-to-date line when that list is empty. check prints the fields of the returned status.
var apply = args is ["apply", _] or ["apply", _, "--init"];
if (!apply && args is not ["check", _])
{
    Console.Error.WriteLine("uzycie: SchemaApply apply \"<connection string>\" [--init]");
    Console.Error.WriteLine("        SchemaApply check \"<connection string>\"");
    return 2;
}

try
{
    if (apply)
    {
        // allowInitialize is true only with three arguments, and the argument pattern above admits
        // three only when the third is --init.
        var ran = await CloudErpSchemaMigrator.ApplyToAppDatabaseAsync(args[1], allowInitialize: args.Length == 3);
        if (ran.Count == 0) Console.WriteLine("cloudErp: schemat jest aktualny - nic nie uruchomiono.");
        foreach (var script in ran) Console.WriteLine($"cloudErp: uruchomiono {script}");
    }
    else
    {
        var status = await CloudErpSchemaMigrator.CheckAsync(args[1]);
        Console.WriteLine($"CurrentVersion: {status.CurrentVersion ?? "(brak)"}");
        Console.WriteLine($"RequiredVersion: {status.RequiredVersion}");
        Console.WriteLine($"Missing: {string.Join(", ", status.Missing)}");
        Console.WriteLine($"ChecksumMismatches: {string.Join(", ", status.ChecksumMismatches)}");
        Console.WriteLine($"IsUpToDate: {status.IsUpToDate}");
    }
    return 0;
}
catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or SqlException)
{
    // Only timeout, invalid-operation and SQL errors become their message and exit code 1; other
    // exceptions are not caught here.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
