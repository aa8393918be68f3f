// A stand-in for SQL Server, not SQL Server: serves TDS on 127.0.0.1 until stopped.
using SqlServerStandIn;

if (args.Length == 0 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> [<database>=<file.sql> ...]");
    return 2;
}

await using var server = new StandInServer(port);
foreach (var arg in args.Skip(1))
{
    var (database, file) = arg.Split('=', 2) is [var d, var f] ? (d, f) : (arg, "");
    try
    {
        // Data stays in memory only, unlike SQL Server, which keeps database files.
        server.RunScript(database, File.ReadAllText(file));
    }
    catch (Exception ex) when (ex is SqlError or IOException)
    {
        Console.Error.WriteLine($"{arg}: {ex.Message}");
        return 1;
    }
}

server.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{server.Port}; Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
return 0;
