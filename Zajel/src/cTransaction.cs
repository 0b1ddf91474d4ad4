/*
 * Posts, deletes and tests journal entries (Kaid) and their related reserves for a session,
 * reading request fields from a flat JSON body. Add_Kaid turns up to nine account lines into one
 * entry per group inside one database transaction. It then records a reserve for each positive
 * line through Add_Temp_Res, all tagged with the request's token. ReleaseRes and DeleteKaid later
 * find those reserves and entries again by the same token. Each public method returns either
 * modFunc.errTag followed by extra fields, or a Set_Json_Error result.
 */
using MilaVio;
using System;
using System.Data;
using System.Linq;
using static Zajel.cStructer;

namespace Zajel
{
  internal class cTransaction
  {
    private cGlobal p_Glb;

    public cTransaction(cGlobal g)
    {
      p_Glb = g;
    }

    #region KAID

    /// <summary>
    /// One request line, filled from the fields ending in _1, _2 and so on; index 0 of the array
    /// keeps its defaults.
    /// </summary>
    internal struct strctKaid_items
    {
      internal string AcNum;
      internal long AccId;
      internal long Amount;
      internal int Code;
      internal long Chq;
      internal int Func;
      internal string Desc;
      internal bool IgnoreBalance;
      internal int Group;
    }

