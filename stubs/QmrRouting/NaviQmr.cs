// Stand-in for the routing library the Android head hands in for local routing files (.qmr): the engine
// (LanraVia.Navi.INavi) with the members RouteEx, the route options and the navigation call. Its routing
// file is its own plain format: a GPX 1.1 file whose tracks are the roads; roads meet where they share a
// point. A route runs from the road point nearest each station along the roads, the shortest way
// (Dijkstra), to the road point nearest the next station.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;

namespace QmrRouting
{
    public class NaviQmr : INavi
    {
        /// <summary>A station farther than this from every road point has no road near it.</summary>
        const double MaxMetersToRoad = 500;

        readonly string _file;
        NaviStatus _status = new NaviStatus() { ResultOk = false };
        List<RouteWaypoint> _resultDirectons;
        Segment _resultTrack;
        IDirections _directions;

        public Action<NaviStatus> StatusAction { get; set; }
        public NaviStatus Status => _status;
        public OptionFlags Engine => OptionFlags.EngineOnroadQMR;

        public NaviQmr(Route route, List<RouteWaypoint> rwps, string qmrfile)
        {
            _file = qmrfile;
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
            return new List<Profile>
            {
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest, _file),
                new Profile(Engine | OptionFlags.VehicleWalking, _file),
                new Profile(Engine | OptionFlags.VehicleBicycle, _file)
            };
        }

        public List<MoreOptionFlags> GetSupportedOptions(Profile profile) => new List<MoreOptionFlags>();

        public NaviStatus ProcessNewLocation(Coordinate newlocation)
        {
            if (_status.ResultOk)
            {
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
            var status = CalcRouteAsync(rwps, profile, null).Result;
            StatusAction?.Invoke(status);
        }

        public Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress)
        {
            _directions = null;
            _resultDirectons = null;
            _resultTrack = null;
            _status = new NaviStatus() { ResultOk = false };
            var stations = RouteEx.JustStations(rwps ?? new List<RouteWaypoint>());
            try
            {
                var roads = new Roads(_file);
                var ends = stations.Select((s, i) => roads.Nearest(s.Coordinate, MaxMetersToRoad)
                    ?? throw new Exception(string.Format("No road within {0} of station {1} in the routing file {2}", MaxMetersToRoad.ToStringDist(), i + 1, Path.GetFileName(_file)))).ToList();
                double speed = NaviOffroad.SpeedMeterPerSecond(profile);
                var track = new Segment();
                var directions = new List<RouteWaypoint>();
                double meters = 0;
                for (int i = 0; i < stations.Count; i++)
                {
                    var way = i == 0 ? new List<int> { ends[0] } : roads.ShortestWay(ends[i - 1], ends[i])
                        ?? throw new Exception(string.Format("No road connects station {0} with station {1} in the routing file {2}", i, i + 1, Path.GetFileName(_file)));
                    foreach (var node in way.Skip(i == 0 ? 0 : 1))
                    {
                        if (track.Count > 0) meters += Calculations.CalcDistanceMeter(track[track.Count - 1].Coordinate, roads.Points[node]);
                        track.Add(new Trackpoint() { Lat = roads.Points[node].Latitude, Lon = roads.Points[node].Longitude, TotalMeters = meters, TotalSeconds = meters / speed });
                    }
                    var rwp = (RouteWaypoint)stations[i].Clone;
                    rwp.TotalMeters = meters;
                    rwp.TotalSeconds = meters / speed;
                    rwp.ManeuverType = i == 0 ? eManeuver.Start : i == stations.Count - 1 ? eManeuver.Destination : eManeuver.IntermidiateDest;
                    directions.Add(rwp);
                }
                _status = new NaviStatus()
                {
                    ResultOk = true,
                    LengthMeters = meters,
                    DurationSeconds = meters / speed,
                    CountPoints = stations.Count,
                    ResultSummary = string.Format(AppResources.TextRouteSummary, meters.ToStringDist(), TimeSpan.FromSeconds(meters / speed).ToStringDuration(), stations.Count),
                };
                _resultDirectons = directions;
                _resultTrack = track;
            }
            catch (Exception ex)
            {
                _status.ResultSummary = ex.Message;
            }
            progress?.Invoke(_status.ResultSummary, _status.ResultOk ? eReportStatus.Done : eReportStatus.Error, 0);
            return Task.FromResult(_status);
        }

        public void SetAlternativeRoute(int index) { }
        public Segments AlternativeSegments => new Segments();
        public Segment ResultTrack => _resultTrack ?? new Segment();
        public List<RouteWaypoint> ResultDirectons => _resultDirectons ?? new List<RouteWaypoint>();

        public void Dispose() { }

        /// <summary>
        /// The road network of a routing file: its points (the same position in two roads is one
        /// point) and, for each point, its neighbours along the roads with the distance to them.
        /// </summary>
        class Roads
        {
            public readonly List<Coordinate> Points = new List<Coordinate>();
            readonly List<List<(int Point, double Meters)>> _next = new List<List<(int, double)>>();

            public Roads(string file)
            {
                if (string.IsNullOrEmpty(file)) throw new Exception("No routing file chosen");
                var index = new Dictionary<(double, double), int>();
                XNamespace gpx = "http://www.topografix.com/GPX/1/1";
                try
                {
                    foreach (var road in XDocument.Load(file).Descendants(gpx + "trkseg"))
                    {
                        int last = -1;
                        foreach (var p in road.Elements(gpx + "trkpt"))
                        {
                            var key = (double.Parse((string)p.Attribute("lat"), CultureInfo.InvariantCulture), double.Parse((string)p.Attribute("lon"), CultureInfo.InvariantCulture));
                            if (!index.TryGetValue(key, out int point))
                            {
                                index[key] = point = Points.Count;
                                Points.Add(new Coordinate(key.Item1, key.Item2));
                                _next.Add(new List<(int, double)>());
                            }
                            if (last >= 0 && last != point)
                            {
                                double meters = Calculations.CalcDistanceMeter(Points[last], Points[point]);
                                _next[last].Add((point, meters));
                                _next[point].Add((last, meters));
                            }
                            last = point;
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("The routing file {0} cannot be read: {1}", Path.GetFileName(file), ex.Message));
                }
            }

            /// <summary>The point nearest to c, if one is within maxmeters.</summary>
            public int? Nearest(Coordinate c, double maxmeters)
            {
                int? nearest = null;
                for (int i = 0; i < Points.Count; i++)
                {
                    double meters = Calculations.CalcDistanceMeter(c, Points[i]);
                    if (meters <= maxmeters)
                    {
                        maxmeters = meters;
                        nearest = i;
                    }
                }
                return nearest;
            }

            /// <summary>The points of the shortest way from one point to another, or null when no road leads there.</summary>
            public List<int> ShortestWay(int from, int to)
            {
                var meters = Enumerable.Repeat(double.MaxValue, Points.Count).ToArray();
                var previous = Enumerable.Repeat(-1, Points.Count).ToArray();
                var queue = new PriorityQueue<int, double>();
                meters[from] = 0;
                queue.Enqueue(from, 0);
                while (queue.TryDequeue(out int point, out double done))
                {
                    if (point == to) break;
                    if (done > meters[point]) continue;
                    foreach (var (next, step) in _next[point])
                    {
                        if (done + step < meters[next])
                        {
                            meters[next] = done + step;
                            previous[next] = point;
                            queue.Enqueue(next, meters[next]);
                        }
                    }
                }
                if (meters[to] == double.MaxValue) return null;
                var way = new List<int>();
                for (int point = to; point != -1; point = previous[point]) way.Insert(0, point);
                return way;
            }
        }
    }
}
