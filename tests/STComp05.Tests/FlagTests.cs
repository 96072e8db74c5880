using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class FlagTests
    {
        const String Source = "VAR_GLOBAL a : BOOL; b : LINT; u : INT; END_VAR\n" +
            "PROGRAM P VAR_EXTERNAL a : BOOL; b : LINT; END_VAR VAR x : BOOL; y : DINT; END_VAR a := NOT a; b := b + 1; x := y > 0; END_PROGRAM";

        // The variables of the debug file: "name@addr …"
        static String Vars(String Source, params String[] Options)
        {
            Assert.Equal(0, CompilerTests.Compile(Source, Options.Append("-d").Append("f.dcp").ToArray()));
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Cli.Dir, "f.dcp"));
            return String.Join(" ", Doc.SelectNodes("//VAR").Cast<XmlElement>().Select(e => e.GetAttribute("name") + "@" + e.GetAttribute("addr")));
        }

        [Fact]
        public void ScannerFlags()
        {
            const String Nested = "PROGRAM P VAR x : INT; END_VAR (* a (* nested *) comment *) // x := ;\n x := 1; END_PROGRAM";
            Assert.Equal(2, CompilerTests.Compile(Nested, "--sf", "10"));
            Assert.Equal(2, CompilerTests.Compile(Nested, "--sf", "20"));
            Assert.Equal("P.X@0000", Vars(Nested, "--sf", "B0"));
        }

        [Theory]
        [InlineData("0", "a@0000 b@0008 P.x@0010 P.y@0011")]
        [InlineData("8", "a@0000 b@0001 P.x@0009 P.y@000A")]
        [InlineData("10", "a@0000 b@0008 P.x@0010 P.y@0014")]
        [InlineData("4010", "a@0000 b@0004 P.x@000C P.y@0010")]
        public void AlignmentFlags(String Flags, String Expected)
        {
            Assert.Equal(Expected, Vars(Source, "--cf", Flags));
        }

        [Fact]
        public void CheckFlags()
        {
            Vars(Source, "--cf", "40");
            Assert.Equal("t.st(1,32): warning: Variable 'u' is never used", Cli.Out.Trim());
            const String Fb = "FUNCTION_BLOCK F VAR_INPUT IN : BOOL; PT : TIME; END_VAR END_FUNCTION_BLOCK\n" +
                "PROGRAM P VAR_GLOBAL g : INT; END_VAR VAR f : F; END_VAR f(IN := TRUE); g := 1; END_PROGRAM";
            Assert.Equal(2, CompilerTests.Compile(Fb));
            Assert.Contains("'VAR_GLOBAL' is not allowed in 'P'", Cli.Out);
            Assert.Equal(2, CompilerTests.Compile(Fb, "--cf", "400"));
            Assert.Contains("Missing parameter 'PT' in call of 'f'", Cli.Out);
            Assert.Equal(0, CompilerTests.Compile(Fb, "--cf", "C00"));
            Assert.Equal(0, CompilerTests.Compile("PROGRAM P VAR x : INT; END_VAR x := y; END_PROGRAM", "--cf", "8000"));
        }

        [Fact]
        public void LinkerPlacesUnusedGlobals()
        {
            Assert.Equal("a@0000 b@0008 u@0010 P.x@0012 P.y@0013", Vars(Source, "--lof", "4"));
        }
    }
}
