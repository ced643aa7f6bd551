using LanraVia.Geo;
using System;
using System.Linq;

namespace LanraVia.Db.Statistic
{
    /// <summary>
    /// Computes the statistics of track points: length, moving time, ascent and descent. Distances
    /// and times are summed inside each segment only; the gap to the first point of the next
    /// segment (Fp) counts neither, as when points are recorded. An altitude of 0 counts as unknown.
    /// </summary>
    public class StatsManager
    {
        public double LengthMeters { get; private set; }
        public double DurationSeconds { get; private set; }
        public double AscentMeters { get; private set; }
        public double DescentMeters { get; private set; }
        public int CountPoints { get; private set; }
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// Empty statistics, to Join others into.
        /// </summary>
        public StatsManager() { }

        public StatsManager(Segments segments)
        {
            if (segments == null) return;
            foreach (var segment in segments)
            {
                IMarkPoint previous = null;
                foreach (var point in segment)
                {
                    if (CountPoints == 0) StartTime = point.Datetime;
                    CountPoints++;
                    if (previous != null) AddStep(previous, point);
                    previous = point;
                }
            }
        }

        void AddStep(IMarkPoint from, IMarkPoint to)
        {
            LengthMeters += StepMeters(from, to);
            DurationSeconds += StepSeconds(from, to);
            if (from.Alt != 0 && to.Alt != 0)
            {
                var climb = to.Alt - from.Alt;
                if (climb > 0) AscentMeters += climb;
                else DescentMeters -= climb;
            }
        }

        static double StepMeters(IMarkPoint from, IMarkPoint to) => Calculations.CalcDistanceMeter(from.Coordinate, to.Coordinate);

        /// <summary>
        /// Points without time (or going back in time) add no duration.
        /// </summary>
        static double StepSeconds(IMarkPoint from, IMarkPoint to) => Math.Max(0, (to.Datetime - from.Datetime).TotalSeconds);

        /// <summary>
        /// Adds the other statistics to these (e.g. for a selection of tracks).
        /// </summary>
        public void Join(StatsManager other)
        {
            if (other == null) return;
            if (CountPoints == 0 || (other.CountPoints > 0 && other.StartTime < StartTime)) StartTime = other.StartTime;
            LengthMeters += other.LengthMeters;
            DurationSeconds += other.DurationSeconds;
            AscentMeters += other.AscentMeters;
            DescentMeters += other.DescentMeters;
            CountPoints += other.CountPoints;
        }

        /// <summary>
        /// e.g. "12.3 km, 1:05 h, ↑ 120 m, ↓ 80 m"; without altitudes only length and duration.
        /// </summary>
        public string Summary
        {
            get
            {
                var summary = Units.ToStringDist(LengthMeters) + ", " + Units.ToStringDuration(TimeSpan.FromSeconds(DurationSeconds));
                if (AscentMeters > 0 || DescentMeters > 0)
                    summary += ", \u2191 " + Units.ToStringAlt(AscentMeters) + ", \u2193 " + Units.ToStringAlt(DescentMeters);
                return summary;
            }
        }

        /// <summary>
        /// Makes sure the points carry their running TotalMeters/TotalSeconds; they are computed
        /// when the last point has none.
        /// </summary>
        public static void MakeSure(Segments segments)
        {
            if (segments == null || segments.CountPoints < 2) return;
            var last = segments.LastMarkPoint;
            if (last.TotalMeters > 0 || last.TotalSeconds > 0) return;
            RecalcTotals(segments);
        }

        static void RecalcTotals(Segments segments)
        {
            double meters = 0, seconds = 0;
            foreach (var segment in segments)
            {
                IMarkPoint previous = null;
                foreach (var point in segment)
                {
                    if (previous != null)
                    {
                        meters += StepMeters(previous, point);
                        seconds += StepSeconds(previous, point);
                    }
                    point.TotalMeters = meters;
                    point.TotalSeconds = seconds;
                    previous = point;
                }
            }
        }

        /// <summary>
        /// Computes the statistics of the points and stores them with the summary in the track.
        /// The points get their running totals.
        /// </summary>
        public static void UpdateTrackStatistic(IMark mark, Segments segments)
        {
            var track = mark as Track;
            if (track == null || segments == null) return;
            RecalcTotals(segments);
            var stats = new StatsManager(segments);
            track.LengthMeters = stats.LengthMeters;
            track.DurationSeconds = stats.DurationSeconds;
            track.StartTime = stats.StartTime;
            track.CountPoints = stats.CountPoints;
            track.AscentMeters = (int)Math.Round(stats.AscentMeters);
            track.DescentMeters = (int)Math.Round(stats.DescentMeters);
            track.Summary = stats.Summary;
        }

        /// <summary>
        /// After a point was appended: carries the totals on to the new last point and adds its
        /// step to the track's statistics and summary, without going through all points.
        /// </summary>
        public static void UpdateTrackStatisticAddNewPoint(TrackEx trackex)
        {
            var track = trackex.Mark as Track;
            var segments = trackex.Track;
            var point = segments.LastMarkPoint;
            if (track == null || point == null) return;

            var segment = segments.Last();
            var previous = segment.Count > 1 ? segment[segment.Count - 2] : null;
            var previoustotal = previous ?? (segments.Count > 1 ? segments[segments.Count - 2].LastOrDefault() : null);
            point.TotalMeters = previoustotal?.TotalMeters ?? 0;
            point.TotalSeconds = previoustotal?.TotalSeconds ?? 0;

            if (track.CountPoints == 0) track.StartTime = point.Datetime;
            track.CountPoints = segments.CountPoints;
            if (previous != null)
            {
                point.TotalMeters += StepMeters(previous, point);
                point.TotalSeconds += StepSeconds(previous, point);
                if (previous.Alt != 0 && point.Alt != 0)
                {
                    var climb = point.Alt - previous.Alt;
                    if (climb > 0) track.AscentMeters += (int)Math.Round(climb);
                    else track.DescentMeters -= (int)Math.Round(climb);
                }
            }
            track.LengthMeters = point.TotalMeters;
            track.DurationSeconds = point.TotalSeconds;

            var stats = new StatsManager
            {
                LengthMeters = track.LengthMeters,
                DurationSeconds = track.DurationSeconds,
                AscentMeters = track.AscentMeters,
                DescentMeters = track.DescentMeters
            };
            track.Summary = stats.Summary;
        }
    }
}
