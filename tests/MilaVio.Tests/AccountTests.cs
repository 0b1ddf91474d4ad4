/*
 * Checks the account side of the library against the fixed rows of data.sql. Each test opens its
 * own Main through Lib.Open and works through its Account object. Lookups, names, state, type,
 * currency and attribute flags are checked first. The statement tests then follow account 2001's
 * postings through the current and history databases, in Arabic and English, with and without
 * formatting and with a row cap. Unformatted amounts are in minor units: currency 434 has power
 * 1000, so 120.000 reads as 120000 when Ignore_Format is set.
 */
using System;
using System.Data;
using System.IO;
using Xunit;
using MilaVio;

/// <summary>Account lookups, statement, balances, notes, signatures and IBAN (accounts 2000-2999 of data.sql).</summary>
public class AccountTests
{
    /// <summary>
    /// Reads column i as a long, so int, long and decimal cells all compare equal to the expected
    /// long values.
    /// </summary>
    static long Col(DataRow r, int i) => Convert.ToInt64(r[i]);

    [Fact]
    public void Lookups_of_numbers_names_state_type_currency_and_attributes()
    {
        var a = Lib.Open().Account;
        Assert.Equal(2001, a.Get_Acc_Id("2001"));
        // The second argument picks the currency. Number 2001 in currency 840 is a different
        // account, 2002, and in 978 there is no account, so the result is 0.
        Assert.Equal(2002, a.Get_Acc_Id("2001", 840));
        Assert.Equal(0, a.Get_Acc_Id("2001", 978));
        Assert.Equal(0, a.Get_Acc_Id("2999"));
        // A number containing a quote finds nothing and returns 0 rather than raising an error.
        Assert.Equal(0, a.Get_Acc_Id("20'01"));
        Assert.Equal("2003", a.Get_Acc_Num(2003));
        string name = "old";
        // The ref overload also returns the name. For an unknown account both the number and the
        // name come back empty, overwriting what the caller passed in.
        Assert.Equal("2003", a.Get_Acc_Num(2003, ref name));
        Assert.Equal("سالم", name);
        Assert.Equal("", a.Get_Acc_Num(2999, ref name));
        Assert.Equal("", name);

        // Ma_Sc14 = 1 with a nickname: the nickname is the name and the Latin name.
        var n = a.Get_Names(2001);
        Assert.Equal(("أبو علي", "أبو علي", "أبو علي"), (n.Name, n.Nickname, n.Latin_Name));
        n = a.Get_Names(2003); // Ma_Sc14 = 0: the names stay
        Assert.Equal(("سالم", "سلومة", "Salem"), (n.Name, n.Nickname, n.Latin_Name));
        n = a.Get_Names(2004); // no names row
        Assert.Equal(("Plain", "", ""), (n.Name, n.Nickname, n.Latin_Name));
        // Unlike the other lookups, Get_Names throws for an unknown account or for id 0 instead of
        // returning empty values.
        Assert.Throws<InvalidOperationException>(() => a.Get_Names(2999));
        Assert.Throws<InvalidOperationException>(() => a.Get_Names(0));

        // State -1 marks an account that does not exist, kept apart from real states such as 0 and
        // 2.
        Assert.Equal(2, a.Get_State(2003));
        Assert.Equal(0, a.Get_State(2001));
        Assert.Equal(-1, a.Get_State(2999));

        var t = a.Get_Ac_TypeInfo(2001);
        Assert.Equal((2, 1, 3, 4, 5), (t.AccType, t.CustType, t.CustClass, t.Sc06, t.Sc16));
        t = a.Get_Ac_TypeInfo(2999);
        Assert.Equal((0, 0, 0, 0, 0), (t.AccType, t.CustType, t.CustClass, t.Sc06, t.Sc16));

        // Format and Power follow the currency's decimals: three places give power 1000 and two
        // places give 100. An unknown account gives 0, an empty name and power 0.
        var c = a.Get_CCY_Details(2001);
        Assert.Equal((434, "دينار ليبي", "###,###,###,##0.000", 1000L, "LD"), (c.Id, c.Name, c.Format, c.Power, c.symbol));
        c = a.Get_CCY_Details(2002);
        Assert.Equal((840, "###,###,###,##0.00", 100L, "$"), (c.Id, c.Format, c.Power, c.symbol));
        c = a.Get_CCY_Details(2999);
        Assert.Equal((0, "", 0L), (c.Id, c.Name, c.Power));

        // MA_SC39 '10100', padded with zeros to 20 flags
        Assert.True(a.Get_Account_Attrib(2001, 1));
        Assert.False(a.Get_Account_Attrib(2001, 2));
        Assert.True(a.Get_Account_Attrib(2001, 3));
        Assert.False(a.Get_Account_Attrib(2001, 20));
        Assert.False(a.Get_Account_Attrib(2004, 1));
        // Flag indexes run from 1 to 20, so index 21 throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => a.Get_Account_Attrib(2001, 21));
    }

