/*
 * Public entry points for holds on accounts. Each method logs its arguments through Add_Sys_Log,
 * then hands the call to the shared p_Glb.Resierve module and returns that module's result
 * unchanged.
 */
using System;

namespace MilaVio
{
    /// <summary>
    /// عمليات على الحجوزات
    /// </summary>
    public class clsResierve
    {
        private clsGlobal p_Glb;

        public clsResierve(clsGlobal glb)
        {
            p_Glb = glb;
        }
        /// <summary>
        /// اضافة حجز
        /// </summary>
        /// <param name="EndDate">لاويكون حجز مؤقت</param>
        public long Add(long AccId, long Amount, int Reason, string Desc, long ChqNo = 0, int BankId = 0, int BranchId = 0, bool AddUserID = false, DateTime EndDate = new DateTime())
        {
            p_Glb.Add_Sys_Log("clsResirev Add", AccId, Amount, Reason, Desc, ChqNo, BankId, BranchId, AddUserID, EndDate);
            return p_Glb.Resierve.InternalReserveAdd(AccId, Amount, Reason, Desc, ChqNo, BankId, BranchId, AddUserID, EndDate);
        }

        /// <summary>
        /// This overload discards the module's result, so callers cannot tell whether the hold was
        /// removed.
        /// </summary>
        public void Delete(long AccId, long RB_Id, long Amount = 0)
        {
            p_Glb.Add_Sys_Log("clsResirev Delete", AccId, RB_Id, Amount);
            p_Glb.Resierve.InternalReserveDelete(AccId, RB_Id, Amount); 
        }
        public bool Delete(long Res_Id, int ResReas = 0)
        {
            p_Glb.Add_Sys_Log("clsResirev Delete", Res_Id);
            return p_Glb.Resierve.InternalReserveDelete(Res_Id, ResReas);
        }

    }
}
