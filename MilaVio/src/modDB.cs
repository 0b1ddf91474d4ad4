/*
 * Runs SQL over the single connection kept in p_Glb.Vars, and each method acts only while that
 * connection is open. Queries return a DataSet or DataTable. Commands report success both as the
 * returned bool and through the shared p_ExecuteOk and p_Error_Desc fields, which the next command
 * overwrites. The transaction helpers issue BEGIN, COMMIT and ROLLBACK for transaction T1 as plain
 * commands, and only when AutoBeginTrans or force is set.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
namespace MilaVio
{
    class modDB
    {
        clsGlobal p_Glb;
        public modDB(clsGlobal glb)
        {
            this.p_Glb = glb;
        }

        /// <summary>
        /// A closed connection gives an empty DataSet with no tables; errors from Fill are not
        /// caught here and reach the caller.
        /// </summary>
        public DataSet FillDataSet(string sql)
        {
            DataSet ds = new DataSet();
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                SqlDataAdapter da = new SqlDataAdapter(sql, p_Glb.Vars.p_Conn);
                da.Fill(ds);
                da.Dispose();
            }
            return ds;
        }
        /// <summary>
        /// A closed connection gives an empty table. A failed Fill leaves the DataSet without a
        /// table, so reading it throws and the caller learns of the failure.
        /// </summary>
        public DataTable FillDataTable(string sql)
        {
            DataTable dt = new DataTable();
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                SqlDataAdapter da = new SqlDataAdapter(sql, p_Glb.Vars.p_Conn);
                DataSet ds = new DataSet();
                try
                {
                    da.Fill(ds);
                }
                catch (Exception)
                {
                }
                da.Dispose();
                // Only the first result set is kept; a batch that returns several tables yields
                // just the first.
                dt = ds.Tables[0];
            }
            return dt;
        }
        /// <summary>
        /// The same as FillDataTable(sql), with the values passed as parameters.
        /// </summary>
        public DataTable FillDataTable(string sql, params SqlParameter[] prm)
        {
            DataTable dt = new DataTable();
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                SqlDataAdapter da = new SqlDataAdapter(sql, p_Glb.Vars.p_Conn);
                da.SelectCommand.Parameters.AddRange(prm);
                // Because dt is filled directly, a failed Fill returns an empty or partly filled
                // table rather than throwing as FillDataTable(sql) does.
                try { da.Fill(dt); }
                catch (Exception) { }
                // Clearing detaches the SqlParameter objects, which can belong to only one
                // collection at a time, so callers may reuse them on another command.
                da.SelectCommand.Parameters.Clear();
                da.Dispose();
            }
            return dt;
        }
        public long IDENTITY()
        {
            long ID = 0;
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                // @@IDENTITY holds the last identity value made on this connection in any scope,
                // so this must run right after the INSERT it reports on, with no other insert
                // between.
                DataTable dt = FillDataTable("SELECT @@IDENTITY");
                if (dt.Rows.Count>0)
                    ID = modFunc.FixInt(dt.Rows[0].ItemArray.GetValue(0).ToString());
            }
            return ID;
        }
        /// <summary>
        /// Returns true on success and false on failure or a closed connection; p_ExecuteOk and
        /// p_Error_Desc keep that outcome.
        /// </summary>
        public bool ExecuteNonQuery(string sql)
        {
            p_Glb.Vars.p_Error_Desc="";
            p_Glb.Vars.p_ExecuteOk = true;
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                SqlCommand cmdI = new SqlCommand(sql, p_Glb.Vars.p_Conn);
                cmdI.CommandTimeout = p_Glb.Vars.p_SystemTimeout;
                try
                {
                    cmdI.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    p_Glb.Vars.p_ExecuteOk = false;
                    p_Glb.Vars.p_Error_Desc = e.Message.ToString();
                }
                cmdI.Dispose();
            }
            else
            {
                p_Glb.Vars.p_ExecuteOk = false;
                p_Glb.Vars.p_Error_Desc = "Connection Close!";
            }
            return p_Glb.Vars.p_ExecuteOk;
        }
        /// <summary>
        /// The same as ExecuteNonQuery(sql), with the values passed as parameters.
        /// </summary>
        public bool ExecuteNonQuery(string sql, params SqlParameter[] prm)
        {
            p_Glb.Vars.p_Error_Desc = "";
            // Starts false and becomes true only after the command runs, so a closed connection or
            // an exception both return false.
            p_Glb.Vars.p_ExecuteOk = false;
            if (p_Glb.Vars.p_Conn.State == ConnectionState.Open)
            {
                SqlCommand cmdI = new SqlCommand(sql, p_Glb.Vars.p_Conn);
                cmdI.CommandTimeout = p_Glb.Vars.p_SystemTimeout;
                cmdI.Parameters.AddRange(prm);
                try { cmdI.ExecuteNonQuery(); p_Glb.Vars.p_ExecuteOk = true; }
                catch (Exception e) { p_Glb.Vars.p_Error_Desc = e.Message; }
                cmdI.Parameters.Clear();
                cmdI.Dispose();
            }
            else
                p_Glb.Vars.p_Error_Desc = "Connection Close!";
            return p_Glb.Vars.p_ExecuteOk;
        }
        public void Sql_BeginTrans(bool force = false)
        {
            // The flag is read at each call, so a BEGIN and its COMMIT or ROLLBACK must see the
            // same AutoBeginTrans or force value to stay paired; the outcome lands only in
            // p_ExecuteOk and p_Error_Desc.
            if (p_Glb.Vars.AutoBeginTrans | force)
                ExecuteNonQuery("BEGIN TRAN T1;");
        }
        public void Sql_Commit(bool force = false)
        {
            if (p_Glb.Vars.AutoBeginTrans | force)
                ExecuteNonQuery("Commit TRAN T1;");
        }
        public void Sql_RollBack(bool force = false)
        {
            if (p_Glb.Vars.AutoBeginTrans | force)
                ExecuteNonQuery("Rollback TRAN T1;");
        }
    }
}
