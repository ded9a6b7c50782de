// Stand-in for Microsoft SQL Server (not the real server): splits the project's T-SQL into statements and rewrites
// each one into PostgreSQL 15 SQL. A small tokenizer plus targeted rewrites for the forms the project uses, no more.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Turns T-SQL text into tokens, groups them into batch nodes (BEGIN..END blocks, IF/ELSE, DECLARE
/// and SET of variables, plain statements), and rewrites one statement's tokens into PostgreSQL
/// text. Tokenize feeds Parse. Translate edits a copy of a statement's token list: it rewrites
/// functions, hints and clauses, then types, then numbers each distinct parameter as $n in order of
/// first use. It records which parameters PostgreSQL can type and which table to lock. Emit joins
/// tokens back into text with spacing.
/// </summary>
enum TK { Word, QIdent, Str, Num, Param, Op, Raw }

sealed class Tok
{
    public TK K;
    public string T = "";
    public bool Sp;
    public Tok(TK k, string t, bool sp = true) { K = k; T = t; Sp = sp; }
    public bool Is(string w) => (K == TK.Word || K == TK.Op) && string.Equals(T, w, StringComparison.OrdinalIgnoreCase);
    public override string ToString() => T;
}

/// <summary>A parsed batch: statements, IF/ELSE, BEGIN..END blocks, DECLARE and SET of variables.</summary>
abstract record Node;
sealed record Simple(List<Tok> Toks) : Node;
sealed record IfNode(List<Tok> Cond, Node Then, Node? Else) : Node;
sealed record Block(List<Node> Items) : Node;
sealed record Declare(string Var, List<Tok> Type, List<Tok>? Init) : Node;
sealed record SetVar(string Var, List<Tok> Expr) : Node;

