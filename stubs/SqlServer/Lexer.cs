// Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
// this machine). T-SQL tokens, statement splitting and the T-SQL -> PostgreSQL type map.
using System.Text;
using NpgsqlTypes;

namespace SqlServerStandIn;

/// <summary>
/// Turns T-SQL text into tokens, cuts a token list into statements and maps T-SQL type names onto
/// PostgreSQL types, accepting less than SQL Server does.
/// </summary>
enum K { Id, QId, Var, Str, Num, Hex, Op, LP, RP, Comma, Semi, Dot, Raw }

class Tok
{
    public K K; public string S; public int Pos, End;
    public Tok(K k, string s, int pos = 0, int end = 0) { K = k; S = s; Pos = pos; End = end; }
    public bool Is(string w) => (K == K.Id) && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
    public bool IsOp(string o) => K == K.Op && S == o;
    public bool IsName => K == K.Id || K == K.QId;
    public string U => S.ToUpperInvariant();
    public override string ToString() => S;
}

static class Lexer
{
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>();
        int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            int st = i;
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int depth = 0;
                while (i < n)
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { depth++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                    else i++;
                }
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'')
            {
                // A string missing its closing quote keeps the rest of the batch as its text,
                // where SQL Server raises error 105.
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; } else break; } else sb.Append(s[i++]); }
                i++; r.Add(new Tok(K.Str, sb.ToString(), st, i)); continue;
            }
            // Double quotes always give an identifier, which SQL Server does only under
            // QUOTED_IDENTIFIER ON.
            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; } else break; } else sb.Append(s[i++]); }
                i++; r.Add(new Tok(K.QId, sb.ToString(), st, i)); continue;
            }
            if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                r.Add(new Tok(K.Hex, s.Substring(st + 2, i - st - 2), st, i)); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                r.Add(new Tok(K.Num, s.Substring(st, i - st), st, i)); continue;
            }
            if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '@' || s[i] == '$')) i++;
                r.Add(new Tok(c == '@' ? K.Var : K.Id, s.Substring(st, i - st), st, i)); continue;
            }
            i++;
            switch (c)
            {
                case '(': r.Add(new Tok(K.LP, "(", st, i)); continue;
                case ')': r.Add(new Tok(K.RP, ")", st, i)); continue;
                case ',': r.Add(new Tok(K.Comma, ",", st, i)); continue;
                case ';': r.Add(new Tok(K.Semi, ";", st, i)); continue;
                case '.': r.Add(new Tok(K.Dot, ".", st, i)); continue;
            }
            string op = c.ToString();
            // Only operators ending in '=' and <> are joined, so T-SQL's !< and !> come out as two
            // tokens.
            if (i < n && "<>!=+-*/%&|^".IndexOf(c) >= 0 && (s[i] == '=' || (c == '<' && s[i] == '>')))
                op += s[i++];
            r.Add(new Tok(K.Op, op, st, i));
        }
        return r;
    }

    public static int Match(List<Tok> t, int i)
    {
        int d = 0;
        for (; i < t.Count; i++) { if (t[i].K == K.LP) d++; else if (t[i].K == K.RP && --d == 0) return i; }
        throw new SqlError(102, "Incorrect syntax: unbalanced parentheses.");
    }

    /// <summary>Splits [a,b) at commas outside parentheses.</summary>
    public static List<(int a, int b)> Split(List<Tok> t, int a, int b)
    {
        var r = new List<(int, int)>(); int d = 0, st = a;
        for (int i = a; i < b; i++)
        {
            if (t[i].K == K.LP) d++; else if (t[i].K == K.RP) d--;
            else if (t[i].K == K.Comma && d == 0) { r.Add((st, i)); st = i + 1; }
        }
        if (b > st) r.Add((st, b));
        return r;
    }
}

class SqlError : Exception
{
    public int Number;
    public SqlError(int number, string msg) : base(msg) { Number = number; }
}

