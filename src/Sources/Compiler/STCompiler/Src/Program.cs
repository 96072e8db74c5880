/*
 * Command-line driver for the ST compiler. It turns the argument array into a dictionary of
 * options keyed by fixed strings, then takes one of two paths. It can merge libraries, or it can
 * gather the ST source text (files joined in order, or one XML project converted to text), compile
 * it with STParser, and write a library, a binary code image and an XML debug file. ParseCmdLine
 * fills the dictionary that Main reads back by the same keys, so both must agree on every key
 * spelling and stored type. Main starts the two configuration managers first, and each of its
 * return paths goes through WaitBeforeReturn, which closes them and may wait for a key. Messages
 * go either to the console or, with --xml-errors, into an XML report, and the exit code tells
 * which stage stopped the run.
 */
using CPDev.STComp05;
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace STComp05
{
    /// <summary>
    /// Static holder of the entry point; its two public flags are the only state shared between
    /// Main and WaitBeforeReturn.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Enable waiting for the human reaction when errors occurred
        /// </summary>
        public static bool WaitIfErrorFlag = false;
        /// <summary>
        /// Main sets this when it has printed messages or hit an error. WaitBeforeReturn pauses
        /// only when this and WaitIfErrorFlag are both true, so a run that printed nothing never
        /// waits, even with -wie.
        /// </summary>
        public static bool ShouldWait = false;      // generaly data not binded with command-line

        /// <summary>
        /// Returns one of three outcomes: true with CodeFileName filled and options in ParamResult;
        /// true with ShowHelp set and the usage text in ErrorInfo; or false with a message in
        /// ErrorInfo. A switch that takes a value consumes the next argument by advancing i. Each
        /// value is checked when its switch is met, so the first bad argument ends parsing and
        /// later arguments are never examined.
        /// </summary>
        static private bool ParseCmdLine(String[] args, out String[] CodeFileName,
            System.Collections.Generic.Dictionary<String, Object> ParamResult, out Boolean ShowHelp,
            out String ErrorInfo)
        {
            String argLower;
            // Shared message for every switch whose value is missing, which happens when that
            // switch is the last element of args.
            String argumentNotProvidedError = "Value parameter is required for '{0}', but not found";
            CodeFileName = null;
            ErrorInfo = null;
            ShowHelp = false;
            // The default of 1 applies when --opt is absent. The level is always stored under
            // "OptimizeLevel" after the loop, so Main casts it without checking for the key.
            Int32 OptimizeLevel = 1;
            List<String> FileList = new List<string>();

            // A null or empty command line is handled exactly like an explicit --help, so running
            // the tool bare prints usage and Main returns 0. Reassigning args changes only this
            // method's local reference; Main still holds the original array.
            if ((args == null) || (args.Length == 0))
            {
                args = new String[1];
                args[0] = "--help";
            }

            for(int i=0; i < args.Length; i++)
            {
                argLower = args[i];
                // Empty strings, such as a quoted "" argument, are skipped rather than taken as
                // file names.
                if (string.IsNullOrEmpty(argLower)) continue;
                argLower = argLower.ToLower(CultureInfo.CurrentCulture);
                // -D and -U must keep their case. Lowering would turn -D into -d, which is the
                // debug-file switch, and -U into -u, which matches no case and would be rejected
                // as an unknown switch.
                if (args[i] == "-D" || args[i] == "-U") argLower = args[i];
                switch (argLower)
                {
                    // The level is decimal, unlike the flag switches, which are hexadecimal. For
                    // example, "--opt 3" lets Main run up to three passes of unused-type removal.
                    // A non-numeric value ends parsing here.
                    case "--opt":
                        if (i + 1 >= args.Length)
                        {
                            ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                            return false;
                        }
                        if (!Int32.TryParse(args[i + 1], out OptimizeLevel))
                        {
                            ErrorInfo = string.Format(
                                "Optimize parameter '{0}' is not a decimal number", args[i + 1]);
                            return false;
                        }
                        i++;
                        break;
                    // The LCF path is stored as given under "VMSpec". It is the one value required
                    // in every mode except --lib-merge, as checked after the loop.
                    case "--lcf":
                    case "-l":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("VMSpec", args[i + 1]);
                            i++;
                        }
                        continue;
                    // The debug file path is used only in standard compilation. The file is
                    // written only when compilation and code generation both succeed.
                    case "--dcp":
                    case "-d":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("DebugFile", args[i + 1]);
                            i++;
                        }
                        continue;
                    // The same "OutputCode" key is the binary image path in standard compilation
                    // and the library XML path with --library.
                    case "--out":
                    case "-o":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("OutputCode", args[i + 1]);
                            i++;
                        }
                        continue;
                    // Flag-only switch. Main checks only whether the key is present to enter
                    // library mode; the stored true is never read.
                    case "--library":
                        ParamResult.Add("Library", true);
                        continue;
                    case "--lib-copyright":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("LibCopy", args[i + 1]);
                            i++;
                        }
                        continue;
                    case "--lib-menu":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("LibMenu", args[i + 1]);
                            i++;
                        }
                        continue;
                    // The version is read as hexadecimal, so "--lib-ver 10" stores 16. Any
                    // conversion failure, including a value longer than eight hex digits, becomes
                    // an error message that carries the exception text.
                    case "--lib-ver":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            try
                            {
                                ParamResult.Add("LibVer", Convert.ToInt32(args[i + 1], 16));
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "Library version: '{0}' is not hexadecimal number. Message: '{1}'.",
                                     args[i + 1], ex.Message);
                                return false;
                            }
                            i++;
                        }
                        continue;
                    // The export list is stored unparsed. In library mode Main hands the raw
                    // string to the library builder, and treats a missing list as a command-line
                    // error.
                    case "--exportlist":
                        {
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("ExportList", args[i + 1]);
                            i++;
                        }
                        continue;
                    // Everything after "--" is taken as a file name, even text that looks like a
                    // switch. Setting i to args.Length ends the outer loop after this iteration.
                    case "--":
                        for (Int32 j = i + 1; j < args.Length; ++j)
                            FileList.Add(args[j]);
                        i = args.Length;
                        continue;
                    // Help returns at once with true. This skips the file and LCF checks after the
                    // loop, so --help works on its own, and any arguments after it are ignored.
                    case "--help":
                    case "-?":
                    case "/?":
                    case "/help":
                    case "-h":
                        {
                            // The usage text travels to Main through ErrorInfo. CompilerVersion is
                            // split into four bytes, most significant first, so a value of
                            // 0x00060102 would print as 0.6.1.2. The doubled braces in the
                            // verbatim string are String.Format escapes and print as single
                            // braces.
                            ShowHelp = true;
                            ErrorInfo = String.Format(
@"STCompiler - Command line ST language compiler for CPDev.  Version 0.6.0
Compiler version: {0}.{1}.{2}.{3}     © 2006-2020 Dalletor Jan / Brilavio University of Technology

Usage (1 - 4):
 1. > STComp05.exe [/?] [/help] [-?] [{{-h | --help}}]
    : Show this help

 2. > STComp05.exe [--opt OptLevel] [--cf CompilerFlags] [--sf ScannerFlags] [--lof LinkerFlags] {{{{--lcf | -l}} LibConfFile}} [{{--dcp | -d}} DebugConfFile] [{{--out | -o}} OutputCode] [--dcp-output DCPOutputFlags] [--project] CompileFileList
    : Standard compilation. Below parameters description:
       OptLevel - Optimalization level: 0 - none, 1 - default
       CompilerFlags - Hexadecimal number with following bitwise mask:
         0x00000001 - skip section with errors
         0x00000002 - add debug info for Fenixile
         0x00000004 - enable big-endian order (not implemented yet)
         0x00000008 - disable align global variables to addresses accordig to their size
         0x00000010 - enable align local variable to addresses according to their size
         0x00000020 - include old-style object map to debug file
         0x00000040 - enable detecting unused variables (sometimes mistaken)
         0x00000080 - enable enhacements and limitiations for FPGA code
         0x00000100 - allow merging variable in array reading
         0x00000200 - allow interpreting marks ST assertional extension
         0x00000400 - allow for VAR_GLOBAL declaration in any place
         0x00000800 - ignore missing parameters of function block calls
         0x00001000 - allow for bit access on simple variables
         0x00002000 - interpret TYPE declarations first
         0x00004000 - enable 4B alignment for ARM mode
         0x00008000 - reserved for internal use (skips code compilation)
       ScannerFlags - Hexadecimal number with following bitwise mask:
         0x00000001 ÷ 0x00000008 - internal flags (do not use, should be always treated as zero)
         0x00000010 - Enable C++ like style comments (// - not defined in IEC 61131-3 standard)
         0x00000020 - Enable nested comments (not in IEC 61131-3 standard)
         0x00000040 - Produce marks of assertional ST extension (otherwise are treated like comments)
         0x00000080 - Keep all identifier in upper case (enable for compability with older versions) 
       LinkerFlags  - Hexadecimal number with following bitwise mask:
         0x00000001 - Enable optimization of global variables for programs executed by only one task
         0x00000002 - internal (reserved)
         0x00000004 - enable placing of unused variables
       LibConfFile  - Path (with filename) to LCF file, describing target virtual machine;
       DebugConfFile - Output file with debugging information for programmers and simulator;
       OutputCode   - Output file with binary universal executable code;
       CompileFileList - List of ST source files or CPDev XML project (when used '--project' switch);
    : For others universal flags see section 5.

 3. > STComp05.exe {{{{--lcf | -l}} LibConfFile}} --library [OptList] {{--exportlist CommaIdList}} [{{--out | -o}} OutputFile] CompileFileList
    : Library compilation. Below parameters expansion and description:
       OptList -> [--lib-copyright CopyInfo] [--lib-menu MenuInfo] [--lib-ver VerInfo]
       LibConfFile - Path (with filename) to LCF file, describing target virtual machine;
       CommaIdList - comma separated list of exported identifiers; ""*"" (star) means all, when start from ""@"" (at) means read the list from this file;
       OutputFile - Output file where new library will be stored;
       CompileFileList - List of ST source files;
       CopyInfo - Copyright information;
       MenuInfo - Menu information;
       VerInfo - Version number in hexadecimal format;
    : For others universal flags see section 5.

 4. > STComp05.exe --lib-merge [{{--out | -o}} OutputCode] LibraryFileList
    : Merging libraries to provide one universal file with code compiled for multiple compiler capabilities. Current compiler capabilities are 0 (default), 80 (FPGA), 4000 (ARM) denoted in CompilerFlags. Below parameters expansion and description:
       OutputFile - Output file where new library will be stored; if ommited then first file from LibraryFileList will be used.
       LibraryFileList - file names of *.lcp files to merge into one library at least two files.

 5. > STComp05.exe [--WaitIfErrors | -wie] [--force-lcid LCIDCode] [--xml-errors XErrorFile] [--dcp-output DCPOutFlags] [{{--define | -D}} DefinedSymbols] [{{--undef | -U}} SymbolsToUndefine] / 2 | 3 / 
    : Additional parameteres for use with section 2 and 3 (denoted as ""/ 2 | 3 /""). Below parameter description:
       WaitIfErrors - Waits for a user key when writting compiler information like errors, warnings and hints;
       LCIDCode - Microsoft's LCID code which defines country and language it can be passed as decimal or hexadecimal number;
       XErrorFile - produces XML file with errors instead of printing it to the console;
       DCPOutFlags  - Hexadecimal number with following bitwise mask:
         0x00000001 - Disable output of VMASM code
         0x00000002 - internal (reserved)
         0x00000004 - Keep source info in VMASM code
         0x00000008 - Include source contents in VMASM code
         0x00000010 - internal (reserved)
       DefinedSymbols - string with symbols (and optionaly values) to be defined. Structure is follow:
         SYMBOL_1,SYMBOL_2
         or
         SYM_1:=10,SYM_2,SYM_3:='Some string'
       SymbolsToUndefine - string with symbols to be undefined by the compiler. Must have format SYMBOL_1,SYMBOL_2

",
                             (STParser.CompilerVersion >> (sizeof(Byte) * 8 * 3)) & 0xFF,
                             (STParser.CompilerVersion >> (sizeof(Byte) * 8 * 2)) & 0xFF,
                             (STParser.CompilerVersion >> (sizeof(Byte) * 8 * 1)) & 0xFF,
                             (STParser.CompilerVersion >> (sizeof(Byte) * 8 * 0)) & 0xFF);
                        }
                        return true;
                    // A second --cf is rejected before its value is read. The value is hexadecimal
                    // and its bits are combined by the parser; for example, "--cf 4080" stores
                    // 0x4080, which is 16512.
                    case "--cf":
                        {
                            if (ParamResult.ContainsKey("CompilerFlags"))
                            {
                                ErrorInfo = "Compiler flag \"--cf\" already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            try
                            {
                                ParamResult.Add("CompilerFlags", Convert.ToInt32(args[i + 1], 16));
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "Compiler flags: '{0}' is not hexadecimal number. Message: '{1}'.",
                                     args[i + 1], ex.Message);
                                return false;
                            }
                            i++;
                        }
                        continue;
                    // Scanner flags follow the same pattern: a second occurrence is refused and
                    // the value is read as hex, so "--sf 30" stores 48.
                    case "--sf":
                        {
                            if (ParamResult.ContainsKey("ScannerFlags"))
                            {
                                ErrorInfo = "Scanner flag \"--sf\" already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            try
                            {
                                ParamResult.Add("ScannerFlags", Convert.ToInt32(args[i + 1], 16));
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "Scanner flags: '{0}' is not hexadecimal number. Message: '{1}'.",
                                     args[i + 1], ex.Message);
                                return false;
                            }
                            i++;
                        }
                        continue;
                    // When "UseXMLProject" is present, Main requires exactly one input file and
                    // converts it from the XML project format before compiling.
                    case "--project":
                        ParamResult.Add("UseXMLProject", true);
                        continue;
                    // The lowercase labels also match the mixed-case "--WaitIfErrors" shown in the
                    // help text, because argLower has already been lowered.
                    case "--waitiferrors":
                    case "-wie":
                        ParamResult.Add("WaitIfErrors", true);
                        continue;
                    // Linker flags are read as hex. Main uses them twice: it passes them to
                    // PrepareCompilationArguments and assigns them to the code generator's
                    // VMCodeGenFlags.
                    case "--lof":
                        {
                            if (ParamResult.ContainsKey("LinkerFlags"))
                            {
                                ErrorInfo = "Compiler flag \"--lof\" already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            try
                            {
                                ParamResult.Add("LinkerFlags", Convert.ToInt32(args[i + 1], 16));
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "LinkerFlags: '{0}' is not hexadecimal number. Message: '{1}'.",
                                     args[i + 1], ex.Message);
                                return false;
                            }
                            i++;
                        }
                        continue;
                    // The LCID is never put into ParamResult. It is handed at once to
                    // SetModuleLCID on a new bridge object, and an exception from that call is
                    // reported with the same message as a bad number.
                    case "--force-lcid":
                        {
                            if (ParamResult.ContainsKey("LCID"))
                            {
                                ErrorInfo = "Regional LCID code already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            i++;
                            String RegionalCode = args[i];
                            try
                            {
                                Int32 CompilerLCID = -1;
                                // Four spellings are accepted. "0x409", "$409" and "409h" are read
                                // as hexadecimal and all give 1033; "1033" with no marker is read
                                // as decimal.
                                if (RegionalCode.StartsWith("0x", StringComparison.CurrentCultureIgnoreCase))
                                    CompilerLCID = Convert.ToInt32(RegionalCode.Substring(2), 16);
                                else if (RegionalCode.StartsWith("$", StringComparison.Ordinal))
                                    CompilerLCID = Convert.ToInt32(RegionalCode.Substring(1), 16);
                                else if (RegionalCode.EndsWith("h", StringComparison.CurrentCultureIgnoreCase))
                                    CompilerLCID = Convert.ToInt32(RegionalCode.Substring(0, RegionalCode.Length - 1), 16);
                                else
                                    CompilerLCID = Convert.ToInt32(RegionalCode);
                                CPDevToSTCompiler05Brigde cls = new CPDevToSTCompiler05Brigde();
                                cls.SetModuleLCID(CompilerLCID);
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "Regional code: '{0}' is not hexadecimal or decimal number. Message: '{1}'.",
                                     RegionalCode, ex.Message);
                                return false;
                            }
                        }
                        continue;
                    // Once this key is recorded, Main writes messages into the XML report instead
                    // of the console. Only switches seen before a failing argument are recorded,
                    // so an --xml-errors placed after a bad switch never takes effect and the
                    // error goes to the console.
                    case "--xml-errors":
                        {
                            if (ParamResult.ContainsKey("ErrorDest"))
                            {
                                ErrorInfo = "Compiler flag \"--xml-errors\" already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            ParamResult.Add("ErrorDest", args[i + 1]);
                            i++;
                        }
                        continue;
                    // The flags are hexadecimal. When the switch is absent, the key is filled with
                    // 0 after the loop, so Main can cast it to DebugContents without a check.
                    case "--dcp-output":
                        {
                            if (ParamResult.ContainsKey("DCPOutputFlags"))
                            {
                                ErrorInfo = "DCP output flags \"--dcp-output\" already defined";
                                return false;
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            try
                            {
                                ParamResult.Add("DCPOutputFlags", Convert.ToInt32(args[i + 1], 16));
                            }
                            catch (Exception ex)
                            {
                                ErrorInfo = string.Format(
                                    "DCP output flags: '{0}' is not hexadecimal number. Message: '{1}'.",
                                     args[i + 1], ex.Message);
                                return false;
                            }
                            i++;
                        }
                        continue;
                    // Every -D occurrence appends to one list, created on first use. For example,
                    // "-D A -D B:=1" collects both entries in order. Splitting and checking the
                    // value is left to STParser.ParseDefineSymbolsFromString, and its message
                    // becomes ErrorInfo on failure.
                    case "--define":
                    case "-D":
                        {
                            List<String> sintab;
                            Object result;
                            if (ParamResult.TryGetValue("CustomCompilerDefinitions", out result))
                                sintab = (List<String>)result;
                            else
                            {
                                sintab = new List<String>();
                                ParamResult.Add("CustomCompilerDefinitions", sintab);
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            i++;
							if (!STParser.ParseDefineSymbolsFromString(args[i], sintab,out ErrorInfo))
								return false;
                        }
                        continue;
                    // Undefinitions also accumulate across occurrences. This case tokenizes the
                    // value itself with STTokenizer and keeps only identifier tokens. A comma-type
                    // token is accepted only if its text is ";" or ","; tokens of other types are
                    // passed over without error.
                    case "--undef":
                    case "-U":
                        {
                            List<String> sintab;
                            Object result;
                            if (ParamResult.TryGetValue("CustomCompilerUndefs", out result))
                                sintab = (List<String>)result;
                            else
                            {
                                sintab = new List<String>();
                                ParamResult.Add("CustomCompilerUndefs", sintab);
                            }
                            if (i + 1 >= args.Length)
                            {
                                ErrorInfo = string.Format(argumentNotProvidedError, args[i]);
                                return false;
                            }
                            i++;
                            STTokenizer Scanner = new STTokenizer(2);
                            TokenList Scanned = Scanner.TokenizeSTStream(args[i].ToCharArray(), -4);
                            // A false result from AdjustToZeroItem is treated as an empty token
                            // list and produces the "no symbols" error. Otherwise the do/while
                            // visits each token until NextTo returns false.
                            if (Scanned.AdjustToZeroItem())
                            {
                                do
                                {
                                    if (Scanned.it.Typ == STTokenType.Identifier)
                                        sintab.Add(Scanned.it.Tekst);
                                    else if (Scanned.it.Typ == STTokenType.Comma)
                                    {
                                        if (!STUtils.IsInStringArray(Scanned.it.Tekst, new String[] { ";", "," }, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            ErrorInfo = String.Format("Invalid character \"{0}\" separates the symbol list", Scanned.it.Tekst);
                                            return false;
                                        }
                                    }
                                }
                                while (Scanned.NextTo());
                            }
                            else
                            {
                                ErrorInfo = "Symbol undefinition does not provide any symbols";
                                return false;
                            }
                        }
                        continue;
                    // Library merging needs no LCF, so this key also waives the "VMSpec"
                    // requirement checked after the loop.
                    case "--lib-merge":
                        {
                            ParamResult.Add("LibMergeTool", true);
                        }
                        continue;
                    // Any argument not matched above is a file name, with two exceptions: text
                    // starting with "-" is an unknown switch, and text starting with "/" is
                    // accepted only where "/" is the directory separator.
                    default:
                        if (argLower.StartsWith("-"))
                        {
                            ErrorInfo = string.Format("'{0}' - unknown switch. If it is a file should be \"--\" (double minus) placed before this argument.", args[i]);
                            return false;
                        }
                        if (argLower.StartsWith("/"))
                        {
                            // On Unix-like systems Path.DirectorySeparatorChar is '/', so an
                            // absolute path such as "/src/a.st" is added as a file. On Windows it
                            // is '\', so "/x" is rejected as a Windows-style switch. The "/?" and
                            // "/help" forms were already matched as help above.
                            if(argLower[0] == Path.DirectorySeparatorChar)
                            {
                                FileList.Add(args[i]);
                            }
                            else
                            {
                                ErrorInfo = string.Format("'{0}' - Switches starts unix-like from minus \"-\" symbol", args[i]);
                                return false;
                            }
                        }
                        else
                        {
                            FileList.Add(args[i]);
                        }
                        break;
                }
            }

            // These checks run only when help was not requested: there must be at least one file,
            // and an LCF unless libraries are being merged.
            CodeFileName = FileList.ToArray();
            if (CodeFileName.Length == 0)
            {
                ErrorInfo = "No files to compile";
                return false;
            }
            if (!ParamResult.ContainsKey("VMSpec") && !ParamResult.ContainsKey("LibMergeTool"))
            {
                ErrorInfo = "No virtual machine description (LCF) file";
                return false;
            }
            // From here on "OptimizeLevel" and "DCPOutputFlags" always exist, which lets Main
            // index them directly.
            ParamResult.Add("OptimizeLevel", OptimizeLevel);
            if(!ParamResult.ContainsKey("DCPOutputFlags"))
            {
                ParamResult.Add("DCPOutputFlags", 0);
            }
            return true;
        }

        /// <summary>
        /// Exit codes: 0 for success or help; 2 when compilation recorded errors; 3 for bad
        /// arguments, an unreadable source file or a missing export list; 4 for a wrong input count
        /// with --project; 5 when the XML project cannot be converted.
        /// </summary>
        static private Int32 Main(String[] args)
        {
            // The two configuration managers are started before anything else and closed in
            // WaitBeforeReturn, so any new early return must also call WaitBeforeReturn.
            CPDev.SADlg.ConfigManager.ROM.InitializeConfigManager();
            CPDev.SADlg.ConfigManager.DefaultUsr.InitializeConfigManager();
            String[] CodeFileNames;
            STParser.ParserArguments args_out = null;
            Boolean ShowHelp;
            // ToParsArgs is the only channel from ParseCmdLine to the rest of Main. Values are
            // read back by the same string keys and cast to the types ParseCmdLine stored.
            Dictionary<String, Object> ToParsArgs = new Dictionary<string, object>();
            String ErrorMessage;

            // ParseCmdLine receives the original args. When the command line is empty it
            // substitutes --help internally, but this array stays empty, so the XML report would
            // then list no parameters.
            Boolean args_valid = ParseCmdLine(args, out CodeFileNames, ToParsArgs, out ShowHelp, out ErrorMessage);
            Boolean compile_result;

            if (args_valid)
            {
                if (ShowHelp)
                { Console.WriteLine(ErrorMessage); }
                else
                {
                    // WaitIfErrorFlag is set only after successful parsing. An argument error
                    // leaves it false, so a command-line error never waits for a key, even when
                    // -wie was given.
                    if (ToParsArgs.ContainsKey("WaitIfErrors"))
                        WaitIfErrorFlag = (Boolean)ToParsArgs["WaitIfErrors"];
                    // Merge mode gets a fresh ParserArguments only to collect errors. This lets
                    // the console and XML reporting below work the same way for both modes.
                    if (ToParsArgs.ContainsKey("LibMergeTool"))
                    {
                        args_out = new STParser.ParserArguments();
                        args_out.Errors = new LocationList();
                        compile_result = STLangHelper.StartMergingLibraries(args_out, ToParsArgs, CodeFileNames);
                    }
                    else
                    {
                        // All source text ends up in this one buffer, either converted from the
                        // XML project or joined from the listed files.
                        StringBuilder CleartText = new StringBuilder();
                        StreamReader r;
                        if (ToParsArgs.ContainsKey("UseXMLProject"))
                        {
                            String buff0;
                            // For example, "--project a.xml b.xml" prints both names and returns 4
                            // without compiling anything.
                            if (CodeFileNames.Length != 1)
                            {
                                Console.WriteLine("Number of input files for XML project must be 1, but now is {0}\nFile names are:", CodeFileNames.Length);
                                foreach(String itF in CodeFileNames)
                                    Console.WriteLine(itF);
                                ShouldWait = true;
                                WaitBeforeReturn();
                                return 4;
                            }
                            LocationList errlist;
                            // Even on success, errlist may hold non-fatal items. They are printed
                            // and ShouldWait is set, but compilation continues with the converted
                            // text.
                            if (STLangHelper.ConvertCPDevDocToCST(CodeFileNames[0], out buff0, null, out errlist))
                            {
                                CleartText.Append(buff0);
                                if (errlist.Items.Count > 0)
                                {
                                    STUtils.PrintErrorsToConsole(errlist);
                                    ShouldWait = true;
                                }
                            }
                            else
                            {
                                Console.Write("The XML project file can not be converted into to CST file. Below is description of handled messages:");
                                STUtils.PrintErrorsToConsole(errlist);
                                ShouldWait = true;
                                WaitBeforeReturn();
                                return 5;
                            }
                        }
                        else
                        {
                            // Files are appended in command-line order with no separator, each
                            // read with Encoding.Default. The first file that cannot be read
                            // aborts the run with exit code 3.
                            for (Int32 i = 0; i < CodeFileNames.Length; i++)
                            {
                                try
                                {
                                    r = new StreamReader(CodeFileNames[i], Encoding.Default);
                                    CleartText.Append(r.ReadToEnd());
                                    r.Close();
                                }
                                catch (Exception ex)
                                {
                                    Console.Write("Error in file arguments: {0}", ex.Message);
                                    ShouldWait = true;
                                    WaitBeforeReturn();
                                    return 3;
                                }
                            }
                        }     // standard compilation (begining of the section)

#region FUNCTION_BODY
                        // The LCF path and the flags go to PrepareCompilationArguments, which
                        // returns args_out and sets compile_result. With several files the
                        // reported source name is "#multiple" rather than a path. Absent flags
                        // default to 0; OptimizeLevel is always present, so its fallback is never
                        // used.
                        STParser p = new STParser();
                        args_out = p.PrepareCompilationArguments((String)ToParsArgs["VMSpec"], out compile_result,
                                                                 CodeFileNames.Length > 1 ? "#multiple" : CodeFileNames[0],
                                                                 ToParsArgs.ContainsKey("CompilerFlags") ? (Int32)ToParsArgs["CompilerFlags"] : 0,
                                                                 ToParsArgs.ContainsKey("ScannerFlags") ? (Int32)ToParsArgs["ScannerFlags"] : 0,
                                                                 ToParsArgs.ContainsKey("OptimizeLevel") ? (Int32)ToParsArgs["OptimizeLevel"] : 0,
                                                                 ToParsArgs.ContainsKey("LinkerFlags") ? (Int32)ToParsArgs["LinkerFlags"] : 0);

                        // All definitions are applied first, then the undefinitions, and the
                        // undefinitions only if every definition succeeded. The &= keeps each loop
                        // running through its whole list, while any single failure still blocks
                        // compilation.
                        if (compile_result)
                        {
                            Object result;
                            if (ToParsArgs.TryGetValue("CustomCompilerDefinitions", out result))
                            {
                                List<String> sintab = (List<String>)result;
                                foreach (String itSin in sintab)
                                {
                                    compile_result &= p.DefineSingleSymbolFromString(args_out, itSin, -4);
                                }
                            }
                            if (compile_result && ToParsArgs.TryGetValue("CustomCompilerUndefs", out result))
                            {
                                List<String> sintab = (List<String>)result;
                                foreach (String itSin in sintab)
                                {
                                    compile_result &= p.UndefineSymbolFromString(args_out, itSin, -4);
                                }
                            }
                        }     // end of if ...
                        // Compilation runs only if the arguments and symbols were accepted.
                        // Messages from all these steps collect in args_out.Errors.
                        if (compile_result)
                            compile_result = p.DoCompilationProcess(args_out, CleartText.ToString());
#endregion FUNCTION_BODY

                        if (compile_result)
                        {
                            // Library mode names the library after the first Program identifier
                            // with no '$' in its name. If there is none, lib.Nazwa keeps whatever
                            // the STLibrary constructor gave it.
                            if (ToParsArgs.ContainsKey("Library"))
                            {
                                STLibrary lib = new STLibrary();
                                foreach (STIdentifier itID in args_out.GlobalRoot.Lista)
                                {
                                    if ((itID.TypeCat == STTypeCat.Program) && (itID.Nazwa.IndexOf('$') == -1))
                                    {
                                        lib.Nazwa = itID.Nazwa;
                                        break;
                                    }
                                }
                                if (ToParsArgs.ContainsKey("LibCopy"))
                                    lib.CopyrightString = (String)ToParsArgs["LibCopy"];
                                if (ToParsArgs.ContainsKey("LibMenu"))
                                    lib.MenuPath = (String)ToParsArgs["LibMenu"];
                                if (ToParsArgs.ContainsKey("LibVer"))
                                    lib.MyVersionStamp = (Int32)ToParsArgs["LibVer"];
                                // A missing export list is reported as an argument error. Setting
                                // args_valid to false makes Main print the message (or put it in
                                // the XML report) and return 3.
                                if (!ToParsArgs.ContainsKey("ExportList"))
                                {
                                    args_valid = false;
                                    ErrorMessage = "No export list.";
                                    ShouldWait = true;
                                }
                                else
                                {
                                    // GrabNeededData receives the raw export list string together
                                    // with the whole compiled state in args_out.
                                    lib.GrabNeededData((String)ToParsArgs["ExportList"], args_out);
                                    // Without -o the library data is gathered but never saved.
                                    if (ToParsArgs.ContainsKey("OutputCode"))
                                    {
                                        XmlElement elem1;
                                        XmlDocument xdoc = STComp05.Program.CreateCPDevDocument(out elem1);
                                        lib.SaveAppLibrary(xdoc, elem1, null, args_out);     // in this form without key is always saved in plain text
                                        xdoc.Save((String)ToParsArgs["OutputCode"]);
                                    }
                                }
                            }
                            else
                            {
                                // Optimization runs at most OptimizeLevel passes of
                                // RemoveUnusedTypes. It stops early when a pass fails or sets
                                // total_found to false. For example, with --opt 3, if the second
                                // call sets total_found to false, the third pass is not run. Level
                                // 0 skips removal entirely.
                                Int32 OptimizeLevel = (Int32)ToParsArgs["OptimizeLevel"];
                                if (OptimizeLevel > 0)
                                {
                                    Boolean total_found = true;
                                    for (Int32 Count = 0; Count < OptimizeLevel && compile_result &&
                                        total_found != false; Count++)
                                    {
                                        compile_result &= p.RemoveUnusedTypes(args_out, out total_found);
                                    }
                                }

                                if (compile_result)
                                {
                                    // A new generator takes its flags from --lof when given.
                                    // Otherwise it keeps the generator's own default.
                                    VMCodeGenerator gen_code = new VMCodeGenerator();
                                    if (ToParsArgs.ContainsKey("LinkerFlags"))
                                        gen_code.VMCodeGenFlags = (Int32)ToParsArgs["LinkerFlags"];
                                    compile_result = gen_code.BeginGenerateCode(args_out);

                                    if (compile_result)
                                    {
                                        XmlElement roott;
                                        // The XML document is created even when no debug file is
                                        // requested; in that case it is never saved.
                                        XmlDocument xdoc = STComp05.Program.CreateCPDevDocument(out roott);
                                        if(ToParsArgs.ContainsKey("OutputCode"))
										{
                                            // The binary image covers only the span from the
                                            // lowest to the highest allocated address, so memory
                                            // outside that range is not written to the file.
                                            int inAddr = gen_code.CodeAlloc.GetMinAllocAdress();
                                            int highAddr = gen_code.CodeAlloc.GetMaxAllocAdress();
                                            gen_code.CodeBlock.MemBlockToBinFile((String)ToParsArgs["OutputCode"], inAddr, highAddr);
                                        }
                                        if (ToParsArgs.ContainsKey("DebugFile"))
                                        {
                                            // The -o path is passed to GenerateDebugFile when it
                                            // was given, otherwise null. The DCP output flags
                                            // always exist here because ParseCmdLine fills a
                                            // default of 0.
                                            if (ToParsArgs.ContainsKey("OutputCode"))
                                            {
                                                gen_code.GenerateDebugFile(xdoc, roott, args_out,
                                                    (String)ToParsArgs["OutputCode"], string.Empty, (DebugContents)(Int32)ToParsArgs["DCPOutputFlags"]);
                                            }
                                            else
											{
                                                gen_code.GenerateDebugFile(xdoc, roott, args_out,
                                                    null, string.Empty, (DebugContents)(Int32)ToParsArgs["DCPOutputFlags"]);
                                            }
                                            xdoc.Save((String)ToParsArgs["DebugFile"]);
                                        }
                                    }     // if(compile_result)
                                }
                            }
                        }

                    }     // standard compilation (end of the section)
                    // Messages go to the console only when no XML report was requested. ShouldWait
                    // follows whether the message list has any item at all.
                    if (!ToParsArgs.ContainsKey("ErrorDest"))
                    {
                        ShouldWait = args_out.Errors.Items.Count > 0;
                        STUtils.PrintErrorsToConsole(args_out.Errors);
                    }
                }
            }

            // The report is written for every outcome: help, invalid arguments, failed or
            // successful compilation. Its layout is CPDEV/COMPILATION, holding INPUT (each raw
            // argument as a PARAMETER numbered from 0), an OUTPUT element only for argument
            // errors, and MESSAGES.
            if (ToParsArgs.ContainsKey("ErrorDest"))
            {
                XmlElement elem1;
                XmlDocument xdoc = CreateCPDevDocument(out elem1);
                XmlElement elem2 = xdoc.CreateElement("COMPILATION");
                elem1.AppendChild(elem2);
                XmlElement elem3 = xdoc.CreateElement("INPUT");
                elem2.AppendChild(elem3);
                for (Int32 i = 0; i < args.Length; i++)
                {
                    XmlElement elem33 = xdoc.CreateElement("PARAMETER");
                    XmlAttribute vol = xdoc.CreateAttribute("no");
                    vol.Value = i.ToString();
                    elem33.Attributes.Append(vol);
                    elem33.InnerText = args[i];
                    elem3.AppendChild(elem33);
                }
                if (!args_valid)
                {
                    elem3 = xdoc.CreateElement("OUTPUT");
                    elem3.InnerText = String.Format("Error in command line arguments: '{0}'", ErrorMessage);
                    elem2.AppendChild(elem3);
                }
                elem3 = xdoc.CreateElement("MESSAGES");
                elem2.AppendChild(elem3);
                // args_out is still null when argument parsing failed or help was shown, so
                // MESSAGES stays empty in those cases.
                if (args_out != null)
                    STUtils.PrintErrorsToXML(xdoc, elem3, args_out.Errors);
                // SUCCESS, with pos="0", is added only when the message list is completely empty.
                if (args_out != null && args_out.Errors.Items.Count == 0)
                {
                    XmlElement elem4 = xdoc.CreateElement("SUCCESS");
                    XmlAttribute at3 = xdoc.CreateAttribute("pos");
                    at3.Value = "0";
                    elem4.Attributes.Append(at3);
                    elem4.InnerText = "Success";
                    elem3.AppendChild(elem4);
                }
                // A failure to save the report is only printed to the console; it does not change
                // the exit code.
                String errfile = (String)ToParsArgs["ErrorDest"];
                try
                {
                    xdoc.Save(errfile);
                }
                catch (Exception ex1)
                {
                    Console.WriteLine("Error while saving file '{0}': '{1}", errfile, ex1.Message);
                }
            }

            // With an XML report the argument error is already recorded there, so nothing is
            // printed and no wait happens.
            if (!args_valid)
            {
                if (ToParsArgs.ContainsKey("ErrorDest"))
                    ShouldWait = false;
                else
                {
                    Console.WriteLine("Error in command line arguments: '{0}'", ErrorMessage);
                    ShouldWait = true;
                }
                WaitBeforeReturn();
                return 3;
            }
            // Exit code 2 means argument parsing passed but HasErrors found errors in args_out.
            if (args_out != null && args_out.Errors.HasErrors())
            {
                WaitBeforeReturn();
                if (ToParsArgs.ContainsKey("ErrorDest"))
                    ShouldWait = false;
                else
                    ShouldWait = true;
                return 2;
            }

            WaitBeforeReturn();
            return 0;
        }

        /// <summary>
        /// Closes the configuration managers in the reverse order of their start in Main. It then
        /// blocks for one key only when -wie was given and ShouldWait was set. Main calls it before
        /// each of its returns.
        /// </summary>
        public static void WaitBeforeReturn()
        {
            CPDev.SADlg.ConfigManager.DefaultUsr.FinishConfigManager();
            CPDev.SADlg.ConfigManager.ROM.FinishConfigManager();
            if (WaitIfErrorFlag && ShouldWait)
                Console.ReadKey();
        }

        /// <summary>
        /// Creates document prepared for CPDev XML structures
        /// </summary>
        /// <param name="roott">External declared reference to created element</param>
        /// <returns>Fully initialized XML document</returns>
        public static XmlDocument CreateCPDevDocument(out XmlElement roott)
        {
            // Builds a document with an XML 1.0 declaration (utf-8, standalone "yes") and a CPDEV
            // root carrying version="1.0". The root is already attached and returned through
            // roott, so callers append their elements to it and then save xdoc.
            XmlDocument xdoc = new XmlDocument();
            xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
            roott = xdoc.CreateElement("CPDEV");
            XmlAttribute version1 = xdoc.CreateAttribute("version");
            version1.Value = "1.0";
            roott.Attributes.Append(version1);
            xdoc.AppendChild(roott);
            return xdoc;
        }

        /// <summary>
        /// Runs one fixed compilation without any command-line parsing: a hard-coded source file, a
        /// hard-coded LCF and a fixed LCID. It then writes the debug and binary files next to the
        /// source and waits for input.
        /// </summary>
        static private void _Main(String[] args)
        {
            STParser p = new STParser();
            STParser.ParserArguments MyArgs;
            String MyFilePath = System.IO.Path.Combine("C:\\GTemp\\CPDev\\", "PraxisSystem.cst");
            // The output names come from the source path by swapping the extension: .xcp for the
            // binary code, .dcp for the debug file.
            String GenFilePath = System.IO.Path.ChangeExtension(MyFilePath, ".xcp");
            String DebugFilePath = System.IO.Path.ChangeExtension(MyFilePath, ".dcp");

            String MyFilePath2 = "F:\\Projekty\\CPDev\\CPDev_root\\src\\VM\\vmspec\\VM-Praxis.xml";
            StreamReader r = new StreamReader(MyFilePath, Encoding.Default);     // o ile wiem " Encoding.Unicode" nie zmienia nic w ASCCI
            CPDevToSTCompiler05Brigde b1 = new CPDevToSTCompiler05Brigde();
            // The module LCID is fixed at 1033 through CultureInfo instead of --force-lcid.
            b1.SetModuleLCID(CultureInfo.GetCultureInfo(1033).LCID);
            String template_file = r.ReadToEnd();
            r.Close();

            Boolean result;
            // Unlike Main, parsing and compilation happen in one AutoParseSingleString call, and
            // result reports success. The numeric arguments are passed as written.
            MyArgs = p.AutoParseSingleString(template_file, MyFilePath2, out result, MyFilePath, 368, 48, 5, 1);
            if (result)
            {
                // Only one removal pass runs, using the overload without total_found, unlike the
                // level-driven loop in Main.
                result = p.RemoveUnusedTypes(MyArgs);
                if (result)
                {
                    VMCodeGenerator gen_code = new VMCodeGenerator(1);
                    result = gen_code.BeginGenerateCode(MyArgs);

                    if (result)
                    {
                        // Builds the same document shape that CreateCPDevDocument produces.
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.AppendChild(xdoc.CreateXmlDeclaration("1.0", "utf-8", "yes"));
                        XmlElement roott = xdoc.CreateElement("CPDEV");
                        XmlAttribute version1 = xdoc.CreateAttribute("version");
                        version1.Value = "1.0";
                        roott.Attributes.Append(version1);
                        xdoc.AppendChild(roott);
                        gen_code.GenerateDebugFile(xdoc, roott, MyArgs,
                            GenFilePath, string.Empty, (DebugContents)0);
                        xdoc.Save(DebugFilePath);

                        // Saves the console colour and restores it after the green marker, so
                        // later console output keeps its original colour.
                        ConsoleColor previousColor = Console.ForegroundColor;
                        Console.ForegroundColor = ConsoleColor.Green;
                        Console.WriteLine("[OK]");
                        Console.ForegroundColor = previousColor;
                        {
                            // Same address-range image as in Main: only the span between the
                            // lowest and highest allocated addresses is written.
                            int inAddr = gen_code.CodeAlloc.GetMinAllocAdress();
                            int highAddr = gen_code.CodeAlloc.GetMaxAllocAdress();
                            gen_code.CodeBlock.MemBlockToBinFile(GenFilePath, inAddr, highAddr);
                        }
                    }
                }
            }

            // Errors are printed whatever the outcome. The routine then waits for Enter regardless
            // of the -wie flag.
            STUtils.PrintErrorsToConsole(MyArgs.Errors);

            Console.WriteLine("Press Enter");
            Console.In.Read();
        }
    }
}
