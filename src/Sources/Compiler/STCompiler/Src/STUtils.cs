using System;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>
    /// Output of the messages, and small helpers
    /// </summary>
    public static class STUtils
    {
        /// <summary>
        /// One line per message: file(line,col): error: text
        /// </summary>
        public static void PrintErrorsToConsole(LocationList Errors)
        {
            foreach (LocationItem it in Errors.Items)
            {
                String Place = it.Line > 0 ? String.Format("{0}({1},{2})", it.FileName, it.Line, it.Col) : it.FileName;
                Console.WriteLine("{0}: {1}: {2}", Place, it.Typ == LocationType.Error ? "error" : "warning", it.Tekst);
            }
        }

        /// <summary>
        /// One ERROR or WARNING element per message under Parent
        /// </summary>
        public static void PrintErrorsToXML(XmlDocument Doc, XmlElement Parent, LocationList Errors)
        {
            foreach (LocationItem it in Errors.Items)
            {
                XmlElement elem = Doc.CreateElement(it.Typ == LocationType.Error ? "ERROR" : "WARNING");
                elem.SetAttribute("file", it.FileName);
                elem.SetAttribute("line", it.Line.ToString());
                elem.SetAttribute("col", it.Col.ToString());
                elem.SetAttribute("pos", it.Pos.ToString());
                elem.InnerText = it.Tekst;
                Parent.AppendChild(elem);
            }
        }

        public static Boolean IsInStringArray(String Text, String[] Array, StringComparison Comparison)
        {
            foreach (String it in Array)
            {
                if (String.Equals(Text, it, Comparison))
                    return true;
            }
            return false;
        }
    }
}
