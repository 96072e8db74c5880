using System;
using System.Xml;

namespace CPDev.STComp05
{
    /// <summary>
    /// An ST library: POUs saved as source text, one CODE element per compiler capability
    /// </summary>
    public class STLibrary
    {
        public String Nazwa;
        public String CopyrightString;
        public String MenuPath;
        public Int32 MyVersionStamp;

        public void GrabNeededData(String ExportList, STParser.ParserArguments Args)
        {
            throw new NotImplementedException();
        }

        public void SaveAppLibrary(XmlDocument Doc, XmlElement Root, String Key, STParser.ParserArguments Args)
        {
            throw new NotImplementedException();
        }
    }
}
