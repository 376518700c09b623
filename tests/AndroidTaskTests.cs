/*
 * Tests for the Android setup tasks, each run against a small AndroidManifest.xml that the
 * constructor writes into the per-test folder. A task gets its properties, is executed through
 * Run, and the XML files it leaves in that folder (manifest, strings.xml, colors.xml, styles and
 * drawables) are then reloaded and queried by XPath with the android prefix bound. Attr and Res
 * wrap those queries and also fail when an entry occurs more than once. The last two tests run ten
 * manifest tasks together: a second pass must leave the manifest unchanged, and a manifest with no
 * application element must make each task but the features one fail.
 */
using System.IO;
using System.Linq;
using System.Xml;
using VALTADEX.Build.Task.Android;
using Xunit;

namespace VALTADEX.Build.Task.Tests
{
    public class AndroidTaskTests : TaskTest
    {
        /// <summary>
        /// Namespace URI for the android: prefix; attributes written under any other namespace
        /// would not be found by Attr or Select.
        /// </summary>
        const string Android = "http://schemas.android.com/apk/res/android";
        /// <summary>
        /// Seed manifest with one CAMERA permission and an empty application element. The features
        /// test depends on the permission, the Yandex test compares output against this exact text,
        /// and other tests expect their entries under application.
        /// </summary>
        const string Manifest = "<manifest xmlns:android=\"" + Android + "\" package=\"com.example.app\">" +
            "<uses-permission android:name=\"android.permission.CAMERA\" /><application android:label=\"Demo\" /></manifest>";

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts from a fresh manifest in its
        /// own Dir.
        /// </summary>
        public AndroidTaskTests()
        {
            File.WriteAllText(PathOf("AndroidManifest.xml"), Manifest);
        }

        /// <summary>
        /// Reloads the file on each call so the result reflects what the last task wrote. The
        /// android prefix must be registered because XPath cannot match namespaced attributes
        /// without a prefix mapping. Element names stay unprefixed because the manifest declares no
        /// default namespace.
        /// </summary>
        XmlNodeList Select(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(PathOf(file));
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("android", Android);
            return doc.SelectNodes(xpath, ns);
        }

        /// <summary>android:attr of the element under application with that android:name; null when there is none.</summary>
        string Attr(string element, string name, string attr = "value")
        {
            // SingleOrDefault throws when more than one element matches, so each lookup also
            // checks that a task wrote the entry only once; no match yields null.
            var el = (XmlElement)Select("AndroidManifest.xml", $"/manifest/application/{element}[@android:name='{name}']").Cast<XmlNode>().SingleOrDefault();
            return el?.GetAttribute(attr, Android);
        }

        /// <summary>
        /// Returns the text of the named resource element in a values file such as strings.xml.
        /// Single makes the call throw when the entry is missing or duplicated.
        /// </summary>
        string Res(string file, string element, string name) =>
            Select(file, $"/resources/{element}[@name='{name}']").Cast<XmlNode>().Single().InnerText;

        /// <summary>
        /// Walks up from the test binary folder to the first ancestor holding a stubs folder and
        /// returns that folder. The splash-screen tests pass it as ToolsPath, where the task finds
        /// its SVG converter.
        /// </summary>
        static string StubsDir()
        {
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "stubs");
        }

        [Fact]
        public void Admob_AddsApplicationId()
        {
            // Run attaches the recording engine and returns Execute's result, so false means the
            // task reported failure.
            Assert.True(Run(new SetupAdmobAndroid { InputDir = Dir, ApplicationId = "ca-app-pub-1~2" }));
            Assert.Equal("ca-app-pub-1~2", Attr("meta-data", "com.google.android.gms.ads.APPLICATION_ID"));
        }

