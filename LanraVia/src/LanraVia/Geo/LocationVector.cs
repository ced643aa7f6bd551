namespace LanraVia.Geo
{
    /// <summary>
    /// Distance and course from one position to another, e.g. from the own location to a search hit.
    /// </summary>
    public class LocationVector
    {
        /// <summary>Meters; 0 when a position is missing.</summary>
        public double Distance { get; }
        /// <summary>Degrees, 0..360.</summary>
        public double Course { get; }
        /// <summary>Distance and wind rose direction, e.g. "1.25 km NE"; empty when a position is missing.</summary>
        public string Info { get; }

        public LocationVector(Coordinate from, Coordinate to)
        {
            Info = "";
            if (!Coordinate.IsCoordinateOk(from) || !Coordinate.IsCoordinateOk(to)) return;
            Distance = Calculations.CalcDistanceMeter(from, to);
            Course = Calculations.CalcCourse(from, to);
            Info = Units.ToStringDist(Distance) + " " + Units.ToStringCourseWindrose(Course);
        }
    }
}
