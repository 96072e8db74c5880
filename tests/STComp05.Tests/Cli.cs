/*
 * Runs the compiler's entry point in-process for the tests, always in one shared temporary folder,
 * and captures console output into Out. It restores the console and the culture afterwards.
 * Compile, Code and Xml build on Run: they write a source, then read the files the compiler
 * produced. Because Out, the working directory and the culture are process-wide, the assembly
 * attribute turns off parallel test execution.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STComp05.Tests
{
    // Runs the compiler's Main as a user would, in a temporary folder
    static class Cli
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the first folder that holds an examples
        /// folder.
        /// </summary>
        public static readonly String Root = FindRoot(AppContext.BaseDirectory);
        public static readonly String Lcf = Path.Combine(Root, "src", "VM", "vmspec", "VMSpec.xml");
        public static readonly String Dir = Directory.CreateTempSubdirectory("stcomp05").FullName;
        /// <summary>
        /// Console output of the latest Run, set even when the entry point throws.
        /// </summary>
        public static String Out;

        static String FindRoot(String Dir)
        {
            return Directory.Exists(Path.Combine(Dir, "examples")) ? Dir : FindRoot(Path.GetDirectoryName(Dir));
        }

        public static Int32 Run(params String[] Args)
        {
            StringWriter Writer = new StringWriter();
            TextWriter Old = Console.Out;
            CultureInfo Culture = CultureInfo.CurrentCulture;
            Console.SetOut(Writer);
            Directory.SetCurrentDirectory(Dir);
            try
            {
                return (Int32)typeof(Program).Assembly.EntryPoint.Invoke(null, new Object[] { Args });
            }
            finally
            {
                Console.SetOut(Old);
                // Both are reset to the saved CurrentCulture, so a culture chosen by a run, as
                // with --force-lcid, does not carry into later tests.
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Culture;
                Out = Writer.ToString();
            }
        }

        // Compiles the source as t.st into t.xcp and t.dcp
        public static Int32 Compile(String Source, params String[] Options)
        {
            // Deleted first so that Code cannot read a file left by an earlier test after a failed
            // compile.
            System.IO.File.Delete(Path.Combine(Dir, "t.xcp"));
            return Run(Options.Concat(new String[] { "--lcf", Lcf, "-o", "t.xcp", "-d", "t.dcp", File("t.st", Source) }).ToArray());
        }

        // The bytes of t.xcp: "00-04-…"
        public static String Code
        {
            get { return BitConverter.ToString(System.IO.File.ReadAllBytes(Path.Combine(Dir, "t.xcp"))); }
        }

        public static String File(String Name, String Text)
        {
            System.IO.File.WriteAllText(Path.Combine(Dir, Name), Text);
            return Name;
        }

        public static XmlDocument Xml(String Name)
        {
            XmlDocument Doc = new XmlDocument();
            Doc.Load(Path.Combine(Dir, Name));
            return Doc;
        }

        public static String Example(String Name)
        {
            return Path.Combine(Root, "examples", Name);
        }
    }
}
