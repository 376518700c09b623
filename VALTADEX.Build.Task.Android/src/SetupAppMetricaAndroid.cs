/*
 * Build task that registers an init content provider and an API-key meta-data entry in the
 * manifest, then runs the shared strings-file step. The provider's authority is built from the
 * Package entry of KeysString, which FindValue parses. The manifest is saved before the strings
 * step starts, so a strings failure leaves the manifest already changed. Either failure is logged
 * and returns false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace VALTADEX.Build.Task.Android
{
    public class SetupAppMetricaAndroid : Microsoft.Build.Utilities.Task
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
        public string SessionTimeoutDuration { get; set; }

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
                    "Failed to setup Yandex AppMetrica settings." + Environment.NewLine +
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

            // An existing provider is reused, and a missing one (null fails the element test) is
            // appended with its name in the android namespace. Either way its authorities,
            // exported and initOrder attributes are overwritten on every run.
            var node = application.SelectSingleNode("provider[@android:name='ru.valtadex.appmetrica.provider.AppMetricaInitProvider']", nsManager);
            if (!(node is System.Xml.XmlElement))
            {
                var node2 = doc.CreateElement("provider");
                application.AppendChild(node2);
                node2.SetAttribute("name", androidNamespace, "ru.valtadex.appmetrica.provider.AppMetricaInitProvider");
                node = node2;
            }
            ((System.Xml.XmlElement)node).SetAttribute("authorities", androidNamespace, FindValue("Package") + ".appmetricainitprovider");
            ((System.Xml.XmlElement)node).SetAttribute("exported", androidNamespace, "false");
            ((System.Xml.XmlElement)node).SetAttribute("initOrder", androidNamespace, "100");

            // The API key entry is added only when missing; an existing entry keeps its old value
            // even if APIKey has changed.
            if (application.SelectSingleNode("meta-data[@android:name='ru.valtadex.appmetrica.API_KEY']", nsManager) == null)
            {
                var node2 = doc.CreateElement("meta-data");
                application.AppendChild(node2);
                node2.SetAttribute("name", androidNamespace, "ru.valtadex.appmetrica.API_KEY");
                node2.SetAttribute("value", androidNamespace, APIKey);
            }
            // The timeout entry is optional. It is written only when SessionTimeoutDuration is set
            // and no entry exists yet.
            if (SessionTimeoutDuration != null && application.SelectSingleNode("meta-data[@android:name='ru.valtadex.appmetrica.SESSION_TIMEOUT_DURATION']", nsManager) == null)
            {
                var node2 = doc.CreateElement("meta-data");
                application.AppendChild(node2);
                node2.SetAttribute("name", androidNamespace, "ru.valtadex.appmetrica.SESSION_TIMEOUT_DURATION");
                node2.SetAttribute("value", androidNamespace, SessionTimeoutDuration);
            }

            doc.Save(fileName);
        }

        private void SetupStringsFile()
        {
            // Hands FillOutStrings to the shared helper as a callback that takes an XmlElement.
            XMLExtensions.SetupStringsFile(InputDir, FillOutStrings);
        }

        private void FillOutStrings(System.Xml.XmlElement root)
        {
        }

        /// <summary>
        /// Returns the part between the first and second '=' of the first semicolon-separated entry
        /// whose key equals value, ignoring case, or an empty string when none matches. Example:
        /// KeysString "Name=x;Package=a.b.c" gives a.b.c for Package, so the authority becomes
        /// a.b.c.appmetricainitprovider. With no Package entry it becomes .appmetricainitprovider.
        /// </summary>
        private string FindValue(string value)
        {
            string[] keys = KeysString?.Split(';');
            if (keys != null)
            {
                foreach (string k in keys)
                {
                    string[] pair = k.Split('=');
                    // Entries without '=' are skipped, and keys are not trimmed, so " Package=x"
                    // does not match.
                    if (pair.Length > 1 && string.Compare(pair[0], value, true) == 0)
                        return pair[1];
                }
            }

            return "";
        }
    }
}
