using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Locations;
using Android.Views;
using BraroTec.Db;
using BraroTec.Find;
using BraroTec.GPS;
using BraroTec.Live;
using BraroTec.Maps;
using LanmeTra.Helper;
using LanmeTra.Db;
using LanraVia;
using LanraVia.Db.DefaultDbs;
using LanraVia.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static BraroTec.Tests.Screen;

namespace BraroTec.Tests
{
    /// <summary>
    /// The Android head over a temp data folder: its start as the host stand-in plays Android, and its
    /// databases (AllMyData) as App.InitQVM opens them.
    /// </summary>
    public class AndroidHeadTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit makes one instance per test, so no two tests share
        /// database files; Dispose deletes the folder recursively.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "androidhead-" + Guid.NewGuid().ToString("N"));
        AllMyData _data;

        // What the start sets for the whole process, put back after each test.
        readonly string _dataSetting = Environment.GetEnvironmentVariable(Android.Content.Context.DataFolderVariable);
        /// <summary>
        /// Captured so the Back test can replace the kill hook and Dispose can restore it.
        /// </summary>
        readonly Action _killed = Android.OS.Process.Killed;
        /// <summary>
        /// Snapshots every static property of these three types that is public, readable and has a
        /// public setter, with its value at construction; Dispose sets each one back in the same
        /// order.
        /// </summary>
        readonly List<(PropertyInfo, object)> _statics = new[] { typeof(App), typeof(LanmeTra.App), typeof(PlatformDependant) }
            .SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.Static))
            .Where(p => p.CanRead && p.SetMethod?.IsPublic == true).Select(p => (p, p.GetValue(null))).ToList();

        /// <summary>Android starts the app as the host stand-in does; its UI loads once the GPS service is bound.</summary>
        async Task<LanmeTra.App> Start()
        {
            // The started app reads its data folder from this variable, so its databases land in
            // this test's folder.
            Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, _folder);
            // The started activity is itself the LanmeTra.App that Start returns.
            var activity = AndroidHost.Program.StartActivity();
            // Until polls until the value is non-null; LoadedApplication is set only when the
            // activity calls LoadApplication.
            await Until(() => activity.LoadedApplication);
            return activity;
        }

        /// <summary>The single pages the tiles open, made anew (another test's pages hang on its screen and data).</summary>
        static void NewPages()
        {
            // Each page type keeps its single instance in a private static _instance field;
            // nulling it makes the next tile click build a fresh page.
            foreach (var page in new[] { typeof(MapPage), typeof(FindPage), typeof(DatabasePage), typeof(LivePage), typeof(GpsPage) })
                page.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>
        /// active names the database file to make active, as passed to AllMyData.
        /// </summary>
        AllMyData Open(string active = "")
        {
            // Only one AllMyData stays open: the previous one is disposed before the same folder
            // is opened again, as TheDatabaseActiveLastIsActiveAgainAtTheNextStart does.
            _data?.Dispose();
            return _data = new AllMyData(_folder, string.Empty, active);
        }

        public void Dispose()
        {
            // Disposed before the folder is deleted so no open connection still holds its files.
            _data?.Dispose();
            Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, _dataSetting);
            Android.OS.Process.Killed = _killed;
            foreach (var (property, value) in _statics)
                property.SetValue(null, value);
            MyHttpClient.InitNative(null);
            HelperWeb.InitNetStuff(null);
            Headless.Answers.Clear();
            NewPages();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public Task Start_LoadsTheAppWithTheStartPageShowingDatabaseAndStatus() => Headless.Run(async () =>
        {
            var activity = await Start();

            // The main page is a NavigationPage, and its current page is the start page.
            var start = ((NavigationPage)activity.LoadedApplication.MainPage).CurrentPage;
            Assert.IsType<App>(activity.LoadedApplication);
            Assert.IsType<MainPage>(start);
            // Three labels in order: two parts joined by " - ", the active database's name, and an
            // off text followed by " 1 min".
            var expected = new[] { AppResources.TextOn + " - " + AppResources.TextOn, "MyData", AppResources.TextOff + " 1 min" };
            List<string> Labels() => ((Layout<Xamarin.Forms.View>)((ContentPage)start).Content).Children.OfType<Label>().Select(l => l.Text).ToList();
            // Labels() is read again on each poll, because the status text is set only after the
            // start.
            await Until(() => Labels().SequenceEqual(expected)); // the status comes in after the start
            Assert.True(App.GpsListener.GpsActive);
            Assert.NotNull(((Android.App.Service)App.GpsListener).ForegroundNotification);
            // Ending the activity lets the posted work run out, so that Headless.Run's loop can
            // finish.
            activity.PerformFinish();
        });

        [Fact]
        public Task StartPageTiles_OpenTheMap_Find_TheDatabases_AndLive() => Headless.Run(async () =>
        {
            NewPages();
            var activity = await Start();
            var nav = (NavigationPage)activity.LoadedApplication.MainPage;
            // Clicks a tile, waits for the page it pushes, then pops back so the next tile is
            // clicked from the root page.
            async Task<Page> Open(string tile)
            {
                ((IButtonController)All(nav.RootPage).OfType<Button>().Single(b => b.Text == tile)).SendClicked();
                // A count of two means the root plus the one pushed page; null until then keeps
                // Until waiting.
                var page = await Until(() => nav.Navigation.NavigationStack.Count == 2 ? nav.CurrentPage : null);
                await nav.PopAsync();
                return page;
            }

            Assert.IsType<MapPage>(await Open(AppResources.MapPageTitle));
            Assert.IsType<FindPage>(await Open(AppResources.TextFind));
            Assert.IsType<DatabasePage>(await Open(AppResources.DatabaseText));
            Assert.IsType<LivePage>(await Open(AppResources.LivePageTitle));
            activity.PerformFinish();
        });

        [Fact]
        public Task GpsService_HandsOnTheDevicesFixesAndNmea_UntilTheAppEnds() => Headless.Run(async () =>
        {
            var activity = await Start();
            var gps = App.GpsListener;
            string nmea = null;
            gps.RequestNmea(true, s => nmea = s);

            // The assertions follow without an await, so the fix and its NMEA sentence reach the
            // listener before DeliverFix returns.
            LocationManager.Device.DeliverFix(47.5, 8.25, 410);

            var fix = gps.MyLocation.Location;
            Assert.Equal((47.5, 8.25, 410.0), (fix.Latitude, fix.Longitude, fix.Altitude));
            Assert.StartsWith("$GPGGA", nmea);
            gps.RequestNmea(false, null);
            activity.PerformFinish();
            // Finishing the activity stops GPS, and a later fix is no longer taken: the latitude
            // stays 47.5 from the first fix.
            Assert.False(gps.GpsActive);
            LocationManager.Device.DeliverFix(48.5, 9.25);
            Assert.Equal(47.5, gps.MyLocation.Location.Latitude);
        });

        [Fact]
        public Task GpsPage_ListsTheSatellitesUsedInTheDevicesFix() => Headless.Run(async () =>
        {
            NewPages();
            var activity = await Start();
            var nav = (NavigationPage)activity.LoadedApplication.MainPage;
            ((IButtonController)All(nav.RootPage).OfType<Button>().Single(b => b.Text == "GPS")).SendClicked();
            var page = await Until(() => nav.CurrentPage as GpsPage);

            // Five satellites here, so the label has six lines: the heading plus one row per
            // satellite.
            LocationManager.Device.DeliverFix(47.5, 8.25, 410, 5);

            // the heading and one row for each satellite
            await Until(() => All(page).OfType<Label>().Any(l => l.Text != null && l.Text.StartsWith("Prn") && l.Text.Trim().Split('\n').Length == 6));
            activity.PerformFinish();
        });

        [Fact]
        public Task MapPage_KeepsTheScreenOnAndHidesTheStatusBarAsSet_UntilItIsLeft() => Headless.Run(async () =>
        {
            NewPages();
            var activity = await Start();
            // Set before the map opens, so entering the map adds Fullscreen to KeepScreenOn.
            App.Settings.StatusBarVisible = false;
            var nav = (NavigationPage)activity.LoadedApplication.MainPage;
            ((IButtonController)All(nav.RootPage).OfType<Button>().Single(b => b.Text == AppResources.MapPageTitle)).SendClicked();

            // An exact comparison, so both flags must be set and no others.
            await Until(() => activity.Window.Attributes.Flags == (WindowManagerFlags.KeepScreenOn | WindowManagerFlags.Fullscreen));
            await nav.PopAsync();
            // Leaving the map clears both flags back to zero.
            await Until(() => activity.Window.Attributes.Flags == 0);
            activity.PerformFinish();
        });

        [Fact]
        public Task Crash_RecordsItsTextAndClosesGpsAndDatabases() => Headless.Run(async () =>
        {
            var activity = await Start();
            var data = App.AllMyData;

            // The handler is a private instance method, invoked through reflection with a null
            // sender and an IOException.
            typeof(LanmeTra.App).GetMethod("HandleUnhandledException", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(activity, new object[] { null, new UnhandledExceptionEventArgs(new IOException("disk gone"), true) });

            // The recorded text is the exception's type name, ": " and its message.
            Assert.Equal("IOException: disk gone", GarviVel.Report.CrashReport.CrashMessage);
            Assert.False(App.GpsListener.GpsActive);
            // A null connection handle on every database means each one was closed.
            Assert.All(data.AllDBs, db => Assert.Null(db.GetConenction().Handle));
        });

        [Fact]
        public async Task CameraAnswer_EndsTheWaitingPhotoRequest()
        {
            // Constructed directly and never started, so no main loop is needed and the test
            // awaits plainly.
            var activity = new LanmeTra.App();
            var photo = Path.Combine(Directory.CreateDirectory(_folder).FullName, "photo.jpg");
            var cancelled = CameraTakePic.TakePic(activity, photo);
            // A Canceled result with the camera's request code ends the first wait with false.
            activity.PerformActivityResult(CameraTakePic.RequestCode, Android.App.Result.Canceled, null);
            var taken = CameraTakePic.TakePic(activity, photo);

            // A result with any other request code leaves the second request waiting.
            activity.PerformActivityResult(99, Android.App.Result.Ok, null);
            Assert.False(taken.IsCompleted);
            activity.PerformActivityResult(CameraTakePic.RequestCode, Android.App.Result.Ok, null);

            Assert.False(await cancelled);
            Assert.True(await taken);
        }

        [Fact]
        public Task Back_AsksToCloseAndClosingDisposesTheDatabases() => Headless.Run(async () =>
        {
            var activity = await Start();
            var data = App.AllMyData;
            // A fresh start has no flyout page (another test may have left one).
            typeof(MainPageMasterDetail).GetProperty(nameof(MainPageMasterDetail.Instance)).SetValue(null, null);
            bool killed = false;
            Android.OS.Process.Killed = () => killed = true;
            // ShowDialog takes queued answers first, so the close question is answered Yes without
            // an OnDialog handler.
            Headless.Answers.Enqueue(AppResources.DialogYes);

            activity.OnBackPressed();

            // Waits for the replaced kill hook; the last dialog shown must be the close question.
            await Until(() => killed);
            Assert.Equal(AppResources.MessageCloseQvm, Headless.Dialogs.Last().Message);
            Assert.All(data.AllDBs, db => Assert.Null(db.GetConenction().Handle));
        });

        [Fact]
        public void FirstStartCreatesTheStandardDatabasesAndActivatesMyData()
        {
            // Even with GpsOnlineLogs' file named as active, a first start makes MyData the active
            // database.
            var data = Open(StandardDb.FileName(DbType.GpsOnlineLogs));

            // AllDBsNames gives lower-case names, sorted here before they are compared.
            Assert.Equal(new[] { "gpsonlinelogs", "mydata", "onlinemapsandpois", "sharedlocations" }, data.AllDBsNames().OrderBy(n => n));
            Assert.Equal("MyData", data.ActiveDb.Name);
            Assert.Equal("GpsOnlineLogs", data.GpsOnlineLogs.Name);
            Assert.True(File.Exists(Path.Combine(data.RootFolderDbs, "SharedLocations" + StandardDb.Extension)));
        }

        [Fact]
        public void TheDatabaseActiveLastIsActiveAgainAtTheNextStart()
        {
            // The first open creates Trip; the second names Trip's file as active, as a later
            // start would.
            Open().CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));

            var data = Open("Trip" + StandardDb.Extension);

            Assert.Equal("Trip", data.ActiveDb.Name);
        }

        [Fact]
        public void RenameMovesTheFileAndKeepsTheActiveDatabase()
        {
            var data = Open();
            var renamed = data.RenameDb(data.ActiveDb, "Holidays");

            Assert.Same(renamed, data.ActiveDb);
            Assert.True(File.Exists(Path.Combine(data.RootFolderDbs, "Holidays" + StandardDb.Extension)));
            Assert.DoesNotContain("mydata", data.AllDBsNames());
            // Renaming to the name of an existing standard database is refused with null.
            Assert.Null(data.RenameDb(renamed, "GpsOnlineLogs"));
        }

        [Fact]
        public void DeleteRemovesTheFileButNotTheActiveDatabase()
        {
            var data = Open();
            var trip = data.CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));

            Assert.True(data.Delete(trip));
            Assert.False(File.Exists(trip.Path));
            Assert.DoesNotContain("trip", data.AllDBsNames());
            // Deleting the active database is refused with false.
            Assert.False(data.Delete(data.ActiveDb));
        }

        [Fact]
        public void ImportOpensADatabaseFileAndRefusesOtherFiles()
        {
            var data = Open();
            var trip = data.CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));
            var file = Path.Combine(_folder, "Trip copy" + StandardDb.Extension);
            // Trip is disposed before its file is copied, so the copy is made while no connection
            // is open on it.
            trip.Dispose();
            File.Copy(trip.Path, file);
            var text = Path.Combine(_folder, "notes" + StandardDb.Extension);
            File.WriteAllText(text, "no database");

            // The copy goes into the databases folder first; the imported database is named after
            // the file, without its extension.
            Assert.Equal("Trip copy", data.Import(data.CopyFile(file, data.RootFolderDbs, true, true)).Name);
            // A plain text file with the database extension is refused with null and is not
            // listed.
            Assert.Null(data.Import(text));
            Assert.DoesNotContain("notes", data.AllDBsNames());
        }
    }
}
