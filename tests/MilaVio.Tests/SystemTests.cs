using System;
using Xunit;
using MilaVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Opens MilaVio on the test databases behind the licence, as the tests' common start.</summary>
static class Lib
{
    public static Main Open(string Db = "TST_#", string User = "tester", int Verbos = 0)
    {
        TestDb.Make("TST", System.IO.Path.Combine(TestDb.Root, "tests", "MilaVio.Tests", "data.sql"));
        var m = new Main(Verbos);
        Assert.True(m.System.Internal_OpenConnection(TestDb.Server, ref Db, 35), m.System.LastError_Desc);
        if (User != null) Assert.True(m.System.Login(User, "pw", "WS1"));
        return m;
    }
}

public class SystemTests
{
    [Fact]
    public void OpenFinaDay_gives_three_groups()
    {
        var m = new Main();
        string code = m.Transaction.OpenFinaDay(5, 13, 12, 2026);
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", code);
    }

    [Fact]
    public void OpenConnection_to_a_server_that_does_not_answer_gives_101()
    {
        var m = new Main();
        string db = "TST_2026";
        Assert.False(m.System.OpenConnection("127.0.0.1,1", ref db, 35));
        Assert.Equal(101, m.System.LastError);
        Assert.Null(m.System.Session_Id);
    }

    [Fact]
    public void OpenConnection_on_newest_yearly_database_loads_branch_and_refuses_without_licence()
    {
        var m = Lib.Open(User: null);
        Assert.Equal("TST_2026", m.Data.Data_Current);
        Assert.Equal(5, m.System.Branch_Id);
        string db = "TST_#";
        var pub = new Main();
        Assert.False(pub.System.OpenConnection(TestDb.Server, ref db, 35));
        Assert.Equal("TST_2026", db);
        Assert.Equal(11, pub.System.LastError);
    }
}
