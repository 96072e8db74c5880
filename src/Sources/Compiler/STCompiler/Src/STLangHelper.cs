/*
 * Two XML jobs that report problems into a LocationList and write nothing once an error has been
 * added. StartMergingLibraries gathers the CODE elements of several library files under one
 * LIBRARY element. ConvertCPDevDocToCST turns a project file into ST text made of import lines and
 * the text of its items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>Library merge, and XML project to ST text</summary>
    public static class STLangHelper
    {
        // The CODE elements of libraries of one name, each capability once, into one LIBRARY saved to OutputCode or the first file
        public static Boolean StartMergingLibraries(STParser.ParserArguments Args, Dictionary<String, Object> Params, String[] Files)
        {
            XmlElement Root, Merged = null;
            XmlDocument Doc = global::STComp05.Program.CreateCPDevDocument(out Root);
            // Fewer than two files is an error, but the files are still read, so their own
            // problems are reported too.
            if (Files.Length < 2)
                Args.Errors.AddError(Files[0], 0, 0, 0, "At least two libraries are needed to merge");
            foreach (String File in Files)
            {
                XmlDocument Lib = STUtils.LoadXml(File, Args.Errors);
                if (Lib == null)
                    continue;
                XmlElement It = (XmlElement)Lib.SelectSingleNode("/CPDEV/LIBRARY");
                // The first loaded file's LIBRARY is copied without its children, which gives the
                // merged element its attributes. A file with no LIBRARY yields a bare LIBRARY with
                // no name, which later named libraries then fail to match.
                Merged = Merged ?? (XmlElement)Root.AppendChild(Doc.ImportNode(It ?? Doc.CreateElement("LIBRARY"), false));
                if (It == null || It.GetAttribute("name") != Merged.GetAttribute("name"))
                    Args.Errors.AddError(File, 0, 0, 0, It == null ? "Not a library" : String.Format("Library '{0}' is not '{1}'", It.GetAttribute("name"), Merged.GetAttribute("name")));
                else
                {
                    // The first file's CODE elements are added here as well, since the copy above
                    // took none of them.
                    foreach (XmlElement Code in It.SelectNodes("CODE"))
                    {
                        // A repeated capability is reported and the element is still appended, but
                        // the error stops the save, so no file with duplicates is written.
                        if (Merged.SelectSingleNode(String.Format("CODE[@capability='{0}']", Code.GetAttribute("capability"))) != null)
                            Args.Errors.AddError(File, 0, 0, 0, String.Format("Capability {0} is already in the merged library", Code.GetAttribute("capability")));
                        Merged.AppendChild(Doc.ImportNode(Code, true));
                    }
                }
            }
            if (Args.Errors.HasErrors())
                return false;
            // Without OutputCode the result overwrites the first input, e.g. merging A and B saves
            // into A.
            Doc.Save(Params.ContainsKey("OutputCode") ? (String)Params["OutputCode"] : Files[0]);
            return true;
        }

        // An (*$IMPORT*) line per library package, then the GLOBAL items, then the POU items
        public static Boolean ConvertCPDevDocToCST(String File, out String CST, String CSTFile, out LocationList Errors)
        {
            StringBuilder Text = new StringBuilder();
            Errors = new LocationList();
            CST = null;
            XmlDocument Doc = STUtils.LoadXml(File, Errors);
            XmlNode Project = Doc == null ? null : Doc.SelectSingleNode("/CPDEV/PROJECT");
            if (Project == null)
            {
                if (Doc != null)
                    Errors.AddError(File, 0, 0, 0, "Not a CPDEV project");
                return false;
            }
            foreach (XmlElement it in Project.SelectNodes("LIBRARY/PKG"))
            {
                if (it.GetAttribute("filename") == "")
                    Errors.AddError(File, 0, 0, 0, String.Format("Package '{0}' has no file name", it.GetAttribute("name")));
                // Package paths are resolved against the project file's folder, so lib/x.xml named
                // in /p/prj.xml becomes /p/lib/x.xml.
                Text.AppendFormat("(*$IMPORT '{0}'*)\n", Path.GetFullPath(it.GetAttribute("filename"), Path.GetDirectoryName(Path.GetFullPath(File))));
            }
            // All GLOBAL items come before any POU item, each item's text on its own line. An
            // empty item is only a warning and still adds an empty line.
            foreach (String Part in new String[] { "GLOBAL/ITEM", "POU/ITEM" })
            {
                foreach (XmlElement it in Project.SelectNodes(Part))
                {
                    if (it.InnerText.Trim() == "")
                        Errors.AddWarning(File, 0, 0, 0, String.Format("Item '{0}' is empty", it.GetAttribute("name")));
                    Text.AppendLine(it.InnerText);
                }
            }
            // On any error CST stays null and CSTFile is not written.
            if (Errors.HasErrors())
                return false;
            CST = Text.ToString();
            if (CSTFile != null)
                System.IO.File.WriteAllText(CSTFile, CST);
            return true;
        }
    }
}
