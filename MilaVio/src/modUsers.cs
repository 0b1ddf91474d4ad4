/*
 * Reads a user's three limits from ECS_Users by US_Id into the ref arguments. All three are set to
 * zero first, so an unknown id yields zeros; each column goes through FixLong.
 */
using System.Data;
using System.Data.SqlClient;

namespace MilaVio
{
    class modUsers
    {
        clsGlobal p_Glb;
        public modUsers(clsGlobal glb)
        {
            this.p_Glb = glb;
        }

        /// <summary>
        /// سقوف المستخدم: الدائن والمدين والتسهيلات
        /// </summary>
        public void Get_User_Limit(long User_Id, ref long CLimit, ref long DLimit, ref long FLimit)
        {
            CLimit = 0; DLimit = 0; FLimit = 0;
            DataTable dt = p_Glb.DB.FillDataTable("SELECT US_CLimit,US_DLimit,US_FLimit FROM ECS_Users WHERE US_Id=@Id", new SqlParameter("@Id", User_Id));
            if (dt.Rows.Count > 0)
            {
                CLimit = modFunc.FixLong(dt.Rows[0]["US_CLimit"]);
                DLimit = modFunc.FixLong(dt.Rows[0]["US_DLimit"]);
                FLimit = modFunc.FixLong(dt.Rows[0]["US_FLimit"]);
            }
        }
    }
}
