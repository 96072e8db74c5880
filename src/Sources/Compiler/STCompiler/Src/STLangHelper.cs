using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    /// <summary>
    /// Library merge, and XML project to ST text
    /// </summary>
    public static class STLangHelper
    {
        public static Boolean StartMergingLibraries(STParser.ParserArguments Args, Dictionary<String, Object> Params, String[] Files)
        {
            throw new NotImplementedException();
        }

        public static Boolean ConvertCPDevDocToCST(String File, out String CST, String CSTFile, out LocationList Errors)
        {
            throw new NotImplementedException();
        }
    }
}
