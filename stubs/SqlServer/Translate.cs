// Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
// this machine). Rewrites one T-SQL statement into PostgreSQL text; @variables become $n parameters.
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>
/// Statement dispatches on the first keyword and reshapes UPDATE, DELETE, INSERT and DDL before
/// Emit walks the tokens, recursing into each parenthesized group. Variables are looked up through
/// the vars callback, and a repeated variable reuses its first parameter through pmap. Cols records
/// each declared column as a side effect.
/// </summary>
class Tr
{
    List<Tok> t;
    readonly Func<string, Var> vars;
    readonly Func<string, string> globals;
    public readonly List<NpgsqlParameter> Ps = new();
    readonly Dictionary<string, string> pmap = new(StringComparer.OrdinalIgnoreCase);
    public bool View;
    /// <summary>Columns declared by CREATE TABLE / ALTER TABLE ADD: name and whether it is a bit.</summary>
    public readonly List<(string Name, bool Bit)> Cols = new();

    static readonly HashSet<string> NoAlias = new(StringComparer.OrdinalIgnoreCase) {
        "END","NULL","AND","OR","NOT","ELSE","THEN","WHEN","CASE","IS","IN","LIKE","BETWEEN","EXISTS","ALL","ANY","SOME",
        "DISTINCT","ASC","DESC","FROM","WHERE","AS","ON","JOIN","SELECT","TOP","ESCAPE","COLLATE" };
    static readonly HashSet<string> ListEnd = new(StringComparer.OrdinalIgnoreCase) {
        "FROM","INTO","WHERE","GROUP","HAVING","ORDER","UNION","EXCEPT","INTERSECT","OPTION","FOR" };
    /// <summary>
    /// Only these date parts are known here. SQL Server also accepts others, such as quarter, week
    /// and millisecond, which make DATEADD and DATEDIFF throw error 155 here.
    /// </summary>
    static readonly Dictionary<string, string> Units = new(StringComparer.OrdinalIgnoreCase) {
        ["year"] = "year", ["yy"] = "year", ["yyyy"] = "year", ["month"] = "month", ["mm"] = "month", ["m"] = "month", ["day"] = "day",
        ["dd"] = "day", ["d"] = "day", ["hour"] = "hour", ["hh"] = "hour", ["minute"] = "minute", ["mi"] = "minute", ["n"] = "minute",
        ["second"] = "second", ["ss"] = "second", ["s"] = "second" };

    public Tr(List<Tok> toks, Func<string, Var> vars, Func<string, string> globals) { t = toks; this.vars = vars; this.globals = globals; }

    // ---- whole statements ----

    /// <summary>Translates the statement held in t (all of it).</summary>
    public string Statement()
    {
        string k = t[0].U;
        if (k == "UPDATE") { t = UpdateFrom(); return Emit(0, -1, false); }
        if (k == "DELETE" && t.Count > 1 && !t[1].Is("FROM")) t.Insert(1, new Tok(K.Id, "FROM"));
        if (k == "INSERT" && t.Count > 1 && !t[1].Is("INTO")) t.Insert(1, new Tok(K.Id, "INTO"));
        if (k == "CREATE" || k == "ALTER" || k == "DROP")
        {
            string w = t.Count > 1 ? t[1].U : "";
            if (k == "CREATE" && w == "TABLE") return CreateTable();
            if (k == "ALTER" && w == "TABLE") return AlterTable();
            if (w == "VIEW" && k != "DROP")
            {
                int a = 2; string name = Names(ref a);
                if (t[a].K == K.LP) a = Lexer.Match(t, a) + 1;
                if (!t[a].Is("AS")) throw new SqlError(102, "Incorrect syntax near VIEW.");
                View = true;
                return (k == "ALTER" ? "CREATE OR REPLACE VIEW " : "CREATE VIEW ") + name + " AS " + Emit(a + 1, -1, true);
            }
        }
        return Emit(0, -1, k == "SELECT");
    }

