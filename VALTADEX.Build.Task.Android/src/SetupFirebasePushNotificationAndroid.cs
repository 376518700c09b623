/*
 * Edits AndroidManifest.xml, strings.xml and colors.xml in InputDir so the app is set up for
 * Firebase messaging. Execute runs three steps in order. The manifest step adds or updates
 * meta-data entries under <application> for the default notification icon, accent color and
 * channel id, and adds a proxy messaging service. The strings step writes a fallback channel
 * label, and the colors step writes the accent color. Each step loads, edits and saves its own
 * file. Any exception is logged and makes the task return false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// Firebase Push Notification MSBuild task.
    /// </summary>
    public class SetupFirebasePushNotificationAndroid : Microsoft.Build.Utilities.Task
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
        /// Optional; when null or empty, no channel-id meta-data is added or changed.
        /// </summary>
        public String DefaultChannelId { get; set; }
        /// <summary>
        /// Optional color text, copied verbatim into colors.xml as notification_accent_color; null
        /// or empty skips both the manifest reference and the colors.xml write.
        /// </summary>
        public String IconAccentColor { get; set; }
        /// <summary>
        /// When set, this wins over the six NotificationIconNN properties and produces a drawable
        /// icon reference.
        /// </summary>
        public String VectorIconFileName { get; set; }
        public String NotificationIcon18 { get; set; }
        public String NotificationIcon24 { get; set; }
        public String NotificationIcon36 { get; set; }
        public String NotificationIcon48 { get; set; }
        public String NotificationIcon72 { get; set; }
        public String NotificationIcon96 { get; set; }

        public override Boolean Execute()
        {
            // The steps run in sequence and a failure stops the rest, but files saved by earlier
            // steps stay written; for example, a strings.xml error leaves the edited manifest on
            // disk.
            try
            {
                SetupManifestFile();
                SetupStringsFile();
                SetupColorsFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Firebase Push Notifications.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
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

            // The unprefixed XPath matches a direct <application> child with no namespace, which
            // is how a standard manifest declares it.
            XmlNode applicationNode = rootElement.SelectSingleNode("application");
            if (applicationNode == null) throw new Exception("Application tag is not found.");

            // Binds prefixes for the XPath queries below; the bindings do not add any declarations
            // to the document.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("android", androidNamespace);
            nsmgr.AddNamespace("tools", toolsNamespace);

            // SetNamedItem replaces an existing xmlns:tools attribute of the same name, so
            // repeated runs leave a single declaration on the root.
            XmlAttribute xmlnsTools = xmlDocument.CreateAttribute("xmlns:tools");
            xmlnsTools.Value = toolsNamespace;
            rootElement.Attributes.SetNamedItem(xmlnsTools);

            if (VectorIconFileName != null)
            {
                // The output name passed here matches the @drawable/ic_stat_ic_notification
                // reference written below.
                ImageHelper.PrepareImage(ToolsPath, ProjectDir, VectorIconFileName, InputDir, "ic_stat_ic_notification.xml");

                // Find-or-create: reuse the meta-data element with this android:name, or append a
                // new one, then overwrite its resource, so reruns update the entry instead of
                // duplicating it.
                XmlNode notificationIconNode = applicationNode.SelectSingleNode("meta-data[@android:name='com.google.firebase.messaging.default_notification_icon']", nsmgr);
                if (!(notificationIconNode is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "com.google.firebase.messaging.default_notification_icon");
                    notificationIconNode = el;
                }

                ((XmlElement)notificationIconNode).SetAttribute("resource", androidNamespace, "@drawable/ic_stat_ic_notification");
            }
            else if (NotificationIcon18 != null || NotificationIcon24 != null || NotificationIcon36 != null ||
                NotificationIcon48 != null || NotificationIcon72 != null || NotificationIcon96 != null)
            {
                // Same find-or-create as the vector branch, but the resource points to the mipmap
                // icon.
                XmlNode notificationIconNode = applicationNode.SelectSingleNode("meta-data[@android:name='com.google.firebase.messaging.default_notification_icon']", nsmgr);
                if (!(notificationIconNode is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "com.google.firebase.messaging.default_notification_icon");
                    notificationIconNode = el;
                }

                ((XmlElement)notificationIconNode).SetAttribute("resource", androidNamespace, "@mipmap/ic_notification");
            }

            if (IconAccentColor != null && IconAccentColor.Length > 0)
            {
                // This resource names the color that FillOutColors writes to colors.xml under the
                // same non-empty condition.
                XmlNode notificationColorNode = applicationNode.SelectSingleNode("meta-data[@android:name='com.google.firebase.messaging.default_notification_color']", nsmgr);
                if (!(notificationColorNode is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "com.google.firebase.messaging.default_notification_color");
                    notificationColorNode = el;
                }

                ((XmlElement)notificationColorNode).SetAttribute("resource", androidNamespace, "@color/notification_accent_color");
            }

            if (DefaultChannelId != null && DefaultChannelId.Length > 0)
            {
                // The channel id is stored as a literal android:value, not as a resource
                // reference.
                XmlNode notificationChannelNode = applicationNode.SelectSingleNode("meta-data[@android:name='com.google.firebase.messaging.default_notification_channel_id']", nsmgr);
                if (!(notificationChannelNode is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, "com.google.firebase.messaging.default_notification_channel_id");
                    notificationChannelNode = el;
                }

                ((XmlElement)notificationChannelNode).SetAttribute("value", androidNamespace, DefaultChannelId);
            }

            // The proxy service and its intent-filter with the MESSAGING_EVENT action are built
            // only when no service with this name exists; an existing service keeps its children
            // as they are.
            XmlNode eventProxyNode = applicationNode.SelectSingleNode("service[@android:name='ru.valtadex.firebase.service.ProxyFirebaseMessagingService']", nsmgr);
            if (!(eventProxyNode is XmlElement))
            {
                XmlElement el = xmlDocument.CreateElement("service");
                applicationNode.AppendChild(el);
                el.SetAttribute("name", androidNamespace, "ru.valtadex.firebase.service.ProxyFirebaseMessagingService");
                eventProxyNode = el;

                XmlNode intentFilterNode = el.SelectSingleNode("intent-filter", nsmgr);
                if (!(intentFilterNode is XmlElement))
                {
                    intentFilterNode = xmlDocument.CreateElement("intent-filter");
                    el.AppendChild(intentFilterNode);
                }

                XmlNode actionNode = intentFilterNode.SelectSingleNode("action[@android:name='com.google.firebase.MESSAGING_EVENT']", nsmgr);
                if (!(actionNode is XmlElement))
                {
                    actionNode = xmlDocument.CreateElement("action");
                    intentFilterNode.AppendChild(actionNode);
                }

                ((XmlElement)actionNode).SetAttribute("name", androidNamespace, "com.google.firebase.MESSAGING_EVENT");
            }

            ((XmlElement)eventProxyNode).SetAttribute("exported", androidNamespace, "false");
            // By this point android:exported is false on the service, whether it was found or
            // created; the edited document then overwrites the original manifest.
            xmlDocument.Save(manifestPath);
        }

        private void SetupStringsFile()
        {
            // XMLExtensions loads or creates strings.xml in InputDir, lets FillOutStrings edit its
            // <resources> root, and saves it.
            XMLExtensions.SetupStringsFile(InputDir, FillOutStrings);
        }

        private void FillOutStrings(XmlElement root)
        {
            // The translatable attribute is a plain attribute, not android-namespaced, and is set
            // on both new and existing entries.
            XmlElement notificationChannelLabel = root.AddOrSetStringValue("fcm_fallback_notification_channel_label", "Notification channel for Firebase");
            notificationChannelLabel.SetAttribute("translatable", "False");
        }

        private void SetupColorsFile()
        {
            // Same guard as the manifest color entry, so colors.xml is created or touched only
            // when a color is given.
            if (IconAccentColor != null && IconAccentColor.Length > 0)
            {
                XMLExtensions.SetupColorsFile(InputDir, FillOutColors);
            }
        }

        private void FillOutColors(XmlElement root)
        {
            // Reached only through SetupColorsFile, whose guard already excludes null and empty
            // values.
            if (IconAccentColor != null)
            {
                root.AddOrSetColorValue("notification_accent_color", IconAccentColor);
            }
        }
    }
}
