using System.IO;
using System.Xml;

namespace BIMS_GlobalHelper.GHelper_Xml
{
    public static class XmlHelper
    {
        /// <summary>
        /// Writes a new XML file at path holding an empty root element, creating its folder.
        /// </summary>
        public static void CreateXmlDoc(string path, string root)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.AppendChild(xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            xmlDoc.AppendChild(xmlDoc.CreateElement(root));
            xmlDoc.Save(path);
        }
    }
}
