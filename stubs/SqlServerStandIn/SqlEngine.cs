// A stand-in for SQL Server, not SQL Server: it executes only the statement kinds that the
// cloudErp library and its schema scripts send, over state kept in memory.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>An error that the client raises as SqlException: SQL Server's number and wording.</summary>
public sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

/// <summary>One result set; a column's type is <c>Int</c>, <c>TinyInt</c> or anything else (sent as nvarchar).</summary>
public sealed record ResultSet(string[] Names, SqlDataTypeOption[] Types, List<object?[]> Rows);

internal sealed record Column(string Name, SqlDataTypeOption Type, bool Nullable, bool Identity, ScalarExpression? Default);

/// <summary>A table (type U) or a view (type V) of one database.</summary>
internal sealed record SqlObject(int Id, string Schema, string Name, string Type)
{
    public readonly List<Column> Columns = [];
    public readonly List<object?[]> Rows = [];
    public int? Key;
    public string? KeyName;
    public int NextIdentity = 1;
}

internal sealed record Database(string Name)
{
    public readonly Dictionary<string, int> Schemas = new(StringComparer.OrdinalIgnoreCase) { ["dbo"] = 1 };
    public readonly Dictionary<string, SqlObject> Objects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Application locks by resource, with the session that owns each.</summary>
    public readonly Dictionary<string, Session> Locks = new(StringComparer.Ordinal);
    public int NextId = 100;
}

/// <summary>One connection's state: its database, @@ROWCOUNT and the undo log of its open transaction.</summary>
public sealed class Session
{
    internal Session(Database db) => Db = db;
    internal readonly Database Db;
    internal int RowCount;
    internal List<Action>? Undo;
    internal long Transaction;
}

/// <summary>
/// The databases of one stand-in process, shared by all its sessions. Each call runs under one
/// gate; only a wait for an application lock lets other sessions in meanwhile.
/// </summary>
public sealed class SqlEngine
{
    private sealed record Context(Session Session, Dictionary<string, object?> Vars, List<object> Output);
    private static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly Dictionary<string, Database> _databases = new(NoCase) { ["master"] = new("master") };
    private long _nextTransaction;

    /// <summary>Opens the named database, creating it empty when there is none of that name.</summary>
    public Session Open(string database)
    {
        lock (_databases)
        {
            if (!_databases.TryGetValue(database, out var db)) _databases[database] = db = new Database(database);
            return new Session(db);
        }
    }

    /// <summary>A closed connection rolls back its open transaction and gives back its locks.</summary>
    public void Close(Session session)
    {
        lock (_databases)
        {
            End(session, commit: false);
            foreach (var key in session.Db.Locks.Where(l => l.Value == session).Select(l => l.Key).ToList())
                session.Db.Locks.Remove(key);
            Monitor.PulseAll(_databases);
        }
    }

    public long Begin(Session session)
    {
        lock (_databases)
        {
            session.Undo ??= [];
            return session.Transaction = ++_nextTransaction;
        }
    }

    /// <summary>Ends the open transaction, undoing its changes unless it commits; returns its descriptor.</summary>
    public long End(Session session, bool commit)
    {
        lock (_databases)
        {
            if (!commit && session.Undo is { } undo)
                for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
            session.Undo = null;
            return session.Transaction;
        }
    }

    /// <summary>
    /// Runs every batch of <paramref name="sql"/>, adding a <see cref="ResultSet"/> or a row count
    /// to <paramref name="output"/> per statement that has one. A failing statement ends the run
    /// with <see cref="SqlError"/>.
    /// </summary>
    public void Execute(Session session, string sql, Dictionary<string, object?> parameters, List<object> output)
    {
        lock (_databases)
        {
            try
            {
                Run(sql, new Context(session, new Dictionary<string, object?>(parameters, NoCase), output));
            }
            catch (Exception ex) when (ex is not SqlError)
            {
                throw new SqlError(50000, $"Stand-in: {ex.Message}");
            }
        }
    }

