/*
 * Tests posting, reversing, fee tiers, system charges, day-opening codes, balance rebuilding and
 * ledger refusal through Main.Transaction. Postings run against live accounts in the 3000 range.
 * Their balances are read before and after through Live.Bal, so each check compares a change
 * rather than a fixed total.
 */
using System;
using System.Linq;
using Xunit;
using MilaVio;

public class TransactionTests
{
    [Fact]
    public void TransByCode_Add_posts_a_journaled_pair_and_Delete_reverses_it()
    {
        var m = Lib.Open();
        long cr = Live.Bal(3020), dr = Live.Bal(3021);
        // Credits 3020 and debits 3021 with 2500, and journals both sides under TG5.
        long tr = m.Transaction.TransByCode.Add(3020, 3021, 10, 2500, 20, "in", "out");
        Assert.True(tr > 0);
        Assert.Equal(cr + 2500, Live.Bal(3020));
        Assert.Equal(dr - 2500, Live.Bal(3021));
        Assert.Equal(2, Live.Num("SELECT COUNT(*) FROM ECS_Jornal WHERE Jr_Function_Id = N'TG5' AND ((Jr_AccId = 3020 AND Jr_Amount = 2500) OR (Jr_AccId = 3021 AND Jr_Amount = -2500))"));

        var n = Lib.Open(User: "nopower");
        // A user without posting rights has the Add refused with 9000.
        Assert.Equal(9000, Live.Refused(n, () => n.Transaction.TransByCode.Add(3020, 3021, 10, 100)));
        Assert.True(m.Transaction.TransByCode.Delete(tr));
        Assert.Equal(cr, Live.Bal(3020));
        Assert.Equal(dr, Live.Bal(3021));
        // Delete restores both balances, and the two original rows then carry TR_DF 100.
        Assert.Equal(2, Live.Num("SELECT COUNT(*) FROM ECS_Transaction WHERE TR_DF = 100 AND TR_AccId IN (3020, 3021)"));
    }

    [Fact]
    public void TransByCode_Delete_reverses_neither_side_when_the_credit_side_is_refused()
    {
        var m = Lib.Open();
        long dr = Live.Bal(3021);
        long tr = m.Transaction.TransByCode.Add(3022, 3021, 10, 500);
        Live.Kaid(m, (3022, -400), (3001, 400));   // 3022 may not go below zero: 100 left
        // Reversing the 500 credit would take 3022 down to -400. Delete is therefore refused with
        // 9216 and neither balance moves.
        Assert.Equal(9216, Live.Refused(m, () => m.Transaction.TransByCode.Delete(tr)));
        Assert.Equal(dr - 500, Live.Bal(3021));
        Assert.Equal(100, Live.Bal(3022));
    }

    [Fact]
    public void GetTier_takes_the_first_band_that_holds_the_amount_within_max_and_min()
    {
        var m = Lib.Open();
        Assert.Equal(3000, m.Transaction.GetTier("FEE3", 60000));   // rate 0.05
        Assert.Equal(2000, m.Transaction.GetTier("FEE3", 20000));   // 1000, raised to the minimum 2
        Assert.Equal(4000, m.Transaction.GetTier("FEE3", 100000));  // 5000, cut to the maximum 4
        Assert.Equal(3500, m.Transaction.GetTier("FEE3", 150000));  // the open-ended flat band
        Assert.Equal(3000, m.Transaction.GetTier(3001L, 60000));    // by key
        Assert.Equal(0, m.Transaction.GetTier("NONE", 60000));
        Assert.Equal(0, m.Transaction.GetTier(3999L, 60000));
    }

    [Fact]
    public void AddSystemCharge_posts_an_unlinked_pair_or_defers_the_fee_as_a_hold()
    {
        var m = Lib.Open();
        long ac = Live.Bal(3030), fee = Live.Bal(3013);
        // Debits 3030 and credits fee account 3013. Both rows of the returned group have
        // TR_LinkTrans -1.
        long g = m.Transaction.AddSystemCharge(3030, 3013, 1500, 10, "fee");
        Assert.True(g > 0);
        Assert.Equal(ac - 1500, Live.Bal(3030));
        Assert.Equal(fee + 1500, Live.Bal(3013));
        Assert.Equal(2, Live.Num($"SELECT COUNT(*) FROM ECS_Transaction_Group INNER JOIN ECS_Transaction ON TG_TrId = TR_Id WHERE TG_Id = {g} AND TR_LinkTrans = -1"));

        long res = 0;
        // 3032 has no funds, so this overload posts nothing and returns 0. It sets res to a hold
        // of 800 with reason -1, linked in ECS_Res_System to fee account 3013, code 10 and
        // function 1600.
        Assert.Equal(0, m.Transaction.AddSystemCharge(3032, 3013, 800, 10, ref res, "fee"));
        Assert.Equal(800, Live.Num($"SELECT RB_Amount FROM ECS_Res_Balance WHERE RB_Id = {res} AND RB_AccId = 3032 AND RB_ResReas = -1"));
        Assert.Equal(3013, Live.Num($"SELECT AcCharg_Id FROM ECS_Res_System WHERE RS_ResId = {res} AND Tr = 10 AND Func = 1600"));
        Assert.Equal(0, Live.Bal(3032));
    }

    [Fact]
    public void OpenFinaDay_code_decodes_back_to_the_date_and_branch_digits_it_shows()
    {
        var m = new Main();
        // Repeated 30 times so the check holds for every code produced, whatever its first digit.
        for (int n = 0; n < 30; n++)
        {
            string code = m.Transaction.OpenFinaDay(5, 13, 12, 2026).Replace(" ", "");
            // The first digit x builds a key: x counting down to 0, then 9 counting down to x+1.
            // For x = 3 the key is 3210987654, and each later digit d decodes to key[d].
            int x = code[0] - '0';
            string key = "";
            for (int i = x; i >= 0; i--) key += i;
            for (int i = 9; i > x; i--) key += i;
            // ddMMyyyy + branch is 1312202605; the code leaves out the 6th and 7th digits.
            Assert.Equal("13122605", string.Concat(code.Substring(1).Select(c => key[c - '0'])));
        }
    }

    [Fact]
    public void Conferm_Master_Balance_rebuilds_the_stored_totals_from_live_postings()
    {
        // Runs on TST_2025. Account 3040's stored totals are rebuilt to a credit of 3000 and a
        // debit of -1000.
        var m = Lib.Open(Db: "TST_2025");
        m.Transaction.Conferm_Master_Balance();
        var r = TestDb.Query("TST_2025", "SELECT Ma_CBalance, Ma_DBalance FROM ECS_Master WHERE Ma_AccId = 3040").Rows[0];
        Assert.Equal(3000L, r[0]);
        Assert.Equal(-1000L, r[1]);
    }

    [Fact]
    public void Fina_GetGeneralLeadger_without_the_branch_file_raises_130_and_without_Fin1_9000()
    {
        var m = Lib.Open();
        // Without the branch file the call fails with 130; for a user without the Fin1 right it
        // fails with 9000.
        Assert.Equal(130, Live.Refused(m, () => m.Transaction.Fina_GetGeneralLeadger()));
        var n = Lib.Open(User: "nopower");
        Assert.Equal(9000, Live.Refused(n, () => n.Transaction.Fina_GetGeneralLeadger()));
    }
}
