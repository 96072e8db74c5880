using System;
using System.Globalization;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace STComp05.Tests
{
    /// <summary>
    /// Runs the compiler's Main as a user would, in a temporary folder
    /// </summary>
    static class Cli
    {
        public static readonly String Root = FindRoot(AppContext.BaseDirectory);
        public static readonly String Lcf = Path.Combine(Root, "src", "VM", "vmspec", "VMSpec.xml");
        public static readonly String Dir = Directory.CreateTempSubdirectory("stcomp05").FullName;
        public static String Out;

        static String FindRoot(String Dir)
        {
            return Directory.Exists(Path.Combine(Dir, "src", "VM")) ? Dir : FindRoot(Path.GetDirectoryName(Dir));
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
                CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = Culture;
                Out = Writer.ToString();
            }
        }

        /// <summary>
        /// Writes a file into the temporary folder and returns its name
        /// </summary>
        public static String File(String Name, String Text)
        {
            System.IO.File.WriteAllText(Path.Combine(Dir, Name), Text);
            return Name;
        }
    }
}
