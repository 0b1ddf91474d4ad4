/*
 * Covers Main's data-access objects and small helpers: raw SQL in advance mode, explicit and
 * automatic transactions, pending cheque sums, currency formats and the closing log line. Effects
 * are checked by reading the databases directly through TestDb or Live rather than through the
 * library.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using MilaVio;

public class DataTests
{
    [Fact]
    public void Fill_Table_and_ExecuteNonQuery_do_nothing_without_the_advance_password()
    {
        var m = Lib.Open();
        // With this password advance mode stays closed. The raw SQL calls return a table with no
        // rows or columns and change nothing, so 3080 keeps the name Trans.
        m.System.OpenAdvance("667788");
        var t = m.Data.Fill_Table("SELECT Ma_AccId FROM ECS_Master");
        Assert.Equal(0, t.Rows.Count + t.Columns.Count);
        m.Data.ExecuteNonQuery("UPDATE ECS_Master SET Ma_Name = N'x' WHERE Ma_AccId = 3080");
        Assert.Equal("Trans", TestDb.Scalar("TST_2026", "SELECT Ma_Name FROM ECS_Master WHERE Ma_AccId = 3080"));
    }

    [Fact]
    public void BeginTrans_RollBack_undoes_a_posting_Commit_keeps_it_and_SetAutoBeginTrans_false_leaves_a_part()
    {
        var m = Lib.Open();
        long b = Live.Bal(3080);
        // The 100 posted between BeginTrans and RollBack is undone; the 100 posted before Commit
        // stays.
        m.Data.BeginTrans();
        Assert.True(m.Transaction.TransByCode.Add(3080, 3001, 10, 100) > 0);
        m.Data.RollBack();
        Assert.Equal(b, Live.Bal(3080));
        m.Data.BeginTrans();
        m.Transaction.TransByCode.Add(3080, 3001, 10, 100);
        m.Data.Commit();
        Assert.Equal(b + 100, Live.Bal(3080));

        // The second line (a closed account) is refused: the first stays only without the automatic transaction.
        m.Data.SetAutoBeginTrans(false);
        // With the automatic transaction off, the 3080 line is kept even though the line for
        // closed account 3004 fails, giving b+200. With it on, the whole posting is rolled back
        // and the balance does not change.
        Assert.Equal(9103, Live.Refused(m, () => Live.Kaid(m, (3080, 100), (3004, -100))));
        Assert.Equal(b + 200, Live.Bal(3080));
        m.Data.SetAutoBeginTrans(true);
        Assert.Equal(9103, Live.Refused(m, () => Live.Kaid(m, (3080, 100), (3004, -100))));
        Assert.Equal(b + 200, Live.Bal(3080));
    }

    [Fact]
    public void GetClearanceSum_adds_the_pending_cheques_only()
    {
        var m = Lib.Open();
        // Account 3999 has no cheques and gives 0.
        Assert.Equal(3000, m.Clearans.GetClearanceSum(3090));
        Assert.Equal(0, m.Clearans.GetClearanceSum(3999));
    }

    [Fact]
    public void Currency_Get_Format_and_Get_Power_follow_the_decimals()
    {
        var m = Lib.Open();
        Assert.Equal("###,###,###,##0.000", m.Currency.Get_Format(434));
        Assert.Equal(1000, m.Currency.Get_Power(434));
        Assert.Equal("###,###,###,##0.00", m.Currency.Get_Format(840));
        Assert.Equal(100, m.Currency.Get_Power(840));
        Assert.Equal("", m.Currency.Get_Format(999));
        Assert.Equal(0, m.Currency.Get_Power(999));
    }

    [Fact]
    public void Dispose_writes_the_closing_log_line_when_verbose()
    {
        string log = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DORDANOR\\ObrilioClass\\log_"
            + TestDb.Server + "_TST_2026-" + DateTime.Now.ToString("yyyyMMdd") + ".log";
        // With Verbos 1, Dispose appends a line ending ': End'. With Verbos 0 no line is added, so
        // the count stays the same.
        Lib.Open(Verbos: 1).Dispose();
        string[] lines = File.ReadAllLines(log);
        Assert.EndsWith(": End", lines.Last());
        Lib.Open().Dispose();
        Assert.Equal(lines.Length, File.ReadAllLines(log).Length);
    }
}
