// Stand-in for the routing library the Android head hands in for local routing files (.qmr): the engine
// (LanraVia.Navi.INavi) with the members RouteEx, the route options and the navigation call; it computes the
// route itself and lets NaviOnline make the track, directions, summary and guidance of it. Its routing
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
using LanraVia.Navi;
using LanraVia.Navi.Profiles;

namespace QmrRouting
{
    public class NaviQmr : NaviOnline
    {
        /// <summary>A station farther than this from every road point has no road near it.</summary>
        const double MaxMetersToRoad = 500;

        readonly string _file;

        public override OptionFlags Engine => OptionFlags.EngineOnroadQMR;
        protected override string ServiceName => Path.GetFileName(_file);
        protected override int MaxStations => int.MaxValue;

        public NaviQmr(Route route, List<RouteWaypoint> rwps, string qmrfile) : base(route, rwps)
        {
            _file = qmrfile;
        }

        public override List<Profile> GetSupportedProfiles()
        {
            return new List<Profile>
            {
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest, _file),
                new Profile(Engine | OptionFlags.VehicleWalking, _file),
                new Profile(Engine | OptionFlags.VehicleBicycle, _file)
            };
        }

        public override List<MoreOptionFlags> GetSupportedOptions(Profile profile) => new List<MoreOptionFlags>();

        /// <summary>The way along the roads through the stations, one step for each leg (its station).</summary>
        protected override Task<List<OnlineRoute>> Request(List<RouteWaypoint> stations, Profile profile, NaviStatus status)
        {
            var roads = new Roads(_file);
            var ends = stations.Select((s, i) => roads.Nearest(s.Coordinate, MaxMetersToRoad)
                ?? throw new Exception(string.Format("No road within {0} of station {1} in the routing file {2}", MaxMetersToRoad.ToStringDist(), i + 1, Path.GetFileName(_file)))).ToList();
            double speed = NaviOffroad.SpeedMeterPerSecond(profile);
            var route = new OnlineRoute();
            route.Points.Add(roads.Points[ends[0]]);
            for (int i = 1; i < stations.Count; i++)
            {
                var way = roads.ShortestWay(ends[i - 1], ends[i])
                    ?? throw new Exception(string.Format("No road connects station {0} with station {1} in the routing file {2}", i, i + 1, Path.GetFileName(_file)));
                double meters = 0;
                for (int n = 1; n < way.Count; n++)
                    meters += Calculations.CalcDistanceMeter(roads.Points[way[n - 1]], roads.Points[way[n]]);
                route.Points.AddRange(way.Skip(1).Select(n => roads.Points[n]));
                route.Steps.Add(new OnlineStep() { Leg = i - 1, Lat = stations[i - 1].Lat, Lon = stations[i - 1].Lon, Meters = meters, Seconds = meters / speed });
                route.Meters += meters;
                route.Seconds += meters / speed;
            }
            return Task.FromResult(new List<OnlineRoute> { route });
        }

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
