using System;
using Xunit;

namespace STComp05.Tests
{
    public class SymbolTests
    {
        const String Source = "PROGRAM P VAR x, n : INT; END_VAR\n(*$IFDEF FAST*) x := 1; (*$ELSE*) x := 2; (*$ENDIF*)\nIF n > LIMIT THEN n := 0; END_IF; END_PROGRAM";

        [Fact]
        public void DefineAndUndefineOnTheCommandLine()
        {
            Assert.Equal(0, CompilerTests.Compile(Source, "-D", "LIMIT:=10,FAST"));
            Assert.Contains("-00-04-00-00-02-01-00-", CompilerTests.Code);      // MCD x, 2, 1
            Assert.Contains("-02-0A-00-", CompilerTests.Code);                  // MCD ?T, 2, 10
            Assert.Equal(0, CompilerTests.Compile(Source, "--define", "LIMIT:=10", "-D", "FAST", "-U", "FAST;B"));
            Assert.Contains("-00-04-00-00-02-02-00-", CompilerTests.Code);
            Assert.Equal(2, CompilerTests.Compile(Source, "-D", "X:="));
            Assert.Contains("Symbol 'X' has no value after ':='", Cli.Out);
        }

        [Fact]
        public void PragmaBranchesNestAndReportTheirErrors()
        {
            Assert.Equal(0, CompilerTests.Compile("PROGRAM P VAR x : INT; END_VAR (*$DEFINE A*) (*$DEFINE V:=3*)\n" +
                "(*$IFNDEF A*) x := 1; (*$ELSE*) (*$IFDEF B*) x := 2; (*$ELSE*) x := V; (*$ENDIF*) (*$ENDIF*) END_PROGRAM"));
            Assert.EndsWith("-00-04-00-00-02-03-00-00-07", CompilerTests.Code);      // x := V; RETURN
            Assert.Equal(2, CompilerTests.Compile("PROGRAM P\n(*$ENDIF*)\n(*$IFDEF Q*) END_PROGRAM"));
            Assert.Contains("t.st(2,1): error: 'ENDIF' without 'IFDEF'", Cli.Out);
            Assert.Contains("t.st(3,1): error: 'IFDEF' without 'ENDIF'", Cli.Out);
        }
    }
}