/// <summary>A T-SQL data type as PostgreSQL keeps it.</summary>
class SqlT
{
    public string Pg; public NpgsqlDbType Db; public bool Bit;
    public SqlT(string pg, NpgsqlDbType db, bool bit = false) { Pg = pg; Db = db; Bit = bit; }
    public static readonly SqlT Int = new("integer", NpgsqlDbType.Integer), BigInt = new("bigint", NpgsqlDbType.Bigint),
        Small = new("smallint", NpgsqlDbType.Smallint), Text = new("citext", NpgsqlDbType.Citext), Num = new("numeric", NpgsqlDbType.Numeric),
        Float = new("double precision", NpgsqlDbType.Double), Real = new("real", NpgsqlDbType.Real), Date = new("date", NpgsqlDbType.Date),
        Stamp = new("public.datetime", NpgsqlDbType.Timestamp), Bin = new("bytea", NpgsqlDbType.Bytea),
        BitT = new("smallint", NpgsqlDbType.Smallint, true), Unk = new(null, NpgsqlDbType.Unknown);

    /// <summary>Reads a type name with its optional (n) / (max) / (p,s) at t[i]; moves i past it.</summary>
    public static SqlT Read(List<Tok> t, ref int i)
    {
        if (i >= t.Count || !t[i].IsName) throw new SqlError(102, "Incorrect syntax: a data type was expected.");
        string name = t[i].S.ToLowerInvariant(); i++;
        if (name == "dbo" || name == "sys") { i++; name = t[i].S.ToLowerInvariant(); i++; }
        if (name == "double" && i < t.Count && t[i].Is("precision")) i++;
        string args = null;
        if (i < t.Count && t[i].K == K.LP)
        {
            int j = Lexer.Match(t, i);
            args = string.Join("", t.GetRange(i + 1, j - i - 1).Select(x => x.S)); i = j + 1;
        }
        switch (name)
        {
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            // tinyint becomes smallint, so values outside 0..255 that SQL Server rejects are kept.
            case "smallint": case "tinyint": return Small;
            case "bit": return BitT;
            // The (n) of float is dropped: float(24) or less, a real in SQL Server, becomes double
            // precision here.
            case "float": case "double": return Float;
            case "real": return Real;
            case "money": return new SqlT("numeric(19,4)", NpgsqlDbType.Numeric);
            case "decimal": case "numeric": case "dec": return args == null ? new SqlT("numeric(18,0)", NpgsqlDbType.Numeric) : new SqlT("numeric(" + args + ")", NpgsqlDbType.Numeric);
            case "datetime": return Stamp;
            case "smalldatetime": return new SqlT("public.smalldatetime", NpgsqlDbType.Timestamp);
            case "datetime2": return new SqlT("timestamp", NpgsqlDbType.Timestamp);
            case "date": return Date;
            case "varbinary": case "binary": case "image": return Bin;
            // Lengths are dropped and every character type becomes citext, so values longer than
            // the declared size are neither rejected nor truncated as in SQL Server.
            case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text": case "sysname": return Text;
        }
        // Types SQL Server has, such as uniqueidentifier, time, datetimeoffset or xml, end here
        // with error 2715.
        throw new SqlError(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
    }
}

/// <summary>A statement: a simple one (T), a BEGIN..END block (Body) or an IF (Cond, Then, Else).</summary>
class Stmt
{
    public List<Tok> T, Cond; public List<Stmt> Body; public Stmt Then, Else;
    public string Kind => T == null ? (Cond != null ? "IF" : "BLOCK") : T[0].U;
}

static class Parser
{
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT","INSERT","UPDATE","DELETE","DECLARE","SET","EXEC","EXECUTE","IF","BEGIN","COMMIT","ROLLBACK","SAVE","CREATE","ALTER",
        "DROP","RETURN","USE","PRINT","WHILE","TRUNCATE","RAISERROR","GRANT","DENY","REVOKE","WAITFOR","GOTO","BREAK","CONTINUE","THROW","MERGE" };

