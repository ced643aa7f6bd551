using System.Collections.Generic;
using System.Linq;
using LanraVia.Db;

namespace LanraVia.Xy
{
    /// <summary>
    /// One curve of an XY diagram: the values of a track's or route's points, or stored data.
    /// </summary>
    public class Curve
    {
        public IMark Mark { get; set; }
        public bool Visible { get; set; } = true;
        public XAxisMode ModeX { get; set; }
        public YAxisMode ModeY { get; set; }
        /// <summary>The Y axis starts at 0.</summary>
        public bool Y0 { get; set; }
        public List<double> X { get; } = new List<double>();
        public List<double> Y { get; } = new List<double>();
        /// <summary>Location of each point (empty for stored diagram data).</summary>
        public List<Geo.Coordinate> Coordinates { get; } = new List<Geo.Coordinate>();

        /// <summary>One curve per mark with points: distance or time against elevation or speed.</summary>
        public static List<Curve> CreateCurves(Selection selection, XAxisMode modex, YAxisMode modey, bool y0)
        {
            var curves = new List<Curve>();
            foreach (var markex in selection)
            {
                var points = markex.Track?.SelectMany(s => s).ToList();
                if (points == null || points.Count == 0) continue;
                var curve = new Curve() { Mark = markex.Mark, ModeX = modex, ModeY = modey, Y0 = y0 };
                double meters = 0;
                var t0 = points[0].Datetime;
                for (int i = 0; i < points.Count; i++)
                {
                    if (i > 0) meters += Geo.Calculations.CalcDistanceMeter(points[i - 1].Coordinate, points[i].Coordinate);
                    curve.X.Add(modex == XAxisMode.Distance ? meters : (points[i].Datetime - t0).TotalSeconds);
                    curve.Y.Add(modey == YAxisMode.Elevation ? points[i].Alt : points[i].Speed);
                    curve.Coordinates.Add(points[i].Coordinate);
                }
                curves.Add(curve);
            }
            return curves;
        }

        /// <summary>The curves stored with the mark (MoreData), with its diagram settings.</summary>
        public static List<Curve> CreateCurves(IMarkWithPointsEx markex)
        {
            var settings = markex.MoreData.XYSettings ?? new DiagranSettings();
            return markex.MoreData.XYData.Select(d =>
            {
                var curve = new Curve()
                {
                    Mark = new Track() { Name = d.Name, Color1 = d.Color },
                    ModeX = settings.XAxisMode,
                    ModeY = settings.YAxisMode,
                    Y0 = settings.Y0,
                };
                curve.X.AddRange(d.X);
                curve.Y.AddRange(d.Y);
                return curve;
            }).ToList();
        }
    }
}
