/*
 * A mutable 2D point whose X and Y are tested by Rect2d.Contains.
 */
namespace LanraVia.Primitives
{
    public class Point2d
    {
        public double X { get;  set; }
        public double Y { get;  set; }
        public Point2d(){}
    }
}
