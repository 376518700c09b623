/*
 * Build task that registers an init content provider in the manifest and writes four project
 * settings as string resources through the shared strings helper. The provider's authority is the
 * Package value from KeysString plus a fixed suffix. The manifest is saved before the strings
 * step, so a strings failure leaves the manifest changed. Any exception is logged and the task
 * returns false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace VALTADEX.Build.Task.Android
{
    public class SetupFirebaseGeneralAndroid : Microsoft.Build.Utilities.Task
    {
        const string androidNamespace = "http://schemas.android.com/apk/res/android";
        const string toolsNamespace = "http://schemas.android.com/tools";
        const string androidManifestFile = "AndroidManifest.xml";

        [Required]
        public string InputDir { get; set; }
        [Required]
        public string KeysString { get; set; }

        [Required]
        public string APIKey { get; set; }
        [Required]
        public string AppId { get; set; }
        [Required]
        public string ProjectId { get; set; }
        [Required]
        public string GCMSenderId { get; set; }

        public override bool Execute()
        {
            try
            {
                SetupManifestFile();

                SetupStringsFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(
                    "Failed to setup Firebase Push General." + Environment.NewLine +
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
            var application = root.SelectSingleNode("application");
            if (application == null)
            {
                throw new Exception("Application tag is not found.");
            }

            // Namespace management
            var nsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("android", androidNamespace);
            nsManager.AddNamespace("tools", toolsNamespace);

            var newAttribute = doc.CreateAttribute("xmlns:tools");
            newAttribute.Value = toolsNamespace;
            root.Attributes.SetNamedItem(newAttribute);

            // The provider is reused if present or appended if not, since null fails the element
            // test. Its authorities, exported and initOrder attributes are then overwritten on
            // every run, so a changed Package value updates the authority.
            var node = application.SelectSingleNode("provider[@android:name='ru.valtadex.firebase.provider.FirebaseInitProvider']", nsManager);
            if (!(node is System.Xml.XmlElement))
            {
                var node2 = doc.CreateElement("provider");
                application.AppendChild(node2);
                node2.SetAttribute("name", androidNamespace, "ru.valtadex.firebase.provider.FirebaseInitProvider");
                node = node2;
            }
            ((System.Xml.XmlElement)node).SetAttribute("authorities", androidNamespace, FindValue("Package") + ".firebaseinitprovider");
            ((System.Xml.XmlElement)node).SetAttribute("exported", androidNamespace, "false");
            ((System.Xml.XmlElement)node).SetAttribute("initOrder", androidNamespace, "100");

            doc.Save(fileName);
        }

        private void SetupStringsFile()
        {
            XMLExtensions.SetupStringsFile(InputDir, FillOutStrings);
        }

        /// <summary>
        /// Each value goes to AddOrSetStringValue under its resource name: google_app_id,
        /// project_id, google_api_key and gcm_defaultSenderId, all taken from required task inputs.
        /// </summary>
        private void FillOutStrings(System.Xml.XmlElement root)
        {
            XMLExtensions.AddOrSetStringValue(root, "google_app_id", AppId);
            XMLExtensions.AddOrSetStringValue(root, "project_id", ProjectId);
            XMLExtensions.AddOrSetStringValue(root, "google_api_key", APIKey);
            XMLExtensions.AddOrSetStringValue(root, "gcm_defaultSenderId", GCMSenderId);
        }

        /// <summary>
        /// Returns the part between the first and second '=' of the first semicolon-separated entry
        /// whose key matches value, ignoring case, or an empty string when none does. For
        /// KeysString "Package=a.b.c;Other=1" the authority becomes a.b.c.firebaseinitprovider;
        /// without Package it is .firebaseinitprovider.
        /// </summary>
        private string FindValue(string value)
        {
            string[] keys = KeysString?.Split(';');
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string[] pair = k.Split('=');
                    // Entries lacking '=' are skipped, and keys are not trimmed, so "
                    // Package=a.b.c" with a leading space does not match.
                    if (pair.Length > 1 && string.Compare(pair[0], value, true) == 0)
                        return pair[1];
                }
            }

            return "";
        }
    }
}
