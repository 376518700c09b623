/*
 * Reads Assets/config-ios.json under ProjectDirectory and collects the uri of every asset whose
 * type is "font". Each uri is appended as an assets-relative path to the UIAppFonts array of the
 * property list, and the array is created if absent. GetFontList feeds Execute. A missing config
 * file or bad JSON throws inside the try, so it is logged and fails the task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;
using Newtonsoft.Json.Linq;

namespace VALTADEX.Build.Task.iOS
{
    public class SetupCustomFontsiOS : Microsoft.Build.Utilities.Task
    {
        #region Info.plist keys
        private const string KeyUIAppFonts = "UIAppFonts";
        #endregion Info.plist keys

        #region Properties
        [Required]
        public string ProjectDirectory { get; set; }
        [Required]
        public string InfoPList { get; set; }
        #endregion Properties

        #region Execute implementation
        public override bool Execute()
        {
            try
            {
                var configFileName = Path.Combine(ProjectDirectory, "Assets", "config-ios.json");
                var fonts = GetFontList(configFileName);

                // GetFontList returns an empty array rather than null when no fonts are listed,
                // and then the property list is neither read nor rewritten.
                if (fonts != null && fonts.Length > 0)
                {
                    FileInfo fiInfoPList = new FileInfo(InfoPList);
                    NSDictionary dictInfoPList = (NSDictionary)PropertyListParser.Parse(fiInfoPList);

                    NSArray uiAppFonts = null;
                    // A missing UIAppFonts array is created and attached to the dictionary first,
                    // so the appends below end up in the saved file.
                    if (!dictInfoPList.TryGetValue<NSArray>(KeyUIAppFonts, out uiAppFonts))
                    {
                        uiAppFonts = new NSArray();
                        dictInfoPList.Add(KeyUIAppFonts, uiAppFonts);
                    }

                    foreach(var font in fonts)
                    {
                        // Example: a uri of fonts\a.ttf is stored as assets/fonts/a.ttf, with its
                        // backslashes turned into forward slashes under the assets prefix.
                        uiAppFonts.Add("assets/" + font.Replace(@"\", "/"));
                    }
                    PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup custom fonts.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        private string[] GetFontList(string configFileName)
        {
            var lst = new List<string>();

            var config = File.ReadAllText(configFileName);
            var jsonConfig = JObject.Parse(config);
            // A missing assets key yields null and an empty result. A value that is not an array
            // makes the cast throw, which Execute logs as a failure. Only entries whose type is
            // exactly "font" are kept.
            var assets = (JArray)jsonConfig["assets"];

            if (assets != null)
            {
                foreach (var asset in assets)
                {
                    var type = (string)asset["type"];
                    if (type == "font")
                    {
                        var uri = (string)asset["uri"];
                        lst.Add(uri);
                    }
                }
            }
            return lst.ToArray();
        }

        #endregion Execute implementation
    }
}
