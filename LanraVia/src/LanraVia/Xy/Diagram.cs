using System;
using System.Collections.Generic;
using System.Linq;
using LanraVia.Db;
using LanraVia.Geo;

namespace LanraVia.Xy
{
    /// <summary>A curve's value at one point and where it is drawn (pixels from the axes).</summary>
    public class CurvePointInfo
    {
        /// <summary>False while no point is chosen: nothing is drawn.</summary>
        public bool Ok { get; set; }
        public double UiX { get; set; }
        /// <summary>Location of the point on the map; null when the curve has none.</summary>
        public Geo.Coordinate Coordinate { get; set; }
        public double UiY { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public XAxisMode ModeX { get; set; }
        public YAxisMode ModeY { get; set; }

        public override string ToString()
        {
            return Diagram.FormatX(ModeX, X) + " " + Diagram.FormatY(ModeY, Y);
        }
    }

    /// <summary>A label on an axis at UIPos pixels; the description names the axis' unit.</summary>
    public class AxisLabel
    {
        public double UIPos { get; set; }
        public string Label { get; set; }
        public bool IsDescription { get; set; }
    }

    /// <summary>
    /// Maps curves to the plot area (width × height pixels, origin bottom left) and makes the axis
    /// labels.
    /// </summary>
    public class Diagram
    {
        readonly double _widthGraph, _heightGraph;

        public Diagram(float widthY, float widthGraph, float heightGraph, float heightX)
        {
            _widthGraph = widthGraph;
            _heightGraph = heightGraph;
        }

        static (double min, double max) Range(List<double> values, bool from0)
        {
            if (values.Count == 0) return (0, 1);
            double min = from0 ? Math.Min(0, values.Min()) : values.Min(), max = values.Max();
            return max > min ? (min, max) : (min, min + 1);
        }

        double UiX(Curve c, double x) { var r = Range(c.X, true); return (x - r.min) / (r.max - r.min) * _widthGraph; }
        double UiY(Curve c, double y) { var r = Range(c.Y, c.Y0); return (y - r.min) / (r.max - r.min) * _heightGraph; }

        /// <summary>The curve in pixels: X in Longitude, Y in Latitude.</summary>
        public Segments GetCurveSegments(Curve c)
        {
            var segment = new Segment();
            for (int i = 0; i < c.X.Count; i++)
                segment.Add(new Trackpoint() { Lat = UiY(c, c.Y[i]), Lon = UiX(c, c.X[i]) });
            return new Segments() { segment };
        }

        /// <summary>The curve at the point index; not Ok when the index is outside.</summary>
        public CurvePointInfo GetCurvePointInfoIndex(Curve c, int index)
        {
            if (c == null || index < 0 || index >= c.X.Count) return new CurvePointInfo();
            return new CurvePointInfo()
            {
                Ok = true,
                X = c.X[index],
                Y = c.Y[index],
                ModeX = c.ModeX,
                ModeY = c.ModeY,
                UiX = UiX(c, c.X[index]),
                UiY = UiY(c, c.Y[index]),
                Coordinate = index < c.Coordinates.Count ? c.Coordinates[index] : null,
            };
        }

        public static string FormatX(XAxisMode mode, double x) => mode == XAxisMode.Distance ? Units.ToStringDist(x) : Units.ToStringDuration(x);
        public static string FormatY(YAxisMode mode, double y) => mode == YAxisMode.Elevation ? Math.Round(y) + " m" : Units.ToStringSpeed(y, false, false);

        /// <summary>Labels at round steps about every 100 device pixels (density: pixels per unit).</summary>
        public List<AxisLabel> GetLabelsX(Curve c, double density)
        {
            var r = Range(c.X, true);
            var labels = Steps(r.min, r.max, _widthGraph / (100 * density)).Select(v => new AxisLabel() { UIPos = UiX(c, v), Label = FormatX(c.ModeX, v) }).ToList();
            labels.Add(new AxisLabel() { Label = c.ModeX.ToString(), IsDescription = true });
            return labels;
        }

        public List<AxisLabel> GetLabelsY(Curve c, double density)
        {
            var r = Range(c.Y, c.Y0);
            var labels = Steps(r.min, r.max, _heightGraph / (50 * density)).Select(v => new AxisLabel() { UIPos = UiY(c, v), Label = FormatY(c.ModeY, v) }).ToList();
            labels.Add(new AxisLabel() { UIPos = _heightGraph, Label = c.ModeY.ToString(), IsDescription = true });
            return labels;
        }

        /// <summary>Round values (1, 2 or 5 × 10^n apart) from min to max, about count of them.</summary>
        static IEnumerable<double> Steps(double min, double max, double count)
        {
            double raw = (max - min) / Math.Max(1, count);
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double step = new[] { 1, 2, 5, 10 }.Select(f => f * pow).First(s => s >= raw);
            for (double v = Math.Ceiling(min / step) * step; v <= max; v += step)
                yield return v;
        }
    }
}
