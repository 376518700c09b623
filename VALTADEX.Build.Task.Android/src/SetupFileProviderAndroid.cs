/*
 * Build task that prepares provider_paths.xml in InputDir through
 * XMLExtensions.SetupAndroidSupportFile, with a paths root and FillOutPaths as the callback that
 * fills it. FillOutPaths makes sure six path entries exist, one per element type it lists, each
 * tied to a fixed name.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;
using System.Xml;

namespace VALTADEX.Build.Task.Android
{
    public class SetupFileProviderAndroid : Microsoft.Build.Utilities.Task
    {
        [Required]
        public string InputDir { get; set; }

        public override bool Execute()
        {
            try
            {
                SetupManifestFile();

                SetupProviderPathsFile();

                return true;
            }
            catch (Exception ex)
            {
                Log.LogError(
                    "Failed to setup File Provider." + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    ex.StackTrace);

                return false;
            }
        }

        private void SetupManifestFile()
        {
        }

        private void SetupProviderPathsFile()
        {
            string fileName = Path.Combine(InputDir, "provider_paths.xml");
            XMLExtensions.SetupAndroidSupportFile(fileName, "paths", FillOutPaths);
        }

        /// <summary>
        /// Looks the entry up first with the last argument false. Only if that returns null does it
        /// call GetNode again with true and set path to "."; an entry that already exists keeps its
        /// own path.
        /// </summary>
        private void AddDefaultPathIfNotExist(System.Xml.XmlElement parentNode, string nodeName, string attrName)
        {
            var node = parentNode.GetNode(nodeName, attrName, false);
            if (node == null)
            {
                node = parentNode.GetNode(nodeName, attrName, true);
                node.SetAttribute("path", ".");
            }
        }

        private void FillOutPaths(System.Xml.XmlElement root)
        {
            AddDefaultPathIfNotExist(root, "files-path", "internal_private_files");
            AddDefaultPathIfNotExist(root, "cache-path", "internal_cache_files");
            AddDefaultPathIfNotExist(root, "external-path", "external_public_files");
            AddDefaultPathIfNotExist(root, "external-files-path", "external_private_files");
            AddDefaultPathIfNotExist(root, "external-cache-path", "external_cache_files");
            AddDefaultPathIfNotExist(root, "external-media-path", "external_media_files");
        }
    }
}
