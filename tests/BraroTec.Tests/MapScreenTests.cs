/*
 * Drives the app's map page headlessly over temporary databases. OpenMap builds each test's world:
 * a MyData database with one waypoint and one track, a GPS log database, and optionally a vector
 * map file and an OnlineMapsAndPois database filled by constructing App. All of it goes into the
 * static App fields the page reads before the page is opened and waited for. Tests then act
 * through private buttons, handlers and gestures reached by reflection, and poll with Until for
 * asynchronous results. Dispose sends the page Disappearing, clears the DatabasePage singleton,
 * disposes the databases and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BraroTec.Db;
using BraroTec.Helper;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Gps;
using LanraVia.Localization;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using SQLite;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;

namespace BraroTec.Tests
{
    /// <summary>
    /// The map screen as the start page's Map tile opens it, over a test database, driven through
    /// its buttons and handlers.
    /// </summary>
    [Collection("WebServices")]
    public class MapScreenTests : IDisposable
    {

        /// <summary>
        /// Map center and cursor for every test; the seeded waypoint lies close by to the
        /// north-east, at 47.001/11.001.
        /// </summary>
        static readonly Coordinate Center = new Coordinate(47.0, 11.0);
        /// <summary>
        /// A unique folder for each test instance, created when the instance is constructed and
        /// deleted with all its contents in Dispose.
        /// </summary>
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mapscreen-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The MyData database, the GPS log database and, only for the online tests, the
        /// OnlineMapsAndPois database; any of them may be null if OpenMap was not reached.
        /// </summary>
        ViewModel _db, _logs, _online;
        MapPage _map;

        public void Dispose()
        {
            // The page is sent Disappearing before the databases it shows are disposed.
            _map?.SendDisappearing();
            // Clears the DatabasePage singleton, which one test opens, so the next test does not
            // get a page left over from this one.
            typeof(DatabasePage).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            _db?.Dispose();
            _logs?.Dispose();
            _online?.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The map opened from the start page over a database holding one visible waypoint and one
        /// visible track, GPS on without a fix yet; with online maps, after the app's start has
        /// filled a new OnlineMapsAndPois database.
        /// </summary>
        async Task<MapPage> OpenMap(bool withVectorMap = false, bool withOnlineMaps = false)
        {
            Forms.Init();
            // Drops answers an earlier test left queued, so they cannot reply to this test's
            // dialogs.
            Headless.Answers.Clear();
            // Zoom 12 at Center with GPS on; the tile test relies on zoom 12, and the zoom test
            // counts up from it.
            App.Settings = new DictSettings { MapCenter = Center, MapZoomlevel = 12, GpsActive = true, CursorLocation = Center, MapSettingsCursorAddress = false };
            DefaultStyles.InitDefaultStyles(null);
            // Both databases are created in the test's own folder, so Dispose removes them.
            _db = StandardDb.Create(_folder, DbType.MyData);
            _logs = StandardDb.Create(_folder, DbType.GpsOnlineLogs);
            var wp = new Waypoint { Name = "Hut", Coordinate = new Coordinate(47.001, 11.001), Visible = true };
            _db.SetDefaultCategorieIfNull(wp);
            _db.SaveMark(wp);
            // The vector map is a new qmv file holding one restaurant style and one POI labelled
            // name=Inn exactly at Center, which the find and tap tests look for as a mark named
            // Inn.
            if (withVectorMap)
            {
                var file = Path.Combine(_folder, "inn.qmv");
                var map = new MapItem { Name = "Inn map", Url = file, Visible = true };
                using (var qmv = new LanraVia.Qmv.VectorMap(new SQLiteConnectionEx(file)))
                {
                    qmv.CreateNewWithMarkex(map, true);
                    qmv.Connection.Execute("INSERT INTO Styles (Id, Tags) VALUES (?, ?)", 1, "amenity=restaurant");
                    qmv.Connection.Execute("INSERT INTO Pois (Id, StyleId, Zoom, Lat, Lon, Label, Info) VALUES (?, ?, ?, ?, ?, ?, ?)", 1, 1, 0, 47.0, 11.0, "name=Inn", "");
                }
                _db.SetDefaultCategorieIfNull(map);
                _db.SaveMap(map);
            }
            var track = new Track { Name = "Walk", Visible = true };
            _db.SetDefaultCategorieIfNull(track);
            _db.SaveMark(track);
            // Null without online maps; the AllDBs list below filters nulls out.
            _online = withOnlineMaps ? StandardDb.Create(_folder, DbType.OnlineMapsAndPois) : null;
            // Platform.Create builds an IAllDatatabases that answers each named member with the
            // given value and keeps the values in its Values; GetFiles starts empty, and the
            // routing-file test replaces it later.
            App.AllMyData = Platform.Create<IAllDatatabases>(("AllDBs", new List<ViewModel> { _db, _online }.Where(db => db != null).ToList()), ("OnlineMapsAndPois", _online), ("ActiveDb", _db), ("SelectedDb", _db), ("GpsOnlineLogs", _logs), ("RootFolder", _folder), ("GetFiles", new List<string>()));
            App.HelperOS = Platform.Create<IHelperOS>(("IsConnectedInternet", true));
            // The location object is tied to the log database, where saved positions and the live
            // track end up; Fix changes this same object later.
            App.GpsListener = Platform.Create<IGpsListener>(("MyLocation", new CurrentLocation(App.Settings) { Viewmodel = _logs }), ("GpsActive", true));
            App.NaviHelper = new ActiveNavi(App.Settings, _logs);
            if (withOnlineMaps)
            {
                PlatformDependant.BackcolorHex = "888E82";
                // Constructing App runs the app's start over the objects set above; that start is
                // what fills the new OnlineMapsAndPois database.
                new App(App.AllMyData, App.Settings, App.HelperOS, App.GpsListener, App.NaviHelper);
            }

            // one map page per process, as in the app: start each test with a new one
            typeof(MapPage).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Application.Current = new Application { MainPage = new NavigationPage(new ContentPage { Title = "Start" }) };
            Headless.Show(Application.Current.MainPage);
            // ShowMapWindow opens the page asynchronously, so the test waits until the page is
            // current and then until it has loaded the seeded waypoint.
            MapPage.ShowMapWindow();
            _map = await Until(() => HelperXF.CurrentPage as MapPage);
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, true).Count > 0);
            return _map;
        }

        /// <summary>
        /// Reads a private instance field of the runtime type by name; a private field declared on
        /// a base class is not found this way, GetField returns null and GetValue then throws.
        /// </summary>
        static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// Clicks a private Button field of owner as a user tap would, raising its Clicked
        /// handlers.
        /// </summary>
        static void Click(object owner, string button) => ((IButtonController)Field<Button>(owner, button)).SendClicked();

        /// <summary>
        /// Reports a GPS position by first marking the shared location Ok and then setting its
        /// coordinate.
        /// </summary>
        static void Fix(double lat, double lon)
        {
            var gps = App.GpsListener.MyLocation;
            gps.Status = CurrentLocation.eStatus.Ok;
            gps.Location = new Coordinate(lat, lon);
        }

        /// <summary>
        /// Invokes the page's private map-click handler as a tap at c, with no pixel hit-testing
        /// involved.
        /// </summary>
        static void Tap(MapPage map, Coordinate c) =>
            typeof(MapPage).GetMethod("_map_OnMapClicked", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(map, new object[] { c });

        /// <summary>A tap on a mark of the map, its action sheet answered with answer.</summary>
        static void TapMark(MapPage map, IMarkEx markex, string answer)
        {
            // The answer is queued before the handler runs because the handler opens the action
            // sheet itself.
            Headless.Answers.Enqueue(answer);
            // The remaining arguments pass the mark's bounding-box center, zeros and no drag
            // object.
            typeof(MapPage).GetMethod("_map_OnMarkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(map, new object[] { markex, markex.BoundingBox.Center, 0, 0.0, 0.0, null });
        }

        /// <summary>The drag handle shown on the map, dragged 100 pixels to the east and let go.</summary>
        static async Task DragHandle(MapPage map)
        {
            // Until keeps polling while no DragButton is shown; SingleOrDefault throws if two are
            // shown at once.
            var handle = await Until(() => All(map).OfType<Brinorel.MapEngine.DragButton>().SingleOrDefault());
            var pan = (PanGestureRecognizer)handle.GestureRecognizers[0];
            // Start, one move of 100 pixels east and completion, all with gesture id 1.
            pan.SendPanStarted(handle, 1);
            pan.SendPan(handle, 100, 0, 1);
            pan.SendPanCompleted(handle, 1);
        }

        /// <summary>
        /// Top of the modal stack, or null when nothing is shown modally.
        /// </summary>
        static Page Modal => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault();

        /// <summary>The route options dialog: OK once the route is calculated.</summary>
        static async Task ConfirmRouteOptions()
        {
            // Searches the whole content of the modal for an OK button that is enabled; a null
            // result keeps Until waiting.
            var ok = await Until(() => (Modal as ContentPage)?.Content is View v ? All(v).OfType<Button>().FirstOrDefault(b => b.Text == AppResources.DialogOk && b.IsEnabled) : null);
            ((IButtonController)ok).SendClicked();
            // Returns only after the dialog has closed, so callers see its effects.
            await Until(() => Modal == null);
        }

        [Fact]
        public Task OpensWithTheMarksOfTheDatabaseAtTheSavedCenter_AndDrawsThem() => Headless.Run(async () =>
        {
            // The seeded marks and the saved center come back, and the canvas eventually paints
            // more than one distinct pixel colour.
            await OpenMap();

            Assert.Equal("Hut", MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single().Mark.Name);
            Assert.Equal("Walk", MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Track, false).Single().Mark.Name);
            Assert.True(Coordinate.IsCoordinatesClose(Center, MapPage.MapControl.Center));
            var canvas = All(MapPage.MapControl.UIControl).OfType<SKCanvasView>().Single();
            // A 400 by 600 layout gives the canvas a size to render into.
            canvas.Layout(new Rectangle(0, 0, 400, 600));
            // the map renders in the background and paints what it has rendered
            await Until(() => { using (var picture = canvas.Snapshot()) return picture.Pixels.Distinct().Count() > 1; });
        });

        [Fact]
        public Task OnlineMapsMadeAtTheFirstStartDrawTheTilesOfTheView_FromTheServerIntoTheirCache() => Headless.Run(async () =>
        {
            // The app data root is static and other tests use it, so it is saved here and restored
            // in finally.
            var root = PlatformDependant.AppDataRootFolder;
            PlatformDependant.AppDataRootFolder = _folder; // the maps' tile caches
            try
            {
                await OpenMap(withOnlineMaps: true);
                var canvas = All(MapPage.MapControl.UIControl).OfType<SKCanvasView>().Single();
                canvas.Layout(new Rectangle(0, 0, 400, 600));

                // at zoom 12 the center 47/11 lies in tile 12/2173/1440, 40 pixels right of its left edge
                var cache = DbHelper.GetMapCache("OpenTopoMap", EnumsConsts.eDatatypes.MapTile);
                await Until(() => cache.GetMapTile(12, 2173, 1440) != null);
                // the stand-in's tiles of zoom 12 are grey 202 inside a dark border
                await Until(() => { using (var p = canvas.Snapshot()) return p.GetPixel(120, 100).Red == 202 && Enumerable.Range(157, 6).Any(x => p.GetPixel(x, 100).Red < 128); });
            }
            finally
            {
                PlatformDependant.AppDataRootFolder = root;
            }
        });

        [Fact]
        public Task OnlinePoiLayersMadeAtTheFirstStartHaveTheirRenderTheme() => Headless.Run(async () =>
        {
            await OpenMap(withOnlineMaps: true);

            // Layers with a Source are the ones the start created; each must have a render theme,
            // and the OsmPoisOverpass map must be among them.
            var layers = _online.GetConenction().Table<MapItem>().ToList().Where(m => !string.IsNullOrEmpty(m.Source)).ToList();
            Assert.Contains(layers, l => l.Name == LanraVia.Portal.OsmPoisOverpass.Map.Name);
            Assert.All(layers, l => Assert.NotNull(l.Vecmapsettings?.RenderTheme));
        });

        [Fact]
        public Task FindPanelListsAVectorMapPoiOnce() => Headless.Run(async () =>
        {
            var map = await OpenMap(withVectorMap: true);
            map.Layout(new Rectangle(0, 0, 400, 600));
            // Waits until the loaded map has opened its VectorMap; a null result keeps Until
            // polling.
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Map, true).Cast<MapEx>().FirstOrDefault()?.VectorMap);

            Click(map, "btnFindInfo");
            var panel = Field<FindInfoControl>(map, "_findInfo");
            // The first Entry of the panel is the search text.
            All(panel).OfType<Entry>().First().Text = "Inn";
            ((IButtonController)All(panel).OfType<Button>().First(b => b.Text == AppResources.TextFind)).SendClicked();

            var list = All(panel).OfType<ListView>().First();
            // Returns the hits only once the list holds at least one mark; a null or empty list
            // keeps Until waiting.
            var hits = await Until(() => (list.ItemsSource as System.Collections.IEnumerable)?.OfType<IMarkEx>().ToList() is List<IMarkEx> l && l.Count > 0 ? l : null);
            // Exactly one hit is the Inn POI as a waypoint; other hits may be listed too.
            Assert.Single(hits, h => h.Mark.Name == "Inn" && h.Datatype == EnumsConsts.eDatatypes.Waypoint);
        });

        [Fact]
        public Task ZoomInTwiceHalvesTheVisibleArea() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            // Visible width at zoom 12, before any zoom-in.
            double before = MapPage.CurrentVisibleMapDetail.WidthInDegrees;

            Click(map, "btnZoomIn");
            Click(map, "btnZoomIn");

            // Two clicks raise zoom 12 to 13, so each click adds half a level, and a full level
            // halves the width in degrees, compared to six decimals.
            Assert.Equal(13, MapPage.MapControl.Zoom);
            Assert.Equal(before / 2, MapPage.CurrentVisibleMapDetail.WidthInDegrees, 6);
        });

        [Fact]
        public Task GpsFixWithFollowOnMovesTheCenter() => Headless.Run(async () =>
        {
            await OpenMap();
            // Following the position is on by default, and this test relies on that.
            Assert.True(App.Settings.AutoCenterLocation);
            App.Settings.NaviMyLocationSymbol = "arrow_red_white";

            // With following on, the new position moves the map center to it.
            Fix(47.01, 11.02);

            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.01, 11.02), MapPage.MapControl.Center));
            Assert.Equal("arrow_red_white", ((Waypoint)Field<IMarkEx>(MapPage.MapControl, "_myLocationMark").Mark).Symbol); // the settings' symbol
        });

        [Fact]
        public Task SaveMyPositionCreatesAWaypointInTheGpsLogs() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            Fix(47.02, 11.03);

            // btnSaveLoc opens the editor for a waypoint at the current position; saving it stores
            // it in the log database, where exactly one waypoint must exist across all categories.
            Click(map, "btnSaveLoc");
            var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
            await editor.SaveChangesIfNessecary(true);

            var saved = _logs.GetCategories(EnumsConsts.eDatatypes.Waypoint)
                .SelectMany(c => _logs.GetCategorieRecords(EnumsConsts.eDatatypes.Waypoint, c.Id)).Cast<Waypoint>().Single();
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.02, 11.03), saved.Coordinate));
        });

        [Fact]
        public Task ThreeTappedPointsSaveAsARoute() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            MapPage.SetInfoVisible(true, false, false);
            var cursorInfo = Field<CursorInfoControl>(map, "_cursorInfo");

            // Entering route mode opens the route options first; they are confirmed before taps
            // count as route points.
            Click(cursorInfo, "btnRoutemode");
            await ConfirmRouteOptions();
            var tap = typeof(MapPage).GetMethod("_map_OnMapClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            // Four taps add four points, the last at 11.02; the undo below removes that last one.
            foreach (var lon in new[] { 11.0, 11.01, 11.03, 11.02 })
                tap.Invoke(map, new object[] { new Coordinate(47.0, lon) });
            Assert.Equal(4, cursorInfo.CursorRoute.PointsCount);
            Click(cursorInfo, "btnRouteUndo");
            Assert.Equal(3, cursorInfo.CursorRoute.PointsCount);
            // a route is not saved while it is calculated: wait for the calculation over all three points
            await Until(() => !cursorInfo.CursorRoute.IsBusyRecalc && cursorInfo.CursorRoute.Navi.ResultDirectons?.Count == 3);

            Click(cursorInfo, "btnSave");
            var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
            await editor.SaveChangesIfNessecary(true);

            // The saved route is found by its default name Cursor Route once the editor has saved
            // it.
            var route = await Until(() => (Route)_db.FindFirstMark("Cursor Route", EnumsConsts.eDatatypes.Route));
            await Until(() => _db.GetRouteWaypoints(route).Count == 3);
            // Saving the route ends route mode.
            await Until(() => !cursorInfo.Routemode);
        });

        [Fact]
        public Task TappingAVectorMapPoiOffersItAsAWaypoint() => Headless.Run(async () =>
        {
            var map = await OpenMap(withVectorMap: true);
            map.Layout(new Rectangle(0, 0, 400, 600));
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Map, true).Cast<MapEx>().FirstOrDefault()?.VectorMap);
            HeadlessDialog offered = null;
            // Every dialog is recorded and answered with its first button, which picks the offered
            // POI.
            Headless.OnDialog = d => { offered = d; d.Answer(d.Buttons.FirstOrDefault()); };
            try
            {
                // A tap exactly on the Inn POI at Center.
                typeof(MapPage).GetMethod("_map_OnMapClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(map, new object[] { new Coordinate(47.0, 11.0) });
                var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
                // The offer has a single button, starting with the POI's name, and the editor
                // opens titled with it.
                Assert.StartsWith("Inn", offered.Buttons.Single());
                Assert.Equal("Inn", editor.Title);
            }
            finally
            {
                // OnDialog is static, so it is cleared in finally and does not answer dialogs of
                // later tests.
                Headless.OnDialog = null;
            }
        });

        [Fact]
        public Task AWaypointWithoutAStyleIsDrawnInItsTypesStyle_AndAFingerOnItOpensItsSheet() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            ((Layout)map.Content).ForceLayout();
            var control = (Brinorel.MapEngine.MapControl)MapPage.MapControl;
            await Until(() => control.CurrentView.IsValid);
            var hut = (Waypoint)MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single().Mark;
            // The waypoint has no style of its own, so it takes the default waypoint style's
            // colour.
            Assert.Equal(DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.WaypointStyle).Color1, hut.Color1);
            HeadlessDialog sheet = null;
            // The sheet is recorded and answered with Cancel.
            Headless.OnDialog = d => { sheet = d; d.Answer(d.Cancel); };
            try
            {
                // Converts the waypoint's coordinate to pixels in the current view; a press and a
                // release at that point act as a finger on the mark.
                control.CurrentView.CoordinateToPixel(hut.Coordinate, out double x, out double y);
                var canvas = All(control.UIControl).OfType<SKCanvasView>().Single();
                foreach (var action in new[] { SKTouchAction.Pressed, SKTouchAction.Released })
                    canvas.SendTouch(new SKTouchEventArgs(1, action, new SkiaSharp.SKPoint((float)x, (float)y)));
                Assert.Equal("Hut", (await Until(() => sheet)).Title);
            }
            finally
            {
                Headless.OnDialog = null;
            }
        });

        [Fact]
        public Task RouteOptions_OffroadThenGoogleThenBing_EachCalculateTheRoute() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            var hut = MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single();
            // Choosing Start navigation on the waypoint opens the route options modally.
            TapMark(map, hut, "Start " + AppResources.NaviPageTitle);
            var options = await Until(() => (Modal as ContentPage)?.Content);
            // The route being edited is read from a private static field of NaviOptions.
            var route = (RouteEx)typeof(BraroTec.Navi.NaviOptions).GetField("_naviRoute", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var summaries = new List<string>();
            // Picker indices 0, 1 and 2 select NaviOffroad, NaviGoogle and NaviBing; for each one
            // the test waits for a finished, successful calculation with that engine before it
            // takes the summary.
            foreach (var (index, engine) in new[] { (0, typeof(NaviOffroad)), (1, typeof(NaviGoogle)), (2, typeof(NaviBing)) })
            {
                All(options).OfType<Picker>().Single(p => p.Title == "Routing").SelectedIndex = index;
                await Until(() => route.Navi.GetType() == engine && route.Navi.Status.ResultOk && !route.IsBusyRecalc);
                summaries.Add(route.Mark.Summary);
            }
            // Three distinct summaries show that each engine produced its own route.
            Assert.Equal(3, summaries.Distinct().Count());

            // a second tap on OK before the page has closed does nothing
            var ok = await Until(() => All(options).OfType<Button>().FirstOrDefault(b => b.Text == AppResources.DialogOk && b.IsEnabled));
            ((IButtonController)ok).SendClicked();
            ((IButtonController)ok).SendClicked();
            // Navigation starts after the two clicks on OK.
            await Until(() => App.NaviHelper.IsNavigating);
        });

        [Fact]
        public Task NavigationToTheCursorStartsOffroad_AndAFixOnTheWayShortensTheDistance() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            // the settings hold no engine yet: the route options take the first offered, offroad
            Fix(47.0, 11.0);
            // The cursor lies 0.1° east; at latitude 47 one degree of longitude is about 75.9 km,
            // so the destination is about 7.6 km away.
            MapPage.SetCursorAndCenter(new Coordinate(47.0, 11.1), false);
            MapPage.SetInfoVisible(true, false, false);

            // The click handler is invoked by reflection with a null sender.
            typeof(CursorInfoControl).GetMethod("btnGoto_Clicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Field<CursorInfoControl>(map, "_cursorInfo"), new object[] { null, EventArgs.Empty });
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            var navi = App.NaviHelper.ActiveRoute.Navi;
            Assert.IsType<NaviOffroad>(navi);
            // Start distance, taken by passing the current location straight to the engine.
            double start = navi.ProcessNewLocation(App.GpsListener.MyLocation.Location).DestDistMeter;

            await Task.Delay(800); // fixes closer than 750 ms apart are not passed on
            Fix(47.0, 11.0997); // 23 m before the destination, at the last point of the straight offroad track

            // At 11.0997 the remaining distance is about 23 m against about 7.6 km at the start,
            // far below a tenth.
            await Until(() => navi.Status.DestDistMeter < start / 10);
        });

        [Fact]
        public Task MyLocationCentersOnTheFixAfterPanning_AndBackLeavesTheMap() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            Fix(47.01, 11.02);
            MapPage.CenterAtLoacion(Center); // the user pans away

            // btnMyLocation centers back on the last reported position.
            Click(map, "btnMyLocation");
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.01, 11.02), MapPage.MapControl.Center));

            Click(map, "btnBack");
            // btnBack leaves the map, and the start page titled Start is current again.
            await Until(() => HelperXF.CurrentPage.Title == "Start");
        });

        [Fact]
        public Task CursorPanelShowsTheDistanceFromMe_CentersTheCursor_AndSavesItAsAWaypoint() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            var cursorInfo = Field<CursorInfoControl>(map, "_cursorInfo");
            Fix(47.0, 11.0);

            // The tap sets the cursor 0.01° east of the position, about 760 m away at latitude 47.
            Tap(map, new Coordinate(47.0, 11.01));
            var meters = Calculations.CalcDistanceMeter(new Coordinate(47.0, 11.0), new Coordinate(47.0, 11.01));
            // The distance label starts with the localized distance text followed by the formatted
            // metres.
            Assert.StartsWith(AppResources.NaviDistance + ": " + Units.ToStringDist(meters), Field<Label>(cursorInfo, "txtDist").Text);
            // The panel is the first Grid in the cursor panel that has a gesture recognizer.
            var panel = All(cursorInfo).OfType<Grid>().First(g => g.GestureRecognizers.Count > 0);
            ((TapGestureRecognizer)panel.GestureRecognizers[0]).SendTapped(panel); // centers the map on the cursor
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.0, 11.01), MapPage.MapControl.Center));

            Click(cursorInfo, "btnSave");
            var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
            // The editor's first child holds the name entry.
            Field<Entry>(editor.Children[0], "txtName").Text = "Spot";
            Assert.True(await editor.SaveChangesIfNessecary(true));
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.0, 11.01), ((Waypoint)_db.FindFirstMark("Spot", EnumsConsts.eDatatypes.Waypoint)).Coordinate));
        });

        [Fact]
        public Task ADrawnRouteLosesATappedPoint_AndIsNavigated() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            var cursorInfo = Field<CursorInfoControl>(map, "_cursorInfo");
            Click(cursorInfo, "btnRoutemode");
            await ConfirmRouteOptions();
            // Three taps give three points, the middle one at 47.02/11.0.
            foreach (var c in new[] { new Coordinate(47.0, 11.01), new Coordinate(47.02, 11.0), new Coordinate(47.01, 11.01) })
                Tap(map, c);
            var route = cursorInfo.CursorRoute;

            // tapped route point: delete it; tapped route line: undo that, then delete it again
            TapMark(map, new RouteWaypointEx(route.RWPs[1], route), AppResources.AppBarDeleteButtonText);
            Assert.Equal(2, route.PointsCount);
            TapMark(map, route, "Undo");
            Assert.Equal(3, route.PointsCount);
            TapMark(map, new RouteWaypointEx(route.RWPs[1], route), AppResources.AppBarDeleteButtonText);
            // With two points left, the test waits for a finished calculation with two directions,
            // as it waits for three directions with three points in the route test.
            await Until(() => !route.IsBusyRecalc && route.Navi.ResultDirectons?.Count == 2);

            Click(cursorInfo, "btnGoto");
            await ConfirmRouteOptions();

            await Until(() => App.NaviHelper.IsNavigating);
            // Starting navigation ends route mode.
            Assert.False(cursorInfo.Routemode);
            // The navigated route ends at the last tapped point, 47.01/11.01, because the deleted
            // point was the middle one.
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.01, 11.01), App.NaviHelper.ActiveRoute.RWPs.Last().Coordinate));
        });

        [Fact]
        public Task TappedWaypointOffersInfo_Navigation_AndHiding() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            var hut = MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single();

            // Info opens the editor; saving it without changes returns to the map.
            TapMark(map, hut, "Info");
            var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
            Assert.Equal("Hut", editor.Title);
            await editor.SaveChangesIfNessecary(true);
            await Until(() => HelperXF.CurrentPage == map);

            TapMark(map, hut, "Start " + AppResources.NaviPageTitle);
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.001, 11.001), App.NaviHelper.ActiveRoute.RWPs.Last().Coordinate));

            // The hide entry's text is the localized format filled with the datatype's name;
            // hiding removes the mark from the map and stores it as not visible.
            TapMark(map, hut, string.Format(AppResources.HideMark, DbHelper.DatatypeToString(EnumsConsts.eDatatypes.Waypoint)));
            Assert.Empty(MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Where(m => m.Mark.Name == "Hut"));
            Assert.False(_db.FindFirstMark("Hut", EnumsConsts.eDatatypes.Waypoint).Visible);
        });

        [Fact]
        public Task StartedNavigation_SpeaksItsInstruction_WithTheVoiceSettingOn() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            var spoken = new List<string>();
            // Replaces the OS helper after OpenMap so that Speak records each text.
            App.HelperOS = Platform.Create<IHelperOS>(("IsConnectedInternet", true), ("Speak", (Action<string, bool>)((text, now) => spoken.Add(text))));
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOnroadGoogle | OptionFlags.VehicleCar | OptionFlags.VehicleFastest);
            // Voice output is on by default.
            Assert.True(App.Settings.NaviVoice);
            Fix(47.0, 11.0);
            MapPage.SetCursorAndCenter(new Coordinate(47.02, 11.0), false);
            Click(Field<CursorInfoControl>(map, "_cursorInfo"), "btnGoto");
            await ConfirmRouteOptions();

            await Until(() => spoken.Any(t => !string.IsNullOrEmpty(t)));
        });

        [Fact]
        public Task OnlineRouteOfTheStandIn_FeedsTheNaviPanel_IsRecalculatedOffTheRoute_AndStops() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOnroadGoogle | OptionFlags.VehicleCar | OptionFlags.VehicleFastest);
            Fix(47.0, 11.0);
            MapPage.SetCursorAndCenter(new Coordinate(47.02, 11.0), false);
            Click(Field<CursorInfoControl>(map, "_cursorInfo"), "btnGoto");
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            var route = App.NaviHelper.ActiveRoute;
            Assert.IsType<NaviGoogle>(route.Navi);

            // navigation shows the navigation panel in place of the cursor panel
            var dashboard = Field<NaviInfoDashboard>(Assert.IsType<NaviInfoControl>(Field<ContentView>(map, "_infoView").Content), "_dashboard");
            // Waits until the dashboard's info label is filled.
            await Until(() => !string.IsNullOrEmpty(Field<Label>(dashboard, "txtInfo_2_2").Text));

            foreach (var lon in new[] { 11.01, 11.011 }) // off the route
            {
                await Task.Delay(800); // fixes closer than 750 ms apart are not passed on
                Fix(47.01, lon);
            }
            // The positions off the route lead to a new active route.
            await Until(() => App.NaviHelper.ActiveRoute != route);
            // The new route starts at the last reported position.
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.01, 11.011), App.NaviHelper.ActiveRoute.RWPs[0].Coordinate));

            // a tap on the panel offers to stop
            var next = Field<Label>(dashboard, "txtInfo_2_1");
            // Two answers: Stop for the panel's menu, then Yes to confirm it.
            Headless.Answers.Enqueue(AppResources.NaviStop);
            Headless.Answers.Enqueue(AppResources.DialogYes);
            ((TapGestureRecognizer)next.GestureRecognizers[0]).SendTapped(next);
            await Until(() => !App.NaviHelper.IsNavigating);
        });

        [Fact]
        public Task SearchFromTheMapPanel_MovesToACoordinate_FindsAWaypoint_AndLeadsThere() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            Click(map, "btnFindInfo");
            var panel = Field<FindInfoControl>(map, "_findInfo");
            var text = All(panel).OfType<Entry>().Single();
            var find = All(panel).OfType<Button>().First(b => b.Text == AppResources.TextFind);

            // Text read as a coordinate moves the map center there at once.
            text.Text = "47.5 11.5";
            ((IButtonController)find).SendClicked();
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.5, 11.5), MapPage.MapControl.Center));

            MapPage.CenterAtLoacion(Center);
            text.Text = "Hut";
            ((IButtonController)find).SendClicked();
            var hits = All(panel).OfType<ListView>().Single();
            var hut = await Until(() => (hits.ItemsSource as IEnumerable<IMarkEx>)?.FirstOrDefault(m => m.Mark.Name == "Hut"));
            // Tapping the Hut row sets the cursor to the waypoint's coordinate.
            hits.NotifyRowTapped(((IEnumerable<IMarkEx>)hits.ItemsSource).ToList().IndexOf(hut), null);
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.001, 11.001), App.Settings.CursorLocation));

            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            // The panel's btnGoto routes to the cursor set by the tapped row.
            Click(panel, "btnGoto");
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.001, 11.001), App.NaviHelper.ActiveRoute.RWPs.Last().Coordinate));
        });

        [Fact]
        public Task TheLiveTracklogIsDrawn_AndTheScaleBarFollowsTheZoom() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            map.Layout(new Rectangle(0, 0, 400, 600));
            Fix(47.0, 11.0);
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Track, true).Count == 2); // the walk and the live track

            // The width is read after the first zoom-in and compared after the second; it must
            // change and stay between 10 and 400 pixels.
            var bar = Field<MapScaleBar>(map, "_scaleBar");
            Click(map, "btnZoomIn");
            double width = bar.WidthRequest;
            Click(map, "btnZoomIn");
            Assert.True(bar.IsVisible);
            Assert.InRange(bar.WidthRequest, 10, 400);
            Assert.NotEqual(width, bar.WidthRequest);
        });

        [Fact]
        public Task HomeIsSetAtMyPosition_AndRoutedToFromElsewhere() => Headless.Run(async () =>
        {
            await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            // HomePage.Instance returns one shared page, which is pushed, popped and pushed again
            // here.
            var home = (BraroTec.Navi.HomePage)BraroTec.Navi.HomePage.Instance();
            var navigation = Application.Current.MainPage.Navigation;
            await navigation.PushAsync(home);

            // Yes confirms setting home at the current position, and the Home waypoint is stored
            // in the log database.
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Click(home, "btnSetHome");
            await Until(() => _logs.FindFirstMark("Home", EnumsConsts.eDatatypes.Waypoint));

            // The same 800 ms pause as in the other tests, before a second position is reported.
            await Task.Delay(800);
            Fix(47.01, 11.0);
            await navigation.PopAsync();
            await navigation.PushAsync(home);
            // After the page is reopened away from home, the test waits for btnGoHome to become
            // enabled.
            await Until(() => Field<Button>(home, "btnGoHome").IsEnabled);
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Click(home, "btnGoHome");

            await Until(() => App.NaviHelper.IsNavigating);
            // The route ends at home, 47.0/11.0, where the first position was reported.
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.0, 11.0), App.NaviHelper.ActiveRoute.RWPs.Last().Coordinate));
        });

        [Fact]
        public Task SimulatorStepsAlongTheRoute() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            MapPage.SetCursorAndCenter(new Coordinate(47.02, 11.0), false);
            Click(Field<CursorInfoControl>(map, "_cursorInfo"), "btnGoto");
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            // The simulator starts at the current location and follows the active route.
            var simulator = new Simulator(App.NaviHelper.ActiveRoute, App.GpsListener.MyLocation.Location);
            Coordinate simulated = null;
            simulator.OnSimulatedLocation += c => simulated = c;
            var control = new BraroTec.Navi.SimulatiorControl(simulator);

            ((IButtonController)All(control).OfType<Button>().Single(b => b.Text == "Oneshot")).SendClicked();
            // One step covers BaseSpeedKmh divided by 3.6 metres, that speed in metres per second,
            // within 1 m.
            Assert.Equal(Simulator.BaseSpeedKmh / 3.6, Calculations.CalcDistanceMeter(new Coordinate(47.0, 11.0), simulated), 1);
            All(control).OfType<Slider>().Last().Value = simulator.CountPoints - 1; // the position slider: to the end
            // At the slider's end the simulated position is the destination 47.02/11.0.
            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.02, 11.0), simulated));
            await Until(() => All(control).OfType<Label>().First().Text.StartsWith("Simulator "));
        });

        [Fact]
        public Task MapContentHidesAMark_TheDatabaseOpens_AndTheCompassFollowsItsSetting() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            // The compass setting is turned on before the content page opens and checked on
            // return.
            App.Settings.MapSettingCompass = true;

            Click(map, "btnMapContent");
            var content = await Until(() => HelperXF.CurrentPage as MapContentPage);
            // The row for Hut is the StackLayout holding a label with that text; turning its
            // switch off hides the mark.
            var hut = All(content).OfType<StackLayout>().Single(r => r.Children.OfType<Label>().Any(l => l.Text == "Hut"));
            hut.Children.OfType<Switch>().Single().IsToggled = false;
            Assert.Empty(MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false));
            await map.Navigation.PopAsync();
            Assert.True(Field<CompassControl>(map, "_compass").Active);

            Click(map, "btnDatabase");
            await Until(() => HelperXF.CurrentPage is DatabasePage);
        });

        [Fact]
        public Task RouteOptionsRouteOnTheTestlandRoutingFile_AlongItsRoads() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            PlatformDependant.CreateQmrNavi = (route, rwps, qmrfile) => new QmrRouting.NaviQmr(route, rwps, qmrfile); // as the head does
            var file = Path.Combine(_folder, "testland.qmr");
            // The routing file is an embedded resource of the web services assembly, copied into
            // the test folder.
            using (var qmr = typeof(WebServices.WebServicesHost).Assembly.GetManifestResourceStream("data/packages/testland/testland.qmr"))
            using (var copy = File.Create(file))
                qmr.CopyTo(copy);
            ((Platform)(object)App.AllMyData).Values["GetFiles"] = new List<string> { file }; // the routing folder
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(50.1085, 8.6600); // on Mainzer Landstraße
            MapPage.SetCursorAndCenter(new Coordinate(50.1200, 8.6794), false); // on Eschersheimer Landstraße
            Click(Field<CursorInfoControl>(map, "_cursorInfo"), "btnGoto");
            var options = await Until(() => (Modal as ContentPage)?.Content);

            All(options).OfType<Picker>().Single(p => p.Title == "Routing").SelectedIndex = 3; // Local routing file
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            var navi = Assert.IsType<QmrRouting.NaviQmr>(App.NaviHelper.ActiveRoute.Navi);
            // Exact comparison: the track must contain that node with the coordinates stored in
            // the file.
            Assert.Contains(navi.ResultTrack, p => p.Lat == 50.109606 && p.Lon == 8.6803); // turning where the roads cross
            // The straight distance is about 1.9 km, so the length must lie between about 2.07 km
            // and 4 km, which a route along roads does.
            Assert.InRange(navi.Status.LengthMeters, 1.1 * Calculations.CalcDistanceMeter(new Coordinate(50.1085, 8.6600), new Coordinate(50.1200, 8.6794)), 4000);
        });

        [Fact]
        public Task TappedWaypointMovesWhereItsHandleIsDropped() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            ((Layout)map.Content).ForceLayout(); // the map's views get their sizes (they may not have yet)
            var control = (Brinorel.MapEngine.MapControl)MapPage.MapControl;
            await Until(() => control.CurrentView.IsValid);
            var hut = MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single();
            // Move is queued for the action sheet, and a MarkDrag for the waypoint goes along with
            // the click.
            Headless.Answers.Enqueue(AppResources.TextMove);
            typeof(MapPage).GetMethod("_map_OnMarkClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(map, new object[] { hut, Center, 0, 0.0, 0.0, new Brinorel.MapEngine.MapControl.MarkDrag(control, hut) });

            await DragHandle(map);

            // Waits until the stored waypoint lies east of its seeded longitude 11.001.
            var moved = await Until(() => ((Waypoint)_db.FindFirstMark("Hut", EnumsConsts.eDatatypes.Waypoint)).Coordinate is var c && c.Longitude > 11.001 ? c : null);
            // The latitude is unchanged to four decimals because the drag was horizontal.
            Assert.Equal(47.001, moved.Latitude, 4);
            Assert.True(control.LayerManager.FindLayer(hut).LayerExtentsWgs.East > 11.001); // and drawn there
        });

        [Fact]
        public Task TappedRouteTakesAPointInsertedByItsHandle_AndNewFirstAndLastPoints() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            ((Layout)map.Content).ForceLayout();
            await Until(() => ((Brinorel.MapEngine.MapControl)MapPage.MapControl).CurrentView.IsValid);
            // A two-point offroad route from 47.0/11.0 to 47.0/11.1, saved and then added to the
            // map.
            var tour = new RouteEx(new Route { Name = "Tour", Visible = true, Profile = new Profile(OptionFlags.EngineOffroad) }, _db);
            tour.AddRouteWp(new RouteWaypoint { Coordinate = new Coordinate(47.0, 11.0) }, false);
            tour.AddRouteWp(new RouteWaypoint { Coordinate = new Coordinate(47.0, 11.1) }, false);
            _db.SetDefaultCategorieIfNull(tour.Mark);
            await tour.Save(true);
            MapPage.AddMark(tour);

            TapMark(map, tour, AppResources.InsertRwp); // on the line of the first leg
            await DragHandle(map);
            await Until(() => tour.PointsCount == 3);
            // A new first point before RWPs[0], placed by dragging the handle east.
            TapMark(map, new RouteWaypointEx(tour.RWPs[0], tour), AppResources.AddNewRwpFirst);
            await DragHandle(map);
            await Until(() => tour.PointsCount == 4);
            // RWPs[3] is the last of four points; the new end point goes after it.
            TapMark(map, new RouteWaypointEx(tour.RWPs[3], tour), AppResources.AddNewRwpEnd);
            await DragHandle(map);
            await Until(() => tour.PointsCount == 5);

            // each new point lies east of where its handle appeared: the first point, the leg's middle, the last point
            var lon = tour.RWPs.Select(r => r.Coordinate.Longitude).ToList();
            // Expected order: new first point, old first point, the inserted middle point, old
            // last point, new last point.
            Assert.True(lon[0] > 11.0 && lon[1] == 11.0 && lon[2] > 11.05 && lon[2] < 11.1 && lon[3] == 11.1 && lon[4] > 11.1, string.Join(" ", lon));
            await Until(() => _db.GetRouteWaypoints((Route)tour.Mark).Count == 5);
        });

        [Fact]
        public Task SettingsChangedOnTheWay_LetTheScreenOff_StopFollowing_AndShowTheCenterWithBiggerButtons() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            var settings = new MainSettingsPage();
            await map.Navigation.PushAsync(settings);
            // Each button toggles one setting: screen on, auto center and showing the center
            // coordinates.
            foreach (var text in new[] { AppResources.SettingsScreenOn, AppResources.SettingsAutoCenter, AppResources.MapSettingsDisplayCenterCoords })
                ((IButtonController)All(settings).OfType<Button>().First(b => b.Text == text)).SendClicked();
            All(settings).OfType<OptionPicker<float>>().First().Children.OfType<Picker>().Single().SelectedIndex = 4; // navigation font size XL
            await map.Navigation.PopAsync();

            Assert.Equal(false, ((Platform)(object)App.HelperOS).Values["KeepScreenOn"]); // on by default, as the map set it when it opened
            Assert.Contains("Center " + Coordinatesystems.ToStringCoo(Center), Field<Label>(map, "lblZoom").Text);
            // The bigger buttons show in the height of the bottom grid's first row, compared to
            // three decimals.
            Assert.Equal(HelperXF.ButtonSize * 2.2f * 0.7f, Field<Grid>(map, "gridBottom").RowDefinitions[0].Height.Value, 3);
            Fix(47.01, 11.02);
            Assert.True(Coordinate.IsCoordinatesClose(Center, MapPage.MapControl.Center)); // no longer follows my position
        });
    }
}
