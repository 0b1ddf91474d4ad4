/*
 * Totals the clearance amounts of one account through the shared database helper, returning 0
 * whenever the query or the read of its single result throws.
 */
using System;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Data;
namespace MilaVio
{
    class modClearance
    {
        clsGlobal p_Glb;
        public modClearance(clsGlobal glb)
        {
            this.p_Glb = glb;
        }

        public long Internal_GetClearanceSum(long AccId)
        {
            string sql="";

            sql = @"SELECT SUM(CL_Amount) AS CL_Total FROM ECS_V_Clearans WHERE CL_AccId ={0} AND CL_State=0 AND CL_ReturnDate IS NULL";
            sql = string.Format(sql,AccId);

            long CL_Total = 0;
            try
	        {	
		        // A closed connection gives an empty table, so Rows[0] throws and the catch keeps
		        // CL_Total at 0.
		        DataTable dt= p_Glb.DB.FillDataTable(sql);
                CL_Total = modFunc.FixLong(dt.Rows[0][0]);
                dt.Dispose();
	        }
	        catch (Exception)
	        {	
	        }

            return CL_Total;
        }
    }
}
