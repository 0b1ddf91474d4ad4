/*
 * Returns one detail of a currency code. Obrilio.int_fill_CCY_Details fills the name, format,
 * power and symbol, and the caller keeps one of them: Get_Format keeps the format and Get_Power
 * keeps the power. Each call does its own lookup.
 */
namespace MilaVio
{
    /// <summary>
    /// معلومات العملات
    /// </summary>
    public class clsCurrency
    {
        private clsGlobal p_Glb;

        public clsCurrency(clsGlobal glb)
        {
            p_Glb = glb;
        }

        /// <summary>
        /// صيغة العملة
        /// </summary>
        public string Get_Format(int CCY)
        {
            // These start empty or zero, which is what comes back if the lookup leaves them unset.
            string Name = "", Format = "", Symbol = "";
            int Power = 0;
            p_Glb.Obrilio.int_fill_CCY_Details(CCY, ref Name, ref Format, ref Power, ref Symbol);
            return Format;
        }

        /// <summary>
        /// قوة العملة مثال 1000
        /// </summary>
        public int Get_Power(int CCY)
        {
            string Name = "", Format = "", Symbol = "";
            int Power = 0;
            p_Glb.Obrilio.int_fill_CCY_Details(CCY, ref Name, ref Format, ref Power, ref Symbol);
            return Power;
        }
    }
}
