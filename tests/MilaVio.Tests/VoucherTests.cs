/*
 * Checks that vouchers posted through Transaction.Kaid change account balances in the live yearly
 * database, and that refused calls leave an error number. Live reads values back with plain SQL on
 * TST_2026. It builds each voucher by clearing the Kaid item list, adding lines and calling
 * Kaid_Add. Most tests read a balance before posting and compare against it afterwards rather than
 * against fixed figures. A refusal is checked as an InvalidOperationException, followed by a read
 * of System.LastError on the same Main.
 */
using System;
using Xunit;
using MilaVio;

/// <summary>Reads back the live test database, and posts vouchers as a caller builds them.</summary>
static class Live
{
    /// <summary>
    /// Takes the first column of the first row. Scalar gives null when there are no rows, and
    /// Convert.ToInt64 turns null into 0, so a missing account reads as 0 rather than failing.
    /// </summary>
    public static long Num(string Sql) => Convert.ToInt64(TestDb.Scalar("TST_2026", Sql));
    /// <summary>
    /// Col is pasted into the SQL as raw text. The default adds the credit and debit balances, and
    /// tests pass a single column to watch one side only.
    /// </summary>
    public static long Bal(long AccId, string Col = "Ma_CBalance + Ma_DBalance") => Num($"SELECT {Col} FROM ECS_Master WHERE Ma_AccId = {AccId}");
    public static long Kaid(Main m, params (long Acc, long Amount)[] Lines) => Kaid(m, 0, 0, Lines);
    /// <summary>
    /// Every line gets the same currency CCy. The cheque number Chq goes only on lines with a
    /// negative amount, and credit lines get 0. The list is cleared first so that lines left on
    /// this Main by an earlier voucher are not posted again.
    /// </summary>
    public static long Kaid(Main m, int CCy, long Chq, params (long Acc, long Amount)[] Lines)
    {
        m.Transaction.Kaid.Clear();
        foreach (var l in Lines) m.Transaction.Kaid.Add_Item(l.Acc, l.Amount, "line", 0, CCy, l.Amount < 0 ? Chq : 0);
        return m.Transaction.Kaid.Kaid_Add("voucher");
    }
    /// <summary>The error number a refused call leaves, after the exception it raises.</summary>
    public static long Refused(Main m, Action Call)
    {
        // Record.Exception runs Call and returns what it threw, or null. IsType then fails on null
        // and on any other exception type, including subclasses.
        Assert.IsType<InvalidOperationException>(Record.Exception(Call));
        return m.System.LastError;
    }
}

public class VoucherTests
{
    [Fact]
    public void Kaid_Add_posts_a_grouped_voucher_and_Kaid_Delete_reverses_it()
    {
        var m = Lib.Open();
        long dr = Live.Bal(3001, "Ma_DBalance"), cr = Live.Bal(3002, "Ma_CBalance");
        // Debit 5000 from 3001 and credit 5000 to 3002, so the lines sum to zero.
        long id = Live.Kaid(m, (3001, -5000), (3002, 5000));
        Assert.True(id > 0);
        // The negative line lowers Ma_DBalance by 5000, and the positive line raises Ma_CBalance
        // of 3002 by 5000.
        Assert.Equal(dr - 5000, Live.Bal(3001, "Ma_DBalance"));
        Assert.Equal(cr + 5000, Live.Bal(3002, "Ma_CBalance"));
        // The group id returned by Kaid_Add joins to one ECS_Transaction row per line, so two
        // lines give two rows with TR_LinkTrans = -1.
        Assert.Equal(2, Live.Num($"SELECT COUNT(*) FROM ECS_Transaction_Group INNER JOIN ECS_Transaction ON TG_TrId = TR_Id WHERE TG_Id = {id} AND TR_LinkTrans = -1"));

        // Test_Delete answers "" when the delete would be allowed. The following assertion shows
        // it leaves the credit balance untouched.
        Assert.Equal("", m.Transaction.Kaid.Test_Delete(id));
        Assert.Equal(cr + 5000, Live.Bal(3002, "Ma_CBalance"));
        Assert.True(m.Transaction.Kaid.Kaid_Delete(id));
        Assert.Equal(dr, Live.Bal(3001, "Ma_DBalance"));
        Assert.Equal(cr, Live.Bal(3002, "Ma_CBalance"));
        // Deleting the same group a second time is refused with 9211.
        Assert.Equal(9211, Live.Refused(m, () => m.Transaction.Kaid.Kaid_Delete(id)));
    }

