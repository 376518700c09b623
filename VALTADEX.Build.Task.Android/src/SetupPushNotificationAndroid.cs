/*
 * Writes Google/Firebase project identifiers and a fixed channel label into strings.xml in
 * InputDir. When IsNotificationAccentColorIncluded is true, it also writes a fixed accent color
 * into colors.xml. Both files are created with a <resources> root if missing, and entries with the
 * same name are overwritten. Any exception is logged and makes Execute return false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// Push Notification MSBuild task.
    /// </summary>
    public class SetupPushNotificationAndroid : Microsoft.Build.Utilities.Task
    {
        /// <summary>
        /// Directory which contains Android Manifest.xml.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String InputDir { get; set; }

        [Microsoft.Build.Framework.Required]
        public String GoogleAppId { get; set; }

        [Microsoft.Build.Framework.Required]
        public String GoogleProjectId { get; set; }

        [Microsoft.Build.Framework.Required]
        public String GoogleAPIKey { get; set; }

        [Microsoft.Build.Framework.Required]
        public String GoogleDefaultSenderId { get; set; }

        /// <summary>
        /// Must be given explicitly; false skips colors.xml entirely.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public Boolean IsNotificationAccentColorIncluded { get; set; }

        public override Boolean Execute()
        {
            try
            {
                SetupManifestFile();
                SetupStringsFile();
                SetupColorsFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Push Notification.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        private void SetupStringsFile()
        {
            XMLExtensions.SetupStringsFile(InputDir, FillOutStrings);
        }

        private void SetupColorsFile()
        {
            if (IsNotificationAccentColorIncluded) XMLExtensions.SetupColorsFile(InputDir, FillOutColors);
        }

        private void SetupManifestFile()
        {
        }

        private void FillOutStrings(XmlElement root)
        {
            // Each value is copied verbatim as the entry text; for example, a GoogleProjectId of
            // my-app yields <string name="project_id">my-app</string>.
            root.AddOrSetStringValue("google_app_id", GoogleAppId);
            root.AddOrSetStringValue("project_id", GoogleProjectId);
            root.AddOrSetStringValue("google_api_key", GoogleAPIKey);
            root.AddOrSetStringValue("gcm_defaultSenderId", GoogleDefaultSenderId);

            // Same fallback label as the Firebase task writes, and likewise marked
            // non-translatable.
            XmlElement notificationChannelLabel = root.AddOrSetStringValue("fcm_fallback_notification_channel_label", "Notification channel for Firebase");
            notificationChannelLabel.SetAttribute("translatable", "False");
        }

        private void FillOutColors(XmlElement root)
        {
            // The color is a fixed value, not taken from a property.
            root.AddOrSetColorValue("notification_accent_color", "#8E8E93");
        }
    }
}
