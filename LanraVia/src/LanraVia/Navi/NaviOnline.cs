/*
 * Holds the part of online routing that is the same for every service: CalcRouteAsync checks the
 * stations, asks a subclass through Request and keeps all routes it returns. The track and
 * directions of the chosen route are built from the kept routes on first access and cached until
 * SetAlternativeRoute or a new calculation clears them. ProcessNewLocation then guides along that
 * track with a DirectionsOnroad object that is also made on first use. Zero or one station, too
 * many stations and quick-calculation profiles are answered without the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Navi.Profiles;

namespace LanraVia.Navi
{
    /// <summary>
    /// A routing engine behind a web service (OSRM, Bing): the engine asks the service, this class
    /// turns its answer into the track, the directions and the summary, and guides along them.
    /// </summary>
    public abstract class NaviOnline : INavi
    {
        /// <summary>One route of the service's answer.</summary>
        protected class OnlineRoute
        {
            /// <summary>
            /// Points run in order along the whole route; Meters and Seconds are the route's
            /// totals, which BuildTrack uses to spread time over the points.
            /// </summary>
            public List<Coordinate> Points = new List<Coordinate>();
            public List<OnlineStep> Steps = new List<OnlineStep>();
            public double Meters;
            public double Seconds;
        }

        /// <summary>One instruction; Leg is the index of the station the leg starts at.</summary>
        protected class OnlineStep
        {
            public int Leg;
            public double Lat, Lon;
            public string Info;
            public eManeuver Maneuver;
            /// <summary>
            /// The roundabout exit number, 0 when the step has none.
            /// </summary>
            public int RoundaboutExit;
            /// <summary>
            /// Length and duration of the step itself; ResultDirectons adds them only after the
            /// step, so each waypoint carries the totals up to its start.
            /// </summary>
            public double Meters;
            public double Seconds;
        }

        NaviStatus _status = new NaviStatus() { ResultOk = false };
        /// <summary>
        /// The stations of the last calculation; ResultDirectons and Summary read them.
        /// </summary>
        List<RouteWaypoint> _stations;
        List<RouteWaypoint> _resultDirectons;
        Segment _resultTrack;
        IDirections _directions;
        List<OnlineRoute> _routes = new List<OnlineRoute>();
        /// <summary>
        /// Index into _routes of the chosen route; 0 is the first route the service returned.
        /// </summary>
        int _alternativeRoute;

        public Action<NaviStatus> StatusAction { get; set; }
        public NaviStatus Status => _status;
        public abstract OptionFlags Engine { get; }
        /// <summary>Name shown while calculating.</summary>
        protected abstract string ServiceName { get; }
        /// <summary>Most stations the service takes in one request.</summary>
        protected abstract int MaxStations { get; }

        /// <summary>
        /// A stored route with a navigation track is ready for guidance at once; _routes stays
        /// empty, so the lazy getters keep returning these cached values.
        /// </summary>
        protected NaviOnline(Route route, List<RouteWaypoint> rwps)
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

        public abstract List<Profile> GetSupportedProfiles();
        public abstract List<MoreOptionFlags> GetSupportedOptions(Profile profile);

        /// <summary>
        /// Asks the service for the route through the stations; an empty list or a summary text in
        /// the status tells that there is none.
        /// </summary>
        protected abstract Task<List<OnlineRoute>> Request(List<RouteWaypoint> stations, Profile profile, NaviStatus status);

        public NaviStatus ProcessNewLocation(Coordinate newlocation)
        {
            if (_status.ResultOk)
            {
                // Built on the first location after a result and kept until a new calculation or
                // alternative clears it.
                if (_directions == null) _directions = new DirectionsOnroad(ResultTrack, ResultDirectons, _status);
                _directions.NewLocation(newlocation);
            }
            return _status;
        }

        public void NewLocation(Coordinate newlocation, Action<NaviStatus> locationaction)
        {
            locationaction(ProcessNewLocation(newlocation));
        }

        /// <summary>
        /// The result comes back through StatusAction: first busy, then the result.
        /// </summary>
        public void CalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            // The busy status goes out synchronously before the work moves to the thread pool, so
            // StatusAction is called twice, the second time on a pool thread.
            StatusAction?.Invoke(new NaviStatus() { IsBusy = true, ResultSummary = string.Format(AppResources.NaviCalculating, RouteEx.JustStations(rwps).Count, ServiceName) });
            Task.Run(async () =>
            {
                var status = await CalcRouteAsync(rwps, profile, null);
                StatusAction?.Invoke(status);
            });
        }

        public async Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress)
        {
            // Every cached result is cleared first, so a failed calculation leaves no track or
            // directions of the previous route.
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _routes = new List<OnlineRoute>();
            _alternativeRoute = 0;
            _status = new NaviStatus() { ResultOk = false };
            _stations = RouteEx.JustStations(rwps);

            // Zero stations count as a valid empty route and one station as a valid route of one
            // point; neither asks the service.
            if (_stations.Count == 0)
            {
                _status.ResultSummary = AppResources.TextEmpty;
                _status.ResultOk = true;
            }
            else if (_stations.Count == 1)
            {
                _status.ResultSummary = DbHelper.CountRecords(EnumsConsts.eDatatypes.RouteWP, 1);
                _status.ResultOk = true;
                _status.CountPoints = 1;
            }
            else if (_stations.Count > MaxStations)
            {
                // Too many stations leave ResultOk false with this text; MaxStations is 25 for
                // both Bing and OSRM.
                _status.ResultSummary = string.Format("not more than {0} stations.", MaxStations);
            }
            else if (profile.QuickCalc)
            {
                // straight legs while the user drags route points
                NaviOffroad.QuickCalc(rwps, profile, progress, ref _status, ref _resultDirectons, ref _resultTrack);
            }
            else
            {
                progress?.Invoke(string.Format(AppResources.NaviCalculating, _stations.Count, ServiceName), eReportStatus.Busy, 0);
                try
                {
                    // A null answer becomes an empty list, so ResultOk stays false and the summary
                    // the subclass wrote tells why.
                    _routes = await Request(_stations, profile, _status) ?? new List<OnlineRoute>();
                    if (_routes.Count > 0)
                    {
                        // One summary per route for choosing an alternative; length, duration and
                        // count always come from the first route, whatever alternative is chosen
                        // later.
                        _status.ResultSummaries = _routes.Select(Summary).ToList();
                        var first = _routes[0];
                        _status.LengthMeters = first.Meters;
                        _status.DurationSeconds = first.Seconds;
                        _status.CountPoints = first.Steps.Count;
                        _status.ResultOk = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a JSON parse error, is kept in the status instead of
                    // escaping into CalcRoute's background task.
                    _status.Error = ex;
                    _status.ResultSummary = ex.Message;
                }
            }
            return _status;
        }

        /// <summary>
        /// The station count is the same for every alternative, since all run through the same
        /// stations.
        /// </summary>
        string Summary(OnlineRoute route)
        {
            return string.Format(AppResources.TextRouteSummary, route.Meters.ToStringDist(), TimeSpan.FromSeconds(route.Seconds).ToStringDuration(), _stations.Count);
        }

        /// <summary>
        /// Only selects and clears the caches; the chosen route's track and directions are built on
        /// the next access. An index at or past the route count gives an empty track and no
        /// directions from the routes.
        /// </summary>
        public void SetAlternativeRoute(int index)
        {
            _alternativeRoute = index;
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
        }

        /// <summary>
        /// Every route but the chosen one, each tagged with its index through IdParent.
        /// </summary>
        public Segments AlternativeSegments
        {
            get
            {
                var segments = new Segments();
                for (int i = 0; i < _routes.Count; i++)
                    if (i != _alternativeRoute) segments.Add(BuildTrack(_routes[i], i));
                return segments;
            }
        }

        /// <summary>
        /// The route's points with their running distance; the time is spread over the points in
        /// proportion to the distance.
        /// </summary>
        static Segment BuildTrack(OnlineRoute route, int index)
        {
            var track = new Segment();
            double meters = 0;
            Coordinate last = null;
            foreach (var p in route.Points)
            {
                double course = 0;
                if (last != null)
                {
                    double dm = Calculations.CalcDistanceMeter(last, p);
                    // repeated joining points give no course
                    if (dm < 1) continue;
                    meters += dm;
                    // The course points from the previous kept point; the first point keeps 0.
                    course = Calculations.CalcCourse(last, p);
                }
                // Time in proportion to distance: at 3000 m of a 12000 m, 600 s route a point gets
                // 150 s; a route of 0 m gives 0 everywhere.
                var seconds = route.Meters > 0 ? meters / route.Meters * route.Seconds : 0;
                track.Add(new Trackpoint() { Lat = p.Latitude, Lon = p.Longitude, TotalMeters = meters, TotalSeconds = seconds, Course = course, IdParent = index });
                last = p;
            }
            return track;
        }

        public Segment ResultTrack
        {
            get
            {
                // Built once from the chosen route and cached until cleared.
                if (_resultTrack == null && _alternativeRoute < _routes.Count)
                    _resultTrack = BuildTrack(_routes[_alternativeRoute], _alternativeRoute);
                return _resultTrack ?? new Segment();
            }
        }

        /// <summary>
        /// The stations and the instructions between them, each with the distance and time needed
        /// to reach it; the last station is the destination.
        /// </summary>
        public List<RouteWaypoint> ResultDirectons
        {
            get
            {
                // When a step starts a new leg, the station that leg starts at takes its place,
                // carrying the step's text; other steps become new waypoints at their own
                // position. For stations A, B, C the steps of leg 0 begin with A, those of leg 1
                // with B, and C is appended as destination; the last station is never used for a
                // leg start.
                if (_resultDirectons == null && _alternativeRoute < _routes.Count)
                {
                    var route = _routes[_alternativeRoute];
                    var directions = new List<RouteWaypoint>();
                    double meters = 0, seconds = 0;
                    int leg = -1;
                    foreach (var step in route.Steps)
                    {
                        RouteWaypoint rwp;
                        if (step.Leg != leg && step.Leg < _stations.Count - 1)
                        {
                            leg = step.Leg;
                            rwp = _stations[leg];
                            rwp.ManeuverType = leg == 0 ? eManeuver.Start : eManeuver.IntermidiateDest;
                        }
                        else
                        {
                            rwp = new RouteWaypoint() { Name = "rwp_" + (directions.Count + 1), Lat = step.Lat, Lon = step.Lon, Flags = 262144 };
                            rwp.ManeuverType = step.Maneuver;
                            rwp.ManeuverRoundaboutExit = step.RoundaboutExit;
                        }
                        rwp.Info = step.Info;
                        // Totals are taken before adding the step, so each waypoint holds the
                        // distance and time to reach it, the first one 0.
                        rwp.TotalMeters = meters;
                        rwp.TotalSeconds = seconds;
                        directions.Add(rwp);
                        meters += step.Meters;
                        seconds += step.Seconds;
                    }
                    // The destination gets the sum of all steps.
                    var dest = _stations[_stations.Count - 1];
                    dest.Info = AppResources.NaviTextDest;
                    dest.TotalMeters = meters;
                    dest.TotalSeconds = seconds;
                    dest.ManeuverType = eManeuver.Destination;
                    directions.Add(dest);
                    _resultDirectons = directions;
                }
                else if (_resultDirectons == null && _stations?.Count == 1)
                {
                    _resultDirectons = new List<RouteWaypoint> { _stations[0] };
                }
                return _resultDirectons ?? new List<RouteWaypoint>();
            }
        }

        public void Dispose() { }
    }
}
