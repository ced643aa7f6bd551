/*
 * Drives the find page headless through its UI. Each test resets the App statics in the
 * constructor, opens FindPage inside a NavigationPage as the application's main page and picks a
 * tab. It then fills the tab's first Entry, clicks its Find button and polls the first ListView
 * until hits appear. As the tests use them, tab 0 searches addresses, tab 1 the active database,
 * tab 2 online servers and tab 3 lists packages. App.Settings, App.AllMyData and the map page's
 * static instance live for the whole process, so each test starts by overwriting them, and Dispose
 * closes the databases before it deletes the temp folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraroTec.Find;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Packages;
using LanraVia.Portal;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Tests
{
    /// <summary>
    /// The find screen as the start page opens it (FindPage with its tabs), searching the web services stand-in.
    /// </summary>
    [Collection("WebServices")]
    public class FindScreenTests : IDisposable
    {
        /// <summary>
        /// Cursor position for the address and database tests, about 250 m from the waypoint Inn A
        /// at (50.1, 8.77), about 11 km from Inn B at (50.2, 8.77) and far outside the 50 km radius
        /// from Inn C at (40, 0).
        /// </summary>
        static readonly Coordinate Offenbach = new Coordinate(50.1006, 8.7665);
        /// <summary>
        /// CreateTempSubdirectory gives each test instance a newly created, uniquely named folder,
        /// so no two tests open the same database files.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("findscreen").FullName;
        /// <summary>
        /// Kept besides App.AllMyData so tests can reach ActiveDb and the full AllDBs list without
        /// casting.
        /// </summary>
        readonly FolderData _data;

        public FindScreenTests()
        {
            // Xamarin.Forms must be initialised before any page or control in these tests is
            // constructed.
            Forms.Init();
            // Answers are consumed in queue order by the next dialogs, so leftovers from an
            // earlier test would answer this test's first dialog.
            Headless.Answers.Clear();
            // GPS off, so searches around my location have no position; a 50 km radius around
            // Offenbach; FindRegionFilter keeps its default unless a test sets it.
            App.Settings = new DictSettings { GpsActive = false, CursorLocation = Offenbach, FindRadiusMeter = 50000 };
            // FolderData creates the MyData database in the temp folder, and it becomes ActiveDb.
            App.AllMyData = _data = new FolderData(_folder);
            // The OS helper reports a connected device with 100000 MB free, for code that checks
            // connectivity or storage before searching or downloading.
            App.HelperOS = Platform.Create<IHelperOS>(("IsConnectedInternet", true), ("GetFreeStorageSpaceMB", 100000L));
            // The listener's MyLocation is built on App.Settings; the navigation test later sets
            // its Location and Status directly.
            App.GpsListener = Platform.Create<LanraVia.Gps.IGpsListener>(("MyLocation", new CurrentLocation(App.Settings)));
            // one map page per process, as in the app: a map page of another test belongs to its navigation
            typeof(Maps.MapPage).GetField("_instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
        }

        public void Dispose()
        {
            // The databases are closed first, because SQLite files that are still open can make
            // the recursive delete fail.
            _data.AllDBs.ForEach(db => db.Dispose());
            Directory.Delete(_folder, true);
        }

        /// <summary>The Find page on screen with the tab of the given index current.</summary>
        static Page OpenTab(int tab)
        {
            // A new FindPage for each call, so one test's selections and results never carry over
            // to another.
            var find = new FindPage();
            // A fresh Application with a NavigationPage gives the find page a navigation stack to
            // push the map, the editor and modal dialogs onto, and gives Top a stack to read.
            Application.Current = new Application { MainPage = new NavigationPage(find) };
            // The page is shown before the tab is switched, so the tab appears like one the user
            // selects.
            Headless.Show(Application.Current.MainPage);
            find.CurrentPage = find.Children[tab];
            // The tab's page is returned; its Parent is the FindPage, whose ToolbarItems the hit
            // actions use.
            return find.CurrentPage;
        }

        static void Search(Page tab, string text)
        {
            // The first Entry of every tab is its search text box.
            All(tab).OfType<Entry>().First().Text = text;
            // The button is matched by its localised caption. SendClicked raises Clicked and runs
            // any bound command, as a real tap does.
            Click(All(tab).OfType<Button>().First(b => b.Text == AppResources.TextFind));
        }

        /// <summary>
        /// The lambda yields null while the first ListView holds no IMarkEx and the list once it
        /// holds one, so the awaited result is the first non-empty hit list.
        /// </summary>
        static Task<List<IMarkEx>> Hits(Page tab) => Until(() => Items<IMarkEx>(All(tab).OfType<ListView>().First()) is var l && l.Count > 0 ? l : null);

        [Fact]
        public Task AddressSearchAroundCursorListsPlacesByDistance() => Headless.Run(async () =>
        {
            // With the radius around the cursor, hits are expected in order of their distance from
            // Offenbach.
            App.Settings.FindRegionFilter = eSearchRegion.RadiusAroundMapCursor;
            var tab = OpenTab(0);
            Search(tab, "am Main");

            var hits = await Hits(tab);
            // Offenbach comes first even though Frankfurt sorts before it by name, which shows the
            // order is by distance.
            Assert.Equal(new[] { "Offenbach am Main", "Frankfurt am Main" }, hits.Select(h => h.Mark.Name));
            // Asserts the order through the distances themselves, not only the names.
            Assert.True(hits[0].Vector.Distance < hits[1].Vector.Distance);
        });

        [Fact]
        public Task AddressSearchWorldwideSortsByName_AroundMeNeedsAFix() => Headless.Run(async () =>
        {
            var tab = OpenTab(0);
            Search(tab, "am Main");
            // With the default region, the same two places come back in name order, Frankfurt
            // before Offenbach.
            Assert.Equal(new[] { "Frankfurt am Main", "Offenbach am Main" }, (await Hits(tab)).Select(h => h.Mark.Name));

            // GPS stays off from the constructor, so a search around my location has no position
            // to start from.
            App.Settings.FindRegionFilter = eSearchRegion.RadiusAroundMyLocation;
            Search(tab, "am Main");
            // Instead of hits, the tab shows the no-GPS-position label.
            await Until(() => All(tab).OfType<Label>().Any(l => l.Text == AppResources.TextNoGpsPosition));
        });

        [Fact]
        public Task EmptyAddressSearchAsksForText() => Headless.Run(async () =>
        {
            var tab = OpenTab(0);
            // An empty address search must not run at all.
            Search(tab, "");

            // The tab asks for search text through the FindSpecFilter label.
            await Until(() => All(tab).OfType<Label>().Any(l => l.Text == AppResources.FindSpecFilter));
            // Nothing is bound to the list, so ItemsSource stays null rather than becoming an
            // empty list.
            Assert.Null(All(tab).OfType<ListView>().First().ItemsSource);
        });

        [Fact]
        public Task ChosenRadiusIsStored() => Headless.Run(async () =>
        {
            var tab = OpenTab(0);
            // The queued answer is the dialog's choice text for 5000 m, so it must be formatted
            // exactly as Units.ToStringDist formats that distance.
            Headless.Answers.Enqueue(Units.ToStringDist(5000));
            // This button is found by a literal caption, not a resource.
            Click(All(tab).OfType<Button>().First(b => b.Text == "Radius"));

            // The constructor set 50000, so reading 5000 here shows the choice was written back to
            // the settings.
            await Until(() => App.Settings.FindRadiusMeter == 5000);
        });

        [Fact]
        public Task DatabaseSearchFindsWaypointByName() => Headless.Run(async () =>
        {
            var db = _data.ActiveDb;
            foreach (var name in new[] { "Old oak", "Birch" })
                db.SaveMark(new Waypoint { Name = name, IdCat = db.NewItemCategorieId(eDatatypes.Waypoint) });
            var tab = OpenTab(1);
            // "oak" is part of "Old oak" but not of "Birch".
            Search(tab, "oak");

            // Single fails if the search also returned "Birch", or returned nothing.
            Assert.Equal("Old oak", (await Hits(tab)).Single().Mark.Name);
        });

        [Fact]
        public Task DatabaseSearchFiltersFavouritesDestinationsAndCursorRegion() => Headless.Run(async () =>
        {
            var db = _data.ActiveDb;
            db.SaveMark(new Waypoint { Name = "Inn A", Lat = 50.1, Lon = 8.77, IdCat = db.NewItemCategorieId(eDatatypes.Waypoint) });
            // Inn B is the only waypoint flagged IsDestiny and has rating 3.
            db.SaveMark(new Waypoint { Name = "Inn B", Lat = 50.2, Lon = 8.77, Rating = 3, Flags = (int)eFlags.IsDestiny, IdCat = db.NewItemCategorieId(eDatatypes.Waypoint) });
            // Inn C has the best rating, 5, but lies more than 1000 km from the cursor, beyond the
            // 50 km radius.
            db.SaveMark(new Waypoint { Name = "Inn C", Lat = 40, Lon = 0, Rating = 5, IdCat = db.NewItemCategorieId(eDatatypes.Waypoint) });
            var tab = OpenTab(1);
            var list = All(tab).OfType<ListView>().First();
            // Selects the picker entry, runs the search again and waits until the list holds
            // exactly the given names in the given order.
            async Task Expect(string picker, int index, params string[] names)
            {
                All(tab).OfType<Picker>().First(p => p.Title == picker).SelectedIndex = index;
                Search(tab, "Inn");
                await Until(() => Items<IMarkEx>(list).Select(h => h.Mark.Name).SequenceEqual(names));
            }

            // favourites: rated ones, best first; destinations: flagged ones
            await Expect("Types", 2, "Inn C", "Inn B");
            // Only Inn B carries the IsDestiny flag.
            await Expect("Types", 1, "Inn B");
            // a region narrows the search to all waypoints, by distance from the cursor
            await Expect("Region", 1, "Inn A", "Inn B");
        });

        [Fact]
        public Task OnlinePoiSearchListsHotelsAroundCursor() => Headless.Run(async () =>
        {
            // A Berlin cursor with a 5 km radius limits the POI search to the area around it.
            App.Settings.CursorLocation = new Coordinate(52.52, 13.405);
            App.Settings.FindRadiusMeter = 5000;
            // The server is stored before the tab opens, so the online tab starts with the POI
            // server selected.
            App.Settings.OnlineSearchPortalServer = (int)OnlinePortal.eServer.OSM_Pois;
            var tab = OpenTab(2);
            // An empty text is accepted on this tab: the search runs on the area around the cursor
            // alone.
            Search(tab, "");

            var hits = await Hits(tab);
            Assert.Contains(hits, h => h.Mark.Name == "Hotel Adlon");
            // Checks that names starting with "Aral" are left out of the hits.
            Assert.DoesNotContain(hits, h => h.Mark.Name.StartsWith("Aral"));
        });

        [Fact]
        public Task OnlineToursAreLoadedInFullForTheMap() => Headless.Run(async () =>
        {
            var tab = OpenTab(2);
            // Both tour servers run through the same steps; the map page is popped at the end of
            // each pass.
            foreach (var server in new[] { OnlinePortal.eServer.GPSies, OnlinePortal.eServer.easyROUTES })
            {
                // The picker index is the enum value cast to int, so the picker's entries must
                // follow the enum's order.
                All(tab).OfType<Picker>().First(p => p.Title == "Server").SelectedIndex = (int)server;
                Search(tab, "Offenbach");
                // A tour hit has its own points, so it is cast to IMarkWithPointsEx in order to
                // count them afterwards.
                var tour = (IMarkWithPointsEx)(await Hits(tab)).Single();
                // Tapping the row selects the hit that the toolbar's show-in-map action works on.
                Tap(All(tab).OfType<ListView>().First(), tour);
                ((IMenuItemController)((Page)tab.Parent).ToolbarItems.First(t => t.Text == AppResources.TextShowInMap)).Activate();

                // the hit holds only its summary: the tour's points are downloaded before it is shown
                await Until(() => Top is Maps.MapPage && Maps.MapPage.GetLoadedMarks(tour.Datatype).Contains(tour));
                // More than 10 points proves the full tour was downloaded.
                Assert.True(tour.CountPoints() > 10);
                // Popping the map brings the find page back to the top before the next server is
                // tried.
                await Application.Current.MainPage.Navigation.PopAsync();
            }
        });

        [Fact]
        public Task StoredGoogleServerOpensTheTabAndSearches() => Headless.Run(async () =>
        {
            // Google, a geocoder, has no categories
            App.Settings.OnlineSearchPortalServer = (int)OnlinePortal.eServer.Google;
            // Only the stored setting selects the server here; the test never touches the picker.
            var tab = OpenTab(2);
            Search(tab, "Offenbach");

            // Single fails on more than one hit as well as on none.
            Assert.Equal("Offenbach am Main", (await Hits(tab)).Single().Mark.Name);
        });

        [Fact]
        public Task WikidataFindsOnlyPlacesOfTheName() => Headless.Run(async () =>
        {
            App.Settings.CursorLocation = new Coordinate(52.52, 13.405);
            App.Settings.FindRadiusMeter = 5000;
            // A Wikidata search around the Berlin cursor within 5 km.
            App.Settings.OnlineSearchPortalServer = (int)OnlinePortal.eServer.Wikidata;
            var tab = OpenTab(2);
            Search(tab, "Charité");

            // Single shows that only one place named "Charité" is returned, not every entry
            // containing the word.
            Assert.Equal("Charité Campus Mitte", (await Hits(tab)).Single().Mark.Name);
        });

        [Fact]
        public Task HitToolbarActsOnTheHitOfTheShownTab() => Headless.Run(async () =>
        {
            // A worldwide region, so the address search for Offenbach returns exactly one hit.
            App.Settings.FindRegionFilter = eSearchRegion.World;
            var address = OpenTab(0);
            Search(address, "Offenbach");
            // A hit is selected on the address tab first, so the toolbar has two selections it
            // could act on.
            Tap(All(address).OfType<ListView>().First(), (await Hits(address)).Single());
            // The tab's Parent is the FindPage, which holds the toolbar shared by all tabs.
            var find = (TabbedPage)address.Parent;
            // The assignment switches the shown tab and gives its page to the tours variable in
            // one step.
            var tours = find.CurrentPage = find.Children[2];
            Search(tours, "Offenbach");
            var tour = (await Hits(tours)).Single();
            Tap(All(tours).OfType<ListView>().First(), tour);
            ((IMenuItemController)find.ToolbarItems.First(t => t.Text == "Info")).Activate();

            var editor = await Until(() => Top as Db.MarkInfoPage);
            // The editor shows the tour, not the address hit selected earlier on the other tab.
            Assert.Equal(tour.Mark.Name, editor.Title);
        });

        /// <summary>Finds Offenbach anywhere, taps the hit and chooses the toolbar action.</summary>
        static async Task<IMarkEx> ActOnHit(string action)
        {
            // A worldwide region makes "Offenbach" a single hit, which Single below requires.
            App.Settings.FindRegionFilter = eSearchRegion.World;
            var tab = OpenTab(0);
            Search(tab, "Offenbach");
            var hit = (await Hits(tab)).Single();
            // Tapping selects the hit, and the toolbar action works on the selected hit.
            Tap(All(tab).OfType<ListView>().First(), hit);
            ((IMenuItemController)((Page)tab.Parent).ToolbarItems.First(t => t.Text == action)).Activate();
            // The hit is returned so callers can look for it on the page the action opens.
            return hit;
        }

        /// <summary>
        /// The page on top of the NavigationPage that OpenTab installs; the cast fails if another
        /// test replaced MainPage with something else.
        /// </summary>
        static Page Top => ((NavigationPage)Application.Current.MainPage).CurrentPage;

        [Fact]
        public Task HitShownInMapOpensTheMapWithIt() => Headless.Run(async () =>
        {
            var hit = await ActOnHit(AppResources.TextShowInMap);

            await Until(() => Top is Maps.MapPage);
            // An address hit is loaded into the map as a waypoint.
            Assert.Contains(hit, Maps.MapPage.GetLoadedMarks(eDatatypes.Waypoint));
        });

        [Fact]
        public Task HitInfoOpensTheMarkEditor() => Headless.Run(async () =>
        {
            await ActOnHit("Info");

            var editor = await Until(() => Top as Db.MarkInfoPage);
            // The editor's title is the hit's name.
            Assert.Equal("Offenbach am Main", editor.Title);
        });

        [Fact]
        public Task HitNavigatedToStartsTheRouteOnTheMap() => Headless.Run(async () =>
        {
            App.Settings.NaviOptions = (int)(LanraVia.Navi.Profiles.OptionFlags.EngineOffroad | LanraVia.Navi.Profiles.OptionFlags.VehicleShortest);
            // Default styles are set up before a route is drawn on the map.
            LanraVia.Db.Style.DefaultStyles.InitDefaultStyles(null);
            // The logs database is created through CreateStandardDb, so it joins AllDBs and
            // Dispose closes it.
            _data.GpsOnlineLogs = _data.CreateStandardDb("Logs", StandardDb.Tables(DbType.GpsOnlineLogs));
            App.NaviHelper = new LanraVia.Navi.ActiveNavi(App.Settings, _data.GpsOnlineLogs);
            // GPS is switched on, and MyLocation gets a position with status Ok at (50.11, 8.68),
            // about 6 km west of the Offenbach hit, as the route's start.
            App.Settings.GpsActive = true;
            var me = App.GpsListener.MyLocation;
            me.Location = new Coordinate(50.11, 8.68);
            me.Status = CurrentLocation.eStatus.Ok;

            await ActOnHit(AppResources.NaviTextDest);
            // the route options: OK once the route is calculated
            var ok = await Until(() => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() is ContentPage m
                ? All(m).OfType<Button>().FirstOrDefault(b => b.Text == AppResources.DialogOk && b.IsEnabled) : null);
            Click(ok);

            await Until(() => App.NaviHelper.IsNavigating && Top is Maps.MapPage);
            // The route's last waypoint is the chosen hit.
            Assert.Equal("Offenbach am Main", App.NaviHelper.ActiveRoute.RWPs.Last().Name);
        });

        [Fact]
        public Task PackageDownloadsInstallsAndDeletes() => Headless.Run(async () =>
        {
            // The fourth tab is the PackagesControl itself, not a page that wraps it.
            var packages = (PackagesControl)OpenTab(3);
            var list = All(packages).OfType<ListView>().First();
            // The package list fills asynchronously, so the test waits until the "Testland" entry
            // is present.
            var file = (await Until(() => Items<QvFiles.File>(list).FirstOrDefault(f => f.Name == "Testland")));
            Assert.Equal(PackageManager.eNewPackageStatus.NEW, file.VersionInfo);

            // Answers are queued in the order the dialogs appear: first the action choice, then
            // the question about the package's info text.
            Headless.Answers.Enqueue("Download");               // confirm the download
            Headless.Answers.Enqueue(AppResources.DialogYes);   // the package's info text
            Tap(list, file);
            await Until(() => file.VersionInfo == PackageManager.eNewPackageStatus.INSTALLED);
            // Installing the package writes a MapItem into the active database.
            Assert.NotNull(_data.ActiveDb.GetConenction().Table<MapItem>().FirstOrDefault());

            // an installed package's info is its map in the editor
            Headless.Answers.Enqueue("Info");
            Tap(list, file);
            var editor = await Until(() => Top as Db.MarkInfoPage);
            // The editor's first child page shows the installed MapItem.
            Assert.IsType<MapItem>(((ITabbedPageControl)editor.Children[0]).Markex.Mark);
            // The editor is closed so the list is back on top for the next tap.
            await editor.DoCommand(eTabbedPageCommand.Close);

            // Delete is chosen, then confirmed.
            Headless.Answers.Enqueue(AppResources.AppBarDeleteButtonText);
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Tap(list, file);
            await Until(() => file.VersionInfo == PackageManager.eNewPackageStatus.NEW);
            // Deleting takes the package's folder off disk and sets its status back to NEW.
            Assert.False(Directory.Exists(Path.Combine(_data.RootFolderPackages, "Testland")));

            // an entry without size is a link to the package's web page
            file.SizeMB = 0;
            Headless.Answers.Enqueue(AppResources.OpenWebpage);
            Tap(list, file);
            // Headless.OpenedUrls records the URL the app asked the platform to open.
            await Until(() => Headless.OpenedUrls.Contains(file.Url));
        });

        /// <summary>
        /// The row index is the item's position in ItemsSource. The cell argument is null, so the
        /// tap is handled by index.
        /// </summary>
        static void Tap(ListView list, object item) => list.NotifyRowTapped(Items<object>(list).IndexOf(item), null);
        /// <summary>
        /// SendClicked raises the Clicked event and runs the button's command, as a user tap does.
        /// </summary>
        static void Click(Button button) => ((IButtonController)button).SendClicked();
        /// <summary>
        /// A null ItemsSource, or one that is not IEnumerable, gives an empty list, and items of
        /// another type are dropped, so the Until polls never throw on an empty screen.
        /// </summary>
        static List<T> Items<T>(ListView list) => (list.ItemsSource as IEnumerable)?.OfType<T>().ToList() ?? new List<T>();

    }
}
