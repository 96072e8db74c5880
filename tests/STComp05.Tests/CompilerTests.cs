/*
 * Compiles small Structured Text programs through Cli and checks exit codes, messages, the code
 * bytes and the listing in the debug file. The constants are shared sources that several rows
 * combine with different options, so one text is checked under several flag values. Byte patterns
 * are regular expressions over BitConverter's hyphenated hex, where '..' matches one byte of any
 * value. The facts cover the example program, error positions across files, optimisation levels,
 * variable addresses, and whether the listing agrees with the code file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class CompilerTests
    {
        /// <summary>
        /// Declares one variable of each type the expression rows use, plus the constant c for the
        /// assignment-to-constant row; rows append their statements and END_PROGRAM.
        /// </summary>
        const String Vars = "PROGRAM P VAR i : INT; r : REAL; b : BOOL; t : TIME; END_VAR VAR CONSTANT c : INT := 3; END_VAR ";
        const String Fb = "FUNCTION_BLOCK F VAR_INPUT IN : BOOL; PT : TIME; END_VAR VAR_OUTPUT Q : BOOL; END_VAR Q := IN; END_FUNCTION_BLOCK ";
        /// <summary>
        /// u is declared but no program refers to it: under --cf 40 the rows expect a warning for
        /// it, and only --lof 4 keeps it in the address list.
        /// </summary>
        const String Globals = "VAR_GLOBAL a : BOOL; b : LINT; u : INT; END_VAR PROGRAM P VAR_EXTERNAL a : BOOL; b : LINT; END_VAR VAR x : BOOL; y : DINT; END_VAR " +
            "a := NOT a; b := b + 1; x := y > 0; END_PROGRAM";
        /// <summary>
        /// g is declared VAR_GLOBAL inside a program and f is called without PT. The rows expect
        /// the VAR_GLOBAL error with no flags, only the missing-parameter error under --cf 400, and
        /// success under --cf C00.
        /// </summary>
        const String Checks = Fb + "PROGRAM P VAR_GLOBAL g : INT; END_VAR VAR f : F; END_VAR f(IN := TRUE); g := 1; END_PROGRAM";
        const String One = "PROGRAM P VAR x : INT; END_VAR\nx := 1; END_PROGRAM";
        /// <summary>
        /// The nested block comment and the // comment parse only under --sf 30; under --sf 20 the
        /// '/' is reported as unexpected.
        /// </summary>
        const String Nested = "PROGRAM P VAR x : INT; END_VAR (* a (* b *) c *) // x := ;\n x := 1; END_PROGRAM";
        /// <summary>
        /// LIMIT has no declaration, so it must come from a -D definition, and FAST picks which of
        /// the two assignments is compiled.
        /// </summary>
        const String Branches = "PROGRAM P VAR x, n : INT; END_VAR (*$IFDEF FAST*) x := 1; (*$ELSE*) x := 2; (*$ENDIF*) IF n > LIMIT THEN n := 0; END_IF; END_PROGRAM";

        [Fact]
        public void CompilesExampleToStartUpCodeAndPous()
        {
            // With no errors and no debug file requested, the console stays empty.
            Assert.Equal(0, Cli.Run("--lcf", Cli.Lcf, "-o", "counter.xcp", Cli.Example("counter.st")));
            Assert.Equal("", Cli.Out);
            // MCD Limit, 2, 10; MCD Output, 4, 0; CALB 0, Counter?INIT; ?LOOP (0016): CALB 0, Counter?CODE; TRML ?LOOP; …; MUL.REAL; …; RETURN
            Assert.Matches("^00-04-00-00-02-0A-00-00-04-04-00-04-00-00-00-00-00-06-00-00-..-00-00-06-00-00-..-00-00-08-16-00-.*-12-0E-.*-00-07$",
                BitConverter.ToString(File.ReadAllBytes(Path.Combine(Cli.Dir, "counter.xcp"))));
        }

        [Fact]
        public void ErrorsHaveTheirPlaceAndEachPouIsChecked()
        {
            // Two source files hold five POUs. Every error is still reported, so checking
            // continues past a failing POU and into the next file.
            Assert.Equal(2, Cli.Run("--lcf", Cli.Lcf, Cli.File("a.st", Fb.Replace("Q := IN", "Q := X") + "\nPROGRAM A VAR i : INT; r : REAL; END_VAR i := r; END_PROGRAM\n"),
                Cli.File("b.st", "PROGRAM B IF TRUE i := 2; END_IF; END_PROGRAM\nPROGRAM C VAR r : REAL; END_VAR r := r MOD 2.0; END_PROGRAM\n" +
                "PROGRAM D VAR f : F; END_VAR f(IN := TRUE); END_PROGRAM\n")));
            Assert.Equal(new String[] { "#multiple(1,92): error: Undeclared identifier 'X'", "#multiple(2,42): error: Type mismatch: 'INT' and 'REAL'",
                "#multiple(3,19): error: 'THEN' expected but 'i' found", "#multiple(4,40): error: 'MOD' is not defined for 'REAL' by the virtual machine",
                "#multiple(5,30): error: Missing parameter 'PT' in call of 'f'" }, Cli.Out.Trim().Split(Environment.NewLine));
        }

        // The source, its options, the exit code, and a pattern of the messages, then the code bytes ("00-04-…") and the listing
        [Theory]
        [InlineData(Vars + "r := 1; t := T#1s + t; b := i > 2 AND r < 1.5 OR NOT b; END_PROGRAM", "", 0, "^00")]
        [InlineData(Vars + "i := i MOD 2 + ABS(i) + MAX(i, 3, 4) - -2; r := INT_TO_REAL(i) ** 2.0; END_PROGRAM", "", 0, "^00")]
        [InlineData(Vars + "r := i; END_PROGRAM", "", 2, "Type mismatch: 'REAL' and 'INT'")]
        [InlineData(Vars + "c := 1; END_PROGRAM", "", 2, "Assignment to constant 'c'")]
        [InlineData("FUNCTION_BLOCK F END_FUNCTION_BLOCK", "", 2, "^t.st: error: No program to execute")]
        [InlineData("VAR_GLOBAL varg : INT; END_VAR PROGRAM P VAR_EXTERNAL varg : INT; END_VAR varg := varg + 1; END_PROGRAM", "", 0, "^00")]
        [InlineData("VAR_GLOBAL g : INT; END_VAR FUNCTION_BLOCK F VAR x : INT; END_VAR x := g; END_FUNCTION_BLOCK PROGRAM P END_PROGRAM", "", 2, "Undeclared identifier 'g'")]
        [InlineData("PROGRAM P VAR_EXTERNAL h : INT; END_VAR END_PROGRAM", "", 2, "Global variable 'h : INT' is not declared")]
        // MEMCP f.IN, b, 1; CALB f, F?CODE; MEMCP c, f.Q, 1
        [InlineData(Fb + "PROGRAM P VAR f : F; b, c : BOOL; END_VAR f(IN := b, PT := T#1s, Q => c); END_PROGRAM", "", 0,
            "00-05-00-00-06-00-01-00-00-04-01-00-04-.*-00-06-00-00-..-00-00-05-07-00-05-00-01-00")]
        [InlineData(Fb + "PROGRAM P VAR f : F; END_VAR f(X := 1); END_PROGRAM", "", 2, "'X' is not a parameter of 'F'")]
        // CASE: EQ, GE, LE, AND, JNZ; FOR … BY -2: LT
        [InlineData("PROGRAM P VAR i, s : INT; END_VAR CASE s OF 1: s := 2; 2, 5..7: s := 0; ELSE s := 1; END_CASE; " +
            "FOR i := 10 TO 0 BY -2 DO s := s + i; EXIT; END_FOR; END_PROGRAM", "", 0, "-30-03-.*-35-03-.*-33-03-.*-20-01-.*-00-03-.*-32-03-")]
        [InlineData("PROGRAM P VAR x : INT; END_VAR EXIT; END_PROGRAM", "", 2, "EXIT outside a loop")]
        [InlineData(One, "--dcp-output 1", 0, "^00[-0-9A-F]*$")]
        [InlineData("PROGRAM P VAR a, b : INT; END_VAR b := b + a; END_PROGRAM", "", 0, "1003 0200 0200 0000  ADD.INT b, b, a\n")]
        [InlineData(One, "--dcp-output 4", 0, "P\\?CODE:\n; t.st\\(2\\)\n0019  ")]
        [InlineData(One, "--dcp-output 8", 0, "; t.st\\(2\\)\n; x := 1; END_PROGRAM\n0019  ")]
        [InlineData(Nested, "--sf 20", 2, "Identifier expected but '/' found")]
        [InlineData(Nested, "--sf 30", 0, "^00")]
        [InlineData(Globals, "--cf 40", 0, "^t.st\\(1,32\\): warning: Variable 'u' is never used\n00")]
        [InlineData(Checks, "", 2, "'VAR_GLOBAL' is not allowed in 'P'")]
        [InlineData(Checks, "--cf 400", 2, "Missing parameter 'PT' in call of 'f'")]
        [InlineData(Checks, "--cf C00", 0, "^00")]
        [InlineData("PROGRAM P VAR x : INT; END_VAR x := y; END_PROGRAM", "--cf 8000", 0, "^00")]
        // MCD x, 2, 1 … MCD ?T, 2, 10; MCD x, 2, 2; a value after := is needed
        [InlineData(Branches, "-D LIMIT:=10,FAST", 0, "-00-04-00-00-02-01-00-.*-02-0A-00-")]
        [InlineData(Branches, "--define LIMIT:=10 -D FAST -U FAST;B", 0, "-00-04-00-00-02-02-00-")]
        [InlineData(Branches, "-D X:=", 2, "Symbol 'X' has no value after ':='")]
        // P?CODE: x := V; RETURN
        [InlineData("PROGRAM P VAR x : INT; END_VAR (*$DEFINE A*) (*$DEFINE V:=3*) (*$IFNDEF A*) x := 1; (*$ELSE*) (*$IFDEF B*) x := 2; " +
            "(*$ELSE*) x := V; (*$ENDIF*) (*$ENDIF*) END_PROGRAM", "", 0, "-00-07-00-04-00-00-02-03-00-00-07\n")]
        [InlineData("PROGRAM P\n(*$ENDIF*)\n(*$IFDEF Q*) END_PROGRAM", "", 2, "t.st\\(2,1\\): error: 'ENDIF' without 'IFDEF'\nt.st\\(3,1\\): error: 'IFDEF' without 'ENDIF'")]
        public void Rules(String Source, String Options, Int32 Exit, String Pattern)
        {
            // Options are split on spaces with empty entries dropped, so an empty option string
            // passes none.
            Assert.Equal(Exit, Cli.Compile(Source, Options.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            // On success the pattern sees the messages, then the code bytes, then the VMASM
            // listing, joined with no separator. Carriage returns are removed so patterns can use
            // \n on any platform. Failing rows never read the output files.
            Assert.Matches(Pattern, Cli.Out.Replace("\r", "") + (Exit == 0 ? Cli.Code + Cli.Xml("t.dcp").SelectSingleNode("//VMASM")?.InnerText : ""));
        }

        [Fact]
        public void OptimisationRemovesUnusedBlocksPassByPass()
        {
            // Element Opt holds the number of POU elements in the debug file compiled with --opt
            // Opt.
            Int32[] Pous = new Int32[3];
            for (Int32 Opt = 0; Opt < 3; Opt++)
            {
                Assert.Equal(0, Cli.Compile("FUNCTION_BLOCK Inner VAR_INPUT x : INT; END_VAR END_FUNCTION_BLOCK\n" +
                    "FUNCTION_BLOCK Outer VAR i : Inner; END_VAR i(x := 1); END_FUNCTION_BLOCK PROGRAM P END_PROGRAM", "--opt", Opt.ToString()));
                Pous[Opt] = Cli.Xml("t.dcp").SelectNodes("//POU").Count;
            }
            // Inner is used only by Outer, and nothing uses Outer, so each level removes one more
            // block: 3 POUs at level 0, then 2, then only P.
            Assert.Equal(new Int32[] { 3, 2, 1 }, Pous);
        }

        // The variables of the debug file, "name@addr …", with the alignment and linker flags
        [Theory]
        [InlineData("--cf 0", "a@0000 b@0008 P.x@0010 P.y@0011")]
        [InlineData("--cf 8", "a@0000 b@0001 P.x@0009 P.y@000A")]
        [InlineData("--cf 10", "a@0000 b@0008 P.x@0010 P.y@0014")]
        [InlineData("--cf 4010", "a@0000 b@0004 P.x@000C P.y@0010")]
        [InlineData("--lof 4", "a@0000 b@0008 u@0010 P.x@0012 P.y@0013")]
        [InlineData("--sf 80", "A@0000 B@0008 P.X@0010 P.Y@0011")]
        public void DebugFileAddresses(String Options, String Expected)
        {
            // The expected addresses show b, the LINT, at 8 by default, at 1 under --cf 8 and at 4
            // under --cf 4010. P.y sits 4 bytes after P.x under --cf 10 and 4010, and 1 byte after
            // it otherwise.
            Assert.Equal(0, Cli.Compile(Globals, Options.Split(' ')));
            Assert.Equal(Expected, String.Join(" ", Cli.Xml("t.dcp").SelectNodes("//VAR").Cast<XmlElement>().Select(e => e.GetAttribute("name") + "@" + e.GetAttribute("addr"))));
        }

        [Fact]
        public void DebugFileMatchesCodeFile()
        {
            Assert.Equal(0, Cli.Run("--lcf", Cli.Lcf, "-d", "c.dcp", Cli.Example("counter.st")));
            // Built without -o, the CODE element has no file attribute.
            Assert.Null(Cli.Xml("c.dcp").SelectSingleNode("//CODE/@file"));
            Assert.Equal(0, Cli.Run("--lcf", Cli.Lcf, "-o", "c.xcp", "-d", "c.dcp", Cli.Example("counter.st")));
            // The code file as hex digits without separators, to compare with the listing's byte
            // columns joined the same way.
            String Code = Convert.ToHexString(File.ReadAllBytes(Path.Combine(Cli.Dir, "c.xcp"))), Listing = "";
            Assert.NotNull(Cli.Xml("c.dcp").SelectSingleNode("//CODE[@file='c.xcp']"));
            // the listing's addresses and bytes, one after another, are the code file
            foreach (Match m in Regex.Matches(Cli.Xml("c.dcp").SelectSingleNode("//VMASM").InnerText, "^([0-9A-F]{4})  ([0-9A-F ]+?)  ", RegexOptions.Multiline))
            {
                // Each listed address must equal the number of bytes listed before it, so the
                // listing has no gaps or overlaps: after one 4-byte line (8 hex digits) the next
                // address must be 0004.
                Assert.Equal(Listing.Length / 2, Convert.ToInt32(m.Groups[1].Value, 16));
                Listing += m.Groups[2].Value.Replace(" ", "");
            }
            Assert.Equal(Code, Listing);
        }
    }
}
