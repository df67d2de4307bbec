using System;
using System.IO;
using System.Xml;

namespace com.zalsalio.kabala.commons
{
    /// <summary>Reads and writes the text of elements of small XML settings files by path ("/root/a/b").</summary>
    public class KXmlTools
    {
        private static readonly object xmllock = new object();

        /// <summary>The element's text, "" when the file or the element is missing.</summary>
        public static string getElement(string xmlFile, string xpath)
        {
            lock (xmllock)
            {
                try
                {
                    if (!File.Exists(xmlFile)) return "";
                    var doc = new XmlDocument();
                    doc.Load(xmlFile);
                    XmlNode node = doc.SelectSingleNode(xpath);
                    return node == null ? "" : node.InnerText;
                }
                catch (Exception e)
                {
                    KLogs.error(e, xmlFile, xpath);
                    return "";
                }
            }
        }

        /// <summary>Sets the element's text, creating the file, the root and missing elements.</summary>
        public static void setElement(string xmlFile, string xpath, string value)
        {
            lock (xmllock)
            {
                var doc = new XmlDocument();
                if (File.Exists(xmlFile))
                    doc.Load(xmlFile);
                XmlNode node = doc;
                foreach (string name in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    XmlNode child = node.SelectSingleNode(name);
                    if (child == null)
                        child = node.AppendChild(doc.CreateElement(name));
                    node = child;
                }
                node.InnerText = value ?? "";
                string parent = KFileTools.getParentPath(xmlFile);
                if (parent.Length > 0) KFileTools.createDirs(parent);
                doc.Save(xmlFile);
            }
        }
    }
}
