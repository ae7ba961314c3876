// The T-SQL side of the SQL Server stand-in: ScriptDom parses each batch, control flow, variables,
// procedures and cursors run here, and each query is translated to SQLite and run on the
// database's file. See Program.cs for what the stand-in is.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

class SqlError : Exception
{
    public readonly int Number;
    public SqlError(string message, int number = 50000) : base(message) { Number = number; }
}

class ResultSet
{
    public string[] Names;
    public string[] Types;
    public List<object[]> Rows = new();
}

/// <summary>The data folder: each database is the SQLite file NAME.mdf in it.</summary>
class Server
{
    public readonly string Dir;

    public Server(string dir)
    {
        Dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(Dir);
        foreach (string f in Directory.GetFiles(Dir, "tempdb.mdf*")) File.Delete(f);
        CreateDatabase("tempdb");
        if (Find("master") == null) CreateDatabase("master");
    }

    public string[] Databases() => Directory.GetFiles(Dir, "*.mdf").Select(Path.GetFileNameWithoutExtension).ToArray();
    public string Find(string name) => Databases().FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
    public string PathOf(string db) => Path.Combine(Dir, db + ".mdf");

    public void CreateDatabase(string name)
    {
        if (Find(name) != null) throw new SqlError($"Database '{name}' already exists. Choose a different database name.", 1801);
        using var con = Open(PathOf(name));
    }

    /// <summary>Opens a database file in WAL mode, with the sysobjects catalog that the stand-in keeps in it.</summary>
    public static SqliteConnection Open(string path)
    {
        var con = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS sysobjects(id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE, " +
            "type TEXT, parent TEXT COLLATE NOCASE, col TEXT, definition TEXT, session INTEGER)";
        cmd.ExecuteNonQuery();
        return con;
    }
}

/// <summary>One client connection: its database, variables, cursors and transaction.</summary>
class Session : IDisposable
{
    class Var { public string Type; public object Value; }
    class Scope
    {
        public Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, SelectStatement> Cursors = new(StringComparer.OrdinalIgnoreCase);
    }
    class Cursor { public List<object[]> Rows; public int Pos; }

    readonly Server srv;
    readonly int id;
    public readonly string Db;
    SqliteConnection con;
    Scope scope = new();
    readonly Dictionary<string, Cursor> open = new(StringComparer.OrdinalIgnoreCase);
    int tranCount, fetchStatus = -1;
    DateTime now; // GETDATE() is read once per statement, as SQL Server does
    List<ResultSet> output;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly TSql160Parser Parser = new(true); // requests run one at a time, under the server's lock

    public Session(Server server, int sessionId, string db)
    {
        srv = server;
        id = sessionId;
        Db = srv.Find(db) ?? throw new SqlError($"Cannot open database \"{db}\" requested by the login. The login failed.", 4060);
        con = Server.Open(srv.PathOf(Db));
        Run("ATTACH DATABASE " + Str(srv.PathOf("tempdb")) + " AS tempdb");
        con.CreateFunction("tsql_add", (object a, object b) => Add(a, b), true);
        con.CreateFunction("tsql_checksum", (object a) => Checksum(a), true);
        con.CreateFunction("tsql_getdate", () => DateText(now), false);
        con.CreateFunction("tsql_datepart", (string part, object d) => DatePart(part, d), true);
        con.CreateFunction("tsql_quotename", (string s) => s == null ? null : "[" + s.Replace("]", "]]") + "]", true);
        con.CreateFunction("tsql_parsename", (string s, long n) => ParseName(s, (int)n), true);
    }

    /// <summary>Drops the global temporary tables that this session made.</summary>
    public void Dispose()
    {
        try
        {
            if (tranCount > 0) Run("ROLLBACK");
            foreach (object name in Column("SELECT name FROM tempdb.sysobjects WHERE session = " + id))
                Run("DROP TABLE IF EXISTS tempdb." + Q((string)name));
            Run("DELETE FROM tempdb.sysobjects WHERE session = " + id);
        }
        finally { con.Dispose(); }
    }

    // ---- entry points -------------------------------------------------------------------

    public List<ResultSet> Batch(string sql)
    {
        output = new();
        Guard(() => WithScope(new Dictionary<string, object>(), () => RunScript(sql)));
        return output;
    }

    public List<ResultSet> Procedure(string name, Dictionary<string, object> parameters)
    {
        output = new();
        Guard(() => Call(name, parameters));
        return output;
    }

    /// <summary>An RPC request or an EXEC statement: sp_executesql, or a stored procedure.</summary>
    void Call(string name, Dictionary<string, object> args)
    {
        if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) ExecuteSql(args);
        else CallProcedure(name, args);
    }