    /// <summary>UPDATE t SET .. FROM t JOIN u ON c WHERE w  ->  UPDATE t SET .. FROM u WHERE (c) AND (w)</summary>
    List<Tok> UpdateFrom()
    {
        int set = -1, from = -1, where = -1, d = 0;
        for (int i = 1; i < t.Count; i++)
        {
            if (t[i].K == K.LP) d++; else if (t[i].K == K.RP) d--;
            else if (d == 0 && set < 0 && t[i].Is("SET")) set = i;
            else if (d == 0 && set > 0 && from < 0 && where < 0 && t[i].Is("FROM")) from = i;
            else if (d == 0 && set > 0 && where < 0 && t[i].Is("WHERE")) where = i;
        }
        if (set < 0) throw new SqlError(102, "Incorrect syntax near UPDATE: SET expected.");
        int end = t.Count, setEnd = from > 0 ? from : where > 0 ? where : end;
        var target = t.GetRange(1, set - 1);
        var assigns = new List<Tok>();
        foreach (var (a, b) in Lexer.Split(t, set + 1, setEnd))
        {
            int s = a;
            if (b - a > 3 && t[a].IsName && t[a + 1].K == K.Dot && t[a + 2].IsName && t[a + 3].IsOp("=")) s = a + 2;
            if (assigns.Count > 0) assigns.Add(new Tok(K.Comma, ","));
            assigns.AddRange(t.GetRange(s, b - s));
        }
        List<Tok> newFrom = null, cond = null;
        if (from > 0)
        {
            int fEnd = where > 0 ? where : end, i = from + 1;
            int n0 = i; Names(ref i); int n1 = i;
            string alias = null;
            if (i < fEnd && t[i].Is("AS")) i++;
            if (i < fEnd && t[i].IsName && !IsJoinWord(t[i])) alias = t[i++].S;
            string tname = target[^1].S, first = t[n1 - 1].S;
            if (target.Count >= 1 && (Eq(tname, first) || (alias != null && Eq(tname, alias))))
            {
                target = t.GetRange(n0, i - n0);
                if (i < fEnd && t[i].K == K.Comma) newFrom = t.GetRange(i + 1, fEnd - i - 1);
                else if (i < fEnd)
                {
                    while (i < fEnd && !t[i].Is("JOIN")) i++;
                    int j = ++i; d = 0;
                    while (j < fEnd && !(d == 0 && t[j].Is("ON"))) { if (t[j].K == K.LP) d++; else if (t[j].K == K.RP) d--; j++; }
                    int c = j + 1; d = 0;
                    while (c < fEnd && !(d == 0 && IsJoinWord(t[c]))) { if (t[c].K == K.LP) d++; else if (t[c].K == K.RP) d--; c++; }
                    newFrom = t.GetRange(i, j - i); newFrom.AddRange(t.GetRange(c, fEnd - c));
                    cond = t.GetRange(j + 1, c - j - 1);
                }
            }
            else newFrom = t.GetRange(from + 1, fEnd - from - 1);
        }
        var r = new List<Tok> { t[0] }; r.AddRange(target); r.Add(t[set]); r.AddRange(assigns);
        if (newFrom != null && newFrom.Count > 0) { r.Add(new Tok(K.Id, "FROM")); r.AddRange(newFrom); }
        if (cond != null || where > 0)
        {
            r.Add(new Tok(K.Id, "WHERE"));
            if (cond != null) { r.Add(new Tok(K.LP, "(")); r.AddRange(cond); r.Add(new Tok(K.RP, ")")); }
            if (cond != null && where > 0) r.Add(new Tok(K.Id, "AND"));
            if (where > 0) { r.Add(new Tok(K.LP, "(")); r.AddRange(t.GetRange(where + 1, end - where - 1)); r.Add(new Tok(K.RP, ")")); }
        }
        return r;
    }

    static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static bool IsJoinWord(Tok x) => x.K == K.Id && x.U is "INNER" or "LEFT" or "RIGHT" or "FULL" or "CROSS" or "JOIN" or "OUTER" or "WHERE" or "ON" or "WITH";

