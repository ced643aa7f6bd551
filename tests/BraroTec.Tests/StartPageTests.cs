/*
 * Drives the app's start page, settings page, help tile, info menu, flyout and task slider on the
 * headless main thread, each test wrapped in Headless.Run. The tests share static state:
 * App.Settings, App.HelperOS, App.AllMyData, PlatformDependant and Headless.Answers. StartServices
 * resets all of these before a page is built, with Platform proxies answering fixed values. Where
 * an action asks for a choice, an answer is queued in Headless.Answers before the tap or menu
 * activation. Outcomes that arrive asynchronously are awaited with Until. The settings test swaps
 * the data folder variable and the head's settings, and restores both in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.Threading;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;

namespace BraroTec.Tests
{
    public class StartPageTests
    {

        /// <summary>
        /// Forms.Init runs first so that pages can be built. Answers is cleared so that an answer
        /// left over from an earlier test is not taken by this one.
        /// </summary>
        static void StartServices()
        {
            Forms.Init();
            Headless.Answers.Clear();
            PlatformDependant.ApplicationTitle = "Test Title";
            PlatformDependant.FileSuffix = "garrarel";
            PlatformDependant.BackcolorHex = "888E82";
            PlatformDependant.Readme = "readme_garrarel_a3.txt";
            App.Settings = new DictSettings();
            // A member named here answers its value, whether it is read as a property or called as
            // a method, such as GetFileList returning the empty array. Every other member returns
            // its default: null, 0 or false.
            App.HelperOS = Platform.Create<IHelperOS>(("AssemblyVersions", "BraroTec 1.0"), ("StorageInfo", "Free: 1000 MB"), ("AlternateStorageRoot", ""), ("GetFileList", new string[0]));
            App.AllMyData = Platform.Create<IAllDatatabases>(("RootFolder", "/data"));
        }

        /// <summary>The start as the head runs it: the app with the tile page on screen.</summary>
        static App StartApp()
        {
            StartServices();
            // The App is built from the services StartServices has just placed in the statics.
            return new App(App.AllMyData, App.Settings, App.HelperOS, null, null);
        }

        [Fact]
        public Task Settings_NewDistanceUnits_AreStoredAndFormatDistances() => Headless.Run(async () =>
        {
            StartServices();
            // Units is initialised from the stored setting before the page is built, so the picker
            // and the formatting start from the same units.
            Units.Init(App.Settings.Units);
            var page = new MainSettingsPage();
            // The picker is found by an item it lists, not by its position. Single throws if no
            // picker, or more than one, lists yard_mile.
            var picker = All(page).OfType<Picker>().Single(p => p.Items.Contains(nameof(Units.eUnits.yard_mile)));

            // Setting SelectedIndex fires the page's handler just as a user's pick would.
            picker.SelectedIndex = picker.Items.IndexOf(nameof(Units.eUnits.yard_mile));

            Assert.Equal(Units.eUnits.yard_mile, App.Settings.Units);
            // 1609.344 m is one statute mile, which formats with two decimals as "1.00 mi".
            Assert.Equal("1.00 mi", Units.ToStringDist(1609.344));
        });

        [Fact]
        public Task Settings_ChoicesAreStoredAndReachWhatUsesThem() => Headless.Run(async () =>
        {
            StartServices();
            // A fresh folder per run keeps runs apart, and the finally block deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "settings_" + Guid.NewGuid().ToString("N"));
            var sd = Path.Combine(folder, "sd");
            // The old variable and the old head settings are kept here so that finally can put
            // them back.
            var (datasetting, headsettings) = (Environment.GetEnvironmentVariable(Android.Content.Context.DataFolderVariable), LanmeTra.App.Settings);
            Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, folder);
            // the head's settings and data folders, as App.InitQVM opens them
            App.Settings = LanmeTra.App.Settings = new LanmeTra.AppSettings(new Android.Content.Context());
            var data = new LanmeTra.Db.AllMyData(folder, sd, null);
            App.AllMyData = data;
            App.HelperOS = Platform.Create<IHelperOS>(("AlternateStorageRoot", sd));
            var nav = (NavigationPage)new App(App.AllMyData, App.Settings, App.HelperOS, null, null).MainPage;
            // The queued title answers the choice that the single toolbar item shows, which leads
            // to the settings page.
            Headless.Answers.Enqueue(AppResources.MainSettingsPageTitle);
            ((IMenuItemController)nav.CurrentPage.ToolbarItems.Single()).Activate();
            // Navigation completes asynchronously, so the test polls instead of reading
            // CurrentPage at once.
            await Until(() => nav.CurrentPage is MainSettingsPage);
            var page = nav.CurrentPage;
            void Pick(string item) { var p = All(page).OfType<Picker>().Single(x => x.Items.Contains(item)); p.SelectedIndex = p.Items.IndexOf(item); }
            void Tap(Element root, string text) => ((IButtonController)All(root).OfType<Button>().First(b => b.Text == text)).SendClicked();
            // Taps the button and waits until exactly one modal page is open. It then returns that
            // page's entries in tree order, which the callers index as user then password.
            async Task<List<Entry>> Dialog(string button)
            {
                Tap(page, button);
                await Until(() => nav.Navigation.ModalStack.Count == 1);
                return All(nav.Navigation.ModalStack[0]).OfType<Entry>().ToList();
            }
            try
            {
                Pick(nameof(Units.eCoordinatesystem.CSWGS84dg));
                Assert.Equal(Units.eCoordinatesystem.CSWGS84dg, App.Settings.Coordinatesystem);
                // The decimal-degree system prints five decimals with the hemisphere first: 52.52
                // becomes "N 52.52000°".
                Assert.Equal("N 52.52000° E 13.40500°", Units.ToStringCoo(new Coordinate(52.52, 13.405)));

                // full resolution: the GPS log takes a fix 20 m on (medium would not)
                Pick(AppResources.TracklogResolutionFull);
                App.Settings.GpsActive = App.Settings.TracklogActive = true;
                // GPS and track log are both on, so each Location set here is offered to
                // data.GpsOnlineLogs.
                var gps = new CurrentLocation(App.Settings) { Viewmodel = data.GpsOnlineLogs, Status = CurrentLocation.eStatus.Ok };
                gps.Location = new Coordinate(-33.9, 18.4);
                // The second fix lies 20 m due east of the first (course 90). A count of 2 means
                // that both fixes were logged.
                gps.Location = Calculations.CalcPointDistCourse(gps.Location, 20, 90);
                Assert.Equal(2, data.GpsOnlineLogs.GetTrackPoints(data.GpsOnlineLogs.GetOnlineTrack(App.Settings.ShareMyID, false)).Count);

                // map export key: a new random key is offered and kept, the one entered replaces it
                var key = (await Dialog(AppResources.QvKeyMapexport)).Single();
                // Opening the dialog has already stored an eight-character key, and the entry
                // shows that same key.
                Assert.Equal(8, App.Settings.QmzKey.Length);
                Assert.Equal(App.Settings.QmzKey, key.Text);
                key.Text = "mapkey42";
                Tap(nav.Navigation.ModalStack[0], AppResources.DialogOk);
                await Until(() => nav.Navigation.ModalStack.Count == 0 && App.Settings.QmzKey == "mapkey42");

                // easyROUTES: user and password are kept together and offered again
                var login = await Dialog("easyROUTES-Portal");
                login[0].Text = "anna";
                login[1].Text = "secret";
                Tap(nav.Navigation.ModalStack[0], AppResources.DialogOk);
                // User and password are stored as one setting, joined by a tab.
                await Until(() => nav.Navigation.ModalStack.Count == 0 && App.Settings.FindEasyroutesAbos == "anna\tsecret");
                // Reopening the dialog offers both values back in the entries.
                Assert.Equal(new[] { "anna", "secret" }, (await Dialog("easyROUTES-Portal")).Select(e => e.Text));
                Tap(nav.Navigation.ModalStack[0], AppResources.DialogCancel);
                await Until(() => nav.Navigation.ModalStack.Count == 0);

                // numbered waypoint names: next number and format show and name the next waypoint
                Pick(AppResources.ParamNumber);
                var rows = All(page).OfType<Entry>().ToList();
                // Number mode stores 1 and makes the first entry's row visible.
                Assert.True(App.Settings.MobNameMode == 1 && ((View)rows[0].Parent).IsVisible);
                rows[0].Text = "7";
                rows[1].Text = "WP000";
                // Next number 7 with format WP000 yields WP007.
                Assert.Equal("WP007", HelperX.NewWpName(App.Settings.MobNameNextNumber, App.Settings.MobNameFormat));

                // downloads go to the SD card only once it is chosen
                Assert.DoesNotContain(sd, data.DownloadDir);
                Tap(page, AppResources.AndroidSdcard3);
                Assert.True(App.Settings.AndroidUseExternalForDownloads);
                Assert.Equal(Path.Combine(sd, "Download"), data.DownloadDir);
            }
            finally
            {
                // The coordinate system is reset because the pick at the start of this test
                // changed it.
                Coordinatesystems.Init(Units.eCoordinatesystem.CSWGS84dgm);
                // The database is disposed before its folder is deleted.
                data.Dispose();
                Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, datasetting);
                LanmeTra.App.Settings = headsettings;
                Directory.Delete(folder, true);
            }
        });

        [Fact]
        public Task HelpTile_Wiki_OpensTheManualInTheCurrentLanguage() => Headless.Run(async () =>
        {
            var app = StartApp();
            var help = All(app.MainPage).OfType<Button>().Single(b => b.Text == AppResources.HelpPageTitle);
            // "Wiki" answers the choice that the help tile offers.
            Headless.Answers.Enqueue("Wiki");

            ((IButtonController)help).SendClicked();

            // The manual URL carries the current resource language in its id.
            await Until(() => Headless.OpenedUrls.Any(u => u.Contains("id=" + AppResources.ResourceLanguage + ":start")));
        });

        [Fact]
        public Task MenuInfo_ShowsReadmeWithTitleAndVersions() => Headless.Run(async () =>
        {
            var app = StartApp();
            var start = ((NavigationPage)app.MainPage).CurrentPage;
            // Dialogs shown before this point are skipped, so only the info dialog from this
            // activation counts.
            int shown = Headless.Dialogs.Count;
            Headless.Answers.Enqueue("Info");

            ((IMenuItemController)start.ToolbarItems.Single()).Activate();

            await Until(() => Headless.Dialogs.Skip(shown).Any(d => d.Title == "Info"));
            var info = Headless.Dialogs.Skip(shown).Last(d => d.Title == "Info").Message;
            // The message begins with the proxy's AssemblyVersions value and ends with its
            // StorageInfo value.
            Assert.StartsWith("BraroTec 1.0", info);
            // Carriage returns are removed so the check holds for either line ending.
            Assert.Contains("Test Title\n", info.Replace("\r", ""));
            Assert.Contains("GPS maps and navigation", info);
            Assert.EndsWith("Free: 1000 MB", info);
        });

        [Fact]
        public Task Flyout_MenuEntriesOpenTheirPages() => Headless.Run(async () =>
        {
            StartServices();
            var flyout = new MainPageMasterDetail();
            var entries = All(flyout.Flyout).OfType<LabelButtonEx>().ToList();
            Page Open(string text)
            {
                ((IButtonController)entries.Single(b => b.Text == text)).SendClicked();
                // Each entry replaces the page shown in Detail, so Open returns what that entry
                // opened.
                return ((NavigationPage)flyout.Detail).CurrentPage;
            }

            Assert.IsType<Maps.MapPage>(((NavigationPage)flyout.Detail).CurrentPage);
            Assert.IsType<MainSettingsPage>(Open(AppResources.MainSettingsPageTitle));
            Assert.IsType<Db.NewImportPage>(Open(AppResources.Import));
            Assert.IsType<License.HelpPage>(Open(AppResources.HelpPageTitle));
            Assert.IsType<Maps.MapPage>(Open(AppResources.MapPageTitle));
            // After the last entry, the flyout's current id follows it back to the map.
            Assert.Equal(PageIds.MapPage, flyout.CurrentPageId);
        });

        [Fact]
        public Task TaskSlider_ShowsItsTabsAndOpensTheLastOne() => Headless.Run(async () =>
        {
            StartServices();
            // The last tab is stored before the slider is built, so the slider can read it.
            App.Settings.LastBottomMenu = "Dashboard";
            var slider = new Tasks.TaskSlider();

            // True means the slider is now shown.
            Assert.True(slider.ToggleShowOrHide());

            var tabs = All(All(slider).OfType<TabControl>().First()).OfType<ImageButtonEx>().ToList();
            Assert.Equal(8, tabs.Count);
            // Of the eight tabs, only index 7 (the last one) is selected.
            Assert.Equal(new[] { 7 }, tabs.Select((t, i) => t.Selected ? i : -1).Where(i => i >= 0));
        });
    }
}
