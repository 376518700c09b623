/*
 * Adds Facebook login settings to the property list. It ensures that CFBundleURLTypes holds a
 * URL-type dictionary whose CFBundleURLSchemes contains "fb" plus AppId. It overwrites the app id,
 * client token and display name keys, and makes sure LSApplicationQueriesSchemes lists the two
 * Facebook query schemes. Each missing array or dictionary is created along the way, so a plist
 * lacking all of these keys still works. FindURLSchemesDict decides which existing URL-type entry
 * is reused.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;

namespace VALTADEX.Build.Task.iOS
{
    public class SetupFacebookLoginAuthenticationiOS : Microsoft.Build.Utilities.Task
    {
        #region Info.plist keys
        private const string KeyCFBundleURLTypes = "CFBundleURLTypes";
        private const string KeyCFBundleURLSchemes = "CFBundleURLSchemes";
        private const string KeyFacebookAppID = "FacebookAppID";
        private const string KeyFacebookClientToken = "FacebookClientToken";
        private const string KeyFacebookDisplayName = "FacebookDisplayName";
        private const string KeyLSApplicationQueriesSchemes = "LSApplicationQueriesSchemes";
        #endregion Info.plist keys

        #region Properties
        [Required]
        public string AppId { get; set; }
        [Required]
        public string ClientToken { get; set; }
        [Required]
        public string AppName { get; set; }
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
                // Array.Find returns the first match or null. Only a dictionary holding nothing
                // but CFBundleURLSchemes is reused, so entries that also carry a name or role,
                // such as the one the VK task writes, are left alone and a fresh dictionary is
                // appended.
                var urlSchemesObj = Array.Find(urlTypes.GetArray(), FindURLSchemesDict);
                var urlSchemesDict = urlSchemesObj as NSDictionary;
                if (urlSchemesDict != null)
                {
                    urlTypesDict = urlSchemesDict;
                }
                else
                {
                    urlTypesDict = new NSDictionary();
                    urlTypes.Add(urlTypesDict);
                }

                NSArray urlSchemes = null;
                if (urlTypesDict.TryGetValue<NSArray>(KeyCFBundleURLSchemes, out urlSchemes) == false)
                {
                    urlSchemes = new NSArray();
                    urlTypesDict.Add(KeyCFBundleURLSchemes, urlSchemes);
                }

                // Only the first scheme starting with "fb" is considered. If it already equals
                // "fb" plus AppId, nothing changes. Otherwise it is removed and the new one
                // appended: with AppId 123, ["fb999"] becomes ["fb123"].
                urlSchemes.AddIfNotExists("fb" + AppId, s => s.ToString().StartsWith("fb"));

                dictInfoPList.AddOrSetValue(KeyFacebookAppID, AppId);
                dictInfoPList.AddOrSetValue(KeyFacebookClientToken, ClientToken);
                dictInfoPList.AddOrSetValue(KeyFacebookDisplayName, AppName);
                
                NSArray queriesSchemes = null;
                if (dictInfoPList.TryGetValue<NSArray>(KeyLSApplicationQueriesSchemes, out queriesSchemes) == false)
                {
                    queriesSchemes = new NSArray();
                    dictInfoPList.Add(KeyLSApplicationQueriesSchemes, queriesSchemes);
                }
                // These two calls skip values already present, so running the task again does not
                // duplicate them.
                queriesSchemes.AddIfNotExists("fbapi");
                queriesSchemes.AddIfNotExists("fb-messenger-share-api");

                PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Facebook Login Authentication.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// True only for a dictionary with exactly one key, and that key is CFBundleURLSchemes.
        /// Non-dictionary items are false.
        /// </summary>
        private bool FindURLSchemesDict(NSObject obj)
        {
            var result = false;
            
            var objDict = obj as NSDictionary;
            if(objDict != null)
            {
                if (objDict.Count == 1)
                {
                    result = objDict.ContainsKey(KeyCFBundleURLSchemes);
                }
            }
            return result;
        }
        #endregion ITask implementation
    }
}