    string CreateTable()
    {
        int i = 2; string name = Names(ref i);
        if (i >= t.Count || t[i].K != K.LP) throw new SqlError(102, "Incorrect syntax near TABLE.");
        int e = Lexer.Match(t, i);
        var defs = Lexer.Split(t, i + 1, e).Select(x => ColumnOrConstraint(x.a, x.b));
        return $"CREATE TABLE {name} ({string.Join(", ", defs)})";
    }

    string AlterTable()
    {
        int i = 2; string name = Names(ref i);
        if (i >= t.Count) throw new SqlError(102, "Incorrect syntax near ALTER TABLE.");
        string w = t[i].U;
        if (w == "ADD")
            return $"ALTER TABLE {name} " + string.Join(", ", Lexer.Split(t, i + 1, t.Count).Select(x =>
                (IsConstraint(t[x.a]) ? "ADD " : "ADD COLUMN ") + ColumnOrConstraint(x.a, x.b)));
        if (w == "ALTER" && t[i + 1].Is("COLUMN"))
        {
            int a = i + 2; string col = Ident(t[a++]); var ty = SqlT.Read(t, ref a);
            string s = $"ALTER TABLE {name} ALTER COLUMN {col} TYPE {ty.Pg} USING {col}::{ty.Pg}";
            if (a < t.Count && t[a].Is("NOT")) s += $", ALTER COLUMN {col} SET NOT NULL";
            else if (a < t.Count && t[a].Is("NULL")) s += $", ALTER COLUMN {col} DROP NOT NULL";
            Cols.Add((t[i + 2].S, ty.Bit));
            return s;
        }
        return $"ALTER TABLE {name} " + Clean(i, t.Count);
    }

    static bool IsConstraint(Tok x) => x.K == K.Id && x.U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK";

    string ColumnOrConstraint(int a, int b)
    {
        if (IsConstraint(t[a])) return Clean(a, b);
        var sb = new StringBuilder(Ident(t[a]));
        int i = a + 1;
        // SQL Server accepts computed columns (name AS expression), but here they throw error
        // 50000.
        if (t[i].Is("AS")) throw new SqlError(50000, "Computed columns are not supported by the stand-in.");
        var ty = SqlT.Read(t, ref i);
        Cols.Add((t[a].S, ty.Bit));
        sb.Append(' ').Append(ty.Pg);
        while (i < b)
        {
            var x = t[i];
            if (x.Is("IDENTITY"))
            {
                sb.Append(" GENERATED ALWAYS AS IDENTITY"); i++;
                if (i < b && t[i].K == K.LP)
                {
                    int m = Lexer.Match(t, i); var ab = Lexer.Split(t, i + 1, m);
                    if (ab.Count == 2) sb.Append($" (START WITH {Emit(ab[0].a, ab[0].b, false)} INCREMENT BY {Emit(ab[1].a, ab[1].b, false)})");
                    i = m + 1;
                }
            }
            else if (x.Is("DEFAULT"))
            {
                int s = ++i;
                if (t[i].IsOp("-") || t[i].IsOp("+")) i++;
                if (t[i].K == K.LP) i = Lexer.Match(t, i) + 1;
                else { i++; if (i < b && t[i].K == K.LP) i = Lexer.Match(t, i) + 1; }
                sb.Append(" DEFAULT ").Append(Emit(s, i, false));
            }
            else if (x.Is("COLLATE")) i += 2;
            else if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ROWGUIDCOL") || x.Is("SPARSE") || x.Is("FILESTREAM")) i++;
            else if (x.K == K.LP) { int m = Lexer.Match(t, i); sb.Append(" (").Append(Emit(i + 1, m, false)).Append(')'); i = m + 1; }
            else { sb.Append(' ').Append(Emit(i, i + 1, false)); i++; }
        }
        return sb.ToString();
    }