    [Fact]
    public void Without_TG5_and_TG6_a_voucher_is_refused_in_the_test_calls_too()
    {
        var m = Lib.Open();
        long id = Live.Kaid(m, (3001, -300), (3002, 300));
        var n = Lib.Open(User: "nopower");
        // A user opened without the voucher powers gets 9000 for a delete.
        Assert.Equal(9000, Live.Refused(n, () => n.Transaction.Kaid.Kaid_Delete(id)));
        // The refused delete leaves no transaction open on the connection.
        Assert.Equal(0, Convert.ToInt32(SystemTests.Glb(n).DB.FillDataTable("SELECT @@TRANCOUNT AS t").Rows[0][0]));
        // The Test_ calls return the refusal text instead of throwing, and give the same text for
        // a delete and for an add.
        Assert.Equal("لا توجد صلاحية لهذه العملية", n.Transaction.Kaid.Test_Delete(id));
        n.Transaction.Kaid.Clear();
        n.Transaction.Kaid.Add_Item(3001, -100);
        n.Transaction.Kaid.Add_Item(3002, 100);
        Assert.Equal("لا توجد صلاحية لهذه العملية", n.Transaction.Kaid.Test_Add());
        // Both rows of the voucher still pass the TR_DF check after the refused delete.
        Assert.Equal(2, Live.Num($"SELECT COUNT(*) FROM ECS_Transaction_Group INNER JOIN ECS_Transaction ON TG_TrId = TR_Id WHERE TG_Id = {id} AND TR_DF < 100"));
    }

    [Fact]
    public void Kaid_Add_refuses_a_bad_voucher_and_posts_none_of_it()
    {
        var m = Lib.Open();
        long rows = Live.Num("SELECT COUNT(*) FROM ECS_Transaction");
        // Lines of -100 and 90 sum to -10, and the voucher is refused with 9209.
        Assert.Equal(9209, Live.Refused(m, () => Live.Kaid(m, (3001, -100), (3002, 90))));
        // All-zero amounts give 9210.
        Assert.Equal(9210, Live.Refused(m, () => Live.Kaid(m, (3001, 0), (3002, 0))));
        // 3999 in place of 3002 gives 9100.
        Assert.Equal(9100, Live.Refused(m, () => Live.Kaid(m, (3001, -100), (3999, 100))));
        // 3004 in place of 3002 gives 9103.
        Assert.Equal(9103, Live.Refused(m, () => Live.Kaid(m, (3001, -100), (3004, 100))));
        // An amount of 100000001 gives 9204. The same lines pass below with IgnoreUserLimit, so
        // this refusal comes from a per-user limit.
        Assert.Equal(9204, Live.Refused(m, () => Live.Kaid(m, (3001, -100000001), (3005, 100000001))));
        m.Transaction.Kaid.Clear();
        m.Transaction.Kaid.Add_Item(3001, -100);
        m.Transaction.Kaid.Add_Item(3002, 100, CCy: 840);
        // One line in currency 840 and the other in the default currency gives 9218.
        Assert.Equal(9218, Live.Refused(m, () => m.Transaction.Kaid.Kaid_Add()));

        m.Transaction.Kaid.Clear();
        m.Transaction.Kaid.Add_Item(3001, -100);
        m.Transaction.Kaid.Add_Item(3002, 100);
        Assert.Equal("", m.Transaction.Kaid.Test_Add());
        m.Transaction.Kaid.Clear();
        m.Transaction.Kaid.Add_Item(3001, -100);
        m.Transaction.Kaid.Add_Item(3002, 100, CCy: 840);
        Assert.NotEqual("", m.Transaction.Kaid.Test_Add());
        // The count taken before any of these calls is unchanged, so no refused call and no
        // Test_Add wrote a row.
        Assert.Equal(rows, Live.Num("SELECT COUNT(*) FROM ECS_Transaction"));
        m.Transaction.Kaid.Clear();
        m.Transaction.Kaid.Add_Item(3001, -100000001);
        m.Transaction.Kaid.Add_Item(3005, 100000001);
        // This post comes after the row count check, so it does not disturb it.
        Assert.True(m.Transaction.Kaid.Kaid_Add(IgnoreUserLimit: true) > 0);
    }

    [Fact]
    public void Kaid_Add_on_an_older_yearly_database_is_display_only()
    {
        var m = Lib.Open(Db: "TST_2025");
        // TST_2025 is an older yearly database, and posting there is refused with 3251.
        Assert.Equal(3251, Live.Refused(m, () => Live.Kaid(m, (3001, -100), (3002, 100))));
    }

    [Fact]
    public void A_cheque_line_uses_the_cheque_once_and_Kaid_Delete_frees_it()
    {
        var m = Lib.Open();
        // Counts the cheque ranges recorded for 3003 that contain number 300101.
        string used = "SELECT COUNT(*) FROM ECS_Chq_Used WHERE CU_AccID = 3003 AND CU_First_NO <= 300101 AND CU_Last_NO >= 300101";
        // Chq 300101 lands only on the -1000 line of 3003, the paying account.
        long id = Live.Kaid(m, 0, 300101, (3003, -1000), (3001, 1000));
        Assert.Equal("300101", TestDb.Scalar("TST_2026", $"SELECT TD_Chq FROM ECS_Transaction_Details INNER JOIN ECS_Transaction_Group ON TG_TrId = TD_Id WHERE TG_Id = {id}"));
        Assert.Equal(1, Live.Num(used));
        // Using 300101 again while it is recorded is refused with 9702.
        Assert.Equal(9702, Live.Refused(m, () => Live.Kaid(m, 0, 300101, (3003, -1000), (3001, 1000))));
        Assert.True(m.Transaction.Kaid.Kaid_Delete(id));
        // Deleting the voucher removes the range, so the count falls from 1 to 0.
        Assert.Equal(0, Live.Num(used));
    }

