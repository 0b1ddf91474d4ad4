// Test helper shared by both test projects: makes a set of test databases on the SQL Server
// stand-in (stubs/SqlServer, started by stubs/start-sqlserver.sh) from the schema in
// MilaVio/sql and the project's data.sql, and opens MilaVio behind the licence.
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

static class TestDb
{
    /// <summary>The stand-in's address: this machine unless MILAVIO_SQL_SERVER says otherwise.</summary>
    public static readonly string Server = Environment.GetEnvironmentVariable("MILAVIO_SQL_SERVER") ?? "127.0.0.1";
    static readonly object Gate = new object();
    static string Made;

    public static string Root
    {
        get
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "MilaVio.sln"))) d = d.Parent;
            return d.FullName;
        }
    }

    /// <summary>
    /// Drops and makes PREFIX_2025 (an older yearly database), PREFIX_2026 (the live one),
    /// PREFIX_HS and PREFIX_SG once per test run, then runs tests/base.sql and the project's data
    /// script (written with the prefix TST_) in PREFIX_2026.
    /// </summary>
    public static void Make(string Prefix, string DataFile)
    {
        lock (Gate)
        {
            if (Made == Prefix) return;
            string sql = Path.Combine(Root, "MilaVio", "sql");
            string[,] dbs = { { "_2025", "yearly.sql" }, { "_2026", "yearly.sql" }, { "_HS", "history.sql" }, { "_SG", "signature.sql" } };
            for (int i = 0; i < dbs.GetLength(0); i++)
            {
                Exec("master", "DROP DATABASE " + Prefix + dbs[i, 0], false);
                Exec("master", "CREATE DATABASE " + Prefix + dbs[i, 0], true);
                RunFile(Prefix + dbs[i, 0], Path.Combine(sql, dbs[i, 1]), Prefix);
            }
            RunFile(Prefix + "_2026", Path.Combine(Root, "tests", "base.sql"), Prefix);
            RunFile(Prefix + "_2026", DataFile, Prefix);
            Made = Prefix;
        }
    }

    static void RunFile(string Db, string File_Name, string Prefix)
    {
        string text = File.ReadAllText(File_Name).Replace("TST_", Prefix + "_");
        foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim() != "") Exec(Db, batch, true);
    }

    /// <summary>Runs SQL straight on the stand-in, beside the library, to set up or read back a test's data.</summary>
    public static void Exec(string Db, string Sql, bool Check = true)
    {
        using (var c = new SqlConnection(ConnectionString(Db)))
        {
            c.Open();
            try { new SqlCommand(Sql, c).ExecuteNonQuery(); }
            catch (SqlException) { if (Check) throw; }
        }
    }

    public static DataTable Query(string Db, string Sql)
    {
        var dt = new DataTable();
        using (var c = new SqlConnection(ConnectionString(Db)))
            new SqlDataAdapter(Sql, c).Fill(dt);
        return dt;
    }

    public static object Scalar(string Db, string Sql)
    {
        DataTable dt = Query(Db, Sql);
        return dt.Rows.Count > 0 ? dt.Rows[0][0] : null;
    }

    static string ConnectionString(string Db)
    {
        return string.Format("Data Source={0};Initial Catalog={1};User ID=test;password=test", Server, Db);
    }
}
