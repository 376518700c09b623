/*
 * Build task that writes splash-screen items into the AppTheme style of styles-v31.xml in
 * InputDir, creating the file with a resources root when it does not exist. Each optional property
 * that is non-null produces or updates one item in that style; a null property leaves any existing
 * item untouched. The two image properties are first copied or converted from ProjectDir into
 * InputDir through ImageHelper, using the converter in ToolsPath, and their items point at the
 * resulting drawables. The document is saved once at the end, so an exception midway leaves the
 * styles file unwritten.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.IO;

namespace VALTADEX.Build.Task.Android
{
    public class SetupAnimatedSplashScreenAndroid : Microsoft.Build.Utilities.Task
    {
        const string androidNamespace = "http://schemas.android.com/apk/res/android";
        const string toolsNamespace = "http://schemas.android.com/tools";
        const string stylesV31File = "styles-v31.xml";

        [Required]
        public string InputDir { get; set; }
        [Required]
        public string ProjectDir { get; set; }
        [Required]
        public string ToolsPath { get; set; }

        /// <summary>
        /// Each of these optional inputs is checked only against null before its item is written.
        /// </summary>
        public string AnimatedIconFileName { get; set; }
        public string BackgroundColor { get; set; }
        public string AnimationDuration { get; set; }
        public string IconBackgroundColor { get; set; }
        public string BrandingImage { get; set; }
        public string ScreenBehavior { get; set; }

        public override bool Execute()
        {
            try
            {
                string fileName = Path.Combine(InputDir, stylesV31File);

                var doc = new System.Xml.XmlDocument();
                if (File.Exists(fileName))
                {
                    doc.Load(fileName);
                }
                else
                {
                    // A new file gets an XML declaration and a resources root that declares the
                    // android prefix.
                    System.Xml.XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                    doc.AppendChild(xmldecl);

                    // Create a new node.
                    var resources = doc.CreateElement("resources");
                    doc.AppendChild(resources);
                    resources.SetAttribute("xmlns:android", androidNamespace);
                }

                var root = doc.DocumentElement;
                if (root == null)
                {
                    throw new Exception("Document is empty.");
                }

                var nsManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("android", androidNamespace);
                nsManager.AddNamespace("tools", toolsNamespace);

                // SetNamedItem replaces an existing xmlns:tools attribute, so repeated runs keep a
                // single declaration of the tools prefix that targetApi uses below.
                var newAttribute = doc.CreateAttribute("xmlns:tools");
                newAttribute.Value = toolsNamespace;
                root.Attributes.SetNamedItem(newAttribute);

                // A style counts as found only when both name and parent match. Otherwise a new
                // AppTheme style with parent BaseAppTheme is appended.
                var style = root.SelectSingleNode("style[@name='AppTheme' and @parent='BaseAppTheme']", nsManager);
                if (style == null)
                {
                    var node = doc.CreateElement("style");
                    root.AppendChild(node);
                    node.SetAttribute("name", "AppTheme");
                    node.SetAttribute("parent", "BaseAppTheme");
                    style = node;
                }

                if (AnimatedIconFileName != null)
                {
                    // The image is prepared before the item is written, so a conversion failure
                    // throws before any style change is saved.
                    ImageHelper.PrepareImage(ToolsPath, ProjectDir, AnimatedIconFileName, InputDir, "splash_screen_animated_icon.xml");

                    // Items are matched by the literal name value, prefix included. The type test
                    // also covers null, so a missing item is created and then given its text. The
                    // same find-or-create pattern repeats for each item below.
                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenAnimatedIcon']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenAnimatedIcon");
                        node = node2;
                    }
                    // The value refers to the drawable just written under the fixed name
                    // splash_screen_animated_icon.
                    node.InnerText = "@drawable/splash_screen_animated_icon";
                }

                if (BackgroundColor != null)
                {
                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenBackground']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenBackground");
                        node = node2;
                    }
                    node.InnerText = BackgroundColor;
                }
                if (AnimationDuration != null)
                {
                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenAnimationDuration']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenAnimationDuration");
                        node = node2;
                    }
                    node.InnerText = AnimationDuration;
                }
                if (IconBackgroundColor != null)
                {
                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenIconBackgroundColor']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenIconBackgroundColor");
                        node = node2;
                    }
                    node.InnerText = IconBackgroundColor;
                }
                if (BrandingImage != null)
                {
                    ImageHelper.PrepareImage(ToolsPath, ProjectDir, BrandingImage, InputDir, "splash_screen_branding_image.xml");

                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenBrandingImage']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenBrandingImage");
                        node = node2;
                    }
                    // As with the icon, the item names the drawable file that PrepareImage just
                    // produced.
                    node.InnerText = "@drawable/splash_screen_branding_image";
                }
                if (ScreenBehavior != null)
                {
                    var node = style.SelectSingleNode("item[@name='android:windowSplashScreenBehavior']");
                    if (!(node is System.Xml.XmlElement))
                    {
                        var node2 = doc.CreateElement("item");
                        style.AppendChild(node2);
                        node2.SetAttribute("name", "android:windowSplashScreenBehavior");
                        // targetApi is set in the tools namespace only when the item is created;
                        // an existing item keeps its attributes and only has its text replaced.
                        node2.SetAttribute("targetApi", toolsNamespace, "33");
                        node = node2;
                    }
                    // Only the exact string "1" selects icon_preferred; any other value, such as
                    // "0" or "true", writes default.
                    node.InnerText = ScreenBehavior == "1" ? "icon_preferred" : "default";
                }

                doc.Save(fileName);

                return true;
            }
            catch (Exception ex)
            {
                // Logging the error and returning false makes MSBuild report the task as failed.
                Log.LogError(
                    "Failed to setup Animated Splash Screen." + Environment.NewLine +
                    ex.Message + Environment.NewLine +
                    ex.StackTrace);

                return false;
            }
        }
    }
}
