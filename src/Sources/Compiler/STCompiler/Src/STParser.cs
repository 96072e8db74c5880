using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    /// <summary>
    /// A compilation error at a token (null: at the current token)
    /// </summary>
    public class STParseError : Exception
    {
        public STToken Token;

        public STParseError(STToken Token, String Message) : base(Message)
        {
            this.Token = Token;
        }
    }

    /// <summary>
    /// The ST compiler: symbols, preprocessor, declarations and optimisation
    /// </summary>
    public partial class STParser
    {
        public const Int32 CompilerVersion = 0x00060000;

        /// <summary>
        /// Everything a compilation reads and produces
        /// </summary>
        public class ParserArguments
        {
            public LocationList Errors = new LocationList();
            public STGlobalRoot GlobalRoot = new STGlobalRoot();
            public VMSpecification VMSpec;
            public String VMSpecFile;
            public String FileName;
            public Int32 CompilerFlags;
            public Int32 ScannerFlags;
            public Int32 OptimizeLevel;
            public Int32 LinkerFlags;
            public Dictionary<String, List<STToken>> Symbols = new Dictionary<String, List<STToken>>(StringComparer.OrdinalIgnoreCase);
            public List<String> SourceNames = new List<String>();
            public List<String> SourceTexts = new List<String>();
        }

        /// <summary>
        /// Splits "A:=10,B,C:='x y'" at the commas outside quotes
        /// </summary>
        public static Boolean ParseDefineSymbolsFromString(String Text, List<String> Symbols, out String ErrorInfo)
        {
            ErrorInfo = null;
            Boolean Quoted = false;
            Int32 Start = 0;
            for (Int32 i = 0; i <= Text.Length; i++)
            {
                if (i < Text.Length && Text[i] == '$' && Quoted)
                    i++;
                else if (i < Text.Length && Text[i] == '\'')
                    Quoted = !Quoted;
                if (i < Text.Length && (Quoted || Text[i] != ','))
                    continue;
                String Item = Text.Substring(Start, Math.Min(i, Text.Length) - Start).Trim();
                if (Item.Length == 0)
                    ErrorInfo = String.Format("Empty symbol in the definition '{0}'", Text);
                else if (!Char.IsLetter(Item[0]) && Item[0] != '_')
                    ErrorInfo = String.Format("Symbol definition '{0}' does not start with an identifier", Item);
                if (ErrorInfo != null)
                    return false;
                Symbols.Add(Item);
                Start = i + 1;
            }
            return true;
        }

        public ParserArguments PrepareCompilationArguments(String VMSpecFile, out Boolean CompileResult, String FileName,
            Int32 CompilerFlags, Int32 ScannerFlags, Int32 OptimizeLevel, Int32 LinkerFlags)
        {
            ParserArguments Args = new ParserArguments { VMSpecFile = VMSpecFile, FileName = FileName, CompilerFlags = CompilerFlags,
                ScannerFlags = ScannerFlags, OptimizeLevel = OptimizeLevel, LinkerFlags = LinkerFlags };
            Args.VMSpec = VMSpecification.Load(VMSpecFile, Args.Errors);
            CompileResult = Args.VMSpec != null;
            return Args;
        }

        public Boolean DefineSingleSymbolFromString(ParserArguments Args, String Text, Int32 Source)
        {
            throw new NotImplementedException();
        }

        public Boolean UndefineSymbolFromString(ParserArguments Args, String Text, Int32 Source)
        {
            throw new NotImplementedException();
        }

        public Boolean DoCompilationProcess(ParserArguments Args, String Text)
        {
            throw new NotImplementedException();
        }

        public Boolean RemoveUnusedTypes(ParserArguments Args, out Boolean Found)
        {
            throw new NotImplementedException();
        }

        public Boolean RemoveUnusedTypes(ParserArguments Args)
        {
            Boolean Found;
            return RemoveUnusedTypes(Args, out Found);
        }

        public ParserArguments AutoParseSingleString(String Text, String VMSpecFile, out Boolean Result, String FileName,
            Int32 CompilerFlags, Int32 ScannerFlags, Int32 OptimizeLevel, Int32 LinkerFlags)
        {
            ParserArguments Args = PrepareCompilationArguments(VMSpecFile, out Result, FileName, CompilerFlags, ScannerFlags, OptimizeLevel, LinkerFlags);
            if (Result)
                Result = DoCompilationProcess(Args, Text);
            return Args;
        }
    }
}
