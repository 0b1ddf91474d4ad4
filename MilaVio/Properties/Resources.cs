namespace MilaVio.Properties
{
    /// <summary>
    /// Embedded resources of the library.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The Jet workgroup file that Fina_GetGeneralLeadger hands the Jet engine. Here a blank
        /// placeholder (Properties/ccTrusts.mdw): the Jet engine is a Windows host not rebuilt.
        /// </summary>
        internal static byte[] ccTrusts
        {
            get
            {
                using (var s = typeof(Resources).Assembly.GetManifestResourceStream("MilaVio.Properties.ccTrusts.mdw"))
                {
                    byte[] b = new byte[s.Length];
                    s.Read(b, 0, b.Length);
                    return b;
                }
            }
        }
    }
}
