using LanraVia.Geo;

namespace LanraVia.Maps.Projection
{
    /// <summary>
    /// Maps WGS84 positions to the map's plane. The plane's y axis points south (down), so in
    /// projected areas North is the smaller number.
    /// </summary>
    public interface IMapProjection
    {
        void LatLon2XY(double lat, double lon, out double x, out double y);

        /// <summary>The WGS84 area the projection is meant for.</summary>
        LocationArea ValidGeoArea { get; set; }
    }
}
