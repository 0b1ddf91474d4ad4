/*
 * Exercises holds on account funds through Resierve, and the External and ISO calls that turn a
 * hold into a posting and reverse it. Each check reads the tables directly: ECS_Res_Balance for
 * the hold, ECS_Res_Details and ECS_Chq_State for a held cheque, and ECS_History for what a delete
 * leaves behind. External and ISO share one helper through delegates, each working on its own pair
 * of accounts.
 */
using System;
using Xunit;
using MilaVio;

public class HoldTests
{
    [Fact]
    public void Resierve_Add_and_Delete_keep_the_hold_its_cheque_and_the_history()
    {
        var m = Lib.Open();
        long h = m.Resierve.Add(3050, 2000, 1, "plain");
        // For a plain hold the end flag plus the user comes to 0.
        Assert.Equal(0, Live.Num($"SELECT RB_EndFlag + RB_User FROM ECS_Res_Balance WHERE RB_Id = {h} AND RB_Amount = 2000"));
        // The cheque overload stores end flag 1, the end date, user 1 and cheque number 305001,
        // and it sets that cheque's latest state to 7.
        long c = m.Resierve.Add(3050, 1500, 2, "cheque", 305001, 1, 5, true, new DateTime(2026, 7, 1));
        var r = TestDb.Query("TST_2026", $"SELECT RB_EndFlag, RB_EndDate, RB_User, RD_Chq_No FROM ECS_V_Reserve WHERE RB_Id = {c}").Rows[0];
        Assert.Equal(new object[] { 1, new DateTime(2026, 7, 1), 1, "305001" }, r.ItemArray);
        string state = "SELECT TOP 1 CS_State FROM ECS_Chq_State WHERE CS_AccId = 3050 AND CS_ChqNo = 305001 ORDER BY CS_Id DESC";
        Assert.Equal(7, Live.Num(state));
        // 1999 is the logged-in tester's own account, and a hold on it is refused with 9201.
        Assert.Equal(0, m.Resierve.Add(1999, 100, 1, "own"));
        Assert.Equal(9201, m.System.LastError);
        // A cheque in no book of the account is neither held with the hold nor set to state 7.
        long bad = m.Resierve.Add(3050, 100, 2, "no book", 399999);
        Assert.Equal(9700, m.System.LastError);
        Assert.Equal(0, Live.Num($"SELECT COUNT(*) FROM ECS_Res_Details WHERE RD_Id = {bad}"));
        Assert.Equal(0, Live.Num("SELECT COUNT(*) FROM ECS_Chq_State WHERE CS_ChqNo = 399999"));
        // The hold created without its cheque is removed, so the account's hold count can reach 0
        // later.
        m.Resierve.Delete(bad);

        // The three-argument Delete records the released 2000 in ECS_History as an RS3 row with
        // reason 1.
        m.Resierve.Delete(3050, h, 2000);
        Assert.Equal(2000, Live.Num($"SELECT HS_Value FROM ECS_History WHERE HS_OldId = {h} AND HS_AccId = 3050 AND HS_FuncType = N'RS3' AND HS_ResReas = 1"));
        // Delete with reason 9 returns false and keeps the hold. The plain call removes the hold
        // together with its cheque details and cheque state, while the history row keeps the
        // cheque number.
        Assert.False(m.Resierve.Delete(c, 9));
        Assert.True(m.Resierve.Delete(c));
        Assert.Equal(0, Live.Num("SELECT COUNT(*) FROM ECS_V_Reserve WHERE RB_AccId = 3050"));
        Assert.Equal(0, Live.Num($"SELECT COUNT(*) FROM ECS_Res_Details WHERE RD_Id = {c}"));
        Assert.Equal(0, Live.Num(state));
        Assert.Equal("305001", TestDb.Scalar("TST_2026", $"SELECT HS_ChqNo FROM ECS_History WHERE HS_OldId = {c}"));
    }

    [Fact]
    public void External_turns_a_hold_into_a_posting_only_with_funds_and_Reverse_Kaid_undoes_it()
    {
        var m = Lib.Open();
        HoldToPosting(m, m.External.Change_Res_To_Transaction, m.External.Reverse_Kaid, 3060, 3061);
    }