    public string Add_Kaid(Active Act, string Json)
    {
      string sRet = "";
      long nRet = 0;
      string Kaids = "";
      long MainKaidId = 0;

      long nErr = 0;
      string sErrDesc = "";
      // Nothing is parsed or posted unless this library check leaves nErr at 0.
      p_Glb.If_Can_Do_Transaction(Act, ref nErr, ref sErrDesc);
      if (nErr == 0)
      {
        JsonLib jsn = new JsonLib();
        jsn.body = Json;
        int Ccy = modFunc.FixVal(jsn.GetValue("ccy"));
        string Token = jsn.GetValue("r_kaid_order");
        if (Ccy == 0)
        {
          Ccy = Act.Obrilio.System.DefCurrency;
        }
        int cn = 1;
        int gpn = 1;
        // Counts the filled fields among acc_num_1 to acc_num_9 into cn and keeps the largest
        // group number seen in gpn. Example: acc_num_1 and acc_num_2 with group_1=1 and group_2=2
        // give cn 3 and gpn 2, so Items has three slots.
        for (int i = 1; i < 10; i++)
        {
          string Ac = "acc_num_" + i.ToString().Trim();
          if (modFunc.FixNull(jsn.GetValue(Ac)) != "")
          {
            gpn = Math.Max(gpn, modFunc.FixVal(jsn.GetValue("group_" + cn.ToString())));
            cn++;
          }
        }
        long KaidRmt = modFunc.FixLVal(jsn.GetValue("r_kaid"));
        strctKaid_items[] Items = new strctKaid_items[cn];
        for (int i = 1; i < cn; i++)
        {
          string key = "acc_num_" + i.ToString();
          string acnum = jsn.GetValue(key);
          if (acnum != "")
          {
            // Every unknown account sets error 190, and the message names the last one found. With
            // any error, no posting is started.
            Items[i].AcNum = GetAccNum_Sys(Act, acnum);
            Items[i].AccId = Act.Obrilio.Account.Get_Acc_Id(Items[i].AcNum, Ccy);
            if (Items[i].AccId == 0)
            {
              nErr = 190;
              sErrDesc = string.Format("حساب {0} غير موجود", Items[i].AcNum);
            }
            Items[i].Amount = modFunc.FixLVal(jsn.GetValue("amount_" + i.ToString()));
            Items[i].Code = modFunc.FixVal(jsn.GetValue("cod_" + i.ToString()));
            Items[i].Desc = jsn.GetValue("desc_" + i.ToString());
            Items[i].Chq = modFunc.FixLVal(jsn.GetValue("chq_" + i.ToString()));
            Items[i].Func = modFunc.FixVal(jsn.GetValue("func_" + i.ToString()));
            Items[i].IgnoreBalance = modFunc.FixVal(jsn.GetValue("ignr_bal_" + i.ToString())) == 1;
            Items[i].Group = modFunc.FixVal(jsn.GetValue("group_" + i.ToString()));
          }
        }

        if (nErr == 0)
        {
          Act.Obrilio.Data.BeginTrans();

          // Each group becomes its own entry. The library's item list is cleared, the lines of
          // that group with a non-zero account and amount are added, and Kaid_Add posts them.
          // Groups with no lines are skipped, so MainKaidId stays 0 when group 1 is empty.
          for (int gr = 1; gr <= gpn; gr++)
          {
            Act.Obrilio.Transaction.Kaid.Clear();
            int nFound = 0;
            for (int i = 0; i < Items.Length; i++)
            {
              if (Items[i].AccId != 0 && Items[i].Amount != 0 && Items[i].Group == gr)
              {
                Act.Obrilio.Transaction.Kaid.Add_Item(Items[i].AccId, Items[i].Amount, Items[i].Desc, Items[i].Code, Ccy, Items[i].Chq, Func: Items[i].Func, IgnoreBalance: Items[i].IgnoreBalance);
                nFound++;
              }
            }

            if (nFound > 0)
            {
              try
              {
                nRet = Act.Obrilio.Transaction.Kaid.Kaid_Add(null, false, false, Act.BranchId, 0, 0, 0, KaidRmt);
                Kaids += nRet.ToString() + "|";
                if (gr == 1)
                {
                  MainKaidId = nRet;
                }
              }
              catch (Exception)
              {
                // A thrown exception is treated like a 0 result, so the library's last error is
                // reported and the group loop stops.
                nRet = 0;
              }
              if (nRet == 0)
              {
                nErr = Act.Obrilio.System.LastError;
                sErrDesc = Act.Obrilio.System.LastError_Desc;
                break;
              }
              else
              {
                try
                {
                  // Tags the posted entry with the branch, remote id, user and token; ReleaseRes
                  // and DeleteKaid look records up by this token.
                  string sql1 = "UPDATE ECS_Transaction_Group SET TG_BranchId={1},TG_Rmt_Tr_Id={2},TG_Rmt_Usr={3},TG_Rmt_Side=2,TG_token=N'{4}' WHERE TG_Id={0}";
                  Act.Obrilio.System.OpenAdvance("667788");
                  Act.Obrilio.Data.ExecuteNonQuery(string.Format(sql1, nRet, Act.BranchId, KaidRmt, Act.UserId, modFunc.SqlText(Token)));
                }
                catch (Exception)
                {
                  nRet = 0;
                  nErr = 200;
                  sErrDesc = p_Glb.SysErrorLst[200];
                  break;
                }
              }
            }
          }
        }
        int Reserves = 0;
        if (nErr == 0)
        {
          for (int i = 0; i < Items.Length; i++)
          {
            MilaVio.clsStructer.AcTypeInfo acc = Act.Obrilio.Account.Get_Ac_TypeInfo(Items[i].AccId);
            // Reserves are made only for positive amounts on accounts whose type is not 4, and all
            // of them point to the first group's entry.
            if (Items[i].AccId > 0 && acc.AccType != 4 && Items[i].Amount > 0)
            {
              Add_Temp_Res(Act, MainKaidId, Items[i].AccId, Items[i].Amount, Items[i].Desc, Token);
              Reserves++;
            }
          }

          // The reserves are written before the commit, so they belong to the same transaction as
          // the entries.
          Act.Obrilio.Data.Commit();
          // Kaids holds the entry ids joined by |, for example 101|102 for two groups, and the
          // last separator is dropped.
          if (Kaids != "" && Kaids.Substring(Kaids.Length - 1) == "|")
          {
            Kaids = Kaids.Substring(0, Kaids.Length - 1);
          }

          sRet = modFunc.errTag;
          sRet += string.Format(",✓  ♪kaid_list♪ : ♪{0}♪", Kaids);
          sRet += string.Format(",✓  ♪res_count♪ : {0}", Reserves);
        }
        else
        {
          Act.Obrilio.Data.RollBack();
          sRet = modFunc.Set_Json_Error(nErr, sErrDesc);
        }
      }
      else
      {
        sRet = modFunc.Set_Json_Error(nErr, sErrDesc);
      }
      return sRet;
    }