    /// <summary>Emits [a,b) without SQL Server storage options (CLUSTERED, WITH (...), ON [PRIMARY], ASC/DESC in keys).</summary>
    string Clean(int a, int b)
    {
        var sb = new StringBuilder();
        for (int i = a; i < b; i++)
        {
            var x = t[i];
            if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ASC") || x.Is("DESC")) continue;
            if (x.Is("WITH") && i + 1 < b && t[i + 1].K == K.LP) { i = Lexer.Match(t, i + 1); continue; }
            if ((x.Is("ON") && i + 1 < b && !t[i + 1].Is("DELETE") && !t[i + 1].Is("UPDATE")) || x.Is("TEXTIMAGE_ON")) { i++; continue; }
            if (x.K == K.LP) { int m = Lexer.Match(t, i); sb.Append(" (").Append(Clean(i + 1, m)).Append(')'); i = m; continue; }
            if (x.IsName) { int j = i; sb.Append(' ').Append(Names(ref j)); i = j - 1; continue; }
            sb.Append(' ').Append(Emit(i, i + 1, false));
        }
        return sb.ToString().Trim();
    }

    // ---- expressions ----

    /// <summary>Emits tokens [a,b) (b = -1: to the end). top: this level's first SELECT is the statement's own (aliases kept).</summary>
    public string Emit(int a, int b, bool top)
    {
        if (b < 0) b = t.Count;
        var sb = new StringBuilder();
        string limit = null; bool listDone = false;
        int i = a;
        void Put(string s) { if (sb.Length > 0 && s.Length > 0 && s[0] != ')' && s[0] != ',' && sb[^1] != '(') sb.Append(' '); sb.Append(s); }
        while (i < b)
        {
            var x = t[i];
            switch (x.K)
            {
                case K.LP:
                    {
                        int m = Lexer.Match(t, i);
                        Put("(" + Emit(i + 1, m, false) + ")"); i = m + 1; continue;
                    }
                case K.Str: Put(Lit(x.S)); i++; continue;
                case K.Hex: Put($"'\\x{x.S}'::bytea"); i++; continue;
                case K.Num: case K.Raw: case K.Comma: Put(x.S); i++; continue;
                case K.Semi: i++; continue;
                case K.Op: Put(x.S); i++; continue;
                case K.Var:
                    if (i + 2 < b && t[i + 1].Is("IS") && !x.S.StartsWith("@@") && vars(x.S) is Var vv)
                    {   // the value is known here: fold @v IS [NOT] NULL (an untyped string parameter has no type for PostgreSQL)
                        bool not = t[i + 2].Is("NOT"); int j = i + (not ? 3 : 2);
                        if (j < b && t[j].Is("NULL")) { Put((vv.Value == null) != not ? "TRUE" : "FALSE"); i = j + 1; continue; }
                    }
                    Put(VarRef(x.S)); i++; continue;
                case K.Dot: Put("."); i++; continue;
            }
            string u = x.K == K.Id ? x.U : "";
            if (u == "SELECT")
            {
                Put("SELECT"); i++;
                if (i < b && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) Put(t[i++].S);
                if (i < b && t[i].Is("TOP"))
                {
                    i++;
                    string n;
                    if (t[i].K == K.LP) { int m = Lexer.Match(t, i); n = Emit(i + 1, m, false); i = m + 1; } else n = Emit(i, ++i, false);
                    // TOP n PERCENT drops the limit entirely, so every row comes back, whereas SQL
                    // Server returns only that share of the rows.
                    if (i < b && t[i].Is("PERCENT")) { i++; n = null; }
                    limit ??= n;
                }
                if (top && !listDone) { listDone = true; int e = ListEndAt(i, b); Put(SelectList(i, e)); i = e; }
                continue;
            }
            if ((u == "OUTER" || u == "CROSS") && i + 1 < b && t[i + 1].Is("APPLY"))
            {
                Put(u == "OUTER" ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"); i += 2;
                // SQL Server also allows APPLY with a table-valued function, but here only a
                // parenthesized derived table is accepted.
                if (t[i].K != K.LP) throw new SqlError(50000, "APPLY of a table function is not supported by the stand-in.");
                int m = Lexer.Match(t, i); Put("(" + Emit(i + 1, m, false) + ")"); i = m + 1;
                if (i < b && t[i].Is("AS")) i++;
                if (i < b && t[i].IsName) Put(Ident(t[i++]));
                if (u == "OUTER") Put("ON true");
                continue;
            }
            int n0 = i;
            string name = Names(ref i);
            if (i < b && t[i].K == K.LP && i - n0 == 1) { Put(Call(x, ref i)); continue; }
            Put(name);
        }
        if (limit != null) Put("LIMIT " + limit);
        return sb.ToString();
    }

    int ListEndAt(int i, int b)
    {
        int d = 0;
        for (; i < b; i++)
        {
            if (t[i].K == K.LP) d++; else if (t[i].K == K.RP) d--;
            else if (d == 0 && t[i].K == K.Id && ListEnd.Contains(t[i].S)) break;
        }
        return i;
    }

    string SelectList(int a, int b)
    {
        var items = new List<string>();
        foreach (var (s, e) in Lexer.Split(t, a, b))
        {
            int ea = s, eb = e; string alias = null;
            if (e - s > 2 && t[s].K == K.Str && t[s + 1].IsOp("=")) { alias = Quote(t[s].S, View); ea = s + 2; }
            else if (e - s > 2 && t[s].IsName && !NoAlias.Contains(t[s].S) && t[s + 1].IsOp("=")) { alias = Ident(t[s]); ea = s + 2; }
            else if (e - s >= 3 && t[e - 2].Is("AS")) { alias = t[e - 1].K == K.Str ? Quote(t[e - 1].S, View) : Ident(t[e - 1]); eb = e - 2; }
            else if (e - s >= 2 && (t[e - 1].K == K.Str || (t[e - 1].IsName && !NoAlias.Contains(t[e - 1].S))) && ExprEnd(t[e - 2]))
            { alias = t[e - 1].K == K.Str ? Quote(t[e - 1].S, View) : Ident(t[e - 1]); eb = e - 1; }
            string expr = Emit(ea, eb, false);
            if (alias != null) expr += " AS " + alias;
            else if (!View && !IsColumnRef(ea, eb)) expr += " AS \"?column?\"";
            items.Add(expr);
        }
        return string.Join(", ", items);
    }

    static bool ExprEnd(Tok x) => x.K is K.Num or K.Str or K.RP or K.Var or K.QId || (x.K == K.Id && (!NoAlias.Contains(x.S) || x.Is("END") || x.Is("NULL")));

    bool IsColumnRef(int a, int b)
    {
        for (int i = a; i < b; i++)
        {
            bool even = (i - a) % 2 == 0;
            if (even && !(t[i].IsName || (t[i].IsOp("*") && i == b - 1))) return false;
            if (!even && t[i].K != K.Dot) return false;
        }
        return b > a;
    }

    /// <summary>A dotted name at t[i]: db.dbo.x / db..x -> schema.x, dbo.x -> x, master.. -> public.</summary>
    string Names(ref int i)
    {
        var parts = new List<Tok> { t[i++] };
        while (i < t.Count && t[i].K == K.Dot)
        {
            if (i + 1 < t.Count && t[i + 1].K == K.Dot) { parts.Add(null); i++; continue; }
            if (i + 1 < t.Count && (t[i + 1].IsName || t[i + 1].IsOp("*"))) { parts.Add(t[i + 1]); i += 2; continue; }
            break;
        }
        if (parts.Count == 1) return Ident(parts[0]);
        if (parts.Count >= 2 && IsDbo(parts[0])) parts.RemoveAt(0);
        var r = new List<string>();
        if (parts.Count >= 3 && (parts[1] == null || IsDbo(parts[1]))) { r.Add(Schema(parts[0].S)); parts.RemoveRange(0, 2); }
        r.AddRange(parts.Where(p => p != null).Select(p => p.IsOp("*") ? "*" : Ident(p)));
        return string.Join(".", r);
    }

    static bool IsDbo(Tok p) => p != null && p.IsName && Eq(p.S, "dbo");
    /// <summary>
    /// All four system databases map to the single public schema, so their objects share one
    /// namespace, unlike SQL Server, where each is a separate database.
    /// </summary>
    public static string Schema(string db) => db.ToLowerInvariant() is "master" or "msdb" or "model" or "tempdb" ? "public" : Quote(db.ToLowerInvariant());
    public static string Quote(string s, bool lower = false) => "\"" + (lower ? s.ToLowerInvariant() : s).Replace("\"", "\"\"") + "\"";
    public static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    static string Ident(Tok x) => x.K == K.QId ? (Regex.IsMatch(x.S, "^[A-Za-z_][A-Za-z0-9_]*$") ? Quote(x.S.ToLowerInvariant()) : Quote(x.S)) : x.S;

    string VarRef(string v)
    {
        if (v.StartsWith("@@"))
        {
            string g = v.ToUpperInvariant();
            if (g == "@@IDENTITY") return "public._ident()";
            return globals(g) ?? throw new SqlError(137, $"Must declare the scalar variable \"{v}\".");
        }
        if (pmap.TryGetValue(v, out var p)) return p;
        var var = vars(v) ?? throw new SqlError(137, $"Must declare the scalar variable \"{v}\".");
        Ps.Add(new NpgsqlParameter { NpgsqlDbType = var.Type.Db, Value = var.Value ?? DBNull.Value });
        return pmap[v] = "$" + Ps.Count + (var.Type.Pg != null ? "::" + var.Type.Pg : "");
    }

    /// <summary>Function call at t[i] (i is at the '(' after the name).</summary>
    string Call(Tok fn, ref int i)
    {
        int m = Lexer.Match(t, i), a = i + 1; i = m + 1;
        var args = Lexer.Split(t, a, m);
        string A(int k) => Emit(args[k].a, args[k].b, false);
        switch (fn.U)
        {
            // COALESCE types its result from all of its arguments, while SQL Server's ISNULL takes
            // the type of the first argument and truncates a longer replacement to it.
            case "ISNULL": return "COALESCE(" + Emit(a, m, false) + ")";
            case "GETDATE": return "(clock_timestamp()::timestamp(3))";
            case "SUM": return "public._sum(" + Emit(a, m, false) + ")";
            case "COUNT": return "(count(" + Emit(a, m, false) + "))::int";
            case "LEN": return "public._len(" + Emit(a, m, false) + ")";
            case "DATALENGTH": return "octet_length(" + Emit(a, m, false) + ")";
            case "CAST":
                {
                    int d = 0, asAt = -1;
                    for (int k = a; k < m; k++) { if (t[k].K == K.LP) d++; else if (t[k].K == K.RP) d--; else if (d == 0 && t[k].Is("AS")) asAt = k; }
                    int p = asAt + 1; var ty = SqlT.Read(t, ref p);
                    return $"CAST({Emit(a, asAt, false)} AS {ty.Pg})";
                }
            case "CONVERT":
                {
                    int p = args[0].a; var ty = SqlT.Read(t, ref p);
                    return $"CAST(({A(1)}) AS {ty.Pg})";
                }
            case "DATEADD": case "DATEDIFF":
                {
                    string unit = Units.TryGetValue(t[args[0].a].S, out var un) ? un : throw new SqlError(155, $"'{t[args[0].a].S}' is not a recognized {fn.S} option.");
                    return fn.U == "DATEADD" ? $"public._dateadd('1 {unit}', {A(1)}, {A(2)})" : $"public._datediff('{unit}', {A(1)}, {A(2)})";
                }
        }
        return fn.S + "(" + Emit(a, m, false) + ")";
    }
}
