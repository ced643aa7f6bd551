/*
 * Converts between the app's marks and GPX XML in both directions. Export sorts Waypoint, Route
 * and Track marks into GPX 1.1 wpt, rte and trk arrays, asks the ViewModel for route points and
 * track segments, and writes the result through a GpxDocument over the given stream. It returns
 * how many marks were written. The stream and string constructors instead read a document at once
 * through ReadGpx, which chooses the 1.0 or 1.1 reader by the detected version and fills Marks, or
 * puts an exception message into Error. The viewmodel field is used on both paths but assigned
 * only by Export, so loading passes null into RouteEx and TrackEx.
 */
using LanraVia.Xml.Gpx;
using LanraVia.Xml.Gpx.v1_0;
using LanraVia.Xml.Gpx.v1_1;
using LanraVia.Xml.Sources;
using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraVia.Xml.Gpx
{
    /// <summary>
    /// Export works on any instance, but only the stream and string constructors fill Marks and
    /// Error.
    /// </summary>
    public class Gpx
    {
        /// <summary>
        /// Number of marks written by the last Export; reset at its start.
        /// </summary>
        int count = 0;
        /// <summary>
        /// Set by Export before any conversion, because the route and track overloads of ToGpx ask
        /// it for points; the loading constructors never set it.
        /// </summary>
        ViewModel viewmodel;

        public Gpx()
        {

        }

        #region Export

        /// <summary>
        /// Writes the marks as GPX to resultstream and disposes the stream afterwards, so the
        /// caller must not use it again. Returns the number of exported marks and also passes it to
        /// reportcount when one is given; a null stream writes nothing and reports 0. Example: 2
        /// waypoints, 1 track and 1 mark of another type give 3.
        /// </summary>
        public int Export(Stream resultstream, List<IMark> marks, ViewModel _viewmodel, Action<int> reportcount = null)
        {
            count = 0;
            if (resultstream != null)
            {
                try
                {
                    // Must be assigned before the loop below, since converting a Route or Track
                    // reads viewmodel.
                    viewmodel = _viewmodel;
                    gpxType gpx = new gpxType();
                    // The creator attribute gets a fixed text naming the writing application.
                    gpx.creator = "DrasaZa Mobile, www.drasaza-gps.example";

                    List<wptType> wptlist = new List<wptType>();
                    List<trkType> trklist = new List<trkType>();
                    List<rteType> rtelist = new List<rteType>();
                    foreach (IMark mark in marks)
                    {
                        // GetType() == typeof compares the exact runtime type, so a class derived
                        // from Waypoint, Route or Track is skipped and not counted.
                        if (mark.GetType() == typeof(Waypoint)) wptlist.Add(ToGpx((Waypoint)mark));
                        if (mark.GetType() == typeof(Route)) rtelist.Add(ToGpx((Route)mark));
                        if (mark.GetType() == typeof(Track)) trklist.Add(ToGpx((Track)mark));
                    }
                    // Empty lists leave the arrays unset instead of assigning empty arrays.
                    if (wptlist.Count > 0) gpx.wpt = wptlist.ToArray();
                    if (trklist.Count > 0) gpx.trk = trklist.ToArray();
                    if (rtelist.Count > 0) gpx.rte = rtelist.ToArray();

                    // The document writes into resultstream through this source; the document is
                    // closed before its source.
                    XmlStreamSource xsource = new XmlStreamSource(resultstream);
                    if (xsource != null)
                    {
                        GpxDocument gdoc = new GpxDocument(xsource);
                        if (gdoc != null)
                        {
                            gdoc.Gpx = gpx;
                            gdoc.Save();

                            gdoc.Close();
                            // Counted only after Save returns, so count stays 0 when writing
                            // throws.
                            count = wptlist.Count + trklist.Count + rtelist.Count;
                        }
                        xsource.Close();
                    }
                }
                catch (Exception e)
                {
                    // The exception goes on to the caller; the dispose and report steps below are
                    // then not reached.
                    throw e;
                }
                // Export disposes the stream itself, so the caller hands it over.
                resultstream.Dispose();
            }
            if (reportcount != null) reportcount(count);
            return count;
        }

        /// <summary>
        /// Route points come from viewmodel.GetRouteWaypoints in the order it returns them, each
        /// becoming one rtept.
        /// </summary>
        private rteType ToGpx(Route rt)
        {
            var target = new rteType()
            {
                name = rt.Name,
                cmt = rt.Info
            };
            var wps = viewmodel.GetRouteWaypoints(rt, null, null);
            List<wptType> lwp = new List<wptType>();
            foreach (RouteWaypoint wp in wps) lwp.Add(ToGpx(wp));
            target.rtept = lwp.ToArray();
            return target;
        }
        /// <summary>
        /// One trkseg per segment from viewmodel.GetSegments(tr, true), with arrays sized exactly
        /// to the segment and point counts. Each point is cast to Trackpoint, so an element of any
        /// other type throws InvalidCastException.
        /// </summary>
        private trkType ToGpx(Track tr)
        {
            var target = new trkType()
            {
                name = tr.Name,
                cmt = tr.Info
            };
            var segs = viewmodel.GetSegments(tr, true);
            target.trkseg = new trksegType[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                var seg = segs[i];
                target.trkseg[i] = new trksegType();
                target.trkseg[i].trkpt = new wptType[seg.Count];
                for (int j = 0; j < seg.Count; j++)
                {
                    target.trkseg[i].trkpt[j] = ToGpx((Trackpoint)seg[j]);
                }
            }
            return target;
        }
        /// <summary>
        /// Track points get no name, only comment, position, elevation and time.
        /// </summary>
        private wptType ToGpx(Trackpoint trp)
        {
            var target = new wptType()
            {
                cmt = trp.Info,
                lat = (decimal)trp.Lat,
                lon = (decimal)trp.Lon
            };

            // An altitude of exactly 0 counts as unset, so no ele is written for it; all three
            // point overloads use the same Specified pattern for elevation and time.
            target.eleSpecified = trp.Alt != 0;
            if (target.eleSpecified) target.ele = (decimal)trp.Alt;
            // Only times with a year after 2000 are written; a default DateTime, whose year is 1,
            // and any time in the year 2000 or earlier are left out.
            target.timeSpecified = trp.Datetime.Year > 2000;
            if (target.timeSpecified) target.time = trp.Datetime;

            return target;
        }

        /// <summary>
        /// Same mapping as the track point overload plus name; the RouteWaypoint overload below
        /// repeats it for that type.
        /// </summary>
        private wptType ToGpx(Waypoint wp)
        {
            var target = new wptType()
            {
                name = wp.Name,
                cmt = wp.Info,
                lat = (decimal)wp.Lat,
                lon = (decimal)wp.Lon
            };

            target.eleSpecified = wp.Alt != 0;
            if (target.eleSpecified) target.ele = (decimal)wp.Alt;
            target.timeSpecified = wp.Datetime.Year > 2000;
            if (target.timeSpecified) target.time = wp.Datetime;

            return target;
        }

        private wptType ToGpx(RouteWaypoint wp)
        {
            var target = new wptType()
            {
                name = wp.Name,
                cmt = wp.Info,
                lat = (decimal)wp.Lat,
                lon = (decimal)wp.Lon
            };

            target.eleSpecified = wp.Alt != 0;
            if (target.eleSpecified) target.ele = (decimal)wp.Alt;
            target.timeSpecified = wp.Datetime.Year > 2000;
            if (target.timeSpecified) target.time = wp.Datetime;

            return target;
        }
        #endregion

        #region Load
        /// <summary>
        /// Null until a document has been opened; it stays null when the stream is null, the string
        /// is empty, or opening the document fails.
        /// </summary>
        private List<IMarkEx> _marks = null;
        /// <summary>
        /// Null unless reading failed; then it holds the message from
        /// HelperX.CreateExeptionMessage. Marks may still hold the items read before the failure.
        /// </summary>
        private string _error;

        public List<IMarkEx> Marks { get { return _marks; } }
        public string Error { get { return _error; } }

        /// <summary>
        /// Reads the whole document during construction and then disposes the stream, also after a
        /// failed read, because ReadGpx catches its own errors.
        /// </summary>
        public Gpx(Stream filestream)
        {
            if (filestream != null)
            {
                XmlStreamSource dsource = new XmlStreamSource(filestream);
                ReadGpx(dsource);

                filestream.Dispose();
            }
        }
        /// <summary>
        /// A null or empty string reads nothing and leaves both Marks and Error null.
        /// </summary>
        public Gpx(string gpx_string)
        {
            if (!string.IsNullOrEmpty(gpx_string))
            {
                XmlStringSource dsource = new XmlStringSource(gpx_string);
                ReadGpx(dsource);
            }
        }
        /// <summary>
        /// Opens the document, dispatches on its version, then closes the document and then the
        /// source. Errors inside the version readers are caught there, so the closing calls still
        /// run and the marks read so far remain. An error elsewhere skips the closing calls and is
        /// caught here.
        /// </summary>
        private void ReadGpx(IXmlSource source)
        {
            try
            {
                if (source != null)
                {
                    GpxDocument gdoc = new GpxDocument(source);
                    if (gdoc != null)
                    {
                        // Marks becomes an empty list as soon as the document is open, so a
                        // version matched by no case yields an empty list and no Error.
                        _marks = new List<IMarkEx>();

                        object gpx = gdoc.Gpx;
                        switch (gdoc.Version)
                        {
                            case GpxVersion.Gpxv1_0:
                                // The as casts give null when the object does not match the
                                // version; the reader then fails on its first member access and
                                // reports through Error.
                                ReadGpxv1_0(gpx as v1_0.gpx);
                                break;

                            case GpxVersion.Gpxv1_1:
                                ReadGpxv1_1(gpx as gpxType);
                                break;
                        }

                        gdoc.Close();
                    }

                    source.Close();
                }
            }
            catch (Exception e)
            {
                _error = HelperX.CreateExeptionMessage(e, true, null);
            }
        }
        /// <summary>
        /// Reads GPX 1.0 waypoints, then routes, then tracks, appending each to _marks in that
        /// order.
        /// </summary>
        private void ReadGpxv1_0(gpx gpx)
        {
            try
            {
                if (gpx.wpt != null)
                {
                    foreach (var item in gpx.wpt)
                    {
                        Waypoint wp = new Waypoint()
                        {
                            Lat = (double)item.lat,
                            Lon = (double)item.lon,
                            Info = ""
                        };

                        if (item.eleSpecified) wp.Alt = (double)item.ele;
                        if (item.timeSpecified) wp.Datetime = item.time;
                        if (item.name != null) wp.Name = item.name;
                        // Each present text field is appended to Info, preceded by "\n" unless
                        // Info is still empty. Example: cmt "A", no desc, sym "B" give "A\nB". The
                        // name goes only into Name.
                        if (item.cmt != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.desc;
                        if (item.src != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.src;
                        if (item.sym != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.sym;
                        if (item.type != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.type;
                        if (item.urlname != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.urlname;
                        if (item.url != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.url;

                        _marks.Add(new WaypointEx(wp, null));
                    }
                }
                if (gpx.rte != null)
                {
                    foreach (var item in gpx.rte)
                    {
                        // Flags is set to 16, as in the 1.1 reader. The route is wrapped in a
                        // RouteEx built with the viewmodel field, which is null on the loading
                        // path.
                        Route rt = new Route()
                        {
                            Info = "",
                            Flags = 16
                        };
                        RouteEx rtx = new RouteEx(rt, viewmodel);

                        if (item.name != null) rt.Name = item.name;
                        if (item.cmt != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.desc;
                        if (item.src != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.src;
                        if (item.number != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.number;
                        if (item.urlname != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.urlname;
                        if (item.url != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.url;

                        // A route without rtept is kept with no points.
                        if (item.rtept != null)
                        foreach (var wp in item.rtept)
                        {
                            RouteWaypoint rpw = new RouteWaypoint()
                            {
                                Lat = (double)wp.lat,
                                Lon = (double)wp.lon
                            };
                            if (wp.timeSpecified) rpw.Datetime = wp.time;
                            if (wp.eleSpecified) rpw.Alt = (double)wp.ele;
                            if (wp.cmt != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.cmt;
                            if (wp.desc != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.desc;
                            if (wp.name != null) rpw.Name = wp.name;
                            if (wp.src != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.src;
                            if (wp.sym != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.sym;
                            if (wp.type != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.type;
                            if (wp.urlname != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.urlname;
                            if (wp.url != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.url;

                            // Points are added through the RouteEx in document order.
                            rtx.AddRouteWp(rpw);
                        }
                        
                        _marks.Add(rtx);
                    }
                }
                if (gpx.trk != null)
                {
                    foreach (var item in gpx.trk)
                    {
                        Track tr = new Track()
                        {
                            Info = ""
                        };
                        TrackEx txx = new TrackEx(tr, viewmodel);
                        if (item.name != null) tr.Name = item.name;
                        if (item.cmt != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.desc;
                        if (item.src != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.src;
                        if (item.number != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.number;
                        if (item.urlname != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.urlname;
                        if (item.url != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.url;

                        // Each element of trkseg is read directly as a point with lat and lon, and
                        // all of them go into one track; Fp is not set here, unlike in the 1.1
                        // reader.
                        if (item.trkseg != null)
                        foreach (var wp in item.trkseg)
                        {
                            Trackpoint tpw = new Trackpoint()
                            {
                                Info = "",
                                Lat = (double)wp.lat,
                                Lon = (double)wp.lon
                            };
                            if (wp.eleSpecified) tpw.Alt = (double)wp.ele;
                            if (wp.timeSpecified) tpw.Datetime = wp.time;

                            txx.Track.AddPoint(tpw);
                        }

                        _marks.Add(txx);
                    }
                }
            }
            catch (Exception e)
            {
                // An error stops reading at the current item; marks added before it stay in
                // _marks.
                _error = HelperX.CreateExeptionMessage(e, true, null);
            }
        }
        /// <summary>
        /// Same order and joining as the 1.0 reader, with fewer text fields: waypoints use cmt,
        /// desc, src, sym and type, routes and tracks use cmt, desc, src and number.
        /// </summary>
        private void ReadGpxv1_1(gpxType gpx)
        {
            try
            {
                if (gpx.wpt != null)
                {
                    foreach (var item in gpx.wpt)
                    {
                        Waypoint wp = new Waypoint()
                        {
                            Lat = (double)item.lat,
                            Lon = (double)item.lon,
                            Info = ""
                        };

                        if (item.timeSpecified) wp.Datetime = item.time;
                        if (item.eleSpecified) wp.Alt = (double)item.ele;
                        if (item.cmt != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.desc;
                        if (item.name != null) wp.Name = item.name;
                        if (item.src != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.src;
                        if (item.sym != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.sym;
                        if (item.type != null) wp.Info += (wp.Info == "" ? "" : "\n") + item.type;

                        _marks.Add(new WaypointEx(wp, null));
                    }
                }
                if (gpx.rte != null)
                {
                    foreach (var item in gpx.rte)
                    {
                        Route rt = new Route()
                        {
                            Info = "",
                            Flags = 16
                        };
                        RouteEx rtx = new RouteEx(rt, viewmodel);

                        if (item.name != null) rt.Name = item.name;
                        if (item.cmt != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.desc;
                        if (item.src != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.src;
                        // A route without points, or a track without segments or points, is kept
                        // with no points.
                        if (item.number != null) rt.Info += (rt.Info == "" ? "" : "\n") + item.number;

                        if (item.rtept != null)
                        foreach (var wp in item.rtept)
                        {
                            RouteWaypoint rpw = new RouteWaypoint()
                            {
                                Lat = (double)wp.lat,
                                Lon = (double)wp.lon
                            };
                            if (wp.timeSpecified) rpw.Datetime = wp.time;
                            if (wp.eleSpecified) rpw.Alt = (double)wp.ele;
                            if (wp.cmt != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.cmt;
                            if (wp.desc != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.desc;
                            if (wp.name != null) rpw.Name = wp.name;
                            if (wp.src != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.src;
                            if (wp.sym != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.sym;
                            if (wp.type != null) rpw.Info += (rpw.Info == "" ? "" : "\n") + wp.type;

                            rtx.AddRouteWp(rpw);
                        }
                        
                        _marks.Add(rtx);
                    }
                }
                if (gpx.trk != null)
                {
                    foreach (var item in gpx.trk)
                    {
                        Track tr = new Track()
                        {
                            Info = ""
                        };
                        TrackEx txx = new TrackEx(tr, viewmodel);
                        if (item.name != null) tr.Name = item.name;
                        if (item.cmt != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.cmt;
                        if (item.desc != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.desc;
                        if (item.src != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.src;
                        if (item.number != null) tr.Info += (tr.Info == "" ? "" : "\n") + item.number;

                        if (item.trkseg != null)
                        foreach (var trkseg in item.trkseg)
                        {
                            // fp is true only for the first point of each segment. Example:
                            // segments of 3 and 2 points give Fp true, false, false, true, false.
                            bool fp = true;
                            if (trkseg.trkpt != null)
                            foreach (var wp in trkseg.trkpt)
                            {
                                Trackpoint tpw = new Trackpoint()
                                {
                                    Info = "",
                                    Lat = (double)wp.lat,
                                    Lon = (double)wp.lon,
                                    Fp = fp
                                };
                                if (wp.eleSpecified) tpw.Alt = (double)wp.ele;
                                if (wp.timeSpecified) tpw.Datetime = wp.time;
                                fp = false;

                                // All segments go into the same Track, so segment boundaries are
                                // kept only through Fp.
                                txx.Track.AddPoint(tpw);
                            }
                        }

                        _marks.Add(txx);
                    }
                }
            }
            catch (Exception e)
            {
                // As in the 1.0 reader, marks already added stay in _marks when an error occurs.
                _error = HelperX.CreateExeptionMessage(e, true, null);
            }
        }
        #endregion
    }
}