    [Fact]
    public void A_foreign_currency_voucher_takes_the_buying_and_selling_rates_or_the_given_one()
    {
        var m = Lib.Open();
        string eq = "SELECT TR_EQAmount FROM ECS_Transaction INNER JOIN ECS_Transaction_Group ON TG_TrId = TR_Id WHERE TG_Id = {0} AND TR_AccId = {1}";
        // Both lines are 100 units in currency 840. Their equivalents, -5000 and 4800, differ in
        // size, so the debit and credit sides are converted at different rates.
        long id = Live.Kaid(m, 840, 0, (3006, -100), (3007, 100));
        Assert.Equal(-5000, Live.Num(string.Format(eq, id, 3006)));
        Assert.Equal(4800, Live.Num(string.Format(eq, id, 3007)));
        m.Transaction.Kaid.Clear();
        m.Transaction.Kaid.Add_Item(3006, -100, CCy: 840);
        m.Transaction.Kaid.Add_Item(3007, 100, CCy: 840);
        // With Ex_Rate given, both sides use that one rate, and the equivalents come out as -4900
        // and 4900.
        id = m.Transaction.Kaid.Kaid_Add(Ex_Rate: 4.9);
        Assert.Equal(-4900, Live.Num(string.Format(eq, id, 3006)));
        Assert.Equal(4900, Live.Num(string.Format(eq, id, 3007)));
    }

    [Fact]
    public void A_credit_pays_the_due_standing_order_the_loan_instalment_and_the_deferred_charge()
    {
        var m = Lib.Open();
        long so = Live.Bal(3008), to = Live.Bal(3009), ln = Live.Bal(3010), lt = Live.Bal(3011), df = Live.Bal(3012), fee = Live.Bal(3013);
        // 3000 is debited from 3001 and spread as 1000 each to the standing order account 3008,
        // the loan account 3010 and the deferred-charge account 3012.
        Assert.True(Live.Kaid(m, (3001, -3000), (3008, 1000), (3010, 1000), (3012, 1000)) > 0);
        // Of the 1000 credited to 3008, 700 moves straight on to 3009.
        Assert.Equal(so + 1000 - 700, Live.Bal(3008));
        Assert.Equal(to + 700, Live.Bal(3009));
        // 400 of the 1000 credited to 3010 pays the instalment into 3011.
        Assert.Equal(ln + 1000 - 400, Live.Bal(3010));
        Assert.Equal(lt + 400, Live.Bal(3011));
        // The loan's standing order shows 600 still outstanding.
        Assert.Equal(600, Live.Num("SELECT SO_CurBalance FROM ECS_StandingOrder WHERE SO_AccId2 = 3010"));
        Assert.Equal(df + 1000 - 300, Live.Bal(3012));
        Assert.Equal(fee + 300, Live.Bal(3013));
        // Once the 300 charge is paid from 3012, no hold remains on that account.
        Assert.Equal(0, Live.Num("SELECT COUNT(*) FROM ECS_Res_Balance WHERE RB_AccId = 3012"));
        // A second credit of 1000 to 3008 in the same month does not trigger another 700 transfer.
        Live.Kaid(m, (3001, -1000), (3008, 1000));
        Assert.Equal(so + 2000 - 700, Live.Bal(3008));   // paid once this month
    }

    [Fact]
    public void A_deferred_charge_waits_for_enough_funds_and_stays_one_hold()
    {
        var m = Lib.Open();
        long fee = Live.Bal(3013);
        // 100 is not enough for the 300 charge, so a hold of 300 with RB_ResReas -1 is placed
        // instead.
        Live.Kaid(m, (3001, -100), (3014, 100));
        Assert.Equal(300, Live.Num("SELECT SUM(RB_Amount) FROM ECS_Res_Balance WHERE RB_AccId = 3014 AND RB_ResReas = -1"));
        Live.Kaid(m, (3001, -1000), (3014, 1000));
        // After another 1000 arrives, the charge is taken: 100 + 1000 - 300 = 800.
        Assert.Equal(800, Live.Bal(3014));
        Assert.Equal(fee + 300, Live.Bal(3013));
        // Taking the charge removes the hold, and the second credit did not add another.
        Assert.Equal(0, Live.Num("SELECT COUNT(*) FROM ECS_Res_Balance WHERE RB_AccId = 3014"));
    }
}
