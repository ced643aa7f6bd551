using System;
using System.Collections.Generic;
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

namespace BraroTec.Tests
{
    public class StartPageTests
    {


        static void StartServices()
        {
            Forms.Init();
            Headless.Answers.Clear();
            PlatformDependant.ApplicationTitle = "QuoVadis X Mobile";
            PlatformDependant.FileSuffix = "garrarel";
            PlatformDependant.BackcolorHex = "888E82";
            PlatformDependant.Readme = "readme_garrarel_a3.txt";
            App.Settings = new DictSettings();
            App.HelperOS = Platform.Create<IHelperOS>(("AssemblyVersions", "BraroTec 1.0"), ("StorageInfo", "Free: 1000 MB"), ("AlternateStorageRoot", ""), ("GetFileList", new string[0]));
            App.AllMyData = Platform.Create<IAllDatatabases>(("RootFolder", "/data"));
        }

        /// <summary>The start as the head runs it: the app with the tile page on screen.</summary>
        static App StartApp()
        {
            StartServices();
            return new App(App.AllMyData, App.Settings, App.HelperOS, null, null);
        }

        static IEnumerable<Element> All(Element root) =>
            new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(All));

        static async Task WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
                await Task.Delay(10);
            Assert.True(condition());
        }

        [Fact]
        public Task Settings_NewDistanceUnits_AreStoredAndFormatDistances() => Headless.Run(async () =>
        {
            StartServices();
            Units.Init(App.Settings.Units);
            var page = new MainSettingsPage();
            var picker = All(page).OfType<Picker>().Single(p => p.Items.Contains(nameof(Units.eUnits.yard_mile)));

            picker.SelectedIndex = picker.Items.IndexOf(nameof(Units.eUnits.yard_mile));

            Assert.Equal(Units.eUnits.yard_mile, App.Settings.Units);
            Assert.Equal("1.00 mi", Units.ToStringDist(1609.344));
        });

        [Fact]
        public Task HelpTile_Wiki_OpensTheManualInTheCurrentLanguage() => Headless.Run(async () =>
        {
            var app = StartApp();
            var help = All(app.MainPage).OfType<Button>().Single(b => b.Text == AppResources.HelpPageTitle);
            Headless.Answers.Enqueue("Wiki");

            ((IButtonController)help).SendClicked();

            await WaitFor(() => Headless.OpenedUrls.Any(u => u.Contains("id=" + AppResources.ResourceLanguage + ":start")));
        });

        [Fact]
        public Task MenuInfo_ShowsReadmeWithTitleAndVersions() => Headless.Run(async () =>
        {
            var app = StartApp();
            var start = ((NavigationPage)app.MainPage).CurrentPage;
            int shown = Headless.Dialogs.Count;
            Headless.Answers.Enqueue("Info");

            ((IMenuItemController)start.ToolbarItems.Single()).Activate();

            await WaitFor(() => Headless.Dialogs.Skip(shown).Any(d => d.Title == "Info"));
            var info = Headless.Dialogs.Skip(shown).Last(d => d.Title == "Info").Message;
            Assert.StartsWith("BraroTec 1.0", info);
            Assert.Contains("QuoVadis X Mobile\n", info.Replace("\r", ""));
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
                return ((NavigationPage)flyout.Detail).CurrentPage;
            }

            Assert.IsType<Maps.MapPage>(((NavigationPage)flyout.Detail).CurrentPage);
            Assert.IsType<MainSettingsPage>(Open(AppResources.MainSettingsPageTitle));
            Assert.IsType<Db.NewImportPage>(Open(AppResources.Import));
            Assert.IsType<License.HelpPage>(Open(AppResources.HelpPageTitle));
            Assert.IsType<Maps.MapPage>(Open(AppResources.MapPageTitle));
            Assert.Equal(PageIds.MapPage, flyout.CurrentPageId);
        });

        [Fact]
        public Task TaskSlider_ShowsItsTabsAndOpensTheLastOne() => Headless.Run(async () =>
        {
            StartServices();
            App.Settings.LastBottomMenu = "Dashboard";
            var slider = new Tasks.TaskSlider();

            Assert.True(slider.ToggleShowOrHide());

            var tabs = All(All(slider).OfType<TabControl>().First()).OfType<ImageButtonEx>().ToList();
            Assert.Equal(8, tabs.Count);
            Assert.Equal(new[] { 7 }, tabs.Select((t, i) => t.Selected ? i : -1).Where(i => i >= 0));
        });
    }
}
