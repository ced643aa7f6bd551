using System;
using System.Collections.Generic;

namespace LanraVia.Qmv
{
    /// <summary>
    /// A point of a vector-map line.
    /// </summary>
    public class LatLon
    {
        public double Lat { get; set; }
        public double Lon { get; set; }

        public LatLon() { }

        public LatLon(double lat, double lon)
        {
            Lat = lat;
            Lon = lon;
        }

        public override bool Equals(object obj)
        {
            return obj is LatLon o && o.Lat == Lat && o.Lon == Lon;
        }

        public override int GetHashCode()
        {
            return Lat.GetHashCode() ^ (Lon.GetHashCode() * 31);
        }
    }

    /// <summary>
    /// Bounding box of vector-map data in degrees.
    /// </summary>
    public class BoundingBox
    {
        public double North { get; set; }
        public double South { get; set; }
        public double East { get; set; }
        public double West { get; set; }

        public BoundingBox() { }

        public BoundingBox(double north, double south, double east, double west)
        {
            North = north;
            South = south;
            East = east;
            West = west;
        }

        /// <summary>
        /// Height plus width in degrees.
        /// </summary>
        public double Size => (North - South) + (East - West);
    }

    /// <summary>
    /// Points of a line or polygon. For polygons OuterInnerIdx holds the start index of each ring,
    /// beginning with 0 and ending with Count; it is null for plain lines.
    /// </summary>
    public class ListLatLon : List<LatLon>
    {
        public int[] OuterInnerIdx { get; set; }

        public BoundingBox Boundingbox
        {
            get
            {
                if (Count == 0)
                    return new BoundingBox();
                var bb = new BoundingBox(double.MinValue, double.MaxValue, double.MinValue, double.MaxValue);
                foreach (var p in this)
                {
                    bb.North = Math.Max(bb.North, p.Lat);
                    bb.South = Math.Min(bb.South, p.Lat);
                    bb.East = Math.Max(bb.East, p.Lon);
                    bb.West = Math.Min(bb.West, p.Lon);
                }
                return bb;
            }
        }

        /// <summary>
        /// Centre of the bounding box.
        /// </summary>
        public LatLon Center
        {
            get
            {
                var bb = Boundingbox;
                return new LatLon((bb.North + bb.South) / 2, (bb.East + bb.West) / 2);
            }
        }

        public void Reduce(double latperpixel, double lonperpixel)
        {
            Reduce(latperpixel, lonperpixel, out int _);
        }

        /// <summary>
        /// Drops points that lie within one pixel of the point kept before them. The first and
        /// last point of each ring stay. nonunique is the number of points dropped.
        /// </summary>
        public void Reduce(double latperpixel, double lonperpixel, out int nonunique)
        {
            nonunique = 0;
            var rings = OuterInnerIdx ?? new[] { 0, Count };
            var kept = new List<LatLon>(Count);
            var newidx = new List<int> { 0 };
            for (int r = 0; r + 1 < rings.Length; r++)
            {
                int start = rings[r], end = rings[r + 1];
                LatLon last = null;
                for (int i = start; i < end; i++)
                {
                    var p = this[i];
                    bool isend = i == start || i == end - 1;
                    if (!isend && Math.Abs(p.Lat - last.Lat) < latperpixel && Math.Abs(p.Lon - last.Lon) < lonperpixel)
                    {
                        nonunique++;
                        continue;
                    }
                    kept.Add(p);
                    last = p;
                }
                newidx.Add(kept.Count);
            }
            Clear();
            AddRange(kept);
            if (OuterInnerIdx != null)
                OuterInnerIdx = newidx.ToArray();
        }
    }
}
