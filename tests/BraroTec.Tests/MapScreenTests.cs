using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BraroTec.Db;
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

namespace BraroTec.Tests
{
    /// <summary>
    /// The map screen as the start page's Map tile opens it, over a test database, driven through
    /// its buttons and handlers.
    /// </summary>
    public class MapScreenTests : IDisposable
    {


        static readonly Coordinate Center = new Coordinate(47.0, 11.0);
        readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mapscreen-" + Guid.NewGuid().ToString("N"))).FullName;
        ViewModel _db, _logs;
        MapPage _map;

        public void Dispose()
        {
            _map?.SendDisappearing();
            _db?.Dispose();
            _logs?.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The map opened from the start page over a database holding one visible waypoint and one
        /// visible track, GPS on without a fix yet.
        /// </summary>
        async Task<MapPage> OpenMap(bool withVectorMap = false)
        {
            Forms.Init();
            Headless.Answers.Clear();
            App.Settings = new DictSettings { MapCenter = Center, MapZoomlevel = 12, GpsActive = true, CursorLocation = Center, MapSettingsCursorAddress = false };
            DefaultStyles.InitDefaultStyles(null);
            _db = StandardDb.Create(_folder, DbType.MyData);
            _logs = StandardDb.Create(_folder, DbType.GpsOnlineLogs);
            var wp = new Waypoint { Name = "Hut", Coordinate = new Coordinate(47.001, 11.001), Visible = true };
            _db.SetDefaultCategorieIfNull(wp);
            _db.SaveMark(wp);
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
            App.AllMyData = Platform.Create<IAllDatatabases>(("AllDBs", new List<ViewModel> { _db }), ("ActiveDb", _db), ("GpsOnlineLogs", _logs), ("RootFolder", _folder), ("GetFiles", new List<string>()));
            App.HelperOS = Platform.Create<IHelperOS>();
            App.GpsListener = Platform.Create<IGpsListener>(("MyLocation", new CurrentLocation(App.Settings) { Viewmodel = _logs }), ("GpsActive", true));
            App.NaviHelper = new ActiveNavi(App.Settings, _logs);

            // one map page per process, as in the app: start each test with a new one
            typeof(MapPage).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            Application.Current = new Application { MainPage = new NavigationPage(new ContentPage { Title = "Start" }) };
            Headless.Show(Application.Current.MainPage);
            MapPage.ShowMapWindow();
            _map = await Until(() => HelperXF.CurrentPage as MapPage);
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, true).Count > 0);
            return _map;
        }

        static async Task<T> Until<T>(Func<T> value)
        {
            for (int i = 0; i < 250; i++)
            {
                var v = value();
                if (v is bool b ? b : v != null)
                    return v;
                await Task.Delay(20);
            }
            throw new TimeoutException();
        }

        static IEnumerable<Element> All(Element root) =>
            new[] { root }.Concat(((IElementController)root).LogicalChildren.SelectMany(All));

        static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        static void Click(object owner, string button) => ((IButtonController)Field<Button>(owner, button)).SendClicked();

        static void Fix(double lat, double lon)
        {
            var gps = App.GpsListener.MyLocation;
            gps.Status = CurrentLocation.eStatus.Ok;
            gps.Location = new Coordinate(lat, lon);
        }

        static Page Modal => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault();

        /// <summary>The route options dialog: OK once the route is calculated.</summary>
        static async Task ConfirmRouteOptions()
        {
            var ok = await Until(() => (Modal as ContentPage)?.Content is View v ? All(v).OfType<Button>().FirstOrDefault(b => b.Text == AppResources.DialogOk && b.IsEnabled) : null);
            ((IButtonController)ok).SendClicked();
            await Until(() => Modal == null);
        }

