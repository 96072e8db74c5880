using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CPDev.STComp05
{
    /// <summary>
    /// An operand: a variable path (its address), a label (its address) or bytes; an expression value when Typ
    /// or Literal is set (a literal is not yet in memory)
    /// </summary>
    public class VMOperand
    {
        public String Tekst;
        public Int32 Size = 2;
        public List<STVariable> Path;
        public String Label;
        public Byte[] Data;
        public VMType Typ;
        public STToken Literal;

        public static VMOperand Var(params STVariable[] Path)
        {
            return new VMOperand { Path = new List<STVariable>(Path), Typ = Path[Path.Length - 1].Typ, Tekst = String.Join(".", Path.Select(v => v.Nazwa)) };
        }

        public static VMOperand Lab(String Name)
        {
            return new VMOperand { Tekst = Name, Label = Name };
        }

        public static VMOperand Num(Int64 Value, Int32 Size)
        {
            return new VMOperand { Tekst = Value.ToString(), Size = Size, Data = BitConverter.GetBytes(Value)[0..Size] };
        }
    }

    /// <summary>An instruction; without Mnemonic a line of the listing only: a label, or the place of a statement (Source)</summary>
    public class VMInstruction
    {
        public String Mnemonic;
        public Byte[] Code;
        public VMOperand[] Args = new VMOperand[0];
        public String Label;
        public STToken Source;
        public Int32 Address;

        public Int32 Size
        {
            get
            {
                Int32 s = Code == null ? 0 : Code.Length;
                foreach (VMOperand it in Args)
                    s += it.Size;
                return s;
            }
        }
    }

    public class InstructionList : List<VMInstruction>
    {
        public void Sys(VMSpecification Spec, String Name, params VMOperand[] Args)
        {
            if (!Spec.SysCodes.ContainsKey(Name))
                throw new STParseError(null, "'{0}' is not defined by the virtual machine", Name);
            Add(new VMInstruction { Mnemonic = Name, Code = Spec.SysCodes[Name], Args = Args });
        }

        // MCD Dst, n, the bytes of the literal (zero when null)
        public void Mcd(VMSpecification Spec, VMOperand Dst, STToken Lit, VMType Typ)
        {
            Sys(Spec, "MCD", Dst, VMOperand.Num(Typ.Size, 1), new VMOperand { Size = Typ.Size, Data = STParser.LiteralData(Lit, Typ), Tekst = Lit == null ? "0" : Lit.Tekst });
        }

        public void PutLabel(String Name)
        {
            Add(new VMInstruction { Label = Name });
        }
    }

    /// <summary>The used part of the code memory</summary>
    public class CodeAllocator
    {
        public Int32 Low;
        public Int32 High;

        public Int32 GetMinAllocAdress()
        {
            return Low;
        }

        public Int32 GetMaxAllocAdress()
        {
            return High;
        }
    }

    /// <summary>The code memory</summary>
    public class CodeBlock
    {
        public Byte[] Memory = new Byte[0x10000];

        public void MemBlockToBinFile(String File, Int32 Low, Int32 High)
        {
            using (FileStream s = new FileStream(File, FileMode.Create))
                s.Write(Memory, Low, High - Low);
        }
    }
}
