using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanraVia.Geo
{
    /// <summary>
    /// One continuous part of a track or of a route's path.
    /// </summary>
    public class Segment : List<IMarkPoint>
    {
        private LocationArea _boundingBox;
        private int[] _trpIdx2RwpIdx;

        /// <summary>The route waypoints (maneuvers) the path was last matched to by RecalcTrpIdx2RwpIdx.</summary>
        public List<RouteWaypoint> RouteWP { get; set; }

        public Segment() { }

        /// <summary>
        /// Reads the points stored by ToBlob (e.g. Route.Navitrack); no blob gives an empty segment.
        /// </summary>
        public Segment(byte[] blob)
        {
            if (blob == null) return;
            using (var reader = new BinaryReader(new MemoryStream(blob)))
            {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    Add(new Trackpoint
                    {
                        Lat = reader.ReadDouble(),
                        Lon = reader.ReadDouble(),
                        Alt = reader.ReadSingle(),
                        TotalMeters = reader.ReadDouble(),
                        TotalSeconds = reader.ReadDouble(),
                        Pos = i + 1,
                    });
                }
            }
        }

        /// <summary>
        /// Count, then per point latitude, longitude, altitude, total meters and total seconds.
        /// </summary>
        public byte[] ToBlob()
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = new BinaryWriter(ms))
                {
                    writer.Write(Count);
                    foreach (var p in this)
                    {
                        writer.Write(p.Lat);
                        writer.Write(p.Lon);
                        writer.Write((float)p.Alt);
                        writer.Write(p.TotalMeters);
                        writer.Write(p.TotalSeconds);
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Forgets the cached bounding box after the points changed.
        /// </summary>
        public void SetDirty()
        {
            _boundingBox = null;
        }

        public LocationArea BoundingBox
        {
            get
            {
                if (_boundingBox == null)
                    _boundingBox = new LocationArea(this);
                return _boundingBox;
            }
        }

        /// <summary>
        /// Length as the sum of the plain lat/lon steps, in degrees.
        /// </summary>
        public double LengthDegree
        {
            get
            {
                double sum = 0;
                for (int i = 1; i < Count; i++)
                    sum += DistDegree(this[i - 1], this[i]);
                return sum;
            }
        }

        private static double DistDegree(IMarkPoint a, IMarkPoint b)
        {
            double dlat = a.Lat - b.Lat, dlon = a.Lon - b.Lon;
            return Math.Sqrt(dlat * dlat + dlon * dlon);
        }

        /// <summary>
        /// Copy with copies of the points (saved as new records).
        /// </summary>
        public Segment Clone
        {
            get
            {
                var clone = new Segment { RouteWP = RouteWP, _trpIdx2RwpIdx = _trpIdx2RwpIdx };
                foreach (var p in this)
                    clone.Add(p is IMark m ? (IMarkPoint)m.Clone : p);
                return clone;
            }
        }

        /// <summary>
        /// The point itself, or the point at the same position with the same number.
        /// </summary>
        public IMarkPoint FindPoint(IMarkPoint point)
        {
            if (Contains(point)) return point;
            return Find(p => p.Pos == point.Pos && p.Lat == point.Lat && p.Lon == point.Lon);
        }

        /// <summary>
        /// Index of the point closest to coo, -1 when empty.
        /// </summary>
        public int ClosestPoint(Coordinate coo, out double dist_meter)
        {
            int closest = -1;
            dist_meter = double.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                double d = Calculations.CalcDistanceMeter(coo, this[i].Coordinate);
                if (d < dist_meter)
                {
                    dist_meter = d;
                    closest = i;
                }
            }
            return closest;
        }

        /// <summary>
        /// Index of the first point (from the start) nearer to coo than max_meter; when none is,
        /// the closest point.
        /// </summary>
        public int FirstClosestPoint(Coordinate coo, out double dist_meter, double max_meter)
        {
            for (int i = 0; i < Count; i++)
            {
                dist_meter = Calculations.CalcDistanceMeter(coo, this[i].Coordinate);
                if (dist_meter < max_meter) return i;
            }
            return ClosestPoint(coo, out dist_meter);
        }

        /// <summary>
        /// Index of the first point within delta_degree of coo (in latitude and longitude), else -1.
        /// </summary>
        public int HitPoint(Coordinate coo, double delta_degree)
        {
            for (int i = 0; i < Count; i++)
            {
                if (Math.Abs(this[i].Lat - coo.Latitude) <= delta_degree && Math.Abs(this[i].Lon - coo.Longitude) <= delta_degree)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The first line between two points that passes within dist_delta_degree of coo: index of its
        /// start point (or of its end point), else -1.
        /// </summary>
        public int HitLine(Coordinate coo, double dist_delta_degree, bool return_idx_start_of_line)
        {
            for (int i = 1; i < Count; i++)
            {
                var a = this[i - 1];
                var b = this[i];
                double dx = b.Lon - a.Lon, dy = b.Lat - a.Lat;
                double len2 = dx * dx + dy * dy;
                double t = len2 == 0 ? 0 : ((coo.Longitude - a.Lon) * dx + (coo.Latitude - a.Lat) * dy) / len2;
                t = Math.Max(0, Math.Min(1, t));
                double px = a.Lon + t * dx - coo.Longitude, py = a.Lat + t * dy - coo.Latitude;
                if (px * px + py * py <= dist_delta_degree * dist_delta_degree)
                    return return_idx_start_of_line ? i - 1 : i;
            }
            return -1;
        }

        /// <summary>
        /// Sets each point's TotalMeters (from the first point) and its Course (to the next point;
        /// the last point keeps the course of the line before it).
        /// </summary>
        public void RecalcDistanceCourse()
        {
            double total = 0;
            for (int i = 0; i < Count; i++)
            {
                if (i > 0)
                    total += Calculations.CalcDistanceMeter(this[i - 1].Coordinate, this[i].Coordinate);
                this[i].TotalMeters = total;
                if (i < Count - 1)
                    this[i].Course = Calculations.CalcCourse(this[i].Coordinate, this[i + 1].Coordinate);
                else if (i > 0)
                    this[i].Course = this[i - 1].Course;
            }
        }

        /// <summary>
        /// Sets each point's TotalSeconds by interpolating over TotalMeters between the route
        /// waypoints' TotalMeters/TotalSeconds (the path's meters must be calculated first).
        /// </summary>
        public void RecalcTimes(List<RouteWaypoint> rwps)
        {
            if (rwps == null || rwps.Count == 0) return;
            int r = 0;
            foreach (var p in this)
            {
                while (r < rwps.Count - 1 && rwps[r + 1].TotalMeters < p.TotalMeters) r++;
                var a = rwps[r];
                var b = r < rwps.Count - 1 ? rwps[r + 1] : a;
                double span = b.TotalMeters - a.TotalMeters;
                double f = span > 0 ? Math.Max(0, Math.Min(1, (p.TotalMeters - a.TotalMeters) / span)) : 0;
                p.TotalSeconds = a.TotalSeconds + f * (b.TotalSeconds - a.TotalSeconds);
            }
        }

        /// <summary>
        /// Matches each route waypoint to its nearest point of the path (in order, searching onwards
        /// from the previous match) and notes for every point the index of the next route waypoint.
        /// </summary>
        public void RecalcTrpIdx2RwpIdx(List<RouteWaypoint> rwps)
        {
            RouteWP = rwps;
            _trpIdx2RwpIdx = new int[Count];
            if (rwps == null || rwps.Count == 0) return;

            var rwpAtTrp = new int[rwps.Count];
            int start = 0;
            for (int r = 0; r < rwps.Count; r++)
            {
                var coo = rwps[r].Coordinate;
                int best = start;
                double bestdist = double.MaxValue;
                for (int i = start; i < Count; i++)
                {
                    double d = Calculations.CalcDistanceMeter(coo, this[i].Coordinate);
                    if (d < bestdist)
                    {
                        bestdist = d;
                        best = i;
                    }
                }
                rwpAtTrp[r] = best;
                start = best;
            }

            int next = 0;
            for (int i = 0; i < Count; i++)
            {
                while (next < rwps.Count - 1 && rwpAtTrp[next] < i) next++;
                _trpIdx2RwpIdx[i] = next;
            }
        }

        /// <summary>
        /// Index of the route waypoint that comes next at the given point (after RecalcTrpIdx2RwpIdx);
        /// 0 before matching, the last one beyond the end.
        /// </summary>
        public int GetNextRwpIdx(int trpidx)
        {
            if (_trpIdx2RwpIdx == null || _trpIdx2RwpIdx.Length == 0) return 0;
            return _trpIdx2RwpIdx[Math.Max(0, Math.Min(_trpIdx2RwpIdx.Length - 1, trpidx))];
        }

        /// <summary>
        /// Douglas-Peucker simplification with the tolerance in degrees.
        /// </summary>
        public Segment Reduced(double min_distance_degree)
        {
            return DouglasPeuckerSegment.Reduce(this, min_distance_degree, out _);
        }

        /// <summary>
        /// Drops points closer than min_distance_degree to the last point kept; first and last point stay.
        /// </summary>
        public Segment ReducedSimple(double min_distance_degree)
        {
            var result = new Segment();
            if (Count == 0) return result;
            IMarkPoint last = this[0];
            result.Add(last);
            for (int i = 1; i < Count - 1; i++)
            {
                if (DistDegree(last, this[i]) >= min_distance_degree)
                {
                    last = this[i];
                    result.Add(last);
                }
            }
            if (Count > 1) result.Add(this[Count - 1]);
            return result;
        }

        /// <summary>
        /// The part that ends at startidx and reaches back from it until at least lengthmeter is
        /// covered (or the start is reached), in track order.
        /// </summary>
        public Segment ClipSegment(int startidx, double lengthmeter)
        {
            var result = new Segment();
            if (Count == 0) return result;
            startidx = Math.Max(0, Math.Min(Count - 1, startidx));
            double dist = 0;
            int first = startidx;
            while (first > 0 && dist < lengthmeter)
            {
                dist += Calculations.CalcDistanceMeter(this[first - 1].Coordinate, this[first].Coordinate);
                first--;
            }
            for (int i = first; i <= startidx; i++)
                result.Add(this[i]);
            return result;
        }
    }
}