static class TSql
{
    public static List<Tok> Tokenize(string s)
    {
        var r = new List<Tok>();
        bool sp = true;
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { sp = true; i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; sp = true; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; sp = true; continue; }
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok(c == '\'' ? TK.Str : TK.QIdent, sb.ToString(), sp));
            }
            else if (c == '@')
            {
                i++;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@')) i++;
                r.Add(new Tok(TK.Param, s[(start + 1)..i], sp));
            }
            else if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new Tok(TK.Num, s[start..i], sp));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$' || s[i] == '#')) i++;
                r.Add(new Tok(TK.Word, s[start..i], sp));
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two is "<>" or "<=" or ">=" or "!=" or "::") i += 2; else i++;
                r.Add(new Tok(TK.Op, s[start..i], sp));
            }
            sp = false;
        }
        return r;
    }

    // ---------------- batch structure ----------------

    static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase)
        { "BEGIN", "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "SET", "DECLARE", "IF", "WITH" };

    public static List<Node> Parse(List<Tok> t)
    {
        int i = 0;
        var list = new List<Node>();
        while (true)
        {
            while (i < t.Count && t[i].Is(";")) i++;
            if (i >= t.Count) break;
            list.Add(ParseOne(t, ref i));
        }
        return list;
    }

    static Node ParseOne(List<Tok> t, ref int i)
    {
        while (i < t.Count && t[i].Is(";")) i++;
        if (i >= t.Count) return new Block(new());
        if (t[i].Is("BEGIN"))
        {
            i++;
            var items = new List<Node>();
            while (true)
            {
                while (i < t.Count && t[i].Is(";")) i++;
                if (i >= t.Count) break;
                if (t[i].Is("END")) { i++; break; }
                items.Add(ParseOne(t, ref i));
            }
            return new Block(items);
        }
        if (t[i].Is("IF"))
        {
            i++;
            var cond = new List<Tok>();
            int depth = 0;
            while (i < t.Count && !(depth == 0 && t[i].K == TK.Word && StmtStart.Contains(t[i].T)))
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                cond.Add(t[i++]);
            }
            var then = ParseOne(t, ref i);
            int j = i;
            while (j < t.Count && t[j].Is(";")) j++;
            Node? els = null;
            if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; els = ParseOne(t, ref i); }
            return new IfNode(cond, then, els);
        }
        if (t[i].Is("DECLARE") && i + 1 < t.Count && t[i + 1].K == TK.Param)
        {
            string v = t[i + 1].T;
            i += 2;
            var type = new List<Tok>();
            while (i < t.Count && !t[i].Is("=") && !t[i].Is(";")) type.Add(t[i++]);
            List<Tok>? init = null;
            if (i < t.Count && t[i].Is("=")) { i++; init = TakeStatement(t, ref i, true); }
            return new Declare(v, type, init);
        }
        if (t[i].Is("SET") && i + 2 < t.Count && t[i + 1].K == TK.Param && t[i + 2].Is("="))
        {
            string v = t[i + 1].T;
            i += 3;
            return new SetVar(v, TakeStatement(t, ref i, true));
        }
        return new Simple(TakeStatement(t, ref i));
    }

    /// <summary>Takes tokens up to ';', a block's END/ELSE or the start of a control statement
    /// (for a variable's expression: of any statement).</summary>
    static List<Tok> TakeStatement(List<Tok> t, ref int i, bool expr = false)
    {
        var r = new List<Tok>();
        int depth = 0, cases = 0;
        while (i < t.Count)
        {
            var k = t[i];
            if (depth == 0)
            {
                if (k.Is(";")) break;
                if (cases == 0 && r.Count > 0 && (k.Is("END") || k.Is("ELSE") || k.Is("IF") || k.Is("DECLARE") || k.Is("BEGIN"))) break;
                if (expr && r.Count > 0 && k.K == TK.Word && StmtStart.Contains(k.T)) break;
            }
            if (k.Is("(")) depth++;
            else if (k.Is(")")) depth--;
            else if (k.Is("CASE")) cases++;
            else if (k.Is("END") && cases > 0) cases--;
            r.Add(k);
            i++;
        }
        return r;
    }

    // ---------------- rewrites ----------------

    public static int Close(List<Tok> t, int open)
    {
        int d = 0;
        for (int i = open; i < t.Count; i++)
        {
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")") && --d == 0) return i;
        }
        throw new SqlError(102, "Incorrect syntax: unbalanced parentheses.", 15);
    }

    static int Open(List<Tok> t, int close)
    {
        int d = 0;
        for (int i = close; i >= 0; i--)
        {
            if (t[i].Is(")")) d++;
            else if (t[i].Is("(") && --d == 0) return i;
        }
        return -1;
    }

    /// <summary>Top-level comma-separated arguments between t[open] '(' and its ')'.</summary>
    static List<List<Tok>> Args(List<Tok> t, int open, int close)
    {
        var r = new List<List<Tok>> { new() };
        int d = 0;
        for (int i = open + 1; i < close; i++)
        {
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")")) d--;
            if (d == 0 && t[i].Is(",")) { r.Add(new()); continue; }
            r[^1].Add(t[i]);
        }
        return r;
    }

    static Tok Raw(string s) => new(TK.Raw, s);

    static bool Fn(List<Tok> t, int i, string name) => t[i].K == TK.Word && t[i].Is(name) && i + 1 < t.Count && t[i + 1].Is("(");

    /// <summary>Index where the current query level ends (a closing ')' or the end of the statement).</summary>
    static int ScopeEnd(List<Tok> t, int from)
    {
        int d = 0;
        for (int i = from; i < t.Count; i++)
        {
            if (t[i].Is("(")) d++;
            else if (t[i].Is(")") && --d < 0) return i;
        }
        return t.Count;
    }

    public sealed class Translated
    {
        public string Sql = "";
        public List<string> Params = new();
        /// <summary>Parameters used somewhere else than in "@x IS [NOT] NULL", LIKE or '+': PostgreSQL can infer their type.</summary>
        public HashSet<string> Inferable = new(StringComparer.OrdinalIgnoreCase);
        public string? LockTable;
    }

    /// <summary>Rewrites one T-SQL statement into PostgreSQL. textType: citext in project databases, text in master.</summary>
    public static Translated Translate(List<Tok> src, string textType)
    {
        var t = new List<Tok>(src);
        var res = new Translated();
        bool ddl = t.Count > 1 && (t[0].Is("CREATE") || t[0].Is("ALTER")) && t[1].Is("TABLE");

        for (int i = 0; i < t.Count; i++)
        {
            // table hints: WITH (UPDLOCK, HOLDLOCK) -> dropped, the table is locked before the statement instead
            if (t[i].Is("WITH") && i + 2 < t.Count && t[i + 1].Is("(") && (t[i + 2].Is("UPDLOCK") || t[i + 2].Is("HOLDLOCK") || t[i + 2].Is("NOLOCK")))
            {
                int c = Close(t, i + 1);
                bool dotted = i >= 3 && t[i - 2].Is(".");
                if (!t[i + 2].Is("NOLOCK")) res.LockTable = Emit(t.GetRange(dotted ? i - 3 : i - 1, dotted ? 3 : 1));
                t.RemoveRange(i, c - i + 1);
                i--;
                continue;
            }
            if (t[i].Is("COLLATE") && i + 1 < t.Count)
            {
                // UPPER(x) COLLATE Turkish_CI_AS: upper-case with Turkish rules, compare case-insensitively
                int o = t[i - 1].Is(")") ? Open(t, i - 1) : -1;
                // Any other COLLATE clause is removed together with its collation name, so the
                // expression keeps its own collation here, whereas SQL Server would compare using
                // the collation named.
                if (o > 0 && t[o - 1].Is("UPPER"))
                {
                    var inner = t.GetRange(o + 1, i - 1 - (o + 1));
                    var repl = new List<Tok> { Raw("upper((") };
                    repl.AddRange(inner);
                    repl.Add(Raw(")::text COLLATE \"tr-TR-x-icu\")::" + textType));
                    t.RemoveRange(o - 1, i + 2 - (o - 1));
                    t.InsertRange(o - 1, repl);
                    i = o - 1 + repl.Count - 1;
                }
                else { t.RemoveRange(i, 2); i--; }
                continue;
            }
            if (t[i].K != TK.Word) continue;

            if (Fn(t, i, "ISNULL")) t[i] = new Tok(TK.Word, "COALESCE", t[i].Sp);
            else if (Fn(t, i, "SYSUTCDATETIME")) { t.RemoveRange(i, 3); t.Insert(i, Raw("(statement_timestamp() AT TIME ZONE 'UTC')")); }
            else if (Fn(t, i, "NEWID")) { t.RemoveRange(i, 3); t.Insert(i, Raw("gen_random_uuid()")); }
            else if (Fn(t, i, "SCOPE_IDENTITY")) { t.RemoveRange(i, 3); t.Insert(i, Raw("lastval()")); }
            else if (Fn(t, i, "SUM") && textType == "citext") t[i] = Raw("tsum");
            else if (Fn(t, i, "COUNT"))
            {
                int c = Close(t, i + 1);
                t.Insert(c + 1, Raw(")::int4"));
                t.Insert(i, Raw("("));
                i++;
            }
            else if (Fn(t, i, "OBJECT_ID") || Fn(t, i, "COL_LENGTH") || Fn(t, i, "DB_ID") || Fn(t, i, "DATEADD"))
            {
                int c = Close(t, i + 1);
                var a = Args(t, i + 1, c);
                var r = new List<Tok>();
                if (t[i].Is("OBJECT_ID")) { r.Add(Raw("to_regclass(")); r.AddRange(a[0]); r.Add(Raw("::text)")); }
                else if (t[i].Is("COL_LENGTH"))
                {
                    r.Add(Raw("(SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass(")); r.AddRange(a[0]);
                    r.Add(Raw("::text) AND attname = lower(")); r.AddRange(a[1]); r.Add(Raw(") AND NOT attisdropped)"));
                }
                else if (t[i].Is("DB_ID")) { r.Add(Raw("(SELECT oid FROM pg_database WHERE datname = lower(")); r.AddRange(a[0]); r.Add(Raw("))")); }
                else
                {
                    r.Add(Raw("(")); r.AddRange(a[2]); r.Add(Raw("+ (")); r.AddRange(a[1]);
                    r.Add(Raw(") * interval '1 " + a[0][0].T.ToLowerInvariant() + "')"));
                }
                t.RemoveRange(i, c - i + 1);
                t.InsertRange(i, r);
                i--;
            }
            else if (Fn(t, i, "STRING_AGG"))
            {
                int c = Close(t, i + 1);
                if (c + 3 < t.Count && t[c + 1].Is("WITHIN") && t[c + 2].Is("GROUP") && t[c + 3].Is("("))
                {
                    int c2 = Close(t, c + 3);
                    var order = t.GetRange(c + 4, c2 - (c + 4));
                    t.RemoveRange(c + 1, c2 - c);
                    t.InsertRange(c, order);
                }
            }
            else if (t[i].Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
            {
                int endTop = t[i + 1].Is("(") ? Close(t, i + 1) : i + 1;
                var n = t.GetRange(i + 1, endTop - i);
                t.RemoveRange(i, endTop - i + 1);
                int e = ScopeEnd(t, i);
                var lim = new List<Tok> { new(TK.Word, "LIMIT"), new(TK.Op, "(") };
                lim.AddRange(n);
                lim.Add(new(TK.Op, ")"));
                t.InsertRange(e, lim);
                i--;
            }
            else if ((t[i].Is("OUTER") || t[i].Is("CROSS")) && i + 2 < t.Count && t[i + 1].Is("APPLY") && t[i + 2].Is("("))
            {
                bool outer = t[i].Is("OUTER");
                t.RemoveRange(i, 2);
                t.Insert(i, Raw(outer ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"));
                int c = Close(t, i + 1);
                int alias = c + 1 < t.Count && t[c + 1].Is("AS") ? c + 2 : c + 1;
                if (outer) t.Insert(alias + 1, Raw("ON true"));
            }
            else if (t[i].Is("IN") && i + 8 < t.Count && t[i + 1].Is("(") && t[i + 2].Is("SELECT") && t[i + 3].K == TK.Param
                     && t[i + 4].Is("WHERE") && t[i + 5].T == "1" && t[i + 6].Is("=") && t[i + 7].T == "0" && t[i + 8].Is(")"))
            {
                // Dapper's empty IN list: (SELECT @x WHERE 1 = 0) with an untyped NULL
                bool not = i > 0 && t[i - 1].Is("NOT");
                t.RemoveRange(i, 9);
                t.Insert(i, Raw(not ? "<> ALL('{}')" : "= ANY('{}')"));
                if (not) { t.RemoveAt(i - 1); i--; }
            }
            else if (t[i].Is("LIKE"))
            {
                int d = 0, j = i + 1;
                for (; j < t.Count; j++)
                {
                    if (t[j].Is("(")) d++;
                    else if (t[j].Is(")") && --d < 0) break;
                    if (d == 0 && (t[j].Is(";") || t[j].Is(",") || t[j].Is("AND") || t[j].Is("OR") || t[j].Is("THEN") || t[j].Is("WHEN") || t[j].Is("ELSE")
                        || t[j].Is("END") || t[j].Is("ORDER") || t[j].Is("GROUP") || t[j].Is("ESCAPE") || t[j].Is("LIMIT") || t[j].Is("OFFSET"))) break;
                }
                // The pattern is passed on as written. PostgreSQL LIKE has no bracket classes, so
                // a [a-z] range that SQL Server reads as a character class matches literal
                // brackets here.
                if (j >= t.Count || !t[j].Is("ESCAPE")) t.Insert(j, Raw("ESCAPE ''"));
            }
            else if (t[i].Is("ORDER") && i + 1 < t.Count && t[i + 1].Is("BY"))
            {
                // T-SQL sorts NULLs first ascending and last descending
                int d = 0, j = i + 2;
                for (; j <= t.Count; j++)
                {
                    bool end = j == t.Count;
                    if (!end && t[j].Is("(")) d++;
                    else if (!end && t[j].Is(")") && --d < 0) end = true;
                    if (!end && d == 0 && (t[j].Is(";") || t[j].Is("OFFSET") || t[j].Is("LIMIT") || t[j].Is("FOR"))) end = true;
                    if (end || (d == 0 && t[j].Is(",")))
                    {
                        if (!t[j - 1].Is("FIRST") && !t[j - 1].Is("LAST"))
                        {
                            t.Insert(j, Raw(t[j - 1].Is("DESC") ? "NULLS LAST" : "NULLS FIRST"));
                            j++;
                        }
                        if (end) break;
                    }
                }
            }
        }

        // OUTPUT INSERTED.x -> RETURNING x
        if (t.Count > 0 && t[0].Is("INSERT"))
        {
            int o = t.FindIndex(x => x.Is("OUTPUT"));
            if (o > 0)
            {
                int e = o + 1;
                while (e < t.Count && !t[e].Is("VALUES") && !t[e].Is("SELECT")) e++;
                var cols = StripPrefix(t.GetRange(o + 1, e - o - 1), "INSERTED");
                t.RemoveRange(o, e - o);
                t.Add(Raw("RETURNING"));
                t.AddRange(cols);
            }
        }
        if (t.Count > 1 && t[0].Is("MERGE") && !t[1].Is("INTO")) t.Insert(1, Raw("INTO"));

        if (ddl) Ddl(t, textType);

        // types
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].K != TK.Word) continue;
            string? to = t[i].T.ToUpperInvariant() switch
            {
                "NVARCHAR" or "VARCHAR" or "NCHAR" => textType,
                "TINYINT" => "smallint",
                "BIT" => "boolean",
                "DATETIME2" or "DATETIME" => "timestamp",
                "UNIQUEIDENTIFIER" => "uuid",
                _ => null
            };
            if (to == null) continue;
            t[i] = new Tok(TK.Raw, to, t[i].Sp);
            // The length in NVARCHAR(n) or VARCHAR(n) is dropped along with the type's
            // parentheses, so no maximum length is enforced, unlike SQL Server, which rejects or
            // truncates longer values.
            if (i + 1 < t.Count && t[i + 1].Is("(")) t.RemoveRange(i + 1, Close(t, i + 1) - i);
        }

        // parameters and variables -> $n
        var strings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].K != TK.Param) continue;
            int n = res.Params.FindIndex(p => string.Equals(p, t[i].T, StringComparison.OrdinalIgnoreCase));
            if (n < 0) { res.Params.Add(t[i].T); n = res.Params.Count - 1; }
            if (i > 0 && (t[i - 1].Is("LIKE") || t[i - 1].Is("+")) || i + 1 < t.Count && t[i + 1].Is("+")) strings.Add(t[i].T);
            else if (i + 1 >= t.Count || !t[i + 1].Is("IS")) res.Inferable.Add(t[i].T);
            t[i] = new Tok(TK.Raw, "$" + (n + 1), t[i].Sp);
        }
        res.Inferable.ExceptWith(strings);
        res.Sql = Emit(t);
        return res;
    }

    static List<Tok> StripPrefix(List<Tok> cols, string prefix)
    {
        var r = new List<Tok>();
        for (int i = 0; i < cols.Count; i++)
        {
            if (cols[i].Is(prefix) && i + 1 < cols.Count && cols[i + 1].Is(".")) { i++; continue; }
            r.Add(cols[i]);
        }
        return r;
    }

    /// <summary>CREATE TABLE / ALTER TABLE ADD: identity, named defaults, inline FKs, computed and rowversion columns.</summary>
    static void Ddl(List<Tok> t, string textType)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Is("IDENTITY") && i + 1 < t.Count && t[i + 1].Is("("))
            {
                // The seed and increment inside IDENTITY(...) are discarded, so numbering follows
                // PostgreSQL's identity defaults rather than the values SQL Server would honour.
                t.RemoveRange(i, Close(t, i + 1) - i + 1);
                t.Insert(i, Raw("GENERATED BY DEFAULT AS IDENTITY"));
            }
            else if (t[i].Is("CONSTRAINT") && i + 2 < t.Count && t[i + 2].Is("DEFAULT")) { t.RemoveRange(i, 2); i--; }
            else if (t[i].Is("FOREIGN") && i + 2 < t.Count && t[i + 1].Is("KEY") && t[i + 2].Is("REFERENCES")) { t.RemoveRange(i, 2); i--; }
        }
        if (!t[0].Is("CREATE")) return;
        int open = t.FindIndex(x => x.Is("("));
        int close = Close(t, open);
        var items = Args(t, open, close);
        var outList = new List<Tok>();
        foreach (var it in items)
        {
            // A ROWVERSION column is left out of the table entirely, where SQL Server would keep
            // it and update it automatically on every write.
            if (it.Count >= 2 && it[1].Is("ROWVERSION")) continue;
            if (it.Count >= 3 && it[1].Is("AS") && it[^1].Is("PERSISTED"))
            {
                // A persisted computed column always gets textType and casts its expression to it,
                // while SQL Server derives the column's type from the expression itself.
                var col = new List<Tok> { it[0], Raw(textType + " GENERATED ALWAYS AS ((") };
                col.AddRange(it.GetRange(2, it.Count - 3));
                col.Add(Raw(")::" + textType + ") STORED"));
                if (outList.Count > 0) outList.Add(Raw(","));
                outList.AddRange(col);
                continue;
            }
            if (outList.Count > 0) outList.Add(Raw(","));
            outList.AddRange(it);
        }
        t.RemoveRange(open + 1, close - open - 1);
        t.InsertRange(open + 1, outList);
    }

    public static string Emit(List<Tok> t)
    {
        var sb = new StringBuilder();
        bool raw = false;
        foreach (var k in t)
        {
            if (sb.Length > 0 && (k.Sp || k.K == TK.Raw || raw)) sb.Append(' ');
            raw = k.K == TK.Raw;
            switch (k.K)
            {
                case TK.Str: sb.Append('\'').Append(k.T.Replace("'", "''")).Append('\''); break;
                case TK.QIdent: sb.Append('"').Append(k.T.ToLowerInvariant().Replace("\"", "\"\"")).Append('"'); break;
                case TK.Param: sb.Append('@').Append(k.T); break;
                default: sb.Append(k.T); break;
            }
        }
        return sb.ToString();
    }
}
