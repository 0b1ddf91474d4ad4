namespace MilaVio
{
    /// <summary>
    /// المقاصة
    /// </summary>
    public class clsClearans
    {
        private clsGlobal p_Glb;

        public clsClearans(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// مجموع صكوك المقاصة المفتوحة على الحساب
        /// </summary>
        public long GetClearanceSum(long AccId)
        {
            p_Glb.Add_Sys_Log("GetClearanceSum", AccId);
            return p_Glb.Clearance.Internal_GetClearanceSum(AccId);
        }
    }
}
