/*
 * Renders marks and maps through the layer engine without a map control. A LayerManager holds the
 * layers, and a CurrentView fixes centre, zoom and pixel size. Render has each visible layer, in
 * order, update for the view and then draws its result with SkiaRenderer onto a white bitmap. The
 * layers reach their control only through the DispatchProxy Control, which answers with the layer
 * manager, the view and a progress callback. The tests read single pixels at coordinates through
 * At and compare colours. xUnit runs the tests of the WebServices collection one after another.
 */
using Brinorel.MapEngine;
using Brinorel.MapEngine.Layer;
using Brinorel.MapEngine.Skia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;
using LanraVia.Qmv;
using SkiaSharp;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LanraVia.Tests
{
    [Collection("WebServices")]
    public class MapEngineTests : IDisposable
    {
        /// <summary>
        /// A per-instance folder for the files these tests write.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "mapengine_" + Guid.NewGuid().ToString("N"));

        public MapEngineTests()
        {
            Directory.CreateDirectory(_folder);
            // Runs once per instance, before any layer draws.
            SkiaHelper.InitStyleFactory();
        }

        public void Dispose()
        {
            // If a file in the folder is still open, the IOException is ignored.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// The map control as the layers see it: its layer manager and current view.
        /// </summary>
        public class Control : DispatchProxy
        {
            public LayerManager Layers;
            public CurrentView View;

            /// <summary>
            /// Answers by method name for the three property getters. Every other call gets null.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args) =>
                method.Name == "get_LayerManager" ? Layers : method.Name == "get_CurrentView" ? (object)View
                : method.Name == "get_ReportProgress" ? new ReportProgressDelegate((m, s, p) => true) : null;
        }

        static ITheNewMapControl MapControl(LayerManager layers, CurrentView view)
        {
            // Every call on the returned ITheNewMapControl goes to Control.Invoke. Casting through
            // object reaches the proxy's fields so they can be filled.
            var control = DispatchProxy.Create<ITheNewMapControl, Control>();
            ((Control)(object)control).Layers = layers;
            ((Control)(object)control).View = view;
            return control;
        }

        /// <summary>
        /// What the map control does for a view: each visible layer renders, then is drawn in order.
        /// </summary>
        static async Task<SKBitmap> Render(LayerManager layers, CurrentView view)
        {
            // The bitmap has the view's pixel size, so any coordinate inside the view gives a
            // pixel inside the bitmap.
            var bitmap = new SKBitmap((int)view.Width, (int)view.Height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                var renderer = new SkiaRenderer();
                foreach (var layer in layers.VisibleOrderedLayer())
                {
                    // Each layer is awaited in turn and drawn right after its update, so later
                    // layers draw on top.
                    await layer.ViewHasChanged(MapControl(layers, view), view, true, CancellationToken.None);
                    renderer.Draw(canvas, view, layer.RenderResult);
                }
            }
            return bitmap;
        }

        static async Task<RouteEx> Route()
        {
            // A route from A to B, both at 50.005° north, from 9.985° to 10.015°, with an offroad
            // profile. CalculateAsync(null) computes it.
            var routeex = new RouteEx(new Route { Name = "tour", Color1 = HelperX.Argb2Color(255, 0, 160, 0), Size1 = 200, Profile = new Profile(OptionFlags.EngineOffroad) });
            routeex.RWPs = new List<RouteWaypoint> { new RouteWaypoint { Name = "A", Lat = 50.005, Lon = 9.985 }, new RouteWaypoint { Name = "B", Lat = 50.005, Lon = 10.015 } };
            await routeex.CalculateAsync(null);
            return routeex;
        }

        /// <summary>
        /// The fractional pixel position is cut to int before the colour is read.
        /// </summary>
        static SKColor At(SKBitmap bitmap, CurrentView view, double lat, double lon)
        {
            view.CoordinateToPixel(new Coordinate(lat, lon), out double x, out double y);
            return bitmap.GetPixel((int)x, (int)y);
        }

        [Fact]
        public async Task TrackRouteAndWaypoint_AreDrawnInTheirColours()
        {
            string symbol;
            using (var black = new SKBitmap(16, 16))
            {
                black.Erase(SKColors.Black);
                // A 16 x 16 black image, encoded and stored as base64 in the waypoint's Symbol.
                symbol = Convert.ToBase64String(SKImage.FromBitmap(black).Encode().ToArray());
            }
            // A blue track 200 wide along 49.995° north, from 9.985° to 10.015°.
            var trackex = new TrackEx(new Track { Name = "ride", Color1 = HelperX.Argb2Color(255, 0, 0, 255), Size1 = 200 });
            foreach (var lon in new[] { 9.985, 10.0, 10.015 })
                trackex.AppendPoint(new Coordinate(49.995, lon), false, 0);
            var routeex = await Route();
            var wp = new Waypoint { Name = "Camp", Lat = 50.0, Lon = 10.0, Symbol = symbol, Color1 = HelperX.Argb2Color(255, 255, 0, 0), Size1 = 100 };

            var layers = new LayerManager(null, null);
            foreach (var markex in new[] { trackex, routeex, DbHelper.NewMarkEx(wp) })
                layers.Add(markex);
            var view = new CurrentView(new Coordinate(50.0, 10.0), 14, 400, 300);

            var bitmap = await Render(layers, view);

            // Pixels at 9.995 and 10.008 lie between the track's points, so the line must be drawn
            // between them. The route at 50.005 is green. The waypoint shows its red Color1, not
            // the black of its symbol, and 50.0 / 9.99 touches no mark and stays white.
            Assert.Equal(new SKColor(0, 0, 255), At(bitmap, view, 49.995, 9.995));
            Assert.Equal(new SKColor(0, 0, 255), At(bitmap, view, 49.995, 10.008));
            Assert.Equal(new SKColor(0, 160, 0), At(bitmap, view, 50.005, 9.995));
            Assert.Equal(SKColors.Red, At(bitmap, view, 50.0, 10.0));
            Assert.Equal(SKColors.White, At(bitmap, view, 50.0, 9.99));
        }

        [Fact]
        public async Task MovedView_ShowsTheRecordingInPlace_UntilTheZoomChanges()
        {
            var routeex = await Route();
            var layers = new LayerManager(null, null);
            var layer = layers.Add(routeex);
            // The first render, at the original view, fills layer.RenderResult, which is reused
            // below.
            await Render(layers, new CurrentView(new Coordinate(50.0, 10.0), 14, 400, 300));
            var panned = new CurrentView(new Coordinate(50.002, 10.004), 14, 400, 300);
            var zoomed = new CurrentView(new Coordinate(50.002, 10.004), 14.5, 400, 300, 20);

            var bitmap = new SKBitmap(400, 300);
            using (var canvas = new SKCanvas(bitmap))
                new SkiaRenderer().Draw(canvas, zoomed, layer.RenderResult);

            Assert.Equal(new SKColor(0, 160, 0), At(bitmap, zoomed, 50.005, 9.998));
            Assert.Equal(new SKColor(0, 160, 0), At(bitmap, zoomed, 50.005, 10.01));
            // A pan alone needs no new render. A different zoom does.
            Assert.False(await layer.ViewHasChanged(MapControl(layers, panned), panned, false, CancellationToken.None));
            Assert.True(await layer.ViewHasChanged(MapControl(layers, zoomed), zoomed, false, CancellationToken.None));
        }

        [Fact]
        public async Task OfflineTileMap_TileIsDrawnWhereItLies()
        {
            var file = Path.Combine(_folder, "test.mbtiles");
            using (var red = new SKBitmap(256, 256))
            using (var db = new SQLiteConnection(file))
            {
                red.Erase(SKColors.Red);
                db.Execute(LanraVia.Tiles.MapBoxTile.CreateTableCommand);
                // the tile of 50°N 10°E at zoom 14 is x 8647, y 5556; MBTiles rows count from the bottom
                db.Execute("INSERT INTO tiles (zoom_level, tile_column, tile_row, tile_data) VALUES (?, ?, ?, ?)", 14, 8647, 16383 - 5556, SKImage.FromBitmap(red).Encode().ToArray());
            }
            var layers = new LayerManager(null, null);
            // The layer is built by hand, outside the layer manager, and made visible.
            var layer = new MercatorTileLayer(new MapEx(new MapItem { Name = "Mb", Url = file }, null), "") { IsVisible = true };
            // At zoom 12 the zoom-14 tile spans 256 / 4 = 64 pixels. It covers about 9.9976° to
            // 10.0195° east, so 10.01 falls on it and 9.99 and 10.03 do not.
            var view = new CurrentView(new Coordinate(50.0, 10.0), 12, 400, 300);

            await layer.ViewHasChanged(MapControl(layers, view), view, true, CancellationToken.None);
            var bitmap = new SKBitmap(400, 300);
            using (var canvas = new SKCanvas(bitmap))
                new SkiaRenderer().Draw(canvas, view, layer.RenderResult);

            Assert.Equal(SKColors.Red, At(bitmap, view, 50.0, 10.01));
            Assert.NotEqual(SKColors.Red, At(bitmap, view, 50.0, 9.99));
            Assert.NotEqual(SKColors.Red, At(bitmap, view, 50.0, 10.03));
        }

        [Fact]
        public async Task VectorMap_LinesAreDrawnWithTheRenderTheme()
        {
            var file = Path.Combine(_folder, "testland.qmv");
            var map = new MapItem { Name = "Testland", Url = file, MaxZoomLevel = 16, Vecmapsettings = new VecmapSettings { RenderTheme = "t.xml" } };
            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file)))
            {
                vecmap.CreateNewWithMarkex(map, true);
                // Raw rows are written between creating and finalizing the map.
                var db = vecmap.Connection;
                db.Execute("INSERT INTO Styles (Id, Tags) VALUES (?, ?)", 1, "highway=primary\nname=B1");
                // The points are float pairs of latitude and longitude, here (50.0, 9.98) and
                // (50.0, 10.02), turned into bytes in the machine's byte order.
                var points = new[] { 50.0f, 9.98f, 50.0f, 10.02f }.SelectMany(BitConverter.GetBytes).ToArray();
                // North and south are both 50.0, and east and west are the line's two ends.
                db.Execute("INSERT INTO Lines (StyleId, Zoom, North, South, East, West, Label, Info, Points) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", 1, 10, 50.0, 50.0, 10.02, 9.98, "name=B1", "", points);
                // The theme draws primary roads red and 4 wide from zoom 8. The map finds it by
                // the name t.xml in its Vecmapsettings.
                db.Execute("INSERT INTO RenderThemes (Name, Xml) VALUES (?, ?)", "t.xml",
                    "<rendertheme xmlns='http://mapsforge.org/renderTheme' map-background='#f8f8f8'>" +
                    "<rule e='way' k='highway' v='primary' zoom-min='8'><line stroke='#ff0000' stroke-width='4'/></rule></rendertheme>");
                vecmap.FinalizeNewMapWithMarkex(null, false);
            }

            var layers = new LayerManager(null, null);
            layers.Add(new MapEx(map, null));
            var view = new CurrentView(new Coordinate(50.0, 10.0), 14, 400, 300);

            var bitmap = await Render(layers, view);

            // A vector map file becomes a QmvLayer and serves as the main layer.
            Assert.IsType<QmvLayer>(layers.MainLayer);
            Assert.Equal(SKColors.Red, At(bitmap, view, 50.0, 9.99));
            Assert.Equal(SKColors.Red, At(bitmap, view, 50.0, 10.01));
            // A point 0.003° north of the line must stay white.
            Assert.Equal(SKColors.White, At(bitmap, view, 50.003, 10.0));
        }

        [Fact]
        public async Task PackageVectorMap_ShownInMap_DrawsItsAreaRoadsAndPois_AndATapFindsThePoi()
        {
            // the map of the package Testland, installed as Import reads it: the map item stored in the file
            var file = Path.Combine(_folder, "testland.qmv");
            // The packaged map is an embedded resource of the web services assembly, copied into
            // the test folder.
            using (var res = typeof(WebServices.WebServicesHost).Assembly.GetManifestResourceStream("data/packages/testland/testland.qmv"))
            using (var f = File.Create(file))
                res.CopyTo(f);
            MapItem map;
            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file, true)))
            {
                vecmap.OpenForRead(null);
                map = vecmap.Map;
            }
            var layers = new LayerManager(null, null);
            var markex = new MapEx(map, null);
            layers.Add(markex);
            // "Show in map" centres on the map's area
            var view = new CurrentView(markex.BoundingBox.Center, 15, 800, 600);

            var bitmap = await Render(layers, view);

            Assert.IsType<QmvLayer>(layers.MainLayer);
            // The colours the packaged theme gives a main road, a park and two POI symbols at
            // these coordinates.
            Assert.Equal(new SKColor(0xe0, 0x60, 0x10), At(bitmap, view, 50.1095, 8.6750));   // Mainzer Landstraße
            Assert.Equal(new SKColor(0xa0, 0xd8, 0x90), At(bitmap, view, 50.1150, 8.6640));   // the park
            Assert.Equal(new SKColor(220, 30, 30), At(bitmap, view, 50.1078, 8.6650));        // the fuel station's symbol
            Assert.Equal(new SKColor(30, 80, 220), At(bitmap, view, 50.1112, 8.6737));        // the hotel's symbol
            // a tap near the hotel asks the map's POIs there, as the map page does
            var pois = await markex.VectorMap.GetClosestPoisAsync(50.1113, 8.6738, 15f, 0.001);
            // Only one POI lies in that radius, and its label gives the name.
            Assert.Equal("Steigenberger Frankfurter Hof", QmvHelper.BuildNameFromLabel(pois.Single(), ""));
        }

        [Fact]
        public async Task OnlinePoiLayer_DrawsThePoisOfACategory_ThoughAnotherHasNoneInTheView()
        {
            var root = PlatformDependant.AppDataRootFolder;
            PlatformDependant.AppDataRootFolder = _folder; // the layer's POI cache
            // The Cache subfolder is created under the temporary root before the layer uses it.
            Directory.CreateDirectory(Path.Combine(_folder, "Cache"));
            try
            {
                // petrol stations lie in Frankfurt, camp sites don't
                var map = (MapItem)LanraVia.Portal.OsmPoisOverpass.Map.Clone;
                var settings = map.Vecmapsettings;
                // One category has POIs in the view and one has none. The empty one must not keep
                // the other from being drawn.
                settings.VisiblePoiCategories = new List<string> { "Camping", "Petrol" };
                map.Vecmapsettings = settings;
                var layers = new LayerManager(null, null);
                layers.Add(new MapEx(map, null));
                var view = new CurrentView(new Coordinate(50.108, 8.651), 15, 400, 300);

                // The layer gets the POIs for this view while Render updates it, and then draws
                // them.
                var bitmap = await Render(layers, view);

                Assert.Contains(bitmap.Pixels, p => p != SKColors.White);   // Aral Mainzer Landstraße
            }
            finally
            {
                PlatformDependant.AppDataRootFolder = root;
            }
        }
    }
}
