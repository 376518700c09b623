/*
 * Build task that adds a camera uses-feature entry to the manifest in InputDir when the manifest
 * already requests the CAMERA permission. Both elements are looked up as direct children of the
 * root element, and the manifest is saved even when nothing was added. Failures are logged and
 * return false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace VALTADEX.Build.Task.Android
{
    public class SetupFeaturesAndroid : Microsoft.Build.Utilities.Task
    {
        const string androidNamespace = "http://schemas.android.com/apk/res/android";
        const string androidManifestFile = "AndroidManifest.xml";

        [Required]
        public string InputDir { get; set; }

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
                    "Failed to setup Features." + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    ex.StackTrace);

                return false;
            }
        }

        private void SetupManifestFile()
        {
            string fileName = System.IO.Path.Combine(InputDir, androidManifestFile);
            var doc = new System.Xml.XmlDocument();
            doc.Load(fileName);

            var root = doc.DocumentElement;
            if (root == null)
            {
                throw new Exception("Document is empty.");
            }
            if (root == null)
            {
                throw new Exception("Manifest tag is not found.");
            }

            // Namespace management
            var nsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("android", androidNamespace);

            // Without the permission nothing changes. With it, the feature is added only if no
            // matching uses-feature exists, so repeated runs do not duplicate it. The new
            // element's name attribute uses the android namespace URI, which the android: prefix
            // in the lookup also maps to.
            var node = root.SelectSingleNode("uses-permission[@android:name='android.permission.CAMERA']", nsManager);
            if (node != null)
            {
                if (root.SelectSingleNode("uses-feature[@android:name='android.hardware.camera']", nsManager) == null)
                {
                    var node2 = doc.CreateElement("uses-feature");
                    root.AppendChild(node2);
                    node2.SetAttribute("name", androidNamespace, "android.hardware.camera");
                }
            }

            doc.Save(fileName);
        }
    }
}
