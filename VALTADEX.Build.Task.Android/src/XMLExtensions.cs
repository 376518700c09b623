/*
 * Helpers for Android resource XML files such as strings.xml and colors.xml. The Setup methods
 * open or create a file with a <resources> root, pass that root to a caller's callback for
 * editing, and save the result. The extension methods find or create named <string> or <color>
 * entries under that root.
 */
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// Contravariant in T, so a callback that takes a base type can be passed where a derived type
    /// is expected.
    /// </summary>
    internal delegate void Callback<in T>(T obj);

    internal static class XMLExtensions
    {
        private const String androidNamespace = "http://schemas.android.com/apk/res/android";
        private const String stringsFile = "strings.xml";
        private const String colorsFile = "colors.xml";

        /// <summary>
        /// Looks up the first child with the given element name whose plain name attribute equals
        /// attrName. It returns that child if found, returns null if absent and createIfNotExist is
        /// false, and otherwise appends a new element with that name.
        /// </summary>
        public static XmlElement GetNode(this XmlElement parentNode, String nodeName, String attrName, Boolean createIfNotExist)
        {
            XmlNode node = parentNode.SelectSingleNode(String.Format("{0}[@name='{1}']", nodeName, attrName));
            if (node is XmlElement) return node as XmlElement;
            else
                if (!createIfNotExist) return null;

            XmlElement el = parentNode.OwnerDocument.CreateElement(nodeName);
            parentNode.AppendChild(el);
            el.SetAttribute("name", attrName);

            return el;
        }

        public static XmlElement AddOrSetValue(this XmlElement parentNode, String nodeName, String attrName, String value)
        {
            XmlElement node = parentNode.GetNode(nodeName, attrName, true);
            // InnerText replaces all existing content of the entry, so an old <string
            // name="x">a</string> becomes b.
            node.InnerText = value;
            return node;
        }

        /// <summary>
        /// Unlike AddOrSetValue, an existing entry keeps its text; only a newly created entry gets
        /// the value.
        /// </summary>
        public static XmlElement AddValueIfNotExist(this XmlElement parentNode, String nodeName, String attrName, String value)
        {
            XmlElement node = parentNode.GetNode(nodeName, attrName, false);
            if (node == null)
            {
                node = parentNode.GetNode(nodeName, attrName, true);
                node.InnerText = value;
            }

            return node;
        }

        public static XmlElement AddOrSetStringValue(this XmlElement parentNode, String attrName, String value)
        {
            return parentNode.AddOrSetValue("string", attrName, value);
        }

        public static XmlElement AddOrSetColorValue(this XmlElement parentNode, String attrName, String value)
        {
            return parentNode.AddOrSetValue("color", attrName, value);
        }

        public static void SetupAndroidSupportFile(String fileName, String rootName, Callback<XmlElement> filloutProc)
        {
            XmlDocument xmlDocument = new XmlDocument();

            // A missing file is created with an XML declaration and a root that carries the
            // android namespace declaration; the containing folder is not created here.
            if (File.Exists(fileName))
            {
                xmlDocument.Load(fileName);
            }
            else
            {
                XmlDeclaration decl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
                xmlDocument.AppendChild(decl);

                XmlElement el = xmlDocument.CreateElement(rootName);
                xmlDocument.AppendChild(el);

                el.SetAttribute("xmlns:android", androidNamespace);
            }

            XmlElement rootElement = xmlDocument.DocumentElement ?? throw new Exception("Document is empty.");

            // The callback edits the root in place; if it throws, the file is not saved.
            filloutProc(rootElement);

            // Saved even when the callback changed nothing.
            xmlDocument.Save(fileName);
        }

        public static void SetupResourceFile(String fileName, Callback<XmlElement> filloutProc)
        {
            SetupAndroidSupportFile(fileName, "resources", filloutProc);
        }

        public static void SetupStringsFile(String fileDir, Callback<XmlElement> filloutProc)
        {
            String fileName = Path.Combine(fileDir, stringsFile);
            SetupResourceFile(fileName, filloutProc);
        }

        public static void SetupColorsFile(String fileDir, Callback<XmlElement> filloutProc)
        {
            String fileName = Path.Combine(fileDir, colorsFile);
            SetupResourceFile(fileName, filloutProc);
        }
    }
}
