// Stand-in for Microsoft SQL Server (not the real server): the engine behind the TDS side. It runs the project's
// T-SQL on a local PostgreSQL 15 through Npgsql: statements one by one, IF/ELSE and variables interpreted here.
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public sealed class EngineOptions
{
    /// <summary>Host=..;Username=..;Password=.. without Database.</summary>
    public string PgConnectionString { get; set; } = "";
}

public sealed class Session : IDisposable
{
    // Made once in each project database: citext, schema dbo, BIT as boolean that takes 0/1, '+' on strings,
    // and an integer SUM (T-SQL's SUM of INT is INT).
    const string SetupSql = """
        CREATE EXTENSION IF NOT EXISTS citext;
        CREATE SCHEMA IF NOT EXISTS dbo;
        UPDATE pg_catalog.pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
        CREATE FUNCTION public.bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
        CREATE FUNCTION public.bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
        CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bit_eq);
        CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bit_ne);
        CREATE FUNCTION public.str_add(citext, citext) RETURNS citext LANGUAGE sql IMMUTABLE STRICT AS 'SELECT ($1::text || $2::text)::citext';
        CREATE FUNCTION public.str_add(text, text) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 || $2';
        CREATE OPERATOR public.+ (LEFTARG = citext, RIGHTARG = citext, FUNCTION = public.str_add);
        CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = public.str_add);
        CREATE AGGREGATE public.tsum(integer) (SFUNC = int4pl, STYPE = integer);
        CREATE AGGREGATE public.tsum(bigint) (SFUNC = int8pl, STYPE = bigint);
        CREATE AGGREGATE public.tsum(numeric) (SFUNC = numeric_add, STYPE = numeric);
        """;

    static readonly object PrepareLock = new();

    readonly EngineOptions _options;
    readonly string _pgDatabase;
    readonly bool _master;
    // held only during a batch or a transaction: an idle session keeps no PostgreSQL connection
    NpgsqlConnection? _conn;
    NpgsqlTransaction? _tx;
    volatile NpgsqlCommand? _running;
    volatile bool _cancelled;

    public string Database { get; }
    public bool InTransaction => _tx != null;
    string TextType => _master ? "text" : "citext";

    Session(EngineOptions options, string pgDatabase, string database, bool master)
    {
        _options = options; _pgDatabase = pgDatabase; Database = database; _master = master;
    }

    /// <summary>SQL Server database name -> PostgreSQL database name.</summary>
    static string PgName(string database) => database.ToLowerInvariant();

    static NpgsqlConnection Connect(EngineOptions options, string pgDatabase)
    {
        var b = new NpgsqlConnectionStringBuilder(options.PgConnectionString)
        {
            Database = pgDatabase, ConnectionIdleLifetime = 10, ConnectionPruningInterval = 2,
            Options = "-c synchronous_commit=off" // a stand-in: no disk flush on every autocommitted statement
        };
        var conn = new NpgsqlConnection(b.ConnectionString);
        conn.Open();
        return conn;
    }

