// Stands in for SharpKml (SharpKml.Dom): the KML geometries.
using SharpKml.Base;
using System.Collections.Generic;

namespace SharpKml.Dom
{
    public abstract class Geometry : Element
    {
    }

    public class Point : Geometry
    {
        public Vector Coordinate { get; set; }
    }

    public class LineString : Geometry
    {
        public bool? Tessellate { get; set; }
        public CoordinateCollection Coordinates { get; set; }
    }

    /// <summary>
    /// The KML MultiGeometry element.
    /// </summary>
    public class MultipleGeometry : Geometry
    {
        readonly List<Geometry> _geometry = new List<Geometry>();

        public IEnumerable<Geometry> Geometry => _geometry;

        /// <summary>
        /// No null or parent check is made here, unlike SharpKml's AddGeometry.
        /// </summary>
        public void AddGeometry(Geometry geometry)
        {
            _geometry.Add(geometry);
        }
    }

    public class CoordinateCollection : List<Vector>
    {
    }
}
