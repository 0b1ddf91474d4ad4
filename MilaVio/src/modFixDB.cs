/*
 * Upgrades the database once per level inside the constructor: it reads the applied level from
 * system value RunOnceC#, runs every step numbered above it, then stores cntRun.
 */
using System.Windows.Forms;
namespace MilaVio
{
    class modFixDB
    {
        clsGlobal p_Glb;
        public modFixDB(clsGlobal glb)
        {
            this.p_Glb = glb;

            // Highest level defined below; a stored 2 runs only the code-table step, and a stored
            // 3 runs nothing and skips the write.
            int cntRun = 3;
            int RunOnceC = modFunc.FixInt(p_Glb.Obrilio.Internal_GetSystemValue("RunOnceC#"));
            p_Glb.OpenAdvance("667788");

            if (RunOnceC < 1)
            {
                p_Glb.DB.ExecuteNonQuery(@"ALTER TABLE ECS_Master_SC Add MA_ISO_Card_Num nvarchar(Max);");
                p_Glb.DB.ExecuteNonQuery(@"ALTER TABLE ECS_Master_SC Add MA_ISO_Card_state int");
            }
            if (RunOnceC < 3)
            {
                p_Glb.DB.ExecuteNonQuery("DELETE FROM ECS_Codes WHERE(Cd_Type = 4)AND(Cd_Id =-3)");
                p_Glb.OpenAdvance("667788");
                p_Glb.DB.ExecuteNonQuery("INSERT INTO ECS_Codes(Cd_Type, Cd_Id, Cd_Ar_Desc) VALUES(4, -3, N'حجز نظام مؤقت');");
            }
            if (RunOnceC != cntRun)
                p_Glb.Obrilio.Internal_SetSystemValue("RunOnceC#", cntRun.ToString());
        }
    }
}
