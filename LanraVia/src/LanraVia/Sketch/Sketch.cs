using System.Collections.Generic;

namespace LanraVia.Sketch
{
    public enum eSketchType
    {
        /// <summary>A free-hand stroke through its points.</summary>
        Line,
    }

    /// <summary>A point on the sketch, in pixels of the sketch image.</summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>One stroke: its colour (ARGB), width in pixels and points.</summary>
    public class SketchElement
    {
        public int Color { get; set; }
        public float Size { get; set; }
        public eSketchType Type { get; set; }
        public List<Point> Points { get; } = new List<Point>();
    }

    /// <summary>The strokes drawn over a mark's sketch image, in drawing order.</summary>
    public class Sketch : List<SketchElement>
    {
    }

    public delegate void PannedDelegate(double x, double y, bool begin);

    /// <summary>
    /// The platform view that shows a sketch over its background image and reports the finger's
    /// pan (begin true at the first touch).
    /// </summary>
    public interface ISketchRenderer
    {
        event PannedDelegate OnPanned;
        Sketch Sketch { get; set; }
        /// <summary>The background photo with the strokes drawn in, as image bytes.</summary>
        byte[] BackgroundImage { get; set; }
        /// <summary>Draws again after the sketch changed.</summary>
        void Refresh();
        /// <summary>Removes all strokes.</summary>
        void Clear();
    }
}