    void Guard(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            if (tranCount > 0) { Run("ROLLBACK"); tranCount = 0; }
            // SQLite failures keep their message and get number 50000 plus the SQLite code, with
            // only primary-key clashes getting 2627; SQL Server gives each failure its own number,
            // such as 515 for a NULL put in a NOT NULL column.
            if (e is SqliteException se) throw new SqlError(se.Message, se.SqliteExtendedErrorCode == 1555 ? 2627 : 50000 + se.SqliteErrorCode); // 1555: primary key
            throw;
        }
    }

    void WithScope(Dictionary<string, object> parameters, Action action)
    {
        Scope saved = scope;
        scope = new Scope();
        foreach (var p in parameters) scope.Vars[p.Key] = new Var { Value = p.Value };
        try { action(); }
        finally { scope = saved; }
    }

    void RunScript(string sql)
    {
        var fragment = Parser.Parse(new StringReader(sql), out IList<ParseError> errors);
        if (errors.Count > 0) throw new SqlError(errors[0].Message, 102);
        foreach (TSqlBatch b in ((TSqlScript)fragment).Batches)
            foreach (TSqlStatement st in b.Statements) Exec(st);
    }

    /// <summary>sp_executesql: the statement, its parameter list, then the named values.</summary>
    void ExecuteSql(Dictionary<string, object> named)
    {
        var parameters = named.Skip(Math.Min(2, named.Count)).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        WithScope(parameters, () => RunScript(Convert.ToString(named.Values.First(), Inv)));
    }

    void CallProcedure(string name, Dictionary<string, object> args)
    {
        object text = Scalar("SELECT definition FROM sysobjects WHERE type = 'P' AND name = " + Str(name));
        if (text == null) throw new SqlError($"Could not find stored procedure '{name}'.", 2812);
        var script = (TSqlScript)Parser.Parse(new StringReader((string)text), out _);
        var proc = (CreateProcedureStatement)script.Batches[0].Statements[0];
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (ProcedureParameter p in proc.Parameters)
        {
            string key = p.VariableName.Value.TrimStart('@');
            // A parameter that is not passed always throws here, even when the procedure declares
            // a default for it; SQL Server uses the declared default instead.
            if (!args.TryGetValue(key, out object value))
                throw new SqlError($"Procedure or function '{name}' expects parameter '{p.VariableName.Value}', which was not supplied.", 201);
            parameters[key] = Coerce(TypeName(p.DataType), value);
        }
        WithScope(parameters, () => { foreach (TSqlStatement st in proc.StatementList.Statements) Exec(st); });
    }

    // ---- statements -----------------------------------------------------------------------

    void Exec(TSqlStatement statement)
    {
        now = DateTime.Now;
        switch (statement)
        {
            case SelectStatement s when s.Into != null:
                string target = s.Into.BaseIdentifier.Value;
                if (!target.StartsWith("##")) throw new SqlError("The stand-in makes SELECT INTO tables only as ##global temporary tables.");
                Run("CREATE TABLE tempdb." + Q(target) + " AS " + Query(s.QueryExpression, new List<string>()));
                Run($"INSERT INTO tempdb.sysobjects(name, type, session) VALUES({Str(target)}, 'U', {id})");
                break;
            case SelectStatement s:
                output.Add(Select(s.QueryExpression));
                break;
            case InsertStatement s: Insert(s.InsertSpecification); break;
            case UpdateStatement s:
                var u = s.UpdateSpecification;
                Run("UPDATE " + Table(u.Target) + " SET " + string.Join(", ", u.SetClauses.Cast<AssignmentSetClause>()
                    .Select(a => Q(a.Column.MultiPartIdentifier.Identifiers.Last().Value) + " = " + E(a.NewValue))) + Where(u.WhereClause));
                break;
            case DeleteStatement s:
                Run("DELETE FROM " + Table(s.DeleteSpecification.Target) + Where(s.DeleteSpecification.WhereClause));
                break;
            case CreateTableStatement s: CreateTable(s); break;
            case DropTableStatement s:
                foreach (SchemaObjectName o in s.Objects)
                {
                    Run("DROP TABLE " + Object(o));
                    Run($"DELETE FROM sysobjects WHERE name = {Str(o.BaseIdentifier.Value)} OR parent = {Str(o.BaseIdentifier.Value)}");
                }
                break;
            case AlterTableDropTableElementStatement s:
                foreach (var el in s.AlterTableDropTableElements)
                    if (Run("DELETE FROM sysobjects WHERE type = 'D' AND name = " + Str(el.Name.Value)) == 0)
                        throw new SqlError($"'{el.Name.Value}' is not a constraint.", 3728);
                break;
            case AlterTableAddTableElementStatement s:
                foreach (ConstraintDefinition c in s.Definition.TableConstraints)
                {
                    if (c is not DefaultConstraintDefinition d) throw new SqlError("The stand-in adds only DEFAULT constraints.");
                    AddDefault(d.ConstraintIdentifier?.Value, s.SchemaObjectName.BaseIdentifier.Value, d.Column.Value, d.Expression);
                }
                break;
            case CreateProcedureStatement s:
                string proc = s.ProcedureReference.Name.BaseIdentifier.Value;
                if (Scalar("SELECT count(*) FROM sysobjects WHERE name = " + Str(proc)) is long n && n > 0)
                    throw new SqlError($"There is already an object named '{proc}' in the database.", 2714);
                Run($"INSERT INTO sysobjects(name, type, definition) VALUES({Str(proc)}, 'P', {Str(Text(s))})");
                break;
            case DropProcedureStatement s:
                foreach (SchemaObjectName o in s.Objects)
                    if (Run($"DELETE FROM sysobjects WHERE type = 'P' AND name = {Str(o.BaseIdentifier.Value)}") == 0)
                        throw new SqlError($"Cannot drop the procedure '{o.BaseIdentifier.Value}', because it does not exist.", 3701);
                break;
            case IfStatement s:
                if (Condition(s.Predicate)) Exec(s.ThenStatement);
                else if (s.ElseStatement != null) Exec(s.ElseStatement);
                break;
            case WhileStatement s:
                while (Condition(s.Predicate)) Exec(s.Statement);
                break;
            case BeginEndBlockStatement s:
                foreach (TSqlStatement st in s.StatementList.Statements) Exec(st);
                break;
            case DeclareVariableStatement s:
                foreach (DeclareVariableElement d in s.Declarations)
                {
                    string type = TypeName(d.DataType);
                    scope.Vars[d.VariableName.Value.TrimStart('@')] = new Var { Type = type, Value = d.Value == null ? null : Coerce(type, Eval(d.Value)) };
                }
                break;
            case SetVariableStatement s:
                Assign(s.Variable.Name, Eval(s.Expression));
                break;
            case DeclareCursorStatement s:
                scope.Cursors[s.Name.Value] = s.CursorDefinition.Select;
                break;
            case OpenCursorStatement s:
                if (!scope.Cursors.TryGetValue(s.Cursor.Name.Value, out SelectStatement select))
                    throw new SqlError($"A cursor with the name '{s.Cursor.Name.Value}' does not exist.", 16916);
                open[s.Cursor.Name.Value] = new Cursor { Rows = Select(select.QueryExpression).Rows };
                break;
            case FetchCursorStatement s:
                Cursor cur = OpenCursor(s.Cursor.Name.Value);
                fetchStatus = cur.Pos < cur.Rows.Count ? 0 : -1;
                if (fetchStatus == 0)
                {
                    object[] row = cur.Rows[cur.Pos++];
                    for (int i = 0; i < s.IntoVariables.Count; i++) Assign(s.IntoVariables[i].Name, row[i]);
                }
                break;
            case CloseCursorStatement s:
                OpenCursor(s.Cursor.Name.Value);
                open.Remove(s.Cursor.Name.Value);
                break;
            case DeallocateCursorStatement s:
                open.Remove(s.Cursor.Name.Value);
                scope.Cursors.Remove(s.Cursor.Name.Value);
                break;
            case BeginTransactionStatement:
                if (tranCount++ == 0) Run("BEGIN");
                break;
            case CommitTransactionStatement:
                if (tranCount == 0) throw new SqlError("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3902);
                if (--tranCount == 0) Run("COMMIT");
                break;
            case RollbackTransactionStatement:
                if (tranCount == 0) throw new SqlError("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.", 3903);
                Run("ROLLBACK");
                tranCount = 0;
                break;
            case ExecuteStatement s: Execute(s.ExecuteSpecification.ExecutableEntity); break;
            case CreateDatabaseStatement s: srv.CreateDatabase(s.DatabaseName.Value); break;
            case RestoreStatement s: Restore(s); break;
            case BackupTransactionLogStatement s:
                string db = srv.Find(Name(s.DatabaseName)) ?? throw new SqlError($"Database '{Name(s.DatabaseName)}' does not exist.", 911);
                if (!s.Options.Any(o => o.OptionKind == BackupOptionKind.TruncateOnly)) throw new SqlError("The stand-in backs up a log only WITH TRUNCATE_ONLY.");
                using (var c = Server.Open(srv.PathOf(db)))
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA wal_checkpoint(PASSIVE)";
                    cmd.ExecuteNonQuery();
                }
                break;
            case DbccStatement s when s.Command == DbccCommand.ShrinkFile:
                string file = s.Literals[0].Value is IdentifierLiteral il ? il.Value : Convert.ToString(Eval(s.Literals[0].Value), Inv);
                // Shrinking the data file does nothing here, and only the log name checkpoints the
                // WAL; SQL Server shrinks the named file.
                if (file.Equals(Db + "_log", StringComparison.OrdinalIgnoreCase)) Run("PRAGMA main.wal_checkpoint(TRUNCATE)");
                else if (!file.Equals(Db, StringComparison.OrdinalIgnoreCase))
                    throw new SqlError($"Could not locate file '{file}' for database '{Db}' in sys.database_files.", 8985);
                break;
            default:
                throw new SqlError("The SQL Server stand-in does not handle " + statement.GetType().Name + ".");
        }
    }

    Cursor OpenCursor(string name) =>
        open.TryGetValue(name, out Cursor c) ? c : throw new SqlError($"The cursor '{name}' is not open.", 16917);

    void Insert(InsertSpecification spec)
    {
        var target = (NamedTableReference)spec.Target;
        var columns = spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers.Last().Value).ToList();
        string source = spec.InsertSource switch
        {
            ValuesInsertSource v => "VALUES " + string.Join(", ", v.RowValues.Select(r => "(" + string.Join(", ", r.ColumnValues.Select(E)) + ")")),
            SelectInsertSource s => Query(s.Select, new List<string>()),
            _ => throw new SqlError("The stand-in does not handle this INSERT source.")
        };
        // The DEFAULT constraints fill the columns that the statement leaves out.
        var defaults = Rows($"SELECT col, definition FROM {Schema(target.SchemaObject)}sysobjects WHERE type = 'D' AND parent = {Str(target.SchemaObject.BaseIdentifier.Value)}")
            .Where(d => columns.Count > 0 && !columns.Contains((string)d[0], StringComparer.OrdinalIgnoreCase)).ToList();
        if (defaults.Count > 0)
        {
            columns.AddRange(defaults.Select(d => (string)d[0]));
            source = "SELECT *, " + string.Join(", ", defaults.Select(d => E(Parser.ParseExpression(new StringReader((string)d[1]), out _)))) + " FROM (" + source + ")";
        }
        Run("INSERT INTO " + Object(target.SchemaObject) + (columns.Count > 0 ? "(" + string.Join(", ", columns.Select(Q)) + ") " : " ") + source);
    }

    void CreateTable(CreateTableStatement s)
    {
        string table = s.SchemaObjectName.BaseIdentifier.Value;
        var parts = new List<string>();
        string identity = null;
        foreach (ColumnDefinition c in s.Definition.ColumnDefinitions)
        {
            string col = c.ColumnIdentifier.Value;
            if (c.IdentityOptions != null) identity = col;
            bool notNull = c.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
            parts.Add(Q(col) + (c.IdentityOptions != null ? " INTEGER PRIMARY KEY" : " " + TypeName(c.DataType)) + (notNull ? " NOT NULL" : ""));
        }
        foreach (var pk in s.Definition.TableConstraints.OfType<UniqueConstraintDefinition>().Where(c => c.IsPrimaryKey))
        {
            var cols = pk.Columns.Select(c => c.Column.MultiPartIdentifier.Identifiers.Last().Value).ToList();
            if (!(cols.Count == 1 && cols[0].Equals(identity, StringComparison.OrdinalIgnoreCase)))
                parts.Add("PRIMARY KEY (" + string.Join(", ", cols.Select(Q)) + ")");
        }
        Run("CREATE TABLE " + Object(s.SchemaObjectName) + "(" + string.Join(", ", parts) + ")");
        Run($"INSERT INTO sysobjects(name, type) VALUES({Str(table)}, 'U')");
        foreach (ColumnDefinition c in s.Definition.ColumnDefinitions)
            if (c.DefaultConstraint != null)
                AddDefault(c.DefaultConstraint.ConstraintIdentifier?.Value, table, c.ColumnIdentifier.Value, c.DefaultConstraint.Expression);
    }

    void AddDefault(string name, string table, string column, ScalarExpression expression)
    {
        E(expression);
        Run($"INSERT INTO sysobjects(name, type, parent, col, definition) VALUES({Str(name ?? "DF_" + table + "_" + column)}, 'D', {Str(table)}, {Str(column)}, {Str(Text(expression))})");
    }

    void Execute(ExecutableEntity entity)
    {
        if (entity is ExecutableStringList list)
        {
            string sql = string.Concat(list.Strings.Select(s => Convert.ToString(Eval(s), Inv)));
            WithScope(new Dictionary<string, object>(), () => RunScript(sql));
            return;
        }
        var reference = (ExecutableProcedureReference)entity;
        string name = reference.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (ExecuteParameter p in reference.Parameters)
            args[p.Variable?.Name.TrimStart('@') ?? "#" + args.Count] = Eval(p.ParameterValue);
        Call(name, args);
    }

    /// <summary>A backup is an SQLite database file; its data file is named after it and its log is that name with _log.</summary>
    void Restore(RestoreStatement s)
    {
        string backup = LocalPath(Convert.ToString(Eval(s.Devices[0].PhysicalDevice), Inv));
        if (!File.Exists(backup)) throw new SqlError($"Cannot open backup device '{backup}'.", 3201);
        string logical = Path.GetFileNameWithoutExtension(backup);
        if (s.Kind == RestoreStatementKind.FileListOnly)
        {
            output.Add(new ResultSet
            {
                Names = new[] { "LogicalName", "PhysicalName", "Type" },
                Types = new[] { "nvarchar", "nvarchar", "nvarchar" },
                Rows = { new object[] { logical, backup, "D" }, new object[] { logical + "_log", backup + "-wal", "L" } }
            });
            return;
        }
        if (s.Kind != RestoreStatementKind.Database) throw new SqlError("The stand-in restores only whole databases.");
        string db = Convert.ToString(s.DatabaseName.Identifier?.Value ?? Eval(s.DatabaseName.ValueExpression), Inv);
        var moves = s.Options.OfType<MoveRestoreOption>().ToDictionary(m => Convert.ToString(Eval(m.LogicalFileName), Inv), m => LocalPath(Convert.ToString(Eval(m.OSFileName), Inv)), StringComparer.OrdinalIgnoreCase);
        string dataPath = moves.TryGetValue(logical, out string p) ? p : srv.PathOf(db);
        if (dataPath != srv.PathOf(db)) throw new SqlError($"The stand-in keeps database '{db}' at '{srv.PathOf(db)}' and can't move it to '{dataPath}'.", 3156);
        if (srv.Find(db) is string old)
        {
            if (!s.Options.Any(o => o.OptionKind == RestoreOptionKind.Replace))
                throw new SqlError($"The backup set holds a backup of a database other than the existing '{db}' database.", 3154);
            foreach (string f in Directory.GetFiles(srv.Dir, old + ".mdf*")) File.Delete(f);
        }
        File.Copy(backup, dataPath);
        Server.Open(dataPath).Dispose();
    }

    static string LocalPath(string path) => Path.GetFullPath(path.Replace('\\', '/'));

    // ---- variables ------------------------------------------------------------------------

    void Assign(string name, object value)
    {
        if (!scope.Vars.TryGetValue(name.TrimStart('@'), out Var v)) throw new SqlError($"Must declare the scalar variable \"{name}\".", 137);
        v.Value = Coerce(v.Type, value);
    }

    static object Coerce(string type, object value)
    {
        if (value == null || type == null) return value;
        if (type.Contains("int") || type == "bit") return Convert.ToInt64(value, Inv);
        // A value assigned to a char or varchar variable is not cut to the declared length here,
        // while SQL Server truncates it, so a varchar(2) set to 'abcd' keeps 'abcd'.
        if (type.Contains("char") || type.Contains("text")) return Convert.ToString(value, Inv);
        if (type.Contains("datetime")) return value is string t ? DateText(DateTime.Parse(t, Inv)) : value;
        return value;
    }

    static string TypeName(DataTypeReference t)
    {
        string name = t.Name.BaseIdentifier.Value.ToLowerInvariant();
        return t is ParameterizedDataTypeReference p && p.Parameters.Count > 0 ? name + "(" + string.Join(",", p.Parameters.Select(x => x.Value)) + ")" : name;
    }

    bool Condition(BooleanExpression b) => Scalar("SELECT CASE WHEN " + B(b) + " THEN 1 ELSE 0 END") is long n && n == 1;

    object Eval(ScalarExpression e) => Scalar("SELECT " + E(e));

    // ---- running SQL on SQLite ------------------------------------------------------------

    SqliteCommand Command(string sql)
    {
        var cmd = con.CreateCommand();
        cmd.CommandText = sql;
        foreach (var v in scope.Vars) cmd.Parameters.AddWithValue("@" + v.Key.ToLowerInvariant(), v.Value.Value ?? DBNull.Value);
        return cmd;
    }

    int Run(string sql)
    {
        using var cmd = Command(sql);
        return cmd.ExecuteNonQuery();
    }

    object Scalar(string sql)
    {
        using var cmd = Command(sql);
        object v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    List<object[]> Rows(string sql) => Read(sql, out _, out _);
    IEnumerable<object> Column(string sql) => Rows(sql).Select(r => r[0]);

    List<object[]> Read(string sql, out string[] names, out string[] declared)
    {
        using var cmd = Command(sql);
        using var r = cmd.ExecuteReader();
        names = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
        declared = new string[r.FieldCount];
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                declared[i] ??= r.GetDataTypeName(i);
            }
            rows.Add(row);
        }
        return rows;
    }

    ResultSet Select(QueryExpression q)
    {
        var names = new List<string>();
        var rows = Read(Query(q, names), out string[] readerNames, out string[] declared);
        var rs = new ResultSet { Rows = rows, Names = names.Contains(null) ? readerNames : names.ToArray(), Types = new string[readerNames.Length] };
        for (int i = 0; i < rs.Types.Length; i++)
        {
            string d = (declared[i] ?? "").ToLowerInvariant();
            var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
            // Types come from the SQLite declared type and the values read. A column with no rows
            // and no int in its declared type reports nvarchar, and whole numbers past the int
            // range report bigint, where SQL Server reports the column's declared type.
            rs.Types[i] = d.Contains("datetime") ? "datetime" : d == "bit" ? "bit"
                : values.All(v => v is long) && (values.Count > 0 || d.Contains("int"))
                    ? (d.Contains("bigint") || values.Any(v => (long)v > int.MaxValue || (long)v < int.MinValue) ? "bigint" : "int")
                : "nvarchar";
        }
        return rs;
    }

    // ---- translation to SQLite ------------------------------------------------------------

    static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    static string Str(string s) => "'" + s.Replace("'", "''") + "'";
    static string Text(TSqlFragment f) => string.Concat(Enumerable.Range(f.FirstTokenIndex, f.LastTokenIndex - f.FirstTokenIndex + 1).Select(i => f.ScriptTokenStream[i].Text));
    static string Name(IdentifierOrValueExpression n) => n.Identifier?.Value ?? n.Value;
    string Where(WhereClause w) => w == null ? "" : " WHERE " + B(w.SearchCondition);

    /// <summary>Translates a query; names gets each column's name, null where a * stands.</summary>
    string Query(QueryExpression q, List<string> names)
    {
        if (q is QueryParenthesisExpression p) return Query(p.QueryExpression, names);
        if (q is not QuerySpecification s) throw new SqlError("The stand-in does not handle " + q.GetType().Name + ".");
        var sb = new StringBuilder("SELECT ");
        sb.Append(string.Join(", ", s.SelectElements.Select(el =>
        {
            if (el is SelectStarExpression star)
            {
                names.Add(null);
                return star.Qualifier == null ? "*" : Q(star.Qualifier.Identifiers.Last().Value) + ".*";
            }
            if (el is not SelectScalarExpression x) throw new SqlError("The stand-in does not handle " + el.GetType().Name + ".");
            string name = x.ColumnName?.Value ?? (x.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "";
            names.Add(name);
            return E(x.Expression) + (name == "" ? "" : " AS " + Q(name));
        })));
        if (s.FromClause != null) sb.Append(" FROM " + string.Join(", ", s.FromClause.TableReferences.Select(Table)));
        sb.Append(Where(s.WhereClause));
        if (s.GroupByClause != null)
            sb.Append(" GROUP BY " + string.Join(", ", s.GroupByClause.GroupingSpecifications.Cast<ExpressionGroupingSpecification>().Select(g => E(g.Expression))));
        if (s.HavingClause != null) sb.Append(" HAVING " + B(s.HavingClause.SearchCondition));
        if (s.OrderByClause != null)
            sb.Append(" ORDER BY " + string.Join(", ", s.OrderByClause.OrderByElements.Select(o => E(o.Expression) + (o.SortOrder == SortOrder.Descending ? " DESC" : ""))));
        // TOP maps to LIMIT with its PERCENT and WITH TIES options ignored, which SQL Server
        // honours.
        if (s.TopRowFilter != null) sb.Append(" LIMIT " + E(s.TopRowFilter.Expression));
        return sb.ToString();
    }

    string Table(TableReference t) => t switch
    {
        NamedTableReference n => Object(n.SchemaObject) + " AS " + Q(n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value),
        QualifiedJoin j when j.QualifiedJoinType == QualifiedJoinType.Inner =>
            Table(j.FirstTableReference) + " INNER JOIN " + Table(j.SecondTableReference) + " ON " + B(j.SearchCondition),
        _ => throw new SqlError("The stand-in does not handle " + t.GetType().Name + ".")
    };

    /// <summary>The schema prefix of a table: main for this database, tempdb for ## tables and tempdb.</summary>
    string Schema(SchemaObjectName o)
    {
        string db = o.DatabaseIdentifier?.Value;
        if (o.BaseIdentifier.Value.StartsWith("##") || "tempdb".Equals(db, StringComparison.OrdinalIgnoreCase)) return "tempdb.";
        if (db == null || db.Equals(Db, StringComparison.OrdinalIgnoreCase)) return "main.";
        throw new SqlError($"The stand-in reads other databases only through sysdatabases and sysfiles, not '{db}'.");
    }

    /// <summary>A table name, or the catalog views that the stand-in computes: sysdatabases and sysfiles.</summary>
    string Object(SchemaObjectName o)
    {
        string name = o.BaseIdentifier.Value, db = o.DatabaseIdentifier?.Value;
        if (name.Equals("sysdatabases", StringComparison.OrdinalIgnoreCase))
            return "(SELECT value AS name FROM json_each(" + Str(JsonSerializer.Serialize(srv.Databases())) + "))";
        if (name.Equals("sysfiles", StringComparison.OrdinalIgnoreCase))
        {
            string found = srv.Find(db ?? Db) ?? throw new SqlError($"Database '{db}' does not exist.", 911);
            string path = srv.PathOf(found);
            var files = new[] { new object[] { 1, found, path }, new object[] { 2, found + "_log", path + "-wal" } };
            return "(SELECT value ->> 0 AS fileid, value ->> 1 AS name, value ->> 2 AS filename FROM json_each(" + Str(JsonSerializer.Serialize(files)) + "))";
        }
        return Schema(o) + Q(name);
    }

    string E(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c when c.ColumnType == ColumnType.Wildcard => "*",
        ColumnReferenceExpression c => string.Join(".", c.MultiPartIdentifier.Identifiers.Select(i => Q(i.Value))),
        VariableReference v => scope.Vars.ContainsKey(v.Name.TrimStart('@')) ? "@" + v.Name.TrimStart('@').ToLowerInvariant()
            : throw new SqlError($"Must declare the scalar variable \"{v.Name}\".", 137),
        GlobalVariableExpression g => g.Name.ToUpperInvariant() switch
        {
            "@@ERROR" => "0",
            "@@FETCH_STATUS" => fetchStatus.ToString(Inv),
            _ => throw new SqlError("The stand-in does not know " + g.Name + ".")
        },
        IntegerLiteral l => l.Value,
        StringLiteral s => Str(s.Value),
        NullLiteral => "NULL",
        ParenthesisExpression p => "(" + E(p.Expression) + ")",
        UnaryExpression u => (u.UnaryExpressionType == UnaryExpressionType.Negative ? "-" : "") + E(u.Expression),
        BinaryExpression b when b.BinaryExpressionType == BinaryExpressionType.Add => "tsql_add(" + E(b.FirstExpression) + ", " + E(b.SecondExpression) + ")",
        FunctionCall f => Function(f),
        CastCall c => "CAST(" + E(c.Parameter) + " AS " + (TypeName(c.DataType) is var t && t.Contains("int") ? "INTEGER" : t.Contains("char") ? "TEXT" : throw new SqlError("The stand-in casts only to integer and character types.")) + ")",
        SimpleCaseExpression c => "CASE " + E(c.InputExpression) + string.Concat(c.WhenClauses.Select(w => " WHEN " + E(w.WhenExpression) + " THEN " + E(w.ThenExpression))) + (c.ElseExpression == null ? "" : " ELSE " + E(c.ElseExpression)) + " END",
        ScalarSubquery s => "(" + Query(s.QueryExpression, new List<string>()) + ")",
        _ => throw new SqlError("The stand-in does not handle " + e.GetType().Name + ".")
    };

    string Function(FunctionCall f)
    {
        var args = f.Parameters;
        string A(int i) => E(args[i]);
        switch (f.FunctionName.Value.ToLowerInvariant())
        {
            // SQLite's ifnull keeps the second value as it is, while SQL Server's ISNULL converts
            // it to the first argument's type, so a varchar(2) checked against 'abcd' gives 'ab'
            // there.
            case "isnull": return "ifnull(" + A(0) + ", " + A(1) + ")";
            // A DISTINCT inside COUNT is dropped here, so COUNT(DISTINCT x) counts every non-null
            // x, unlike SQL Server.
            case "count": return "count(" + A(0) + ")";
            // Only the first argument is hashed, while SQL Server's CHECKSUM covers all its
            // arguments.
            case "checksum": return "tsql_checksum(" + A(0) + ")";
            case "getdate": return "tsql_getdate()";
            case "datepart": return "tsql_datepart(" + Str(Text(args[0])) + ", " + A(1) + ")";
            case "substring": return "substr(" + A(0) + ", " + A(1) + ", " + A(2) + ")";
            case "ltrim": return "ltrim(" + A(0) + ", ' ')";
            case "rtrim": return "rtrim(" + A(0) + ", ' ')";
            case "quotename": return "tsql_quotename(" + A(0) + ")";
            case "parsename": return "tsql_parsename(" + A(0) + ", " + A(1) + ")";
            case "object_id":
                return "(SELECT id FROM sysobjects WHERE name = tsql_parsename(" + A(0) + ", 1)" + (args.Count > 1 ? " AND type = " + A(1) : "") + ")";
            case "objectproperty":
                string type = ((StringLiteral)args[1]).Value.ToLowerInvariant() switch
                {
                    "isusertable" => "U",
                    "isprocedure" => "P",
                    var other => throw new SqlError("The stand-in does not know the object property " + other + ".")
                };
                // An id that is not in sysobjects gives 0 here; SQL Server's OBJECTPROPERTY gives
                // NULL for an invalid id.
                return "(CASE WHEN " + A(0) + " IN (SELECT id FROM sysobjects WHERE type = '" + type + "') THEN 1 ELSE 0 END)";
            default:
                throw new SqlError($"'{f.FunctionName.Value}' is not a recognized built-in function name.", 195);
        }
    }

    string B(BooleanExpression b) => b switch
    {
        BooleanComparisonExpression c => "(" + E(c.FirstExpression) + c.ComparisonType switch
        {
            BooleanComparisonType.Equals => " = ",
            BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => " <> ",
            BooleanComparisonType.GreaterThan => " > ",
            BooleanComparisonType.LessThan => " < ",
            BooleanComparisonType.GreaterThanOrEqualTo => " >= ",
            BooleanComparisonType.LessThanOrEqualTo => " <= ",
            _ => throw new SqlError("The stand-in does not handle the comparison " + c.ComparisonType + ".")
        } + E(c.SecondExpression) + ")",
        BooleanBinaryExpression x => "(" + B(x.FirstExpression) + (x.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + B(x.SecondExpression) + ")",
        BooleanNotExpression n => "NOT " + B(n.Expression),
        BooleanParenthesisExpression p => "(" + B(p.Expression) + ")",
        BooleanIsNullExpression n => "(" + E(n.Expression) + (n.IsNot ? " IS NOT NULL)" : " IS NULL)"),
        BooleanTernaryExpression t when t.TernaryExpressionType == BooleanTernaryExpressionType.Between =>
            "(" + E(t.FirstExpression) + " BETWEEN " + E(t.SecondExpression) + " AND " + E(t.ThirdExpression) + ")",
        LikePredicate l => "(" + E(l.FirstExpression) + (l.NotDefined ? " NOT LIKE " : " LIKE ") + E(l.SecondExpression) + ")",
        ExistsPredicate x => "EXISTS (" + Query(x.Subquery.QueryExpression, new List<string>()) + ")",
        _ => throw new SqlError("The stand-in does not handle " + b.GetType().Name + ".")
    };

    // ---- T-SQL functions that SQLite lacks --------------------------------------------------

    /// <summary>+ joins strings and adds numbers; NULL + anything is NULL.</summary>
    static object Add(object a, object b)
    {
        if (a is null or DBNull || b is null or DBNull) return null;
        if (a is long x && b is long y) return x + y;
        if (a is long or double && b is long or double) return Convert.ToDouble(a, Inv) + Convert.ToDouble(b, Inv);
        // Mixed text and number are joined as text, so '1' + 1 gives '11' here, whereas SQL Server
        // converts the text to the number's type and gives 2.
        return Convert.ToString(a, Inv) + Convert.ToString(b, Inv);
    }

    /// <summary>A fixed 32-bit hash (FNV-1a over the UTF-16 text): the same value always gives the same number.</summary>
    static long Checksum(object a)
    {
        if (a is null or DBNull) return 0;
        uint h = 2166136261;
        // Case counts here: 'a' and 'A' hash differently, while SQL Server's CHECKSUM follows the
        // collation, so under a case-insensitive one they match.
        foreach (char c in Convert.ToString(a, Inv)) h = (h ^ c) * 16777619;
        return unchecked((int)h);
    }

    /// <summary>datetime is kept as text, rounded to SQL Server's 1/300 s steps.</summary>
    public static string DateText(DateTime d)
    {
        long ticks300 = (long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3);
        return d.Date.AddMilliseconds(Math.Round(ticks300 * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
    }

    static object DatePart(string part, object d)
    {
        if (d is null or DBNull) return null;
        DateTime t = DateTime.Parse(Convert.ToString(d, Inv), Inv);
        // Only year, month, day, hour, minute and second are known here; SQL Server also takes
        // parts such as quarter, week and millisecond.
        return (long)(part.ToLowerInvariant() switch
        {
            "year" or "yy" or "yyyy" => t.Year,
            "month" or "mm" or "m" => t.Month,
            "day" or "dd" or "d" => t.Day,
            "hour" or "hh" => t.Hour,
            "minute" or "mi" or "n" => t.Minute,
            "second" or "ss" or "s" => t.Second,
            _ => throw new SqlError("The stand-in does not know the date part " + part + ".")
        });
    }

    static string ParseName(string s, int n)
    {
        if (s == null) return null;
        var parts = s.Split('.');
        // Any number of dot-separated parts is accepted, and dots inside brackets still split; SQL
        // Server's PARSENAME gives NULL beyond four parts and keeps bracketed dots in one part.
        return n < 1 || n > parts.Length ? null : parts[parts.Length - n].Trim().TrimStart('[').TrimEnd(']');
    }
}
