/*
 * Parses TCX data from a stream or string inside the constructor and turns each activity into one
 * track mark. ReadTcx wraps the source in a TcxDocument and, for version 2 documents, walks
 * activities, laps, tracks and trackpoints; other versions leave an empty list. Failures are not
 * thrown but stored as a message in Error.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Xml.Garmin;
using LanraVia.Xml.Garmin.Tcx2;
using LanraVia.Xml.Sources;
using LanraVia.Xml.Tcx;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanraVia.Xml
{
    /// <summary>
    /// Read TCX
    /// </summary>
    public class TcxManager
    {
        ViewModel viewmodel;

        /// <summary>
        /// Stays null when the constructor gets a null stream or an empty string. After a failure
        /// it may hold the activities read before the exception.
        /// </summary>
        List<IMarkEx> _marks;
        public List<IMarkEx> Marks { get { return _marks; } }

        string _error;
        public string Error { get { return _error; } }

        public TcxManager(Stream filestream)
        {
            if (filestream != null)
            {
                XmlStreamSource xs = new XmlStreamSource(filestream);
                ReadTcx(xs);
                // The stream is disposed after parsing even when parsing failed, because ReadTcx
                // catches its own exceptions.
                filestream.Dispose();
            }
        }

        public TcxManager(string tcx_string)
        {
            if (!string.IsNullOrEmpty(tcx_string))
            {
                XmlStringSource xs = new XmlStringSource(tcx_string);
                ReadTcx(xs);
            }
        }

        void ReadTcx(IXmlSource source)
        {
            try
            {
                if (source != null)
                {
                    TcxDocument tcx = new TcxDocument(source);
                    if (tcx != null)
                    {
                        _marks = new List<IMarkEx>();

                        var x = tcx.Tcx;
                        switch (tcx.Version)
                        {
                            case TcxVersion.v2:
                                ReadTcxV2(x as TrainingCenterDatabase_t);
                                break;
                            default:
                                break;
                        }
                        tcx.Close();
                    }
                    source.Close();
                }
            }
            catch (Exception ex)
            {
                _error = HelperX.CreateExeptionMessage(ex);
            }
        }

        void ReadTcxV2(TrainingCenterDatabase_t tcx)
        {
            try
            {
                foreach (Activity_t activity in tcx.Activities.Activity)
                {
                    // The activity id is a timestamp, used both in the track name after the sport
                    // and as the track's Datetime.
                    Track track = new Track() { Name = activity.Sport.ToString() + "_" + activity.Id.DateToString(false), Datetime = activity.Id};
                    TrackEx trackex = new TrackEx(track, viewmodel);

                    // A per-activity summary across laps: calories are summed, while heart rate
                    // and speed keep the maximum. Speed is truncated to int, so laps at 4.8 and
                    // 4.2 give 4.
                    int maxHR = 0, maxSpeed = 0, calories=0;
                    foreach (var lap in activity.Lap)
                    {
                        calories += lap.Calories;
                        if (lap.MaximumHeartRateBpm != null)
                            maxHR = Math.Max(maxHR, lap.MaximumHeartRateBpm.Value);
                        if (lap.MaximumSpeedSpecified)
                            maxSpeed = Math.Max(maxSpeed, (int)lap.MaximumSpeed);

                        // Each track within each lap becomes one segment, so an activity of two
                        // laps with one track each yields two segments.
                        foreach (Track_t t in lap.Track)
                        {
                            var segment = new Segment();

                            foreach (var point in t.Trackpoint)
                            {
                                // Points without a position are skipped. Missing altitude,
                                // cadence, distance and heart rate are stored as 0.
                                if (point.Position != null)
                                {
                                    var trackpoint = new Trackpoint() { Lat = point.Position.LatitudeDegrees, Lon = point.Position.LongitudeDegrees };
                                    trackpoint.Alt = point.AltitudeMetersSpecified ? point.AltitudeMeters : 0d;
                                    trackpoint.Datetime = point.Time;
                                    trackpoint.HeartBeatsPerMinute = point.HeartRateBpm?.Value ?? 0;
                                    trackpoint.StepsPerMinute = (ushort)(point.CadenceSpecified ? point.Cadence : 0);
                                    trackpoint.TotalMeters = point.DistanceMetersSpecified ? point.DistanceMeters : 0d;
                                    segment.Add(trackpoint);
                                }
                            }
                            trackex.Track.Add(segment);
                        }
                    }

                    // Info gets the summary line, then a newline, then the activity notes.
                    track.Info = ($"Calories: {calories}, MaximumHeartRateBpm: {maxHR}, MaximumSpeed: {maxSpeed.ToStringSpeed(false, true)}")+Environment.NewLine+activity.Notes;

                    _marks.Add(trackex);
                }
            }
            catch (Exception ex)
            {
                _error = HelperX.CreateExeptionMessage(ex);
            }
        }
    }

}
