using LanraVia.Geo;
using LanraVia.Primitives;
using System.Collections.Generic;

namespace LanraVia.Maps.Projection
{
    public enum CalMode
    {
        /// <summary>One projection unit is one map pixel; the first calibration point fixes the offset.</summary>
        ScaleFactor1,
    }

    /// <summary>
    /// A map pixel and the position it shows.
    /// </summary>
    public class CalibrationPoint
    {
        public Point2d Pixel { get; set; }
        /// <summary>X = longitude, Y = latitude when CalPointsAreLatLon, else projected units.</summary>
        public Point2d Position { get; set; }
    }

    /// <summary>
    /// How a map image lies on the earth: its projection (proj4 parameters) and calibration points.
    /// </summary>
    public class CalibrationInfo
    {
        public CalMode CalMode { get; set; }
        /// <summary>Proj4 definition, e.g. "+proj=merc +a=6378137 +b=6378137".</summary>
        public string ProjParams { get; set; }
        public List<CalibrationPoint> CalibrationPoints { get; set; }
        public bool CalPointsAreLatLon { get; set; }

        /// <summary>A projection and at least one calibration point are known.</summary>
        public bool IsCalibrated => !string.IsNullOrEmpty(ProjParams) && CalibrationPoints?.Count > 0;

        /// <summary>
        /// The four corners of an area on an image of width x height pixels: NW, NE, SE, SW.
        /// </summary>
        public static List<CalibrationPoint> Create4(LocationArea area, int width, int height)
        {
            return new List<CalibrationPoint>
            {
                Point(0, 0, area.West, area.North),
                Point(width, 0, area.East, area.North),
                Point(width, height, area.East, area.South),
                Point(0, height, area.West, area.South),
            };
        }

        private static CalibrationPoint Point(double px, double py, double x, double y)
        {
            return new CalibrationPoint { Pixel = new Point2d { X = px, Y = py }, Position = new Point2d { X = x, Y = y } };
        }
    }
}
