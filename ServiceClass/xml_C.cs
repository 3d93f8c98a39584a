using System.Xml;

namespace ServiceClass
{
    class xml_C
    {
        public static string GetXmlData(string NodeData)
        {
            XmlDocument XD = new XmlDocument();
            XD.XmlResolver = null;
            // The config.xml path is relative, so it resolves against the current working
            // directory and not the executable folder. The XmlResolver set to null stops external
            // entities from being resolved.
            XD.Load("config.xml");
            return XD.SelectSingleNode(NodeData).InnerText;
        }

        public static void SaveXMLData(string NodeData, string Data)
        {
            XmlDocument XD = new XmlDocument();
            XD.XmlResolver = null;
            XD.Load("config.xml");
            XD.SelectSingleNode(NodeData).InnerText = Data;
            XD.Save("config.xml");
        }
    }
}
