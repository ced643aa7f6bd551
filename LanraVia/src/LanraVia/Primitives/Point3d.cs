/*
 * A mutable 3D point whose coordinates are tested by Box3d.Contains.
 */
namespace LanraVia.Primitives
{
    public class Point3d
    {
        public double X { get;  set; }
        public double Y { get;  set; }
        public double Z { get;  set; }
        public Point3d(){}
    }
}