    [Fact]
    public void History_in_Arabic_formatted_from_a_current_year_date()
    {
        var a = Lib.Open().Account;
        // The start date falls in the current year. The first row carries the balance before
        // 2026/03/01, shown both as the credit and as the running balance.
        DataTable dt = a.Get_History(2001, new DateTime(2026, 3, 1));
        Assert.Equal(new[] { "ر.م", "تاريخ", "رمز", "إشاري", "بيان", "مدين", "دائن", "رصيد" }, Names(dt));
        string[][] want =
        {
            new[] { "", "44", "رصيد سابق", "رصيد سابق", "", "120.000", "120.000" },
            new[] { "2026/03/05", "20", "سحب", "Cash out- صك 1234", "20.000", "", "100.000" },
            new[] { "2026/06/10", "10", "ايداع", "ايداع.Bonus", "", "5.000", "105.000" },
            new[] { "2026/06/15", "10", "ايداع", "ايداع.", "", "1.000", "106.000" },
        };
        Assert.Equal(want.Length, dt.Rows.Count);
        // Column 0, the posting number, is checked separately. The opening row has no posting, so
        // it shows 0.
        for (int i = 0; i < want.Length; i++)
            for (int j = 1; j <= 7; j++) Assert.Equal(want[i][j - 1], dt.Rows[i][j].ToString());
        Assert.Equal(0, Col(dt.Rows[0], 0));

        // No start date: from the business date (2026/06/15), the deleted posting left out
        dt = a.Get_History(2001, new DateTime());
        // Only two rows come back, and they end on the same 106.000 balance as the dated call.
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal(("105.000", "106.000"), (dt.Rows[0][7].ToString(), dt.Rows[1][7].ToString()));
    }

    [Fact]
    public void History_in_English_unformatted_with_cheque_and_MaxRows()
    {
        var a = Lib.Open().Account;
        // Ignore_Format leaves amounts as raw minor-unit numbers. English switches the column
        // headers and also the code and statement texts.
        DataTable dt = a.Get_History(2001, new DateTime(2026, 3, 1), English: true, Ignore_Format: true);
        Assert.Equal(new[] { "Tr No.", "Date", "Code", "Description", "Statement", "Debit", "Credit", "Balance" }, Names(dt));
        Assert.Equal(("Balance", "Balance"), (dt.Rows[0][3].ToString(), dt.Rows[0][4].ToString()));
        Assert.Equal(("Withdrawal", "Withdrawal- chq 1234"), (dt.Rows[1][3].ToString(), dt.Rows[1][4].ToString()));
        Assert.Equal(("Deposit", "Deposit"), (dt.Rows[2][3].ToString(), dt.Rows[2][4].ToString()));
        // Debit, credit and balance for each row in minor units: 120000 carried, minus 20000, plus
        // 5000, plus 1000, giving 106000.
        long[,] amounts = { { 0, 120000, 120000 }, { 20000, 0, 100000 }, { 0, 5000, 105000 }, { 0, 1000, 106000 } };
        Assert.Equal(4, dt.Rows.Count);
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 3; j++) Assert.Equal(amounts[i, j], Col(dt.Rows[i], 5 + j));

