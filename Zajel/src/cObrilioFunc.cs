/*
 * Helpers that turn library state and query results into response fragments, written with the ✓
 * and ♪ markers used by the other result builders. FooterResult reports the session's system
 * values, CheckAcc decides whether an account may be used, and RunSQL runs a SELECT and returns
 * one page of its rows. Errors come back as codes, with messages looked up in the shared cGlobal's
 * SysErrorLst or built by modFunc.Set_Json_Error.
 */
using MilaVio;
using System;
using System.Data;
using System.Linq;
using static Zajel.cStructer;

namespace Zajel
{
  internal class cObrilioFunc
  {
    cGlobal p_Glb;
    public cObrilioFunc(cGlobal g)
    {
      p_Glb = g;
    }

    /// <summary>
    /// Every entry starts with ",✓", so the result is appended after other fields. With Empty set,
    /// Act is not read and every field is zero or empty; otherwise need_login is added only when
    /// the session has no user name.
    /// </summary>
    internal string FooterResult(Active Act, bool Empty = false)
    {
      string sRet = "";
      if (Empty)
      {
        sRet = ",✓♪bnk_id♪ : 0";
        sRet += ",✓♪brn_id♪ : 0";
        sRet += ",✓♪bus_date♪ : ♪♪";
        sRet += ",✓♪eod_state♪ : 0";
        sRet += ",✓♪remote_state♪ : 0";
        sRet += ",✓♪server_datetime♪ : ♪♪";
        sRet += ",✓♪key♪ : ♪♪";
        sRet += ",✓♪order_id♪ : ♪♪";
      }
      else
      {
        sRet = string.Format(",✓♪bnk_id♪ : {0}", Act.Obrilio.System.Bank_Id);
        sRet += string.Format(",✓♪brn_id♪ : {0}", Act.Obrilio.System.Branch_Id);
        sRet += string.Format(",✓♪bus_date♪ : ♪{0}♪", Act.Obrilio.System.Business_Date.ToString("yyyy/MM/dd"));
        sRet += string.Format(",✓♪eod_state♪ : {0}", modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("Mode_EOD_State")));
        sRet += string.Format(",✓♪remote_state♪ : {0}", modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("RMT_RemoteActive")));
        sRet += string.Format(",✓♪server_datetime♪ : ♪{0}♪", Act.Obrilio.System.Get_ServerDateTime().ToString("yyyy/MM/dd HH:mm:ss"));
        sRet += string.Format(",✓♪key♪ : ♪{0}♪", Act.Obrilio.System.Session_Id);
        sRet += string.Format(",✓♪order_id♪ : ♪{0}♪", Act.Order);
        if (Act.UserName.Trim() == "")
        {
          sRet += ",✓♪need_login♪ : 1";
        }
      }
      return sRet;
    }

    internal int GetRemoteActive(Active Act)
    {
      return modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("RMT_RemoteActive"));
    }

    /// <summary>
    /// Error stays 0, and Acc_Id, Ac_Num and CCY are filled, only when the account passes. An
    /// Acc_Id of 0 gives 190 without a query, and HQ callers skip both state checks.
    /// </summary>
    public AccountChek CheckAcc(Active Act, long Acc_Id)
    {
      AccountChek Acc = new AccountChek();
      Acc.Error = 0;
      Acc.ErrDesc = "";

      if (Acc_Id == 0)
      {
        Acc.Error = 190;
        Acc.ErrDesc = "هذا الحساب غير موجود";
      }
      else
      {
        string attrib = "";
        int acState = 0;
        string acnum = "";
        int Ccy = 0;

        Act.Obrilio.System.OpenAdvance("667788");
        DataTable dt = Act.Obrilio.Data.Fill_Table(string.Format("SELECT MA_SC39,Ma_AcState,Ma_AcNum,Ma_Ccy FROM ECS_Master_SC INNER JOIN ECS_Master ON MS_AccId = ECS_Master.Ma_AccId WHERE Ma_ConfAcc = 1 and MA_AccId={0}", Acc_Id));
        if (dt.Rows.Count > 0)
        {
          attrib = dt.Rows[0]["MA_SC39"].ToString().Trim();
          if (attrib == "")
          {
            attrib = "1";
          }
          acState = modFunc.FixVal(dt.Rows[0]["Ma_AcState"]);
          acnum = dt.Rows[0]["Ma_AcNum"].ToString().Trim();
          Ccy = modFunc.FixVal(dt.Rows[0]["Ma_Ccy"]);
        }
        // Padding with two zeros lets both flag characters be read even when MA_SC39 is one
        // character long or no row was found. Example: an empty MA_SC39 becomes "1" and then
        // "100", which passes; no matching row gives "00", which fails with 192 for a non-HQ
        // caller.
        attrib = attrib + "00";
        bool isStop = attrib.Substring(0, 1) == "1";
        bool byPassStop = attrib.Substring(1, 1) == "1";

        // The state check comes first: only states 0 and 9 are accepted, so an account failing
        // both checks reports 191.
        if (acState != 0 & acState != 9 & !Act.Is_HQ)
        {
          Acc.Error = 191;
          Acc.ErrDesc = p_Glb.SysErrorLst[191];
        }
        else if ((!isStop | byPassStop) & !Act.Is_HQ)
        {
          Acc.Error = 192;
          Acc.ErrDesc = p_Glb.SysErrorLst[192];
        }
        else
        {
          Acc.Acc_Id = Acc_Id;
          Acc.Ac_Num = acnum;
          Acc.CCY = Ccy;
        }
      }
      return Acc;
    }

    internal string RunSQL(Active Act, string sql, int Page = 1)
    {
      string sRet = "";
      int Err = 0;
      string sErrDesc = "";

      DataTable dt = new DataTable();
      // Padding to seven characters lets short text be compared. Text not starting with SELECT is
      // prefixed with xxx before it is run, and any exception from Fill_Table becomes error 400.
      if ((sql.Trim().ToUpper() + "       ").Substring(0, 7) != "SELECT ")
      {
        sql = "xxx" + sql;
      }

      try
      {
        Act.Obrilio.System.OpenAdvance("667788");
        dt = Act.Obrilio.Data.Fill_Table(sql);
      }
      catch (Exception)
      {
        Err = 400;
        sErrDesc = p_Glb.SysErrorLst[Err];
      }

      if (Err == 0)
      {
        Page = Page < 1 ? 1 : Page;
        int totPage = 0;
        int totRows = dt.Rows.Count;
        int RowCount = 0;

        if (totRows > 0)
        {
          // Ceiling division by modFunc.RowsCount, after which the page is clamped into range.
          // Example with RowsCount 20 and 45 rows: totPage is 2, raised to 3; page 5 becomes 3,
          // which returns rows 40 to 44.
          totPage = totRows / modFunc.RowsCount;
          if ((totPage * modFunc.RowsCount) < totRows)
          {
            totPage++;
          }
          Page = Page > totPage ? totPage : Page;

          int Fr = ((Page - 1) * modFunc.RowsCount);
          int To = Fr + modFunc.RowsCount;
          To = To > totRows ? totRows : To;

          if (Fr <= totRows)
          {
            for (int r = Fr; r < To; r++)
            {
              string Row = "";
              for (int c = 0; c < dt.Columns.Count; c++)
              {
                // Columns are named by position (f1, f2 and so on), not by their SQL names; DBNull
                // becomes an empty string.
                string itm = "f" + (c + 1).ToString().Trim();
                string val = "";
                if (dt.Rows[r][c] != DBNull.Value)
                {
                  val = dt.Rows[r][c].ToString().Trim();
                }
                Row += string.Format("  ✓  ♪{0}♪ : ♪{1}♪,", itm, val);
              }

              if (Row != "")
              {
                Row = Row.Substring(0, Row.Length - 1);
              }
              sRet += "{" + Row + "},✓";
              RowCount++;
            }
          }
        }
        // Drops the separator after the last row so the data array has no trailing entry.
        if (sRet != "" && sRet.Substring(sRet.Length - 2) == ",✓")
        {
          sRet = sRet.Substring(0, sRet.Length - 2);
        }
        sRet = modFunc.errTag +
                                string.Format(",✓  ♪total_cols♪ : {0},✓ ♪page♪ : {1},✓  ♪total_pages♪ : {2},✓  ♪page_rows♪ : {3},✓  ♪total_rows♪ : {4},✓",
                                dt.Columns.Count, Page, totPage, RowCount, totRows)
                                 + "  ♪data♪ : [ ✓"
                                 + sRet +
                                 " ]";
      }
      else
      {
        sRet = modFunc.Set_Json_Error(Err, sErrDesc);
      }
      return sRet;
    }

  }

}
