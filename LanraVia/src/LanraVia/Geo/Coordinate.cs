using System;

namespace LanraVia.Geo
{
    /// <summary>
    /// A WGS84 position with the data of a GPS fix (altitude in m, speed in km/h, course in degrees).
    /// </summary>
    public class Coordinate
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Speed { get; set; }
        public double Course { get; set; }
        public double Depth { get; set; }
        public DateTime Datetime { get; set; }

        private CoordinateMore _more;
        /// <summary>
        /// Extra information found for this position (address, time zone, ...); created on first use.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public CoordinateMore More { get { return _more ?? (_more = new CoordinateMore()); } set { _more = value; } }

        public Coordinate() { }

        public Coordinate(double lat, double lon)
        {
            Latitude = lat;
            Longitude = lon;
        }

        /// <summary>
        /// Full fix; satellites and accuracy come with it from the receivers but are not kept.
        /// </summary>
        public Coordinate(double lat, double lon, double alt, double course, double speed, DateTime datetime, int satellites, int accuracy, double depth)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Course = course;
            Speed = speed;
            Datetime = datetime;
            Depth = depth;
        }

        /// <summary>
        /// A new position that is not set (0/0, which IsOk rejects).
        /// </summary>
        public static Coordinate Empty => new Coordinate();

        /// <summary>
        /// Inside the WGS84 range and not the unset 0/0.
        /// </summary>
        public bool IsOk => Latitude >= -90 && Latitude <= 90 && Longitude >= -180 && Longitude <= 180 && !(Latitude == 0 && Longitude == 0);

        public static bool IsCoordinateOk(Coordinate coo)
        {
            return coo != null && coo.IsOk;
        }

        /// <summary>
        /// True when both positions exist and differ by at most delta_degree in latitude and in longitude.
        /// </summary>
        public static bool IsCoordinatesClose(Coordinate a, Coordinate b, double delta_degree = 0.0001)
        {
            if (a == null || b == null) return false;
            return Math.Abs(a.Latitude - b.Latitude) <= delta_degree && Math.Abs(a.Longitude - b.Longitude) <= delta_degree;
        }

        /// <summary>
        /// Latitude and longitude with 5 decimals, e.g. "47.12345, 11.54321".
        /// </summary>
        public string ToString5s()
        {
            return Latitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture) + ", " + Longitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The address found for the position, else the position in the coordinate format of the settings.
        /// </summary>
        public string ToStringAddressOrCoordinate()
        {
            var address = _more?.Address?.Default;
            return string.IsNullOrEmpty(address) ? Coordinatesystems.ToStringCoo(this) : address;
        }

        /// <summary>
        /// Close in degrees as above and also no more than delta_meter apart.
        /// </summary>
        public static bool IsCoordinatesClose(Coordinate a, Coordinate b, double delta_degree, double delta_meter)
        {
            return IsCoordinatesClose(a, b, delta_degree) && Calculations.CalcDistanceMeter(a, b) <= delta_meter;
        }

        /// <summary>
        /// A number unique for each position on a 0.00001° grid, usable as an id.
        /// </summary>
        public long GetHashLong()
        {
            long lat = (long)Math.Round((Latitude + 90) * 100000);
            long lon = (long)Math.Round((Longitude + 180) * 100000);
            return lat * 100000000L + lon;
        }

        public Coordinate Clone()
        {
            var c = (Coordinate)MemberwiseClone();
            c._more = _more?.Clone();
            return c;
        }

        /// <summary>
        /// Two coordinates are equal when latitude and longitude are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is Coordinate c && c.Latitude == Latitude && c.Longitude == Longitude;
        }

        public override int GetHashCode()
        {
            return GetHashLong().GetHashCode();
        }
    }

    /// <summary>
    /// Information collected about a position by lookups and the GPS logic.
    /// </summary>
    public class CoordinateMore
    {
        public Address Address { get; set; }
        /// <summary>Offset of the place's local time to the device time, in hours.</summary>
        public float CurrentTimezomeOffset { get; set; }
        /// <summary>Offset of the place's time zone to GMT, in hours.</summary>
        public float GmtTimezomeOffset { get; set; }
        /// <summary>Index of the matched trackpoint while navigating.</summary>
        public int Pos { get; set; }
        /// <summary>Slope to the previous position in percent.</summary>
        public int Inclination { get; set; }

        public CoordinateMore Clone()
        {
            return (CoordinateMore)MemberwiseClone();
        }
    }
}
