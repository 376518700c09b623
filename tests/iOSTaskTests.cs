/*
 * Tests for the iOS setup tasks, which edit an Info.plist in the per-test folder. The constructor
 * seeds the plist with a bundle identifier, a Dark interface style and one query scheme. Each test
 * runs a task on it through Run and parses the result with the plist-cil library to inspect keys,
 * value types and array order. Several tests check that existing entries survive, that repeated
 * runs add nothing, and that a failing or no-op task leaves the file byte for byte as written.
 */
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using VALTADEX.Build.Task.iOS;
using Xunit;

namespace VALTADEX.Build.Task.Tests
{
    public class iOSTaskTests : TaskTest
    {
        /// <summary>
        /// The fbapi entry shows that tasks append to an existing scheme list, and the Dark style
        /// lets the theme tests see it replaced.
        /// </summary>
        const string InfoPList = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" +
            "<key>CFBundleIdentifier</key><string>com.example.app</string>" +
            "<key>UIUserInterfaceStyle</key><string>Dark</string>" +
            "<key>LSApplicationQueriesSchemes</key><array><string>fbapi</string></array>" +
            "</dict></plist>";

        readonly string plist;

        public iOSTaskTests()
        {
            // The path is fixed per instance; tasks receive it through their InfoPList property.
            plist = PathOf("Info.plist");
            File.WriteAllText(plist, InfoPList);
        }

        /// <summary>
        /// Parses the file anew on each call so the result reflects the last task run.
        /// </summary>
        NSDictionary Read() => (NSDictionary)PropertyListParser.Parse(new FileInfo(plist));

        /// <summary>
        /// Casts to NSArray and returns each element's text, keeping the array order.
        /// </summary>
        string[] Strings(NSObject array) => ((NSArray)array).Select(o => o.ToString()).ToArray();

        [Fact]
        public void AppMetrica_WritesKeyAndIntegerTimeout()
        {
            // The timeout must be stored as an integer number, not a string, so "1800" becomes the
            // integer 1800.
            Assert.True(Run(new SetupAppMetricaiOS { InfoPList = plist, APIKey = "key", SessionTimeoutDuration = "1800" }));

            var dict = Read();
            Assert.Equal("key", dict["AppMetricaAPIKey"].ToString());
            var timeout = (NSNumber)dict["AppMetricaSessionTimeoutDuration"];
            Assert.Equal(NSNumber.INTEGER, timeout.GetNSNumberType());
            Assert.Equal(1800, timeout.ToInt());
        }

        [Fact]
        public void AppMetrica_NonNumericTimeoutWritesNoTimeoutKey()
        {
            // A timeout that does not parse as a number is dropped without failing the task.
            Assert.True(Run(new SetupAppMetricaiOS { InfoPList = plist, APIKey = "key", SessionTimeoutDuration = "soon" }));

            Assert.False(Read().ContainsKey("AppMetricaSessionTimeoutDuration"));
        }

        [Fact]
        public void CustomFonts_ListsFontAssets()
        {
            Directory.CreateDirectory(PathOf("Assets"));
            // Only entries of type font are listed, in file order. Their backslash-separated uri
            // becomes a forward-slash path under "assets/", so fonts\a.ttf becomes
            // assets/fonts/a.ttf.
            File.WriteAllText(PathOf("Assets/config-ios.json"),
                "{\"assets\":[{\"type\":\"font\",\"uri\":\"fonts\\\\a.ttf\"},{\"type\":\"image\",\"uri\":\"i.png\"},{\"type\":\"font\",\"uri\":\"fonts\\\\b.otf\"}]}");

            Assert.True(Run(new SetupCustomFontsiOS { ProjectDirectory = Dir, InfoPList = plist }), string.Join("\n", Engine.Errors));

            Assert.Equal(new[] { "assets/fonts/a.ttf", "assets/fonts/b.otf" }, Strings(Read()["UIAppFonts"]));
        }

        [Fact]
        public void CustomFonts_FailsWithoutConfigFile()
        {
            // Without Assets/config-ios.json the task fails, names the file in its error and
            // leaves the plist untouched.
            AssertFailedWith(new SetupCustomFontsiOS { ProjectDirectory = Dir, InfoPList = plist }, "config-ios.json");
            Assert.Equal(InfoPList, File.ReadAllText(plist));
        }

        [Fact]
        public void FacebookLogin_RegistersSchemeAndIds()
        {
            // The URL scheme is "fb" followed by AppId. The messenger share scheme is appended
            // after the seeded fbapi, and fbapi is not added a second time.
            Assert.True(Run(new SetupFacebookLoginAuthenticationiOS { InfoPList = plist, AppId = "12345", ClientToken = "ct", AppName = "Demo" }));

            var dict = Read();
            var urlType = (NSDictionary)((NSArray)dict["CFBundleURLTypes"]).Single();
            Assert.Equal(new[] { "fb12345" }, Strings(urlType["CFBundleURLSchemes"]));
            Assert.Equal("12345", dict["FacebookAppID"].ToString());
            Assert.Equal("ct", dict["FacebookClientToken"].ToString());
            Assert.Equal("Demo", dict["FacebookDisplayName"].ToString());
            Assert.Equal(new[] { "fbapi", "fb-messenger-share-api" }, Strings(dict["LSApplicationQueriesSchemes"]));
        }