    /// <summary>
    /// Adds a reserve of the type held in system value Const_ResRMT and records it in RMT_Res_Kaid
    /// with state 1, the token and the entry id; ReleaseRes reads these rows back. Returns true
    /// only when the branch is above 0 and the follow-up user update runs without an exception.
    /// </summary>
    private bool Add_Temp_Res(Active Act, long LocalTrans, long AccId, long Amount, string Desc, string Token)
    {
      bool bRet = false;
      int ResType = modFunc.FixVal(Act.Obrilio.System.SystemValue_Get("Const_ResRMT"));
      long nRet = Act.Obrilio.Resierve.Add(AccId, Amount, ResType, Desc + " - من فرع " + Act.BranchId.ToString());
      string sql_Trans = "INSERT INTO RMT_Res_Kaid(Kid_Id,AccId,ResId,Brn,token,state,Amount)VALUES({0},{1},{2},{3},N'{4}',{5},{6})";
      Act.Obrilio.System.OpenAdvance("667788");
      Act.Obrilio.Data.ExecuteNonQuery(string.Format(sql_Trans, LocalTrans, AccId, nRet, Act.BranchId, modFunc.SqlText(Token), 1, Amount));
      if (Act.BranchId > 0)
      {
        sql_Trans = "UPDATE ECS_Transaction_Group SET TG_Rmt_Usr = {1} WHERE(TG_Id = {0})";
        try
        {
          Act.Obrilio.Data.ExecuteNonQuery(string.Format(sql_Trans, LocalTrans, Act.UserId));
          bRet = true;
        }
        catch (Exception)
        {
        }
      }
      return bRet;
    }
    #endregion

    /// <summary>
    /// %IN% and %OUT% are replaced by the branch's configured account numbers, and any other %...%
    /// text by an empty string. Then only the part after the first dot is kept. Example: 12.3456
    /// gives 3456, 3456 stays 3456, and a.b.c gives b.
    /// </summary>
    private string GetAccNum_Sys(Active Act, string AccNum)
    {
      string sRet = AccNum.Trim();
      if (sRet.StartsWith("%") && sRet.EndsWith("%"))
      {
        sRet = "";
        switch (AccNum.ToUpper().Trim())
        {
          case "%IN%":
            sRet = Act.Obrilio.System.RMT_SystemValue_Get("RMT_ACC_WST_In", Act.BranchId);
            break;
          case "%OUT%":
            sRet = Act.Obrilio.System.RMT_SystemValue_Get("RMT_ACC_WST_Out", Act.BranchId);
            break;
        }
      }
      string g = sRet.Trim();
      if (!g.Contains("."))
      {
        g = "." + g;
      }
      sRet = g.Split('.')[1];
      return sRet;
    }

