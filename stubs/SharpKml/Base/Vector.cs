// Stands in for SharpKml (SharpKml.Base.Vector): one KML coordinate.
namespace SharpKml.Base
{
    public sealed class Vector
    {
        public Vector(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
    }
}
