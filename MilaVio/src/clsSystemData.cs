/*
 * Wraps the shared clsGlobal object for callers. Queries and commands are logged first and then
 * passed to its DB object only when Vars.p_CheckPass is set. The transaction calls switch
 * Vars.AutoBeginTrans off and on around the DB's begin, commit and rollback. The remaining members
 * read database names straight from the shared Vars.
 */
using System.Data;


namespace MilaVio
{
    public class clsSystemData
    {
        private clsGlobal p_Glb;
        public string[,] RecordArray = new string[1, 1];
        public clsSystemData(clsGlobal glb)
        {
            p_Glb = glb;
        }

        public DataTable Fill_Table(string sql)
        {
            p_Glb.Add_Sys_Log("clsData Fill_Table", sql);
            DataTable ret = new DataTable();
            // When p_CheckPass is false the SQL is still logged but not run, and an empty new
            // table is returned.
            if (p_Glb.Vars.p_CheckPass) ret = p_Glb.DB.FillDataTable(sql);
            return ret;
        }
        public void ExecuteNonQuery(string sql)
        {
            p_Glb.Add_Sys_Log("clsData ExecuteNonQuery", sql);
            if (p_Glb.Vars.p_CheckPass) p_Glb.DB.ExecuteNonQuery(sql);
        }

        public void SetAutoBeginTrans(bool state = true)
        {
            p_Glb.Vars.AutoBeginTrans = state;
        }
        public void BeginTrans()
        {
            p_Glb.Add_Sys_Log("clsData BeginTrans");
            // BeginTrans turns AutoBeginTrans off, and only Commit or RollBack turn it back on, so
            // each BeginTrans needs one of them to follow.
            p_Glb.Vars.AutoBeginTrans = false;
            p_Glb.DB.Sql_BeginTrans(true);
        }
        public void Commit()
        {
            p_Glb.Add_Sys_Log("clsData Commit");
            p_Glb.DB.Sql_Commit(true);
            p_Glb.Vars.AutoBeginTrans = true;
        }
        public void RollBack()
        {
            p_Glb.Add_Sys_Log("clsData RollBack");
            p_Glb.DB.Sql_RollBack(true);
            p_Glb.Vars.AutoBeginTrans = true;
        }

        public string Databases(int row, int col)
        {
            return p_Glb.Vars.p_Dbases_Array[row, col];
        }

        public string Data_Current { get { return p_Glb.Vars.p_Database_Current; } }
        public string Data_Live { get { return p_Glb.Vars.p_Database_Live; } }
        public string Data_SG { get { return p_Glb.Vars.p_Database_Sign; } }
        public string Data_HS { get { return p_Glb.Vars.p_Database_HS; } }
        public string Data_LCS { get { return p_Glb.Vars.p_Database_LCS; } }
        public string Data_PK { get { return p_Glb.Vars.p_Database_PK; } }
        public string Data_Prev { get { return p_Glb.Vars.p_Database_Prev; } }
        /// <summary>
        /// With two columns, Length/2 is the row count, so a 5x2 array gives 10/2-1 = 4, one less
        /// than the rows.
        /// </summary>
        public int Databases_Count { get { return p_Glb.Vars.p_Dbases_Array.Length / 2-1; } }


    }
}
