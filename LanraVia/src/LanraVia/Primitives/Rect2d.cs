/*
 * An axis-aligned rectangle given by the ranges X1..X2 and Y1..Y2; Contains checks a point's X and
 * Y against these ranges with IsBetween.
 */
namespace LanraVia.Primitives
{
    public class Rect2d
    {
        public double X1 { get; set; }
        public double X2 { get; set; }
        public double Y1 { get; set; }
        public double Y2 { get; set; }

        public bool Contains(Point2d point)
        {
            return point.X.IsBetween(X1, X2) && point.Y.IsBetween(Y1, Y2);

        }
    }
}