        // MaxRows 2 from 2026/01/01: the opening row (70000 carried) absorbs the older postings,
        // the last two stay, and the balances are those of the full statement.
        dt = a.Get_History(2001, new DateTime(2026, 1, 1), English: true, MaxRows: 2, Ignore_Format: true);
        // One opening row plus the two postings that are kept.
        Assert.Equal(3, dt.Rows.Count);
        // The opening row keeps code 44 even after it absorbs the older postings.
        Assert.Equal(44, Col(dt.Rows[0], 2));
        // 100000 is the balance after the 2026/03/05 withdrawal, so the cut drops no amount from
        // the running total.
        Assert.Equal(new long[] { 100000, 105000, 106000 }, new[] { Col(dt.Rows[0], 7), Col(dt.Rows[1], 7), Col(dt.Rows[2], 7) });
        Assert.Equal(("2026/06/10", 5000L), (dt.Rows[1][1].ToString(), Col(dt.Rows[1], 6)));
    }

    [Fact]
    public void History_from_an_earlier_year_reads_the_history_database()
    {
        var a = Lib.Open().Account;
        // A start in 2025 reaches back before the current year, so history-database postings are
        // merged with the live ones in date order.
        DataTable dt = a.Get_History(2001, new DateTime(2025, 6, 1), English: true, Ignore_Format: true);
        string[] dates = { "", "2025/11/20", "2026/02/01", "2026/03/05", "2026/06/10", "2026/06/15" };
        // Running balances: 100000 at the opening, minus the 30000 cheque on 2025/11/20 for 70000,
        // plus 50000 on 2026/02/01 for 120000, then the 2026 postings up to 106000.
        long[] bal = { 100000, 70000, 120000, 100000, 105000, 106000 };
        Assert.Equal(dates.Length, dt.Rows.Count);
        for (int i = 0; i < dates.Length; i++) { Assert.Equal(dates[i], dt.Rows[i][1].ToString()); Assert.Equal(bal[i], Col(dt.Rows[i], 7)); }
        Assert.Equal(("Withdrawal- chq 555", 30000L), (dt.Rows[1][4].ToString(), Col(dt.Rows[1], 5)));

        // MaxRows over the history path too
        dt = a.Get_History(2001, new DateTime(2025, 6, 1), English: true, MaxRows: 2, Ignore_Format: true);
        Assert.Equal(new long[] { 100000, 105000, 106000 }, new[] { Col(dt.Rows[0], 7), Col(dt.Rows[1], 7), Col(dt.Rows[2], 7) });

        // Before the first history posting: the start moves to it and there is no opening row
        dt = a.Get_History(2001, new DateTime(2025, 1, 1), English: true, Ignore_Format: true);
        // The start moves to the first history posting, so the six rows are the 2025/03/10 deposit
        // and the five postings after it.
        Assert.Equal(6, dt.Rows.Count);
        Assert.Equal(("2025/03/10", "Deposit", 100000L), (dt.Rows[0][1].ToString(), dt.Rows[0][4].ToString(), Col(dt.Rows[0], 7)));
        // With MaxRows and no opening row, the first posting absorbs the older ones: balances stay
        // right, the row keeps that posting's date, code and text.
        dt = a.Get_History(2001, new DateTime(2025, 1, 1), English: true, MaxRows: 2, Ignore_Format: true);
        Assert.Equal(new long[] { 100000, 105000, 106000 }, new[] { Col(dt.Rows[0], 7), Col(dt.Rows[1], 7), Col(dt.Rows[2], 7) });
        Assert.Equal(("2025/03/10", 10L, 100000L), (dt.Rows[0][1].ToString(), Col(dt.Rows[0], 2), Col(dt.Rows[0], 6)));

        // Account id 0 throws rather than returning an empty table.
        Assert.Throws<InvalidOperationException>(() => a.Get_History(0, new DateTime(2026, 1, 1)));
    }

    [Fact]
    public void Without_permission_history_balances_notes_and_signature_are_refused()
    {
        // User nopower logs in but lacks the rights that each of these calls checks.
        var m = Lib.Open(User: "nopower");
        var e = Assert.Throws<InvalidOperationException>(() => m.Account.Get_History(2001, new DateTime(2026, 1, 1)));
        Assert.Equal("لا توجد صلاحية لهذه العملية", e.Message);
        // The refusal is recorded as LastError 9000 as well as being thrown.
        Assert.Equal(9000, m.System.LastError);
        Assert.Throws<InvalidOperationException>(() => m.Account.Get_Act_Balance(2001));
        Assert.Throws<InvalidOperationException>(() => m.Account.Get_BalanceDetailed(2001));
        Assert.Throws<InvalidOperationException>(() => m.Account.Get_Nots(2001));
        Assert.Throws<InvalidOperationException>(() => m.Account.Get_Signature(2001, Path.GetTempFileName()));
    }

    [Fact]
    public void Balances_with_facility_and_holds()
    {
        var a = Lib.Open().Account;
        // Get_Act_Balance is the available amount: a balance of 106000 plus the 200000 facility
        // minus the 20000 hold, which is 286000.
        Assert.Equal(106000 + 200000 - 20000, a.Get_Act_Balance(2001));
        // An unknown account gives 0, not an error.
        Assert.Equal(0, a.Get_Act_Balance(2999));
        var b = a.Get_BalanceDetailed(2001);
        Assert.Equal((106000L, 200000L, 20000L), (b.Balance, b.Faci, b.Resirve));
        b = a.Get_BalanceDetailed(2002);
        // Account 2002, in currency 840, has neither a facility nor a hold.
        Assert.Equal((700L, 0L, 0L), (b.Balance, b.Faci, b.Resirve));
    }

    [Fact]
    public void Notes_and_their_count()
    {
        var a = Lib.Open().Account;
        // Column 0 keeps an English name while the other columns are in Arabic.
        DataTable dt = a.Get_Nots(2001);
        Assert.Equal(new[] { "Id", "تاريخ البداية", "تاريخ النهاية", "الملاحظة", "تعرض مع كل حركة", "يمكن تجاهلها" }, Names(dt));
        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal(("Call before paying", 1L, 0L), (dt.Rows[0][3].ToString(), Col(dt.Rows[0], 4), Col(dt.Rows[0], 5)));
        Assert.Equal(new DateTime(2026, 1, 1), (DateTime)dt.Rows[0][1]);
        // The second note has no end date, so that cell holds DBNull rather than a date.
        Assert.Equal(("ID renewed", DBNull.Value), (dt.Rows[1][3].ToString(), dt.Rows[1][2]));
        // Get_Nots_Count matches the row count. An account without notes gives 0 and an empty
        // table, while id 0 throws.
        Assert.Equal(2, a.Get_Nots_Count(2001));
        Assert.Equal(0, a.Get_Nots_Count(2003));
        Assert.Equal(0, a.Get_Nots(2003).Rows.Count);
        Assert.Throws<InvalidOperationException>(() => a.Get_Nots(0));
    }

    [Fact]
    public void Signature_id_and_image_file()
    {
        var a = Lib.Open().Account;
        long id = a.Get_Signature_Id(2001);
        // The expected id is read straight from the signature database, so only a row with
        // SG_Active = 1 counts.
        Assert.Equal(Convert.ToInt64(TestDb.Scalar("TST_SG", "SELECT SG_Id FROM ECS_Signature WHERE SG_AccId = 2001 AND SG_Active = 1")), id);
        Assert.True(id > 0);
        Assert.Equal(0, a.Get_Signature_Id(2003)); // only an inactive one
        string f = Path.GetTempFileName();
        // Get_Signature writes the stored image bytes to the given path; the 16 expected bytes are
        // the whole content of the test row.
        a.Get_Signature(2001, f);
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 }, File.ReadAllBytes(f));
        a.Get_Signature(2003, f); // the old file is removed, nothing is written
        Assert.False(File.Exists(f));
        // Id 0 throws even when a path is given.
        Assert.Throws<InvalidOperationException>(() => a.Get_Signature(0, f));
    }

    [Fact]
    public void IBAN_of_a_known_account_and_of_an_unknown_one()
    {
        var a = Lib.Open().Account;
        // LY + check digits + bank 001 + branch 005 + the number on 15 digits
        string iban = a.IBAN(2001);
        Assert.Equal("LY61001005000000000002001", iban);
        Assert.Equal(iban, a.Get_IBAN(2001));
        // ISO 13616: the first four characters moved to the end, L=21 Y=34, leave 1 modulo 97
        string digits = iban.Substring(4) + "2134" + iban.Substring(2, 2);
        int r = 0;
        // Reduces the number digit by digit modulo 97, so the 27-digit value never has to fit in
        // an int.
        foreach (char ch in digits) r = (r * 10 + (ch - '0')) % 97;
        Assert.Equal(1, r);
        // An unknown account gives an empty IBAN.
        Assert.Equal("", a.IBAN(2999));
    }

    /// <summary>
    /// Returns the column names in order, for comparing headers.
    /// </summary>
    static string[] Names(DataTable dt)
    {
        var r = new string[dt.Columns.Count];
        for (int i = 0; i < r.Length; i++) r[i] = dt.Columns[i].ColumnName;
        return r;
    }
}
