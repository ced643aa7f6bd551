/*
 * Checks four parts of the track and route model: the statistics a track keeps while points are
 * appended, the summary of a multi-track selection, which route waypoints count as stations, and
 * the package written when a selection is exported. RecordTrack builds the same two-segment track
 * for every test. Each test takes a fresh copy, so nothing carries over between tests.
 */
using LanraVia.Db;
using LanraVia.Db.Statistic;
using LanraVia.Geo;
using LanraVia.Packages;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace LanraVia.Tests
{
    [Collection("CopyPaste")]
    public class MarkModelTests
    {
        /// <summary>
        /// A fixed start time lets StartTime be compared exactly.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        /// <summary>
        /// Every point lies on longitude 11.0 with its time given in minutes after T0, so only
        /// latitude, altitude and time vary.
        /// </summary>
        static Coordinate At(double lat, double alt, int minutes) => new Coordinate(lat, 11.0, alt, 0, 0, T0.AddMinutes(minutes), 0, 0, 0);

        /// <summary>
        /// A recorded track: 3 steps of 0.01° north (5 min each) in two segments; the jump to the
        /// second segment counts neither distance nor time.
        /// </summary>
        static TrackEx RecordTrack()
        {
            var trackex = new TrackEx(new Track { Name = "ride" });
            trackex.AppendPoint(At(47.00, 500, 0), false, 0, true);
            trackex.AppendPoint(At(47.01, 560, 5), false, 0, true);
            trackex.AppendPoint(At(47.02, 540, 10), false, 0, true);
            // Passing true here starts the second segment (Track.Count is 2). The 47.02 to 47.05
            // jump and the 20 minutes between the segments count neither toward length nor toward
            // duration.
            trackex.AppendPoint(At(47.05, 600, 30), true, 0, true);
            trackex.AppendPoint(At(47.06, 620, 35), false, 0, true);
            return trackex;
        }

        [Fact]
        public void RecordedTrack_Statistics_MatchFullRecalculation()
        {
            var trackex = RecordTrack();
            var track = (Track)trackex.Mark;

            Assert.Equal(2, trackex.Track.Count);
            // Three steps of 0.01° latitude at about 1112 m each give about 3336 m.
            Assert.InRange(track.LengthMeters, 3300, 3370);
            // Two 5-minute steps in the first segment and one in the second give 15 minutes, or
            // 900 s.
            Assert.Equal(900, track.DurationSeconds);
            // Ascent is +60 (500 to 560) plus +20 (600 to 620), and descent is the 560 to 540
            // drop. The 540 to 600 rise across the segment jump is left out.
            Assert.Equal(80, track.AscentMeters);
            Assert.Equal(20, track.DescentMeters);
            Assert.Equal(5, track.CountPoints);
            Assert.Equal(T0, track.StartTime);
            Assert.Equal(track.LengthMeters, trackex.LengthMeter);
            // These values are saved first because UpdateTrackStatistic overwrites the same fields
            // on track.
            var recorded = (track.LengthMeters, track.DurationSeconds, track.Summary);

            StatsManager.UpdateTrackStatistic(track, trackex.Track);
            // Six decimal places absorb the rounding that comes from adding the distances in a
            // different order.
            Assert.Equal(recorded.LengthMeters, track.LengthMeters, 6);
            Assert.Equal(recorded.DurationSeconds, track.DurationSeconds);
            Assert.Equal(recorded.Summary, track.Summary);
        }

        [Fact]
        public void SelectedTracks_SummaryAddsThemUp()
        {
            var one = RecordTrack();
            // Two separately recorded but identical tracks, so every total is double the single
            // track's value.
            var summary = new Selection(new IMarkEx[] { one, RecordTrack() }).JoinedSummary();

            Assert.StartsWith(DbHelper.CountRecords(EnumsConsts.eDatatypes.Track, 2), summary);
            Assert.Contains(Units.ToStringDist(2 * ((Track)one.Mark).LengthMeters), summary);
            // Twice the 80 m ascent of one track.
            Assert.Contains(Units.ToStringAlt(160), summary);
        }

        [Fact]
        public void EngineInstructionPoints_AreNoStations_UntilMadeOne()
        {
            var instruction = new RouteWaypoint { Name = "turn", Flags = (int)EnumsConsts.eFlags.ReadOnly };
            var shaping = new RouteWaypoint { Name = "via" };
            shaping.IsIntermediatePoint = true;
            var rwps = new List<RouteWaypoint> { new RouteWaypoint { Name = "start" }, instruction, shaping, new RouteWaypoint { Name = "dest" } };

            // JustStations drops the ReadOnly-flagged waypoint but keeps the intermediate one, so
            // three names remain in order.
            Assert.Equal(new[] { "start", "via", "dest" }, RouteEx.JustStations(rwps).Select(r => r.Name));
            Assert.True(shaping.IsIntermediatePoint);

            // After MakeStation both waypoints count as stations, and the intermediate flag is
            // cleared.
            instruction.MakeStation();
            shaping.MakeStation();
            Assert.Equal(4, RouteEx.JustStations(rwps).Count);
            Assert.False(shaping.IsIntermediatePoint);
        }

        [Fact]
        public void ExportedSelection_HoldsTheTrackPoints()
        {
            // A unique name in the temp folder keeps repeated runs from colliding.
            var file = Path.Combine(Path.GetTempPath(), "export_" + Guid.NewGuid().ToString("N") + ".qmp");
            try
            {
                PackageManager.Export(new Selection(RecordTrack()), file);

                using (var zip = ZipFile.OpenRead(file))
                {
                    // A selection holding one track exports as exactly one zip entry, named after
                    // the track with the .jsel extension.
                    var entry = Assert.Single(zip.Entries);
                    Assert.Equal("ride.jsel", entry.Name);
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        var json = reader.ReadToEnd();
                        // The JSON holds the type name and the last point's latitude, so the track
                        // points were written.
                        Assert.Contains("LanraVia.Db.TrackEx", json);
                        Assert.Contains("47.06", json);
                    }
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no temp file is left behind.
                File.Delete(file);
            }
        }
    }
}
