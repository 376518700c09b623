/*
 * Stores app theme settings as meta-data entries under <application> in AndroidManifest.xml in
 * InputDir. The dark-theme flag is written on every run. The light and dark theme names and the
 * default theme kind are written only when their properties are non-null. Each entry is looked up
 * by android:name and reused, so reruns update it in place, and the document is saved once at the
 * end. Errors are logged and make Execute return false.
 */
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    /// <summary>
    /// Themes MSBuild task.
    /// </summary>
    public class SetupThemesAndroid : Microsoft.Build.Utilities.Task
    {
        private const String androidNamespace = "http://schemas.android.com/apk/res/android";
        private const String toolsNamespace = "http://schemas.android.com/tools";
        private const String androidManifestFile = "AndroidManifest.xml";

        /// <summary>
        /// These are the android:name keys of the four meta-data entries, and they are also
        /// interpolated into the XPath lookups below.
        /// </summary>
        private const String MetaDataLightThemeName = "ru.valtadex.themes.LIGHT_THEME_NAME";
        private const String MetaDataDarkThemeName = "ru.valtadex.themes.DARK_THEME_NAME";
        private const String MetaDataDefaultThemeKind = "ru.valtadex.themes.DEFAULT_THEME_KIND";
        private const String MetaDataIsDarkThemeSupported = "ru.valtadex.themes.IS_DARK_THEME_SUPPORTED";

        /// <summary>
        /// Directory which contains Android Manifest.xml.
        /// </summary>
        [Microsoft.Build.Framework.Required]
        public String InputDir { get; set; }

        public String LightThemeName { get; set; }
        public String DarkThemeName { get; set; }
        /// <summary>
        /// Written as "true" or "false" on every run, so an unset property still records false.
        /// </summary>
        public Boolean EnabledDarkTheme { get; set; }
        /// <summary>
        /// Expected as "1" or "2"; any other non-null text, including "0" or an empty string,
        /// becomes SystemDefault.
        /// </summary>
        public String DefaultThemeKind { get; set; }

        public override Boolean Execute()
        {
            try
            {
                SetupManifestFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Themes.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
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
            if (applicationNode == null) throw new Exception("Application tag is not found.");

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDocument.NameTable);
            nsmgr.AddNamespace("android", androidNamespace);
            nsmgr.AddNamespace("tools", toolsNamespace);

            // Declares the tools prefix on the root, replacing an existing xmlns:tools attribute
            // instead of adding another.
            XmlAttribute xmlnsTools = xmlDocument.CreateAttribute("xmlns:tools");
            xmlnsTools.Value = toolsNamespace;
            rootElement.Attributes.SetNamedItem(xmlnsTools);

            // Find-or-create the dark-theme flag; Boolean.ToString gives True or False, which is
            // lowercased before writing.
            XmlNode node = applicationNode.SelectSingleNode($"meta-data[@android:name='{MetaDataIsDarkThemeSupported}']", nsmgr);
            if (!(node is XmlElement))
            {
                XmlElement el = xmlDocument.CreateElement("meta-data");
                applicationNode.AppendChild(el);
                el.SetAttribute("name", androidNamespace, MetaDataIsDarkThemeSupported);
                node = el;
            }

            ((XmlElement)node).SetAttribute("value", androidNamespace, EnabledDarkTheme.ToString().ToLower());

            // A null name leaves any existing entry untouched instead of removing it.
            if (LightThemeName != null)
            {
                node = applicationNode.SelectSingleNode($"meta-data[@android:name='{MetaDataLightThemeName}']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, MetaDataLightThemeName);
                    node = el;
                }

                // Each backslash is doubled, so a name A\B is written as A\\B; the property itself
                // is overwritten with the doubled text.
                LightThemeName = LightThemeName.Replace("\\", "\\\\");

                ((XmlElement)node).SetAttribute("value", androidNamespace, LightThemeName);
            }

            if (DarkThemeName != null)
            {
                node = applicationNode.SelectSingleNode($"meta-data[@android:name='{MetaDataDarkThemeName}']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, MetaDataDarkThemeName);
                    node = el;
                }

                // Same backslash doubling as for the light theme name.
                DarkThemeName = DarkThemeName.Replace("\\", "\\\\");

                ((XmlElement)node).SetAttribute("value", androidNamespace, DarkThemeName);
            }

            // As with the names, null keeps any existing kind entry as it is.
            if (DefaultThemeKind != null)
            {
                String kind;
                // Maps the numeric kind to a name: 1 gives Light, 2 gives Dark, and anything else
                // gives SystemDefault.
                if (DefaultThemeKind == "1")
                {
                    kind = "Light";
                }
                else if (DefaultThemeKind == "2")
                {
                    kind = "Dark";
                }
                else
                {
                    kind = "SystemDefault";
                }

                node = applicationNode.SelectSingleNode($"meta-data[@android:name='{MetaDataDefaultThemeKind}']", nsmgr);
                if (!(node is XmlElement))
                {
                    XmlElement el = xmlDocument.CreateElement("meta-data");
                    applicationNode.AppendChild(el);
                    el.SetAttribute("name", androidNamespace, MetaDataDefaultThemeKind);
                    node = el;
                }

                ((XmlElement)node).SetAttribute("value", androidNamespace, kind);
            }

            // A single save after all edits, so an earlier exception leaves the manifest file
            // unchanged.
            xmlDocument.Save(manifestPath);
        }
    }
}
