namespace LanraVia.Maps
{
    using Db;
    using Geo;

    /// <summary>
    /// Map orientation changed, heading in degrees [0-360].
    /// </summary>
    public delegate void MapHeadingChangedDelegate(double heading);

    /// <summary>
    /// Map centre changed.
    /// </summary>
    public delegate void MapCenterChangedDelegate();

    /// <summary>
    /// Map clicked at coo.
    /// </summary>
    public delegate void MapClickedDelegate(Coordinate coo);

    /// <summary>
    /// A mark's shape clicked at coo: segment index, pixel position and the drawn marker.
    /// </summary>
    public delegate void MarkClickedDelegate(IMarkEx markex, Coordinate coo, int segment_index, double px, double py, object marker);

    /// <summary>
    /// Where a mark was hit: line (segment, route waypoint) and point index; PointIdx -1 means
    /// the line, not a point.
    /// </summary>
    public class MouseHit
    {
        public int LineIdx { get; set; }
        public int PointIdx { get; set; }
    }
}
