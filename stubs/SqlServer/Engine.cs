// Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
// this machine). One session per client: runs T-SQL batches on its own PostgreSQL connection, with
// variables, stored procedures, @@TRANCOUNT-style transactions and a savepoint per statement.
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

class Var { public SqlT Type; public object Value; }

class Scope
{
    public Dictionary<string, Var> V = new(StringComparer.OrdinalIgnoreCase);
    public int Ret; public string Proc, Text;
}

enum CT { I2, I4, I8, Bit, F4, F8, Dec, Dt, Str, Bin }
class Col { public string Name; public CT Type; public int Scale; public bool Max; }

/// <summary>Where results go: the TDS writer, or the console in --script mode.</summary>
class Sink
{
    public int Depth;
    public virtual void Table(Col[] cols, List<object[]> rows) { }
    public virtual void Done(int token, ushort status, ushort cmd, long count) { }
    public virtual void Error(int num, string msg, string proc) { }
    public virtual void Db(string newDb, string oldDb) { }
    public virtual void Return(int value) { }
}

class Session : IDisposable
{
    public const ushort MORE = 1, ERR = 2, COUNT = 0x10;
    public static string PgConn;
    readonly NpgsqlConnection pg;
    NpgsqlTransaction tx;
    int tran, lastErr;
    long rowcount;
    bool nocount;
    public string Db = "master", LoginDb = "master";
    public Sink Out;
    public bool HadError;
    public volatile bool Attn;
    volatile NpgsqlCommand current;

    /// <summary>ATTENTION from the client: cancel the running command and stop the batch.</summary>
    public void Cancel() { Attn = true; try { current?.Cancel(); } catch { } }

    public Session(Sink o) { Out = o; pg = new NpgsqlConnection(PgConn); pg.Open(); }
    public void Dispose() { try { pg.Dispose(); } catch { } }

    // ---- PostgreSQL access: every statement under a savepoint while a transaction is open ----

    static readonly bool Trace = Environment.GetEnvironmentVariable("MILAVIO_SQL_TRACE") == "1";

    T Pg<T>(string sql, List<NpgsqlParameter> ps, Func<NpgsqlDataReader, T> f)
    {
        if (Trace) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [pg {pg.ProcessID}] {sql}");
        using var cmd = new NpgsqlCommand(sql, pg, tx);
        if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
        if (Attn) throw new SqlError(3621, "The statement has been terminated.");
        current = cmd;
        try
        {
            if (tx == null) { using var r0 = cmd.ExecuteReader(); return f(r0); }
            tx.Save("s");
            try { T v; using (var r = cmd.ExecuteReader()) v = f(r); tx.Release("s"); return v; }
            catch { try { tx.Rollback("s"); tx.Release("s"); } catch { } throw; }
        }
        finally { current = null; }
    }

    public T Read<T>(string sql, Func<NpgsqlDataReader, T> f, params object[] args) =>
        Pg(sql, args.Select(a => new NpgsqlParameter { Value = a ?? DBNull.Value }).ToList(), f);

    object Scalar(string sql, params object[] args)
    {
        var ps = args.Select(a => new NpgsqlParameter { Value = a ?? DBNull.Value }).ToList();
        return Pg(sql, ps, r => r.Read() ? Val(r, 0) : null);
    }

    static object Val(NpgsqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        object v = r.GetValue(i);
        // Time, interval and uuid values become strings here, so a time or uniqueidentifier column
        // reaches the client as text rather than as SQL Server's own type.
        return v switch { DateOnly d => d.ToDateTime(TimeOnly.MinValue), TimeOnly or TimeSpan or Guid => v.ToString(), _ => v };
    }

    // ---- databases ----

    public static string SchemaOf(string db) => Tr.Schema(db);
    string Current => SchemaOf(Db);

    public string FindDb(string name) =>
        name.Equals("master", StringComparison.OrdinalIgnoreCase) ? "master" : (string)Scalar("SELECT name::text FROM public.sysdatabases WHERE name = $1::citext", name);

    public void Use(string name)
    {
        string db = FindDb(name) ?? throw new SqlError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        Pg($"SET search_path TO {(SchemaOf(db) == "public" ? "public" : SchemaOf(db) + ", public")}", null, r => 0);
        if (db != Db) Out.Db(db, Db);
        Db = db;
    }

