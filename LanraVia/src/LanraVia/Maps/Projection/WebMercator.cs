using LanraVia.Geo;
using LanraVia.Primitives;
using System;

namespace LanraVia.Maps.Projection
{
    /// <summary>
    /// Spherical (web) Mercator in meters, shifted so the world's north-west corner is 0/0 and y
    /// grows southwards; the world is a square of WorldProjected.
    /// </summary>
    public class WebMercator : IMapProjection
    {
        private const double EarthRadius = 6378137.0;
        /// <summary>Half the world width in meters (π · EarthRadius).</summary>
        private const double OriginShift = Math.PI * EarthRadius;
        /// <summary>Latitude where the projected world becomes square.</summary>
        private const double MaxLatitude = 85.05112877980659;

        public static LocationArea World => new LocationArea(MaxLatitude, -180, -MaxLatitude, 180);

        public static Size WorldProjected => new Size { Width = 2 * OriginShift, Height = 2 * OriginShift };

        public LocationArea ValidGeoArea { get; set; } = World;

        public void LatLon2XY(double lat, double lon, out double x, out double y)
        {
            lat = Math.Max(-MaxLatitude, Math.Min(MaxLatitude, lat));
            x = lon * Math.PI / 180 * EarthRadius + OriginShift;
            y = OriginShift - Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)) * EarthRadius;
        }
    }
}
