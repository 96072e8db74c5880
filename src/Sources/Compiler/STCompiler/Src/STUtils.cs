using System;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>Output of the messages, and small helpers</summary>
    public static class STUtils
    {
        // One line per message: file(line,col): error: text
        public static void PrintErrorsToConsole(LocationList Errors)
        {
            foreach (LocationItem it in Errors.Items)
            {
                String Place = it.Line > 0 ? String.Format("{0}({1},{2})", it.FileName, it.Line, it.Col) : it.FileName;
                Console.WriteLine("{0}: {1}: {2}", Place, it.Typ == LocationType.Error ? "error" : "warning", it.Tekst);
            }
        }

        // One ERROR or WARNING element per message under Parent
        public static void PrintErrorsToXML(XmlDocument Doc, XmlElement Parent, LocationList Errors)
        {
            foreach (LocationItem it in Errors.Items)
            {
                AddElement(Parent, it.Typ == LocationType.Error ? "ERROR" : "WARNING", "file", it.FileName, "line", it.Line.ToString(),
                    "col", it.Col.ToString(), "pos", it.Pos.ToString()).InnerText = it.Tekst;
            }
        }

        // A new child with attributes given as name, value pairs
        public static XmlElement AddElement(XmlElement Parent, String Name, params String[] Attributes)
        {
            XmlElement Elem = Parent.OwnerDocument.CreateElement(Name);
            for (Int32 i = 0; i < Attributes.Length; i += 2)
                Elem.SetAttribute(Attributes[i], Attributes[i + 1]);
            Parent.AppendChild(Elem);
            return Elem;
        }

        // The document, or null after the error is added to Errors
        public static XmlDocument LoadXml(String File, LocationList Errors)
        {
            XmlDocument Doc = new XmlDocument();
            try
            {
                Doc.Load(File);
            }
            catch (Exception ex)
            {
                Errors.AddError(File, 0, 0, 0, ex.Message);
                return null;
            }
            return Doc;
        }

        public static Boolean IsInStringArray(String Text, String[] Array, StringComparison Comparison)
        {
            return System.Array.Exists(Array, it => String.Equals(Text, it, Comparison));
        }
    }
}
