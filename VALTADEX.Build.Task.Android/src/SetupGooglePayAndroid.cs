/*
 * Makes sure AndroidManifest.xml in InputDir declares the Google Pay wallet API as enabled.
 * Execute loads the manifest, adds a meta-data entry under <application> when none with that
 * android:name exists, and saves the file. Errors are logged and return false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// GooglePay MSBuild task.
    /// </summary>
    public class SetupGooglePayAndroid : Microsoft.Build.Utilities.Task
    {
        private const String androidNamespace = "http://schemas.android.com/apk/res/android";
        private const String androidManifestFile = "AndroidManifest.xml";

        /// <summary>
        /// Directory which contains Android Manifest.xml.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String InputDir { get; set; }

        public override Boolean Execute()
        {
            try
            {
                SetupManifestFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup GooglePay.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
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

            // Throws before any write if the manifest has no direct <application> child.
            XmlNode applicationNode = rootElement.SelectSingleNode("application");
            if (applicationNode == null) throw new Exception("Application tag is not found.");

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("android", androidNamespace);

            // Only a missing entry is added; an existing entry keeps its android:value, so "false"
            // stays "false". Reruns never duplicate the entry.
            if (applicationNode.SelectSingleNode("meta-data[@android:name='com.google.android.gms.wallet.api.enabled']", nsmgr) == null)
            {
                XmlElement el = xmlDocument.CreateElement("meta-data");
                applicationNode.AppendChild(el);
                el.SetAttribute("name", androidNamespace, "com.google.android.gms.wallet.api.enabled");
                el.SetAttribute("value", androidNamespace, "true");
            }

            // The file is rewritten even when nothing was added.
            xmlDocument.Save(manifestPath);
        }
    }
}
