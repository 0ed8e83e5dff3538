using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Xml;

namespace WebProcessor
{
    public static class Misc
    {
        /// <summary>
        /// Downloads the XML with the cookies and reads the first node element: each named
        /// attribute, or else the text of each named child element, goes into the table. False
        /// when the download fails or the node is missing.
        /// </summary>
        public static bool ParseXml(string url, string node, List<string> names, ref Hashtable values,
            ref CookieContainer cookies)
        {
            XmlDocument document = WebParser.loadXml(url, ref cookies);
            XmlNodeList nodes = document == null ? null : document.GetElementsByTagName(node);
            if (nodes == null || nodes.Count == 0)
                return false;
            XmlElement element = (XmlElement)nodes[0];
            foreach (string name in names)
            {
                if (element.HasAttribute(name))
                    values[name] = element.GetAttribute(name);
                else if (element[name] != null)
                    values[name] = element[name].InnerText;
            }

            return true;
        }
    }

    public static class HexProcessor
    {
        /// <summary>
        /// Decodes %XX escapes of UTF-8 bytes, with '+' read as a space.
        /// </summary>
        public static void fromUTF8toString(string input, ref string output)
        {
            output = input == null ? null : System.Uri.UnescapeDataString(input.Replace('+', ' '));
        }
    }
}
