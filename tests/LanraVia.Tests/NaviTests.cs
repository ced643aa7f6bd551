/*
 * Tests GPS track logging into an online-logs database, route calculation with the offroad
 * profile, and how active navigation reacts to positions near the route and far from it.
 * NaviOnlineTests uses the shared CalculatedRoute helper to calculate the same route with online
 * engines. It also tests sharing a location and finding it again by key, against the local web
 * services of the "WebServices" collection. Each NaviTests instance gets its own temp folder and
 * deletes it in Dispose.
 */
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using LanraVia.Live;
using LanraVia.Live.Azure;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LanraVia.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh folder, and Dispose
    /// runs after each test.
    /// </summary>
    public class NaviTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "navitests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set only by the tests that create a database; otherwise it stays null, hence the null
        /// check in Dispose.
        /// </summary>
        ViewModel _vm;

        public NaviTests() { Directory.CreateDirectory(_folder); }

        public void Dispose()
        {
            // The view model is disposed before its database folder is deleted recursively.
            _vm?.Dispose();
            Directory.Delete(_folder, true);
        }


        /// <summary>A route north along 11°E: 47.00 -> 47.01 -> 47.02, calculated with the profile.</summary>
        internal static async Task<RouteEx> CalculatedRoute(Profile profile)
        {
            LanraVia.Db.Style.DefaultStyles.InitDefaultStyles(null);
            var route = new RouteEx
            {
                RWPs = new[] { 47.0, 47.01, 47.02 }.Select(lat => new RouteWaypoint { Lat = lat, Lon = 11.0 }).ToList(),
                Profile = profile,
            };
            // No argument is passed to CalculateAsync. ResultSummary becomes the failure message
            // if ResultOk is false.
            var status = await route.CalculateAsync(null);
            Assert.True(status.ResultOk, status.ResultSummary);
            return route;
        }

        static Task<RouteEx> OffroadRoute() => CalculatedRoute(Profile.CreateOffroadProfile);

        [Fact]
        public void GpsFix_WithTracklogOn_GoesIntoANewTrackOfToday()
        {
            _vm = StandardDb.Create(_folder, DbType.GpsOnlineLogs);
            // A track dated yesterday is saved first, so the test can show that a new position
            // starts a separate track for today.
            var yesterday = new Track { Name = "yesterday", Datetime = DateTime.Now.AddDays(-1), IdCat = _vm.NewItemCategorieId(EnumsConsts.eDatatypes.Track) };
            _vm.SaveMark(yesterday);
            var settings = new DictSettings { GpsActive = true, TracklogActive = true, TracklogResolution = 0, GpsNewTracklogEachDay = true };
            var location = new CurrentLocation(settings) { Viewmodel = _vm, Status = CurrentLocation.eStatus.Ok };
            Coordinate reported = null;
            location.OnNewLocation += c => reported = c;

            // Assigning Location both raises OnNewLocation and appends the position to the
            // tracklog.
            location.Location = new Coordinate(47.3, 11.4, 600, 0, 0, DateTime.UtcNow, 0, 0, 0);

            Assert.Equal(47.3, reported.Latitude);
            // The returned online track is not yesterday's and is dated today, because
            // GpsNewTracklogEachDay is set.
            var track = _vm.GetOnlineTrack(settings.ShareMyID, false);
            Assert.NotEqual(yesterday.Id, track.Id);
            Assert.Equal(DateTime.Now.Date, track.Datetime.Date);
            Assert.Equal(47.3, Assert.Single(_vm.GetTrackPoints(track)).Lat);
            Assert.Empty(_vm.GetTrackPoints(yesterday));
        }

        [Fact]
        public void Tracklog_TakesNoFixBeforeTheFirstGoodOne_NorJitter()
        {
            _vm = StandardDb.Create(_folder, DbType.GpsOnlineLogs);
            var settings = new DictSettings { GpsActive = true, TracklogActive = true, TracklogResolution = 0 };
            // While the status is Connecting, a position is not logged, so no online track exists
            // yet.
            var location = new CurrentLocation(settings) { Viewmodel = _vm, Status = CurrentLocation.eStatus.Connecting };

            location.Location = new Coordinate(46.1, 10.1, 0, 0, 0, DateTime.UtcNow, 0, 0, 0);
            Assert.Null(_vm.GetOnlineTrack("", false));

            location.Status = CurrentLocation.eStatus.Ok;
            // The first position after the status turns Ok is logged.
            location.Location = new Coordinate(46.2, 10.1, 0, 0, 0, DateTime.UtcNow, 0, 0, 0);
            // This position is only 0.000005° from the previous one, so it is dropped: one point
            // stays, and the travelled distance stays 0.
            location.Location = new Coordinate(46.200005, 10.100005, 0, 0, 0, DateTime.UtcNow, 0, 0, 0);
            Assert.Single(_vm.GetTrackPoints(_vm.GetOnlineTrack("", false)));
            Assert.Equal(0, location.DistanceTravelledMeter);
        }

        [Fact]
        public async Task OffroadRoute_HasStraightLegsBetweenItsPoints()
        {
            var route = await OffroadRoute();
            // One leg is 0.01° along the meridian, about 1112 m.
            var leg = Calculations.CalcDistanceMeter(new Coordinate(47.0, 11.0), new Coordinate(47.01, 11.0));

            Assert.Equal(2 * leg, route.Navi.Status.LengthMeters, 3);
            // Three track points means the offroad route is straight lines between the three
            // waypoints.
            Assert.Equal(3, route.Navi.ResultTrack.Count);
            var directions = route.Navi.ResultDirectons;
            // The cumulative distances are 0, leg and 2 × leg, at the start, the intermediate
            // destination and the destination.
            Assert.Equal(new[] { 0, leg, 2 * leg }, directions.Select(d => d.TotalMeters));
            Assert.Equal(new[] { eManeuver.Start, eManeuver.IntermidiateDest, eManeuver.Destination }, directions.Select(d => d.ManeuverType));
        }

        [Fact]
        public async Task ActiveNavi_FixNearRouteGivesDistanceToGo_FixesFarOffAskForRecalc()
        {
            var navi = new ActiveNavi(new DictSettings(), null);
            navi.SetActiveRoute(await OffroadRoute(), null);
            Assert.True(navi.IsNavigating);

            // The position lies halfway along the first leg, 0.0001° east of it (about 7.6 m at
            // 47°N).
            var near = new Coordinate(47.005, 11.0001);
            var status = navi.ActiveRoute.Navi.ProcessNewLocation(near);
            // The distance to go is straight from the position to the middle waypoint plus the
            // whole second leg. It is compared to whole metres.
            var togo = Calculations.CalcDistanceMeter(near, new Coordinate(47.01, 11.0)) + Calculations.CalcDistanceMeter(new Coordinate(47.01, 11.0), new Coordinate(47.02, 11.0));
            Assert.Equal(togo, status.DestDistMeter, 0);
            Assert.False(status.LostRoute);

            var far = new Coordinate(47.1, 11.5);
            // The far position is processed twice, and only the status from the second call is
            // checked.
            navi.ActiveRoute.Navi.ProcessNewLocation(far);
            status = navi.ActiveRoute.Navi.ProcessNewLocation(far);
            Assert.True(status.LostRoute);
            Assert.True(status.NeedImmidiateRecalc);
        }
    }

    /// <summary>
    /// Joins the "WebServices" collection, so WebServicesFixture points all web access at the local
    /// host before these tests run.
    /// </summary>
    [Collection("WebServices")]
    public class NaviOnlineTests
    {
        [Theory]
        [InlineData(OptionFlags.EngineOnroadGoogle)]
        [InlineData(OptionFlags.EngineGraphhopper)]
        [InlineData(OptionFlags.EngineOSRM)]
        [InlineData(OptionFlags.EngineOnroadBing)]
        public async Task OnlineEngine_GivesTheRouteItsTrackAndDirections(OptionFlags engine)
        {
            var route = await NaviTests.CalculatedRoute(new Profile(engine | OptionFlags.VehicleCar));
            var length = 2 * Calculations.CalcDistanceMeter(new Coordinate(47.0, 11.0), new Coordinate(47.01, 11.0));

            // The online engines must return the straight-line length within ±2 m, with three
            // track points.
            Assert.InRange(route.Navi.Status.LengthMeters, length - 2, length + 2);
            Assert.Equal(3, route.Navi.ResultTrack.Count);
            var dest = route.Navi.ResultDirectons.Last();
            Assert.Equal(eManeuver.Destination, dest.ManeuverType);
            Assert.InRange(dest.TotalMeters, length - 2, length + 2);
        }

        [Fact]
        public async Task SharedPosition_IsFoundByItsKey_AndFollowsTheSharer()
        {
            var me = new AzureRestClient();
            string id = null;
            // An empty id shares a new record. The callback stores the new record id, and the call
            // must return true.
            Assert.True(await me.ShareMyLocation("", new Coordinate(47.1, 11.2), "Anna", "navikey1", r => id = r.NewRecordId, "on the way"));

            // The key selects which shares are returned: "navikey1" finds exactly Anna, and
            // another key finds none.
            var shared = Assert.Single(await LiveLocation.GetServer(eLiveLocationServer.QlikView, "navikey1").GetAllShared("navikey1", null));
            Assert.Equal("Anna", shared.Name);
            Assert.Empty(await LiveLocation.GetServer(eLiveLocationServer.QlikView, "otherkey").GetAllShared("otherkey", null));

            // Sharing again with the stored id updates the same record with a new latitude and
            // info text.
            await me.ShareMyLocation(id, new Coordinate(47.2, 11.2), "Anna", "navikey1", null, "arrived");
            // UpdateWaypoint on the server named by shared.Source refreshes the shared object
            // itself, as the next two assertions show.
            Assert.True(await LiveLocation.GetServer(shared.Source).UpdateWaypoint(new WaypointEx(shared, null), null));
            Assert.Equal(47.2, shared.Lat);
            Assert.Equal("arrived", shared.Info);
        }
    }
}
