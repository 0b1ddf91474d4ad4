/*
 * Runs the built server executable under mono as a child process against a freshly made test
 * database and checks its HTTP answers. Start launches it on a free loopback port and returns only
 * once it has printed two lines. Call then sends requests, and the test kills the process in its
 * finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    /// <summary>Starts Zajel.exe under Mono on a free port, as the README's start command does.</summary>
    static Process Start(out int Port, string Db)
    {
        // Binding to port 0 lets the OS pick a free port, and the listener is stopped so the child
        // can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zajel.exe");
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" port={Port} db={Db} server={TestDb.Server}") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        psi.EnvironmentVariables["Temp"] = Path.GetTempPath();
        var p = Process.Start(psi);
        // Blocks until two lines of standard output arrive, so no request is sent before the child
        // has printed them.
        p.StandardOutput.ReadLine();
        p.StandardOutput.ReadLine();
        return p;
    }

    static string Call(int Port, string Body = null)
    {
        using (var w = new WebClient())
        {
            w.Encoding = System.Text.Encoding.UTF8;
            // A null body sends a GET for the page, and any other body is posted as the request
            // text.
            return Body == null ? w.DownloadString($"http://127.0.0.1:{Port}/") : w.UploadString($"http://127.0.0.1:{Port}/", Body);
        }
    }

    [Fact]
    public void Program_answers_page_ping_and_refuses_commands_without_licence()
    {
        TestDb.Make("ZTS", Path.Combine(TestDb.Root, "tests", "Zajel.Tests", "data.sql"));
        var p = Start(out int port, "ZTS_#");
        try
        {
            Assert.Contains("Zajel Rest API", Call(port));
            Assert.Equal("\"pong\"", Call(port, "ping"));
            // The refused licence leaves the library closed: the ping command tries to open it
            // again and fails, and a command is answered 141 without running.
            Assert.Equal("\"result\" = \"no_ping\"", Call(port, "{\"cmd\": \"ping\"}"));
            string r = Call(port, "{\"cmd\": \"account_info\", \"acc_num\": \"1002\"}");
            Assert.Contains("\"error\" : 141", r);
            Assert.Contains("\"db\" : \"ZTS_2026\"", r);
            Assert.Contains("\"error\" : 141", Call(port, "{\"cmd\": \"open\"}"));
        }
        catch (Exception e) { throw new Exception(p.HasExited ? p.StandardError.ReadToEnd() : e.ToString(), e); }
        finally { if (!p.HasExited) p.Kill(); }
    }
}
