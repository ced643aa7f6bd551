using System;

namespace LanraVia.Geo
{
    /// <summary>
    /// Geodesy on the sphere (mean earth radius); courses in degrees clockwise from north, distances in meters.
    /// </summary>
    public static class Calculations
    {
        internal const double EarthRadiusMeter = 6371000.0;

        /// <summary>
        /// A distance on the sphere as degrees of a great circle (latitude degrees).
        /// </summary>
        public static double MeterOnSphereToDegree(double meter)
        {
            return meter / EarthRadiusMeter * 180.0 / Math.PI;
        }

        private static double ToRad(double deg) => deg * Math.PI / 180.0;
        private static double ToDeg(double rad) => rad * 180.0 / Math.PI;

        /// <summary>
        /// Great circle distance (haversine).
        /// </summary>
        public static double CalcDistanceMeter(Coordinate a, Coordinate b)
        {
            double lat1 = ToRad(a.Latitude), lat2 = ToRad(b.Latitude);
            double dlat = lat2 - lat1;
            double dlon = ToRad(b.Longitude - a.Longitude);
            double h = Math.Sin(dlat / 2) * Math.Sin(dlat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
            return 2 * EarthRadiusMeter * Math.Asin(Math.Min(1, Math.Sqrt(h)));
        }

        /// <summary>
        /// Initial course from a to b, 0..360.
        /// </summary>
        public static double CalcCourse(Coordinate a, Coordinate b)
        {
            double lat1 = ToRad(a.Latitude), lat2 = ToRad(b.Latitude);
            double dlon = ToRad(b.Longitude - a.Longitude);
            double y = Math.Sin(dlon) * Math.Cos(lat2);
            double x = Math.Cos(lat1) * Math.Sin(lat2) - Math.Sin(lat1) * Math.Cos(lat2) * Math.Cos(dlon);
            return (ToDeg(Math.Atan2(y, x)) + 360) % 360;
        }

        /// <summary>
        /// The point reached from start after dist_meter along the great circle with the given start course.
        /// </summary>
        public static Coordinate CalcPointDistCourse(Coordinate start, double dist_meter, double course)
        {
            double d = dist_meter / EarthRadiusMeter;
            double brg = ToRad(course);
            double lat1 = ToRad(start.Latitude), lon1 = ToRad(start.Longitude);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(brg));
            double lon2 = lon1 + Math.Atan2(Math.Sin(brg) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            var result = start.Clone();
            result.Latitude = ToDeg(lat2);
            result.Longitude = (ToDeg(lon2) + 540) % 360 - 180;
            return result;
        }

        /// <summary>
        /// Midpoint of the great circle between a and b.
        /// </summary>
        public static Coordinate CalcMiddleVector(Coordinate a, Coordinate b)
        {
            double lat1 = ToRad(a.Latitude), lon1 = ToRad(a.Longitude);
            double lat2 = ToRad(b.Latitude);
            double dlon = ToRad(b.Longitude - a.Longitude);
            double bx = Math.Cos(lat2) * Math.Cos(dlon);
            double by = Math.Cos(lat2) * Math.Sin(dlon);
            double lat3 = Math.Atan2(Math.Sin(lat1) + Math.Sin(lat2), Math.Sqrt((Math.Cos(lat1) + bx) * (Math.Cos(lat1) + bx) + by * by));
            double lon3 = lon1 + Math.Atan2(by, Math.Cos(lat1) + bx);
            return new Coordinate(ToDeg(lat3), (ToDeg(lon3) + 540) % 360 - 180);
        }

        /// <summary>
        /// Distance of p to the line a-b. The foot point is clamped to the line ends: clamp is -1 before a,
        /// 1 beyond b, 0 on the line; projected is the (clamped) foot point. Planar on a local projection
        /// around p, which is exact enough for track segments.
        /// </summary>
        public static double CalcDistancePointLine(Coordinate a, Coordinate b, Coordinate p, out int clamp, out Coordinate projected)
        {
            double coslat = Math.Cos(ToRad(p.Latitude));
            double ax = (a.Longitude - p.Longitude) * coslat, ay = a.Latitude - p.Latitude;
            double bx = (b.Longitude - p.Longitude) * coslat, by = b.Latitude - p.Latitude;
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : -(ax * dx + ay * dy) / len2;

            clamp = 0;
            if (t < 0) { t = 0; clamp = -1; }
            else if (t > 1) { t = 1; clamp = 1; }

            projected = new Coordinate(a.Latitude + t * (b.Latitude - a.Latitude), a.Longitude + t * (b.Longitude - a.Longitude));
            return CalcDistanceMeter(p, projected);
        }

        /// <summary>
        /// Index and distance of the point closest to coo.
        /// </summary>
        public static double FindClosestPoint(Coordinate coo, out int index, params Coordinate[] points)
        {
            index = -1;
            double best = double.MaxValue;
            for (int i = 0; i < points.Length; i++)
            {
                double d = CalcDistanceMeter(coo, points[i]);
                if (d < best)
                {
                    best = d;
                    index = i;
                }
            }
            return best;
        }

        /// <summary>
        /// Difference of two courses, 0..180.
        /// </summary>
        public static double CalcAngleBetween(double course1, double course2)
        {
            double d = Math.Abs(course1 - course2) % 360;
            return d > 180 ? 360 - d : d;
        }

        /// <summary>
        /// Angle of the line (x1,y1)-(x2,y2) in screen coordinates (y down), in degrees clockwise from the x axis.
        /// </summary>
        public static double CalAngleCourse(float x1, float y1, float x2, float y2)
        {
            return ToDeg(Math.Atan2(y2 - y1, x2 - x1));
        }

        /// <summary>
        /// Plain planar distance, no earth model.
        /// </summary>
        public static double CalcDistDegreeQuick(float x1, float y1, float x2, float y2)
        {
            double dx = x2 - x1, dy = y2 - y1;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Speed needed to get from a to b in the time between their timestamps, in m/s.
        /// </summary>
        public static double CalSpeedMeterSec(Coordinate a, Coordinate b, double dist_meter)
        {
            double seconds = Math.Abs((b.Datetime - a.Datetime).TotalSeconds);
            return seconds > 0 ? dist_meter / seconds : double.MaxValue;
        }

        /// <summary>
        /// The position a moving fix has reached after the given seconds (course and speed in km/h).
        /// </summary>
        public static Coordinate ShiftPointSpeedTime(Coordinate coo, int seconds)
        {
            if (coo.Speed <= 0) return coo.Clone();
            var shifted = CalcPointDistCourse(coo, coo.Speed / 3.6 * seconds, coo.Course);
            shifted.Datetime = coo.Datetime.AddSeconds(seconds);
            return shifted;
        }

        public static DateTime ConvertUnixtime(long unixtime)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixtime).UtcDateTime;
        }

        private static Coordinate _tracklogLastPosition;

        /// <summary>
        /// Track log filter: true (and remembered) when the position is at least resolution_meter away
        /// from the position last accepted; a resolution of 0 or less (full resolution) accepts every
        /// position without remembering it.
        /// </summary>
        public static bool TracklogResolutionNewPosition(Coordinate coo, int resolution_meter)
        {
            if (resolution_meter <= 0) return true;
            if (_tracklogLastPosition != null && CalcDistanceMeter(_tracklogLastPosition, coo) < resolution_meter)
                return false;
            _tracklogLastPosition = coo.Clone();
            return true;
        }
    }
}
