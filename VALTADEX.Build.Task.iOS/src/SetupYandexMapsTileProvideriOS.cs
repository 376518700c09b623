/*
 * Stores the Yandex Maps tile provider API key in the property list under a fixed key. When APIKey
 * is null, the task returns true without opening the file at all. NSClassesExtensions holds the
 * helpers the tasks in this namespace use for typed lookups, replacing dictionary entries and
 * adding array values without duplicates.
 */
using System;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Claunia.PropertyList;

namespace VALTADEX.Build.Task.iOS
{
    public class SetupYandexMapsTileProvideriOS : Microsoft.Build.Utilities.Task
    {
        #region Info.plist keys
        private const string KeyYandexMapsTileProviderAPIKey = "ru.valtadex.yandex.maps.tileprovider.API_KEY";
        #endregion Info.plist keys

        #region Properties
        [Required]
        public string InfoPList { get; set; }
        public string APIKey { get; set; }
        #endregion Properties

        #region ITask implementation
        public override bool Execute()
        {
            try
            {
                // Only null skips the update, and an empty string is still written. When skipped,
                // InfoPList is never read, so a missing file causes no failure.
                if (APIKey != null)
                {
                    FileInfo fiInfoPList = new FileInfo(InfoPList);
                    NSDictionary dictInfoPList = (NSDictionary)PropertyListParser.Parse(fiInfoPList);

                    dictInfoPList.AddOrSetValue(KeyYandexMapsTileProviderAPIKey, APIKey);

                    PropertyListParser.SaveAsXml(dictInfoPList, fiInfoPList);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to setup Yandex Maps Tile Provider settings.\r\n" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }
        #endregion ITask implementation
    }

    internal static class NSClassesExtensions
    {
        /// <summary>
        /// Gets the value stored under key when it is a T; false when the key is missing or holds
        /// another type.
        /// </summary>
        public static bool TryGetValue<T>(this NSDictionary dict, string key, out T value) where T : NSObject
        {
            NSObject obj;
            // The library call's own result is ignored, because a miss leaves obj null and the
            // as-cast below turns that into false as well.
            dict.TryGetValue(key, out obj);
            value = obj as T;
            return value != null;
        }

        /// <summary>
        /// Removing first means Add never meets an existing key, so the new value always replaces
        /// the old one.
        /// </summary>
        public static void AddOrSetValue(this NSDictionary dict, string key, object value)
        {
            if (dict.ContainsKey(key))
                dict.Remove(key);

            dict.Add(key, value);
        }


        /// <summary>
        /// Removes the first entry whose value matches, whatever its key, then sets the value under the
        /// given key. Only one match is removed, because the loop breaks before the collection is changed
        /// again.
        /// </summary>
        public static void AddOrSetValue(this NSDictionary dict, string key, object value, Predicate<object> match)
        {
            foreach (var element in dict)
            {
                if (match(element.Value))
                {
                    dict.Remove(element.Key);
                    break;
                }
            }
            // Example: for {CFBundleURLName: "vk7"} with key CFBundleURLName and value "vk42", the
            // match removes "vk7", and the call then adds "vk42". Any value still stored under the
            // key is replaced too.
            dict.AddOrSetValue(key, value);
        }

        public static void AddIfNotExists(this NSArray array, object value)
        {
            // The raw value is wrapped as an NSObject so it compares equal to stored elements of
            // the same content. For example, "fbapi" already present is not added again.
            if (Array.Exists(array.GetArray(), s => s.Equals(NSObject.Wrap(value))) == false)
                array.Add(value);
        }


        public static void AddIfNotExists(this NSArray array, object value, Predicate<object> match)
        {
            // Only the first match is examined. Example: ["fb1", "x"] with value "fb2" finds index
            // 0, which differs, so it becomes ["x", "fb2"]. An equal match returns and stays in
            // place, and no match simply appends.
            var index = Array.FindIndex(array.GetArray(), match);
            if (index >= 0)
            {
                if (array[index].Equals(NSObject.Wrap(value)))
                    return;

                array.RemoveAt(index);
            }
            array.Add(value);
        }
    }
}
