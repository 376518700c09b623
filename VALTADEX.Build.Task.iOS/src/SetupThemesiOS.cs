/*
 * Writes theme settings into the property list. When dark theme is enabled, UIUserInterfaceStyle
 * is removed so the system appearance can apply; otherwise it is forced to Light. In both cases
 * the support flag records the choice. Theme names and the default theme kind are written only
 * when set, so the values already in the file stay for any property left unset. DefaultThemeKind
 * goes to a custom key and never changes UIUserInterfaceStyle.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;

namespace VALTADEX.Build.Task.iOS
{
    public class SetupThemesiOS : Microsoft.Build.Utilities.Task
    {
        #region Info.plist keys
        private const string KeyVALTADEXLightThemeName = "VALTADEXLightThemeName";
        private const string KeyVALTADEXDarkThemeName = "VALTADEXDarkThemeName";
        private const string KeyVALTADEXDefaultThemeKind = "VALTADEXDefaultThemeKind";
        private const string KeyVALTADEXIsDarkThemeSupported = "VALTADEXIsDarkThemeSupported";
        private const string KeyUIUserInterfaceStyle = "UIUserInterfaceStyle";
        private const string UIUserInterfaceStyleLight = "Light";
        private const string UIUserInterfaceStyleDark = "Dark";
        #endregion Info.plist keys

        #region Properties
        [Required]
        public string InfoPList { get; set; }
        public string LightThemeName { get; set; }
        public string DarkThemeName { get; set; }
        /// <summary>
        /// A bool left unset by the build is false, which selects the light-only branch below.
        /// </summary>
        public bool EnabledDarkTheme { get; set; }
        public string DefaultThemeKind { get; set; }
        #endregion Properties

        #region ITask implementation
        public override bool Execute()
        {
            try
            {
                FileInfo fiInfoPList = new FileInfo(InfoPList);
                NSDictionary dictInfoPList = (NSDictionary)PropertyListParser.Parse(fiInfoPList);

                if (EnabledDarkTheme)
                {
                    // Removing rather than setting the key leaves the appearance to the system
                    // instead of pinning it to one style.
                    dictInfoPList.Remove(KeyUIUserInterfaceStyle);
                    dictInfoPList.AddOrSetValue(KeyVALTADEXIsDarkThemeSupported, true);
                }
                else
                {
                    dictInfoPList.AddOrSetValue(KeyUIUserInterfaceStyle, UIUserInterfaceStyleLight);
                    dictInfoPList.AddOrSetValue(KeyVALTADEXIsDarkThemeSupported, false);
                }

                // Only null is skipped: an empty string is still written as an empty value.
                if (LightThemeName != null)
                {
                    dictInfoPList.AddOrSetValue(KeyVALTADEXLightThemeName, LightThemeName);
                }

                if (DarkThemeName != null)
                {
                    dictInfoPList.AddOrSetValue(KeyVALTADEXDarkThemeName, DarkThemeName);
                }

                if (DefaultThemeKind != null)
                {
                    string uiUserInterfaceStyle;
                    // The comparison is exact: "1" maps to Light and "2" to Dark. Anything else,
                    // such as "0" or "dark", becomes SystemDefault.
                    if (DefaultThemeKind == "1") {
                        uiUserInterfaceStyle = UIUserInterfaceStyleLight;
                    }
                    else if (DefaultThemeKind == "2") {
                        uiUserInterfaceStyle = UIUserInterfaceStyleDark;
                    }
                    else {
                        uiUserInterfaceStyle = "SystemDefault";
                    }
                    dictInfoPList.AddOrSetValue(KeyVALTADEXDefaultThemeKind, uiUserInterfaceStyle);
                }

                PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Themes settings.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }
        #endregion ITask implementation
    }
}