        [Fact]
        public void AnimatedSplashScreen_ConvertsSvgIconAndCopiesBrandingImage()
        {
            // A 24x24 SVG with one path; after conversion its d data must appear as
            // android:pathData on the vector's path.
            File.WriteAllText(PathOf("icon.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><path fill=\"#FF0000\" d=\"M12 2L2 22h20z\"/></svg>");
            File.WriteAllText(PathOf("brand.xml"), "<vector />");
            var task = new SetupAnimatedSplashScreenAndroid
            {
                InputDir = Dir, ProjectDir = Dir, ToolsPath = StubsDir(),
                AnimatedIconFileName = "icon.svg", BrandingImage = "brand.xml", BackgroundColor = "#FFFFFF", ScreenBehavior = "1",
            };

            // The message lists the logged errors so that a failure shows its cause.
            Assert.True(Run(task), string.Join("\n", Engine.Errors));

            var path = (XmlElement)Select("splash_screen_animated_icon.xml", "/vector/path").Cast<XmlNode>().Single();
            Assert.Equal("M12 2L2 22h20z", path.GetAttribute("pathData", Android));
            // The branding image is already an XML drawable and is copied without change.
            Assert.Equal("<vector />", File.ReadAllText(PathOf("splash_screen_branding_image.xml")));
            // The style named AppTheme with parent BaseAppTheme in styles-v31.xml must hold four
            // items in this order: icon drawable, background color, branding drawable and
            // icon_preferred, the last coming from ScreenBehavior "1".
            const string style = "/resources/style[@name='AppTheme' and @parent='BaseAppTheme']/item";
            Assert.Equal(
                new[] { "@drawable/splash_screen_animated_icon", "#FFFFFF", "@drawable/splash_screen_branding_image", "icon_preferred" },
                Select("styles-v31.xml", style).Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void AnimatedSplashScreen_FailsWhenTheConverterRefusesTheFile()
        {
            // The converter rejects this content; the task must fail with the exit code in its
            // error and write no drawable.
            File.WriteAllText(PathOf("icon.svg"), "not an svg");
            var task = new SetupAnimatedSplashScreenAndroid { InputDir = Dir, ProjectDir = Dir, ToolsPath = StubsDir(), AnimatedIconFileName = "icon.svg" };

            AssertFailedWith(task, "SVG converting faield (exit code 1)");
            Assert.False(File.Exists(PathOf("splash_screen_animated_icon.xml")));
        }

        [Fact]
        public void AppMetrica_AddsProviderAndKeys()
        {
            // KeysString holds key=value pairs separated by semicolons. The package value prefixes
            // the provider authority, giving com.example.app.appmetricainitprovider.
            var task = new SetupAppMetricaAndroid { InputDir = Dir, KeysString = "Id=1;package=com.example.app", APIKey = "key", SessionTimeoutDuration = "30" };

            Assert.True(Run(task));

            Assert.Equal("com.example.app.appmetricainitprovider", Attr("provider", "ru.valtadex.appmetrica.provider.AppMetricaInitProvider", "authorities"));
            Assert.Equal("key", Attr("meta-data", "ru.valtadex.appmetrica.API_KEY"));
            Assert.Equal("30", Attr("meta-data", "ru.valtadex.appmetrica.SESSION_TIMEOUT_DURATION"));
            Assert.True(File.Exists(PathOf("strings.xml")));
        }

        [Fact]
        public void AppMetrica_WithoutPackageKeyGivesBareAuthority()
        {
            // Without a package key the authority keeps only the suffix. With no
            // SessionTimeoutDuration the timeout meta-data is not written at all, so Attr returns
            // null.
            Assert.True(Run(new SetupAppMetricaAndroid { InputDir = Dir, KeysString = "Id=1", APIKey = "key" }));

            Assert.Equal(".appmetricainitprovider", Attr("provider", "ru.valtadex.appmetrica.provider.AppMetricaInitProvider", "authorities"));
            Assert.Null(Attr("meta-data", "ru.valtadex.appmetrica.SESSION_TIMEOUT_DURATION"));
        }

        [Fact]
        public void FacebookLogin_RegistersActivitiesAndSchemeOfAppId()
        {
            // The login scheme is "fb" followed by AppId, so 5555 gives fb5555. The manifest
            // entries refer to the strings.xml values through @string references instead of
            // copying them.
            Assert.True(Run(new SetupFacebookLoginAuthenticationAndroid { InputDir = Dir, AppId = "5555", ClientToken = "ct", AppName = "Demo" }));

            Assert.Equal("fb5555", Res("strings.xml", "string", "fb_login_protocol_scheme"));
            Assert.Equal("5555", Res("strings.xml", "string", "facebook_app_id"));
            Assert.Equal("Demo", Res("strings.xml", "string", "facebook_app_name"));
            Assert.Equal("ct", Res("strings.xml", "string", "facebook_client_token"));
            Assert.Equal("@string/facebook_app_name", Attr("activity", "com.facebook.FacebookActivity", "label"));
            Assert.Single(Select("AndroidManifest.xml", "//activity[@android:name='com.facebook.CustomTabActivity']/intent-filter/data[@android:scheme='@string/fb_login_protocol_scheme']"));
            Assert.Equal("@string/facebook_app_id", Attr("meta-data", "com.facebook.sdk.ApplicationId"));
            Assert.Equal("@string/facebook_client_token", Attr("meta-data", "com.facebook.sdk.ClientToken"));
        }

        [Fact]
        public void Features_AddsCameraFeatureOnlyWithCameraPermission()
        {
            // With the CAMERA permission present, the task adds a camera uses-feature at manifest
            // level.
            Assert.True(Run(new SetupFeaturesAndroid { InputDir = Dir }));
            Assert.Single(Select("AndroidManifest.xml", "/manifest/uses-feature[@android:name='android.hardware.camera']"));

            // Rewrites a fresh manifest with INTERNET in place of CAMERA; the second run must add
            // no uses-feature element of any kind.
            File.WriteAllText(PathOf("AndroidManifest.xml"), Manifest.Replace("CAMERA", "INTERNET"));
            Assert.True(Run(new SetupFeaturesAndroid { InputDir = Dir }));
            Assert.Empty(Select("AndroidManifest.xml", "/manifest/uses-feature"));
        }

        [Fact]
        public void FileProvider_WritesOneDefaultPathPerLocation()
        {
            Assert.True(Run(new SetupFileProviderAndroid { InputDir = Dir }));

            // provider_paths.xml must hold exactly these six elements in this order, each with
            // path ".".
            var paths = Select("provider_paths.xml", "/paths/*").Cast<XmlElement>();
            Assert.Equal(
                new[] { "files-path", "cache-path", "external-path", "external-files-path", "external-cache-path", "external-media-path" },
                paths.Select(p => p.Name));
            Assert.All(paths, p => Assert.Equal(".", p.GetAttribute("path")));
        }

        [Fact]
        public void FirebaseGeneral_AddsProviderAndIds()
        {
            // Here the key is spelled "Package", and it still prefixes the authority.
            var task = new SetupFirebaseGeneralAndroid { InputDir = Dir, KeysString = "Package=com.example.app", APIKey = "api", AppId = "app", ProjectId = "proj", GCMSenderId = "42" };

            Assert.True(Run(task));

            Assert.Equal("com.example.app.firebaseinitprovider", Attr("provider", "ru.valtadex.firebase.provider.FirebaseInitProvider", "authorities"));
            // Each property lands in strings.xml under its own name: AppId in google_app_id,
            // ProjectId in project_id, APIKey in google_api_key and GCMSenderId in
            // gcm_defaultSenderId.
            Assert.Equal(new[] { "app", "proj", "api", "42" },
                new[] { "google_app_id", "project_id", "google_api_key", "gcm_defaultSenderId" }.Select(n => Res("strings.xml", "string", n)));
        }

        [Fact]
        public void FirebasePushNotification_AddsIconColorChannelAndService()
        {
            // The notification icon is already an XML vector, so it is copied unchanged to
            // ic_stat_ic_notification.xml.
            File.WriteAllText(PathOf("bell.xml"), "<vector />");
            var task = new SetupFirebasePushNotificationAndroid
            {
                InputDir = Dir, ProjectDir = Dir, ToolsPath = Dir, VectorIconFileName = "bell.xml", IconAccentColor = "#112233", DefaultChannelId = "news",
            };

            Assert.True(Run(task));

            Assert.Equal("<vector />", File.ReadAllText(PathOf("ic_stat_ic_notification.xml")));
            // Icon and color meta-data use android:resource, not android:value. They point at the
            // copied drawable and at the color in colors.xml.
            Assert.Equal("@drawable/ic_stat_ic_notification", Attr("meta-data", "com.google.firebase.messaging.default_notification_icon", "resource"));
            Assert.Equal("@color/notification_accent_color", Attr("meta-data", "com.google.firebase.messaging.default_notification_color", "resource"));
            Assert.Equal("news", Attr("meta-data", "com.google.firebase.messaging.default_notification_channel_id"));
            Assert.Single(Select("AndroidManifest.xml", "//service[@android:name='ru.valtadex.firebase.service.ProxyFirebaseMessagingService']/intent-filter/action[@android:name='com.google.firebase.MESSAGING_EVENT']"));
            // The fallback channel label is written with fixed text.
            Assert.Equal("Notification channel for Firebase", Res("strings.xml", "string", "fcm_fallback_notification_channel_label"));
            Assert.Equal("#112233", Res("colors.xml", "color", "notification_accent_color"));
        }

        [Fact]
        public void GooglePay_EnablesWallet()
        {
            Assert.True(Run(new SetupGooglePayAndroid { InputDir = Dir }));
            Assert.Equal("true", Attr("meta-data", "com.google.android.gms.wallet.api.enabled"));
        }

        [Fact]
        public void PushNotification_WritesIdsAndColorWhenAsked()
        {
            // The first run leaves IsNotificationAccentColorIncluded false, so no colors.xml is
            // created.
            var task = new SetupPushNotificationAndroid { InputDir = Dir, GoogleAppId = "app", GoogleProjectId = "proj", GoogleAPIKey = "api", GoogleDefaultSenderId = "42" };

            Assert.True(Run(task));
            Assert.False(File.Exists(PathOf("colors.xml")));

            // The same task object runs again on the same files. strings.xml must still hold
            // exactly these five strings in order, so the rerun added no duplicates. colors.xml
            // now holds the accent color #8E8E93, since none was supplied.
            task.IsNotificationAccentColorIncluded = true;
            Assert.True(Run(task));

            Assert.Equal(new[] { "app", "proj", "api", "42", "Notification channel for Firebase" },
                Select("strings.xml", "/resources/string").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("#8E8E93", Res("colors.xml", "color", "notification_accent_color"));
        }

        [Fact]
        public void RuStorePushNotification_AddsServiceAndMetaData()
        {
            File.WriteAllText(PathOf("bell.xml"), "<vector />");
            var task = new SetupRuStorePushNotificationAndroid
            {
                InputDir = Dir, ProjectDir = Dir, ToolsPath = Dir, ProjectId = "p1", ChannelId = "news", NotificationIcon = "bell.xml", NotificationColor = "#112233",
            };

            Assert.True(Run(task));

            // Registers the proxy messaging service with the RuStore event action.
            Assert.Single(Select("AndroidManifest.xml", "//service[@android:name='ru.valtadex.rustore.ProxyRuStoreMessagingService']/intent-filter/action[@android:name='ru.rustore.sdk.pushclient.MESSAGING_EVENT']"));
            Assert.Equal("p1", Attr("meta-data", "ru.valtadex.rustore.project_id"));
            Assert.Equal("news", Attr("meta-data", "ru.rustore.sdk.pushclient.default_notification_channel_id"));
            Assert.Equal("@drawable/rustore_push_notification_icon", Attr("meta-data", "ru.rustore.sdk.pushclient.default_notification_icon", "resource"));
            Assert.Equal("<vector />", File.ReadAllText(PathOf("rustore_push_notification_icon.xml")));
            // Unlike in the Firebase task, the color is written as a plain android:value rather
            // than a resource reference.
            Assert.Equal("#112233", Attr("meta-data", "ru.rustore.sdk.pushclient.default_notification_color"));
        }

        /// <summary>
        /// DefaultThemeKind "1" maps to Light, "2" to Dark, and an empty value to SystemDefault.
        /// </summary>
        [Theory]
        [InlineData("1", "Light")]
        [InlineData("2", "Dark")]
        [InlineData("", "SystemDefault")]
        public void Themes_WritesThemeMetaData(string kind, string expected)
        {
            Assert.True(Run(new SetupThemesAndroid { InputDir = Dir, LightThemeName = "Light", DarkThemeName = "Dark", EnabledDarkTheme = true, DefaultThemeKind = kind }));

            Assert.Equal(expected, Attr("meta-data", "ru.valtadex.themes.DEFAULT_THEME_KIND"));
            // EnabledDarkTheme true is written as the string "true".
            Assert.Equal("true", Attr("meta-data", "ru.valtadex.themes.IS_DARK_THEME_SUPPORTED"));
            Assert.Equal("Light", Attr("meta-data", "ru.valtadex.themes.LIGHT_THEME_NAME"));
            Assert.Equal("Dark", Attr("meta-data", "ru.valtadex.themes.DARK_THEME_NAME"));
        }

        [Fact]
        public void YandexMapsTileProvider_WritesKeyOnlyWhenGiven()
        {
            // Without APIKey the manifest text must stay exactly as seeded, so the task may not
            // even rewrite or reformat the file.
            Assert.True(Run(new SetupYandexMapsTileProviderAndroid { InputDir = Dir }));
            Assert.Equal(Manifest, File.ReadAllText(PathOf("AndroidManifest.xml")));

            Assert.True(Run(new SetupYandexMapsTileProviderAndroid { InputDir = Dir, APIKey = "key" }));
            Assert.Equal("key", Attr("meta-data", "ru.valtadex.yandex.maps.tileprovider.API_KEY"));
        }

        /// <summary>
        /// Returns new task instances on each call, so a second pass does not reuse objects that
        /// already ran. The Firebase push task gets NotificationIcon48 and no vector icon, and the
        /// RuStore task gets no icon.
        /// </summary>
        static Microsoft.Build.Utilities.Task[] ManifestTasks(string dir) => new Microsoft.Build.Utilities.Task[]
        {
            new SetupAdmobAndroid { InputDir = dir, ApplicationId = "id" },
            new SetupAppMetricaAndroid { InputDir = dir, KeysString = "Package=p", APIKey = "key", SessionTimeoutDuration = "30" },
            new SetupFacebookLoginAuthenticationAndroid { InputDir = dir, AppId = "1", ClientToken = "ct", AppName = "Demo" },
            new SetupFeaturesAndroid { InputDir = dir },
            new SetupFirebaseGeneralAndroid { InputDir = dir, KeysString = "Package=p", APIKey = "a", AppId = "b", ProjectId = "c", GCMSenderId = "d" },
            new SetupFirebasePushNotificationAndroid { InputDir = dir, ProjectDir = dir, ToolsPath = dir, IconAccentColor = "#112233", DefaultChannelId = "news", NotificationIcon48 = "x.png" },
            new SetupGooglePayAndroid { InputDir = dir },
            new SetupRuStorePushNotificationAndroid { InputDir = dir, ProjectDir = dir, ToolsPath = dir, ProjectId = "p1", ChannelId = "news", NotificationColor = "#112233" },
            new SetupThemesAndroid { InputDir = dir, LightThemeName = "L", DarkThemeName = "D", DefaultThemeKind = "1" },
            new SetupYandexMapsTileProviderAndroid { InputDir = dir, APIKey = "key" },
        };

        [Fact]
        public void ManifestTasks_SecondRunChangesNothing()
        {
            // The first pass applies all ten tasks in order to the same manifest.
            foreach (var task in ManifestTasks(Dir)) Assert.True(Run(task));
            var once = File.ReadAllText(PathOf("AndroidManifest.xml"));

            // A second pass over the result must give text identical to the first: no entries
            // added, removed or reformatted.
            foreach (var task in ManifestTasks(Dir)) Assert.True(Run(task));

            Assert.Equal(once, File.ReadAllText(PathOf("AndroidManifest.xml")));
        }

        [Fact]
        public void ManifestTasks_FailWithoutApplicationTag()
        {
            // Manifest with the android namespace but no application element.
            File.WriteAllText(PathOf("AndroidManifest.xml"), "<manifest xmlns:android=\"" + Android + "\" />");

            // The features task is left out of this check.
            foreach (var task in ManifestTasks(Dir).Where(t => !(t is SetupFeaturesAndroid)))
            {
                // Errors are cleared for each task; otherwise an error logged by an earlier task
                // would satisfy the Contains check for a later one.
                Engine.Errors.Clear();
                AssertFailedWith(task, "Application tag is not found.");
            }
        }
    }
}
