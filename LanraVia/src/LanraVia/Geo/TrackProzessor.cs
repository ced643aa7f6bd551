using LanraVia.Db;
using LanraVia.Db.Statistic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Geo
{
    /// <summary>
    /// Operations on the points of tracks.
    /// </summary>
    public static class TrackProzessor
    {
        /// <summary>
        /// Reverses the direction of each track of the selection: last point first, segments in
        /// reverse order (each keeps a first point with Fp), totals and statistics anew. The caller
        /// saves.
        /// </summary>
        public static Task RevertTrack(Selection selection)
        {
            foreach (var markex in selection.OfType<TrackEx>())
            {
                var reverted = new Segments();
                foreach (var segment in Enumerable.Reverse(markex.Track))
                {
                    var points = segment.Cast<Trackpoint>().Reverse().ToList();
                    for (int i = 0; i < points.Count; i++)
                        points[i].Fp = i == 0;
                    var newsegment = new Segment();
                    newsegment.AddRange(points);
                    reverted.Add(newsegment);
                }
                reverted.RenumberPos();
                foreach (var point in reverted.SelectMany(s => s))
                    point.TotalMeters = point.TotalSeconds = 0;
                markex.Track = reverted;
                StatsManager.UpdateTrackStatistic(markex.Mark, reverted);
            }
            return Task.CompletedTask;
        }
    }
}
