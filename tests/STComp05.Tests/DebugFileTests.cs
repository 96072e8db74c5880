using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class DebugFileTests
    {
        static XmlDocument Dcp(params String[] Options)
        {
            File.Delete(Path.Combine(Cli.Dir, "c.dcp"));
            Assert.Equal(0, Cli.Run(Options.Concat(new String[] { "--lcf", Cli.Lcf, "-d", "c.dcp", Path.Combine(Cli.Root, "examples", "counter.st") }).ToArray()));
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Cli.Dir, "c.dcp"));
            return Doc;
        }

        [Fact]
        public void DebugFileMatchesCodeFile()
        {
            XmlDocument Doc = Dcp("-o", "c.xcp");
            Byte[] Code = File.ReadAllBytes(Path.Combine(Cli.Dir, "c.xcp"));
            Assert.Equal("c.xcp", ((XmlElement)Doc.SelectSingleNode("/CPDEV/DEBUG/CODE")).GetAttribute("file"));
            Assert.NotNull(Doc.SelectSingleNode("//VAR[@name='Counter.Edge.Q']"));
            String Addr = ((XmlElement)Doc.SelectSingleNode("//VAR[@name='Counter.Count']")).GetAttribute("addr");
            String Listing = Doc.SelectSingleNode("//VMASM").InnerText;
            Addr = Addr.Substring(2) + Addr.Substring(0, 2);
            Assert.Matches("1003 " + Addr + " " + Addr + " [0-9A-F]{4}  ADD.INT Count, Count, ", Listing);
            MatchCollection Lines = Regex.Matches(Listing, "^([0-9A-F]{4})  ([0-9A-F ]+?)  ", RegexOptions.Multiline);
            Assert.Equal(Code.Length, Lines.Sum(m => m.Groups[2].Value.Replace(" ", "").Length / 2));
            foreach (Match m in Lines)
            {
                String Bytes = m.Groups[2].Value.Replace(" ", "");
                Assert.Equal(Bytes, Convert.ToHexString(Code, Convert.ToInt32(m.Groups[1].Value, 16), Bytes.Length / 2));
            }
        }

        [Fact]
        public void DebugFileWithoutCodeFileAndOutputFlags()
        {
            Assert.False(((XmlElement)Dcp().SelectSingleNode("//CODE")).HasAttribute("file"));
            Assert.Null(Dcp("--dcp-output", "1").SelectSingleNode("//VMASM"));
            String Info = Dcp("--dcp-output", "4").SelectSingleNode("//VMASM").InnerText;
            Assert.Matches(@"; .*counter\.st\(42\)\n00", Info);
            Assert.DoesNotContain("; IF Tick THEN", Info);
            Assert.Contains("counter.st(42)\n; IF Tick THEN\n", Dcp("--dcp-output", "8").SelectSingleNode("//VMASM").InnerText);
        }
    }
}
