/*
 * Opens the library on the test databases and checks connection, licence, login and the system
 * values loaded with them. Lib.Open runs TestDb.Make on data.sql, connects through
 * Internal_OpenConnection, and logs in unless User is null; the public OpenConnection, by
 * contrast, refuses for lack of a licence. 'TST_#' asks for the newest yearly database, and its
 * resolved name comes back through the ref argument. Glb reads Main's private p_Glb field by
 * reflection, so tests can check variables the public members do not show.
 */
using System;
using Xunit;
using MilaVio;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Opens MilaVio on the test databases behind the licence, as the tests' common start.</summary>
static class Lib
{
    /// <summary>
    /// Each call creates a new Main. If the connection fails, the assertion message carries
    /// LastError_Desc.
    /// </summary>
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
    public void OpenConnection_to_a_server_that_does_not_answer_gives_101()
    {
        var m = new Main();
        string db = "TST_2026";
        // Port 1 on the local host does not answer, which gives error 101 and no session.
        Assert.False(m.System.OpenConnection("127.0.0.1,1", ref db, 35));
        Assert.Equal(101, m.System.LastError);
        Assert.Null(m.System.Session_Id);
    }

    /// <summary>The Main's shared clsGlobal (private in Main), as a caller of the library can reach it.</summary>
    internal static clsGlobal Glb(Main m) =>
        (clsGlobal)typeof(Main).GetField("p_Glb", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m);

    [Fact]
    public void OpenConnection_on_newest_yearly_database_loads_branch_and_refuses_without_licence()
    {
        var m = Lib.Open(User: null);
        Assert.Equal("TST_2026", m.Data.Data_Current);
        Assert.Equal("TST_2026", m.Data.Data_Live);
        Assert.Equal("TST_2025", m.Data.Data_Prev);
        Assert.Equal("TST_HS", m.Data.Data_HS);
        Assert.Equal("TST_SG", m.Data.Data_SG);
        // Databases row 0 is a header of column names, so the count of 4 leaves it out.
        Assert.Equal(4, m.Data.Databases_Count);
        string[] names = { "Databases", "TST_2025", "TST_2026", "TST_HS", "TST_SG" }, flags = { "Flag", "DB", "DB", "HS", "SG" };
        for (int i = 0; i <= 4; i++) { Assert.Equal(names[i], m.Data.Databases(i, 0)); Assert.Equal(flags[i], m.Data.Databases(i, 1)); }
        Assert.Equal(5, m.System.Branch_Id);
        Assert.Equal(1, m.System.Bank_Id);
        Assert.Equal(new DateTime(2026, 6, 15), m.System.Business_Date);
        // Values set during connection: the live flag, credit code 10, debit code 20, the default
        // currency's power and symbol, and the application id passed in.
        var v = Glb(m).Vars;
        Assert.True(v.p_Live);
        Assert.Equal(10, v.p_Tr_Credit);
        Assert.Equal(20, v.p_Tr_Debit);
        Assert.Equal(1000, v.p_DefCurrency_Power);
        Assert.Equal("LD", v.p_DefCurrency_Symbol);
        Assert.Equal(35, v.p_App_Id);
        Assert.NotNull(m.System.Session_Id);

        string db = "TST_#";
        var pub = new Main();
        // The public OpenConnection still resolves 'TST_#' to TST_2026 through the ref argument.
        // It then refuses with 11 for lack of a licence and leaves the connection closed.
        Assert.False(pub.System.OpenConnection(TestDb.Server, ref db, 35));
        Assert.Equal("TST_2026", db);
        Assert.Equal(11, pub.System.LastError);
        Assert.Equal("لا يوجد ترخيص لعمل منظومة الميزان المصرفية على هذا الفرع", pub.System.LastError_Desc);
        Assert.Null(pub.System.Session_Id);
        Assert.Equal(System.Data.ConnectionState.Closed, Glb(pub).Vars.p_Conn.State);
    }

    [Fact]
    public void Get_Lic_of_the_shared_global_refuses()
    {
        var m = Lib.Open(User: null);
        Assert.False(Glb(m).Get_Lic());
    }

    [Fact]
    public void OpenConnection_on_an_older_yearly_database_is_not_live()
    {
        // An older yearly database becomes current but not live, and Data_Live still names
        // TST_2026.
        var m = Lib.Open("TST_2025", User: null);
        Assert.Equal("TST_2025", m.Data.Data_Current);
        Assert.Equal("TST_2026", m.Data.Data_Live);
        Assert.False(Glb(m).Vars.p_Live);
    }

    [Fact]
    public void Login_checks_user_and_password()
    {
        var m = Lib.Open(User: null);
        // A failed login leaves the user id at 0. On success the workstation passed in is stored.
        Assert.False(m.System.Login("tester", "wrong", "WS1"));
        Assert.Equal(0, Glb(m).Vars.p_Current_User_Id);
        Assert.False(m.System.Login("nobody", "pw", "WS1"));
        Assert.True(m.System.Login("tester", "pw", "WS7"));
        var v = Glb(m).Vars;
        Assert.Equal(1, v.p_Current_User_Id);
        Assert.Equal("Tester", v.p_Current_User_Name);
        Assert.Equal(100000000, v.p_Current_User_CLimit);
        Assert.Equal(1999, v.p_Current_User_AccId);
        Assert.Equal("WS7", v.p_WS_Id);
    }

    [Fact]
    public void System_values_and_branch_facts()
    {
        var m = Lib.Open();
        Assert.Equal("Test Branch", m.System.SystemValue_Get("Sys_Branch_Name"));
        Assert.Equal("", m.System.SystemValue_Get("No_Such_Value"));
        // The second argument selects the branch: branches 5 and 6 give different values, and a
        // name missing for branch 6 gives an empty string.
        Assert.Equal("9001", m.System.RMT_SystemValue_Get("RMT_ACC_WST_In", 5));
        Assert.Equal("6001", m.System.RMT_SystemValue_Get("RMT_ACC_WST_In", 6));
        Assert.Equal("", m.System.RMT_SystemValue_Get("RMT_ACC_WST_Out", 6));
        Assert.Equal(1, m.System.Bank_Id);
        Assert.Equal(5, m.System.Branch_Id);
        Assert.Equal("مصرف التجربة", m.System.Bank_Name);
        Assert.Equal("Test Branch", m.System.Branch_Name);
        Assert.Equal("Main", m.System.Branch_Type);
        Assert.Equal(2, m.System.Branch_ClearanceZone);
        Assert.Equal(434, m.System.DefCurrency);
        Assert.Equal("1.0.0.0", m.System.Version);
        Assert.Equal(new DateTime(2026, 6, 15), m.System.Business_Date);
        // Server time is only checked to be within two minutes of the local clock.
        Assert.InRange(m.System.Get_ServerDateTime(), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(2));
    }
}
