using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Xml;

namespace WebProcessor
{
    /// <summary>
    /// Text helpers the handlers read pages with, and readers of XML replies.
    /// </summary>
    public static class WebParser
    {
        /// <summary>
        /// Finds begin (ordinal); result is the text from there up to the next end, or to the end
        /// of the text when end is null. Not found: result is empty and false comes back.
        /// </summary>
        public static bool getHtmlElement(string text, string begin, string end, ref string result)
        {
            int next = 0;
            return getHtmlElement(text, begin, end, ref result, ref next);
        }

        /// <summary>
        /// As the 4-argument form; next becomes the index just past the match.
        /// </summary>
        public static bool getHtmlElement(string text, string begin, string end, ref string result, ref int next)
        {
            int start = string.IsNullOrEmpty(text) ? -1 : text.IndexOf(begin, StringComparison.Ordinal);
            int stop = -1;
            if (start >= 0)
            {
                start += begin.Length;
                stop = end == null ? text.Length : text.IndexOf(end, start, StringComparison.Ordinal);
            }

            if (stop < 0)
            {
                result = string.Empty;
                return false;
            }

            result = text.Substring(start, stop - start);
            next = end == null ? stop : stop + end.Length;
            return true;
        }

        /// <summary>
        /// Sets exist to whether the text contains the expression, and returns it.
        /// </summary>
        public static bool isExpressionExist(string text, string expression, ref bool exist)
        {
            exist = text != null && text.Contains(expression);
            return exist;
        }

        /// <summary>
        /// "h:mm:ss", "m:ss", "ss" or "ss.fff" to seconds; 0 for empty or unreadable text.
        /// </summary>
        public static double totalSeconds(string time)
        {
            if (string.IsNullOrEmpty(time))
                return 0;
            double seconds = 0;
            foreach (string part in time.Trim().Split(':'))
            {
                double value;
                if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return 0;
                seconds = seconds * 60 + value;
            }

            return seconds;
        }

        /// <summary>
        /// Turns a length such as "125.4" or "2:05" into whole seconds, as text.
        /// </summary>
        public static void parseSec(ref string length)
        {
            length = ((int)totalSeconds(length)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts the text of the first element of each name into the table; names not found are
        /// left out.
        /// </summary>
        public static bool parseXmlValues(XmlDocument document, List<string> names, ref Hashtable values)
        {
            foreach (string name in names)
            {
                XmlNodeList nodes = document.GetElementsByTagName(name);
                if (nodes.Count > 0)
                    values[name] = nodes[0].InnerText;
            }

            return true;
        }

        /// <summary>
        /// Downloads the XML, then reads it as the XmlDocument form does; false when it cannot be
        /// had.
        /// </summary>
        public static bool parseXmlValues(string url, List<string> names, ref Hashtable values)
        {
            XmlDocument document = loadXml(url);
            return document != null && parseXmlValues(document, names, ref values);
        }

        /// <summary>
        /// Downloads the XML and puts the named attributes of the first node element into the
        /// table; false when the XML or the element is missing.
        /// </summary>
        public static bool parseXML(string url, string node, List<string> attributes, ref Hashtable values)
        {
            XmlDocument document = loadXml(url);
            XmlNodeList nodes = document == null ? null : document.GetElementsByTagName(node);
            if (nodes == null || nodes.Count == 0)
                return false;
            foreach (string name in attributes)
                values[name] = ((XmlElement)nodes[0]).GetAttribute(name);
            return true;
        }

        /// <summary>
        /// Downloads and loads an XML document through the process's default proxy, since no
        /// MediaInfo comes with it; null on any failure.
        /// </summary>
        internal static XmlDocument loadXml(string url, ref CookieContainer cookies)
        {
            string source = null;
            if (!DownloadProcessor.download(url, WebRequest.DefaultWebProxy, null, ref cookies, ref source))
                return null;
            return readXml(source);
        }

        /// <summary>
        /// Loads the text as an XML document; null when it is not XML.
        /// </summary>
        internal static XmlDocument readXml(string source)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(source);
                return document;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        private static XmlDocument loadXml(string url)
        {
            CookieContainer cookies = null;
            return loadXml(url, ref cookies);
        }
    }
}
