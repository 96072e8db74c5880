using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    public enum STTypeCat { Variable, Program, FunctionBlock, Function }

    /// <summary>
    /// A named item of the source: a variable or a POU
    /// </summary>
    public class STIdentifier
    {
        public String Nazwa;
        public STTypeCat TypeCat;
    }

    /// <summary>
    /// The global variables and the POUs, in source order
    /// </summary>
    public class STGlobalRoot
    {
        public List<STIdentifier> Lista = new List<STIdentifier>();
    }
}
