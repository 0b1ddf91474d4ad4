/*
 * Tests the remote command layer: request sealing and tag checks in ZajelLib, and the account and
 * transaction commands of cGlobal. Zj prepares a ZajelLib by setting its private fields through
 * reflection instead of calling Open, and builds a logged-in cStructer.Active. Both run against
 * the ZTS databases, which TestDb.Make creates once. Each command returns text that J passes
 * through modFunc.FinalResult and parses as JSON before the fields are checked. Many assertions
 * show what commands give when their reads and writes through Data come back empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using Xunit;
using Zajel;

/// <summary>Zajel behind the licence: a ZajelLib or an Active opened through Internal_OpenConnection.</summary>
static class Zj
{
    /// <summary>
    /// Selects the private instance members of ZajelLib read and set below.
    /// </summary>
    const BindingFlags Priv = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Db is passed by ref as "ZTS_#", and the name of the database actually opened comes back in
    /// it. The assertion shows LastError_Desc when the open fails.
    /// </summary>
    static MilaVio.Main Open(MilaVio.Main m, out string Db)
    {
        TestDb.Make("ZTS", Path.Combine(TestDb.Root, "tests", "Zajel.Tests", "data.sql"));
        Db = "ZTS_#";
        Assert.True(m.System.Internal_OpenConnection(TestDb.Server, ref Db, 35), m.System.LastError_Desc);
        return m;
    }

    /// <summary>A ZajelLib as Open leaves it when the licence passes: its Obrilio open, RMT_State 2.</summary>
    public static ZajelLib Lib()
    {
        var z = new ZajelLib();
        var t = typeof(ZajelLib);
        // The ZajelLib's own private Main is opened in place. The fields set next are then given
        // the database name that this open returned.
        Open((MilaVio.Main)t.GetField("Obrilio", Priv).GetValue(z), out string db);
        t.GetField("Obrilio_DB", Priv).SetValue(z, db);
        t.GetField("Obrilio_Server", Priv).SetValue(z, TestDb.Server);
        t.GetField("isOpen", Priv).SetValue(z, true);
        t.GetField("RMT_State", Priv).SetValue(z, 2);
        return z;
    }

    public static cStructer.Order_Details Check(ZajelLib z, string Tag)
    {
        // Calls the private Check_Order with false as its second argument. Through Invoke, an
        // exception inside it would surface wrapped in TargetInvocationException.
        return (cStructer.Order_Details)typeof(ZajelLib).GetMethod("Check_Order", Priv).Invoke(z, new object[] { Tag, false });
    }

    /// <summary>An order tag: yymmdd^bank^from^to^hq^app^user^name^order^MD5 of the rest.</summary>
    public static string Tag(int Bank = 1, int To = 5, string Name = "remote", string Order = null, string Md5 = null)
    {
        // Fixed parts: date 260615, from branch 6, hq 0, app 35, user 7. A new GUID is used for
        // each order unless one is given, so separate tags differ.
        string s = $"260615^{Bank}^6^{To}^0^35^7^{Name}^{Order ?? Guid.NewGuid().ToString("N")}";
        // The MD5 covers the joined fields without the final "^". Passing Md5 lets a test supply a
        // wrong value.
        return s + "^" + (Md5 ?? modFunc.MD5(s));
    }

    /// <summary>The Active that ZajelLib.Login builds: this branch's system user logged in.</summary>
    public static cStructer.Active Act(bool Hq = true, int Branch = 6)
    {
        // A separate Main opened the same way, then logged in as the branch system user.
        var m = Open(new MilaVio.Main(1), out _);
        Assert.True(m.System.Login("Msys001005", "ps005", "Msys001005"));
        return new cStructer.Active { Obrilio = m, UserId = 7, UserName = "remote", BranchId = Branch, Is_HQ = Hq, BusDate = m.System.Business_Date, Order = "o1", LastUse = DateTime.Now };
    }

    /// <summary>An answer as Send finishes it, parsed as JSON.</summary>
    public static Dictionary<string, object> J(string AddJ) => P(modFunc.FinalResult(AddJ, false));
    /// <summary>
    /// JavaScriptSerializer returns objects as Dictionary&lt;string, object&gt;, arrays as
    /// object[], and whole numbers as int. This is why the tests compare plain int literals such as
    /// 152.
    /// </summary>
    public static Dictionary<string, object> P(string Json) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Json);

    public static object[] Data(Dictionary<string, object> j) => (object[])j["data"];
    public static Dictionary<string, object> Row(object o) => (Dictionary<string, object>)o;
}

public class SendTests
{
    [Fact]
    public void Send_opens_sealed_requests_and_seals_the_answer_the_same_way()
    {
        var z = Zj.Lib();
        // An unknown command with a valid tag.
        string req = "{\"cmd\": \"no_such\", \"tag\": \"" + Zj.Tag() + "\"}";
        // A request sealed with Sec64 gets an answer marked "#~#".
        string a = z.Send(clsSecBase64.Sec64(req));
        Assert.StartsWith("#~#", a);
        var j = Zj.P(clsSecBase64.ReSec(a));
        // 152 is the error for an unknown command.
        Assert.Equal(152, j["error"]);
        Assert.Equal("ZTS_2026", j["db"]);
        string many = "";
        // A request with 120 extra fields is still parsed and reaches the same unknown-command
        // error.
        for (int i = 0; i < 120; i++) many += $", \"f{i}\": \"{i}\"";
        Assert.Equal(152, Zj.P(z.Send("{\"cmd\": \"no_such\"" + many + ", \"tag\": \"" + Zj.Tag() + "\"}"))["error"]);
        // #^#: a tag for another branch gives 161, which only a parsed request reaches.
        a = z.Send(clsSecBase64.Sec5000("{\"cmd\": \"account_info\", \"tag\": \"" + Zj.Tag(To: 6) + "\"}"));
        // A request sealed with Sec5000 gets an answer marked "#^#".
        Assert.StartsWith("#^#", a);
        j = Zj.P(clsSecBase64.ReSec(a));
        Assert.Equal(161, j["error"]);
        Assert.Equal("خطأ تزامن فرع", j["error_desc"]);
        // ReSec restores non-ASCII text sealed with Sec5000.
        Assert.Equal("شركة الـنور as", clsSecBase64.ReSec(clsSecBase64.Sec5000("شركة الـنور as")));
    }

    [Fact]
    public void Check_Order_refuses_bad_tags_and_lets_a_replay_pass_without_the_advance_password()
    {
        var z = Zj.Lib();
        // A wrong MD5 and an empty name both give 163.
        Assert.Equal(163, Zj.Check(z, Zj.Tag(Md5: "0123")).Error);
        Assert.Equal(163, Zj.Check(z, Zj.Tag(Name: "")).Error);
        // A tag addressed to branch 6 gives 161.
        Assert.Equal(161, Zj.Check(z, Zj.Tag(To: 6)).Error);
        // Another bank gives 162, and the order is marked invalid with no user set.
        var bank = Zj.Check(z, Zj.Tag(Bank: 2));
        Assert.Equal(162, bank.Error);
        Assert.False(bank.Is_Valid);
        Assert.Equal(0, bank.UserId);

        // A sealed tag is accepted by Check_Order as well.
        string tag = clsSecBase64.Sec64(Zj.Tag(Order: "ord-1"));
        var o = Zj.Check(z, tag);
        Assert.True(o.Is_Valid);
        // The yymmdd field 260615 becomes the business date.
        Assert.Equal(new DateTime(2026, 6, 15), o.BusDate);
        Assert.Equal(6, o.Br_From);
        Assert.Equal("ord-1", o.Order);
        // The replay check reads and writes RMT_Orders through Data, which the refused advance
        // password leaves empty: the same tag passes again and nothing is recorded.
        Assert.True(Zj.Check(z, tag).Is_Valid);
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM RMT_Orders")));
    }
}

public class AccountCommandTests
{
    /// <summary>
    /// One cGlobal is shared by every test in this class.
    /// </summary>
    static readonly cGlobal G = new cGlobal();

    [Fact]
    public void Account_info_checks_the_account_and_gets_no_fields_without_the_advance_password()
    {
        var act = Zj.Act();
        // Account 1002 passes the check, but no acc_name field comes back.
        var j = Zj.J(G.Account.Account_Info(act, 1002));
        Assert.Equal(0, j["error"]);
        Assert.False(j.ContainsKey("acc_name"));
        // Account 0 gives 190.
        Assert.Equal(190, Zj.J(G.Account.Account_Info(act, 0))["error"]);
        // CheckAcc reads MA_SC39 through Data as well, so a non-HQ Active is refused every account.
        Assert.Equal(192, Zj.J(G.Account.Account_Info(Zj.Act(Hq: false), 1002))["error"]);
    }

    [Fact]
    public void Account_statement_pages_the_history()
    {
        var act = Zj.Act();
        // RowsCount is a static page size, so 2 rows per page holds for every later call in the
        // process.
        modFunc.RowsCount = 2;
        // 4 rows at 2 per page give 2 pages, and page 2 holds rows 3 and 4.
        var j = Zj.J(G.Account.Account_Statement(act, 1002, new DateTime(2026, 6, 1), 2));
        Assert.Equal(0, j["error"]);
        Assert.Equal(2, j["page"]);
        Assert.Equal(4, j["total_rows"]);
        Assert.Equal(2, j["total_pages"]);
        var rows = Zj.Data(j);
        Assert.Equal(2, rows.Length);
        Assert.Equal(3, Zj.Row(rows[0])["tr"]);
        Assert.Equal("2026/06/12", Zj.Row(rows[0])["date"]);
        Assert.Equal(2000, Zj.Row(rows[0])["amount"]);
        Assert.Contains("salary", (string)Zj.Row(rows[0])["desc"]);
        Assert.Equal(-1000, Zj.Row(rows[1])["amount"]);
        // A page past the end gives the last page. Page 1 has the opening balance first; its head,
        // the account's fields, is read through Data and is empty here, so it is read as text.
        Assert.Equal(2, Zj.J(G.Account.Account_Statement(act, 1002, new DateTime(2026, 6, 1), 9))["page"]);
        // Page 1 is kept as raw text without FinalResult, so it is matched in its ♪ and ✓ marked
        // form.
        string p1 = G.Account.Account_Statement(act, 1002, new DateTime(2026, 6, 1), 1);
        Assert.Contains("♪tr♪ : 0,✓  ♪date♪ : ♪♪,✓  ♪code♪ : 44", p1);
        Assert.Contains("♪amount♪ : 50000", p1);
        // A non-HQ Active gets 192 here too.
        Assert.Equal(192, Zj.J(G.Account.Account_Statement(Zj.Act(Hq: false), 1002, new DateTime(2026, 6, 1)))["error"]);
    }

    [Fact]
    public void Get_sign_sends_the_signature_as_a_jpeg_at_most_640_wide()
    {
        var act = Zj.Act();
        byte[] png;
        // An 800 by 200 white image, saved as PNG bytes.
        using (var b = new Bitmap(800, 200))
        using (var ms = new MemoryStream())
        {
            using (var g = Graphics.FromImage(b)) g.Clear(Color.White);
            b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            png = ms.ToArray();
        }
        // The bytes are written into ZTS_SG as a hex literal.
        TestDb.Exec("ZTS_SG", "INSERT INTO ECS_Signature(SG_AccId, SG_Active, SG_Image1) VALUES (1002, 1, 0x" + BitConverter.ToString(png).Replace("-", "") + ")");
        var j = Zj.J(G.Account.Get_Sign(act, 1002, 20));
        Assert.Equal(0, j["error"]);
        Assert.Equal("1002", j["acc_num"]);
        byte[] jpg = Convert.FromBase64String((string)j["sign"]);
        // JPEG data begins with FF D8.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpg[0], jpg[1] });
        // The 800-wide image comes back shrunk to 640.
        using (var img = Image.FromStream(new MemoryStream(jpg))) Assert.Equal(640, img.Width);
        // 1003 has no signature and gives 194.
        Assert.Equal(194, Zj.J(G.Account.Get_Sign(act, 1003, 20))["error"]);
    }

    [Fact]
    public void Update_zajel_and_iso_commands_write_the_account()
    {
        var act = Zj.Act();
        Assert.Equal(0, Zj.J(G.Account.Update_Zajel(act, 1003, "0912345678", "Z77", "0100000000", "b@x.ly", "21", "tlx"))["error"]);
        var r = TestDb.Query("ZTS_2026", "SELECT Ma_Mobile, Ma_Email, Ma_Fax, Ma_Telex, MA_Zajel_Id, MA_Zajel_Attrib FROM ECS_Master INNER JOIN ECS_Master_SC ON MS_AccId = Ma_AccId WHERE Ma_AccId = 1003").Rows[0];
        // The returned order is Mobile, Email, Fax, Telex, then Zajel id and attributes.
        Assert.Equal(new object[] { "0912345678", "b@x.ly", "21", "tlx", "Z77", "0100000000" }, r.ItemArray);
        // Account 0 gives 190.
        Assert.Equal(190, Zj.J(G.Account.Update_Zajel(act, 0, "", "", "", "", "", ""))["error"]);

        Assert.Equal(0, Zj.J(G.Account.Update_Iso_info(act, 1003, "4000123", true))["error"]);
        // The second call sets the state to 0, yet the card number stays "4000123", so an empty
        // number does not overwrite it.
        Assert.Equal(0, Zj.J(G.Account.Update_Iso_info(act, 1003, "", false))["error"]);
        r = TestDb.Query("ZTS_2026", "SELECT MA_ISO_Card_Num, MA_ISO_Card_state FROM ECS_Master_SC WHERE MS_AccId = 1003").Rows[0];
        Assert.Equal("4000123", r[0]);
        Assert.Equal(0, Convert.ToInt32(r[1]));
        Assert.Equal(190, Zj.J(G.Account.Update_Iso_info(act, 0, "1", true))["error"]);

        // Each account number in the group string is followed by "_". Two numbers give two
        // accounts set to state 1.
        Assert.Equal(0, Zj.J(G.Account.update_iso_group(act, "001005000000001003_001005000000001002_", 1))["error"]);
        Assert.Equal(2, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM ECS_Master_SC WHERE MA_ISO_Card_state = 1")));
        Assert.Equal(190, Zj.J(G.Account.update_iso_group(act, "", 1))["error"]);
        Assert.Equal(200, Zj.J(G.Account.update_iso_group(act, "001005000000001003", 0))["error"]);   // no '_': no account
    }

    [Fact]
    public void Get_last_trans_lists_the_newest_movements_oldest_first()
    {
        var act = Zj.Act();
        // Flag 0 with count 2 gives the newest two movements of 1002, oldest first.
        var j = Zj.J(G.Account.GetLast_Trans(act, 1002, 0, 2, 0));
        Assert.Equal(2, j["total_rows"]);
        var d = Zj.Data(j);
        Assert.Equal("2026/06/12", Zj.Row(d[0])["date"]);
        // The statement's 2000 and -1000 come back here as 2 and -1.
        Assert.Equal(2m, Convert.ToDecimal(Zj.Row(d[0])["amount"]));
        Assert.Equal(-1m, Convert.ToDecimal(Zj.Row(d[1])["amount"]));
        // Flag -1 asks for three debits, but only two exist.
        d = Zj.Data(Zj.J(G.Account.GetLast_Trans(act, 1002, -1, 3, 0)));
        Assert.Equal(new[] { -3m, -1m }, new[] { Convert.ToDecimal(Zj.Row(d[0])["amount"]), Convert.ToDecimal(Zj.Row(d[1])["amount"]) });
        // An account with no movements answers error 0 and zero rows.
        j = Zj.J(G.Account.GetLast_Trans(act, 1003, 0, 3, 0));
        Assert.Equal(0, j["error"]);
        Assert.Equal(0, j["total_rows"]);
        Assert.Equal(190, Zj.J(G.Account.GetLast_Trans(act, 0))["error"]);
    }

    [Fact]
    public void Get_transacion_for_sms_gives_each_movement_with_its_balance()
    {
        var act = Zj.Act();
        // From movement 2 onward, 1002 has movements 3 and 4.
        var j = Zj.J(G.Account.Get_Transacion_for_SMS(act, 2, 1002));
        Assert.Equal(2, j["count"]);
        var a = (object[])j["array"];
        Assert.Equal(new object[] { 3, 1002, 10, 2000, 49000 }, Pick(Zj.Row(a[0])));
        // The balance after movement 4 is 49000 - 1000 = 48000.
        Assert.Equal(new object[] { 4, 1002, 20, -1000, 48000 }, Pick(Zj.Row(a[1])));
        Assert.Equal(0, Zj.J(G.Account.Get_Transacion_for_SMS(act, 0, 1003))["count"]);
    }

    /// <summary>
    /// "balancd" is read as the answer spells it.
    /// </summary>
    static object[] Pick(Dictionary<string, object> r) => new[] { r["tr"], r["acc_id"], r["code"], r["amount"], r["balancd"] };
}

public class TransactionCommandTests
{
    static readonly cGlobal G = new cGlobal();

    /// <summary>
    /// Fixed fields are currency 434, remote kaid 77 and token tok-9. Items adds lines as numbered
    /// acc_num_N, amount_N and group_N fields.
    /// </summary>
    static string Kaid(string Items) => "{\"cmd\": \"add_kaid\", \"tag\": \"t\", \"ccy\": \"434\", \"r_kaid\": \"77\", \"r_kaid_order\": \"tok-9\"" + Items + "}";

    [Fact]
    public void Add_kaid_posts_each_group_and_holds_the_credits()
    {
        var act = Zj.Act();
        // Group 1 debits %IN% by 5000 and credits 3000 and 2000. Group 2 moves 1000. All three
        // credits are held.
        string body = Kaid(", \"acc_num_1\": \"%IN%\", \"amount_1\": \"-5000\", \"group_1\": \"1\", \"desc_1\": \"w\"" +
            ", \"acc_num_2\": \"2001\", \"amount_2\": \"3000\", \"group_2\": \"1\", \"desc_2\": \"c1\"" +
            ", \"acc_num_3\": \"5.2002\", \"amount_3\": \"2000\", \"group_3\": \"1\", \"desc_3\": \"c2\"" +
            ", \"acc_num_4\": \"%IN%\", \"amount_4\": \"-1000\", \"group_4\": \"2\"" +
            ", \"acc_num_5\": \"2001\", \"amount_5\": \"1000\", \"group_5\": \"2\", \"desc_5\": \"c3\"");
        var j = Zj.J(G.Transaction.Add_Kaid(act, body));
        Assert.Equal(0, j["error"]);
        // One hold is placed for each of the three credit lines.
        Assert.Equal(3, j["res_count"]);
        string[] k = ((string)j["kaid_list"]).Split('|');
        Assert.Equal(2, k.Length);
        // Every line of the first group carries the r_kaid value 77.
        Assert.Equal(3, Convert.ToInt32(TestDb.Scalar("ZTS_2026", $"SELECT COUNT(*) FROM ECS_Transaction_Group WHERE TG_Id = {k[0]} AND TG_Rmt_Tr_Id = 77")));
        // %IN% posts to 6001 on branch 6: -5000 + -1000 = -6000.
        Assert.Equal(-6000L, TestDb.Scalar("ZTS_2026", "SELECT SUM(TR_Amount) FROM ECS_Transaction WHERE TR_AccId = 6001 AND TR_Branch = 6"));
        var res = TestDb.Query("ZTS_2026", "SELECT RB_AccId, RB_Amount, RB_ResReas, RB_Desc FROM ECS_Res_Balance WHERE RB_AccId IN (2001, 2002) ORDER BY RB_Id");
        Assert.Equal(3, res.Rows.Count);
        // "5.2002" reaches account 2002. Its hold has reason -3 and the line description with a
        // branch suffix added.
        Assert.Equal(new object[] { 2002L, 2000L, -3, "c2 - من فرع 6" }, res.Rows[1].ItemArray);
        // TG_token and RMT_Res_Kaid are written through Data: refused without the advance password.
        Assert.Equal(DBNull.Value, TestDb.Scalar("ZTS_2026", $"SELECT MAX(TG_token) FROM ECS_Transaction_Group WHERE TG_Id = {k[0]}"));
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM RMT_Res_Kaid WHERE token = N'tok-9'")));

        // Group 2 listed before group 1: both groups are posted.
        j = Zj.J(G.Transaction.Add_Kaid(act, Kaid(", \"acc_num_1\": \"%IN%\", \"amount_1\": \"-70\", \"group_1\": \"2\", \"acc_num_2\": \"2001\", \"amount_2\": \"70\", \"group_2\": \"2\"" +
            ", \"acc_num_3\": \"%IN%\", \"amount_3\": \"-60\", \"group_3\": \"1\", \"acc_num_4\": \"2001\", \"amount_4\": \"60\", \"group_4\": \"1\"")));
        // Groups listed out of order still produce two vouchers.
        Assert.Equal(2, ((string)j["kaid_list"]).Split('|').Length);
        // One row for each group's credit to 2001.
        Assert.Equal(2, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM ECS_Transaction WHERE TR_AccId = 2001 AND TR_Amount IN (60, 70)")));
    }

    [Fact]
    public void Add_kaid_refuses_unknown_accounts_and_rolls_back_every_group_on_a_failure()
    {
        var act = Zj.Act();
        // %OUT% is not known here and gives 190.
        var j = Zj.J(G.Transaction.Add_Kaid(act, Kaid(", \"acc_num_1\": \"%OUT%\", \"amount_1\": \"-10\", \"group_1\": \"1\", \"acc_num_2\": \"2002\", \"amount_2\": \"10\", \"group_2\": \"1\"")));
        Assert.Equal(190, j["error"]);
        // Group 1 balances, but group 2 is -20 against 10.
        j = Zj.J(G.Transaction.Add_Kaid(act, Kaid(", \"acc_num_1\": \"1001\", \"amount_1\": \"-10\", \"group_1\": \"1\", \"acc_num_2\": \"2003\", \"amount_2\": \"10\", \"group_2\": \"1\"" +
            ", \"acc_num_3\": \"1001\", \"amount_3\": \"-20\", \"group_3\": \"2\", \"acc_num_4\": \"2003\", \"amount_4\": \"10\", \"group_4\": \"2\"")));
        // The imbalance of group 2 fails the whole call with 9209.
        Assert.Equal(9209, j["error"]);
        // No row for 2003 remains, so group 1 was rolled back as well.
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM ECS_Transaction WHERE TR_AccId = 2003")));
    }

    [Fact]
    public void Add_kaid_needs_the_business_date_remote_state_and_no_end_of_day()
    {
        var act = Zj.Act();
        string body = Kaid(", \"acc_num_1\": \"1001\", \"amount_1\": \"-10\", \"group_1\": \"1\", \"acc_num_2\": \"1003\", \"amount_2\": \"10\", \"group_2\": \"1\"");
        var old = act;
        old.BusDate = act.BusDate.AddDays(-1);
        // A business date one day behind gives 144.
        Assert.Equal(144, Zj.J(G.Transaction.Add_Kaid(old, body))["error"]);
        try
        {
            // Setting RMT_RemoteActive to '1' gives 146.
            TestDb.Exec("ZTS_2026", "UPDATE ECS_System_Values SET SV_Value = '1' WHERE SV_Name = 'RMT_RemoteActive'");
            Assert.Equal(146, Zj.J(G.Transaction.Add_Kaid(act, body))["error"]);
            TestDb.Exec("ZTS_2026", "UPDATE ECS_System_Values SET SV_Value = '1' WHERE SV_Name = 'Mode_EOD_State'");
            // With both values set, 145 comes back, so the end-of-day check is met before the
            // remote state.
            Assert.Equal(145, Zj.J(G.Transaction.Add_Kaid(act, body))["error"]);
        }
        finally
        {
            // Restoring the values in finally keeps later tests from seeing a closed system even
            // if an assertion fails.
            TestDb.Exec("ZTS_2026", "UPDATE ECS_System_Values SET SV_Value = '2' WHERE SV_Name = 'RMT_RemoteActive'");
            TestDb.Exec("ZTS_2026", "UPDATE ECS_System_Values SET SV_Value = '0' WHERE SV_Name = 'Mode_EOD_State'");
        }
        // None of the refused calls posted a line to 1003.
        Assert.Equal(0, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM ECS_Transaction WHERE TR_AccId = 1003")));
    }

    [Fact]
    public void Delete_kaid_and_releas_res_find_no_token_without_the_advance_password()
    {
        var act = Zj.Act();
        // Both the test mode 1 and the real mode 0 find no token.
        foreach (int test in new[] { 1, 0 })
        {
            var j = Zj.J(G.Transaction.DeleteKaid(act, "tok-del", test));
            Assert.Equal(198, j["error"]);
            // The description comes from the shared error list for 198.
            Assert.Equal(G.SysErrorLst[198], j["error_desc"]);
        }
        // Group 900 still points at transaction 2, so nothing was deleted.
        Assert.Equal(2L, TestDb.Scalar("ZTS_2026", "SELECT TG_TrId FROM ECS_Transaction_Group WHERE TG_Id = 900"));
        // Releasing hold res-1 gives 196.
        Assert.Equal(196, Zj.J(G.Transaction.ReleaseRes(act, "res-1"))["error"]);
        // The hold is still there after the refused release.
        Assert.Equal(1, Convert.ToInt32(TestDb.Scalar("ZTS_2026", "SELECT COUNT(*) FROM ECS_Res_Balance WHERE RB_Desc = N'res-1 hold'")));
    }

    [Fact]
    public void Run_sql_answers_an_empty_page_without_the_advance_password()
    {
        var act = Zj.Act();
        // A select, a delete and an empty statement all get an empty first page with error 0.
        foreach (string sql in new[] { "SELECT Ma_AcNum FROM ECS_Master", "DELETE FROM ECS_Master_Names", "" })
        {
            var j = Zj.J(G.ObrilioFunc.RunSQL(act, sql, 1));
            Assert.Equal(0, j["error"]);
            Assert.Equal(0, j["total_rows"]);
            Assert.Empty(Zj.Data(j));
        }
    }
}
