/*
 * Writes a Yandex Maps tile provider API key into AndroidManifest.xml in InputDir as a meta-data
 * entry under <application>, reusing an entry with the same android:name if there is one. With no
 * key set, the manifest is neither read nor written. Errors are logged and make Execute return
 * false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// Yandex Maps Tile Provider for Android MSBuild task.
    /// </summary>
    public class SetupYandexMapsTileProviderAndroid : Microsoft.Build.Utilities.Task
    {
        private const String androidNamespace = "http://schemas.android.com/apk/res/android";
        private const String androidManifestFile = "AndroidManifest.xml";

        /// <summary>
        /// Directory which contains Android Manifest.xml.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String InputDir { get; set; }

        /// <summary>
        /// Optional; null skips the whole task, while an empty string is still written as the
        /// value.
        /// </summary>
        public String APIKey { get; set; }

        public override Boolean Execute()
        {
            try
            {
                if (APIKey != null)
                {
                    SetupManifestFile();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Yandex Maps Tile Provider.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        private void SetupManifestFile()
        {
            String manifestPath = Path.Combine(InputDir, androidManifestFile);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(manifestPath);

            XmlElement rootElement = xmlDocument.DocumentElement;
            if (rootElement == null) throw new Exception("Document is empty.");

            XmlNode applicationNode = rootElement.SelectSingleNode("application");
            // Throws before any change if <application> is missing.
            if (applicationNode == null) throw new Exception("Application tag is not found.");

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            // Binds the android prefix only for the XPath query below.
            nsmgr.AddNamespace("android", androidNamespace);

            // Find-or-create by android:name, then overwrite the value, so reruns replace the key
            // instead of adding a second entry.
            XmlNode node = applicationNode.SelectSingleNode("meta-data[@android:name='ru.valtadex.yandex.maps.tileprovider.API_KEY']", nsmgr);
            if (!(node is XmlElement))
            {
                XmlElement el = xmlDocument.CreateElement("meta-data");
                applicationNode.AppendChild(el);
                el.SetAttribute("name", androidNamespace, "ru.valtadex.yandex.maps.tileprovider.API_KEY");
                node = el;
            }

            ((XmlElement)node).SetAttribute("value", androidNamespace, APIKey);

            // The manifest is rewritten in place.
            xmlDocument.Save(manifestPath);
        }
    }
}