    public static Session Open(EngineOptions options, string? database)
    {
        bool master = string.IsNullOrEmpty(database) || database.Equals("master", StringComparison.OrdinalIgnoreCase);
        string pg = master ? "postgres" : PgName(database!);
        try
        {
            using var conn = Connect(options, pg);
            if (!master) Prepare(conn);
        }
        catch (PostgresException ex) when (ex.SqlState == "3D000")
        {
            throw new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 11);
        }
        return new Session(options, pg, master ? "master" : database!, master);
    }

    static void Prepare(NpgsqlConnection conn)
    {
        lock (PrepareLock)
        using (var check = new NpgsqlCommand("SELECT to_regprocedure('public.tsum(integer)') IS NOT NULL", conn))
            if (!(bool)check.ExecuteScalar()!)
            {
                using var tx = conn.BeginTransaction();
                using (var setup = new NpgsqlCommand(SetupSql, conn, tx)) setup.ExecuteNonQuery();
                tx.Commit();
                conn.ReloadTypes();
            }
    }

    public List<StatementResult> Execute(string sql, IReadOnlyList<Param> parameters)
    {
        _cancelled = false;
        var vars = new Dictionary<string, (ColType Type, object? Value)>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parameters) vars[p.Name.TrimStart('@')] = (p.Type, p.Value);
        var results = new List<StatementResult>();
        var nodes = TSql.Parse(TSql.Tokenize(sql));
        _conn ??= Connect(_options, _pgDatabase);
        try
        {
            foreach (var node in nodes) Run(node, vars, results);
        }
        finally { Release(); }
        return results;
    }

    void Run(Node node, Dictionary<string, (ColType Type, object? Value)> vars, List<StatementResult> results)
    {
        if (_cancelled) throw new SqlError(0, "Operation cancelled by user.", 11);
        switch (node)
        {
            case Block b:
                foreach (var n in b.Items) Run(n, vars, results);
                break;
            case IfNode f:
                var ok = Scalar(Wrap("SELECT CASE WHEN (", f.Cond, ") THEN 1 ELSE 0 END"), vars);
                if (ok is 1) Run(f.Then, vars, results);
                else if (f.Else != null) Run(f.Else, vars, results);
                break;
            case Declare d:
                vars[d.Var] = (TypeOf(d.Type), d.Init == null ? null : Scalar(Wrap("SELECT CAST((", d.Init, ") AS", d.Type, ")"), vars));
                break;
            case SetVar s:
                if (!vars.TryGetValue(s.Var, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"@{s.Var}\".", 15);
                vars[s.Var] = (v.Type, Scalar(Wrap("SELECT (", s.Expr, ")"), vars));
                break;
            case Simple s:
                ExecSimple(s.Toks, vars, results);
                break;
        }
    }

    static List<Tok> Wrap(string before, List<Tok> mid, string after, List<Tok>? more = null, string? last = null)
    {
        var r = TSql.Tokenize(before);
        r.AddRange(mid);
        r.AddRange(TSql.Tokenize(after));
        if (more != null) r.AddRange(more);
        if (last != null) r.AddRange(TSql.Tokenize(last));
        return r;
    }

    static ColType TypeOf(List<Tok> type) => type.Count == 0 ? ColType.NVarChar : type[0].T.ToUpperInvariant() switch
    {
        "INT" or "INTEGER" => ColType.Int,
        "BIGINT" => ColType.BigInt,
        "SMALLINT" => ColType.SmallInt,
        "TINYINT" => ColType.TinyInt,
        "BIT" => ColType.Bit,
        "DECIMAL" or "NUMERIC" or "MONEY" => ColType.Decimal,
        "FLOAT" or "REAL" => ColType.Float,
        "DATETIME2" or "DATETIME" => ColType.DateTime2,
        "DATE" => ColType.Date,
        "UNIQUEIDENTIFIER" => ColType.Guid,
        _ => ColType.NVarChar
    };

    object? Scalar(List<Tok> toks, Dictionary<string, (ColType Type, object? Value)> vars)
    {
        var r = Command(TSql.Translate(toks, TextType), vars, toks, false);
        return r?.Columns != null && r.Rows.Count > 0 ? r.Rows[0][0] : null;
    }

    void ExecSimple(List<Tok> toks, Dictionary<string, (ColType Type, object? Value)> vars, List<StatementResult> results)
    {
        if (toks.Count == 0) return;
        if (toks.Count >= 3 && toks[0].Is("CREATE") && toks[1].Is("DATABASE")) { CreateDatabase(toks[2].T); return; }

        List<Tok>? output = null;
        if (toks[0].Is("MERGE"))
        {
            // PostgreSQL 15 has no RETURNING on MERGE: OUTPUT INSERTED.x is read back by the ON condition afterwards
            int o = toks.FindIndex(x => x.Is("OUTPUT"));
            // SQL Server's OUTPUT lists only the rows the MERGE inserted or updated; here the
            // SELECT is rebuilt as target JOIN source on the ON condition and run after the MERGE,
            // so it also returns matched rows the MERGE left alone, and the MERGE's own row count
            // is not added to the results.
            if (o > 0)
            {
                int u = toks.FindIndex(x => x.Is("USING")), w = toks.FindIndex(x => x.Is("WHEN"));
                int t0 = toks[1].Is("INTO") ? 2 : 1;
                var target = toks.GetRange(t0, u - t0);
                string alias = target[^1].T;
                output = TSql.Tokenize("SELECT");
                for (int i = o + 1; i < toks.Count; i++)
                    output.Add(toks[i].Is("INSERTED") ? new Tok(TK.Word, alias, toks[i].Sp) : toks[i]);
                output.AddRange(TSql.Tokenize("FROM"));
                output.AddRange(target);
                output.AddRange(TSql.Tokenize("JOIN"));
                output.AddRange(toks.GetRange(u + 1, w - u - 1));
                toks = toks.GetRange(0, o);
            }
        }

        var tr = TSql.Translate(toks, TextType);
        bool dml = toks[0].Is("INSERT") || toks[0].Is("UPDATE") || toks[0].Is("DELETE") || toks[0].Is("MERGE");
        var r = Command(tr, vars, toks, dml);
        if (output != null) r = Command(TSql.Translate(output, TextType), vars, output, false);
        if (r != null) results.Add(r);
    }

    void CreateDatabase(string name)
    {
        if (_tx != null) throw new SqlError(226, "CREATE DATABASE statement not allowed within multi-statement transaction.");
        string pg = PgName(name);
        using (var admin = Connect(_options, "postgres"))
        using (var cmd = new NpgsqlCommand($"CREATE DATABASE \"{pg.Replace("\"", "\"\"")}\"", admin))
            try { cmd.ExecuteNonQuery(); }
            catch (PostgresException ex)
            {
                throw ex.SqlState == "42P04" ? new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.") : Map(ex);
            }
        using var conn = Connect(_options, pg);
        Prepare(conn);
    }

    void Run(NpgsqlCommand cmd)
    {
        try { cmd.ExecuteNonQuery(); }
        catch (PostgresException ex) { throw Map(ex); }
    }

    /// <summary>
    /// SQL Server's UPDLOCK, HOLDLOCK locks the rows and key ranges read; here, inside a
    /// transaction the whole table is locked, so writers to unrelated rows also wait until commit
    /// or rollback, and outside a transaction no lock is taken at all.
    /// </summary>
    StatementResult? Command(TSql.Translated tr, Dictionary<string, (ColType Type, object? Value)> vars, List<Tok> source, bool dml)
    {
        // WITH (UPDLOCK, HOLDLOCK): the table is locked for the rest of the transaction instead
        if (tr.LockTable != null && _tx != null)
            using (var lk = new NpgsqlCommand($"LOCK TABLE {tr.LockTable} IN SHARE ROW EXCLUSIVE MODE", _conn, _tx)) Run(lk);
        using var cmd = new NpgsqlCommand(tr.Sql, _conn, _tx);
        foreach (var name in tr.Params)
        {
            if (!vars.TryGetValue(name, out var v)) throw new SqlError(137, $"Must declare the scalar variable \"@{name}\".", 15);
            var p = Bind(v.Type, v.Value);
            // an untyped NULL (SqlClient sends those as nvarchar): let PostgreSQL take the type from the statement
            if (v.Value == null && v.Type == ColType.NVarChar && tr.Inferable.Contains(name)) p.NpgsqlDbType = NpgsqlDbType.Unknown;
            cmd.Parameters.Add(p);
        }
        _running = cmd;
        try
        {
            using var rd = cmd.ExecuteReader();
            if (rd.FieldCount == 0) return dml ? new StatementResult { RowCount = rd.RecordsAffected } : null;
            return Read(rd, source);
        }
        catch (PostgresException ex) { throw Map(ex); }
        catch (OperationCanceledException) { throw new SqlError(0, "Operation cancelled by user.", 11); }
        finally { _running = null; }
    }

    NpgsqlParameter Bind(ColType type, object? value)
    {
        var p = new NpgsqlParameter();
        p.NpgsqlDbType = type switch
        {
            ColType.Int => NpgsqlDbType.Integer,
            ColType.BigInt => NpgsqlDbType.Bigint,
            ColType.SmallInt or ColType.TinyInt => NpgsqlDbType.Smallint,
            ColType.Bit => NpgsqlDbType.Boolean,
            ColType.Decimal => NpgsqlDbType.Numeric,
            ColType.Float => NpgsqlDbType.Double,
            ColType.DateTime2 or ColType.DateTime => NpgsqlDbType.Timestamp,
            ColType.Date => NpgsqlDbType.Date,
            ColType.Guid => NpgsqlDbType.Uuid,
            _ => _master ? NpgsqlDbType.Text : NpgsqlDbType.Citext
        };
        p.Value = value switch
        {
            null => DBNull.Value,
            DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Unspecified),
            Guid or string => value,
            _ => type switch
            {
                ColType.Int => Convert.ToInt32(value),
                ColType.BigInt => Convert.ToInt64(value),
                ColType.SmallInt or ColType.TinyInt => Convert.ToInt16(value),
                ColType.Bit => Convert.ToBoolean(value),
                ColType.Decimal => Convert.ToDecimal(value),
                ColType.Float => Convert.ToDouble(value),
                ColType.NVarChar => Convert.ToString(value, CultureInfo.InvariantCulture),
                _ => value
            }
        };
        return p;
    }

    static StatementResult Read(NpgsqlDataReader rd, List<Tok> source)
    {
        // PostgreSQL folds names to lower case: give back the spelling the statement used where it names them
        var spelled = new Dictionary<string, string>();
        foreach (var k in source)
            if (k.K is TK.Word or TK.QIdent) spelled.TryAdd(k.T.ToLowerInvariant(), k.T);

        int n = rd.FieldCount;
        var types = new ColType[n];
        var prec = new byte[n];
        var scale = new int[n];
        for (int i = 0; i < n; i++)
        {
            string dt = rd.GetDataTypeName(i);
            // A PostgreSQL smallint is reported as TinyInt here, while SQL Server returns a
            // smallint column as a 16-bit value; the row loop casts it unchecked to a byte, so 300
            // comes back as 44 and -1 as 255.
            types[i] = dt switch
            {
                "integer" or "oid" => ColType.Int,
                "bigint" => ColType.BigInt,
                "smallint" => ColType.TinyInt,
                "boolean" => ColType.Bit,
                "double precision" or "real" => ColType.Float,
                "date" => ColType.Date,
                "uuid" => ColType.Guid,
                _ when dt.StartsWith("numeric") => ColType.Decimal,
                _ when dt.StartsWith("timestamp") => ColType.DateTime2,
                _ => ColType.NVarChar
            };
            scale[i] = -1;
            if (dt.StartsWith("numeric("))
            {
                var ps = dt[8..^1].Split(',');
                prec[i] = byte.Parse(ps[0]);
                scale[i] = ps.Length > 1 ? int.Parse(ps[1]) : 0;
            }
        }

        var rows = new List<object?[]>();
        while (rd.Read())
        {
            var row = new object?[n];
            for (int i = 0; i < n; i++)
            {
                if (rd.IsDBNull(i)) continue;
                row[i] = types[i] switch
                {
                    ColType.Int => Convert.ToInt32(rd.GetValue(i)),
                    ColType.BigInt => rd.GetInt64(i),
                    ColType.TinyInt => unchecked((byte)rd.GetInt16(i)),
                    ColType.Bit => rd.GetBoolean(i),
                    ColType.Float => Convert.ToDouble(rd.GetValue(i)),
                    ColType.Date => rd.GetFieldValue<DateTime>(i),
                    ColType.Guid => rd.GetGuid(i),
                    ColType.Decimal => rd.GetDecimal(i),
                    ColType.DateTime2 => DateTime.SpecifyKind(rd.GetDateTime(i), DateTimeKind.Unspecified),
                    _ => Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture)
                };
            }
            rows.Add(row);
        }

        var cols = new Column[n];
        for (int i = 0; i < n; i++)
        {
            string name = rd.GetName(i);
            // SQL Server returns column names as declared; here a name the statement never spells
            // out, as with SELECT *, keeps PostgreSQL's lower case, and the first spelling met in
            // the statement wins.
            name = name == "?column?" ? "" : spelled.GetValueOrDefault(name, name);
            if (types[i] != ColType.Decimal) { cols[i] = new Column(name, types[i]); continue; }
            // SQL Server fixes a computed decimal's scale from the expression's types; here it
            // follows the data, so a result whose values have scales 1 and 3 reports scale 3, one
            // with only scale 1 reports 1, and an empty result reports 0.
            if (scale[i] < 0)
            {
                // computed decimals: DECIMAL(38,s), s from the values, at most 10
                int s = 0;
                foreach (var r in rows) if (r[i] is decimal d) s = Math.Max(s, d.Scale);
                scale[i] = Math.Min(s, 10);
                prec[i] = 38;
            }
            foreach (var r in rows) if (r[i] is decimal d) r[i] = Math.Round(d, scale[i]);
            cols[i] = new Column(name, ColType.Decimal, prec[i], (byte)scale[i]);
        }
        return new StatementResult { Columns = cols, Rows = rows };
    }

    /// <summary>
    /// SQL Server gives 2601, not 2627, for a duplicate key in a unique index; here every unique
    /// violation becomes 2627, and any state not listed becomes 50000 with PostgreSQL's message
    /// text instead of SQL Server's own number and wording.
    /// </summary>
    static SqlError Map(PostgresException ex) => new(ex.SqlState switch
    {
        "23505" => 2627,
        "23503" => 547,
        "23502" => 515,
        "42P01" => 208,
        "42703" => 207,
        "42P07" => 2714,
        "22001" => 8152,
        "22003" => 8115,
        "22012" => 8134,
        "40P01" => 1205,
        "57014" => 0,
        _ => 50000
    }, ex.SqlState == "57014" ? "Operation cancelled by user." : ex.MessageText);

    public void Begin()
    {
        if (_tx != null) return;
        _conn ??= Connect(_options, _pgDatabase);
        _tx = _conn.BeginTransaction();
    }

    public void Commit()
    {
        var tx = _tx;
        _tx = null;
        if (tx == null) return;
        try { tx.Commit(); }
        catch (PostgresException ex) { throw Map(ex); }
        finally { tx.Dispose(); Release(); }
    }

    public void Rollback()
    {
        var tx = _tx;
        _tx = null;
        if (tx == null) return;
        try { tx.Rollback(); }
        finally { tx.Dispose(); Release(); }
    }

    /// <summary>RESETCONNECTION: an open transaction is rolled back; variables live only for one batch anyway.</summary>
    public void Reset() => Rollback();

    public void Cancel()
    {
        _cancelled = true;
        try { _running?.Cancel(); } catch { /* the command finished meanwhile */ }
    }

    /// <summary>Gives the connection back to the pool when no transaction needs it.</summary>
    void Release()
    {
        if (_tx != null || _conn == null) return;
        _conn.Dispose();
        _conn = null;
    }

    public void Dispose()
    {
        try { _tx?.Dispose(); } catch { }
        _tx = null;
        _conn?.Dispose();
        _conn = null;
    }
}
