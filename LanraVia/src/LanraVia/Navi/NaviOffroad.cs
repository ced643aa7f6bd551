/*
 * Computes an offroad route locally as straight lines from station to station and then guides
 * along it with DirectionsOnroad. CalcRouteAsync runs QuickCalc synchronously and returns an
 * already finished task; QuickCalc is static so NaviOnline can reuse it for quick previews.
 * ProcessNewLocation creates the directions object lazily from the current track and directions,
 * and CalcRouteAsync drops it so the next location uses the new result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Navi.Profiles;

namespace LanraVia.Navi
{
    /// <summary>
    /// Offroad routing: straight legs between the route's stations, computed here without a service.
    /// Guidance along the legs works as for an onroad route.
    /// </summary>
    public class NaviOffroad : INavi
    {
        /// <summary>
        /// ResultOk starts false, so ProcessNewLocation ignores locations until a stored route is
        /// loaded or a route is calculated.
        /// </summary>
        NaviStatus _status = new NaviStatus() { ResultOk = false };
        List<RouteWaypoint> _resultDirectons = null;
        Segment _resultTrack = null;
        IDirections _directions = null;

        public Action<NaviStatus> StatusAction { get; set; }
        public NaviStatus Status => _status;
        public OptionFlags Engine => OptionFlags.EngineOffroad;

        public NaviOffroad(Route route, List<RouteWaypoint> rwps)
        {
            // a stored route brings its track and directions along
            if (route != null && route.Navitrack != null)
            {
                _status.ResultOk = true;
                _status.ResultSummary = route.Summary;
                _resultDirectons = rwps;
                _resultTrack = new Segment(route.Navitrack);
            }
        }

        public List<Profile> GetSupportedProfiles()
        {
            return new List<Profile> { Profile.CreateOffroadProfile };
        }

        public List<MoreOptionFlags> GetSupportedOptions(Profile profile) => new List<MoreOptionFlags>();

        public NaviStatus ProcessNewLocation(Coordinate newlocation)
        {
            if (_status.ResultOk)
            {
                // Built on the first location after a calculation and then kept; it is given
                // _status, which per IDirections is where its results are written.
                if (_directions == null) _directions = new DirectionsOnroad(ResultTrack, ResultDirectons, _status);
                _directions.NewLocation(newlocation);
            }
            return _status;
        }

        public void NewLocation(Coordinate newlocation, Action<NaviStatus> locationaction)
        {
            locationaction(ProcessNewLocation(newlocation));
        }

        public void CalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            // CalcRouteAsync completes synchronously, so Result returns at once; the finished
            // status then goes to StatusAction.
            var status = CalcRouteAsync(rwps, profile, null).Result;
            StatusAction?.Invoke(status);
        }

        public Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress)
        {
            // Dropping the directions makes ProcessNewLocation build new ones over the new track.
            _directions = null;
            QuickCalc(rwps, profile, progress, ref _status, ref _resultDirectons, ref _resultTrack);
            return Task.FromResult(_status);
        }

        /// <summary>
        /// Straight legs between the stations of rwps: the track holds the stations, the directions
        /// are the stations with their running distance and time; the time assumes the profile's
        /// typical speed.
        /// </summary>
        public static void QuickCalc(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress, ref NaviStatus status, ref List<RouteWaypoint> resultDirectons, ref Segment resultTrack)
        {
            // A null list counts as empty; the status then has zero length and TextEmpty as its
            // summary.
            var stations = RouteEx.JustStations(rwps ?? new List<RouteWaypoint>());
            double speed = SpeedMeterPerSecond(profile);
            var track = new Segment();
            var directions = new List<RouteWaypoint>();
            double meters = 0;
            for (int i = 0; i < stations.Count; i++)
            {
                // meters is the running distance from the first station: stations 1000 m and then
                // 500 m apart get 0, 1000 and 1500.
                if (i > 0) meters += Calculations.CalcDistanceMeter(stations[i - 1].Coordinate, stations[i].Coordinate);
                track.Add(new Trackpoint() { Lat = stations[i].Lat, Lon = stations[i].Lon, Alt = stations[i].Alt, TotalMeters = meters, TotalSeconds = meters / speed });
                var rwp = (RouteWaypoint)stations[i].Clone;
                rwp.TotalMeters = meters;
                // Time follows from distance at a constant speed: 1500 m by bicycle at 15/3.6 m/s
                // gives 360 s.
                rwp.TotalSeconds = meters / speed;
                // First station Start, last Destination, the rest IntermidiateDest; a single
                // station is Start only.
                rwp.ManeuverType = i == 0 ? eManeuver.Start : i == stations.Count - 1 ? eManeuver.Destination : eManeuver.IntermidiateDest;
                directions.Add(rwp);
            }

            // A new status replaces the one passed by ref; OffroadNavi marks the result as
            // straight lines.
            status = new NaviStatus()
            {
                ResultOk = true,
                OffroadNavi = true,
                LengthMeters = meters,
                DurationSeconds = meters / speed,
                CountPoints = stations.Count,
            };
            status.ResultSummary = stations.Count == 0 ? AppResources.TextEmpty
                : string.Format(AppResources.TextRouteSummary, meters.ToStringDist(), TimeSpan.FromSeconds(meters / speed).ToStringDuration(), stations.Count);
            resultDirectons = directions;
            resultTrack = track;
            // Progress is reported once, as done, with the summary text.
            progress?.Invoke(status.ResultSummary, eReportStatus.Done, 0);
        }

        /// <summary>
        /// Speeds in km/h divided by 3.6 give m/s: 5 for walking, 15 for any bicycle profile and 50
        /// otherwise, including a null profile.
        /// </summary>
        public static double SpeedMeterPerSecond(Profile profile)
        {
            if (profile == null) return 50 / 3.6;
            if (profile.IsWalking) return 5 / 3.6;
            if (profile.HasFlag(OptionFlags.VehicleBicycle) || profile.HasFlag(OptionFlags.VehicleMoutainbike) || profile.HasFlag(OptionFlags.VehicleRacebike)) return 15 / 3.6;
            return 50 / 3.6;
        }

        public void SetAlternativeRoute(int index) { }
        public Segments AlternativeSegments => new Segments();
        /// <summary>
        /// Before any result these return new empty objects rather than null.
        /// </summary>
        public Segment ResultTrack => _resultTrack ?? new Segment();
        public List<RouteWaypoint> ResultDirectons => _resultDirectons ?? new List<RouteWaypoint>();

        public void Dispose() { }
    }
}
