using System;

namespace LanraVia.Db.Statistic
{
    /// <summary>
    /// Totals shared by tracks, routes and navigation results.
    /// </summary>
    public interface IStatistic
    {
        double LengthMeters { get; set; }
        double DurationSeconds { get; set; }
        DateTime StartTime { get; set; }
        int CountPoints { get; set; }
        Statistics Statistics { get; set; }
    }

    /// <summary>
    /// Further statistics of a tour, stored as XML with the track or route.
    /// </summary>
    public class Statistics
    {
        public int TotalCalories { get; set; }
        public string Sport { get; set; }
    }
}