    public static List<Stmt> Parse(List<Tok> t)
    {
        int i = 0; var r = List(t, ref i, false);
        if (i < t.Count) throw new SqlError(102, $"Incorrect syntax near '{t[i].S}'.");
        return r;
    }

    static List<Stmt> List(List<Tok> t, ref int i, bool block)
    {
        var r = new List<Stmt>();
        while (i < t.Count)
        {
            if (t[i].K == K.Semi) { i++; continue; }
            if (block && t[i].Is("END")) return r;
            r.Add(One(t, ref i));
        }
        if (block) throw new SqlError(102, "Incorrect syntax: END expected.");
        return r;
    }

    static bool Next(List<Tok> t, int i, params string[] w) => i + 1 < t.Count && w.Any(x => t[i + 1].Is(x));

    static Stmt One(List<Tok> t, ref int i)
    {
        var f = t[i];
        if (f.Is("BEGIN") && !Next(t, i, "TRAN", "TRANSACTION", "DISTRIBUTED"))
        {
            i++; var body = List(t, ref i, true); i++;
            return new Stmt { Body = body };
        }
        if (f.Is("IF"))
        {
            int j = ++i, d = 0;
            for (; j < t.Count; j++)
            {
                if (t[j].K == K.LP) d++; else if (t[j].K == K.RP) d--;
                else if (d == 0 && t[j].K == K.Id && Starts.Contains(t[j].S)) break;
            }
            var s = new Stmt { Cond = t.GetRange(i, j - i) }; i = j;
            if (i >= t.Count) throw new SqlError(102, "Incorrect syntax: a statement was expected after IF.");
            s.Then = One(t, ref i);
            while (i < t.Count && t[i].K == K.Semi) i++;
            if (i < t.Count && t[i].Is("ELSE")) { i++; s.Else = One(t, ref i); }
            return s;
        }
        if ((f.Is("CREATE") || f.Is("ALTER")) && (Next(t, i, "PROC", "PROCEDURE", "VIEW", "FUNCTION", "TRIGGER") || (Next(t, i, "OR") && Next(t, i + 2, "PROC", "PROCEDURE", "VIEW", "FUNCTION", "TRIGGER"))))
        {
            var s = new Stmt { T = t.GetRange(i, t.Count - i) }; i = t.Count; return s;
        }
        int k = i + 1, depth = 0, cases = 0; bool setSeen = false, selSeen = f.Is("SELECT");
        for (; k < t.Count; k++)
        {
            var x = t[k];
            if (x.K == K.LP) { depth++; continue; }
            if (x.K == K.RP) { depth--; continue; }
            if (depth != 0) continue;
            if (x.K == K.Semi) break;
            if (x.K != K.Id) continue;
            string u = x.U, prev = t[k - 1].K == K.Id ? t[k - 1].U : "";
            if (u == "CASE") { cases++; continue; }
            if (u == "END") { if (cases > 0) { cases--; continue; } break; }
            if (u == "ELSE") { if (cases > 0) continue; break; }
            if (u == "VALUES") selSeen = true;
            if (!Starts.Contains(u) || prev == "ON") continue;
            if (u == "SELECT" && (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" || (f.Is("INSERT") && !selSeen))) { selSeen = true; continue; }
            if (u == "SET" && f.Is("UPDATE") && !setSeen) { setSeen = true; continue; }
            if (u == "IF" && prev is "TABLE" or "VIEW" or "PROC" or "PROCEDURE" or "DATABASE" or "INDEX" or "FUNCTION" or "SCHEMA") continue;
            if ((u == "ALTER" || u == "DROP") && Next(t, k, "COLUMN", "CONSTRAINT")) continue;
            break;
        }
        var st = new Stmt { T = t.GetRange(i, k - i) }; i = k;
        return st;
    }
}
