/*
 * Build task that ensures the manifest in InputDir carries the ads application ID as a meta-data
 * entry under the application element, then saves the manifest back in place. Any exception is
 * logged as a build error and makes the task return false, including a missing file or a missing
 * application tag.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;

namespace VALTADEX.Build.Task.Android
{
    public class SetupAdmobAndroid : Microsoft.Build.Utilities.Task
    {
        const string androidNamespace = "http://schemas.android.com/apk/res/android";
        const string androidManifestFile = "AndroidManifest.xml";

        [Required]
        public string InputDir { get; set; }
        [Required]
        public string ApplicationId { get; set; }

        public override bool Execute()
        {
            try
            {
                SetupManifestFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(
                    "Failed to setup Google Admob." + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    ex.StackTrace);

                return false;
            }
        }

        private void SetupManifestFile()
        {
            string fileName = Path.Combine(InputDir, androidManifestFile);
            var doc = new System.Xml.XmlDocument();
            doc.Load(fileName);

            var root = doc.DocumentElement;
            if (root == null)
            {
                throw new Exception("Document is empty.");
            }
            var application = root.SelectSingleNode("application");
            if (application == null)
            {
                throw new Exception("Application tag is not found.");
            }

            // Namespace management
            var nsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("android", androidNamespace);

            // The entry is added only when absent, so an existing entry keeps its value even if
            // ApplicationId has since changed. Attributes are created in the android namespace
            // URI, which the android: prefix in this XPath also maps to. A second run therefore
            // finds the node and adds nothing.
            if (application.SelectSingleNode("meta-data[@android:name='com.google.android.gms.ads.APPLICATION_ID']", nsManager) == null)
            {
                var node = doc.CreateElement("meta-data");
                application.AppendChild(node);
                node.SetAttribute("name", androidNamespace, "com.google.android.gms.ads.APPLICATION_ID");
                node.SetAttribute("value", androidNamespace, ApplicationId);
            }

            doc.Save(fileName);
        }
    }
}
