using System;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>
    /// What the debug file holds besides the variables
    /// </summary>
    [Flags]
    public enum DebugContents { NoVMASMCode = 1, SourceInfo = 4, SourceContents = 8 }

    /// <summary>
    /// Lays out the data, writes the start-up code and assembles the code of every POU
    /// </summary>
    public class VMCodeGenerator
    {
        public Int32 VMCodeGenFlags;
        public CodeAllocator CodeAlloc = new CodeAllocator();
        public CodeBlock CodeBlock = new CodeBlock();

        public VMCodeGenerator()
        {
        }

        public VMCodeGenerator(Int32 Flags)
        {
            VMCodeGenFlags = Flags;
        }

        public Boolean BeginGenerateCode(STParser.ParserArguments Args)
        {
            throw new NotImplementedException();
        }

        public void GenerateDebugFile(XmlDocument Doc, XmlElement Root, STParser.ParserArguments Args,
            String CodeFileName, String SourceFileName, DebugContents Contents)
        {
            throw new NotImplementedException();
        }
    }
}
