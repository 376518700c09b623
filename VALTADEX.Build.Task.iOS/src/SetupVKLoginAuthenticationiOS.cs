/*
 * Adds VK login settings to the property list. It reuses or creates the URL-type dictionary whose
 * CFBundleURLName starts with "vk", and sets its role, name and URL scheme from AppId. It stores
 * the raw id under VKAppID and makes sure three VK query schemes are listed. Each step replaces an
 * older "vk"-prefixed value instead of adding beside it, so running again with a new AppId updates
 * the entries. Failures are logged and return false.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;

namespace VALTADEX.Build.Task.iOS
{
    public class SetupVKLoginAuthenticationiOS : Microsoft.Build.Utilities.Task
    {
        #region Info.plist keys
        private const string KeyCFBundleURLTypes = "CFBundleURLTypes";
        private const string KeyCFBundleURLSchemes = "CFBundleURLSchemes";
        private const string KeyLSApplicationQueriesSchemes = "LSApplicationQueriesSchemes";
		private const string KeyCFBundleURLName = "CFBundleURLName";
        private const string KeyCFBundleTypeRole = "CFBundleTypeRole";
        #endregion Info.plist keys

        #region Properties
        [Required]
        public string AppId { get; set; }
        [Required]
        public string InfoPList { get; set; }
        #endregion Properties

        #region ITask implementation
        public override bool Execute()
        {
            try
            {
                FileInfo fiInfoPList = new FileInfo(InfoPList);
                NSDictionary dictInfoPList = (NSDictionary)PropertyListParser.Parse(fiInfoPList);

                NSArray urlTypes = null;
                if (dictInfoPList.TryGetValue<NSArray>(KeyCFBundleURLTypes, out urlTypes) == false)
                {
                    urlTypes = new NSArray();
                    dictInfoPList.Add(KeyCFBundleURLTypes, urlTypes);
                }

                NSDictionary urlTypesDict = null;
                // The match is by URL name, not key count, so the single-key dictionary used by
                // the Facebook task is not picked up. When nothing matches, a new dictionary is
                // appended to the array.
                var urlSchemesObj = Array.Find(urlTypes.GetArray(), FindURLSchemesDict);
                var urlschemesDict = urlSchemesObj as NSDictionary;
                if (urlschemesDict != null)
                {
                    urlTypesDict = urlschemesDict;
                }
                else
                {
                    urlTypesDict = new NSDictionary();
                    urlTypes.Add(urlTypesDict);
                }

                urlTypesDict.AddOrSetValue(KeyCFBundleTypeRole, "Editor");
                // With AppId 42, an existing name "vk7" is replaced by "vk42". In a freshly
                // created dictionary nothing matches, and the name is simply added.
                urlTypesDict.AddOrSetValue(KeyCFBundleURLName, "vk" + AppId, (value) => value.ToString().StartsWith("vk"));

                NSArray urlSchemes = null;
                if (urlTypesDict.TryGetValue<NSArray>(KeyCFBundleURLSchemes, out urlSchemes) == false)
                {
                    urlSchemes = new NSArray();
                    urlTypesDict.Add(KeyCFBundleURLSchemes, urlSchemes);
                }
                // The first "vk"-prefixed scheme is replaced when it differs and kept when it
                // already equals "vk" plus AppId.
                urlSchemes.AddIfNotExists("vk" + AppId, s => s.ToString().StartsWith("vk"));
                // Unlike the name and scheme, the id is stored without the "vk" prefix.
                dictInfoPList.AddOrSetValue("VKAppID", AppId);

                NSArray queriesSchemes = null;
                if (dictInfoPList.TryGetValue<NSArray>(KeyLSApplicationQueriesSchemes, out queriesSchemes) == false)
                {
                    queriesSchemes = new NSArray();
                    dictInfoPList.Add(KeyLSApplicationQueriesSchemes, queriesSchemes);
                }
                queriesSchemes.AddIfNotExists("vk");
                queriesSchemes.AddIfNotExists("vk-share");
                queriesSchemes.AddIfNotExists("vkauthorize");

                PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
                return true;
            }
            catch (Exception ex)
            {
				Log.LogError("Failed to setup VK Login Authentication.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// True for a dictionary whose CFBundleURLName value, read as text, starts with "vk". Items
        /// of any other kind are false.
        /// </summary>
        private bool FindURLSchemesDict(NSObject obj)
        {
            var result = false;
            var objDict = obj as NSDictionary;
            if (objDict != null)
            {
                if (objDict.ContainsKey(KeyCFBundleURLName))
                {
                    result = objDict.Get(KeyCFBundleURLName).ToString().StartsWith("vk");
                }
            }
            return result;
        }

        #endregion ITask implementation
    }
}
