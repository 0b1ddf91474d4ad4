/*
 * Adds and removes holds on accounts. Each hold is a row in ECS_Res_Balance, and may have a cheque
 * detail row in ECS_Res_Details that uses the same id. Adding a hold inserts the balance row and
 * reads back its identity. If a cheque number is given, it checks the cheque's state through
 * p_Glb.Cheque before it records the detail row and sets the cheque to state 7. Deleting a hold
 * removes both rows, resets the cheque to state 0 and writes an "RS3" history row. The database,
 * the cheque calls, the business date, the current user and the error number all come from the
 * clsGlobal passed to the constructor.
 */
using System;
using System.Data.SqlClient;
using System.Linq;

namespace MilaVio
{
    internal class modResierve
    {
        /// <summary>
        /// Shared context set once in the constructor; every query, cheque call and session value
        /// in this class goes through it.
        /// </summary>
        private clsGlobal p_Glb;
        public modResierve(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// Returns true only when the balance row existed and its delete succeeded. The history
        /// row's value is the Amount argument, which defaults to 0.
        /// </summary>
        public bool InternalReserveDelete(long AccId, long RB_Id, long Amount = 0)
        {
            bool ret = false;

            // These defaults stay in place for any table that has no row, and are then written
            // into the history row.
            DateTime ResDate = new DateTime();
            int ResReas = 0;
            string ResDesc = "";

            long Chq_No = 0;
            int Chq_Bank = 0;
            int Chq_Branch = 0;

            string Sql = string.Format("select RB_Date, RB_ResReas, RB_Amount, RB_Desc from ECS_Res_Balance Where RB_AccId={0} and RB_Id={1}", AccId, RB_Id);
            var Dt = p_Glb.DB.FillDataTable(Sql);
            bool Found = false;

            if (Dt.Rows.Count > 0)
            {
                Found = true;
                DateTime TMP_Date = new DateTime();
                // A null date skips FixDate, and IsDate then decides whether the value replaces
                // the default.
                if (!(Dt.Rows[0]["RB_Date"] == DBNull.Value))
                    TMP_Date = modFunc.FixDate(Dt.Rows[0]["RB_Date"]);

                if (modFunc.IsDate(TMP_Date))
                    ResDate = TMP_Date;

                ResReas = modFunc.FixInt(Dt.Rows[0]["RB_ResReas"]);
                ResDesc = modFunc.FixNull(Dt.Rows[0]["RB_Desc"]);
                // ret reports only whether the balance row delete succeeded; the detail delete
                // result is ignored.
                ret = p_Glb.DB.ExecuteNonQuery(string.Format("Delete from ECS_Res_Balance Where RB_AccId={0} and RB_Id={1}", AccId, RB_Id));

            }


            // Detail rows are matched by hold id alone, not by account, and are looked up even
            // when no balance row was found.
            Sql = string.Format("SELECT RD_Chq_No,RD_Bank_Id,RD_Branch_Id FROM ECS_Res_Details WHERE(RD_Id = {0})", RB_Id);
            Dt = p_Glb.DB.FillDataTable(Sql);
            if (Dt.Rows.Count > 0)
            {
                Found = true;
                Chq_No = modFunc.FixLong(Dt.Rows[0]["RD_Chq_No"]);
                Chq_Bank = modFunc.FixInt(Dt.Rows[0]["RD_Bank_Id"]);
                Chq_Branch = modFunc.FixInt(Dt.Rows[0]["RD_Branch_Id"]);
                p_Glb.DB.ExecuteNonQuery(string.Format("Delete FROM ECS_Res_Details WHERE(RD_Id = {0})", RB_Id));
                // State 0 releases the cheque, undoing the state 7 that InternalReserveAdd sets.
                if (Chq_No != 0)
                    p_Glb.Cheque.Internal_Chq_Set_State(AccId, Chq_No, 0,"");
            }


            // Found is set when either the balance row or the cheque detail row was found, so a
            // history row is written even if only one of the two tables held the hold.
            if (Found == true)
            {
                // HS_Change_Date gets the business date and HS_Date gets the hold's own date. Both
                // are formatted as yyyy-MM-dd for CONVERT style 102, and quotes in the description
                // are doubled.
                Sql = "INSERT INTO ECS_History(HS_AccId,HS_FuncType,HS_Change_Date,HS_OldId,HS_Date,HS_UserId,HS_Value,HS_ResReas,HS_Desc,HS_ChqNo,HS_Bank_Id,HS_Branch_Id)";
                Sql += " VALUES({0},N'{1}',CONVERT(DATETIME, '{2} 00:00:00', 102),{3},CONVERT(DATETIME, '{4} 00:00:00', 102),{5},{6},{7},N'{8}',N'{9}',{10},{11})";

                p_Glb.DB.ExecuteNonQuery(string.Format(Sql, new object[] { AccId, "RS3", p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd"), 
                  RB_Id, ResDate.ToString("yyyy-MM-dd"), p_Glb.Vars.p_Current_User_Id, 
                Amount, ResReas, (ResDesc ?? "").Replace("'", "''"), Chq_No, Chq_Bank, Chq_Branch}));

            }
            return ret;
        }
        /// <summary>
        /// Finds the hold's account and then calls the full overload without an Amount. For
        /// example, with ResReas 3 and a hold whose reason is 5, no row matches, nothing is deleted
        /// and false is returned.
        /// </summary>
        public bool InternalReserveDelete(long RB_Id, int ResReas = 0)
        {
            bool ret = false;
            string Sql = string.Format("SELECT RB_AccId FROM ECS_Res_Balance WHERE(RB_Id = {0})", RB_Id);
            if (ResReas !=0)
                 Sql = string.Format("SELECT RB_AccId FROM ECS_Res_Balance WHERE RB_Id={0} and RB_ResReas={1}", RB_Id, ResReas);
            var Dt = p_Glb.DB.FillDataTable(Sql);
            if (Dt.Rows.Count > 0)
            {
                long AccId = modFunc.ValLong(Dt.Rows[0][0]);
                ret = InternalReserveDelete(AccId, RB_Id);
            }

            return ret;
        }

        /// <summary>
        /// Returns the new hold id, or 0 when the account is the current user's own (error 9201).
        /// The default EndDate means no end date, so RB_EndFlag is 0.
        /// </summary>
        public long InternalReserveAdd(long AccId, long Amount, int Reason, string Desc, long ChqNo = 0, int BankId = 0, int BranchId = 0, bool AddUserID = false, DateTime EndDate = new DateTime())
        {
            p_Glb.Error_Clear();
            long RB_Id = 0;
            if (p_Glb.Vars.p_Current_User_AccId == AccId)
                p_Glb.Vars.p_ErrorNumber = 9201;
            if (p_Glb.Vars.p_ErrorNumber == 0)
            {
                string Sql = "";
                int AddUser = 0;
                int FlagEnd = 0;
                if (AddUserID)
                    AddUser = p_Glb.Vars.p_Current_User_Id;
                // EndDate is always passed to string.Format, but only this template uses the {7}
                // slot.
                if (EndDate != new DateTime())
                {
                    FlagEnd = 1;
                    Sql = "INSERT INTO ECS_Res_Balance(RB_Date,RB_AccId,RB_ResReas,RB_Amount,RB_Desc,RB_User,RB_EndFlag,RB_EndDate)VALUES(CONVERT(DATETIME,'{0} 00:00:00',102),{1},{2},{3},N'{4}',{5},{6},CONVERT(DATETIME,'{7} 00:00:00',102))";
                }
                else
                    Sql = "INSERT INTO ECS_Res_Balance(RB_Date,RB_AccId,RB_ResReas,RB_Amount,RB_Desc,RB_User,RB_EndFlag)VALUES(CONVERT(DATETIME,'{0} 00:00:00',102),{1},{2},{3},N'{4}',{5},{6})";
                p_Glb.DB.ExecuteNonQuery(string.Format(Sql, new object[] { p_Glb.Vars.p_Business_Date.ToString("yyyy-MM-dd"), AccId, Reason, Amount, (Desc ?? "").Replace("'", "''"),AddUser, FlagEnd, EndDate.ToString("yyyy-MM-dd") }));
                // The new hold's id links the detail row and the cheque note to it.
                RB_Id = p_Glb.DB.IDENTITY();
                // The balance row is already saved here, so a cheque error still returns a nonzero
                // id; callers tell the two cases apart by p_ErrorNumber.
                if (ChqNo > 0)
                {
                    int State = p_Glb.Cheque.Internal_Chq_Get_State(AccId, ChqNo);

                    // A used, unknown or otherwise held cheque sets an error number, and then the
                    // cheque is neither recorded with the hold nor set to state 7.
                    if (State == 1) p_Glb.Vars.p_ErrorNumber = 9702;
                    if (State == -1) p_Glb.Vars.p_ErrorNumber = 9700;
                    if (State > 1) p_Glb.Vars.p_ErrorNumber = 9701;

                    if (p_Glb.Vars.p_ErrorNumber == 0)
                    {
                        p_Glb.DB.ExecuteNonQuery(string.Format("INSERT INTO ECS_Res_Details(RD_Id,RD_Chq_No,RD_Bank_Id,RD_Branch_Id)VALUES({0},N'{1}',{2},{3})", new object[] { RB_Id, ChqNo, BankId, BranchId }));

                        p_Glb.Cheque.Internal_Chq_Set_State(AccId, ChqNo, 7, "حجز صك رقم " + RB_Id.ToString());
                    }

                }

            }
            // Stays 0 only when error 9201 prevented the insert.
            return RB_Id;
        }
    }
}
