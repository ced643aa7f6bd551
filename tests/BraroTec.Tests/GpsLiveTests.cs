/*
 * Tests the GPS page's tabs and the Live page, built headless on App statics the constructor sets.
 * These are two standard databases in a per-test temp folder, settings with GPS and tracklog off,
 * a last known position in Berlin, and a TestGps receiver. Pages register through SendAppearing or
 * a tab switch. Each test then pushes a position, a satellite table or an NMEA sentence into
 * TestGps and polls labels, images or list sources until the page shows it. Sharing tests read
 * back what was sent with a new AzureRestClient, by the record id the page stored in ShareMyUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BraroTec.GPS;
using BraroTec.License;
using BraroTec.Live;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using LanraVia.Gps;
using LanraVia.Live.Azure;
using LanraVia.Localization;
using LanraVia.Portal.Weather;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;

namespace BraroTec.Tests
{
    /// <summary>
    /// The GPS page (GPS, Tracklogs, Weather, Astro) and the Live page, against the web services stand-in.
    /// </summary>
    [Collection("WebServices")]
    public class GpsLiveTests : IDisposable
    {
        /// <summary>The GPS receiver: the test hands it fixes and satellite tables.</summary>
        class TestGps : IGpsListener
        {
            public CurrentLocation MyLocation { get; set; }
            public bool GpsActive { get; set; }
            public bool IsSimulating { get; set; }
            /// <summary>
            /// Hold the callbacks the page registered; each is null while nobody listens, and tests
            /// call them to deliver data.
            /// </summary>
            public Action<string> Satellites, Nmea;
            /// <summary>
            /// A simulated position goes straight into MyLocation, as a real one does.
            /// </summary>
            public void SimulatorNewLocation(Coordinate location) => MyLocation.Location = location;
            /// <summary>
            /// Unregistering sets the callback to null, which the NMEA test checks after the page
            /// disappears.
            /// </summary>
            public void RequestSatStatus(bool request, Action<string> sat_action) => Satellites = request ? sat_action : null;
            public void RequestNmea(bool request, Action<string> nmea_action) => Nmea = request ? nmea_action : null;
        }

        /// <summary>
        /// The last known position that the weather, tides, astronomy and sharing tests rely on.
        /// </summary>
        static readonly Coordinate Berlin = new Coordinate(52.52, 13.405);
        /// <summary>
        /// A Guid in the name keeps each test instance's folder apart; the constructor creates it
        /// and Dispose deletes it.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "gpslive_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Databases opened for the test and closed in Dispose: index 0 holds the GPS logs, index 1
        /// the shared locations.
        /// </summary>
        readonly List<ViewModel> _open = new List<ViewModel>();
        TestGps _gps;

        /// <summary>The app's statics as the start sets them: GPS logs and shared locations databases, my last position.</summary>
        public GpsLiveTests()
        {
            // The folder must exist before StandardDb.Create puts files into it.
            Directory.CreateDirectory(_folder);
            Forms.Init();
            // Dialog answers left queued by an earlier test would otherwise answer this test's
            // dialogs.
            Headless.Answers.Clear();
            PlatformDependant.BackcolorHex = "888E82";
            // Location allowed but GPS and tracklog off, so pages start without a current position
            // and fall back to MyLastLocation.
            App.Settings = new DictSettings { AllowLocation = true, GpsActive = false, TracklogActive = false, MyLastLocation = Berlin };
            _open.Add(StandardDb.Create(_folder, DbType.GpsOnlineLogs));
            _open.Add(StandardDb.Create(_folder, DbType.SharedLocations));
            // App.AllMyData answers the GpsOnlineLogs and SharedLocations members with the two
            // databases just created.
            App.AllMyData = Platform.Create<IAllDatatabases>(("GpsOnlineLogs", _open[0]), ("SharedLocations", _open[1]));
            // MyLocation is bound to the GPS logs database through Viewmodel.
            App.GpsListener = _gps = new TestGps { MyLocation = new CurrentLocation(App.Settings) { Viewmodel = _open[0] } };
        }

        public void Dispose()
        {
            // Databases are closed before the recursive delete so their files are no longer held
            // open.
            _open.ForEach(v => v.Dispose());
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Labels without text yield null here, which is why some tests check for null before
        /// calling string methods.
        /// </summary>
        static IEnumerable<string> Texts(Element root) => All(root).OfType<Label>().Select(l => l.Text);

        /// <summary>
        /// Clicks the first button whose text matches; First throws if there is none.
        /// </summary>
        static void Tap(Element root, string text) =>
            ((IButtonController)All(root).OfType<Button>().First(b => b.Text == text)).SendClicked();

        [Fact]
        public Task GpsAndTracklogSwitches_ChangeSettingsAndStartPageStatus() => Headless.Run(async () =>
        {
            // A full App built from the statics, with TestGps as its receiver, so the start page
            // and its navigation are real.
            var app = new App(App.AllMyData, App.Settings, App.HelperOS, _gps, null);
            var nav = (NavigationPage)app.MainPage;
            var start = nav.CurrentPage;
            // Yielding once lets the start page come on screen before its buttons are clicked.
            await Task.Yield(); // the start page comes on screen
            // Opens the GPS page from the start page, sets the first switch of tab 0 (GPS) and of
            // tab 1 (tracklog) and returns to the start page.
            async Task SwitchGpsAndTracklog(bool on)
            {
                Tap(start, "GPS");
                await Until(() => nav.CurrentPage is GpsPage);
                var page = (GpsPage)nav.CurrentPage;
                // Each tab is made current before its switch is toggled, as a user would reach it.
                page.CurrentPage = page.Children[0];
                All(page.Children[0]).OfType<Switch>().First().IsToggled = on;
                page.CurrentPage = page.Children[1];
                All(page.Children[1]).OfType<Switch>().First().IsToggled = on;
                await nav.PopAsync();
            }

            await SwitchGpsAndTracklog(true);
            Assert.True(App.Settings.GpsActive && _gps.GpsActive && App.Settings.TracklogActive);
            // The start page's status label joins the GPS state and the tracklog state with " - ",
            // for example "On - On".
            Assert.Contains(AppResources.TextOn + " - " + AppResources.TextOn, Texts(start));

            await SwitchGpsAndTracklog(false);
            // Turning both off must clear the settings and the receiver's GpsActive as well.
            Assert.False(App.Settings.GpsActive || _gps.GpsActive || App.Settings.TracklogActive);
            Assert.Contains(AppResources.TextOff + " - " + AppResources.TextOff, Texts(start));
        });

        [Fact]
        public Task Fix_ShowsOnGpsTab_WithSatellites() => Headless.Run(async () =>
        {
            App.Settings.GpsActive = true;
            // SendAppearing lets the page register with the receiver, for example for satellite
            // data.
            var page = new GpsPage();
            ((IPageController)page).SendAppearing();
            // The third argument, 574, is the altitude the page must show as
            // Units.ToStringAlt(574).
            var fix = new Coordinate(47.26, 11.39, 574, 90, 0, DateTime.UtcNow, 0, 0, 0);

            // The status is set to Ok before the position is assigned.
            _gps.MyLocation.Status = CurrentLocation.eStatus.Ok;
            _gps.MyLocation.Location = fix;
            // Calling the registered callback fails with a null reference if the page did not ask
            // for satellite data.
            _gps.Satellites("Prn     Azim     Elev    Snr\n07      045        60       =====");

            // The position appears in the same format Units.ToStringCoo produces.
            await Until(() => Texts(page).Contains(Units.ToStringCoo(fix)));
            Assert.Contains(Units.ToStringAlt(574), Texts(page));
            // The satellite table is shown as text, so some label contains a row of it.
            Assert.Contains(Texts(page), t => t != null && t.Contains("07      045"));
        });

        [Fact]
        public Task CompassReading_TurnsTheRoseOfTheGpsTab() => Headless.Run(() =>
        {
            var page = new GpsPage();
            ((IPageController)page).SendAppearing();

            // A reading of 90 degrees turns the rose by 360 − 90 = 270, against the device's
            // heading.
            Xamarin.Essentials.Compass.DeliverReading(90);

            Assert.Contains(All(page).OfType<Image>(), i => i.Rotation == 270);
            ((IPageController)page).SendDisappearing();
            return Task.CompletedTask;
        });

        [Fact]
        public Task NmeaSwitch_ShowsTheReceiversSentences() => Headless.Run(async () =>
        {
            App.Settings.GpsActive = true;
            var page = new GpsPage();
            ((IPageController)page).SendAppearing();
            // Before the NMEA switch is turned on, the page has not asked for sentences.
            Assert.Null(_gps.Nmea);

            // The NMEA switch is the last switch on the GPS tab.
            All(page.Children[0]).OfType<Switch>().Last().IsToggled = true;
            _gps.Nmea("$GPGGA,120000,5231.200,N,01324.300,E,1,08,0.9,34.0,M,,,,*47\r\n");

            // The sentence is shown without its trailing \r\n.
            await Until(() => Texts(page).Contains("$GPGGA,120000,5231.200,N,01324.300,E,1,08,0.9,34.0,M,,,,*47"));
            ((IPageController)page).SendDisappearing();
            // Leaving the page unregisters the NMEA callback.
            await Until(() => _gps.Nmea == null);
        });

        [Fact]
        public Task TracklogTab_ListsTheLogTrackOfMyFixes() => Headless.Run(async () =>
        {
            App.Settings.GpsActive = true;
            var page = new GpsPage();
            page.CurrentPage = page.Children[1];
            // The tracklog is switched on from its tab before any position arrives.
            All(page.Children[1]).OfType<Switch>().First().IsToggled = true;
            _gps.MyLocation.Status = CurrentLocation.eStatus.Ok;
            // One position with status Ok, recorded while the tracklog is on.
            _gps.MyLocation.Location = new Coordinate(47.1, 11.1);

            // Switching away and back makes the tracklog tab load its list again.
            page.CurrentPage = page.Children[0];
            page.CurrentPage = page.Children[1];

            var list = All(page.Children[1]).OfType<ListView>().Single();
            // Exactly one Track is expected for the positions recorded.
            await Until(() => list.ItemsSource?.Cast<Track>().Count() == 1);
        });

        [Fact]
        public Task TidesTab_ShowsTheTidesAtMyLastPosition() => Headless.Run(async () =>
        {
            var page = new GpsPage();
            // Tab 4 is the tides tab; GPS is off, so it works from MyLastLocation.
            page.CurrentPage = page.Children[4];

            var tides = All(page.Children[4]).OfType<ListView>().Single();
            await Until(() => tides.ItemsSource is IList list && list.Count > 0);
            // The first forecast's Full text contains " TIDE ".
            Assert.Contains(" TIDE ", ((IList)tides.ItemsSource).Cast<RequestedWeather.Forecast>().First().Full);
        });

        [Fact]
        public Task WeatherAndSunTimes_ShowForMyLastPosition() => Headless.Run(async () =>
        {
            var weather = new WeatherControl();
            // InitView starts loading the forecast for MyLastLocation.
            weather.InitView();
            var forecasts = All(weather).OfType<ListView>().Single();
            await Until(() => forecasts.ItemsSource is IList list && list.Count > 0);
            // The forecast's text shows temperatures in °C.
            Assert.Contains("°C", ((IList)forecasts.ItemsSource).Cast<object>().First().ToString());

            var astro = new AstroControl();
            astro.InitView();
            // Setting the date makes the astronomy control work out sun times for that day at
            // MyLastLocation.
            All(astro).OfType<DatePicker>().Single().Date = new DateTime(2024, 3, 20);

            // Berlin, 20 March 2024: sunrise 05:08 UTC (almanac 05:09), shown in the device's time.
            var sunrise = new DateTime(2024, 3, 20, 5, 8, 0, DateTimeKind.Utc).ToLocalTime();
            // Keeps every label shaped like "hh:mm" and reads it as a time of day on the sunrise's
            // local date.
            var shown = Texts(astro).Where(t => t != null && t.Length == 5 && t[2] == ':').Select(t => sunrise.Date + TimeSpan.Parse(t));
            // A tolerance of 2 minutes allows for the 1-minute gap between the computed and the
            // almanac value.
            Assert.Contains(shown, t => Math.Abs((t - sunrise).TotalMinutes) <= 2);
        });

        [Fact]
        public Task WeatherTabOpenedBeforeAFix_ShowsTheForecastWhenShownAfterIt() => Headless.Run(async () =>
        {
            App.Settings.GpsActive = true;
            // No last location, and with GPS on but no position yet, the weather tab has no place
            // to forecast for.
            App.Settings.MyLastLocation = null;
            var page = new GpsPage();
            page.CurrentPage = page.Children[2];
            // With no position at all, the tab shows the no-GPS-position label.
            Assert.Contains(AppResources.TextNoGpsPosition, Texts(page.Children[2]));

            _gps.MyLocation.Status = CurrentLocation.eStatus.Ok;
            _gps.MyLocation.Location = Berlin;
            // Switching away and back after a position arrives makes the weather tab load the
            // forecast.
            page.CurrentPage = page.Children[0];
            page.CurrentPage = page.Children[2];

            var forecasts = All(page.Children[2]).OfType<ListView>().Single();
            await Until(() => forecasts.ItemsSource is IList list && list.Count > 0);
        });

        [Fact]
        public Task LivePage_ShownWithoutTheShareLocationFunction_IsDisabled() => Headless.Run(async () =>
        {
            // The OEM configuration is set before AccountManager.ActualVersion takes its None
            // level.
            AccountManager.OemConfig = new BelviVo.Oem.Garrarel();
            AccountManager.ActualVersion = AccountManager.OemConfig.None;
            var live = new LivePage();
            Application.Current = new Application { MainPage = new NavigationPage(live) };
            Headless.Show(Application.Current.MainPage);

            // With that account level, the page turns itself off once it is on screen.
            await Until(() => !live.IsEnabled);
        });

        [Fact]
        public Task SharingOnWithAName_SendsMyPositionToTheService() => Headless.Run(async () =>
        {
            // The first child of the Live page is the share control.
            var share = (ShareControl)new LivePage().Children[0];
            All(share).OfType<Switch>().Single().IsToggled = true;
            var entries = All(share).OfType<Entry>().ToList();
            // The second entry takes the name that is sent; the third entry takes the key.
            entries[1].Text = "Anna";
            entries[2].Text = "wxyz2345";

            Tap(share, AppResources.ShareNow);

            // ShareMyUID stays empty until the service has answered with a record id.
            await Until(() => App.Settings.ShareMyUID != "");
            // The record is read back from the service by that id.
            var sent = await new AzureRestClient().GetRecord(App.Settings.ShareMyUID);
            Assert.True(App.Settings.ShareMyLocation);
            Assert.Equal("Anna", sent.Name);
            // The latitude is compared to 5 decimal places.
            Assert.Equal(Berlin.Latitude, sent.Coordinate.Latitude, 5);
        });

        [Fact]
        public Task SharingOn_SendsMyNewPositionsByItself() => Headless.Run(async () =>
        {
            App.Settings.GpsActive = true;
            var share = (ShareControl)new LivePage().Children[0];
            All(share).OfType<Switch>().Single().IsToggled = true;
            // Only a name is entered, and ShareNow is never tapped.
            All(share).OfType<Entry>().ToList()[1].Text = "Cem";

            _gps.MyLocation.Status = CurrentLocation.eStatus.Ok;
            // Sharing is on, so a new position with status Ok is sent by the page itself.
            _gps.MyLocation.Location = new Coordinate(48.2, 16.37);

            await Until(() => App.Settings.ShareMyUID != "");
            var sent = await new AzureRestClient().GetRecord(App.Settings.ShareMyUID);
            Assert.Equal("Cem", sent.Name);
            // The record holds the new position, not the last known one in Berlin.
            Assert.Equal(48.2, sent.Coordinate.Latitude, 5);
        });

        [Fact]
        public Task FollowingAKey_ListsThePositionSharedWithIt() => Headless.Run(async () =>
        {
            var bea = new AzureRestClient();
            string id = null;
            // The callback captures the new record id, so the same record can be updated later.
            await bea.ShareMyLocation("", new Coordinate(46.95, 7.45), "Bea", "abcd6789", r => id = r.NewRecordId, "on tour");
            var live = new LivePage();
            var nav = new NavigationPage(live);
            Application.Current = new Application { MainPage = nav };
            // Tab 1 of the Live page lists positions shared with keys it follows.
            live.CurrentPage = live.Children[1];
            var shared = live.Children[1];

            // The "+" button opens the choices that include adding a key and updating all
            // positions.
            Tap(shared, "+");
            All(shared).OfType<Entry>().Single().Text = "abcd6789";
            // Adding the key makes the list fetch the position shared under it.
            Tap(shared, AppResources.SharedAddId);

            var list = All(shared).OfType<ListView>().Single();
            await Until(() => list.ItemsSource?.Cast<Waypoint>().Any(w => w.Name == "Bea") == true);
            // The row's view is inspected to check the name and info it shows.
            var row = (SharedListviewItem)((ITemplatedItemsView<Cell>)list).TemplatedItems[0];
            Assert.Contains(Texts(row.View), t => t.StartsWith("Bea "));
            Assert.Contains(Texts(row.View), t => t.Contains("on tour"));

            // Update all brings her newest position
            await bea.ShareMyLocation(id, new Coordinate(47.0, 7.5), "Bea", "abcd6789", null, "arrived");
            // The same record is updated with a new position and info, then all followed positions
            // are fetched again.
            Tap(shared, "+");
            Tap(shared, AppResources.SharedUpdateAll);
            // The list shows the record's new info and latitude 47.0.
            await Until(() => list.ItemsSource?.Cast<Waypoint>().Any(w => w.Info == "arrived" && w.Coordinate.Latitude == 47.0) == true);

            // a chosen position offers its info, which opens it in the mark editor
            list.SelectedItem = list.ItemsSource.Cast<Waypoint>().Single();
            ((IMenuItemController)live.ToolbarItems.Single()).Activate();
            // The Live page's only toolbar item opens the selected position in the editor, whose
            // title is the shared name.
            await Until(() => nav.CurrentPage.Title == "Bea");
        });
    }
}
