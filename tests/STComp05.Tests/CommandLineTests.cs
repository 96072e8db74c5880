/*
 * Checks the command-line front end through Cli.Run. It covers help output with exit 0, argument
 * errors that exit 3 behind a fixed message prefix, errors written to an XML file instead of the
 * console, and LCF loading failures that exit 2 with the LCF file name before the message.
 */
using System;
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
            // The empty InlineData passes no arguments at all, and the test expects the same usage
            // text as the help switches.
            Assert.Equal(0, Cli.Run(Args));
            Assert.Contains("Compiler version: 0.6.0.0", Cli.Out);
        }

        /// <summary>
        /// The rows ending in '--lcf a.xml' with no source accept each --force-lcid form: the error
        /// they report is the missing source, not the culture.
        /// </summary>
        [Theory]
        [InlineData("unknown switch", "--bogus", "x.st")]
        [InlineData("No virtual machine description", "x.st")]
        [InlineData("No files to compile", "--lcf", "a.xml")]
        [InlineData("not hexadecimal", "--cf", "zz", "x.st")]
        [InlineData("Value parameter is required for '--lcf'", "--lcf")]
        [InlineData("Empty symbol", "-D", "A:=1,,B", "x.st")]
        [InlineData("does not start with an identifier", "-D", "1A", "x.st")]
        [InlineData("invalid culture identifier", "--force-lcid", "0x7777", "x.st")]
        [InlineData("No files to compile", "--force-lcid", "1045", "--lcf", "a.xml")]
        [InlineData("No files to compile", "--force-lcid", "0x409", "--lcf", "a.xml")]
        [InlineData("No files to compile", "--force-lcid", "409h", "--lcf", "a.xml")]
        [InlineData("No files to compile", "--force-lcid", "$409", "--lcf", "a.xml")]
        public void CommandLineErrorsExitWith3(String Message, params String[] Args)
        {
            Assert.Equal(3, Cli.Run(Args));
            Assert.StartsWith("Error in command line arguments: '", Cli.Out);
            Assert.Contains(Message, Cli.Out);
        }

        [Fact]
        public void XmlErrorsFileHoldsTheMessages()
        {
            // With --xml-errors the console stays empty. The three arguments are recorded as
            // PARAMETER elements and the message goes to OUTPUT.
            Assert.Equal(3, Cli.Run("--xml-errors", "e.xml", "--bogus"));
            Assert.Equal("", Cli.Out);
            XmlDocument Doc = Cli.Xml("e.xml");
            Assert.Equal(3, Doc.SelectNodes("/CPDEV/COMPILATION/INPUT/PARAMETER").Count);
            Assert.Contains("unknown switch", Doc.SelectSingleNode("/CPDEV/COMPILATION/OUTPUT").InnerText);
            // In 'PROGRAM P x := 1;' the x is at column 11, so the error is placed at the first
            // character of the undeclared name.
            Assert.Equal(2, Cli.Compile("PROGRAM P x := 1; END_PROGRAM", "--xml-errors", "e.xml"));
            Assert.NotNull(Cli.Xml("e.xml").SelectSingleNode("//MESSAGES/ERROR[@file='t.st' and @line='1' and @col='11']"));
            Assert.Equal(0, Cli.Compile("PROGRAM P END_PROGRAM", "--xml-errors", "e.xml"));
            Assert.NotNull(Cli.Xml("e.xml").SelectSingleNode("//MESSAGES/SUCCESS"));
        }

        [Theory]
        [InlineData("missing.xml", "Invalid LCF file: Could not find file")]
        [InlineData("notxml.xml", "Invalid LCF file")]
        public void LcfErrorsExitWith2(String Lcf, String Message)
        {
            // notxml.xml exists but is not XML, so one row fails when opening the file and the
            // other when parsing it; both are reported under the LCF file's name.
            Cli.File("notxml.xml", "not xml");
            Assert.Equal(2, Cli.Run("--lcf", Lcf, Cli.File("lcf.st", "PROGRAM P END_PROGRAM")));
            Assert.Contains(Lcf + ": error: " + Message, Cli.Out);
        }
    }
}