    [Fact]
    public void ISO_turns_a_hold_into_a_posting_only_with_funds_and_Reverse_Kaid_undoes_it()
    {
        var m = Lib.Open();
        HoldToPosting(m, m.ISO.Change_Res_To_Transaction, m.ISO.Reverse_Kaid, 3062, 3063);
    }

    /// <summary>Acc has a facility of 10000 and no balance.</summary>
    static void HoldToPosting(Main m, Func<long, long, long, int, bool> Change, Func<long, string, int, long> Reverse, long Acc, long To)
    {
        long h = m.Resierve.Add(Acc, 3000, 1, "hold");
        Assert.True(Change(h, 3000, To, 1424));
        Assert.Equal(-3000, Live.Bal(Acc));
        Assert.Equal(3000, Live.Bal(To));
        Assert.Equal(0, Live.Num($"SELECT COUNT(*) FROM ECS_Res_Balance WHERE RB_Id = {h}"));

        long h2 = m.Resierve.Add(Acc, 8000, 1, "hold");   // 10000 - 3000 left
        // 8000 is more than the 7000 left of the facility, so nothing is posted and the hold
        // stays.
        Assert.False(Change(h2, 8000, To, 1424));
        Assert.Equal(-3000, Live.Bal(Acc));
        Assert.Equal(1, Live.Num($"SELECT COUNT(*) FROM ECS_Res_Balance WHERE RB_Id = {h2}"));

        // The newest transaction group touching To is the one the conversion created.
        long k = Live.Num($"SELECT MAX(TG_Id) FROM ECS_Transaction_Group INNER JOIN ECS_Transaction ON TG_TrId = TR_Id WHERE TR_AccId = {To}");
        long back = Reverse(k, "back", 1600);
        Assert.True(back > 0);
        Assert.Equal(0, Live.Bal(Acc));
        Assert.Equal(0, Live.Bal(To));
        // The reversing line on To carries code 71.
        Assert.Equal(71, Live.Num($"SELECT TR_Code FROM ECS_Transaction INNER JOIN ECS_Transaction_Group ON TG_TrId = TR_Id WHERE TG_Id = {back} AND TR_AccId = {To}"));
        // An unknown group id gives 0.
        Assert.Equal(0, Reverse(3999, "none", 1600));
    }

    [Fact]
    public void ISO_UpdateData_sets_the_card_and_UpdateGroupData_changes_only_LYD_accounts()
    {
        var m = Lib.Open();
        string card = "SELECT MA_ISO_Card_Num FROM ECS_Master_SC WHERE MS_AccId = {0}", st = "SELECT MA_ISO_Card_state FROM ECS_Master_SC WHERE MS_AccId = {0}";
        // true stores the card number and sets state 1. false sets state 0, and an empty card
        // number leaves the stored one unchanged.
        Assert.True(m.ISO.UpdateData(3070, "4111", true));
        Assert.Equal("4111", TestDb.Scalar("TST_2026", string.Format(card, 3070)));
        Assert.Equal(1, Live.Num(string.Format(st, 3070)));
        Assert.True(m.ISO.UpdateData(3070, "", false));
        Assert.Equal("4111", TestDb.Scalar("TST_2026", string.Format(card, 3070)));
        Assert.Equal(0, Live.Num(string.Format(st, 3070)));

        // Account tokens are each closed by '_'. Only 3070 takes the new state; 3071 keeps state
        // 0.
        Assert.True(m.ISO.UpdateGroupData("0050013070_0050013071_", 5));
        Assert.Equal(5, Live.Num(string.Format(st, 3070)));
        Assert.Equal(0, Live.Num(string.Format(st, 3071)));
        Assert.False(m.ISO.UpdateGroupData("0050013070_ab_", 6));   // stops at "ab", keeps what came before
        Assert.Equal(6, Live.Num(string.Format(st, 3070)));
        Assert.False(m.ISO.UpdateGroupData("0050013070", 7));      // no '_': no account, nothing changed
        Assert.Equal(6, Live.Num(string.Format(st, 3070)));
    }
}
