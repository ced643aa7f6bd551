using System;

namespace LanraVia.Tiles
{
    /// <summary>
    /// One web-Mercator tile: column X, row Y (counted from the top) at zoom Z, with its bounds in
    /// degrees.
    /// </summary>
    public class WebTile
    {
        /// <summary>
        /// Half the width of the web-Mercator world in metres.
        /// </summary>
        private const double HALF_WORLD_METER = 20037508.342789244;

        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }

        public double North { get; private set; }
        public double South { get; private set; }
        public double West { get; private set; }
        public double East { get; private set; }

        public double CenterLatitude => (North + South) / 2;
        public double CenterLongtitude => (West + East) / 2;

        public WebTile(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
            RecalcBounds();
        }

        /// <summary>
        /// Row of a tile counted from the other end, e.g. zoom 3, y 2 gives 5.
        /// </summary>
        public static int InvertY(int y, int zoom)
        {
            return (1 << zoom) - y - 1;
        }

        /// <summary>
        /// Sets the bounds from X, Y and Z.
        /// </summary>
        public void RecalcBounds()
        {
            double n = 1 << Z;
            West = X / n * 360.0 - 180.0;
            East = (X + 1) / n * 360.0 - 180.0;
            North = RowToLat(Y, n);
            South = RowToLat(Y + 1, n);
        }

        private static double RowToLat(double y, double n)
        {
            return Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Bounds in web-Mercator metres.
        /// </summary>
        public void GeoCornersMeter(out double left, out double right, out double top, out double bottom)
        {
            double size = 2 * HALF_WORLD_METER / (1 << Z);
            left = -HALF_WORLD_METER + X * size;
            right = left + size;
            top = HALF_WORLD_METER - Y * size;
            bottom = top - size;
        }

        public override string ToString()
        {
            return $"{Z}/{X}/{Y}";
        }
    }
}
