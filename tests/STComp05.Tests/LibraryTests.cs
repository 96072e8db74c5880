/*
 * Builds libraries from the timers example with --library and checks what they hold. It also
 * checks how a program imports them, how --lib-merge joins builds for different capabilities, and
 * how a project file is converted and compiled. Library puts the caller's options before the fixed
 * LCF, output and source arguments. Tests rebuild the libraries they need at their start, because
 * every test shares Cli's folder and later steps overwrite files that earlier steps produced.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace STComp05.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// The IMPORT names a file that must exist in Cli's folder, so each test builds
        /// my_timers.lcp before compiling this program.
        /// </summary>
        const String Program = "(*$IMPORT 'my_timers.lcp'*) PROGRAM P VAR r : Ramp; v : INT; END_VAR r(Target := 10, Value => v); END_PROGRAM";

        static Int32 Library(String Output, params String[] Options)
        {
            return Cli.Run(Options.Concat(new String[] { "--lcf", Cli.Lcf, "--library", "-o", Output, Cli.Example("timers.st") }).ToArray());
        }

        [Theory]
        [InlineData("*", 0, "Timers 00010203 C M 0: Clamp1 Delay1 Ramp1")]
        [InlineData("Ramp", 0, "Timers 00010203 C M 0: Clamp0 Ramp1")]
        [InlineData("@list.txt", 0, "Timers 00010203 C M 0: Clamp1 Delay1")]
        [InlineData("Foo", 2, "'Foo' is not a function block or function")]
        public void LibraryHoldsExportedPousAndWhatTheyUse(String List, Int32 Exit, String Expected)
        {
            // Names are separated by a comma and a newline; the '@list.txt' row reads its export
            // list from this file.
            Cli.File("list.txt", "Delay,\nClamp");
            // The version given as 10203 is expected back as 00010203.
            Assert.Equal(Exit, Library("l.lcp", "--exportlist", List, "--lib-copyright", "C", "--lib-menu", "M", "--lib-ver", "10203"));
            XmlElement Lib = (XmlElement)Cli.Xml("l.lcp").SelectSingleNode("//LIBRARY");
            // Joins the console output, the library's attributes, its capability and each POU name
            // followed by its export attribute. In the Ramp row Clamp carries 0 and Ramp 1, so a
            // POU that an exported one uses is kept without being exported.
            Assert.Contains(Expected, Cli.Out + String.Join(" ", new String[] { "name", "version", "copyright", "menu" }.Select(Lib.GetAttribute)) + " " +
                Lib.SelectSingleNode("CODE/@capability").Value + ": " + String.Join(" ", Lib.SelectNodes("//POU").Cast<XmlElement>().Select(e => e.GetAttribute("name") + e.GetAttribute("export"))));
            // Each POU element's text must be the whole source of that POU, from its kind and name
            // to END_ and its kind, with no '$' between.
            Assert.All(Lib.SelectNodes("//POU").Cast<XmlElement>(), e => Assert.Matches("^" + e.GetAttribute("kind") + " " + e.GetAttribute("name") + "[^$]*END_" + e.GetAttribute("kind") + "$", e.InnerText));
            // Building with no --exportlist exits 3.
            Assert.Equal(3, Library("l.lcp"));
            Assert.Contains("No export list.", Cli.Out);
        }

        [Fact]
        public void ImportCompilesTheLibrarysPousForTheCapability()
        {
            // Built without --cf, so the library has code for capability 0 only, as the first
            // test's rows show.
            Library("my_timers.lcp", "--exportlist", "*");
            Assert.Equal(0, Cli.Compile(Program));
            Assert.Matches("00-06-00-00-..-..-00-05-..-..-02-00-02-00", Cli.Code);    // CALB r, Ramp?CODE; MEMCP v, r.Value, 2
            // Replacing the only dot with $2E, its hex code in an ST string, still finds the file.
            Assert.Equal(0, Cli.Compile(Program.Replace(".", "$2E")));
            Assert.Equal(2, Cli.Compile(Program, "--cf", "4000"));
            Assert.Contains("t.st(1,1): error: Library 'my_timers.lcp' has no code for capability 4000", Cli.Out);
            // Editing the library text shows that its POU sources are compiled on import, with
            // errors placed in the library file.
            Cli.File("my_timers.lcp", File.ReadAllText(Path.Combine(Cli.Dir, "my_timers.lcp")).Replace("Target);", "Targt);"));
            Assert.Equal(2, Cli.Compile(Program));
            Assert.StartsWith("my_timers.lcp(4,34): error: Undeclared identifier 'Targt'", Cli.Out);
        }

        [Theory]
        [InlineData(0, "", "my_timers.lcp", "arm.lcp")]
        [InlineData(2, "At least two libraries are needed", "my_timers.lcp")]
        [InlineData(2, "other.lcp: error: Library 'Other' is not 'Timers'", "my_timers.lcp", "other.lcp")]
        [InlineData(2, "my_timers.lcp: error: Capability 0 is already in the merged library", "my_timers.lcp", "my_timers.lcp")]
        [InlineData(2, "missing.lcp: error: Could not find file", "my_timers.lcp", "missing.lcp")]
        public void MergeJoinsTheCapabilitiesOfOneLibrary(Int32 Exit, String Error, params String[] Files)
        {
            // Both capabilities and a copy renamed to Other are rebuilt before each row, because a
            // successful merge rewrites my_timers.lcp.
            Library("my_timers.lcp", "--exportlist", "*");
            Library("arm.lcp", "--exportlist", "*", "--cf", "4000");
            Cli.File("other.lcp", File.ReadAllText(Path.Combine(Cli.Dir, "my_timers.lcp")).Replace("Timers", "Other"));
            Assert.Equal(Exit, Cli.Run(Files.Prepend("--lib-merge").ToArray()));
            Assert.Contains(Error, Cli.Out);
            // The merge writes into the first file: it holds two CODE elements after success and
            // keeps one after any failure.
            Assert.Equal(Exit == 0 ? 2 : 1, Cli.Xml("my_timers.lcp").SelectNodes("//CODE").Count);
            // Capability 4000 compiles only after a successful merge, while capability 0 compiles
            // in every row.
            Assert.Equal(Exit, Cli.Compile(Program, "--cf", "4000"));
            Assert.Equal(0, Cli.Compile(Program));
        }

        [Theory]
        [InlineData(0, "", "")]
        [InlineData(0, "p.xml: warning: Item 'E' is empty", "<GLOBAL><ITEM name=\"E\"/></GLOBAL>")]
        [InlineData(5, "p.xml: error: Package 'T' has no file name", "<LIBRARY><PKG name=\"T\"/></LIBRARY>")]
        [InlineData(5, "p.xml: error: Not a CPDEV project", null)]
        public void ProjectIsConvertedAndCompiled(Int32 Exit, String Message, String Extra)
        {
            Library("timers.lcp", "--exportlist", "*");
            // The Extra markup goes right after the PROJECT start tag, whose name attribute is
            // dropped; a null Extra writes a bare CPDEV element instead.
            Cli.File("p.xml", Extra == null ? "<CPDEV/>" : File.ReadAllText(Cli.Example("project.xml")).Replace("<PROJECT name=\"Blink\">", "<PROJECT>" + Extra));
            Assert.Equal(Exit, Cli.Run("--project", "--lcf", Cli.Lcf, "-d", "p.dcp", "p.xml"));
            Assert.Contains(Message, Cli.Out);
            // On success the debug file must list Light before Blink.d.Q; failing rows skip this
            // check.
            Assert.True(Exit != 0 || Cli.Xml("p.dcp").SelectSingleNode("//VAR[@name='Light']/following::VAR[@name='Blink.d.Q']") != null);
            // A missing project file exits 5, while passing two project files exits 4.
            Assert.Equal(5, Cli.Run("--project", "--lcf", Cli.Lcf, "q.xml"));
            Assert.Contains("q.xml: error: Could not find file", Cli.Out);
            Assert.Equal(4, Cli.Run("--project", "--lcf", Cli.Lcf, "p.xml", "q.xml"));
        }
    }
}
