using System;
using LanraVia.Geo;

namespace LanmeTra.Gps
{
    /// <summary>
    /// Android types to the app's types.
    /// </summary>
    public static class AppConverters
    {
        /// <summary>
        /// A fix of Android's location manager as Coordinate: speed from m/s to km/h, time in UTC;
        /// what the fix lacks stays 0.
        /// </summary>
        public static Coordinate AndroidLocation2XCoordinate(Android.Locations.Location location)
        {
            return new Coordinate(location.Latitude, location.Longitude,
                location.HasAltitude ? location.Altitude : 0,
                location.HasBearing ? location.Bearing : 0,
                location.HasSpeed ? location.Speed * 3.6 : 0,
                DateTimeOffset.FromUnixTimeMilliseconds(location.Time).UtcDateTime,
                0,
                location.HasAccuracy ? (int)Math.Round(location.Accuracy) : 0,
                0);
        }
    }
}
