/*
 * An axis-aligned box given by the ranges X1..X2, Y1..Y2 and Z1..Z2; a point is inside when
 * IsBetween holds for each of its three coordinates against the matching range.
 */
namespace LanraVia.Primitives
{
    public class Box3d
    {
        public double X1 { get; set; }
        public double X2 { get; set; }
        public double Y1 { get; set; }
        public double Y2 { get; set; }
        public double Z1 { get; set; }
        public double Z2 { get; set; }

        public bool Contains(double x, double y,double z)
        {
             return x.IsBetween(X1, X2) && y.IsBetween(Y1, Y2)&& z.IsBetween(Z1, Z2);
        }
        /// <summary>
        /// The same test as the three-value overload, applied to the point's coordinates.
        /// </summary>
        public bool Contains(Point3d point)
        {
             return point.X.IsBetween(X1, X2)&& point.Y.IsBetween(Y1, Y2)&& point.Z.IsBetween(Z1, Z2);
        }
    }
}
