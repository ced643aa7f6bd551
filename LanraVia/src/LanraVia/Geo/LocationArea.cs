using LanraVia.Db;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanraVia.Geo
{
    /// <summary>
    /// A lat/lon bounding box; also used for areas in projected units (there South may be the larger
    /// number). A new area without bounds is empty (NaN) until something is joined or set.
    /// </summary>
    public class LocationArea
    {
        public double North = double.NaN;
        public double South = double.NaN;
        public double East = double.NaN;
        public double West = double.NaN;

        /// <summary>Name of the area, e.g. the tile it stands for.</summary>
        public string Name { get; set; }
        /// <summary>Zoom level of a tile area.</summary>
        public int Level { get; set; }

        public LocationArea() { }

        public LocationArea(double north, double west, double south, double east)
        {
            North = north;
            West = west;
            South = south;
            East = east;
        }

        /// <summary>
        /// The area of a single point.
        /// </summary>
        public LocationArea(Coordinate coo)
        {
            Join(coo);
        }

        /// <summary>
        /// Bounding box of the points.
        /// </summary>
        public LocationArea(List<IMarkPoint> points)
        {
            foreach (var p in points)
                Join(p.Lat, p.Lon);
        }

        /// <summary>
        /// The square around center reaching radius_meter to each side.
        /// </summary>
        public LocationArea(Coordinate center, double radius_meter)
        {
            double dlat = radius_meter / Calculations.EarthRadiusMeter * 180 / Math.PI;
            double coslat = Math.Cos(center.Latitude * Math.PI / 180);
            double dlon = coslat > 1e-9 ? dlat / coslat : 180;
            North = Math.Min(90, center.Latitude + dlat);
            South = Math.Max(-90, center.Latitude - dlat);
            West = Math.Max(-180, center.Longitude - Math.Min(180, dlon));
            East = Math.Min(180, center.Longitude + Math.Min(180, dlon));
        }

        public static LocationArea World => new LocationArea(90, -180, -90, 180);

        /// <summary>
        /// True for an area that has bounds (not null, not empty).
        /// </summary>
        public static bool IsValid(LocationArea area) => area != null && !area.IsEmpty;

        private bool IsEmpty => double.IsNaN(North) || double.IsNaN(South) || double.IsNaN(East) || double.IsNaN(West);

        public Coordinate Center => new Coordinate((North + South) / 2, (West + East) / 2);

        public double WidthInDegrees => Math.Abs(East - West);
        public double HeightInDegrees => Math.Abs(North - South);

        /// <summary>East-west extent through the center.</summary>
        public int WidthInMeter => (int)Calculations.CalcDistanceMeter(new Coordinate(Center.Latitude, West), new Coordinate(Center.Latitude, East));
        public int HeightInMeter => (int)Calculations.CalcDistanceMeter(new Coordinate(North, Center.Longitude), new Coordinate(South, Center.Longitude));

        /// <summary>Distance from the center to a corner.</summary>
        public double RadiusInMeter => Calculations.CalcDistanceMeter(Center, new Coordinate(North, East));

        public LocationArea QuadNorthWest => new LocationArea(North, West, Center.Latitude, Center.Longitude) { Level = Level + 1 };
        public LocationArea QuadNorthEast => new LocationArea(North, Center.Longitude, Center.Latitude, East) { Level = Level + 1 };
        public LocationArea QuadSouthWest => new LocationArea(Center.Latitude, West, South, Center.Longitude) { Level = Level + 1 };
        public LocationArea QuadSouthEast => new LocationArea(Center.Latitude, Center.Longitude, South, East) { Level = Level + 1 };

        /// <summary>Key of a tile area: level, north and west in 1e-7 degrees, e.g. "04_-409798981_1575000000".</summary>
        public string LevelKey => Level.ToString("00") + "_" + Math.Round(North * 1e7).ToString("0", CultureInfo.InvariantCulture) + "_" + Math.Round(West * 1e7).ToString("0", CultureInfo.InvariantCulture);

        /// <summary>The north-west corner as text, e.g. "N50E10" or "S33.5W70.25".</summary>
        public string ToStringNWS => (North >= 0 ? "N" : "S") + Math.Abs(North).ToString("0.#####", CultureInfo.InvariantCulture)
                                   + (West >= 0 ? "E" : "W") + Math.Abs(West).ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>The north-west corner and the width, e.g. "N50E10_0.5".</summary>
        public string ToStringNWSize => ToStringNWS + "_" + WidthInDegrees.ToString("0.#####", CultureInfo.InvariantCulture);

        /// <summary>Bounds as "west,south,east,north" (MBTiles metadata), e.g. "10,50,11,51".</summary>
        public string ToStringOpenLayersBounds => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", West, South, East, North);

        public LocationArea Clone()
        {
            return (LocationArea)MemberwiseClone();
        }

        /// <summary>
        /// Grows the area to include the point; an empty area becomes the point.
        /// </summary>
        public void Join(Coordinate coo)
        {
            Join(coo.Latitude, coo.Longitude);
        }

        private void Join(double lat, double lon)
        {
            if (IsEmpty)
            {
                North = South = lat;
                East = West = lon;
                return;
            }
            North = Math.Max(North, lat);
            South = Math.Min(South, lat);
            East = Math.Max(East, lon);
            West = Math.Min(West, lon);
        }

        /// <summary>
        /// Grows the area to include the other one; empty areas add nothing.
        /// </summary>
        public void Join(LocationArea area)
        {
            if (area.IsEmpty) return;
            Join(area.North, area.West);
            Join(area.South, area.East);
        }

        /// <summary>
        /// Point test, independent of which of North/South and East/West is the larger number.
        /// </summary>
        public bool IsPointIn(double lat, double lon, double tolerance = 0)
        {
            return lat >= Math.Min(North, South) - tolerance && lat <= Math.Max(North, South) + tolerance
                && lon >= Math.Min(West, East) - tolerance && lon <= Math.Max(West, East) + tolerance;
        }

        public bool IsPointIn(Coordinate coo)
        {
            return IsPointIn(coo.Latitude, coo.Longitude);
        }

        public bool IsIntersecting(LocationArea other)
        {
            if (IsEmpty || other.IsEmpty) return false;
            return Math.Min(West, East) <= Math.Max(other.West, other.East) && Math.Max(West, East) >= Math.Min(other.West, other.East)
                && Math.Min(North, South) <= Math.Max(other.North, other.South) && Math.Max(North, South) >= Math.Min(other.North, other.South);
        }

        /// <summary>
        /// A copy grown (factor &gt; 1) or shrunk around the center, by default limited to the world.
        /// </summary>
        public LocationArea Scale(double factor, bool limittoworld = true)
        {
            var c = Center;
            double h = (North - South) / 2 * factor, w = (East - West) / 2 * factor;
            var area = new LocationArea(c.Latitude + h, c.Longitude - w, c.Latitude - h, c.Longitude + w) { Name = Name, Level = Level };
            if (limittoworld)
            {
                area.North = Math.Min(90, Math.Max(-90, area.North));
                area.South = Math.Min(90, Math.Max(-90, area.South));
                area.West = Math.Min(180, Math.Max(-180, area.West));
                area.East = Math.Min(180, Math.Max(-180, area.East));
            }
            return area;
        }

        /// <summary>
        /// Grows the area to whole cells of a grid of the given cell sizes (aligned to 0/0).
        /// </summary>
        public void ExpandTile(double width, double height)
        {
            West = Math.Floor(West / width) * width;
            East = Math.Ceiling(East / width) * width;
            South = Math.Floor(South / height) * height;
            North = Math.Ceiling(North / height) * height;
        }

        /// <summary>
        /// The cells of a size x size degree grid (aligned to 0/0) that cover this area.
        /// </summary>
        public List<LocationArea> GetTilesAtSize(double size)
        {
            var grid = Clone();
            grid.ExpandTile(size, size);
            var list = new List<LocationArea>();
            for (double lat = grid.South; lat < grid.North; lat += size)
                for (double lon = grid.West; lon < grid.East; lon += size)
                    list.Add(new LocationArea(lat + size, lon, lat, lon + size));
            return list;
        }

        /// <summary>
        /// The outline as closed polygon NW, NE, SE, SW, NW.
        /// </summary>
        public ListLatLon ToListLatLon()
        {
            var list = new ListLatLon();
            list.Add(new LatLon { Lat = North, Lon = West });
            list.Add(new LatLon { Lat = North, Lon = East });
            list.Add(new LatLon { Lat = South, Lon = East });
            list.Add(new LatLon { Lat = South, Lon = West });
            list.Add(new LatLon { Lat = North, Lon = West });
            return list;
        }
    }
}
