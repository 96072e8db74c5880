using System;
using System.Globalization;

namespace CPDev.STComp05
{
    /// <summary>Sets the culture of the compiler's messages</summary>
    public class CPDevToSTCompiler05Brigde
    {
        public void SetModuleLCID(Int32 LCID)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(LCID);     // throws for an unknown code
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
