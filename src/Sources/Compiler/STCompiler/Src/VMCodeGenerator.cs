/*
 * Lays out the data of the globals and programs, then builds one instruction list: code that
 * initialises each placed global, a call to each program's init block, and a loop that calls each
 * program's code block, followed by the init and body code of every POU. BeginGenerateCode must
 * run before GenerateDebugFile, which reads the labels, data size and listing it leaves behind.
 * Addresses are given in one pass over the list and operand bytes are resolved in a second, so a
 * label may be used before it is defined. Layout and Place set the Offset of each variable, and
 * Bytes adds these offsets into operand addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>What the debug file holds besides the variables</summary>
    [Flags]
    public enum DebugContents { NoVMASMCode = 1, SourceInfo = 4, SourceContents = 8 }

    /// <summary>Lays out the data, writes the start-up code and assembles the code of every POU</summary>
    public class VMCodeGenerator
    {
        /// <summary>
        /// Bit 0x04 makes BeginGenerateCode place and initialise every global, used or not.
        /// </summary>
        public Int32 VMCodeGenFlags;
        public CodeAllocator CodeAlloc = new CodeAllocator();
        public CodeBlock CodeBlock = new CodeBlock();
        private STParser.ParserArguments Args;
        private InstructionList Code = new InstructionList();
        /// <summary>
        /// Label name to code address, filled by the address pass; a label missing here makes Bytes
        /// or GenerateDebugFile throw KeyNotFoundException.
        /// </summary>
        private Dictionary<String, Int32> Labels = new Dictionary<String, Int32>();
        /// <summary>
        /// End of the global and program data, advanced by each Place and Layout of a program.
        /// </summary>
        private Int32 DataSize;

        public VMCodeGenerator()
        {
        }

        public VMCodeGenerator(Int32 Flags)
        {
            VMCodeGenFlags = Flags;
        }

        // Lays out the data, then assembles the start-up code and every POU in two passes
        public Boolean BeginGenerateCode(STParser.ParserArguments Args)
        {
            this.Args = Args;
            VMSpecification Spec = Args.VMSpec;
            List<STPou> Pous = Args.GlobalRoot.Lista.OfType<STPou>().ToList();
            List<STPou> Programs = Pous.FindAll(it => it.TypeCat == STTypeCat.Program);
            try
            {
                if (Programs.Count == 0)
                    throw new STParseError(null, "No program to execute");
                foreach (STVariable g in Args.GlobalRoot.Lista.OfType<STVariable>())
                {
                    if (g.Used || (VMCodeGenFlags & 0x04) != 0)
                    {
                        // Globals are aligned unless compiler flag 0x08 is set, the opposite sense
                        // of flag 0x10 used inside blocks.
                        DataSize = Place(g, DataSize, (Args.CompilerFlags & 0x08) == 0);
                        Code.Mcd(Spec, VMOperand.Var(g), g.Init, g.Typ);
                    }
                }
                foreach (STPou it in Pous)
                {
                    // Programs take absolute offsets after the globals; other POUs not yet laid
                    // out start at 0, so their members' offsets are relative to an instance and
                    // Bytes adds the instance's offset along the path.
                    if (it.TypeCat == STTypeCat.Program)
                        DataSize = Layout(it, DataSize);
                    else if (it.Size < 0)
                        Layout(it, 0);
                }
                foreach (STPou it in Programs)
                    Code.Sys(Spec, "CALB", VMOperand.Num(0, 2), VMOperand.Lab(it.Nazwa + "?INIT"));
                Code.PutLabel("?LOOP");
                foreach (STPou it in Programs)
                    Code.Sys(Spec, "CALB", VMOperand.Num(0, 2), VMOperand.Lab(it.Nazwa + "?CODE"));
                Code.Sys(Spec, "TRML", VMOperand.Lab("?LOOP"));
                // Functions get no ?INIT label; their init code is put at the start of ?CODE so it
                // runs on every call.
                foreach (STPou it in Pous)
                {
                    if (it.TypeCat != STTypeCat.Function)
                    {
                        Code.PutLabel(it.Nazwa + "?INIT");
                        Code.AddRange(it.fInitCode);
                        Code.Sys(Spec, "RETURN");
                    }
                    Code.PutLabel(it.Nazwa + "?CODE");
                    if (it.TypeCat == STTypeCat.Function)
                        Code.AddRange(it.fInitCode);
                    Code.AddRange(it.fBodyCode);
                    Code.Sys(Spec, "RETURN");
                }
            }
            catch (STParseError ex)
            {
                Args.Report(ex.Token, ex.Message, false);
                return false;
            }
            // A label line has no code and no operands, so its size is 0 and it takes the address
            // of the next instruction; an instruction with a 1-byte code and two 2-byte operands
            // advances High by 5.
            foreach (VMInstruction it in Code)
            {
                it.Address = CodeAlloc.High;
                if (it.Label != null)
                    Labels[it.Label] = it.Address;
                CodeAlloc.High += it.Size;
            }
            // Second pass: each instruction's code followed by the bytes of its operands, with
            // labels now resolvable.
            CodeBlock.Memory = Code.SelectMany(it => it.Args.Select(Bytes).Prepend(it.Code ?? new Byte[0]).SelectMany(b => b)).ToArray();
            return true;
        }

        // Offsets of the variables from Start, in declaration order; an error when a block contains itself
        private Int32 Layout(STPou Pou, Int32 Start)
        {
            // A size of -2 marks a POU whose layout is under way, so meeting it again means it
            // contains itself, directly or through another block.
            if (Pou.Size == -2)
                throw new STParseError(Pou.Token, "Recursion in '{0}'", Pou.Nazwa);
            Pou.Size = -2;
            Int32 Addr = Start;
            foreach (STVariable it in Pou.Vars)
            {
                // A nested block is laid out from 0 before the variable holding its instance is
                // placed.
                if (it.Block != null && it.Block.Size < 0)
                    Layout(it.Block, 0);
                Addr = Place(it, Addr, (Args.CompilerFlags & 0x10) != 0);
            }
            Pou.Size = Addr - Start;
            return Addr;
        }

        // Aligned: at a multiple of its size (an instance of 4), at most 8, or 4 for ARM
        private Int32 Place(STVariable Var, Int32 Addr, Boolean Align)
        {
            // For example, a 2-byte variable at address 5 with Align gives a = 2, so it is placed
            // at (5 + 1) / 2 * 2 = 6 and 8 is returned; an 8-byte variable under flag 0x4000 is
            // aligned to 4 only.
            Int32 a = Math.Min(Var.Block != null ? 4 : Var.Size, (Args.CompilerFlags & 0x4000) != 0 ? 4 : 8);
            if (Align)
                Addr = (Addr + a - 1) / a * a;
            Var.Offset = Addr;
            return Addr + Var.Size;
        }

        private Byte[] Bytes(VMOperand Op)
        {
            if (Op.Data != null)
                return Op.Data;
            // The address is the label's address plus every offset along the path, e.g. an
            // instance at 0x20 with a member at 6 gives 0x26, cut to 16 bits.
            Int32 Addr = Op.Label != null ? Labels[Op.Label] : 0;
            if (Op.Path != null)
                Op.Path.ForEach(it => Addr += it.Offset);
            return BitConverter.GetBytes((UInt16)Addr);
        }

        // The DEBUG element: code and data sizes, the variables with their addresses, the POUs and the listing
        public void GenerateDebugFile(XmlDocument Doc, XmlElement Root, STParser.ParserArguments Args,
            String CodeFileName, String SourceFileName, DebugContents Contents)
        {
            // The compiler version is written as its bytes in reverse order joined by dots.
            XmlElement Debug = STUtils.AddElement(Root, "DEBUG", "compiler", String.Join(".", BitConverter.GetBytes(STParser.CompilerVersion).Reverse()),
                "lcf", Args.VMSpecFile, "source", String.IsNullOrEmpty(SourceFileName) ? Args.FileName : SourceFileName);
            XmlElement CodeElem = STUtils.AddElement(Debug, "CODE", "size", CodeAlloc.High.ToString());
            if (CodeFileName != null)
                CodeElem.SetAttribute("file", CodeFileName);
            STUtils.AddElement(Debug, "DATA", "size", DataSize.ToString());
            AddVars(Debug, "", 0, Args.GlobalRoot.Lista.OfType<STVariable>());
            foreach (STPou it in Args.GlobalRoot.Lista.OfType<STPou>())
            {
                if (it.TypeCat == STTypeCat.Program)
                    AddVars(Debug, it.Nazwa + ".", 0, it.Vars);
            }
            foreach (STPou it in Args.GlobalRoot.Lista.OfType<STPou>())
            {
                XmlElement Pou = STUtils.AddElement(Debug, "POU", "name", it.Nazwa, "kind", it.Token.Tekst.ToUpperInvariant());
                // Only non-functions have an ?INIT label to look up.
                if (it.TypeCat != STTypeCat.Function)
                    Pou.SetAttribute("init", Labels[it.Nazwa + "?INIT"].ToString("X4"));
                Pou.SetAttribute("code", Labels[it.Nazwa + "?CODE"].ToString("X4"));
            }
            if ((Contents & DebugContents.NoVMASMCode) != 0)
                return;
            StringBuilder Text = new StringBuilder("\n");
            foreach (VMInstruction it in Code)
            {
                if (it.Label != null)
                    Text.AppendLine(it.Label + ":");
                else if (it.Source != null && (Contents & (DebugContents.SourceInfo | DebugContents.SourceContents)) != 0)
                {
                    // Source indexes the source name and text lists; Line counts from 1, hence the
                    // - 1 when the line text is taken.
                    Text.AppendFormat("; {0}({1})\n", Args.SourceNames[it.Source.Source], it.Source.Line);
                    if ((Contents & DebugContents.SourceContents) != 0)
                        Text.AppendLine("; " + Args.SourceTexts[it.Source.Source].Split('\n')[it.Source.Line - 1].Trim());
                }
                else if (it.Code != null)
                    Text.AppendFormat("{0:X4}  {1}  {2} {3}\n", it.Address, String.Join(" ", it.Args.Select(op => Convert.ToHexString(Bytes(op))).Prepend(Convert.ToHexString(it.Code))),
                        it.Mnemonic, String.Join(", ", it.Args.Select(op => op.Tekst)));
            }
            STUtils.AddElement(Debug, "VMASM").InnerText = Text.ToString();
        }

        // A VAR per variable, members of instances too, hidden and unplaced ones left out
        private void AddVars(XmlElement Debug, String Prefix, Int32 Base, IEnumerable<STVariable> Vars)
        {
            foreach (STVariable it in Vars)
            {
                // Names starting with '?' are hidden, and a negative offset means the variable was
                // not placed.
                if (it.Nazwa[0] == '?' || it.Offset < 0)
                    continue;
                STUtils.AddElement(Debug, "VAR", "name", Prefix + it.Nazwa, "addr", (Base + it.Offset).ToString("X4"), "size", it.Size.ToString(),
                    "type", it.Block != null ? it.Block.Nazwa : it.Typ.Nazwa);
                if (it.Block != null)
                    AddVars(Debug, Prefix + it.Nazwa + ".", Base + it.Offset, it.Block.Vars);
            }
        }
    }
}
