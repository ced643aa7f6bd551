/*
 * Converts between the app's marks (waypoints, routes and tracks) and GPX documents. Export builds
 * a version 1.1 gpxType from the marks through the ToGpx overloads, hands it to a GpxDocument over
 * the target stream, and returns how many wpt, rte and trk elements it wrote. Reading goes the
 * other way: ReadFile and both Read overloads wrap the input in an IXmlSource, ReadGpx picks the
 * 1.0 or 1.1 reader from the document's version, and the readers fill Marks while recording
 * exception text in Error instead of throwing. The fields _viewmodel and _modifySymbolName are set
 * by each Export call and then read by the ToGpx helpers, so all calls on one instance share them.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Xml;
using LanraVia.Xml.Gpx;
using LanraVia.Xml.Gpx.v1_0;
using LanraVia.Xml.Gpx.v1_1;
using LanraVia.Xml.Sources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using LanraVia.Db.Statistic;
using LanraVia.Db.Style;

namespace LanraVia.Xml
{
    public class GpxManager
    {
        /// <summary>
        /// Set by each Export and read by ToGpx(Route), when no route points are passed, and by
        /// ToGpx(Track). The readers never set it; they pass its current value into each new
        /// RouteEx and TrackEx, which is null on a fresh instance.
        /// </summary>
        ViewModel _viewmodel;
        /// <summary>
        /// Number of elements written by the latest Export; reset to zero at the start of each
        /// call.
        /// </summary>
        int count;
        /// <summary>
        /// Optional mapping applied to every waypoint and route point symbol on export; null means
        /// each symbol is written as stored.
        /// </summary>
        Func<string, string> _modifySymbolName;

        /// <summary>
        /// Stays null until a read reaches a parsed document; each such read replaces it with a new
        /// list.
        /// </summary>
        List<IMarkEx> _marks = null;
        /// <summary>
        /// Assigned only when a read throws. Nothing in this class clears it, so a later successful
        /// read still leaves the old message in place.
        /// </summary>
        string _error = null;

        public GpxManager()
        {
        }

        /// <summary>
        /// Exports marks that carry their own view model. Each mark's Viewmodel is stored before it
        /// is converted, and route points come from the RouteEx's RWPs rather than from the view
        /// model. A route's Navitrack is added as an extra track only when includeroutetracks is
        /// true. Returns 0 when resultstream is null. Example: two waypoints plus one route with a
        /// Navitrack, with includeroutetracks set, give 2 + 1 + 1 = 4.
        /// </summary>
        public int Export(System.IO.Stream resultstream, List<IMarkEx> marks, string creator, bool includeroutetracks, Func<string, string> modifysymbolname = null)
        {
            count = 0;
            // Stored in the field because the waypoint converters read it from there; passing null
            // clears a mapping left by an earlier call.
            _modifySymbolName = modifysymbolname;
            if (resultstream != null)
            {
                try
                {
                    gpxType exportfile = new gpxType();
                    exportfile.creator = creator;

                    List<wptType> exportWaypoints = new List<wptType>();
                    List<trkType> exportTracks = new List<trkType>();
                    List<rteType> exportRoutes = new List<rteType>();

                    foreach (IMarkEx markex in marks)
                    {
                        _viewmodel = markex.Viewmodel;

                        IMark mark = markex.Mark;
                        // Dispatch uses is, so objects of classes derived from the mark types
                        // match too, and a mark of none of the three kinds is skipped. A Track
                        // mark must come wrapped in a TrackEx and a Route mark in a RouteEx,
                        // because the casts below read members of those wrappers.
                        if (mark is Waypoint) exportWaypoints.Add(ToGpx(mark as Waypoint));
                        else if (mark is Track) exportTracks.Add(ToGpx(markex as TrackEx));
                        else if (mark is Route)
                        {
                            exportRoutes.Add(ToGpx(mark as Route, (markex as RouteEx).RWPs));
                            if (includeroutetracks) AddGpxRouteTrack(mark as Route, exportTracks);
                        }
                    }

                    // verarbeiten wptType
                    if (exportWaypoints.Count > 0)
                        exportfile.wpt = exportWaypoints.ToArray();

                                                               // verarbeite trackType
                    if (exportTracks.Count > 0)
                        exportfile.trk = exportTracks.ToArray();

                    // verarbeite rteType
                    if (exportRoutes.Count > 0)
                        exportfile.rte = exportRoutes.ToArray();

                    // The document is written only after all three lists are complete. Lists that
                    // stayed empty leave their array unset, so that element group is omitted from
                    // the output.
                    var sourceGpx = new XmlStreamSource(resultstream);
                    if (sourceGpx != null)
                    {
                        GpxDocument _doc = new GpxDocument(sourceGpx);
                        if (_doc != null)
                        {
                            _doc.Gpx = exportfile;
                            _doc.Save();
                            _doc.Close();

                            // Route tracks added by AddGpxRouteTrack sit in exportTracks, so they
                            // are counted here as tracks.
                            count = exportWaypoints.Count + exportTracks.Count + exportRoutes.Count;
                        }
                        sourceGpx.Close();
                    }

                }
                catch (Exception exp) { throw exp; }
            }
            return count;
        }

        /// <summary>
        /// Exports bare marks against a single view model, which supplies route points and track
        /// segments. Unlike the other overload, it matches exact runtime types, always adds each
        /// route's Navitrack as a track, writes a fixed creator and disposes resultstream after
        /// writing. It reports the count through reportcount, which is called with 0 when
        /// resultstream is null.
        /// </summary>
        public int Export(System.IO.Stream resultstream, List<IMark> marks, ViewModel _viewmodel, Action<int> reportcount)
        {
            count = 0;
            if (resultstream != null)
            {
                try
                {
                    this._viewmodel = _viewmodel;
                    // Cleared so that a symbol mapping from an earlier Export on this instance is
                    // not applied here.
                    _modifySymbolName = null;

                    gpxType exportfile = new gpxType();
                    exportfile.creator = "TrailMap Pro, www.trailmap.example";

                    List<wptType> exportWaypoints = new List<wptType>();
                    List<trkType> exportTracks = new List<trkType>();
                    List<rteType> exportRoutes = new List<rteType>();

                    foreach (IMark mark in marks)
                    {
                        // An exact type comparison. An object of a class derived from Waypoint,
                        // Route or Track matches none of these checks and is not exported.
                        Type type = mark.GetType();

                        if (type == typeof(Waypoint)) exportWaypoints.Add(ToGpx(mark as Waypoint));
                        if (type == typeof(Route))
                        {
                            exportRoutes.Add(ToGpx(mark as Route));
                            AddGpxRouteTrack(mark as Route, exportTracks);
                        }
                        if (type == typeof(Track)) exportTracks.Add(ToGpx(mark as Track));
                    }

                    // verarbeiten wptType
                    if (exportWaypoints.Count > 0)
                        exportfile.wpt = exportWaypoints.ToArray();

                    // verarbeite trackType
                    if (exportTracks.Count > 0)
                        exportfile.trk = exportTracks.ToArray();

                    // verarbeite rteType
                    if (exportRoutes.Count > 0)
                        exportfile.rte = exportRoutes.ToArray();

                    var sourceGpx = new XmlStreamSource(resultstream);
                    if (sourceGpx != null)
                    {
                        GpxDocument _doc = new GpxDocument(sourceGpx);
                        if (_doc != null)
                        {
                            _doc.Gpx = exportfile;
                            _doc.Save();
                            _doc.Close();

                            count = exportWaypoints.Count + exportTracks.Count + exportRoutes.Count;
                        }
                        sourceGpx.Close();
                    }

                }
                catch (Exception exp) { throw exp; }
                // Reached only when the try block completes, because the catch rethrows.
                resultstream.Dispose();
            }
            if (reportcount != null) reportcount(count);
            return count;
        }

        /// <summary>
        /// Appends a track with one segment, built from the route's Navitrack and named after the
        /// route. A route without a Navitrack adds nothing. Any exception during conversion is
        /// swallowed, and because the add is the last step, no partial track reaches g_trs.
        /// </summary>
        void AddGpxRouteTrack(Route rt, List<trkType> g_trs)
        {
            if (rt.Navitrack == null) return;
            try
            {
                trkType g_tr = new trkType() { name = rt.Name, trkseg = new trksegType[1] };
                Segment seg = new Segment(rt.Navitrack);
                g_tr.trkseg[0] = new trksegType();
                // The point array is sized from the Segment built over the Navitrack, so each
                // point keeps the index it has in that segment.
                g_tr.trkseg[0].trkpt = new wptType[seg.Count];
                for (int i = 0; i < seg.Count; i++)
                {
                    g_tr.trkseg[0].trkpt[i] = ToGpx(seg[i] as Trackpoint);
                }
                g_trs.Add(g_tr);
            }
            catch (Exception)
            {
            }
        }



        // v1.1
        rteType ToGpx(Route rt, List<RouteWaypoint> routewps = null)
        {
            // The route's Info becomes the GPX comment; no other optional route fields are
            // written.
            rteType gpx = new rteType()
            {
                name = rt.Name,
                cmt = rt.Info
            };
            IEnumerable<RouteWaypoint> rwps;
            // Without explicit points the view model is queried, so _viewmodel must already be
            // set; both Export overloads set it before converting.
            if (routewps == null) rwps = _viewmodel.GetRouteWaypoints(rt);
            else rwps = routewps;
            List<wptType> wpts = new List<wptType>();
            foreach (RouteWaypoint rwp in rwps)
            {
                wpts.Add(ToGpx(rwp));
            }
            gpx.rtept = wpts.ToArray();
            return gpx;
        }
        // v1.1
        trkType ToGpx(Track tr)
        {
            // Writes one trkseg per segment returned by the view model, which keeps the segment
            // boundaries; each point becomes a trkpt through ToGpx(Trackpoint).
            trkType gpx = new trkType()
            {
                name = tr.Name,
                cmt = tr.Info
            };
            // get
            Segments segs = _viewmodel.GetSegments(tr);
            gpx.trkseg = new trksegType[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                Segment seg = segs[i];
                gpx.trkseg[i] = new trksegType();
                gpx.trkseg[i].trkpt = new wptType[seg.Count];
                for (int j = 0; j < seg.Count; j++)
                {
                    gpx.trkseg[i].trkpt[j] = ToGpx(seg[j] as Trackpoint);
                }
            }
            return gpx;
        }
        // v1.1
        trkType ToGpx(TrackEx trex)
        {
            // Same layout as the Track overload, but the segments come from the TrackEx's own
            // Track, so no view model lookup is needed.
            Track trk = trex.Mark as Track;
            trkType gpx = new trkType()
            {
                name = trk.Name,
                cmt = trk.Info
            };
            // get
            Segments segs = trex.Track;
            gpx.trkseg = new trksegType[segs.Count];
            for (int i = 0; i < segs.Count; i++)
            {
                Segment seg = segs[i];
                gpx.trkseg[i] = new trksegType();
                gpx.trkseg[i].trkpt = new wptType[seg.Count];
                for (int j = 0; j < seg.Count; j++)
                {
                    gpx.trkseg[i].trkpt[j] = ToGpx(seg[j] as Trackpoint);
                }
            }
            return gpx;
        }
        // v1.1
        wptType ToGpx(Trackpoint trp)
        {
            // Track points get only coordinates and a comment, with no name or symbol. An altitude
            // of exactly 0 counts as unknown, so ele is left out. A timestamp is written only when
            // its year is after 2000, so a default DateTime (year 1) produces no time element.
            wptType gpx = new wptType()
            {
                cmt = trp.Info,
                lat = (decimal)trp.Lat,
                lon = (decimal)trp.Lon
            };
            gpx.eleSpecified = (trp.Alt != 0);
            if (gpx.eleSpecified) gpx.ele = (decimal)trp.Alt;
            gpx.timeSpecified = (trp.Datetime.Year > 2000);
            if (gpx.timeSpecified)
                gpx.time = trp.Datetime;
            return gpx;
        }

        // v1.1
        wptType ToGpx(Waypoint wp)
        {
            // Follows the same elevation and time rules as track points. The symbol passes through
            // _modifySymbolName when one was given; for example, a mapping that returns "Flag" for
            // any input writes sym="Flag" on every waypoint.
            wptType gpx = new wptType()
            {
                name = wp.Name,
                cmt = wp.Info,
                lat = (decimal)wp.Lat,
                lon = (decimal)wp.Lon,
                sym = _modifySymbolName != null ? _modifySymbolName(wp.Symbol) : wp.Symbol
            };

            gpx.eleSpecified = (wp.Alt != 0);
            if (gpx.eleSpecified) gpx.ele = (decimal)wp.Alt;

            gpx.timeSpecified = (wp.Datetime.Year > 2000);
            if (gpx.timeSpecified) gpx.time = wp.Datetime;
            return gpx;
        }

        // v1.1
        wptType ToGpx(RouteWaypoint wp)
        {
            wptType gpx = new wptType()
            {
                name = wp.Name,
                cmt = wp.Info,
                lat = (decimal)wp.Lat,
                lon = (decimal)wp.Lon,
                sym = _modifySymbolName != null ? _modifySymbolName(wp.Symbol) : wp.Symbol
            };

            // Chooses the trip extension. Intermediate points and plain points both get a
            // ShapingPoint element; only a relevant point that is not intermediate gets a ViaPoint
            // element. When a 1.1 file is read back, CheckExtensions turns ShapingPoint into an
            // intermediate point again.
            if (wp.IsIntermediatePoint)
            {
                LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t ext = new LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t();
                AddExtension<LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t>(gpx, ext, "trp", "http://www.garmin.com/xmlschemas/TripExtensions/v1");
            }
            else if (wp.IsRelevant)
            {
                LanraVia.Xml.Garmin.Extensions.Trip.ViaPointExtension_t ext = new LanraVia.Xml.Garmin.Extensions.Trip.ViaPointExtension_t();
                AddExtension<LanraVia.Xml.Garmin.Extensions.Trip.ViaPointExtension_t>(gpx, ext, "trp", "http://www.garmin.com/xmlschemas/TripExtensions/v1");
            }
            else
            {
                LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t ext = new LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t();
                AddExtension<LanraVia.Xml.Garmin.Extensions.Trip.ShapingPointExtension_t>(gpx, ext, "trp", "http://www.garmin.com/xmlschemas/TripExtensions/v1");
            }
            gpx.eleSpecified = (wp.Alt != 0);
            if (gpx.eleSpecified) gpx.ele = (decimal)wp.Alt;

            gpx.timeSpecified = (wp.Datetime.Year > 2000);
            if (gpx.timeSpecified) gpx.time = wp.Datetime;
            return gpx;
        }

        // not  working on iOS
        private void AddExtension<T>(wptType wp, T data, string ns_prefix, string ns_address)
        {
            // On iOS the method returns before touching the waypoint, so route points exported
            // there carry no trip extension.
            if (PlatformDependant.IsIOS) return;

            // Starts from an empty array so that the overload below can copy and extend it.
            if (wp.extensions == null)

                wp.extensions = new extensionsType() { Any = new XElement[0] };
            AddExtension<T>(wp.extensions, data, ns_prefix, ns_address);
        }

        /// <summary>
        /// Serialises data with the given namespace prefix, parses the text into an XElement and
        /// appends it to Any. The array is rebuilt from a copy; if serialising or parsing throws,
        /// the copy is written back unchanged, so earlier extensions survive.
        /// </summary>
        private void AddExtension<T>(extensionsType extensions, T data, string ns_prefix, string ns_address)
        {
            List<XElement> extension = extensions.Any.ToList();
            try
            {
                System.Xml.Serialization.XmlSerializerNamespaces ns = new System.Xml.Serialization.XmlSerializerNamespaces();
                ns.Add(ns_prefix, ns_address);
                XElement el = XElement.Parse(data.SerialiseXmlString(ns));
                extension.Add(el);
            }
            catch (Exception) { }
            extensions.Any = extension.ToArray();
        }

        /// <summary>
        /// Holds the result of the latest read that reached a document; null before that. A read
        /// with null or empty input leaves it as it was.
        /// </summary>
        public List<IMarkEx> Marks
        {
            get { return _marks; }
        }

        public string Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Opens the file and disposes of it when the read ends. A missing file throws from
        /// OpenRead instead of being recorded in Error.
        /// </summary>
        public async Task ReadFile(string filename)
        {
            using (System.IO.FileStream f = System.IO.File.OpenRead(filename))
            {
                await Read(f);
            }
        }
        /// <summary>
        /// A null stream is ignored. The stream is disposed of after parsing, so callers cannot
        /// reuse it; exceptions during parsing are caught inside ReadGpx, so disposal still runs in
        /// that case.
        /// </summary>
        public async Task Read(Stream filestream)
        {
            if (filestream != null)
            {
                var source = new XmlStreamSource(filestream);
                await ReadGpx(source);
                filestream.Dispose();
            }
        }

        /// <summary>
        /// Treats the argument as GPX text, not as a file name. Null or empty text does nothing and
        /// leaves Marks and Error as they were.
        /// </summary>
        public async Task Read(string gpx_string)
        {
            if (!String.IsNullOrEmpty(gpx_string))
            {
                var xmlSource = new XmlStringSource(gpx_string);
                await ReadGpx(xmlSource);
            }
        }

        /// <summary>
        /// Marks is replaced before the version switch, so an unsupported version yields an empty
        /// list rather than the previous one. Any exception ends up in Error, and this method then
        /// skips closing the document and the source.
        /// </summary>
        private async Task ReadGpx(IXmlSource source)
        {
            try
            {
                if (source != null)
                {
                    GpxDocument document = new GpxDocument(source);
                    if (document != null)
                    {
                        _marks = new List<IMarkEx>();

                        var _gpx = document.Gpx;
                        // Versions 1.0 and 1.1 use different generated classes, hence the casts to
                        // gpx and gpxType; any other version falls to the default branch and adds
                        // nothing.
                        switch (document.Version)
                        {
                            case GpxVersion.Gpxv1_0:
                                await ReadGpxv1_0(_gpx as gpx);
                                break;
                            case GpxVersion.Gpxv1_1:
                                await ReadGpxv1_1(_gpx as gpxType);
                                break;
                            default:
                                break;
                        }
                        document.Close();
                    }
                    source.Close();
                }
            }
            catch (Exception exp) { _error = HelperX.CreateExeptionMessage(exp); }
        }

        /// <summary>
        /// Converts a 1.0 document into marks in the order waypoints, routes, tracks. An exception
        /// stops the conversion at that point, keeps the marks added so far and records the message
        /// in Error.
        /// </summary>
        private async Task ReadGpxv1_0(gpx gpx)
        {
            try
            {
                if (gpx.wpt != null)
                    foreach (gpxWpt gpxWpt in gpx.wpt)
                    {
                        var wp =
                            new Waypoint()
                            {
                                Lat = (double)gpxWpt.lat,
                                Lon = (double)gpxWpt.lon,
                                Name = gpxWpt.name,
                                Symbol = gpxWpt.sym,
                            };
                        // Info collects the optional text fields with newline separators in this
                        // fixed order; the symbol appears here as well as in Symbol.
                        string info = "";
                        HelperX.AddToString(ref info, "\n", gpxWpt.cmt);
                        HelperX.AddToString(ref info, "\n", gpxWpt.desc);
                        HelperX.AddToString(ref info, "\n", gpxWpt.src);
                        HelperX.AddToString(ref info, "\n", gpxWpt.sym);
                        HelperX.AddToString(ref info, "\n", gpxWpt.type);
                        HelperX.AddToString(ref info, "\n", gpxWpt.urlname);
                        HelperX.AddToString(ref info, "\n", gpxWpt.url);
                        wp.Info = info;

                        // Elevation and time are copied only when the file flags them as present;
                        // otherwise the Waypoint keeps its defaults.
                        if (gpxWpt.eleSpecified) wp.Alt = (double)gpxWpt.ele;
                        if (gpxWpt.timeSpecified) wp.Datetime = gpxWpt.time;

                        if (gpxWpt.name != null) wp.Name = gpxWpt.name; 
                        if (gpxWpt.sym != null) wp.Symbol = gpxWpt.sym;
                        // Waypoints are wrapped with null as the second argument, whereas routes
                        // and tracks receive _viewmodel.
                        _marks.Add(new WaypointEx(wp, null));
                    }

                if (gpx.rte != null)
                    foreach (gpxRte gpxRte in gpx.rte)
                    {
                        var rt = new Route() { Info = "" };
                        // The RouteEx wraps the route before it has any points; the points are
                        // added to the wrapper, not directly to the Route.
                        RouteEx rtx = new RouteEx(rt, _viewmodel);

                        if (gpxRte.name != null) rt.Name = gpxRte.name;
                        // Each non-null field is appended, with a newline before it unless Info is
                        // still empty. Example: cmt "Loop", desc null and src "GPS" give Info
                        // "Loop\nGPS".
                        if (gpxRte.cmt != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.cmt;
                        if (gpxRte.desc != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.desc;
                        if (gpxRte.src != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.src;
                        if (gpxRte.number != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.number;
                        if (gpxRte.urlname != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.urlname;
                        if (gpxRte.url != null) rt.Info += (rt.Info == "" ? "" : "\n") + gpxRte.url;
                        if (gpxRte.rtept != null)
                        foreach (gpxRteRtept _r in gpxRte.rtept)
                        {
                            var rwp = new RouteWaypoint()
                            {
                                Lat = (double)_r.lat,
                                Lon = (double)_r.lon,
                                Name = _r.name,
                                Symbol = _r.sym,
                            };
                            string info = "";
                            HelperX.AddToString(ref info, "\n", _r.cmt);
                            HelperX.AddToString(ref info, "\n", _r.desc);
                            HelperX.AddToString(ref info, "\n", _r.src);
                            HelperX.AddToString(ref info, "\n", _r.sym);
                            HelperX.AddToString(ref info, "\n", _r.type);
                            HelperX.AddToString(ref info, "\n", _r.urlname);
                            HelperX.AddToString(ref info, "\n", _r.url);
                            rwp.Info = info;
                            if (_r.timeSpecified) rwp.Datetime = _r.time;
                            if (_r.eleSpecified) rwp.Alt = (double)_r.ele;
                            rtx.AddRouteWp(rwp, false);
                        }
                        // Awaited once, after all points have been added and before the route is
                        // put into Marks.
                        await rtx.ApplyAndCalcOffroadProfile(null);
                        _marks.Add(rtx);
                    }

                if (gpx.trk != null)
                    foreach (gpxTrk gpxTrk in gpx.trk)
                    {
                        Track tr = new Track() { Info = "" };
                        TrackEx trx = new TrackEx(tr, _viewmodel);
                        
                        if (gpxTrk.name != null) tr.Name = gpxTrk.name;
                        if (gpxTrk.cmt != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.cmt;
                        if (gpxTrk.desc != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.desc;
                        if (gpxTrk.src != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.src;
                        if (gpxTrk.number != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.number;
                        if (gpxTrk.urlname != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.urlname;
                        if (gpxTrk.url != null) tr.Info += (tr.Info == "" ? "" : "\n") + gpxTrk.url;
                        if (gpxTrk.trkseg != null)
                        {
                            // In the 1.0 classes each item of trkseg is a point, so a track's
                            // points are added one after another with no segment boundaries or
                            // first-point flags.
                            foreach (gpxTrkTrksegTrkpt gpx_trk in gpxTrk.trkseg)
                            {
                                var trp = new Trackpoint()
                                {
                                    Info = "",
                                    Lat = (double)gpx_trk.lat,
                                    Lon = (double)gpx_trk.lon
                                };
                                if (gpx_trk.eleSpecified) trp.Alt = (double)gpx_trk.ele;
                                if (gpx_trk.timeSpecified) trp.Datetime = gpx_trk.time;
                                if (gpx_trk.courseSpecified) trp.Course = (double)gpx_trk.course;
                                // The file gives speed in metres per second, and it is stored
                                // multiplied by 3.6 (km/h): 5 m/s becomes 18.
                                if (gpx_trk.speedSpecified) trp.Speed = (double)gpx_trk.speed * 3.6; // m/s
                                trx.Track.AddPoint(trp);
                            }
                            // A track is added only when it has a trkseg array; a track without
                            // one is dropped.
                            _marks.Add(trx);
                        }
                    }

            }
            catch (Exception exp) { _error = HelperX.CreateExeptionMessage(exp); }
        }


        /// <summary>
        /// Converts a 1.1 document in the same order as the 1.0 reader. In addition, it loads web
        /// icon symbols, wraps HTML waypoint info, reads trip extensions on route points and sensor
        /// and statistics extensions on tracks, converts track times to UTC and updates track
        /// statistics after loading.
        /// </summary>
        private async Task ReadGpxv1_1(gpxType gpx)
        {
            try
            {
                if (gpx.wpt != null)
                    foreach (wptType gpx_wpt in gpx.wpt)
                    {
                        var wp = new Waypoint()
                        {
                            Lat = (double)gpx_wpt.lat,
                            Lon = (double)gpx_wpt.lon,
                            Name = gpx_wpt.name,
                            Symbol = gpx_wpt.sym
                        };
                        // When the symbol is a web URL, the icon is loaded through the mark's
                        // style interface and Flagstyle is then set to 1.
                        if (wp.Symbol.IsWebUrl())
                        {
                            IMarkStyle style = wp;
                            await MarkStyleFactory<string>.LoadWebIconAsBase64(style);
                            style.Flagstyle = 1;
                        }
                        string info = "";
                        HelperX.AddToString(ref info, "\n", gpx_wpt.cmt);
                        HelperX.AddToString(ref info, "\n", gpx_wpt.desc);
                        HelperX.AddToString(ref info, "\n", gpx_wpt.src);
                        HelperX.AddToString(ref info, "\n", gpx_wpt.sym);
                        HelperX.AddToString(ref info, "\n", gpx_wpt.type);
                        // Info that IsHtml accepts but that lacks the text "html" is wrapped in
                        // html tags, so "<b>Hut</b>" would become "<html><b>Hut</b></html>". Text
                        // that already contains "html" anywhere is left as it is.
                        if (info.IsHtml())
                            if (!info.Contains("html"))
                                info = $"<html>{info}</html>";
                        wp.Info = info;
                        if (gpx_wpt.timeSpecified) wp.Datetime = gpx_wpt.time;
                        if (gpx_wpt.eleSpecified) wp.Alt = (double)gpx_wpt.ele;
                        
                        _marks.Add(new WaypointEx(wp, null));
                    }

                if (gpx.rte != null)
                    foreach (rteType gpx_rte in gpx.rte)
                    {
                        var route = new Route() { Info = "" };
                        RouteEx rtx = new RouteEx(route, _viewmodel);

                        if (gpx_rte.name != null) route.Name = gpx_rte.name;
                        if (gpx_rte.cmt != null) route.Info += (route.Info == "" ? "" : "\n") + gpx_rte.cmt;
                        if (gpx_rte.desc != null) route.Info += (route.Info == "" ? "" : "\n") + gpx_rte.desc;
                        if (gpx_rte.src != null) route.Info += (route.Info == "" ? "" : "\n") + gpx_rte.src;
                        if (gpx_rte.number != null) route.Info += (route.Info == "" ? "" : "\n") + gpx_rte.number;
                        
                        if (gpx_rte.rtept != null)
                        foreach (wptType gpx_r in gpx_rte.rtept)
                        {
                            var rwp = new RouteWaypoint()
                            {
                                Lat = (double)gpx_r.lat,
                                Lon = (double)gpx_r.lon,
                                Name = gpx_r.name,
                                Symbol = gpx_r.sym,
                            };
                            string info = "";
                            HelperX.AddToString(ref info, "\n", gpx_r.cmt);
                            HelperX.AddToString(ref info, "\n", gpx_r.desc);
                            HelperX.AddToString(ref info, "\n", gpx_r.src);
                            HelperX.AddToString(ref info, "\n", gpx_r.sym);
                            HelperX.AddToString(ref info, "\n", gpx_r.type);
                            rwp.Info = info;

                            if (gpx_r.timeSpecified) rwp.Datetime = gpx_r.time;
                            if (gpx_r.eleSpecified) rwp.Alt = (double)gpx_r.ele;

                            // Called after the basic fields are set, so that a ShapingPoint
                            // extension marks the point as intermediate before the point is handed
                            // to the route.
                            CheckExtensions(gpx_r.extensions, rwp);
                            rtx.AddRouteWp(rwp, false);
                        }
                        await rtx.ApplyAndCalcOffroadProfile(null);
                        _marks.Add(rtx);
                    }

                if (gpx.trk != null)
                    foreach (trkType gpx_trk in gpx.trk)
                    {
                        var trk = new Track() { Info = ""};
                        TrackEx trkx = new TrackEx(trk, _viewmodel);
                        // Track-level statistics from extensions are read before the name and
                        // info; StatsManager.UpdateTrackStatistic runs on the same Track once all
                        // points are loaded.
                        CheckExtensions(gpx_trk.extensions, trk);

                        if (gpx_trk.name != null) trk.Name = gpx_trk.name;
                        if (gpx_trk.cmt != null) trk.Info += (trk.Info == "" ? "" : "\n") + gpx_trk.cmt;
                        if (gpx_trk.desc != null) trk.Info += (trk.Info == "" ? "" : "\n") + gpx_trk.desc;
                        if (gpx_trk.src != null) trk.Info += (trk.Info == "" ? "" : "\n") + gpx_trk.src;
                        if (gpx_trk.number != null) trk.Info += (trk.Info == "" ? "" : "\n") + gpx_trk.number;

                        // Unlike the 1.0 reader, a track without trkseg is still added, with no
                        // points.
                        if (gpx_trk.trkseg != null)
                            foreach (trksegType xtrkseg in gpx_trk.trkseg)
                            {
                                if (xtrkseg.trkpt != null)
                                {
                                    // Fp flags the first point of each segment, so segment starts
                                    // stay visible even though every point goes into the same
                                    // track collection. Example: segments of 3 and 2 points give
                                    // the flags true, false, false, true, false.
                                    bool first = true;
                                    foreach (wptType gpx_trkpt in xtrkseg.trkpt)
                                    {
                                        var trp = new Trackpoint()
                                        {
                                            Info = "",
                                            Lat = (double)gpx_trkpt.lat,
                                            Lon = (double)gpx_trkpt.lon,
                                            Fp = first
                                        };
                                        if (gpx_trkpt.eleSpecified) trp.Alt = (double)gpx_trkpt.ele;
                                        // Track point times are converted to UTC here, while the
                                        // 1.0 reader and the waypoint and route point readers keep
                                        // times as parsed.
                                        if (gpx_trkpt.timeSpecified) trp.Datetime = gpx_trkpt.time.ToUniversalTime();
                                        first = false;
                                        // Extensions are applied after elevation and time and
                                        // before the point is added, so the stored point already
                                        // carries its sensor values.
                                        CheckExtensions(gpx_trkpt.extensions, trp);
                                        trkx.Track.AddPoint(trp);
                                    }
                                }
                            }
                        // Runs after every segment has been added, so the statistics see the whole
                        // track.
                        StatsManager.UpdateTrackStatistic(trk, trkx.Track);
                        _marks.Add(trkx);
                    }

            }
            catch (Exception exp) { _error = HelperX.CreateExeptionMessage(exp); }

        }

        /// <summary>
        /// Only the local name is compared, so a ShapingPoint element in any namespace marks the
        /// point as intermediate; other extension elements are ignored.
        /// </summary>
        void CheckExtensions(extensionsType extension, RouteWaypoint rwp)
        {
            if (extension == null) return;
            if (extension.Any == null) return;
            foreach (XElement ext in extension.Any)
            {
                if (ext.Name?.LocalName == "ShapingPoint")
                {
                    DbHelper.SetIntermediatePoint(rwp);
                }
            }
        }
        /// <summary>
        /// Reads sensor values from the children of TrackPointExtension, matched by local name. A
        /// temperature, cad or hr value that fails to parse leaves that field unchanged. cad is
        /// stored as steps per minute, and speed, given in m/s, is multiplied by 3.6, so 2.5
        /// becomes 9.
        /// </summary>
        void CheckExtensions(extensionsType extension, Trackpoint trp)
        {
            if (extension == null) return;
            if (extension.Any == null) return;
            foreach (XElement ext in extension.Any)
            {
                if (ext.Name?.LocalName == "TrackPointExtension")
                {
                    foreach (XElement e in ext.Elements())
                    {
                        if (e.Name.LocalName == "atemp" || e.Name.LocalName == "Temperature")
                        {
                            if (float.TryParse(e.Value, out float temperature))
                            {
                                trp.Temperature = temperature;
                                // After a successful temperature parse the remaining name checks
                                // are skipped; when parsing fails, the checks below still run, but
                                // none of them matches these names.
                                continue;
                            }
                        }
                        if (e.Name.LocalName == "cad")
                        {
                            if (ushort.TryParse(e.Value, out ushort stepspm)) trp.StepsPerMinute = stepspm;
                        }
                        else if (e.Name.LocalName == "hr")
                        {
                            if (ushort.TryParse(e.Value, out ushort heart)) trp.HeartBeatsPerMinute = heart;
                        }
                        else if (e.Name.LocalName == "speed") // m/s
                            trp.Speed = Units.StringToDouble(e.Value) * 3.6;
                        else if (e.Name.LocalName == "course")
                            trp.Course = Units.StringToDouble(e.Value);
                    }
                }
            }
        }
        /// <summary>
        /// Copies ascent, descent, calories and average cadence from a TrackStatsExtension into the
        /// Track, converting each value with Units.StringToInt; any other child element is ignored.
        /// </summary>
        void CheckExtensions(extensionsType extension, Track tr)
        {
            if (extension == null) return;
            if (extension.Any == null) return;
            foreach (XElement ext in extension.Any)
            {
                if (ext.Name?.LocalName == "TrackStatsExtension")
                {
                    foreach (XElement e in ext.Elements())
                    {
                        if (e.Name.LocalName == "Ascent")
                            tr.AscentMeters = Units.StringToInt(e.Value);
                        else if (e.Name.LocalName == "Descent")
                            tr.DescentMeters = Units.StringToInt(e.Value);
                        else if (e.Name.LocalName == "Calories")
                            tr.Calories = Units.StringToInt(e.Value);
                        else if (e.Name.LocalName == "AvgCadence")
                            tr.AvgCadence = Units.StringToInt(e.Value);
                    }
                }
            }
        }
    }
}
