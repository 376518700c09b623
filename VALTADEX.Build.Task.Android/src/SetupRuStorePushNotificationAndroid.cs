/*
 * Registers RuStore push support in AndroidManifest.xml under InputDir. The manifest step declares
 * the tools prefix on the root and adds a proxy messaging service with its intent-filter only when
 * that service is absent. It writes the project id entry on every run, and writes the channel id,
 * icon and color entries only for non-null properties. The icon is first produced through
 * ImageHelper from ProjectDir using ToolsPath, then referenced as a drawable. Meta-data entries
 * are found by android:name and reused, so reruns update values instead of appending duplicates.
 * Errors are logged and make Execute return false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// RuStore Push Notification MSBuild task.
    /// </summary>
    public class SetupRuStorePushNotificationAndroid : Microsoft.Build.Utilities.Task
    {
        private const String androidNamespace = "http://schemas.android.com/apk/res/android";
        private const String toolsNamespace = "http://schemas.android.com/tools";
        private const String androidManifestFile = "AndroidManifest.xml";

        /// <summary>
        /// Directory which contains Android Manifest.xml.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String InputDir { get; set; }
        /// <summary>
        /// Directory which contains project files.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String ProjectDir { get; set; }
        /// <summary>
        /// Directory which contains VALTADEX CLI tools.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String ToolsPath { get; set; }

        /// <summary>
        /// Required; written as android:value on every run, overwriting any previous id.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String ProjectId { get; set; }
        /// <summary>
        /// For this property and the two below, null skips the matching entry; an empty string does
        /// not.
        /// </summary>
        public String ChannelId { get; set; }
        public String NotificationIcon { get; set; }
        public String NotificationColor { get; set; }

        public override Boolean Execute()
        {
            try
            {
                SetupManifestFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup RuStore Push Notification.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Every step edits one in-memory document and nothing is saved until the end, so an
        /// exception leaves the manifest file unchanged.
        /// </summary>
        private void SetupManifestFile()
        {
            String manifestPath = Path.Combine(InputDir, androidManifestFile);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(manifestPath);

            XmlElement rootElement = xmlDocument.DocumentElement;
            if (rootElement == null) throw new Exception("Document is empty.");

            XmlNode applicationNode = rootElement.SelectSingleNode("application");
            if (applicationNode == null) throw new Exception("Application tag is not found.");

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("android", androidNamespace);
            nsmgr.AddNamespace("tools", toolsNamespace);

            // Needed because the service below carries tools:ignore; SetNamedItem replaces an
            // existing declaration instead of adding a second one.
            XmlAttribute xmlnsTools = xmlDocument.CreateAttribute("xmlns:tools");
            xmlnsTools.Value = toolsNamespace;
            rootElement.Attributes.SetNamedItem(xmlnsTools);

            XmlNode node;

            // An existing service with this name is left as is, including its exported flag and
            // children; only a missing service is built from scratch.
            if (applicationNode.SelectSingleNode("service[@android:name='ru.valtadex.rustore.ProxyRuStoreMessagingService']", nsmgr) == null)
            {
                XmlElement pushProxy = xmlDocument.CreateElement("service");
                applicationNode.AppendChild(pushProxy);
                pushProxy.SetAttribute("name", androidNamespace, "ru.valtadex.rustore.ProxyRuStoreMessagingService");
                // The service is exported, and tools:ignore="ExportedService" tells Android lint
                // not to flag that.
                pushProxy.SetAttribute("exported", androidNamespace, "true");
                pushProxy.SetAttribute("ignore", toolsNamespace, "ExportedService");

                XmlElement intentFilter = xmlDocument.CreateElement("intent-filter");
                pushProxy.AppendChild(intentFilter);
                XmlElement action = xmlDocument.CreateElement("action");
                intentFilter.AppendChild(action);
                action.SetAttribute("name", androidNamespace, "ru.rustore.sdk.pushclient.MESSAGING_EVENT");
            }

            // Find-or-create by android:name; the value is then set whether the element was found
            // or new.
            node = applicationNode.SelectSingleNode("meta-data[@android:name='ru.valtadex.rustore.project_id']", nsmgr);
            if (!(node is XmlElement))
            {
                XmlElement el = xmlDocument.CreateElement("meta-data");
                applicationNode.AppendChild(el);
                el.SetAttribute("name", androidNamespace, "ru.valtadex.rustore.project_id");
                node = el;
            }
            ((XmlElement)node).SetAttribute("value", androidNamespace, ProjectId);

            if (ChannelId != null)
            {
                node = applicationNode.SelectSingleNode("meta-data[@android:name='ru.rustore.sdk.pushclient.default_notification_channel_id']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "ru.rustore.sdk.pushclient.default_notification_channel_id");
                    node = el;
                }
                ((XmlElement)node).SetAttribute("value", androidNamespace, ChannelId);
            }

            if (NotificationIcon != null)
            {
                // The output name passed here matches the @drawable/rustore_push_notification_icon
                // reference written below.
                ImageHelper.PrepareImage(ToolsPath, ProjectDir, NotificationIcon, InputDir, "rustore_push_notification_icon.xml");
                node = applicationNode.SelectSingleNode("meta-data[@android:name='ru.rustore.sdk.pushclient.default_notification_icon']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "ru.rustore.sdk.pushclient.default_notification_icon");
                    node = el;
                }
                ((XmlElement)node).SetAttribute("resource", androidNamespace, "@drawable/rustore_push_notification_icon");
            }

            if (NotificationColor != null)
            {
                // Unlike the icon, the color is written to android:value as the raw string (for
                // example #FF0000), not as a resource reference.
                node = applicationNode.SelectSingleNode("meta-data[@android:name='ru.rustore.sdk.pushclient.default_notification_color']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "ru.rustore.sdk.pushclient.default_notification_color");
                    node = el;
                }

                ((XmlElement)node).SetAttribute("value", androidNamespace, NotificationColor);
            }

            // Writes the edited manifest back over the file it was read from.
            xmlDocument.Save(manifestPath);
        }
    }
}
