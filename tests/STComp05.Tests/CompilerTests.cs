using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class CompilerTests
    {
        // Compiles the source into t.xcp; Code holds its bytes as "00-04-…"
        public static Int32 Compile(String Source, params String[] Options)
        {
            File.Delete(Path.Combine(Cli.Dir, "t.xcp"));
            return Cli.Run(Options.Concat(new String[] { "--lcf", Cli.Lcf, "-o", "t.xcp", Cli.File("t.st", Source) }).ToArray());
        }

        public static String Code
        {
            get { return BitConverter.ToString(File.ReadAllBytes(Path.Combine(Cli.Dir, "t.xcp"))); }
        }

        const String Vars = "PROGRAM P VAR i : INT; r : REAL; b : BOOL; t : TIME; END_VAR VAR CONSTANT c : INT := 3; END_VAR\n";

        [Fact]
        public void CompilesExampleToStartUpCodeAndPous()
        {
            Assert.Equal(0, Cli.Run("--lcf", Cli.Lcf, "-o", "counter.xcp", Path.Combine(Cli.Root, "examples", "counter.st")));
            Assert.Equal("", Cli.Out);
            String Hex = BitConverter.ToString(File.ReadAllBytes(Path.Combine(Cli.Dir, "counter.xcp")));
            // MCD Limit, 2, 10; MCD Output, 4, 0; CALB 0, Counter?INIT; ?LOOP: CALB 0, Counter?CODE; TRML ?LOOP
            Assert.StartsWith("00-04-00-00-02-0A-00-00-04-04-00-04-00-00-00-00-00-06-00-00-", Hex);
            Assert.Contains("-00-06-00-00-", Hex.Substring(60, 20));
            Assert.Contains("-00-08-16-00-", Hex);
            Assert.Contains("-12-0E-", Hex);
            Assert.EndsWith("-00-07", Hex);
        }

        [Fact]
        public void CompilesSeveralFilesAsOne()
        {
            String a = Cli.File("a.st", "PROGRAM A VAR x : INT; END_VAR x := 1; END_PROGRAM\n");
            String b = Cli.File("b.st", "PROGRAM B VAR x : INT; END_VAR\nx := y; END_PROGRAM\n");
            Assert.Equal(2, Cli.Run("--lcf", Cli.Lcf, a, b));
            Assert.Equal("#multiple(3,6): error: Undeclared identifier 'y'", Cli.Out.Trim());
        }

        [Fact]
        public void ErrorsHaveTheirPlaceAndEachPouIsChecked()
        {
            Assert.Equal(2, Compile("FUNCTION_BLOCK Timer VAR_INPUT IN : BOOL; PT : TIME; END_VAR VAR_OUTPUT Q : BOOL; END_VAR\n" +
                "Q := Undecl; END_FUNCTION_BLOCK\n" +
                "PROGRAM A VAR i : INT; r : REAL; END_VAR i := r; END_PROGRAM\n" +
                "PROGRAM B VAR x : INT; END_VAR IF x > 1 x := 2; END_IF; END_PROGRAM\n" +
                "PROGRAM C VAR r : REAL; END_VAR r := r MOD 2.0; END_PROGRAM\n" +
                "PROGRAM D VAR t1 : Timer; END_VAR t1(IN := TRUE); END_PROGRAM\n"));
            Assert.Equal(new String[] { "t.st(2,6): error: Undeclared identifier 'Undecl'", "t.st(3,42): error: Type mismatch: 'INT' and 'REAL'",
                "t.st(4,41): error: 'THEN' expected but 'x' found", "t.st(5,40): error: 'MOD' is not defined for 'REAL' by the virtual machine",
                "t.st(6,35): error: Missing parameter 'PT' in call of 't1'" }, Cli.Out.Trim().Split(Environment.NewLine));
            Assert.Equal(2, Compile("FUNCTION_BLOCK F END_FUNCTION_BLOCK"));
            Assert.Equal("t.st: error: No program to execute", Cli.Out.Trim());
        }

        [Theory]
        [InlineData("r := 1; t := T#1s + t; b := i > 2 AND r < 1.5 OR NOT b;", "")]
        [InlineData("i := i MOD 2 + ABS(i) + MAX(i, 3, 4) - -2; r := INT_TO_REAL(i) ** 2.0;", "")]
        [InlineData("r := i;", "Type mismatch: 'REAL' and 'INT'")]
        [InlineData("i := 1.5;", "Type mismatch: 'INT' and 'REAL'")]
        [InlineData("IF i THEN END_IF;", "Type mismatch: 'BOOL' and 'INT'")]
        [InlineData("c := 1;", "Assignment to constant 'c'")]
        [InlineData("EXIT;", "EXIT outside a loop")]
        public void LiteralsTakeTheOtherSidesType(String Statements, String Error)
        {
            Assert.Equal(Error == "" ? 0 : 2, Compile(Vars + Statements + " END_PROGRAM"));
            Assert.Contains(Error, Cli.Out);
        }

        [Fact]
        public void GlobalsAreSeenFromProgramsOnly()
        {
            const String Globals = "VAR_GLOBAL g : INT; END_VAR\n";
            Assert.Equal(0, Compile(Globals + "PROGRAM P VAR_EXTERNAL g : INT; END_VAR g := g + 1; END_PROGRAM"));
            Assert.Equal(2, Compile(Globals + "FUNCTION_BLOCK F VAR x : INT; END_VAR x := g; END_FUNCTION_BLOCK PROGRAM P END_PROGRAM"));
            Assert.Contains("Undeclared identifier 'g'", Cli.Out);
            Assert.Equal(2, Compile(Globals + "PROGRAM P VAR_EXTERNAL h : INT; END_VAR END_PROGRAM"));
            Assert.Contains("Global variable 'h : INT' is not declared", Cli.Out);
        }

        [Fact]
        public void FunctionBlockCallSetsInputsAndCopiesOutputs()
        {
            Assert.Equal(0, Compile("FUNCTION_BLOCK F VAR_INPUT IN : BOOL; END_VAR VAR_OUTPUT Q : BOOL; END_VAR Q := IN; END_FUNCTION_BLOCK\n" +
                "PROGRAM P VAR f : F; b, c : BOOL; END_VAR f(IN := b, Q => c); END_PROGRAM"));
            // MEMCP f.IN, b, 1; CALB f, F?CODE; MEMCP c, f.Q, 1
            Assert.Matches("00-05-00-00-02-00-01-00-00-06-00-00-..-00-00-05-03-00-01-00-01-00", Code);
            Assert.Equal(2, Compile("FUNCTION_BLOCK F VAR_INPUT IN : BOOL; END_VAR END_FUNCTION_BLOCK\n" +
                "PROGRAM P VAR f : F; END_VAR f(X := 1); END_PROGRAM"));
            Assert.Contains("'X' is not a parameter of 'F'", Cli.Out);
        }

        [Fact]
        public void CaseAndForCompileToComparisonsAndJumps()
        {
            Assert.Equal(0, Compile("PROGRAM P VAR i, s : INT; END_VAR CASE s OF 1: s := 2; 2, 5..7: s := 0; ELSE s := 1; END_CASE;\n" +
                "FOR i := 10 TO 0 BY -2 DO s := s + i; EXIT; END_FOR; END_PROGRAM"));
            foreach (String Op in new String[] { "30-03", "35-03", "33-03", "20-01", "00-03", "32-03" })
                Assert.Contains("-" + Op + "-", Code);
            Assert.DoesNotContain("-34-03-", Code);
        }

        [Fact]
        public void OptimisationRemovesUnusedBlocksPassByPass()
        {
            const String Source = "FUNCTION_BLOCK Inner VAR_INPUT x : INT; END_VAR END_FUNCTION_BLOCK\n" +
                "FUNCTION_BLOCK Outer VAR i : Inner; END_VAR i(x := 1); END_FUNCTION_BLOCK PROGRAM P END_PROGRAM";
            Int32[] Sizes = new Int32[3];
            for (Int32 Opt = 0; Opt < 3; Opt++)
            {
                Assert.Equal(0, Compile(Source, "--opt", Opt.ToString()));
                Sizes[Opt] = Code.Length;
            }
            Assert.True(Sizes[0] > Sizes[1] && Sizes[1] > Sizes[2]);
        }

        [Fact]
        public void XmlErrorsListCompileErrorsOrSuccess()
        {
            Compile("PROGRAM P x := 1; END_PROGRAM", "--xml-errors", "c.xml");
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Cli.Dir, "c.xml"));
            XmlElement Error = (XmlElement)Doc.SelectSingleNode("//MESSAGES/ERROR");
            Assert.Equal("t.st 1 11", Error.GetAttribute("file") + " " + Error.GetAttribute("line") + " " + Error.GetAttribute("col"));
            Compile("PROGRAM P END_PROGRAM", "--xml-errors", "c.xml");
            Doc.Load(Path.Combine(Cli.Dir, "c.xml"));
            Assert.NotNull(Doc.SelectSingleNode("//MESSAGES/SUCCESS"));
        }
    }
}
