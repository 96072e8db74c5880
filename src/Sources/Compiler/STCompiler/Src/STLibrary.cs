using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>An ST library: POUs saved as source text, one CODE element per compiler capability</summary>
    public class STLibrary
    {
        public String Nazwa;
        public String CopyrightString;
        public String MenuPath;
        public Int32 MyVersionStamp;
        private List<STPou> Exported = new List<STPou>();
        private List<STPou> Needed = new List<STPou>();

        // "*" every function block and function, "@file" the list in that file, else a comma list of their names;
        // the POUs that the exported ones use are added, not exported
        public void GrabNeededData(String ExportList, STParser.ParserArguments Args)
        {
            List<STPou> All = Args.GlobalRoot.Lista.OfType<STPou>().Where(it => it.TypeCat != STTypeCat.Program).ToList();
            try
            {
                if (ExportList.StartsWith("@"))
                    ExportList = File.ReadAllText(ExportList.Substring(1));
            }
            catch (Exception ex)
            {
                Args.Report(null, ex.Message, false);
                return;
            }
            foreach (String Name in ExportList.Split(new Char[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                List<STPou> Found = All.FindAll(it => Name == "*" || String.Equals(it.Nazwa, Name, StringComparison.OrdinalIgnoreCase));
                if (Found.Count == 0)
                    Args.Report(null, String.Format("'{0}' is not a function block or function", Name), false);
                Exported.AddRange(Found);
            }
            Needed.AddRange(Exported);
            for (Int32 i = 0; i < Needed.Count; i++)
                Needed.AddRange(Needed[i].Uses.Except(Needed).ToList());
            Needed = All.FindAll(Needed.Contains);
        }

        // LIBRARY with one CODE of this compilation's capability, a POU element per needed POU; without Key in plain text
        public void SaveAppLibrary(XmlDocument Doc, XmlElement Root, String Key, STParser.ParserArguments Args)
        {
            XmlElement Code = STUtils.AddElement(STUtils.AddElement(Root, "LIBRARY", "name", Nazwa, "version", MyVersionStamp.ToString("X8"),
                "copyright", CopyrightString, "menu", MenuPath), "CODE", "capability", (Args.CompilerFlags & 0x4080).ToString("X"));
            foreach (STPou it in Needed)
            {
                STToken End = it.EndToken;
                STUtils.AddElement(Code, "POU", "name", it.Nazwa, "kind", it.Token.Tekst.ToUpperInvariant(), "export", Exported.Contains(it) ? "1" : "0")
                    .AppendChild(Doc.CreateCDataSection(Args.SourceTexts[it.Token.Source].Substring(it.Token.Pos, End.Pos + End.Tekst.Length - it.Token.Pos)));
            }
        }
    }
}