        [Fact]
        public Task OpensWithTheMarksOfTheDatabaseAtTheSavedCenter_AndDrawsThem() => Headless.Run(async () =>
        {
            await OpenMap();

            Assert.Equal("Hut", MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false).Single().Mark.Name);
            Assert.Equal("Walk", MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Track, false).Single().Mark.Name);
            Assert.True(Coordinate.IsCoordinatesClose(Center, MapPage.MapControl.Center));
            var canvas = All(MapPage.MapControl.UIControl).OfType<SKCanvasView>().Single();
            canvas.Layout(new Rectangle(0, 0, 400, 600));
            // the map renders in the background and paints what it has rendered
            await Until(() => { using (var picture = canvas.Snapshot()) return picture.Pixels.Distinct().Count() > 1; });
        });

        [Fact]
        public Task ZoomInTwiceHalvesTheVisibleArea() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            double before = MapPage.CurrentVisibleMapDetail.WidthInDegrees;

            Click(map, "btnZoomIn");
            Click(map, "btnZoomIn");

            Assert.Equal(13, MapPage.MapControl.Zoom);
            Assert.Equal(before / 2, MapPage.CurrentVisibleMapDetail.WidthInDegrees, 6);
        });

        [Fact]
        public Task GpsFixWithFollowOnMovesTheCenter() => Headless.Run(async () =>
        {
            await OpenMap();
            Assert.True(App.Settings.AutoCenterLocation);

            Fix(47.01, 11.02);

            Assert.True(Coordinate.IsCoordinatesClose(new Coordinate(47.01, 11.02), MapPage.MapControl.Center));
        });

        [Fact]
        public Task SaveMyPositionCreatesAWaypointInTheGpsLogs() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            Fix(47.02, 11.03);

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

            Click(cursorInfo, "btnRoutemode");
            await ConfirmRouteOptions();
            var tap = typeof(MapPage).GetMethod("_map_OnMapClicked", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var lon in new[] { 11.0, 11.01, 11.02 })
                tap.Invoke(map, new object[] { new Coordinate(47.0, lon) });
            Assert.Equal(3, cursorInfo.CursorRoute.PointsCount);
            // a route is not saved while it is calculated: wait for the calculation over all three points
            await Until(() => !cursorInfo.CursorRoute.IsBusyRecalc && cursorInfo.CursorRoute.Navi.ResultDirectons?.Count == 3);

            Click(cursorInfo, "btnSave");
            var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
            await editor.SaveChangesIfNessecary(true);

            var route = await Until(() => (Route)_db.FindFirstMark("Cursor Route", EnumsConsts.eDatatypes.Route));
            await Until(() => _db.GetRouteWaypoints(route).Count == 3);
            await Until(() => !cursorInfo.Routemode);
        });

        [Fact]
        public Task TappingAVectorMapPoiOffersItAsAWaypoint() => Headless.Run(async () =>
        {
            var map = await OpenMap(withVectorMap: true);
            map.Layout(new Rectangle(0, 0, 400, 600));
            await Until(() => MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.Map, true).Cast<MapEx>().FirstOrDefault()?.VectorMap);
            HeadlessDialog offered = null;
            Headless.OnDialog = d => { offered = d; d.Answer(d.Buttons.FirstOrDefault()); };
            try
            {
                typeof(MapPage).GetMethod("_map_OnMapClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(map, new object[] { new Coordinate(47.0, 11.0) });
                var editor = await Until(() => HelperXF.CurrentPage as MarkInfoPage);
                Assert.StartsWith("Inn", offered.Buttons.Single());
                Assert.Equal("Inn", editor.Title);
            }
            finally
            {
                Headless.OnDialog = null;
            }
        });

        [Fact]
        public Task NavigationToTheCursorStartsOffroad_AndAFixOnTheWayShortensTheDistance() => Headless.Run(async () =>
        {
            var map = await OpenMap();
            App.Settings.NaviOptions = (int)(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);
            Fix(47.0, 11.0);
            MapPage.SetCursorAndCenter(new Coordinate(47.0, 11.1), false);
            MapPage.SetInfoVisible(true, false, false);

            typeof(CursorInfoControl).GetMethod("btnGoto_Clicked", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Field<CursorInfoControl>(map, "_cursorInfo"), new object[] { null, EventArgs.Empty });
            await ConfirmRouteOptions();
            await Until(() => App.NaviHelper.IsNavigating);
            var navi = App.NaviHelper.ActiveRoute.Navi;
            Assert.IsType<NaviOffroad>(navi);
            double start = navi.ProcessNewLocation(App.GpsListener.MyLocation.Location).DestDistMeter;

            Thread.Sleep(800); // fixes closer than 750 ms apart are not passed on
            Fix(47.0, 11.0997); // 23 m before the destination, at the last point of the straight offroad track

            await Until(() => navi.Status.DestDistMeter < start / 10);
        });
    }
}
