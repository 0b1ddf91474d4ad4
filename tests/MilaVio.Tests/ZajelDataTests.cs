/*
 * Checks Account.Zajel: the codes, id, password and attributes it keeps in ECS_Master_SC, the
 * lookup of accounts by mobile number, and the movement lists it builds for messages. Results are
 * compared with rows read directly from TST_2026. SetCodes rewrites the stored codes and their
 * time so a test can put them inside or outside the five-minute window.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using MilaVio;

/// <summary>Account.Zajel: the customer data that Zajel reads and writes (accounts 2001, 2002, 2010-2012).</summary>
public class ZajelDataTests
{
    /// <summary>
    /// Col and AccId are pasted into the SQL. Convert.ToString turns a null result, which comes
    /// back when there is no row, into "".
    /// </summary>
    static string Sc(string Col, long AccId) =>
        Convert.ToString(TestDb.Scalar("TST_2026", "SELECT " + Col + " FROM ECS_Master_SC WHERE MS_AccId = " + AccId));

    /// <summary>
    /// Stores all-zero codes that the generator never produces, stamped with the SQL time
    /// expression Time. Getting a zero code back therefore means the stored code was reused.
    /// </summary>
    static void SetCodes(string Time) =>
        TestDb.Exec("TST_2026", "UPDATE ECS_Master_SC SET MA_Zajel_Code = N'0000', MA_Zajel_web_id = N'000000', MA_Zajel_Code_Time = " + Time + " WHERE MS_AccId = 2010");

    [Fact]
    public void Sms_and_web_codes_are_kept_five_minutes_and_new_when_asked()
    {
        var z = Lib.Open().Account.Zajel;
        string code = z.Get_Random_SMS_Code(2010);
        // Four digits, the first of them 1-9.
        Assert.Matches(@"^[1-9]\d{3}$", code);
        Assert.Equal(code, Sc("MA_Zajel_Code", 2010));
        // A second call inside the window returns the stored code unchanged.
        Assert.Equal(code, z.Get_Random_SMS_Code(2010));
        Assert.Matches(@"^[1-9]\d{5}$", z.Get_Random_Web_Code(2010));
        Assert.Equal("", z.Get_Random_SMS_Code(2999)); // no Zajel row

        // '0000' is never drawn (each group of four starts with 1-9), so a change shows a new code
        SetCodes("DATEADD(minute, -4, GETDATE())");
        // At four minutes old, the stored codes are still within the window and are returned as
        // they are.
        Assert.Equal("0000", z.Get_Random_SMS_Code(2010));
        Assert.Equal("000000", z.Get_Random_Web_Code(2010));
        // Passing true draws a new code even inside the window.
        Assert.Matches(@"^[1-9]\d{3}$", z.Get_Random_SMS_Code(2010, true));
        // A web code of length 8 is made of two groups of four, each starting with 1-9.
        string web = z.Get_Random_Web_Code(2010, true, 8);
        Assert.Matches(@"^[1-9]\d{3}[1-9]\d{3}$", web);
        Assert.Equal(web, Sc("MA_Zajel_web_id", 2010));

        // At ten minutes old, the code is past the window and a new one is drawn.
        SetCodes("DATEADD(minute, -10, GETDATE())");
        Assert.NotEqual("0000", z.Get_Random_SMS_Code(2010));
        // The codes are reset here because the previous call stored a freshly drawn SMS code.
        SetCodes("DATEADD(minute, -10, GETDATE())");
        Assert.NotEqual("000000", z.Get_Random_Web_Code(2010));
    }

    [Fact]
    public void Account_from_mobile_and_Zajel_id()
    {
        var z = Lib.Open().Account.Zajel;
        // The mobile number together with the Zajel id matches two accounts.
        DataTable dt = z.Get_Acc_From_Mobile("0912345678", "7788");
        Assert.Equal(new long[] { 2001, 2002 }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["Ma_AccId"])).OrderBy(x => x));
        DataRow r1 = dt.Rows.Cast<DataRow>().First(r => Convert.ToInt64(r["Ma_AccId"]) == 2001);
        Assert.Equal(("2001", "123456", "101"), (r1["Ma_AcNum"].ToString(), r1["MA_Zajel_Pass"].ToString(), r1["MA_Zajel_Attrib"].ToString()));
        // The +218 form of the same number finds the same two accounts.
        Assert.Equal(2, z.Get_Acc_From_Mobile("+218912345678", "7788").Rows.Count);
        // An id containing a quote simply matches nothing.
        Assert.Equal(0, z.Get_Acc_From_Mobile("0912345678", "77'88").Rows.Count);
        Assert.Equal(0, z.Get_Acc_From_Mobile("0920000000", "7788").Rows.Count);
    }

    [Fact]
    public void Attributes_id_and_password()
    {
        var z = Lib.Open().Account.Zajel;
        // Attributes come back as ten characters.
        Assert.Equal("1010000000", z.Get_Attrib(2001));
        Assert.Equal("", z.Get_Attrib(2999));
        // "11" is stored padded with zeros to ten characters.
        Assert.Equal("1100000000", z.Get_Attrib(2011, "11"));
        Assert.Equal("1100000000", Sc("MA_Zajel_Attrib", 2011));
        // Set_Attrib pads the same way: "0101" becomes "0101000000".
        z.Set_Attrib(2011, "0101");
        Assert.Equal("0101000000", z.Get_Attrib(2011));

        Assert.Equal("7788", z.Get_Id(2001));
        string id = z.Get_Id(2011); // none yet: one is made
        Assert.Matches(@"^[1-9]\d{3}$", id);
        Assert.Equal(id, z.Get_Id(2011));
        // Passing true replaces the id, and the new one is stored.
        id = z.Get_Id(2011, true);
        Assert.Equal(id, Sc("MA_Zajel_Id", 2011));

        Assert.Equal("123456", z.Get_Password(2001));
        string pw = z.Get_Password(2011); // none yet: one is made
        // The generated password is a group of four digits and then two more, each group starting
        // with 1-9.
        Assert.Matches(@"^[1-9]\d{3}[1-9]\d$", pw);
        Assert.Equal(pw, z.Get_Password(2011));
        // A value containing a quote is stored and read back exactly.
        Assert.Equal("o'k pw", z.Set_Password(2011, "o'k pw"));
        Assert.Equal("o'k pw", z.Get_Password(2011));
        // With no value given, a six-digit password is made and stored.
        pw = z.Set_Password(2011);
        Assert.Matches(@"^\d{6}$", pw);
        Assert.Equal(pw, Sc("MA_Zajel_Pass", 2011));
    }

    [Fact]
    public void Transactions_for_SMS_carry_the_balance_after_each_row()
    {
        var z = Lib.Open().Account.Zajel;
        // Starting from 0 lists every movement of 2001, with the internal flg column removed.
        DataTable dt = z.Get_Transacion_for_SMS(0, 2001);
        Assert.False(dt.Columns.Contains("flg"));
        Assert.Equal(new long[] { 70000, 50000, -20000, 5000, 1000 }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["Amount"])));
        // Running balance: 70000, 70000+50000=120000, 120000-20000=100000, 100000+5000=105000,
        // 105000+1000=106000.
        Assert.Equal(new long[] { 70000, 120000, 100000, 105000, 106000 }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["Balance"])));
        // Every row carries the same hold of 20000 and facility of 200000.
        Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Equal((20000L, 200000L), (Convert.ToInt64(r["Res"]), Convert.ToInt64(r["Faci"]))));
        Assert.Equal(7, Convert.ToInt32(dt.Rows[2]["Func"]));

        long t2 = Convert.ToInt64(TestDb.Scalar("TST_2026", "SELECT TR_Id FROM ECS_Transaction WHERE TR_AccId = 2001 AND TR_Amount = -20000"));
        // Passing the id of the -20000 row lists only the later rows. Their balances, 105000 and
        // 106000, still count the earlier movements.
        dt = z.Get_Transacion_for_SMS(t2, 2001);
        Assert.Equal(new long[] { 105000, 106000 }, dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["Balance"])));
        Assert.Equal(0, z.Get_Transacion_for_SMS(0, 2002).Rows.Count); // attribute does not start with 1
    }

    [Fact]
    public void Last_transactions_by_flag_count_and_code_across_yearly_databases()
    {
        var z = Lib.Open().Account.Zajel;
        // Each entry is date^amount^sign^code^func, joined with "|" and listed oldest first.
        Assert.Equal("2026/03/05^20.000^-^20^7|2026/06/10^5.000^+^10^|2026/06/15^1.000^+^10^", z.GetLast_Trans(2001));
        // Flag 1 keeps only credits, and the count 2 keeps the newest two.
        Assert.Equal("2026/06/10^5.000^+^10^|2026/06/15^1.000^+^10^", z.GetLast_Trans(2001, 1, 2));
        // Flag -1 keeps debits. The 2025 row comes from the older yearly database.
        Assert.Equal("2025/11/20^30.000^-^20^|2026/03/05^20.000^-^20^7", z.GetLast_Trans(2001, -1, 2));
        // Code 10 with count 5 finds only four movements across both years.
        Assert.Equal("2025/03/10^100.000^+^10^|2026/02/01^50.000^+^10^|2026/06/10^5.000^+^10^|2026/06/15^1.000^+^10^", z.GetLast_Trans(2001, 0, 5, 10));
        // The amount text for 2002 has two decimals where 2001 shows three.
        Assert.Equal("2026/06/01^7.00^+^10^", z.GetLast_Trans(2002));
        Assert.Equal("", z.GetLast_Trans(2999));
    }

    [Fact]
    public void UpdateData_writes_contacts_Zajel_id_and_attributes()
    {
        var z = Lib.Open().Account.Zajel;
        // The telex value contains a quote and is still written as given.
        Assert.True(z.UpdateData(2012, "0919999999", "42", "1100", "a@b.ly", "021-1", "tlx'1"));
        DataTable dt = TestDb.Query("TST_2026", "SELECT Ma_Mobile, Ma_Email, Ma_Fax, Ma_Telex, MA_Zajel_Id, MA_Zajel_Attrib FROM ECS_Master INNER JOIN ECS_Master_SC ON MS_AccId = Ma_AccId WHERE Ma_AccId = 2012");
        Assert.Equal(new object[] { "0919999999", "a@b.ly", "021-1", "tlx'1", "42", "1100" }, dt.Rows[0].ItemArray);
        Assert.Equal(1, z.Get_Acc_From_Mobile("0919999999", "42").Rows.Count);
        // A failed update answers false: here on the connection that the refused licence closed
        var pub = new Main();
        string db = "TST_#";
        // Opening "TST_#" with 35 on a fresh Main fails.
        Assert.False(pub.System.OpenConnection(TestDb.Server, ref db, 35));
        // UpdateData on that Main answers false rather than throwing.
        Assert.False(pub.Account.Zajel.UpdateData(2012, "0", "0", "0", "", "", ""));
    }
}
