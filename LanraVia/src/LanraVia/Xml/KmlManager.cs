/*
 * Converts between the app's marks and KML or KMZ documents using SharpKml. Export puts waypoints,
 * tracks and routes into one top-level folder and saves it as plain KML or as a zipped KMZ.
 * Reading goes from stream to text (for KMZ, the non-KML archive entries are pulled out first),
 * then to a parsed KmlFile, then to a flat, name-sorted list of placemarks, each of which becomes
 * a waypoint or track appended to Marks. The KMZ entry table and the source directory are instance
 * state, set at the start of each stream read and used later to resolve icon references.
 */
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Xml
{
    /// <summary>
    /// Read/write KML/KMZ
    /// </summary>
    public class KmlManager
    {
        /// <summary>
        /// Results of every read accumulate here and nothing in this class clears the list, so
        /// reading two files on one instance yields the marks of both.
        /// </summary>
        List<IMarkEx> _marks = new List<IMarkEx>();
        public List<IMarkEx> Marks { get { return _marks; } }

        string _error;
        public string Error { get { return _error; } }

        Exception _ex;

        #region export

        /// <summary>
        /// Returns the number of top-level features in the exported folder. Each waypoint, track
        /// and route folder counts once; stations inside a route folder do not. For example, two
        /// waypoints plus one route with five stations returns 3.
        /// </summary>
        public int Export(string filename, List<IMarkEx> marks, string creator)
        {
            int ret = 0;
            try
            {
                Kml kml = new Kml();
                Folder allmarks = new Folder() { Name = "LANRAVIA Marks", Description = new Description() { Text = "Exported from " + creator } };

                Dictionary<string, byte[]> kmzicons = null;
                // The output format depends only on the filename suffix, and the check is
                // case-sensitive, so only a name ending in lowercase kmz produces an archive.
                var iskmz = filename.EndsWith("kmz");
                if (iskmz) kmzicons = new Dictionary<string, byte[]>();

                foreach (var mark in marks)
                {
                    if (mark is WaypointEx)
                    {
                        allmarks.AddFeature(ToPointPlacemark(mark.Mark, iskmz, kmzicons));
                    }
                    else if (mark is TrackEx)
                    {
                        allmarks.AddFeature(ToPolylinePlacemark(mark.Mark, (mark as TrackEx).Track));
                    }
                    else if (mark is RouteEx)
                    {
                        // A route becomes its own subfolder holding the route line followed by one
                        // point placemark per station, which keeps the stations grouped with their
                        // line.
                        var routefolder = new Folder
                        {
                            Name = "Route " + mark.Mark.Name
                        };
                        allmarks.AddFeature(routefolder);

                        routefolder.AddFeature(ToPolylinePlacemark(mark.Mark, (mark as RouteEx).Track));

                        var stations = (mark as RouteEx).JustStations();
                        foreach (var station in stations)
                        {
                            routefolder.AddFeature(ToPointPlacemark(station, iskmz, kmzicons));
                        }
                    }
                }
                kml.Feature = allmarks;

                // The KML document is built in memory first. For KMZ it is wrapped in an archive,
                // and each entry of kmzicons is added under its key before saving.
                var kmlfile = KmlFile.Create(kml, false);
                if (iskmz)
                {
                    var kmzfile = KmzFile.Create(kmlfile);
                    foreach (var icon in kmzicons)
                    {
                        using (MemoryStream memstream = new MemoryStream(icon.Value))
                        {
                            kmzfile.AddFile(icon.Key, icon.Value);
                        }
                    }
                    using (FileStream fileStream = File.Create(filename))
                    {
                        kmzfile.Save(fileStream);
                    }
                }
                else
                {
                    using (FileStream fileStream = File.Create(filename))
                    {
                        kmlfile.Save(fileStream);
                    }
                }

                ret = allmarks.Features.Count();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// The mark is cast to IMarkPoint for its coordinates and to IMarkStyle for its style, so
        /// it must implement both; the style is embedded inline on the placemark.
        /// </summary>
        Placemark ToPointPlacemark(IMark mark, bool iskmz, Dictionary<string, byte[]> kmzicons)
        {
            var markpoint = mark as IMarkPoint;
            var placemark = new Placemark
            {
                Geometry = new Point { Coordinate = new Vector(markpoint.Lat, markpoint.Lon, markpoint.Alt) },
                Name = mark.Name,
                Description = new Description { Text = mark.Info }
            };
            placemark.AddStyle(ToPointstyle(mark as IMarkStyle, iskmz, kmzicons));
            return placemark;
        }

        /// <summary>
        /// Each segment becomes a separate LineString inside one MultipleGeometry, so breaks
        /// between segments survive export, and reading the file back turns each LineString into a
        /// segment again.
        /// </summary>
        Placemark ToPolylinePlacemark(IMark mark, Segments segments)
        {
            MultipleGeometry geometries = new MultipleGeometry();
            foreach (var segment in segments)
            {
                CoordinateCollection coords = new CoordinateCollection();
                foreach (var trackpoint in segment)
                {
                    coords.Add(ToVector(trackpoint.Coordinate));
                }
                LineString line = new LineString
                {
                    Tessellate = true,
                    Coordinates = coords
                };
                geometries.AddGeometry(line);
            }

            var placemark = new Placemark
            {
                Geometry = geometries,
                Name = mark.Name,
                Description = new Description { Text = mark.Info }
            };
            placemark.AddStyle(ToLinestyle(mark as IMarkStyle));

            return placemark;
        }

        Style ToLinestyle(IMarkStyle markstyle)
        {
            markstyle.SetDefaultStyle(false);
            // SetDefaultStyle runs before Color1 and Size1 are read, so any defaults it fills in
            // are written. Size1 is converted to a pixel width here, and ApplyLineStyle uses the
            // inverse conversion when reading.
            var ls1 = new LineStyle
            {
                Color = ToColor(markstyle.Color1),
                Width = StyleExtensions.StyleSizeToLinePixel(markstyle.Size1)
            };
            var style = new Style
            {
                Line = ls1
            };
            return style;
        }

        Style ToPointstyle(IMarkStyle markstyle, bool iskmz, Dictionary<string, byte[]> kmzicons)
        {
            markstyle.SetDefaultStyle(false);
            Uri iconuri = null;
            // Only plain KML output gets a web icon reference, a circle for route waypoints and a
            // square for other points; for KMZ the icon link gets no address.
            if (!iskmz)
            {
                iconuri = new Uri(markstyle is RouteWaypoint ? "http://maps.google.com/mapfiles/kml/shapes/placemark_circle.png" : "http://maps.google.com/mapfiles/kml/shapes/placemark_square.png");
            }
            // A colour of 0 is treated as unset and replaced by red.
            var col = (markstyle.Color1 == 0) ? HelperX.Rgb2Color(255, 0, 0) : markstyle.Color1;
            var style = new Style
            {
                Icon = new IconStyle
                {
                    Color = ToColor(col),
                    Icon = new IconStyle.IconLink(iconuri)
                }
            };
            return style;
        }

        Vector ToVector(Coordinate coo)
        {
            return new Vector(coo.Latitude, coo.Longitude, coo.Altitude);
        }

        /// <summary>
        /// Turns the app's packed int colour into a SharpKml Color32 through the byte array from
        /// HelperX; ToMarkstyleColor is the reading-side counterpart.
        /// </summary>
        Color32 ToColor(int color)
        {
            byte[] bytes = HelperX.Color2Argb(color);
            var col = new Color32(bytes[3], bytes[0], bytes[1], bytes[2]);
            return col;
        }

        #endregion

        #region read kml

        /// <summary>
        /// The stream overload disposes the stream in its finally block, so the file is closed even
        /// if parsing fails.
        /// </summary>
        public async Task ReadKml(string sourcefile)
        {
            using (FileStream filestream = File.OpenRead(sourcefile))
            {
                await ReadKml(filestream, sourcefile);
            } // close source file
        }

        public async Task ReadKml(Stream filestream, string sourcefile)
        {
            try
            {
                if (filestream != null)
                {
                    // KMZ detection here compares the extension case-insensitively.
                    var iskmz = Path.GetExtension(sourcefile).EqualCaseInvariant(".kmz");

                    KmlFile kmlfile = null;
                    // Both fields are reset on every read. A plain KML file therefore never
                    // resolves icons against archive entries left over from an earlier KMZ, and
                    // relative icon paths resolve against this file's directory.
                    _moreFilesKmz = null;
                    _kmPath = Path.GetDirectoryName(sourcefile);

                    string kmstring = string.Empty;
                    if (iskmz)
                    {
                        // The archive's extra entries are copied out before its KML text is read,
                        // so ApplyWpStyle can later match icon hrefs against them.
                        var kmzfile = KmzFile.Open(filestream);
                        ExtractFilesInKmz(kmzfile);
                        kmstring = kmzfile.ReadKml();
                    }
                    else
                    {
                        using (StreamReader sr = new StreamReader(filestream))
                        {
                            kmstring = sr.ReadToEnd();
                        }
                    }
                    var kmlDoc = new SharpKml.Base.Parser();
                    kmlDoc.ParseString(kmstring, false);
                    // The parsed tree is wrapped in a KmlFile, whose Styles collection provides
                    // the shared styles and style maps used in the next step.
                    kmlfile = KmlFile.Create(kmlDoc.Root, true);

                    await ReadKml(kmlfile);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The stream is disposed here whether parsing succeeded or not, so callers must
                // not use it afterwards.
                if (filestream != null)
                {
                    filestream.Dispose();
                    filestream = null;
                }
            }
        } // method

        Dictionary<string, byte[]> _moreFilesKmz;
        string _kmPath;

        /// <summary>
        /// Stores every entry not ending in .kml, keyed by its path inside the archive; an icon
        /// href must equal that key exactly to be found.
        /// </summary>
        void ExtractFilesInKmz(KmzFile kmzfile)
        {
            _moreFilesKmz = new Dictionary<string, byte[]>();
            foreach (var file in kmzfile.Files.ToList())
            {
                if (!file.EndsWithCaseInvariant(".kml"))
                {
                    var bytes = kmzfile.ReadFile(file);
                    _moreFilesKmz.Add(file, bytes);
                }
            }
        }

        /// <summary>
        /// Resolves a styleUrl to a shared Style. The '#' is stripped, and if the id names a style
        /// map, that map's first pair's target id is used instead. An exact id match is tried
        /// first, then the first style whose id starts with the id. Example: '#pin' with a map
        /// 'pin' whose first pair points to '#pin-normal' yields style 'pin-normal'. Returns null
        /// when no url is set or nothing matches.
        /// </summary>
        Style GetStyle(Uri styleurl, List<StyleSelector> allstyles, List<StyleSelector> allstylemaps)
        {
            var refstyle = styleurl?.OriginalString;
            if (string.IsNullOrEmpty(refstyle)) return null;

            var id = refstyle.Replace("#", "");
            var sheet = allstylemaps.FirstOrDefault(s => s.Id == id);
            if (sheet != null)
            {
                var pair = (sheet as StyleMapCollection).FirstOrDefault();
                id = pair.StyleUrl?.OriginalString?.Replace("#", "");
            }
            var style = allstyles.FirstOrDefault(s => s.Id == id);
            if (style == null)
            {
                style = allstyles.FirstOrDefault(s => s.Id.StartsWith(id));
            }
            return style as Style;
        }

        async Task ReadKml(KmlFile file)
        {
            var allstyles = file.Styles.Where(s => s is Style).ToList();
            var allstylemaps = file.Styles.Where(s => s is StyleMapCollection).ToList();

            var root = file.Root as Kml;
            if (root != null)
            {
                List<Placemark> placemarks = new List<Placemark>();
                // Placemarks from all nested containers are flattened and then sorted by name with
                // culture-aware comparison, so Marks ends up in name order rather than document
                // order.
                ExtractPlacemarks(root.Feature, placemarks);
                placemarks.Sort(delegate (Placemark a, Placemark b) { return string.Compare(a.Name, b.Name); });

                foreach (var placemark in placemarks)
                {
                    // The shared style found through styleUrl takes precedence; the Apply methods
                    // fall back to the first inline style only when it is null.
                    var style = GetStyle(placemark.StyleUrl, allstyles, allstylemaps);

                    // Only points, multi-geometries and single line strings produce marks, and
                    // placemarks with other geometry types are skipped. A missing altitude becomes
                    // 0.
                    if (placemark.Geometry is Point)
                    {
                        var geo = placemark.Geometry as Point;
                        var wp = new Waypoint() { Lat = geo.Coordinate.Latitude, Lon = geo.Coordinate.Longitude, Alt = geo.Coordinate.Altitude ?? 0d, Name = placemark.Name, Info = placemark.Description?.Text };
                        await ApplyWpStyle(wp, style, placemark.Styles);
                        _marks.Add(new WaypointEx(wp, null));
                    }
                    else if (placemark.Geometry is MultipleGeometry)
                    {
                        var tr = new Track() { Name = placemark.Name, Info = placemark.Description?.Text };
                        await ApplyLineStyle(tr, style, placemark.Styles);
                        var mulitgeo = placemark.Geometry as MultipleGeometry;
                        Segments track = new Segments();
                        // Only LineString children become segments, one each; other child
                        // geometries are ignored.
                        foreach (LineString segment in mulitgeo.Geometry.OfType<LineString>())
                        {
                            track.Add(ToSegment(segment.Coordinates));
                        }
                        _marks.Add(new TrackEx(tr, null) { Track = track });
                    }
                    else if (placemark.Geometry is LineString)
                    {
                        var tr = new Track() { Name = placemark.Name, Info = placemark.Description?.Text };
                        await ApplyLineStyle(tr, style, placemark.Styles);
                        var line = placemark.Geometry as LineString;
                        Segment segment = new Segment();
                        Segments track = new Segments() { segment };
                        foreach (Vector v in line.Coordinates)
                        {
                            segment.Add(new Trackpoint() { Lat = v.Latitude, Lon = v.Longitude, Alt = v.Altitude ?? 0d });
                        }
                        _marks.Add(new TrackEx(tr, null) { Track = track });
                    }
                }
            }
        }

        Segment ToSegment(CoordinateCollection coordinates)
        {
            var segment = new Segment();
            foreach (Vector coo in coordinates)
            {
                segment.Add(new Trackpoint() { Lat = coo.Latitude, Lon = coo.Longitude, Alt = coo.Altitude ?? 0d });
            }

            return segment;
        }

        /// <summary>
        /// The icon source is resolved in this order: an entry of the current KMZ archive stored as
        /// base64, then a web URL loaded by MarkStyleFactory, then a local path tried as given and
        /// then relative to the KML file's directory, read into base64 when found. Without an icon
        /// style the mark is left unchanged.
        /// </summary>
        async Task ApplyWpStyle(IMarkStyle markstyle, Style globalstyle, IEnumerable<StyleSelector> localstyles)
        {
            var iconstyle = globalstyle?.Icon ?? (localstyles.FirstOrDefault() as Style)?.Icon;
            if (iconstyle == null) return;
            var refurl = iconstyle.Icon?.Href;
            if (refurl != null)
            {
                byte[] data;
                if ((_moreFilesKmz != null) && _moreFilesKmz.TryGetValue(refurl.OriginalString, out data))
                {
                    markstyle.Symbol = data.ArrayToBase64String();
                    markstyle.Flagstyle = 1;
                    markstyle.Size1 = 100;
                }
                else if (!string.IsNullOrEmpty(refurl.OriginalString))
                {
                    markstyle.Symbol = refurl.OriginalString;
                    markstyle.Flagstyle = 1;
                    markstyle.Size1 = 100;
                    if (markstyle.Symbol.IsWebUrl())
                    {
                        await MarkStyleFactory<string>.LoadWebIconAsBase64(markstyle);
                    }
                    else
                    {
                        // A path that does not exist relative to the working directory is combined
                        // with the KML file's directory before the second check.
                        if (!File.Exists(markstyle.Symbol))
                        {
                            markstyle.Symbol = Path.Combine(_kmPath, markstyle.Symbol);
                        }
                        if (File.Exists(markstyle.Symbol))
                        {
                            var bytes = File.ReadAllBytes(markstyle.Symbol);
                            markstyle.Symbol = bytes.ArrayToBase64String();
                            markstyle.Flagstyle = 1;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Takes line colour and width from the shared style, or else from the first inline style.
        /// A missing width sets Size1 to 100; otherwise the pixel width is converted back through
        /// StyleExtensions.
        /// </summary>
        async Task ApplyLineStyle(IMarkStyle markstyle, Style globalstyle, IEnumerable<StyleSelector> localstyles)
        {
            var linestyle = globalstyle?.Line ?? (localstyles.FirstOrDefault() as Style)?.Line;
            if (linestyle == null) return;
            markstyle.Color1 = ToMarkstyleColor(linestyle.Color);
            markstyle.Color2 = HelperX.Argb2Color(0, 0, 0, 0);
            markstyle.Size1 = linestyle.Width.HasValue ? StyleExtensions.LinePixelToStyleSize((float)linestyle.Width.Value) : 100;
            markstyle.Flagstyle = 2;
        }

        /// <summary>
        /// A missing KML colour becomes 0; otherwise its alpha, red, green and blue channels are
        /// packed through HelperX.Argb2Color.
        /// </summary>
        int ToMarkstyleColor(Color32? color)
        {
            if (color == null) return 0;
            var col = (Color32)color;
            return HelperX.Argb2Color(col.Alpha, col.Red, col.Green, col.Blue);
        }


        /// <summary>
        /// Walks the features depth-first. A placemark is collected and not descended into,
        /// containers are recursed in order, and any other feature type is dropped.
        /// </summary>
        void ExtractPlacemarks(Feature feature, List<Placemark> placemarks)
        {
            var placemark = feature as Placemark;
            if (placemark != null)
            {
                placemarks.Add(placemark);
                return;
            }
            var container = feature as Container;
            if (container != null)
            {
                foreach (Feature f in container.Features)
                {
                    ExtractPlacemarks(f, placemarks);
                }
            }
        }
        #endregion
    }
}
