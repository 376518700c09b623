/*
 * Build task that adds the login activities and SDK meta-data to the manifest, then writes the
 * matching string resources through the shared strings helper. The manifest entries point at
 * @string names (facebook_app_name, fb_login_protocol_scheme, facebook_app_id,
 * facebook_client_token), and FillOutStrings supplies those names, so the manifest depends on the
 * strings step for its values. The manifest is saved first; if the strings step then throws, the
 * manifest change remains and the task returns false.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;

namespace VALTADEX.Build.Task.Android
{
    public class SetupFacebookLoginAuthenticationAndroid : Microsoft.Build.Utilities.Task
    {
        const string androidNamespace = "http://schemas.android.com/apk/res/android";
        const string androidManifestFile = "AndroidManifest.xml";
        const string stringsFile = "strings.xml";

        [Required]
        public string InputDir { get; set; }
        [Required]
        public string AppId { get; set; }
        [Required]
        public string ClientToken { get; set; }
        [Required]
        public string AppName { get; set; }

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
                    "Failed to setup Facebook Login Authentication." + Environment.NewLine +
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

            // Each activity is added only when no activity with that android:name exists; an
            // existing one is left as it is, attributes and children included.
            if (application.SelectSingleNode("activity[@android:name='com.facebook.FacebookActivity']", nsManager) == null)
            {
                var node = doc.CreateElement("activity");
                application.AppendChild(node);
                node.SetAttribute("name", androidNamespace, "com.facebook.FacebookActivity");
                // configChanges lists the configuration changes the activity handles itself,
                // joined with | into one attribute value.
                node.SetAttribute("configChanges", androidNamespace, "keyboard|keyboardHidden|screenLayout|screenSize|orientation");
                node.SetAttribute("label", androidNamespace, "@string/facebook_app_name");
            }

            if (application.SelectSingleNode("activity[@android:name='com.facebook.CustomTabActivity']", nsManager) == null)
            {
                var node = doc.CreateElement("activity");
                application.AppendChild(node);
                node.SetAttribute("name", androidNamespace, "com.facebook.CustomTabActivity");
                node.SetAttribute("exported", androidNamespace, "true");

                // The intent filter lets a browsable VIEW intent for the login scheme reach this
                // activity. The scheme comes from a string resource rather than a literal.
                var intent = doc.CreateElement("intent-filter");
                node.AppendChild(intent);

                var action = doc.CreateElement("action");
                intent.AppendChild(action);
                action.SetAttribute("name", androidNamespace, "android.intent.action.VIEW");

                // The action variable is reused for the category and data elements; each one is a
                // new element appended to the same intent filter.
                action = doc.CreateElement("category");
                intent.AppendChild(action);
                action.SetAttribute("name", androidNamespace, "android.intent.category.DEFAULT");

                action = doc.CreateElement("category");
                intent.AppendChild(action);
                action.SetAttribute("name", androidNamespace, "android.intent.category.BROWSABLE");

                action = doc.CreateElement("data");
                intent.AppendChild(action);
                action.SetAttribute("scheme", androidNamespace, "@string/fb_login_protocol_scheme");
            }

            // Unlike the activities, the meta-data entries are found or created and then have
            // their value overwritten on every run, which keeps them pointed at the string
            // resources.
            var node2 = application.SelectSingleNode("meta-data[@android:name='com.facebook.sdk.ApplicationId']", nsManager);
            if (!(node2 is System.Xml.XmlElement))
            {
                var node3 = doc.CreateElement("meta-data");
                application.AppendChild(node3);
                node3.SetAttribute("name", androidNamespace, "com.facebook.sdk.ApplicationId");
                node2 = node3;
            }
            ((System.Xml.XmlElement)node2).SetAttribute("value", androidNamespace, "@string/facebook_app_id");

            node2 = application.SelectSingleNode("meta-data[@android:name='com.facebook.sdk.ClientToken']", nsManager);
            if (!(node2 is System.Xml.XmlElement))
            {
                var node3 = doc.CreateElement("meta-data");
                application.AppendChild(node3);
                node3.SetAttribute("name", androidNamespace, "com.facebook.sdk.ClientToken");
                node2 = node3;
            }
            ((System.Xml.XmlElement)node2).SetAttribute("value", androidNamespace, "@string/facebook_client_token");

            doc.Save(fileName);
        }

        private void SetupStringsFile()
        {
            XMLExtensions.SetupStringsFile(InputDir, FillOutStrings);
        }

        /// <summary>
        /// XMLExtensions.SetupStringsFile calls this back with an XmlElement root, and
        /// AddOrSetStringValue receives each resource name with its value.
        /// </summary>
        private void FillOutStrings(System.Xml.XmlElement root)
        {
            XMLExtensions.AddOrSetStringValue(root, "facebook_app_name", AppName);
            XMLExtensions.AddOrSetStringValue(root, "facebook_app_id", AppId);
            // The scheme is the app id prefixed with fb; for AppId 123456 it is fb123456.
            XMLExtensions.AddOrSetStringValue(root, "fb_login_protocol_scheme", "fb" + AppId);
            XMLExtensions.AddOrSetStringValue(root, "facebook_client_token", ClientToken);
        }
    }
}
