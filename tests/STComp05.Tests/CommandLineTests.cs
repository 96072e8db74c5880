using System;
using System.IO;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData]
        [InlineData("--help")]
        [InlineData("-h")]
        [InlineData("/?")]
        public void HelpPrintsUsageWithVersion(params String[] Args)
        {
            Assert.Equal(0, Cli.Run(Args));
            Assert.Contains("Compiler version: 0.6.0.0", Cli.Out);
        }

        [Theory]
        [InlineData("unknown switch", "--bogus", "x.st")]
        [InlineData("No virtual machine description", "x.st")]
        [InlineData("No files to compile", "--lcf", "a.xml")]
        [InlineData("not hexadecimal", "--cf", "zz", "x.st")]
        [InlineData("Value parameter is required for '--lcf'", "--lcf")]
        [InlineData("Empty symbol", "-D", "A:=1,,B", "x.st")]
        [InlineData("does not start with an identifier", "-D", "1A", "x.st")]
        [InlineData("invalid culture identifier", "--force-lcid", "0x7777", "x.st")]
        public void CommandLineErrorsExitWith3(String Message, params String[] Args)
        {
            Assert.Equal(3, Cli.Run(Args));
            Assert.StartsWith("Error in command line arguments: '", Cli.Out);
            Assert.Contains(Message, Cli.Out);
        }

        [Theory]
        [InlineData("1045")]
        [InlineData("0x409")]
        [InlineData("409h")]
        [InlineData("$409")]
        public void ForceLcidAcceptsDecimalAndHexadecimal(String Code)
        {
            Assert.Equal(3, Cli.Run("--force-lcid", Code, "--lcf", Cli.Lcf));
            Assert.Contains("No files to compile", Cli.Out);
        }

        [Fact]
        public void XmlErrorsReceiveCommandLineError()
        {
            Assert.Equal(3, Cli.Run("--xml-errors", "cmd.xml", "--bogus"));
            Assert.Equal("", Cli.Out);
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Cli.Dir, "cmd.xml"));
            Assert.Equal(3, Doc.SelectNodes("/CPDEV/COMPILATION/INPUT/PARAMETER").Count);
            Assert.Contains("unknown switch", Doc.SelectSingleNode("/CPDEV/COMPILATION/OUTPUT").InnerText);
        }

        [Theory]
        [InlineData("missing.xml", "Could not find file")]
        [InlineData("notxml.xml", "Invalid LCF file")]
        public void LcfErrorsExitWith2(String Lcf, String Message)
        {
            Cli.File("notxml.xml", "not xml");
            Assert.Equal(2, Cli.Run("--lcf", Lcf, Cli.File("lcf.st", "PROGRAM P END_PROGRAM")));
            Assert.Contains(Lcf + ": error: ", Cli.Out);
            Assert.Contains(Message, Cli.Out);
        }
    }
}
