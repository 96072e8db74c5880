using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    public enum STTypeCat { Variable, Program, FunctionBlock, Function }

    /// <summary>A named item of the source: a variable or a POU</summary>
    public class STIdentifier
    {
        public String Nazwa;
        public STTypeCat TypeCat;
        public STToken Token;     // where it is declared (a POU: its first keyword)
    }

    /// <summary>A variable of an LCF type (Typ), or an instance of a block (Block); a call frame is an instance of a function</summary>
    public class STVariable : STIdentifier
    {
        public VMType Typ;
        public STPou Block;
        public String Section;
        public Boolean Constant;
        public STToken Init;      // initial literal, zero when null
        public Int32 Offset = -1; // data address (program and global) or offset in its block
        public Boolean Used;

        public Int32 Size
        {
            get { return Block != null ? Block.Size : Typ.Size; }
        }
    }

    /// <summary>A program, function block or function, with its variables (hidden ones named '?…') and its code</summary>
    public class STPou : STIdentifier
    {
        public List<STVariable> Vars = new List<STVariable>();
        public InstructionList fInitCode = new InstructionList();
        public InstructionList fBodyCode = new InstructionList();
        public List<STPou> Uses = new List<STPou>();
        public STToken EndToken;
        public Int32 DeclStart;   // token indices of the declarations and the body
        public Int32 BodyStart;
        public Int32 Size = -1;   // -2 while it is laid out
        public Int32 Counter;     // numbers the hidden variables and labels
        public Boolean Failed;
    }

    /// <summary>The global variables and the POUs, in source order</summary>
    public class STGlobalRoot
    {
        public List<STIdentifier> Lista = new List<STIdentifier>();
    }
}
