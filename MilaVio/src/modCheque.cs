/*
 * Manages cheque books and cheque usage through SQL against three tables. ECS_Chq_Iss holds issued
 * books as a first number and a page count. ECS_Chq_Used holds runs of used numbers per book as a
 * first and last number. ECS_Chq_State holds state records that the ECS_Get_Chq_State procedure
 * reads. internal_Get_Last_Chq proposes the first number for a new book, internal_Check_Chq tests
 * a range against issued books, and the Set_To_Use and Undo_Use methods first ask for a cheque's
 * state and then merge or split used runs.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace MilaVio
{
    internal class modCheque
    {
        clsGlobal p_Glb;
        internal modCheque(clsGlobal glb)
        {
            p_Glb = glb;

        }

        /// <summary>
        /// Returns the first cheque number for a new book of Chq_Count pages; AccId 0 means no
        /// account filter.
        /// </summary>
        internal long internal_Get_Last_Chq(long Chq_Count, long AccId = 0)
        {
            long Chq_No;
            int Mz_UseMicr = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue("Sys_MICR_Active"));
            string MicrStart = p_Glb.Obrilio.Internal_GetSystemValue("Sys_MICR_StartDate");

            // With Sys_MICR_Active equal to 1, it looks for a gap between issued books that is
            // large enough. Otherwise it continues after the book with the highest first number.
            if (Mz_UseMicr == 1)
            {
                // Gap counts the free numbers between a book's last number and the next book's
                // first. For example, a book at 1 with 50 pages followed by one at 101 gives
                // 101-50-1 = 50 and NewChq 51. With AccId set, the next book is searched only
                // within the account, and the row must be the account's or have CI_AccId 0.
                String SQLtxt = "Select Top(1)* from(SELECT T1.CI_AccId,T1.CI_FirstNo AS FirstNo,T1.CI_Count AS Pages,nxt.CI_FirstNo AS Next_FirstNo,nxt.CI_FirstNo-(T1.CI_FirstNo+ T1.CI_Count-1)-1 as Gap,T1.CI_FirstNo+T1.CI_Count as NewChq FROM ECS_Chq_Iss T1 OUTER apply(SELECT TOP 1 T2.CI_AccId,t2.CI_FirstNo,t2.CI_Count + t2.CI_FirstNo - 1 AS T2_CI_LastNo FROM ECS_Chq_Iss T2 WHERE T1.CI_FirstNo>=0 and T2.CI_FirstNo > T1.CI_FirstNo  and T2.CI_AccId={1} ORDER BY t2.CI_FirstNo)nxt )as LChq Where Gap >= {0} and (CI_AccId={1} or CI_AccId=0) order by FirstNo";
                // Without an account, gaps are measured across the books of all accounts.
                if (AccId == 0) SQLtxt = "Select Top(1)* from(SELECT T1.CI_AccId,T1.CI_FirstNo AS FirstNo,T1.CI_Count AS Pages,nxt.CI_FirstNo AS Next_FirstNo,nxt.CI_FirstNo-(T1.CI_FirstNo+ T1.CI_Count-1)-1 as Gap,T1.CI_FirstNo+T1.CI_Count as NewChq FROM ECS_Chq_Iss T1 OUTER apply(SELECT TOP 1 T2.CI_AccId,t2.CI_FirstNo,t2.CI_Count + t2.CI_FirstNo - 1 AS T2_CI_LastNo FROM ECS_Chq_Iss T2 WHERE T1.CI_FirstNo>=0 and T2.CI_FirstNo > T1.CI_FirstNo  ORDER BY t2.CI_FirstNo)nxt )as LChq Where Gap >= {0} order by FirstNo";

                DataTable Dt = p_Glb.DB.FillDataTable(string.Format(SQLtxt, Chq_Count, AccId));
                // No row matches when no gap fits; a book with no following book has a NULL Gap
                // and is filtered out.
                Chq_No = Dt.Rows.Count > 0 ? modFunc.FixLong(Dt.Rows[0]["NewChq"]) : 0;
                // If no gap is found, the fallback returns the number after the highest last
                // number, or 1 when no book is issued.
                if (Chq_No < 1)
                {
                    if (AccId > 0)
                        SQLtxt = "SELECT TOP(1)CI_FirstNo + CI_Count - 1 AS LastNum FROM ECS_Chq_Iss WHERE(CI_AccId = " + AccId.ToString() + ")ORDER BY LastNum DESC";
                    else
                        SQLtxt = "SELECT TOP(1)CI_FirstNo + CI_Count - 1 AS LastNum FROM ECS_Chq_Iss ORDER BY LastNum DESC";

                    Dt = p_Glb.DB.FillDataTable(string.Format(SQLtxt));
                    // One past the highest last number: a book at 101 with 25 pages ends at 125,
                    // so 126 is returned.
                    Chq_No = (Dt.Rows.Count > 0 ? modFunc.FixLong(Dt.Rows[0][0]) : 0) + 1;
                }
            }
            else
            {
                String SQL_WHERE = "";
                int Mz_ChquType = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue("Mode_ChquType"));
                // Modes 0 and 2 limit the search to the account's books when AccId is given; other
                // modes number across all accounts.
                if ((Mz_ChquType == 0 | Mz_ChquType == 2))
                    if (AccId != 0) SQL_WHERE = "Where CI_AccId=" + AccId;

                // MAX per page count, ordered descending, puts first the book with the highest
                // first number together with its own page count.
                String SQLtxt = "SELECT MAX(CI_FirstNo) AS FirstChq, CI_Count From ECS_Chq_Iss " + SQL_WHERE + " GROUP BY CI_Count ORDER BY FirstChq DESC";
                DataTable Dt = p_Glb.DB.FillDataTable(SQLtxt);
                // With no book issued yet, the first number is 1.
                long LastFChq = Dt.Rows.Count > 0 ? modFunc.FixLong(Dt.Rows[0]["FirstChq"]) : 1;
                int Cnt = Dt.Rows.Count > 0 ? modFunc.FixInt(Dt.Rows[0]["CI_Count"]) : 0;

                // For example, books at 1 with 50 pages and at 51 with 25 pages give 51 + 25 = 76.
                Chq_No = LastFChq + Cnt;
            }
            return Chq_No;
        }


        /// <summary>
        /// Returns true as soon as any number from FrNo to FrNo+Cu-1 lies inside an issued book,
        /// running one query per number. A Cu of 0 or less checks nothing and returns false.
        /// </summary>
        internal bool internal_Check_Chq(long FrNo, long Cu, long AccId)
        {
            bool ret = false;
            string SQL = "";
            SQL = "Select CI_AccId from ECS_Chq_Iss Where {0} >=CI_FirstNo and {0}< CI_FirstNo+CI_Count";
            // Modes 0 and 2 count only the account's own books.
            if (p_Glb.Vars.Mode_ChquType == 0 || p_Glb.Vars.Mode_ChquType == 2) SQL = SQL + " AND (CI_AccId = {1})";
            DataTable Dt;
            long i;
            for (i = FrNo; i <= FrNo + Cu - 1; i++)
            {
                try
                {
                    Dt = p_Glb.DB.FillDataTable(string.Format(SQL, i, AccId));
                    if (Dt.Rows.Count > 0)
                    {
                        ret = true;
                        break;
                    }
                    Dt.Dispose();
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs ECS_Get_Chq_State and reads its outputs from the trailing SELECT. Column 1 is the
        /// returned state, and columns 0 and 2 go out through SDate and Rias. Any failure,
        /// including an empty result, makes the return value -1.
        /// </summary>
        internal int Internal_Chq_Get_State(long AccId, long ChqNo, ref DateTime SDate, ref string Rias)
        {
            string SQL = "DECLARE\t@return_value int,@SDate smalldatetime,\t@Ret int,@Rias nchar(100)\n";
            SQL += "EXEC\t@return_value = ECS_Get_Chq_State @AccId= {0},@ChqNo = {1},\n";
            SQL += "@SDate = @SDate OUTPUT,@Ret = @Ret OUTPUT,@Rias = @Rias OUTPUT\n";
            SQL += "SELECT @SDate as SDate,@Ret as Ret,@Rias as Rias";

            DataTable Dt;

            int ret;
            try
            {
                Dt = p_Glb.DB.FillDataTable(string.Format(SQL, AccId, ChqNo));
                ret = modFunc.FixInt(Dt.Rows[0][1]);
                SDate = modFunc.FixDate(Dt.Rows[0][0]);
                Rias = modFunc.FixNull(Dt.Rows[0][2]);
                Dt.Dispose();
            }
            catch (Exception)
            {
                ret = -1;
            }
            return ret;

        }
        /// <summary>
        /// Same query, but the date and reason are discarded.
        /// </summary>
        internal int Internal_Chq_Get_State(long AccId, long ChqNo)
        {
            DateTime SDate = new DateTime();
            string Rias = "";
            return Internal_Chq_Get_State(AccId, ChqNo, ref SDate, ref Rias);
        }

        /// <summary>
        /// Records a cheque's state and reason (7 held, 0 released) where ECS_Get_Chq_State reads
        /// them; returns "" or the error text.
        /// </summary>
        internal string Internal_Chq_Set_State(long AccId, long ChqNo, int State, string Rias = "")
        {
            p_Glb.DB.ExecuteNonQuery("INSERT INTO ECS_Chq_State(CS_AccId,CS_ChqNo,CS_State,CS_Date,CS_Rias)VALUES(@AccId,@ChqNo,@State,@Date,@Rias)",
                new SqlParameter("@AccId", AccId), new SqlParameter("@ChqNo", ChqNo), new SqlParameter("@State", State),
                new SqlParameter("@Date", p_Glb.Vars.p_Business_Date), new SqlParameter("@Rias", modFunc.FixNull(Rias)));
            // Returns p_Error_Desc as it stands after the insert.
            return p_Glb.Vars.p_Error_Desc;
        }

        /// <summary>
        /// Marks a cheque as used by merging it into the book's used runs. It returns 0 on success,
        /// 9700 when no book of the account holds the number, 9702 for state 1, 9713 for any other
        /// non-zero state, 8200 when a write fails, and 100 from one merge branch.
        /// </summary>
        internal long Internal_Chq_Set_To_Use(long AccId, long Chq_No)
        {
            long BookId = 0;
            long ret = 0;
            string SQL;
            SQL = "Select CI_Id from ECS_Chq_Iss Where CI_AccId={0} and CI_FirstNo<={1} and (CI_FirstNo+CI_Count)>{1}";
            DataTable Dt;
            Dt = p_Glb.DB.FillDataTable(string.Format(SQL, AccId, Chq_No));
            if (Dt.Rows.Count > 0) BookId = modFunc.FixLong(Dt.Rows[0]["CI_Id"]);
                else ret = 9700;

            if (ret == 0)
            {
                // Only state 0 allows the cheque to be marked; state 1 is the state
                // Internal_Chq_Undo_Use requires.
                int ChequeState = Internal_Chq_Get_State(AccId, Chq_No);
                if (ChequeState == 0)
                {
                    long NextChq = Chq_No + 1;
                    long PreviousChq = Chq_No - 1;
                    long Last_Chq = 0;
                    bool P = false, N = false;
                    long Cu_Id = 0, New_Last_CU = 0, New_Last_Id = 0, New_First_CU = 0;

                    SQL = "select * from ECS_Chq_Used Where CU_BookId={0}";
                    Dt = p_Glb.DB.FillDataTable(string.Format(SQL, BookId));
                    for (int i = 0; i < Dt.Rows.Count; i++)
                    {
                        Cu_Id = modFunc.FixLong(Dt.Rows[i]["CU_Id"]);
                        New_Last_CU = modFunc.FixLong(Dt.Rows[i]["CU_Last_NO"]);
                        New_Last_Id = modFunc.FixLong(Dt.Rows[i]["CU_Id"]);
                        New_First_CU = modFunc.FixLong(Dt.Rows[i]["CU_First_NO"]);
                        // A run ending just before the cheque is extended to end at it; for
                        // example, runs 10..14 with cheque 15 becomes 10..15.
                        if (New_Last_CU == PreviousChq)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_Last_NO = {1} WHERE (CU_BookID = {0})AND(CU_Last_NO = {2})";
                            if (p_Glb.DB.ExecuteNonQuery(string.Format(SQL, BookId, Chq_No, New_Last_CU)))
                                P = true;
                            else
                                ret = 8200;
                        }

                        // A run starting just after the cheque is moved to start at it, so 16..20
                        // becomes 15..20.
                        if (New_First_CU == NextChq)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_First_NO = {1} WHERE (CU_BookID = {0})AND(CU_First_NO = {2})";
                            if (p_Glb.DB.ExecuteNonQuery(string.Format(SQL, BookId, Chq_No, New_First_CU)))
                                N = true;
                            else
                                ret = 8200;
                        }

                        // Once both sides are found, the loop stops, and Cu_Id and the New_ values
                        // keep the last row read.
                        if (P & N)
                        {
                            break;
                        }
                    }

                    // Both sides touched leaves two runs meeting at the cheque, such as 10..15 and
                    // 15..20, which are joined below.
                    if (ret == 0 & P & N)
                    {
                        SQL = "select CU_Last_NO from ECS_Chq_Used Where CU_BookId={0} and CU_First_NO = {1}";
                        Dt = p_Glb.DB.FillDataTable(string.Format(SQL, BookId, Chq_No));
                        Last_Chq = modFunc.FixLong(Dt.Rows[0]["CU_Last_NO"]);
                        // When the run now starting at the cheque reads its last number as 0, the
                        // two rows last read in the loop are rewritten instead. ret becomes 100,
                        // which skips the final update.
                        if (Last_Chq == 0)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_AccID={0},CU_Last_NO={1} WHERE(CU_Id={2})";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, AccId, New_Last_CU, Cu_Id));
                            SQL = "UPDATE ECS_Chq_Used SET CU_AccID={0},CU_First_NO={1} WHERE(CU_Id={2})";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, AccId, New_First_CU, New_Last_Id));
                            ret = 100;
                        }
                        else
                        {
                            // Otherwise the run starting at the cheque is deleted, and the run
                            // ending at it takes over its last number, so 10..15 and 15..20 become
                            // 10..20.
                            SQL = "delete from ECS_Chq_Used Where CU_BookId={0} and CU_First_NO = {1}";
                            if (!p_Glb.DB.ExecuteNonQuery(string.Format(SQL, BookId, Chq_No)))
                                ret = 8200;
                        }

                        if (ret == 0)
                        {
                            SQL = "UPDATE ECS_Chq_Used set CU_Last_NO={0} Where CU_BookId={1} and CU_Last_NO={2}";
                            if (!p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Last_Chq, BookId, Chq_No)))
                                ret = 8200;
                        }
                    }
                    else if (ret == 0 & !P & !N)
                    {
                        SQL = "INSERT INTO ECS_Chq_Used(CU_BookID,CU_First_NO,CU_Last_NO,CU_AccID)VALUES({0},{1},{2},{3})";
                        if (!p_Glb.DB.ExecuteNonQuery(string.Format(SQL, BookId, Chq_No, Chq_No, AccId)))
                            ret = 8200;
                    }
                }
                else if (ChequeState == 1)
                {
                    ret = 9702;
                }
                else
                {
                    ret = 9713;
                }
            }
            // Dt is the last table read on whichever path ran.
            Dt.Dispose();

            return ret;
        }

        /// <summary>
        /// Returns a cheque from the used runs to free by shrinking or splitting the run that holds
        /// it. It needs state 1 and a book of the account containing the number, and returns false
        /// otherwise. When no run covers the number, it still returns true.
        /// </summary>
        internal bool Internal_Chq_Undo_Use(long AccId, long Chq_No)
        {
            bool ret = true;
            int ChequeState = Internal_Chq_Get_State(AccId, Chq_No);
            if (ChequeState != 1)
                ret = false;

            if (ret)
            {
                string SQL = "select CI_Id from ECS_Chq_Iss Where CI_AccId={0} and CI_FirstNo<={1} and (CI_FirstNo+CI_Count)>{1}";
                DataTable Dt = p_Glb.DB.FillDataTable(string.Format(SQL, AccId, Chq_No));
                if (Dt.Rows.Count > 0)
                {
                    long BookId = modFunc.FixLong(Dt.Rows[0]["CI_Id"]);
                    SQL = "select CU_Id,CU_First_NO,CU_Last_NO from ECS_Chq_Used Where CU_BookID={0} and CU_First_NO<={1} and CU_Last_NO >={1}";
                    Dt = p_Glb.DB.FillDataTable(string.Format(SQL, BookId, Chq_No));

                    for (int i = 0; i < Dt.Rows.Count; i++)
                    {
                        long CU_Id = modFunc.FixLong(Dt.Rows[i]["CU_Id"]);
                        long First_NO = modFunc.FixLong(Dt.Rows[i]["CU_First_NO"]);
                        long Last_NO = modFunc.FixLong(Dt.Rows[i]["CU_Last_NO"]);
                        // A cheque inside a run splits it: for 10..20 and cheque 15, the run is
                        // cut to 10..14 and a new run 16..20 is inserted.
                        if (First_NO != Chq_No & Last_NO != Chq_No)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_Last_NO ={0} WHERE CU_Id={1}";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Chq_No - 1,CU_Id));
                            SQL = "INSERT INTO ECS_Chq_Used(CU_AccID,CU_BookID,CU_First_NO,CU_Last_NO)VALUES({0},{1},{2},{3})";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, AccId, BookId, Chq_No + 1, Last_NO));
                        }

                        // A cheque at the start of the run moves the first number up by one, so
                        // 15..20 becomes 16..20.
                        if (First_NO == Chq_No & Last_NO != Chq_No)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_First_NO ={0} WHERE CU_Id={1}";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, First_NO + 1, CU_Id));
                        }

                        // A cheque at the end of the run moves the last number down by one, so
                        // 10..15 becomes 10..14.
                        if (First_NO != Chq_No & Last_NO == Chq_No)
                        {
                            SQL = "UPDATE ECS_Chq_Used SET CU_Last_NO ={0} WHERE CU_Id={1}";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, Last_NO - 1, CU_Id));
                        }

                        // A run holding only this cheque is removed.
                        if (First_NO == Chq_No & Last_NO == Chq_No)
                        {
                            SQL = "Delete from ECS_Chq_Used WHERE CU_Id={0}";
                            p_Glb.DB.ExecuteNonQuery(string.Format(SQL, CU_Id));
                        }
                    }
                }
                else
                    ret = false;

            }

            return ret;
        }
    }
}