    public string ReleaseRes(Active Act, string Token)
    {
      string sRet = "";
      long nErr = 0;
      string sErrDesc = "";
      DataTable dt = new DataTable();

      string sql = "SELECT AccId,ResId,State FROM RMT_Res_Kaid WHERE(token = N'{0}')";
      Act.Obrilio.System.OpenAdvance("667788");
      dt = Act.Obrilio.Data.Fill_Table(string.Format(sql, modFunc.SqlText(Token)));
      if (dt.Rows.Count > 0)
      {
        Act.Obrilio.Data.BeginTrans();
        try
        {
          // Only the first row's State decides: 0 means the token's reserves were already
          // released, which gives 195.
          if (modFunc.FixVal(dt.Rows[0]["State"]) == 0)
          {    //already back
            nErr = 195;
            sErrDesc = p_Glb.SysErrorLst[195];
            Act.Obrilio.Data.RollBack();
          }
          else
          {
            // Deletes every reserve for the token, then sets State to 0 on all its rows, so a
            // second call gets 195.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
              long rsId = modFunc.FixLVal(dt.Rows[i]["ResId"]);
              long acc = modFunc.FixLVal(dt.Rows[i]["AccId"]);
              Act.Obrilio.Resierve.Delete(acc, rsId);
            }

            sql = "UPDATE RMT_Res_Kaid SET State = 0 WHERE(token = N'{0}')";
            Act.Obrilio.System.OpenAdvance("667788");
            Act.Obrilio.Data.ExecuteNonQuery(string.Format(sql, modFunc.SqlText(Token)));
            Act.Obrilio.Data.Commit();
            sRet = modFunc.errTag;
            sRet += string.Format(",✓  ♪remove♪ : 1");
          }
        }
        catch (Exception)
        {
          // Any exception while releasing rolls everything back and reports 197.
          Act.Obrilio.Data.RollBack();
          nErr = 197;
          sErrDesc = p_Glb.SysErrorLst[197];
        }
      }
      else
      {
        nErr = 196;
        sErrDesc = p_Glb.SysErrorLst[196];
      }
      if (nErr != 0)
      {
        sRet = modFunc.Set_Json_Error(nErr, sErrDesc);
      }

      return sRet;
    }

    /// <summary>
    /// With test 0, deletes every entry tagged with Token in one transaction, in id order, stopping
    /// at the first failure and rolling back. Any other test value only asks Test_Delete about each
    /// entry and changes nothing. Auto-begin is switched off while the explicit transaction is open
    /// and switched back on afterwards. A token with no entries gives 198.
    /// </summary>
    public string DeleteKaid(Active Act, string Token, int test)
    {
      string sRet = "";
      long nErr = 0;
      string sErrDesc = "";

      string sql = "SELECT TG_Id FROM ECS_Transaction_Group WHERE(TG_token = N'{0}')GROUP BY TG_Id ORDER BY TG_Id";
      DataTable dt = Act.Obrilio.Data.Fill_Table(string.Format(sql, modFunc.SqlText(Token)));
      if (dt.Rows.Count > 0)
      {
        if (test == 0)
        {
          Act.Obrilio.Data.SetAutoBeginTrans(false);
          Act.Obrilio.Data.BeginTrans();
        }

        for (int i = 0; i < dt.Rows.Count; i++)
        {
          long KaidId = modFunc.FixLVal(dt.Rows[i][0]);

          if (test == 0)
          {
            if (!Act.Obrilio.Transaction.Kaid.Kaid_Delete(KaidId, false))
            {
              sErrDesc = Act.Obrilio.System.LastError_Desc;
              nErr = Act.Obrilio.System.LastError;
            }
          }
          else
          {
            // A non-empty message from Test_Delete means the entry cannot be deleted; it is
            // reported as 197.
            sErrDesc = Act.Obrilio.Transaction.Kaid.Test_Delete(KaidId);
            if (sErrDesc != "")
            {
              nErr = 197;
            }
          }
          if (sErrDesc != "")
          {
            break;
          }
        }
        if (test == 0)
        {
          if (sErrDesc == "")
          {
            Act.Obrilio.Data.Commit();
          }
          else
          {
            Act.Obrilio.Data.RollBack();
          }
          Act.Obrilio.Data.SetAutoBeginTrans(true);
        }
      }
      else
      {
        nErr = 198;
        sErrDesc = p_Glb.SysErrorLst[198];
      }
      if (nErr != 0)
      {
        sRet = modFunc.Set_Json_Error(nErr, sErrDesc);
      }
      else
      {
        sRet = modFunc.errTag;
      }
      return sRet;
    }

  }
}