    private void Run(string sql, Context c)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0) throw new SqlError(102, errors[0].Message);
        // Any error ends the whole script here, while in SQL Server many errors, such as a primary
        // key violation, end only the statement and the batch goes on.
        foreach (var batch in script.Batches)
            foreach (var statement in batch.Statements)
                Exec(statement, c);
    }

    private void Exec(TSqlStatement statement, Context c)
    {
        var db = c.Session.Db;
        switch (statement)
        {
            // SET options such as XACT_ABORT or NOCOUNT are accepted and ignored here, whereas SQL
            // Server applies them.
            case PredicateSetStatement or SetCommandStatement:
                return;
            case DeclareVariableStatement d:
                // A DECLARE initializer is ignored and the variable starts as NULL, unlike SQL
                // Server, which assigns the given value.
                foreach (var v in d.Declarations) c.Vars[v.VariableName.Value] = null;
                return;
            case IfStatement i:
                // An ELSE branch is never run here; SQL Server runs it when the predicate is
                // false.
                if (Test(i.Predicate, c)) Exec(i.ThenStatement, c);
                return;
            case ExecuteStatement e:
                Execute(e.ExecuteSpecification, c);
                return;
            case SelectStatement { QueryExpression: QuerySpecification q }:
                Select(q, c);
                return;
            case InsertStatement { InsertSpecification: { Target: NamedTableReference target, InsertSource: ValuesInsertSource values } i }:
                Insert(Table(db, target.SchemaObject), i.Columns, values, c);
                return;
            case UpdateStatement { UpdateSpecification: { Target: NamedTableReference target, FromClause: null } u }:
                Update(Table(db, target.SchemaObject), u, c);
                return;
            case CreateSchemaStatement s:
                var schema = s.Name.Value;
                if (db.Schemas.ContainsKey(schema)) throw Exists(schema);
                db.Schemas[schema] = db.NextId++;
                c.Session.Undo?.Add(() => db.Schemas.Remove(schema));
                return;
            // CREATE TABLE with table-level constraints is rejected here; SQL Server accepts them.
            case CreateTableStatement { Definition.TableConstraints.Count: 0 } t:
                Add(CreateTable(db, t), c);
                return;
            case CreateOrAlterViewStatement v:
                // A view is only registered by name with no columns or rows, and reading it fails
                // as an invalid object name, unlike in SQL Server.
                Add(NewObject(db, v.SchemaObjectName, "V"), c);
                return;
            default:
                throw new SqlError(50000, $"Stand-in: {statement.GetType().Name} is not supported.");
        }
    }

    private void Execute(ExecuteSpecification e, Context c)
    {
        if (e.ExecutableEntity is ExecutableStringList list)
        {
            // EXEC(N'...') runs its text as a batch of its own, with no variables of the caller.
            Run(string.Concat(list.Strings.Select(s => Eval(s, c))), c with { Vars = new(NoCase) });
            return;
        }

        var p = (ExecutableProcedureReference)e.ExecutableEntity;
        var args = p.Parameters.ToDictionary(a => a.Variable?.Name ?? "", a => Eval(a.ParameterValue, c), NoCase);
        var name = p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var result = name.ToLowerInvariant() switch
        {
            "sp_getapplock" => GetAppLock(c.Session, args),
            "sp_releaseapplock" => ReleaseAppLock(c.Session, args),
            _ => throw new SqlError(2812, $"Could not find stored procedure '{name}'."),
        };
        if (e.Variable is not null) c.Vars[e.Variable.Name] = result;
    }

    /// <summary>Exclusive and session-owned: 0 when granted at once, 1 after a wait, -1 when the wait ran out.</summary>
    private int GetAppLock(Session s, Dictionary<string, object?> args)
    {
        // Other lock modes and the Transaction owner, which SQL Server supports, are refused here;
        // a repeated grant to the owner is not counted, so one release frees it, where SQL Server
        // needs one release per grant.
        if (!"Exclusive".Equals(args.GetValueOrDefault("@LockMode") as string, StringComparison.OrdinalIgnoreCase)
            || !"Session".Equals(args.GetValueOrDefault("@LockOwner") as string, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(50000, "Stand-in: sp_getapplock takes only @LockMode = N'Exclusive' with @LockOwner = N'Session'.");
        var resource = (string)args["@Resource"]!;
        var wait = Convert.ToInt32(args.GetValueOrDefault("@LockTimeout") ?? -1);
        var until = DateTime.UtcNow.AddMilliseconds(wait);
        var waited = false;
        while (s.Db.Locks.TryGetValue(resource, out var owner) && owner != s)
        {
            var left = until - DateTime.UtcNow;
            if (wait >= 0 && left <= TimeSpan.Zero) return -1;
            // Monitor.Wait gives up the gate, so the holder can release meanwhile.
            Monitor.Wait(_databases, wait < 0 ? Timeout.InfiniteTimeSpan : left);
            waited = true;
        }
        s.Db.Locks[resource] = s;
        return waited ? 1 : 0;
    }

    private int ReleaseAppLock(Session s, Dictionary<string, object?> args)
    {
        var resource = (string)args["@Resource"]!;
        if (s.Db.Locks.GetValueOrDefault(resource) != s)
            throw new SqlError(1223, $"Cannot release the application lock (Database Principal: 'public', Resource: '{resource}') because it is not currently held.");
        s.Db.Locks.Remove(resource);
        Monitor.PulseAll(_databases);
        return 0;
    }

    private void Select(QuerySpecification q, Context c)
    {
        var table = q.FromClause switch
        {
            null => null,
            { TableReferences: [NamedTableReference from] } => Table(c.Session.Db, from.SchemaObject),
            _ => throw new SqlError(50000, "Stand-in: SELECT reads from one table only."),
        };
        // ORDER BY, TOP, DISTINCT and GROUP BY are never read and have no effect here, unlike in
        // SQL Server.
        var columns = q.SelectElements.Select(e => e as SelectScalarExpression
            ?? throw new SqlError(50000, $"Stand-in: {e.GetType().Name} is not supported.")).ToList();
        var source = table is null ? [[]] : table.Rows.Where(r => q.WhereClause is null || Test(q.WhereClause.SearchCondition, c, table, r));
        var rows = source.Select(r => columns.Select(e => Eval(e.Expression, c, table, r)).ToArray()).ToList();
        var names = columns.Select(e => e.ColumnName?.Value
            ?? (e.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers[^1].Value ?? "").ToArray();
        c.Session.RowCount = rows.Count;
        // A column's type follows its value in the first row: int, byte (tinyint) or string (nvarchar).
        var types = names.Select((_, i) => rows.FirstOrDefault()?[i] switch
        {
            byte => SqlDataTypeOption.TinyInt,
            string => SqlDataTypeOption.NVarChar,
            _ => SqlDataTypeOption.Int,
        }).ToArray();
        c.Output.Add(new ResultSet(names, types, rows));
    }

    private void Insert(SqlObject t, IList<ColumnReferenceExpression> named, ValuesInsertSource values, Context c)
    {
        var targets = named.Count == 0
            ? t.Columns.Where(col => !col.Identity).Select(col => t.Columns.IndexOf(col)).ToList()
            : named.Select(col => ColumnIndex(t, col)).ToList();
        // When a later row fails, the earlier rows of the same statement stay in the table,
        // whereas SQL Server undoes the whole statement.
        foreach (var rowValue in values.RowValues)
        {
            var row = new object?[t.Columns.Count];
            for (var k = 0; k < row.Length; k++)
            {
                var col = t.Columns[k];
                var j = targets.IndexOf(k);
                row[k] = j >= 0 ? Store(col, Eval(rowValue.ColumnValues[j], c))
                    : col.Identity ? t.NextIdentity++
                    : col.Default is null ? null : Store(col, Eval(col.Default, c));
            }
            Check(t, row, null, "INSERT");
            t.Rows.Add(row);
            c.Session.Undo?.Add(() => t.Rows.Remove(row));
        }
        c.Session.RowCount = values.RowValues.Count;
        c.Output.Add(values.RowValues.Count);
    }

    private void Update(SqlObject t, UpdateSpecification u, Context c)
    {
        var sets = u.SetClauses.Select(s => s as AssignmentSetClause
            ?? throw new SqlError(50000, "Stand-in: UPDATE takes only SET column = value.")).ToList();
        var hits = t.Rows.Where(r => u.WhereClause is null || Test(u.WhereClause.SearchCondition, c, t, r)).ToList();
        // As with INSERT, rows already changed stay changed when a later row fails.
        foreach (var row in hits)
        {
            var next = (object?[])row.Clone();
            foreach (var set in sets)
            {
                var k = ColumnIndex(t, set.Column);
                next[k] = Store(t.Columns[k], Eval(set.NewValue, c, t, row));
            }
            Check(t, next, row, "UPDATE");
            var old = (object?[])row.Clone();
            next.CopyTo(row, 0);
            c.Session.Undo?.Add(() => old.CopyTo(row, 0));
        }
        c.Session.RowCount = hits.Count;
        c.Output.Add(hits.Count);
    }

    private static void Check(SqlObject t, object?[] row, object?[]? self, string verb)
    {
        for (var k = 0; k < row.Length; k++)
            if (row[k] is null && !t.Columns[k].Nullable)
                throw new SqlError(515, $"Cannot insert the value NULL into column '{t.Columns[k].Name}', table '{t.Schema}.{t.Name}'; column does not allow nulls. {verb} fails.");
        // Only a primary key declared on one column is enforced, and a column's string length is
        // not, where SQL Server raises a truncation error.
        if (t.Key is int key && t.Rows.Any(r => r != self && Same(r[key], row[key])))
            throw new SqlError(2627, $"Violation of PRIMARY KEY constraint '{t.KeyName}'. Cannot insert duplicate key in object '{t.Schema}.{t.Name}'. The duplicate key value is ({row[key]}).");
    }

    /// <summary>Converts a value to what a column of the given type holds: int, byte or string.</summary>
    private static object? Store(Column col, object? value) => value is null ? null : col.Type switch
    {
        SqlDataTypeOption.Int => Convert.ToInt32(value, Inv),
        SqlDataTypeOption.TinyInt => Convert.ToInt64(value, Inv) is >= 0 and <= 255 and var b
            ? (byte)b : throw new SqlError(220, $"Arithmetic overflow error for data type tinyint, value = {value}."),
        _ => Convert.ToString(value, Inv),
    };

    private static SqlObject CreateTable(Database db, CreateTableStatement statement)
    {
        var t = NewObject(db, statement.SchemaObjectName, "U");
        foreach (var d in statement.Definition.ColumnDefinitions)
        {
            var key = d.Constraints.OfType<UniqueConstraintDefinition>().FirstOrDefault(u => u.IsPrimaryKey);
            if (key is not null)
            {
                t.Key = t.Columns.Count;
                t.KeyName = key.ConstraintIdentifier?.Value ?? $"PK__{t.Name}";
            }
            var nullable = key is null && d.IdentityOptions is null && d.Constraints.OfType<NullableConstraintDefinition>().All(n => n.Nullable);
            t.Columns.Add(new Column(d.ColumnIdentifier.Value, (d.DataType as SqlDataTypeReference)?.SqlDataTypeOption ?? SqlDataTypeOption.NVarChar,
                nullable, d.IdentityOptions is not null, d.DefaultConstraint?.Expression));
        }
        return t;
    }

    private static SqlObject NewObject(Database db, SchemaObjectName name, string type) =>
        new(db.NextId++, name.SchemaIdentifier?.Value ?? "dbo", name.BaseIdentifier.Value, type);

    /// <summary>Registers a new object; a taken name is error 2714, except a view that CREATE OR ALTER replaces.</summary>
    private static void Add(SqlObject o, Context c)
    {
        var db = c.Session.Db;
        var key = $"{o.Schema}.{o.Name}";
        if (db.Objects.TryGetValue(key, out var old) && !(o.Type == "V" && old.Type == "V")) throw Exists(o.Name);
        db.Objects[key] = o;
        c.Session.Undo?.Add(() => { if (old is null) db.Objects.Remove(key); else db.Objects[key] = old; });
    }

    private static SqlError Exists(string name) => new(2714, $"There is already an object named '{name}' in the database.");

    private static SqlObject Table(Database db, SchemaObjectName name) =>
        db.Objects.GetValueOrDefault(Key(name)) is { Type: "U" } t ? t
            : throw new SqlError(208, $"Invalid object name '{string.Join('.', name.Identifiers.Select(i => i.Value))}'.");

    private static string Key(SchemaObjectName name) => $"{name.SchemaIdentifier?.Value ?? "dbo"}.{name.BaseIdentifier.Value}";

    private static int ColumnIndex(SqlObject t, ColumnReferenceExpression column)
    {
        var name = column.MultiPartIdentifier.Identifiers[^1].Value;
        var k = t.Columns.FindIndex(col => col.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return k >= 0 ? k : throw new SqlError(207, $"Invalid column name '{name}'.");
    }

    private object? Eval(ScalarExpression e, Context c, SqlObject? t = null, object?[]? row = null) => e switch
    {
        IntegerLiteral i => int.Parse(i.Value, Inv),
        StringLiteral s => s.Value,
        NullLiteral => null,
        ParenthesisExpression p => Eval(p.Expression, c, t, row),
        VariableReference v => c.Vars.TryGetValue(v.Name, out var value) ? value
            : throw new SqlError(137, $"Must declare the scalar variable \"{v.Name}\"."),
        GlobalVariableExpression { Name: var name } when name.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase) => c.Session.RowCount,
        ColumnReferenceExpression r => t is null
            ? throw new SqlError(207, $"Invalid column name '{r.MultiPartIdentifier.Identifiers[^1].Value}'.")
            : row![ColumnIndex(t, r)],
        SearchedCaseExpression k => k.WhenClauses.FirstOrDefault(w => Test(w.WhenExpression, c, t, row)) is { } when
            ? Eval(when.ThenExpression, c, t, row)
            : k.ElseExpression is null ? null : Eval(k.ElseExpression, c, t, row),
        FunctionCall f => Call(f, f.Parameters.Select(a => Eval(a, c, t, row)).ToArray(), c.Session.Db),
        _ => throw new SqlError(50000, $"Stand-in: {e.GetType().Name} is not supported."),
    };

    private static object? Call(FunctionCall f, object?[] args, Database db)
    {
        switch (f.FunctionName.Value.ToUpperInvariant())
        {
            case "DB_NAME":
                // DB_NAME ignores any argument and names the session's database, unlike SQL
                // Server, which with an id names that database.
                return db.Name;
            case "SCHEMA_ID":
                return args[0] is string schema && db.Schemas.TryGetValue(schema, out var id) ? id : null;
            case "OBJECT_ID":
                IList<ParseError> errors = [];
                var name = args[0] is string text ? new TSql160Parser(true).ParseSchemaObjectName(new StringReader(text), out errors) : null;
                return name is not null && errors.Count == 0
                    && db.Objects.GetValueOrDefault(Key(name)) is { } o
                    && (args.Length < 2 || o.Type.Equals(args[1] as string, StringComparison.OrdinalIgnoreCase)) ? o.Id : null;
            case "SYSUTCDATETIME":
                // The time comes back as text, not as the datetime2 value SQL Server returns.
                return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv);
            default:
                throw new SqlError(195, $"'{f.FunctionName.Value}' is not a recognized built-in function name.");
        }
    }

    /// <summary>
    /// Only IS [NOT] NULL and = are understood; AND, OR, NOT and the other comparisons are rejected
    /// here.
    /// </summary>
    private bool Test(BooleanExpression b, Context c, SqlObject? t = null, object?[]? row = null) => b switch
    {
        BooleanIsNullExpression n => Eval(n.Expression, c, t, row) is null != n.IsNot,
        BooleanComparisonExpression { ComparisonType: BooleanComparisonType.Equals } q =>
            Same(Eval(q.FirstExpression, c, t, row), Eval(q.SecondExpression, c, t, row)),
        _ => throw new SqlError(50000, $"Stand-in: {b.GetType().Name} is not supported."),
    };

    /// <summary>SQL equality: NULL equals nothing; text compares without case, as under a CI collation.</summary>
    private static bool Same(object? a, object? b) =>
        a is not null && b is not null && (a is string || b is string
            ? string.Equals(Convert.ToString(a, Inv), Convert.ToString(b, Inv), StringComparison.OrdinalIgnoreCase)
            : Convert.ToInt64(a, Inv) == Convert.ToInt64(b, Inv));
}