    public void CreateDb(string name)
    {
        if (FindDb(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
        string s = SchemaOf(name);
        if (s == "public") throw new SqlError(1801, $"Database '{name}' already exists.");
        Pg($"CREATE SCHEMA {s}; CREATE TABLE {s}._procs(name citext PRIMARY KEY, def text NOT NULL); INSERT INTO public.sysdatabases(name) VALUES ('{name.Replace("'", "''")}')", null, r => 0);
    }

    void DropDb(string name, bool ifExists)
    {
        string db = FindDb(name);
        if (db == null) { if (ifExists) return; throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission."); }
        if (db == "master" || db.Equals(Db, StringComparison.OrdinalIgnoreCase))
            throw new SqlError(3702, $"Cannot drop database \"{db}\" because it is currently in use.");
        Pg($"DROP SCHEMA IF EXISTS {SchemaOf(db)} CASCADE; DELETE FROM public.sysdatabases WHERE name = '{db.Replace("'", "''")}'", null, r => 0);
    }

    /// <summary>Reset asked by a pooled client: roll back, forget settings, back to the login database.</summary>
    public void Reset()
    {
        if (tx != null) { try { tx.Rollback(); } catch { } tx = null; }
        tran = 0; nocount = false;
        if (!Db.Equals(LoginDb, StringComparison.OrdinalIgnoreCase)) { var o = Out; Out = new Sink(); try { Use(LoginDb); } finally { Out = o; } }
    }

    // ---- batches and statements ----

    public void Batch(string text, Scope sc = null)
    {
        sc ??= new Scope();
        sc.Text = text;
        List<Stmt> stmts;
        try { stmts = Parser.Parse(Lexer.Lex(text)); }
        catch (SqlError e) { Fail(e.Number, e.Message, sc); return; }
        // Statements after a failed one still run; SQL Server instead ends the whole batch on some
        // errors, such as conversion failures.
        foreach (var s in stmts) if (Run(s, sc)) break;
    }

    void Fail(int num, string msg, Scope sc)
    {
        lastErr = num; HadError = true;
        if (Trace) Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [pg {pg.ProcessID}] error {num}: {msg}");
        Out.Error(num, msg, sc?.Proc);
        Done(MORE | ERR, 0, 0);
    }

    void Done(ushort status, ushort cmd, long count)
    {
        if (nocount) status = (ushort)(status & ~COUNT);
        Out.Done(Out.Depth > 0 ? 0xFF : 0xFD, (ushort)(status | MORE | (tran > 0 ? 4 : 0)), cmd, count);
    }

    /// <summary>Runs one statement; true when a RETURN ends the batch or procedure.</summary>
    bool Run(Stmt s, Scope sc)
    {
        if (Attn) return true;
        try
        {
            if (s.Body != null) { foreach (var c in s.Body) if (Run(c, sc)) return true; return false; }
            if (s.Cond != null)
            {
                var tr = NewTr(s.Cond, sc);
                bool c = Convert.ToInt32(Scalar2($"SELECT CASE WHEN {tr.Emit(0, -1, false)} THEN 1 ELSE 0 END", tr.Ps)) == 1;
                return c ? Run(s.Then, sc) : s.Else != null && Run(s.Else, sc);
            }
            lastErr = 0;
            return Simple(s.T, sc);
        }
        catch (SqlError e) { Fail(e.Number, e.Message, sc); }
        catch (PostgresException e) { Fail(MapError(e), Message(e), sc); }
        catch (Exception e)
        {
            // Errors raised in .NET, like a failed conversion in Conv, go out as error 50000 with
            // the .NET message, where SQL Server would report its own number.
            Fail(50000, e.Message, sc);
            if (pg.State != System.Data.ConnectionState.Open) { tx = null; tran = 0; try { pg.Open(); Use(Db); } catch { } }
        }
        return false;
    }

    static string Message(PostgresException e) => e.SqlState == "23514" && e.MessageText.Contains("domain")
        ? "The conversion of a varchar data type to a datetime data type resulted in an out-of-range value." : e.MessageText;

    /// <summary>
    /// Only these SQLSTATE codes get SQL Server numbers; every other PostgreSQL error is sent as
    /// 50000 with PostgreSQL's wording.
    /// </summary>
    static int MapError(PostgresException e) => e.SqlState switch
    {
        "23505" => 2627, "42P01" => 208, "42703" => 207, "42P07" => 2714, "42701" => 2705, "23502" => 515, "22012" => 8134,
        "22003" => 8115, "22P02" or "22007" or "22008" => 245, "42601" => 102, "23514" => 242, "428C9" => 544, _ => 50000
    };

    object Scalar2(string sql, List<NpgsqlParameter> ps) => Pg(sql, ps, r => r.Read() ? Val(r, 0) : null);

    Tr NewTr(List<Tok> t, Scope sc) => new Tr(new List<Tok>(t), v => sc.V.TryGetValue(v, out var x) ? x : null, Global);

    string Global(string g) => g switch { "@@TRANCOUNT" => tran.ToString(), "@@ROWCOUNT" => rowcount.ToString(), "@@ERROR" => lastErr.ToString(), _ => null };

    bool Simple(List<Tok> t, Scope sc)
    {
        string k = t[0].U, w = t.Count > 1 ? t[1].U : "";
        switch (k)
        {
            case "DECLARE":
                foreach (var (a, b) in Lexer.Split(t, 1, t.Count))
                {
                    if (t[a].K != K.Var) throw new SqlError(102, $"Incorrect syntax near '{t[a].S}'.");
                    int p = a + 1; if (t[p].Is("AS")) p++;
                    if (t[p].Is("TABLE") || t[p].Is("CURSOR")) throw new SqlError(50000, "Table variables and cursors are not supported by the stand-in.");
                    var v = new Var { Type = SqlT.Read(t, ref p) };
                    if (p < b && t[p].IsOp("=")) v.Value = Eval(t.GetRange(p + 1, b - p - 1), sc, v.Type);
                    sc.V[t[a].S] = v;
                }
                return false;
            case "SET":
                if (t[1].K == K.Var)
                {
                    var v = sc.V.TryGetValue(t[1].S, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{t[1].S}\".");
                    var e = t.GetRange(3, t.Count - 3);
                    if (t[2].S.Length == 2) { e.Insert(0, new Tok(K.LP, "(")); e.Add(new Tok(K.RP, ")")); e.Insert(0, new Tok(K.Op, t[2].S[..1])); e.Insert(0, t[1]); }
                    v.Value = Eval(e, sc, v.Type);
                }
                else if (w == "NOCOUNT") nocount = t[2].Is("ON");
                else if (w == "IDENTITY_INSERT") throw new SqlError(50000, "SET IDENTITY_INSERT is not supported by the stand-in.");
                // Any other SET option, such as XACT_ABORT or ANSI_NULLS, is accepted and ignored,
                // while SQL Server applies it.
                return false;
            case "SELECT":
                if (IsAssign(t)) AssignSelect(t, sc); else Query(t, sc, 0xC1);
                return false;
            case "EXEC": case "EXECUTE": ExecStmt(t, sc); return false;
            case "RETURN":
                sc.Ret = t.Count > 1 ? Convert.ToInt32(Eval(t.GetRange(1, t.Count - 1), sc, SqlT.Int) ?? 0) : 0;
                return true;
            case "BEGIN":
                if (tran++ == 0) tx = pg.BeginTransaction();
                return false;
            case "COMMIT":
                if (tran == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                if (--tran == 0) { var x = tx; tx = null; x.Commit(); }
                return false;
            // ROLLBACK ignores any savepoint or transaction name and always undoes the whole
            // transaction with the count set to 0; in SQL Server, rolling back to a named
            // savepoint keeps the transaction open.
            case "ROLLBACK":
                if (tran == 0) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                { var x = tx; tx = null; tran = 0; x.Rollback(); }
                return false;
            // SAVE TRANSACTION sets no savepoint and PRINT sends nothing, unlike SQL Server, where
            // PRINT reaches the client as an informational message.
            case "SAVE": case "PRINT": return false;
            case "USE": Use(t[1].S); return false;
            case "CREATE": case "ALTER": case "DROP":
                if (w == "DATABASE")
                {
                    bool ifx = t.Count > 3 && t[2].Is("IF");
                    string name = t[ifx ? 4 : 2].S;
                    if (k == "CREATE") CreateDb(name); else if (k == "DROP") DropDb(name, ifx);
                    return false;
                }
                if (k != "DROP" && (w == "PROC" || w == "PROCEDURE" || (w == "OR" && t.Count > 3 && t[3].U.StartsWith("PROC")))) { StoreProc(t, sc, k == "ALTER" || w == "OR"); return false; }
                if (k == "DROP" && (w == "PROC" || w == "PROCEDURE"))
                {
                    bool ifx = t.Count > 3 && t[2].Is("IF");
                    foreach (var (a, b) in Lexer.Split(t, ifx ? 4 : 2, t.Count))
                    {
                        string n = t[b - 1].S;
                        if (Convert.ToInt32(Scalar($"WITH d AS (DELETE FROM {Current}._procs WHERE name = $1::citext RETURNING 1) SELECT count(*)::int FROM d", n)) == 0 && !ifx)
                            throw new SqlError(3701, $"Cannot drop the procedure '{n}', because it does not exist or you do not have permission.");
                    }
                    return false;
                }
                if (w == "FUNCTION" || w == "TRIGGER") throw new SqlError(50000, $"{k} {w} is not supported by the stand-in.");
                Query(t, sc, 0);
                return false;
            case "INSERT": Query(t, sc, 0xC3); return false;
            case "UPDATE": Query(t, sc, 0xC5); return false;
            case "DELETE": Query(t, sc, 0xC4); return false;
            case "TRUNCATE": case "WITH": Query(t, sc, 0); return false;
        }
        throw new SqlError(102, $"Incorrect syntax near '{t[0].S}' (not supported by the stand-in).");
    }

    /// <summary>Runs a translated statement and sends its rows or its count.</summary>
    void Query(List<Tok> t, Scope sc, ushort cmd)
    {
        var tr = NewTr(t, sc);
        string sql = tr.Statement();
        if (sql.Length == 0) return;
        var (names, types, rows, affected) = Pg(sql, tr.Ps, r =>
        {
            int n = r.FieldCount;
            var rs = new List<object[]>();
            var nm = Enumerable.Range(0, n).Select(r.GetName).ToArray();
            var ty = Enumerable.Range(0, n).Select(r.GetFieldType).ToArray();
            while (r.Read()) { var row = new object[n]; for (int i = 0; i < n; i++) row[i] = Val(r, i); rs.Add(row); }
            return (nm, ty, rs, r.RecordsAffected);
        });
        if (names.Length > 0) { SendRows(names, types, rows, t); rowcount = rows.Count; Done(COUNT, 0xC1, rowcount); }
        else { rowcount = Math.Max(affected, 0); Done(affected >= 0 && cmd != 0 ? COUNT : (ushort)0, cmd, rowcount); }
        if (tr.Cols.Count > 0) Names.Add(this, tr.Cols);
        else if (t[0].Is("CREATE") && tr.View) Names.Add(this, t.Where(x => x.IsName).Select(x => (x.S, false)).ToList(), true);
    }

    void SendRows(string[] names, Type[] types, List<object[]> rows, List<Tok> t)
    {
        var dict = new Dictionary<string, string>();
        for (int i = 1; i < t.Count; i++) if (t[i].IsName && t[i - 1].Is("AS")) dict.TryAdd(t[i].S.ToLowerInvariant(), t[i].S);
        foreach (var x in t) if (x.IsName) dict.TryAdd(x.S.ToLowerInvariant(), x.S);
        int n = names.Length;
        var cols = new Col[n];
        for (int i = 0; i < n; i++)
        {
            string name = names[i];
            if (name == "?column?") name = "";
            else if (name == name.ToLowerInvariant()) name = dict.TryGetValue(name, out var o) ? o : Names.Get(this, name)?.Name ?? name;
            var ft = types[i];
            var ct = ft == typeof(short) ? (name.Length > 0 && Names.Get(this, name.ToLowerInvariant())?.Bit == true ? CT.Bit : CT.I2) : ft == typeof(int) ? CT.I4 : ft == typeof(long) ? CT.I8
                : ft == typeof(bool) ? CT.Bit : ft == typeof(float) ? CT.F4 : ft == typeof(double) ? CT.F8 : ft == typeof(decimal) ? CT.Dec
                : ft == typeof(DateTime) || ft == typeof(DateOnly) ? CT.Dt : ft == typeof(byte[]) ? CT.Bin : CT.Str;
            cols[i] = new Col { Name = name, Type = ct };
        }
        // Column metadata comes from the returned values: a decimal column gets the largest scale
        // seen in its rows, and a string column counts as max only when a value exceeds 4000
        // characters, where SQL Server takes both from the column definition.
        foreach (var row in rows)
            for (int i = 0; i < n; i++)
            {
                var v = row[i];
                if (v is decimal d) cols[i].Scale = Math.Max(cols[i].Scale, (decimal.GetBits(d)[3] >> 16) & 0xFF);
                else if (v != null && cols[i].Type == CT.Str && v is not string) row[i] = v = Convert.ToString(v, CultureInfo.InvariantCulture);
                if (v is string s && s.Length > 4000) cols[i].Max = true;
            }
        Out.Table(cols, rows);
    }

    // ---- variables ----

    /// <summary>Value of an expression, converted to ty (null: as it comes). Literals and variables are read here, the rest by PostgreSQL.</summary>
    object Eval(List<Tok> e, Scope sc, SqlT ty)
    {
        object v;
        if (e.Count == 1 && e[0].K is K.Num or K.Str || (e.Count == 1 && e[0].Is("NULL"))) v = Literal(e[0]);
        else if (e.Count == 2 && e[0].IsOp("-") && e[1].K == K.Num) v = -(decimal)Convert.ToDecimal(Literal(e[1]));
        else if (e.Count == 1 && e[0].K == K.Var && !e[0].S.StartsWith("@@"))
            v = (sc.V.TryGetValue(e[0].S, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{e[0].S}\".")).Value;
        else
        {
            var tr = NewTr(e, sc);
            string x1 = tr.Emit(0, -1, false);
            var r = Scalar2(ty == null ? $"SELECT {x1}" : $"SELECT CAST(({x1}) AS {ty.Pg})", tr.Ps);
            return ty == null ? r : Conv(r, ty);
        }
        return ty == null ? v : Conv(v, ty);
    }

    static object Literal(Tok x) => x.K == K.Str ? x.S : x.Is("NULL") ? null
        : long.TryParse(x.S, NumberStyles.None, CultureInfo.InvariantCulture, out long l) ? l
        : x.S.Contains('e') || x.S.Contains('E') ? double.Parse(x.S, CultureInfo.InvariantCulture) : decimal.Parse(x.S, CultureInfo.InvariantCulture);

    public static object Conv(object v, SqlT ty)
    {
        if (v == null || v is DBNull) return null;
        var ic = CultureInfo.InvariantCulture;
        if (v is bool b) v = b ? 1 : 0;
        // A string such as '1.5' is read as a decimal and truncated to 1 for an integer type,
        // while SQL Server refuses that conversion.
        if (v is string s && ty.Db is NpgsqlDbType.Integer or NpgsqlDbType.Bigint or NpgsqlDbType.Smallint) v = decimal.Parse(s.Trim(), ic);
        if ((v is decimal || v is double || v is float) && ty.Db is NpgsqlDbType.Integer or NpgsqlDbType.Bigint or NpgsqlDbType.Smallint)
            v = Math.Truncate(Convert.ToDecimal(v, ic));
        // A DateTime converted to a string type gets the yyyy-MM-dd HH:mm:ss.fff form, not SQL
        // Server's default month-name style.
        return ty.Db switch
        {
            NpgsqlDbType.Integer => Convert.ToInt32(v, ic),
            NpgsqlDbType.Bigint => Convert.ToInt64(v, ic),
            NpgsqlDbType.Smallint => Convert.ToInt16(v, ic),
            NpgsqlDbType.Numeric => Convert.ToDecimal(v, ic),
            NpgsqlDbType.Double => Convert.ToDouble(v, ic),
            NpgsqlDbType.Real => Convert.ToSingle(v, ic),
            NpgsqlDbType.Timestamp or NpgsqlDbType.Date => v is DateTime d ? d : DateTime.Parse(Convert.ToString(v, ic), ic),
            NpgsqlDbType.Bytea => v is byte[] ? v : throw new InvalidCastException("Implicit conversion to varbinary is not allowed."),
            _ => v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff", ic) : Convert.ToString(v, ic),
        };
    }

    static bool IsAssign(List<Tok> t)
    {
        int i = ListStart(t);
        return i + 1 < t.Count && t[i].K == K.Var && !t[i].S.StartsWith("@@") && t[i + 1].IsOp("=");
    }

    static int ListStart(List<Tok> t)
    {
        int i = 1;
        if (i < t.Count && t[i].Is("DISTINCT")) i++;
        if (i < t.Count && t[i].Is("TOP")) { i++; i = t[i].K == K.LP ? Lexer.Match(t, i) + 1 : i + 1; }
        return i;
    }

    /// <summary>SELECT @a = x, @b = y FROM ...: the last row's values, variables unchanged when no row.</summary>
    void AssignSelect(List<Tok> t, Scope sc)
    {
        int a = ListStart(t), d = 0, e = a;
        for (; e < t.Count; e++)
        {
            if (t[e].K == K.LP) d++; else if (t[e].K == K.RP) d--;
            else if (d == 0 && t[e].K == K.Id && t[e].U is "FROM" or "WHERE" or "GROUP" or "HAVING" or "ORDER" or "UNION") break;
        }
        var q = t.GetRange(0, a); var targets = new List<Var>();
        foreach (var (s, b) in Lexer.Split(t, a, e))
        {
            if (t[s].K != K.Var || !t[s + 1].IsOp("=")) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
            var v = sc.V.TryGetValue(t[s].S, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{t[s].S}\".");
            targets.Add(v);
            if (q.Count > a) q.Add(new Tok(K.Comma, ","));
            q.Add(new Tok(K.Raw, "CAST(("));
            q.AddRange(t.GetRange(s + 2, b - s - 2));
            q.Add(new Tok(K.Raw, $") AS {v.Type.Pg})"));
        }
        q.AddRange(t.GetRange(e, t.Count - e));
        var tr = NewTr(q, sc);
        var last = Pg(tr.Emit(0, -1, false), tr.Ps, r =>
        {
            object[] row = null;
            while (r.Read()) { row = new object[r.FieldCount]; for (int i = 0; i < row.Length; i++) row[i] = Val(r, i); }
            return row;
        });
        if (last != null) for (int i = 0; i < targets.Count; i++) targets[i].Value = Conv(last[i], targets[i].Type);
        rowcount = last == null ? 0 : 1;
    }

    // ---- stored procedures ----

    void StoreProc(List<Tok> t, Scope sc, bool replace)
    {
        int i = 1; while (!t[i].U.StartsWith("PROC")) i++;
        i++; int n0 = i;
        while (i + 1 < t.Count && t[i + 1].K == K.Dot) i += 2;
        string name = t[i].S, schema = i - n0 >= 4 ? SchemaOf(t[n0].S) : Current;
        Header(t, i + 1, out int body);
        Parser.Parse(t.GetRange(body, t.Count - body));
        string def = sc.Text.Substring(t[0].Pos);
        // With ALTER PROCEDURE, a name not yet stored is simply created, where SQL Server reports
        // that the procedure does not exist.
        if (Convert.ToInt32(Scalar($"SELECT count(*)::int FROM {schema}._procs WHERE name = $1::citext", name)) > 0 && !replace)
            throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        Scalar($"INSERT INTO {schema}._procs(name, def) VALUES ($1, $2) ON CONFLICT (name) DO UPDATE SET def = EXCLUDED.def", name, def);
    }

    record Param(string Name, SqlT Type, List<Tok> Default, bool Output);

    /// <summary>Parameters of a procedure after its name (at i); body gets the index after AS.</summary>
    static List<Param> Header(List<Tok> t, int i, out int body)
    {
        var ps = new List<Param>();
        int d = 0, e = i;
        for (; e < t.Count; e++) { if (t[e].K == K.LP) d++; else if (t[e].K == K.RP) d--; else if (d == 0 && t[e].Is("AS")) break; }
        if (e >= t.Count) throw new SqlError(102, "Incorrect syntax: AS expected in CREATE PROCEDURE.");
        body = e + 1;
        int a0 = i, b0 = e;
        if (a0 < b0 && t[a0].K == K.LP) { b0 = Lexer.Match(t, a0); a0++; }
        foreach (var (a, b) in Lexer.Split(t, a0, b0))
        {
            if (t[a].K != K.Var) break;
            int p = a + 1; if (t[p].Is("AS")) p++;
            var ty = SqlT.Read(t, ref p);
            List<Tok> def = null; bool output = false;
            if (p < b && t[p].IsOp("=")) { int q = ++p; while (p < b && !t[p].Is("OUTPUT") && !t[p].Is("OUT") && !t[p].Is("READONLY")) p++; def = t.GetRange(q, p - q); }
            for (; p < b; p++) output |= t[p].Is("OUTPUT") || t[p].Is("OUT");
            ps.Add(new Param(t[a].S, ty, def, output));
        }
        return ps;
    }

    record Arg(string Name, object Value, Var Ref, bool Output, bool Default);

    void ExecStmt(List<Tok> t, Scope sc)
    {
        int i = 1; Var rv = null;
        if (t[i].K == K.Var && t[i + 1].IsOp("=")) { rv = sc.V.TryGetValue(t[i].S, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{t[i].S}\"."); i += 2; }
        int n0 = i; while (i + 1 < t.Count && t[i + 1].K == K.Dot) i += 2;
        string name = t[i].S, db = i - n0 >= 4 ? t[n0].S : null;
        var args = new List<Arg>();
        foreach (var (a, b) in Lexer.Split(t, i + 1, t.Count))
        {
            int p = a, e = b; string pn = null; bool output = false;
            if (t[p].K == K.Var && p + 1 < b && t[p + 1].IsOp("=")) { pn = t[p].S; p += 2; }
            if (t[e - 1].Is("OUTPUT") || t[e - 1].Is("OUT")) { output = true; e--; }
            Var r = e - p == 1 && t[p].K == K.Var ? (sc.V.TryGetValue(t[p].S, out var x) ? x : throw new SqlError(137, $"Must declare the scalar variable \"{t[p].S}\".")) : null;
            bool dflt = e - p == 1 && t[p].Is("DEFAULT");
            args.Add(new Arg(pn, r != null ? r.Value : dflt ? null : Eval(t.GetRange(p, e - p), sc, null), r, output, dflt));
        }
        int ret = CallProc(db, name, args, out _);
        if (rv != null) rv.Value = Conv(ret, rv.Type);
        Out.Return(ret);
        Out.Done(0xFE, (ushort)(MORE | (tran > 0 ? 4 : 0)), 0xE0, 0);
    }

    /// <summary>Runs a stored procedure; OUTPUT arguments that name variables get the values back.</summary>
    int CallProc(string db, string name, List<Arg> args, out List<(Param P, object V)> outputs)
    {
        string schema = db != null ? SchemaOf(db) : Current;
        string def = (string)Scalar($"SELECT def FROM {schema}._procs WHERE name = $1::citext", name)
            ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var t = Lexer.Lex(def);
        int i = 1; while (!t[i].U.StartsWith("PROC")) i++;
        i++; while (i + 1 < t.Count && t[i + 1].K == K.Dot) i += 2;
        var ps = Header(t, i + 1, out int body);
        var sc = new Scope { Proc = t[i].S, Text = def };
        int pos = 0;
        foreach (var a in args)
        {
            var p = a.Name == null ? (pos < ps.Count ? ps[pos++] : throw new SqlError(8144, $"Procedure or function {name} has too many arguments specified."))
                : ps.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {name}.");
            if (!a.Default) sc.V[p.Name] = new Var { Type = p.Type, Value = Conv(a.Value, p.Type) };
        }
        foreach (var p in ps.Where(p => !sc.V.ContainsKey(p.Name)))
        {
            // An OUTPUT parameter without a default may be left out here and then starts as null;
            // SQL Server raises error 201 for it too.
            if (p.Default == null && !p.Output) throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{p.Name}', which was not supplied.");
            sc.V[p.Name] = new Var { Type = p.Type, Value = p.Default == null ? null : Eval(p.Default, sc, p.Type) };
        }
        Out.Depth++; bool nc = nocount;
        try { foreach (var s in Parser.Parse(t.GetRange(body, t.Count - body))) if (Run(s, sc)) break; }
        finally { Out.Depth--; nocount = nc; }
        outputs = new();
        foreach (var a in args)
        {
            var p = a.Name == null ? ps[args.IndexOf(a)] : ps.First(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
            // An argument marked OUTPUT for a parameter not declared OUTPUT is skipped silently;
            // SQL Server rejects such a call with an error.
            if (!a.Output || !p.Output) continue;
            if (a.Ref != null) a.Ref.Value = Conv(sc.V[p.Name].Value, a.Ref.Type);
            outputs.Add((p, sc.V[p.Name].Value));
        }
        return sc.Ret;
    }

    // ---- RPC requests (sp_executesql) ----

    public record RpcParam(string Name, SqlT Type, object Value, bool Output);

    /// <summary>Runs an sp_executesql RPC; returns the output parameters and the return status.</summary>
    public (List<(string Name, SqlT Type, object Value)> Outs, int Ret) Rpc(string proc, List<RpcParam> ps)
    {
        var outs = new List<(string, SqlT, object)>();
        if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            if (ps.Count == 0) throw new SqlError(201, "Procedure expects parameter '@statement', which was not supplied.");
            var sc = new Scope();
            var decl = new Dictionary<string, (SqlT T, bool Out)>(StringComparer.OrdinalIgnoreCase);
            if (ps.Count > 1 && ps[1].Value is string defs && defs.Trim().Length > 0)
            {
                var t = Lexer.Lex(defs);
                foreach (var (a, b) in Lexer.Split(t, 0, t.Count)) { int p = a + 1; var ty = SqlT.Read(t, ref p); decl[t[a].S] = (ty, p < b && (t[p].Is("OUTPUT") || t[p].Is("OUT"))); }
            }
            foreach (var p in ps.Skip(2))
            {
                var ty = decl.TryGetValue(p.Name, out var dd) ? dd.T : p.Type;
                if (ty == SqlT.Text && !p.Output) ty = SqlT.Unk;
                sc.V[p.Name] = new Var { Type = ty, Value = Conv(p.Value, ty) };
            }
            Out.Depth++;
            try { Batch(Convert.ToString(ps[0].Value), sc); } finally { Out.Depth--; }
            foreach (var p in ps.Skip(2).Where(p => p.Output)) outs.Add((p.Name, p.Type, sc.V[p.Name].Value));
            return (outs, 0);
        }
        // Procedures stored by CREATE PROCEDURE run here only through EXEC inside a batch, not as
        // an RPC, which SQL Server allows.
        Fail(2812, $"Could not find stored procedure '{proc}' (the stand-in takes sp_executesql RPCs only).", null);
        return (outs, 0);
    }
}

/// <summary>Original spelling of column names and which of them are bit columns, kept in public._names.</summary>
static class Names
{
    static Dictionary<string, (string Name, bool Bit)> map = new();
    static DateTime loaded = DateTime.MinValue;
    static readonly object gate = new();

    public static (string Name, bool Bit)? Get(Session s, string lname)
    {
        lock (gate)
        {
            if (map.TryGetValue(lname, out var v)) return v;
            if ((DateTime.UtcNow - loaded).TotalSeconds < 2) return null;
            loaded = DateTime.UtcNow;
            var m = new Dictionary<string, (string, bool)>();
            s.Read("SELECT lname, name, isbit FROM public._names", r => { while (r.Read()) m[r.GetString(0)] = (r.GetString(1), r.GetBoolean(2)); return 0; });
            map = m;
            return map.TryGetValue(lname, out v) ? v : null;
        }
    }

    public static void Add(Session s, List<(string Name, bool Bit)> cols, bool keep = false)
    {
        var d = new Dictionary<string, (string, bool)>();
        foreach (var (n, b) in cols) { var l = n.ToLowerInvariant(); d[l] = d.TryGetValue(l, out var o) ? (o.Item1, o.Item2 || b) : (n, b); }
        s.Read("INSERT INTO public._names(lname, name, isbit) SELECT lower(n), n, b FROM unnest($1::text[], $2::bool[]) AS u(n, b) ON CONFLICT (lname) DO "
            + (keep ? "NOTHING" : "UPDATE SET isbit = EXCLUDED.isbit"), r => 0, d.Values.Select(x => x.Item1).ToArray(), d.Values.Select(x => x.Item2).ToArray());
        lock (gate) foreach (var (l, v) in d) if (!keep || !map.ContainsKey(l)) map[l] = v;
    }
}
