// Stand-in for Microsoft SQL Server, used only to run this project here (SQL Server cannot be had on
// this machine). Speaks enough TDS for System.Data.SqlClient and runs the T-SQL on PostgreSQL:
// each SQL Server database is a schema of the PostgreSQL database named in MILAVIO_PG.
//   SqlServer [port]                   listen on 127.0.0.1:port (1433)
//   SqlServer --script <DB> <file.sql> create DB when missing, run the file (batches split on GO)
// Environment: MILAVIO_PG (Npgsql connection string, default below), MILAVIO_SQL_TRACE=1 (log the
// PostgreSQL text of every statement to stderr).
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn;

/// <summary>
/// Prepares the PostgreSQL side, then either runs a script file batch by batch or serves TDS
/// clients on the loopback address only, one thread per connection.
/// </summary>
static class Program
{
    const string DefaultPg = "Host=127.0.0.1;Port=5433;Username=postgres;Database=milavio;Pooling=false";

    // Objects the translation relies on, in the public schema of the PostgreSQL database.
    const string Bootstrap = @"
CREATE EXTENSION IF NOT EXISTS citext;
CREATE TABLE IF NOT EXISTS public.sysdatabases(name citext PRIMARY KEY, crdate timestamp(3) NOT NULL DEFAULT localtimestamp);
CREATE TABLE IF NOT EXISTS public._names(lname text PRIMARY KEY, name text NOT NULL, isbit boolean NOT NULL DEFAULT false);
DO $$BEGIN
  CREATE DOMAIN public.datetime AS timestamp(3) CHECK (VALUE >= '1753-01-01' AND VALUE < '10000-01-01');
  CREATE DOMAIN public.smalldatetime AS timestamp(0) CHECK (VALUE >= '1900-01-01' AND VALUE < '2079-06-07');
EXCEPTION WHEN duplicate_object THEN NULL; END$$;
DO $$BEGIN CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
EXCEPTION WHEN duplicate_function THEN NULL; END$$;
CREATE OR REPLACE FUNCTION public._ident() RETURNS numeric LANGUAGE plpgsql AS $$BEGIN RETURN lastval(); EXCEPTION WHEN others THEN RETURN NULL; END$$;
CREATE OR REPLACE FUNCTION public._len(text) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT length(rtrim($1))$$;
CREATE OR REPLACE FUNCTION public.year(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT extract(year FROM $1)::int$$;
CREATE OR REPLACE FUNCTION public.month(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT extract(month FROM $1)::int$$;
CREATE OR REPLACE FUNCTION public.day(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT extract(day FROM $1)::int$$;
CREATE OR REPLACE FUNCTION public._dateadd(u text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT d + trunc(n) * u::interval$$;
CREATE OR REPLACE FUNCTION public._datediff(u text, a timestamp, b timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT CASE u
  WHEN 'year' THEN extract(year FROM b)::int - extract(year FROM a)::int
  WHEN 'month' THEN (extract(year FROM b)::int * 12 + extract(month FROM b)::int) - (extract(year FROM a)::int * 12 + extract(month FROM a)::int)
  WHEN 'day' THEN b::date - a::date
  WHEN 'hour' THEN (extract(epoch FROM date_trunc('hour', b) - date_trunc('hour', a)) / 3600)::int
  WHEN 'minute' THEN (extract(epoch FROM date_trunc('minute', b) - date_trunc('minute', a)) / 60)::int
  ELSE extract(epoch FROM date_trunc('second', b) - date_trunc('second', a))::int END$$;
CREATE OR REPLACE FUNCTION public._sum2(integer, smallint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$SELECT CASE WHEN $2 IS NULL THEN $1 ELSE coalesce($1, 0) + $2 END$$;
CREATE OR REPLACE AGGREGATE public._sum(smallint) (SFUNC = public._sum2, STYPE = integer);
CREATE OR REPLACE AGGREGATE public._sum(integer) (SFUNC = int4pl, STYPE = integer);
CREATE OR REPLACE AGGREGATE public._sum(bigint) (SFUNC = int8pl, STYPE = bigint);
CREATE OR REPLACE AGGREGATE public._sum(numeric) (SFUNC = numeric_add, STYPE = numeric);
CREATE OR REPLACE AGGREGATE public._sum(real) (SFUNC = float4pl, STYPE = real);
CREATE OR REPLACE AGGREGATE public._sum(double precision) (SFUNC = float8pl, STYPE = double precision);
";

    static int Main(string[] args)
    {
        Session.PgConn = Environment.GetEnvironmentVariable("MILAVIO_PG") is { Length: > 0 } e ? e : DefaultPg;
        try
        {
            using var c = new NpgsqlConnection(Session.PgConn);
            c.Open();
            using var tx = c.BeginTransaction();
            new NpgsqlCommand("SELECT pg_advisory_xact_lock(1433)", c, tx).ExecuteNonQuery();
            new NpgsqlCommand(Bootstrap, c, tx).ExecuteNonQuery();
            tx.Commit();
            c.ReloadTypes(); // citext may be new to this data source
        }
        catch (Exception ex) { Console.Error.WriteLine("PostgreSQL is not usable (" + Session.PgConn + "): " + ex.Message); return 2; }

        if (args.Length > 0 && args[0] == "--script")
        {
            if (args.Length < 3) { Console.Error.WriteLine("usage: SqlServer --script <DB> <file.sql>"); return 2; }
            return Script(args[1], File.ReadAllText(args[2]));
        }
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, PostgreSQL: {Session.PgConn}");
        while (true)
        {
            var client = l.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(new TdsConn(client).Run) { IsBackground = true }.Start();
        }
    }

    class ConsoleSink : Sink
    {
        public int Batch;
        /// <summary>
        /// Every message is printed at level 16, whatever severity SQL Server would give the error.
        /// </summary>
        public override void Error(int num, string msg, string proc) =>
            Console.Error.WriteLine($"Msg {num}, Level 16, batch {Batch}{(proc != null ? ", procedure " + proc : "")}: {msg}");
    }

    static int Script(string db, string text)
    {
        var o = new ConsoleSink();
        using var s = new Session(o);
        try { if (s.FindDb(db) == null) s.CreateDb(db); s.Use(db); }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
        // Only a bare GO ends a batch; the sqlcmd form GO n, which repeats a batch n times, is not
        // matched and stays inside the batch text.
        foreach (var batch in Regex.Split(text, @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            o.Batch++;
            if (batch.Trim().Length > 0) s.Batch(batch);
        }
        return s.HadError ? 1 : 0;
    }
}
