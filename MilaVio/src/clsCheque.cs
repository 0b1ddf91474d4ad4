/*
 * Stores the clsGlobal given to its constructor and exposes no methods.
 */
namespace MilaVio
{
    /// <summary>
    /// عمليات الصكوك
    /// </summary>
    public class clsCheque
    {
        private clsGlobal p_Glb;

        public clsCheque(clsGlobal glb)
        {
            p_Glb = glb;
        }
    }
}
