/*
 * Compiles ST text in passes that share the token list T and the cursor P. The text is tokenized
 * and preprocessed: IFDEF/IFNDEF/ELSE/ENDIF choose branches, DEFINE/UNDEF edit the symbols that
 * replace identifiers, and IMPORT inserts library POUs. Pass 0 (Split) registers every VAR_GLOBAL
 * section and POU, then every POU's declarations are compiled, then their bodies. Guard catches
 * each STParseError, reports it and marks the POU failed so its body is skipped while the rest
 * goes on. PrepareCompilationArguments must load the VM specification before DoCompilationProcess
 * runs; AutoParseSingleString chains the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CPDev.SADlg;

namespace CPDev.STComp05
{
    /// <summary>A compilation error at a token (null: at the current token)</summary>
    public class STParseError : Exception
    {
        /// <summary>
        /// When null, Guard reports the error at the current token T[P].
        /// </summary>
        public STToken Token;

        public STParseError(STToken Token, String Format, params Object[] Args) : base(String.Format(Format, Args))
        {
            this.Token = Token;
        }
    }

    /// <summary>The ST compiler: symbols, preprocessor, declarations and optimisation</summary>
    public partial class STParser
    {
        public const Int32 CompilerVersion = 0x00060000;
        /// <summary>
        /// A top-level unit must start with one of these; after a bad token Split resumes at the
        /// next one.
        /// </summary>
        private static readonly String[] TopKeywords = { "PROGRAM", "FUNCTION_BLOCK", "FUNCTION", "VAR_GLOBAL" };
        private ParserArguments Args;
        private List<STToken> T;     // the tokens, the last one marks the end of the text
        /// <summary>
        /// The cursor shared by all passes; Guard reports errors at T[P] when the error has no
        /// token.
        /// </summary>
        private Int32 P;
        private STPou Pou;           // the POU being compiled; null for VAR_GLOBAL

        /// <summary>Everything a compilation reads and produces</summary>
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
            /// <summary>
            /// Case-insensitive; a null value means defined without a value, which IFDEF sees but
            /// Preprocess does not substitute.
            /// </summary>
            public Dictionary<String, List<STToken>> Symbols = new Dictionary<String, List<STToken>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Parallel lists indexed by STToken.Source: entry 0 is the compiled file, and each
            /// imported POU appends one entry.
            /// </summary>
            public List<String> SourceNames = new List<String>();
            public List<String> SourceTexts = new List<String>();

            // Adds a message at a token; without a token at the compiled file
            public void Report(STToken At, String Text, Boolean Warning)
            {
                // A negative Source, such as the -4 of a command-line definition, is reported as
                // the command line.
                String File = At == null ? FileName : At.Source >= 0 ? SourceNames[At.Source] : "command line";
                if (At == null)
                    At = new STToken();
                if (Warning)
                    Errors.AddWarning(File, At.Pos, At.Line, At.Col, Text);
                else
                    Errors.AddError(File, At.Pos, At.Line, At.Col, Text);
            }
        }

        // Splits "A:=10,B,C:='x y'" at the commas outside quotes; each item starts with an identifier
        public static Boolean ParseDefineSymbolsFromString(String Text, List<String> Symbols, out String ErrorInfo)
        {
            ErrorInfo = null;
            // Splits at a comma followed by an even number of quotes up to the end, so
            // "A:=10,B,C:='x,y'" gives "A:=10", "B" and "C:='x,y'".
            foreach (String it in Regex.Split(Text, ",(?=(?:[^']*'[^']*')*[^']*$)"))
            {
                // Leading blanks are allowed; an empty item, as in "A,,B", fails here and gets the
                // empty-symbol message.
                if (!Regex.IsMatch(it, @"^\s*[A-Za-z_]"))
                {
                    ErrorInfo = it.Trim() == "" ? String.Format("Empty symbol in the definition '{0}'", Text)
                        : String.Format("Symbol definition '{0}' does not start with an identifier", it);
                    return false;
                }
                // Only collected, trimmed; they are defined later, one by one.
                Symbols.Add(it.Trim());
            }
            return true;
        }

        public ParserArguments PrepareCompilationArguments(String VMSpecFile, out Boolean CompileResult, String FileName,
            Int32 CompilerFlags, Int32 ScannerFlags, Int32 OptimizeLevel, Int32 LinkerFlags)
        {
            ParserArguments Args = new ParserArguments { VMSpecFile = VMSpecFile, FileName = FileName, CompilerFlags = CompilerFlags,
                ScannerFlags = ScannerFlags, OptimizeLevel = OptimizeLevel, LinkerFlags = LinkerFlags };
            Args.VMSpec = VMSpecification.Load(VMSpecFile, Args.Errors);
            // Load adds its own error to Errors and returns null on failure, which makes
            // CompileResult false.
            CompileResult = Args.VMSpec != null;
            return Args;
        }

        public Boolean DefineSingleSymbolFromString(ParserArguments Args, String Text, Int32 Source)
        {
            this.Args = Args;
            // Source is the caller's index, for example -4 so that Report names the command line.
            return DefineSymbol(new STTokenizer(Args.ScannerFlags).TokenizeSTStream(Text.ToCharArray(), Source).Items, 0);
        }

        public Boolean UndefineSymbolFromString(ParserArguments Args, String Text, Int32 Source)
        {
            // Removing a name that is not defined is no error, so the result is always true.
            Args.Symbols.Remove(Text.Trim());
            return true;
        }

        // W[From] is the symbol, then optionally := and its value
        private Boolean DefineSymbol(List<STToken> W, Int32 From)
        {
            STToken At = W[Math.Min(From, W.Count - 1)];
            // Valid forms are "X" alone, stored with a null value, and "X := tokens"; with From 1,
            // "DEFINE X := 5" stores the single token 5.
            String Error = W.Count <= From || At.Typ != STTokenType.Identifier || (W.Count > From + 1 && W[From + 1].Tekst != ":=") ?
                "Invalid symbol definition at '{0}'" : W.Count == From + 2 ? "Symbol '{0}' has no value after ':='" : null;
            if (Error != null)
                Args.Report(At, String.Format(Error, At.Tekst), false);
            else
                Args.Symbols[At.Tekst] = W.Count > From + 2 ? W.GetRange(From + 2, W.Count - From - 2) : null;
            return Error == null;
        }

        // Drops the inactive branches and the pragmas, replaces the symbols by their values, inserts the libraries
        private List<STToken> Preprocess(List<STToken> Input)
        {
            List<STToken> Output = new List<STToken>();
            // Pushed and popped together: one Active entry per open IFDEF, changed in place by
            // ELSE.
            Stack<STToken> Open = new Stack<STToken>();      // IFDEF pragmas not closed yet
            Stack<Boolean> Active = new Stack<Boolean>();    // whether their current branch is compiled
            for (Int32 i = 0; i < Input.Count; i++)
            {
                STToken t = Input[i];
                List<STToken> Value;
                Boolean On = !Active.Contains(false);
                if (t.Typ == STTokenType.Pragma)
                {
                    List<STToken> W = new STTokenizer(Args.ScannerFlags).TokenizeSTStream(t.Tekst.ToCharArray(), t.Source).Items;
                    foreach (STToken w in W)
                    {
                        w.Pos = t.Pos;
                        w.Line = t.Line;
                        w.Col = t.Col;
                    }
                    String Kw = W.Count > 0 ? W[0].Tekst.ToUpperInvariant() : "";
                    String Name = W.Count > 1 ? W[1].Tekst : "";
                    if (Kw == "IFDEF" || Kw == "IFNDEF")
                    {
                        Open.Push(t);
                        // IFDEF is active when the symbol exists and IFNDEF when it does not; a
                        // symbol with a null value counts as defined.
                        Active.Push(Args.Symbols.ContainsKey(Name) == (Kw == "IFDEF"));
                    }
                    else if ((Kw == "ELSE" || Kw == "ENDIF") && Open.Count == 0)
                        Args.Report(t, String.Format("'{0}' without 'IFDEF'", Kw), false);
                    else if (Kw == "ELSE")
                        Active.Push(!Active.Pop());
                    else if (Kw == "ENDIF")
                    {
                        Open.Pop();
                        Active.Pop();
                    }
                    else if (On && Kw == "DEFINE")
                        DefineSymbol(W, 1);
                    else if (On && Kw == "UNDEF")
                        Args.Symbols.Remove(Name);
                    else if (On && Kw == "IMPORT")
                        Guard(null, () => Input.InsertRange(i + 1, Import(t, W.Count > 1 ? W[1].Value as String ?? "" : "")));
                }
                else if (On && t.Typ == STTokenType.Identifier && Args.Symbols.TryGetValue(t.Tekst, out Value) && Value != null)
                    Output.AddRange(Value);
                else if (On)
                    Output.Add(t);
            }
            foreach (STToken it in Open)
                Args.Report(it, "'IFDEF' without 'ENDIF'", false);
            return Output;
        }

        // Tokenizes and preprocesses the text, then compiles all declarations, then all bodies
        public Boolean DoCompilationProcess(ParserArguments Args, String Text)
        {
            this.Args = Args;
            Args.SourceNames.Add(Args.FileName);
            Args.SourceTexts.Add(Text);
            T = Preprocess(new STTokenizer(Args.ScannerFlags).TokenizeSTStream(Text.ToCharArray(), 0).Items);
            STToken Last = T.Count > 0 ? T[T.Count - 1] : new STToken { Line = 1, Col = 1 };
            T.Add(Last.With(null, "end of file"));
            // As an operator it never matches an identifier or keyword test.
            T[T.Count - 1].Typ = STTokenType.Operator;
            // Split always moves P forward in its finally block, so this loop ends at the sentinel
            // even after errors.
            for (P = 0; P < T.Count - 1; )
                Guard(null, Split);
            // Split has already registered every POU, so a variable may be typed by a function
            // block declared later in the text.
            List<STPou> Pous = Args.GlobalRoot.Lista.OfType<STPou>().ToList();
            foreach (STPou it in Pous)
                Guard(it, Declarations);
            foreach (STPou it in Pous)
            {
                // Bodies of failed POUs are skipped, and all bodies are skipped when bit 0x8000 of
                // CompilerFlags is set.
                if (!it.Failed && (Args.CompilerFlags & 0x8000) == 0)
                    Guard(it, Body);
            }
            foreach (STIdentifier it in Args.GlobalRoot.Lista)
            {
                // A global variable is wrapped in a one-item list so that both kinds go through
                // the same check.
                foreach (STVariable v in it is STPou ? ((STPou)it).Vars : new List<STVariable> { (STVariable)it })
                {
                    // Only with bit 0x40; hidden '?' variables and a function's result variable,
                    // which is created as used, are never warned about.
                    if (!v.Used && v.Nazwa[0] != '?' && (Args.CompilerFlags & 0x40) != 0)
                        Args.Report(v.Token, String.Format("Variable '{0}' is never used", v.Nazwa), true);
                }
            }
            // Warnings do not make the compilation fail.
            return !Args.Errors.HasErrors();
        }

        // Removes the function blocks and functions that no POU uses
        public Boolean RemoveUnusedTypes(ParserArguments Args, out Boolean Found)
        {
            List<STPou> Used = new List<STPou>();
            foreach (STPou it in Args.GlobalRoot.Lista.OfType<STPou>())
                Used.AddRange(it.Uses.FindAll(u => u != it));
            // Programs are never removed; Found tells whether anything was removed, and another
            // call can then remove POUs used only by removed ones.
            Found = Args.GlobalRoot.Lista.RemoveAll(it => it is STPou && it.TypeCat != STTypeCat.Program && !Used.Contains((STPou)it)) > 0;
            return true;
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

        private void Guard(STPou It, Action Work)
        {
            // Set before Work so that Declarations, VarSection and Body see the current POU; null
            // for pass 0 and imports.
            Pou = It;
            try
            {
                Work();
            }
            catch (STParseError ex)
            {
                // Only STParseError is caught here; other exceptions go on to the caller.
                Args.Report(ex.Token ?? T[P], ex.Message, false);
                if (It != null)
                    It.Failed = true;
            }
        }

        // The POUs of a library's CODE for this compilation's capability, each a source of its own; the file is
        // looked for as written, beside the compiled file, then in the LibDir setting
        private List<STToken> Import(STToken At, String Name)
        {
            // The user setting comes first, then the ROM default; with neither, the last candidate
            // is the bare name.
            String LibDir = ConfigManager.DefaultUsr.GetValue("LibDir") ?? ConfigManager.ROM.GetValue("LibDir") ?? "";
            // When no candidate exists, the name as written is kept, so LoadXml reports the
            // missing file under that name.
            Name = new String[] { Name, Path.Combine(Path.GetDirectoryName(Args.FileName), Name), Path.Combine(LibDir, Name) }.FirstOrDefault(File.Exists) ?? Name;
            XmlDocument Doc = STUtils.LoadXml(Name, Args.Errors);
            List<STToken> Tokens = new List<STToken>();
            if (Doc == null)
                return Tokens;
            // The same mask is used by STLibrary.SaveAppLibrary, so flags 0x4081 pick the CODE
            // with capability "4080".
            XmlNode Code = Doc.SelectSingleNode(String.Format("/CPDEV/LIBRARY/CODE[@capability='{0:X}']", Args.CompilerFlags & 0x4080));
            if (Code == null)
                throw new STParseError(At, "Library '{0}' has no code for capability {1:X}", Name, Args.CompilerFlags & 0x4080);
            foreach (XmlNode it in Code.SelectNodes("POU"))
            {
                // Each POU becomes a source of its own, so positions in its text and the file name
                // are reported correctly.
                Args.SourceNames.Add(Name);
                Args.SourceTexts.Add(it.InnerText);
                Tokens.AddRange(new STTokenizer(Args.ScannerFlags).TokenizeSTStream(it.InnerText.ToCharArray(), Args.SourceNames.Count - 1).Items);
            }
            return Tokens;
        }

        // Pass 0: a VAR_GLOBAL section, or a POU with its END_ keyword found
        private void Split()
        {
            STToken Start = T[P];
            String Kw = Start.Tekst.ToUpperInvariant();
            // FindIndex needs an exact match, so FUNCTION looks for END_FUNCTION and not
            // END_FUNCTION_BLOCK.
            Int32 End = T.FindIndex(P, t => Same(t.Tekst, Kw == "VAR_GLOBAL" ? "END_VAR" : "END_" + Kw));
            Int32 Next = End + 1;
            try
            {
                if (Array.IndexOf(TopKeywords, Kw) < 0)
                {
                    // FindIndex gives -1 when no top keyword follows, and the finally block then
                    // moves P to the sentinel.
                    Next = T.FindIndex(P + 1, t => Array.IndexOf(TopKeywords, t.Tekst.ToUpperInvariant()) >= 0);
                    throw new STParseError(Start, "'PROGRAM' expected but '{0}' found", Start.Tekst);
                }
                // Here Next is 0, so the finally block moves P to the sentinel, which ends pass 0.
                if (End < 0)
                    throw new STParseError(Start, "'{0}' expected but end of file found", Kw == "VAR_GLOBAL" ? "END_VAR" : "END_" + Kw);
                if (Kw == "VAR_GLOBAL")
                {
                    // Globals are declared in pass 0 with Pou null, so they exist before any
                    // VAR_EXTERNAL checks them.
                    VarSection();
                    return;
                }
                P++;
                STToken Name = Ident();
                STPou New = new STPou { Token = Start, TypeCat = Kw == "PROGRAM" ? STTypeCat.Program : Kw == "FUNCTION" ?
                    STTypeCat.Function : STTypeCat.FunctionBlock, Nazwa = Name.Tekst, EndToken = T[End], DeclStart = P };
                if (New.TypeCat == STTypeCat.Function)
                    New.Vars.Add(new STVariable { Nazwa = New.Nazwa, Token = Name, Section = "VAR", Used = true });
                Declare(Args.GlobalRoot.Lista, New, Name);
            }
            finally
            {
                // After success or error P goes just past the END_ token, or to the sentinel when
                // there is no later position.
                P = Next > 0 ? Next : T.Count - 1;
            }
        }

        private void Declarations()
        {
            P = Pou.DeclStart;
            if (Pou.TypeCat == STTypeCat.Function)
            {
                Expect(":");
                STToken At = Ident();
                // The result type must be a VM type; a function block name is rejected.
                if (!Args.VMSpec.Types.TryGetValue(At.Tekst, out Pou.Vars[0].Typ))
                    throw new STParseError(At, "Unknown type '{0}'", At.Tekst);
            }
            // The identifier test ends the sections at the body; a statement such as "VARX := 1"
            // starts with VAR but is followed by ":=".
            while (T[P].Tekst.StartsWith("VAR", StringComparison.OrdinalIgnoreCase) && T[P + 1].Typ == STTokenType.Identifier)
                VarSection();
            Pou.BodyStart = P;
        }

        private void VarSection()
        {
            STToken At = T[P++];
            String Section = At.Tekst.ToUpperInvariant();
            Boolean ReadOnly = Accept("CONSTANT");
            Boolean Global = Section == "VAR_GLOBAL";
            if (Array.IndexOf(new String[] { "VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_TEMP", "VAR_EXTERNAL", "VAR_GLOBAL" }, Section) < 0
                || (Section == "VAR_EXTERNAL" && Pou.TypeCat != STTypeCat.Program)
                || (Global && Pou != null && (Pou.TypeCat != STTypeCat.Program || (Args.CompilerFlags & 0x400) == 0)))
                throw new STParseError(At, "'{0}' is not allowed in '{1}'", At.Tekst, Pou.Nazwa);
            while (!Accept("END_VAR"))
            {
                List<STToken> Names = new List<STToken>();
                // Several names share one type and one initializer, as in "a, b : INT := 5;".
                do
                    Names.Add(Ident());
                while (Accept(","));
                Expect(":");
                STToken TypeTok = Ident();
                String TypeName = TypeTok.Tekst;
                VMType Typ;
                Args.VMSpec.Types.TryGetValue(TypeName, out Typ);
                // Function blocks are looked up too, except for globals, so a global can't be a
                // block instance.
                STPou Block = Global ? null : (STPou)Args.GlobalRoot.Lista.Find(it => it.TypeCat == STTypeCat.FunctionBlock && Same(it.Nazwa, TypeName));
                if (Typ == null && Block == null)
                    throw new STParseError(TypeTok, "Unknown type '{0}'", TypeName);
                STToken Init = null;
                // Only a variable of a VM type can have an initializer.
                if (Typ != null && Accept(":="))
                {
                    STToken InitAt = T[P];
                    VMOperand v = Constant();
                    Check(v, Typ, InitAt);
                    Init = v.Literal;
                }
                Expect(";");
                foreach (STToken n in Names)
                {
                    STVariable g = FindGlobal(n.Tekst);
                    // The global must exist and have the very same VMType; an external name is
                    // checked but not added to Vars.
                    if (Section == "VAR_EXTERNAL" && (g == null || g.Typ != Typ))
                        throw new STParseError(n, "Global variable '{0} : {1}' is not declared", n.Tekst, TypeName);
                    STVariable v = new STVariable { Nazwa = n.Tekst, Token = n, Typ = Typ, Block = Block, Section = Section, Constant = ReadOnly, Init = Init };
                    if (Global)
                        Declare(Args.GlobalRoot.Lista, v, n);
                    else if (Section != "VAR_EXTERNAL")
                        Declare(Pou.Vars, v, n);
                }
                if (Block != null)
                    Pou.Uses.Add(Block);
            }
        }

        private static void Declare<TId>(List<TId> Scope, TId Id, STToken At) where TId : STIdentifier
        {
            // Names differing only in case count as duplicates within one scope.
            if (Scope.Exists(it => Same(it.Nazwa, Id.Nazwa)))
                throw new STParseError(At, "Duplicate identifier '{0}'", Id.Nazwa);
            Scope.Add(Id);
        }

        private STVariable FindGlobal(String Name)
        {
            // Null when no global variable has this name.
            return (STVariable)Args.GlobalRoot.Lista.Find(it => it is STVariable && Same(it.Nazwa, Name));
        }

        private static Boolean Same(String a, String b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
