/*
 * Holds the plain data types passed between the request handlers. Active describes a logged-in
 * session with its library handle, user and branch, Order_Details holds the fields of an order,
 * and AccountChek carries the outcome of an account check.
 */
using System;
using MilaVio;


namespace Zajel
{
  public class cStructer
  {
    public cStructer()
    {

    }
    public struct Order_Details
    {
      internal DateTime BusDate;
      internal int UserId;
      internal string UserName;
      internal int BankId;
      internal int Br_From;
      internal int Br_To;
      internal int App_Id;
      internal bool Is_HQ;
      internal bool Is_Valid;
      internal string Order;
      internal int Error;
      internal string Error_Desc;
    }

    public struct Active
    {
      internal MilaVio.Main Obrilio;
      internal int UserId;
      internal string UserName;
      internal int BranchId;
      internal bool Is_HQ;
      internal DateTime LastUse;
      internal string Order;
      internal DateTime BusDate;
    }

    /// <summary>
    /// Columns of Get_History(..., Ignore_Format: true, Ignore_MergeDescription: true).
    /// </summary>
    internal enum TRANSACTION_COL { TR_ID = 0, TR_DATE_STR = 1, REFERANCE = 2, NARRAT = 3, US_NARRAT = 4, MVM_AMOUNT = 5, MVM_OUT_AMOUNT = 6 }

    public struct AccountChek
    {
      internal long Acc_Id;
      internal string Ac_Num;
      internal int CCY;
      /// <summary>
      /// 0 means the account passed CheckAcc. Otherwise ErrDesc holds the message and the account
      /// fields keep their defaults.
      /// </summary>
      internal long Error;
      internal string ErrDesc;
    }

  }
}
