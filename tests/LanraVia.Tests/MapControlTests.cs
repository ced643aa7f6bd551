/*
 * Drives MapControl the way a user and the map page would, without a device. TestPlatform installs
 * a minimal Xamarin.Forms platform that runs main-thread work inline. NewMap gives the canvas a
 * fixed size, so conversions between pixels and coordinates are repeatable. The tests set zoom,
 * centre or a visible area, send raw SkiaSharp touch events to the canvas to tap, drag and pinch,
 * and check the control's events, marks and layers. The last test first builds a tile file and a
 * tile cache on disk, then polls until every visible layer has rendered.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brinorel.MapEngine;
using LanraVia.Db;
using LanraVia.Geo;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace LanraVia.Tests
{
    public class MapControlTests
    {
        /// <summary>
        /// A fixed centre, so pixel positions in every test are the same on each run. The marks
        /// below lie near it, inside the 400 x 300 view.
        /// </summary>
        private static readonly Coordinate Innsbruck = new Coordinate(47.2692, 11.4041);

        /// <summary>
        /// A map control laid out at 400 x 300 pixels, centred on Innsbruck at zoom 10.
        /// </summary>
        private static (MapControl map, SKCanvasView canvas) NewMap()
        {
            // Device.PlatformServices has to be set before the control creates its Xamarin.Forms
            // elements.
            TestPlatform.Init();
            var map = new MapControl(null, null);
            // The drawing surface is the only SKCanvasView among the layout's children. Touches
            // are sent to it, and its size becomes the view size.
            var canvas = ((RelativeLayout)map.UIControl).Children.OfType<SKCanvasView>().Single();
            // From here on the view is 400 x 300 pixels, with centre pixel (200, 150).
            canvas.Layout(new Rectangle(0, 0, 400, 300));
            map.Center = Innsbruck;
            map.Zoom = 10;
            return (map, canvas);
        }

        [Fact]
        public void ZoomAndCenterSetTheVisibleDetail()
        {
            var (map, _) = NewMap();

            // at zoom 10 the world is 256 * 2^10 pixels wide, so 400 pixels span 400 / 262144 of 360°
            var area = map.CurrentVisibleMapDetail;
            Assert.Equal(360.0 * 400 / 262144, area.WidthInDegrees, 6);
            Assert.Equal(Innsbruck.Longitude, area.Center.Longitude, 6);
            Assert.True(area.North > Innsbruck.Latitude && area.South < Innsbruck.Latitude);

            // One zoom level more halves the width. At zoom 11 the world is 524288 pixels wide, so
            // 400 pixels span 400 / 524288 of 360°, which the assertion writes as 200 / 262144.
            map.Zoom = 11;
            Assert.Equal(360.0 * 200 / 262144, map.CurrentVisibleMapDetail.WidthInDegrees, 6);

            // an area given to the map is shown whole and centred; here its width fills the view
            var wanted = new LocationArea(48.2, 11.3, 48.0, 11.9);
            map.CurrentVisibleMapDetail = wanted;
            var shown = map.CurrentVisibleMapDetail;
            Assert.Equal(wanted.Center.Longitude, shown.Center.Longitude, 6);
            Assert.Equal(wanted.WidthInDegrees, shown.WidthInDegrees, 6);
            // The area is 0.6° wide and 0.2° high. At 48° north, 0.2° of latitude takes about as
            // much height as 0.3° of longitude takes width, so the width limits the scale. When
            // the width fills 400 pixels, the height needs only about 200 of the 300 pixels, so
            // more is shown above and below.
            Assert.True(shown.North > wanted.North && shown.South < wanted.South);
        }

        [Fact]
        public void DetailGivenBeforeTheLayoutIsShownOnceTheMapHasItsSize()
        {
            // This control never calls NewMap, so the area is set while the canvas still has no
            // size.
            TestPlatform.Init();
            var map = new MapControl(null, null);
            var wanted = new LocationArea(48.2, 11.3, 48.0, 11.9);
            map.CurrentVisibleMapDetail = wanted;

            ((RelativeLayout)map.UIControl).Children.OfType<SKCanvasView>().Single().Layout(new Rectangle(0, 0, 400, 300));

            // The area set before the canvas had a size must be shown with its width once Layout
            // supplies the 400 x 300 size.
            Assert.Equal(wanted.WidthInDegrees, map.CurrentVisibleMapDetail.WidthInDegrees, 6);
        }

        [Fact]
        public async Task TapOnWaypointClicksTheMarkAndBesideItTheMap()
        {
            var (map, canvas) = NewMap();
            // The tap below lands 5 pixels right of and 5 above the hut's position and must still
            // hit the mark.
            var hut = new WaypointEx(new Waypoint { Name = "Hut", Coordinate = new Coordinate(47.28, 11.42), Symbol = "g16a_square", Size1 = 100, Visible = true });
            map.AddWaypoint(hut);

            // The events are awaited through TaskCompletionSource. TrySetResult lets a repeated
            // event pass without throwing.
            var markclick = new TaskCompletionSource<IMarkEx>();
            var mapclick = new TaskCompletionSource<Coordinate>();
            map.OnMarkClicked += (markex, coo, segment, px, py, marker) => markclick.TrySetResult(markex);
            map.OnMapClicked += coo => mapclick.TrySetResult(coo);

            // The hut's pixel in the current view is the base for both taps.
            map.CurrentView.CoordinateToPixel(((Waypoint)hut.Mark).Coordinate, out double x, out double y);
            Tap(canvas, (float)x + 5, (float)y - 5);
            // WaitAsync limits the wait to 10 seconds, so a click that never comes fails the test
            // instead of hanging it.
            Assert.Same(hut, await markclick.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            // A tap that hits a mark must not also raise a map click.
            Assert.False(mapclick.Task.IsCompleted);

            // 100 pixels to the right is clear of the mark, so the map itself is clicked there.
            Tap(canvas, (float)x + 100, (float)y);
            var clicked = await mapclick.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var expected = map.CurrentView.PixelToCoordinate(x + 100, y);
            // The clicked coordinate must equal the tapped pixel converted back through the view.
            // Because x grew, it lies east of the hut's longitude.
            Assert.True(Coordinate.IsCoordinatesClose(expected, clicked, 1e-6));
            Assert.True(clicked.Longitude > 11.42);
        }

        [Fact]
        public void DragMovesTheMapWithTheFinger()
        {
            var (map, canvas) = NewMap();
            var centerchanges = 0;
            map.OnMapCenterChanged += () => centerchanges++;
            // The coordinate under the centre pixel, before the finger moves.
            var under = map.CurrentView.PixelToCoordinate(200, 150);

            // Press, two moves and a release with touch id 1 make one drag from (200, 150) to
            // (300, 250), a shift of 100 by 100 pixels.
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(200, 150)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, new SKPoint(260, 190)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Moved, new SKPoint(300, 250)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(300, 250)));

            // what was under the finger is under it still
            map.CurrentView.CoordinateToPixel(under, out double x, out double y);
            Assert.Equal(300, x, 6);
            Assert.Equal(250, y, 6);
            // Two Moved events gave two centre changes in all.
            Assert.Equal(2, centerchanges);
        }

        [Fact]
        public void TwoFingersSpreadToTwiceTheirDistanceZoomInOneLevelWithoutClicking()
        {
            var (map, canvas) = NewMap();
            var clicks = 0;
            map.OnMapClicked += coo => clicks++;

            // The two fingers start 100 pixels apart. Finger 2 moves so they end 200 apart, twice
            // the distance, and the zoom goes from 10 to 11.
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(150, 150)));
            canvas.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Pressed, new SKPoint(250, 150)));
            canvas.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Moved, new SKPoint(350, 150)));
            canvas.SendTouch(new SKTouchEventArgs(2, SKTouchAction.Released, new SKPoint(350, 150)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(150, 150)));

            Assert.Equal(11, map.Zoom, 5);
            // Once a second finger is down the gesture is a pinch, so neither release may raise a
            // map click.
            Assert.Equal(0, clicks);
        }

        [Fact]
        public void LoadedMarksLeaveOutTheCursorAndTellWhenAllAreHidden()
        {
            var (map, _) = NewMap();
            var hut = new WaypointEx(new Waypoint { Name = "Hut", Coordinate = Innsbruck, Visible = true });
            map.AddWaypoint(hut);
            // The cursor is drawn on the map, yet it must not appear among the loaded waypoint
            // marks.
            map.CursorLocation = new Coordinate(47.3, 11.5);

            Assert.Equal(new IMarkEx[] { hut }, map.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, out bool all_hidden));
            Assert.False(all_hidden);

            // A hidden mark drops out of the loaded list and sets all_hidden, and the control
            // still holds it.
            map.HideMark(hut);
            Assert.Empty(map.GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, out all_hidden));
            Assert.True(all_hidden);
            Assert.True(map.ContainsMark(hut));
        }

        [Fact]
        public async Task AfterARestart_OnlineMapWithTheTilesOfTheViewCached_LetsEveryVisibleLayerRenderWithoutAChangeOfView()
        {
            // A new folder per run holds the tile file and later serves as the data root for the
            // tile cache.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mapcontrol_" + Guid.NewGuid().ToString("N"))).FullName;
            byte[] green, noise;
            using (var bitmap = new SKBitmap(256, 256))
            {
                bitmap.Erase(SKColors.Green);
                green = SKImage.FromBitmap(bitmap).Encode().ToArray();
                var random = new Random(1);
                // Seed 1 gives the same noise on every run. OR-ing 0xff000000 makes each pixel
                // fully opaque.
                bitmap.Pixels = bitmap.Pixels.Select(_ => new SKColor((uint)random.Next() | 0xff000000)).ToArray();
                noise = SKImage.FromBitmap(bitmap).Encode().ToArray(); // slow to decode
            }
            // an imported map around Innsbruck at zoom 12
            var file = Path.Combine(folder, "inn.mbtiles");
            using (var db = new SQLite.SQLiteConnection(file))
            {
                db.Execute(LanraVia.Tiles.MapBoxTile.CreateTableCommand);
                // 14 columns by 13 rows of zoom-12 tiles around Innsbruck's column, about 2177.
                // Stored as the row 4095 - y, because MBTiles rows count up from the bottom and
                // 4095 is 2^12 - 1.
                for (int x = 2171; x <= 2184; x++)
                    for (int y = 1430; y <= 1442; y++)
                        db.Execute("INSERT INTO tiles (zoom_level, tile_column, tile_row, tile_data) VALUES (?, ?, ?, ?)", 12, x, 4095 - y, noise);
            }
            TestPlatform.Init();
            var map = new MapControl(new DictSettings(), null);
            ((RelativeLayout)map.UIControl).Children.OfType<SKCanvasView>().Single().Layout(new Rectangle(0, 0, 400, 300));
            map.Center = Innsbruck;
            map.Zoom = 10;

            // the imported map (file maps over web tile maps), the online map with its tiles of the view cached by the last start, and a waypoint
            await map.AddMap(new MapEx(new MapItem { Name = "Inn", Url = file, Layer = 10 }, null));
            // UseCache lets the layer take tiles from the cache filled below.
            var online = new MapItem { Name = "Osm", Url = "https://tile.example.org/{0}/{1}/{2}.png", UseCache = true };
            var root = PlatformDependant.AppDataRootFolder;
            PlatformDependant.AppDataRootFolder = folder; // the tile cache's place
            try
            {
                // A 5 x 5 block of zoom-10 tiles around Innsbruck's tile at about (544, 359),
                // saved under the map's name. The view shows less than two tiles across, so the
                // block covers it.
                for (int x = 542; x <= 546; x++)
                    for (int y = 357; y <= 361; y++)
                        DbHelper.GetMapCache(online.Name, EnumsConsts.eDatatypes.MapTile).SaveMapTile(10, x, y, green);
                // AddMap is awaited while the temporary root is still in place, so the map finds
                // the tiles just saved.
                await map.AddMap(new MapEx(online, null));
            }
            finally
            {
                PlatformDependant.AppDataRootFolder = root;
            }
            map.AddWaypoint(new WaypointEx(new Waypoint { Name = "Hut", Coordinate = new Coordinate(47.28, 11.42), Visible = true }));
            map.UpdateMapParams(); // as the map page does when it is shown

            var layers = map.LayerManager.VisibleOrderedLayer();
            // Polls up to 500 times with a 20 ms pause, about 10 seconds, until every layer has a
            // render result. The view is not changed meanwhile.
            for (int i = 0; i < 500 && layers.Any(l => l.RenderResult == null); i++)
                await Task.Delay(20);
            // The order from bottom to top: the online tiles, the imported file map over them,
            // then the waypoint.
            Assert.Equal(new[] { "Osm", "Inn", "Hut" }, layers.Select(l => l.MarkEx.Mark.Name));
            Assert.All(layers, l => Assert.NotNull(l.RenderResult));
            // The control is closed before its folder is removed. If a file is still open, Delete
            // throws an IOException, and that exception is ignored.
            map.Close();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// A press and release at one point with touch id 1, which the control reads as a tap.
        /// </summary>
        private static void Tap(SKCanvasView canvas, float x, float y)
        {
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Pressed, new SKPoint(x, y)));
            canvas.SendTouch(new SKTouchEventArgs(1, SKTouchAction.Released, new SKPoint(x, y)));
        }

        /// <summary>
        /// Test helper: the least of a Xamarin.Forms platform, running main-thread work at once.
        /// </summary>
        internal class TestPlatform : IPlatformServices
        {
            /// <summary>
            /// Sets the platform only while none is set. Later calls, from any test, keep the one
            /// already there.
            /// </summary>
            public static void Init()
            {
                // the getter throws while no platform is set
                try { _ = Device.PlatformServices; }
                catch (InvalidOperationException) { Device.PlatformServices = new TestPlatform(); }
            }

            public bool IsInvokeRequired => false;
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public string RuntimePlatform => "Test";
            /// <summary>
            /// Runs the action at once on the calling thread, so work posted to the main thread
            /// completes inline.
            /// </summary>
            public void BeginInvokeOnMainThread(Action action) => action();
            public Ticker CreateTicker() => null;
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            /// <summary>
            /// Both hashes return their input unchanged.
            /// </summary>
            public string GetHash(string input) => input;
            public string GetMD5Hash(string input) => input;
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(null);
            public IIsolatedStorageFile GetUserStoreForApplication() => null;
            public void OpenUriAction(Uri uri) { }
            /// <summary>
            /// The callback is never called, so timers never fire here.
            /// </summary>
            public void StartTimer(TimeSpan interval, Func<bool> callback) { }
            public void QuitApplication() { }
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        }
    }
}