        [Fact]
        public void VKLogin_RegistersUrlTypeAndId()
        {
            // Adds a URL type whose name and scheme are "vk" plus AppId, with role Editor, and
            // appends three VK query schemes after the seeded entry.
            Assert.True(Run(new SetupVKLoginAuthenticationiOS { InfoPList = plist, AppId = "777" }));

            var dict = Read();
            var urlType = (NSDictionary)((NSArray)dict["CFBundleURLTypes"]).Single();
            Assert.Equal("vk777", urlType["CFBundleURLName"].ToString());
            Assert.Equal("Editor", urlType["CFBundleTypeRole"].ToString());
            Assert.Equal(new[] { "vk777" }, Strings(urlType["CFBundleURLSchemes"]));
            Assert.Equal("777", dict["VKAppID"].ToString());
            Assert.Equal(new[] { "fbapi", "vk", "vk-share", "vkauthorize" }, Strings(dict["LSApplicationQueriesSchemes"]));
        }

        [Fact]
        public void VKLogin_RenamesExistingUrlTypeWithVkIconFirst()
        {
            // An existing URL type whose first key is CFBundleURLIconFile set to vk-icon and whose
            // name is vk111.
            File.WriteAllText(plist, "<plist version=\"1.0\"><dict><key>CFBundleURLTypes</key><array><dict>" +
                "<key>CFBundleURLIconFile</key><string>vk-icon</string><key>CFBundleURLName</key><string>vk111</string>" +
                "</dict></array></dict></plist>");

            Assert.True(Run(new SetupVKLoginAuthenticationiOS { InfoPList = plist, AppId = "777" }), string.Join("\n", Engine.Errors));

            // That entry is reused and renamed to the new id; no second URL type is added.
            var urlType = (NSDictionary)((NSArray)Read()["CFBundleURLTypes"]).Single();
            Assert.Equal("vk777", urlType["CFBundleURLName"].ToString());
            Assert.Equal(new[] { "vk777" }, Strings(urlType["CFBundleURLSchemes"]));
        }

        [Fact]
        public void FacebookAndVKLogin_RepeatedRunsAddNoDuplicates()
        {
            // Runs Facebook, then VK, then Facebook again, so the Facebook task also runs over a
            // plist that already carries VK entries.
            void RunAll()
            {
                Assert.True(Run(new SetupFacebookLoginAuthenticationiOS { InfoPList = plist, AppId = "12345", ClientToken = "ct", AppName = "Demo" }));
                Assert.True(Run(new SetupVKLoginAuthenticationiOS { InfoPList = plist, AppId = "777" }));
                Assert.True(Run(new SetupFacebookLoginAuthenticationiOS { InfoPList = plist, AppId = "12345", ClientToken = "ct", AppName = "Demo" }));
            }

            RunAll();
            var once = File.ReadAllText(plist);
            var dict = Read();
            // Each scheme appears once, Facebook's before VK's, and the URL types keep the order
            // of the first runs.
            Assert.Equal(new[] { "fbapi", "fb-messenger-share-api", "vk", "vk-share", "vkauthorize" }, Strings(dict["LSApplicationQueriesSchemes"]));
            var urlTypes = ((NSArray)dict["CFBundleURLTypes"]).Cast<NSDictionary>().ToArray();
            Assert.Equal(new[] { "fb12345" }, Strings(urlTypes[0]["CFBundleURLSchemes"]));
            Assert.Equal(new[] { "vk777" }, Strings(urlTypes[1]["CFBundleURLSchemes"]));

            // A second full round must reproduce the file exactly.
            RunAll();
            Assert.Equal(once, File.ReadAllText(plist));
        }

        [Theory]
        [InlineData("1", "Light")]
        [InlineData("2", "Dark")]
        [InlineData("3", "SystemDefault")]
        public void Themes_WritesNamesAndPinsLightStyle(string kind, string expected)
        {
            // DefaultThemeKind "1", "2" and "3" map to Light, Dark and SystemDefault. With
            // EnabledDarkTheme left false, the seeded Dark style is replaced by Light.
            Assert.True(Run(new SetupThemesiOS { InfoPList = plist, LightThemeName = "L", DarkThemeName = "D", DefaultThemeKind = kind }));

            var dict = Read();
            Assert.Equal(expected, dict["VALTADEXDefaultThemeKind"].ToString());
            Assert.Equal("L", dict["VALTADEXLightThemeName"].ToString());
            Assert.Equal("D", dict["VALTADEXDarkThemeName"].ToString());
            Assert.Equal("Light", dict["UIUserInterfaceStyle"].ToString());
        }

        [Fact]
        public void Themes_EnabledDarkThemeRemovesInterfaceStyle()
        {
            // With dark theme enabled, the interface style key is removed and the support flag is
            // written as a boolean.
            Assert.True(Run(new SetupThemesiOS { InfoPList = plist, EnabledDarkTheme = true }));

            var dict = Read();
            Assert.False(dict.ContainsKey("UIUserInterfaceStyle"));
            Assert.True(((NSNumber)dict["VALTADEXIsDarkThemeSupported"]).ToBool());

            // Running again with the flag off stores false rather than removing the key.
            Assert.True(Run(new SetupThemesiOS { InfoPList = plist, EnabledDarkTheme = false }));
            Assert.False(((NSNumber)Read()["VALTADEXIsDarkThemeSupported"]).ToBool());
        }

        [Fact]
        public void YandexMapsTileProvider_WritesKeyOnlyWhenGiven()
        {
            // Without APIKey the file must stay exactly as seeded.
            Assert.True(Run(new SetupYandexMapsTileProvideriOS { InfoPList = plist }));
            Assert.Equal(InfoPList, File.ReadAllText(plist));

            Assert.True(Run(new SetupYandexMapsTileProvideriOS { InfoPList = plist, APIKey = "key" }));
            Assert.Equal("key", Read()["ru.valtadex.yandex.maps.tileprovider.API_KEY"].ToString());
        }
    }
}
