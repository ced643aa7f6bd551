/*
 * Checks the file readers and writers against small inline documents: GPX 1.0 and 1.1, KML and
 * KMZ, TCX, and a truncated GPX. The GPX round trips import marks, save them into a temporary
 * database or keep them in memory, and export them again. Content then compares input and output
 * as one text line per element, so formatting, namespace prefixes and the spelling of times do not
 * matter. The other tests read a document and assert on Marks, where each entry holds a mark plus,
 * for routes and tracks, its points or segments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using LanraVia.Xml;
using LanraVia.Xml.Gpx;
using Xunit;

namespace LanraVia.Tests
{
    public class FileFormatTests
    {
        /// <summary>
        /// Holds one waypoint, a two-point route and a track whose two segments have 2 and 1
        /// points, with all times in UTC.
        /// </summary>
        const string Gpx11 = @"<gpx version=""1.1"" creator=""t"" xmlns=""http://www.topografix.com/GPX/1/1"">
 <wpt lat=""47.5"" lon=""8.25""><ele>410</ele><time>2021-06-01T08:00:00Z</time><name>Hut</name><cmt>Open</cmt></wpt>
 <rte><name>R</name><rtept lat=""47.1"" lon=""8.1""><name>A</name></rtept><rtept lat=""47.2"" lon=""8.2""><name>B</name></rtept></rte>
 <trk><name>T</name>
  <trkseg><trkpt lat=""47.3"" lon=""8.3""><ele>500</ele><time>2021-06-01T09:00:00Z</time></trkpt><trkpt lat=""47.31"" lon=""8.31""><ele>505</ele><time>2021-06-01T09:01:00Z</time></trkpt></trkseg>
  <trkseg><trkpt lat=""47.4"" lon=""8.4""><ele>510</ele><time>2021-06-01T09:10:00Z</time></trkpt></trkseg>
 </trk></gpx>";

        static Stream ToStream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        /// <summary>Each wpt/rte/rtept/trk/trkseg/trkpt as one line: lat, lon, name, ele and time (UTC).</summary>
        static string[] Content(string gpx)
        {
            string[] kinds = { "wpt", "rte", "rtept", "trk", "trkseg", "trkpt" };
            // Child elements are matched by local name, so the GPX 1.0 and 1.1 namespaces both
            // work. A missing child gives null, which prints as nothing.
            string V(XElement e, string n) => e.Elements().FirstOrDefault(c => c.Name.LocalName == n)?.Value;
            // Times are parsed as UTC and printed in round-trip form. "2021-06-01T09:00:00Z"
            // becomes "2021-06-01T09:00:00.0000000Z" however the writer spelled that same instant.
            string T(XElement e) => V(e, "time") == null ? "" : DateTime.Parse(V(e, "time"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToString("o");
            // lat and lon stay raw attribute text, so an export must write the same digits (8.25,
            // not 8.250). The lines keep document order.
            return XDocument.Parse(gpx).Descendants().Where(e => kinds.Contains(e.Name.LocalName))
                .Select(e => $"{e.Name.LocalName} {(string)e.Attribute("lat")} {(string)e.Attribute("lon")} {V(e, "name")} {V(e, "ele")} {T(e)}").ToArray();
        }

        [Fact]
        public async Task Gpx11ImportsIntoRecordsAndExportsBackToEqualGpx()
        {
            var folder = Path.Combine(Path.GetTempPath(), "gpx_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The database lives in its own temporary folder, which is closed and deleted in
            // finally.
            var vm = StandardDb.Create(folder, DbType.MyData);
            try
            {
                // as BraroTec's Import and FilesExportPage do it
                var gpx = new Gpx(ToStream(Gpx11));
                Assert.Null(gpx.Error);
                foreach (var markex in gpx.Marks)
                {
                    vm.SetDefaultCategorieIfNull(markex.Mark);
                    markex.Viewmodel = vm;
                    await markex.Save(true);
                }
                var wp = Assert.IsType<Waypoint>(gpx.Marks[0].Mark);
                Assert.Equal((47.5, 8.25, 410d, "Hut", "Open"), (wp.Lat, wp.Lon, wp.Alt, wp.Name, wp.Info));
                Assert.Equal(new[] { "A", "B" }, vm.GetRouteWaypoints(gpx.Marks[1].Mark).Select(r => r.Name));
                // The track segments keep the input's split of 2 and 1 points.
                Assert.Equal(new[] { 2, 1 }, vm.GetSegments(gpx.Marks[2].Mark).Select(s => s.Count));

                var output = new MemoryStream();
                // Export is expected to report three exported marks.
                Assert.Equal(3, new Gpx().Export(output, gpx.Marks.Select(m => m.Mark).ToList(), vm, null));
                Assert.Equal(Content(Gpx11), Content(Encoding.UTF8.GetString(output.ToArray())));
            }
            finally
            {
                vm.Dispose();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public async Task GpxManagerRoundTripKeepsShapingPoints()
        {
            var gpx = new GpxManager();
            // Adds a Garmin ShapingPoint extension to route point A only.
            await gpx.Read(Gpx11.Replace("<name>A</name>", "<name>A</name><extensions><trp:ShapingPoint xmlns:trp=\"http://www.garmin.com/xmlschemas/TripExtensions/v1\"/></extensions>"));

            Assert.Null(gpx.Error);
            // Only A is read as an intermediate point.
            Assert.Equal(new[] { true, false }, ((RouteEx)gpx.Marks[1]).RWPs.Select(r => r.IsIntermediatePoint));
            var output = new MemoryStream();
            Assert.Equal(3, gpx.Export(output, gpx.Marks, "test", false));
            var xml = Encoding.UTF8.GetString(output.ToArray());
            Assert.Equal(Content(Gpx11), Content(xml));
            // Besides the equal Content, the export writes A as ShapingPoint and B, which has no
            // flag, as ViaPoint.
            Assert.Equal(new[] { "ShapingPoint", "ViaPoint" }, XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "rtept")
                .Select(e => e.Descendants().Single(x => x.Name.NamespaceName.Contains("TripExtensions")).Name.LocalName));
        }

        [Fact]
        public void Gpx10ReadsThroughTheImport()
        {
            // The waypoint carries both cmt and url, and the second track point has no ele.
            var gpx = new Gpx(ToStream(@"<gpx version=""1.0"" creator=""t"" xmlns=""http://www.topografix.com/GPX/1/0"">
 <wpt lat=""46.5"" lon=""7.5""><name>W</name><cmt>c</cmt><url>http://x.example/w</url></wpt>
 <rte><name>R</name><rtept lat=""46.1"" lon=""7.1""/><rtept lat=""46.2"" lon=""7.2""/></rte>
 <trk><name>T</name><trkseg><trkpt lat=""46.3"" lon=""7.3""><ele>700</ele></trkpt></trkseg><trkseg><trkpt lat=""46.4"" lon=""7.4""/></trkseg></trk></gpx>"));

            Assert.Null(gpx.Error);
            // cmt and url are joined into Info with a newline between them.
            Assert.Equal("c\nhttp://x.example/w", gpx.Marks[0].Mark.Info);
            Assert.Equal(new[] { 46.1, 46.2 }, ((RouteEx)gpx.Marks[1]).RWPs.Select(r => r.Lat));
            // A missing ele reads as altitude 0.
            Assert.Equal(new[] { 700d, 0d }, gpx.Marks[2].Track.SelectMany(s => s).Select(p => p.Alt));

            // a route or track without points is kept, and so are the marks after it
            foreach (var v in new[] { "1/0", "1/1" })
                Assert.Equal(new[] { "E", "U", "S", "T" }, new Gpx(ToStream($@"<gpx creator=""t"" xmlns=""http://www.topografix.com/GPX/{v}""><rte><name>E</name></rte>
 <trk><name>U</name></trk><trk><name>S</name><trkseg/></trk><trk><name>T</name><trkseg><trkpt lat=""46.3"" lon=""7.3""/></trkseg></trk></gpx>")).Marks.Select(m => m.Mark.Name));
        }

        [Fact]
        public async Task KmlPlacemarkAndStyledLineRead()
        {
            var kml = new KmlManager();
            // The line's style comes through a StyleMap whose normal pair points at #red. The
            // point placemark sits inside a Folder, and the last placemark mixes a Point and a
            // LineString.
            await kml.ReadKml(ToStream(@"<kml xmlns=""http://www.opengis.net/kml/2.2""><Document>
 <Style id=""red""><LineStyle><color>ff0000ff</color><width>4</width></LineStyle></Style>
 <StyleMap id=""m""><Pair><key>normal</key><styleUrl>#red</styleUrl></Pair></StyleMap>
 <Placemark><name>B line</name><styleUrl>#m</styleUrl><LineString><coordinates>8.1,47.1,400 8.2,47.2</coordinates></LineString></Placemark>
 <Folder><Placemark><name>A hut</name><description>Open</description><Point><coordinates>8.25,47.5,410</coordinates></Point></Placemark></Folder>
 <Placemark><name>C walk</name><MultiGeometry><Point><coordinates>8.3,47.3</coordinates></Point><LineString><coordinates>8.3,47.3 8.4,47.4</coordinates></LineString></MultiGeometry></Placemark>
</Document></kml>"), "t.kml");

            // The document order is B, A, C, but the names are chosen so that the expected order
            // A, B, C is alphabetical.
            var wp = (Waypoint)kml.Marks[0].Mark;
            Assert.Equal((47.5, 8.25, 410d, "A hut", "Open"), (wp.Lat, wp.Lon, wp.Alt, wp.Name, wp.Info));
            var line = (Track)kml.Marks[1].Mark;
            // KML colors are written aabbggrr, so ff0000ff is opaque red, which matches
            // Argb2Color(255, 255, 0, 0).
            Assert.Equal(HelperX.Argb2Color(255, 255, 0, 0), line.Color1);
            Assert.Equal(new[] { 47.1, 47.2 }, kml.Marks[1].Track[0].Select(p => p.Lat));
            // The MultiGeometry placemark yields a single segment that holds only the line's two
            // points.
            Assert.Equal(new[] { 47.3, 47.4 }, kml.Marks[2].Track.Single().Select(p => p.Lat));
        }

        [Fact]
        public async Task KmzExportReadsBack()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".kmz");
            // Both marks get a null view model, so the export works from the points held in
            // memory.
            var track = new TrackEx(new Track() { Name = "T", Info = "" }, null) { Track = new Segments() { new Segment() { new Trackpoint() { Lat = 47.1, Lon = 8.1 }, new Trackpoint() { Lat = 47.2, Lon = 8.2, Alt = 5 } } } };
            var wp = new WaypointEx(new Waypoint() { Name = "W", Info = "i", Lat = 46.5, Lon = 7.5, Alt = 300 }, null);
            try
            {
                // Export is expected to count two written marks.
                Assert.Equal(2, new KmlManager().Export(file, new System.Collections.Generic.List<IMarkEx> { track, wp }, "test"));
                var kml = new KmlManager();
                await kml.ReadKml(file);
                Assert.Equal(new[] { "T", "W" }, kml.Marks.Select(m => m.Mark.Name));
                Assert.Equal(new[] { 8.1, 8.2 }, kml.Marks[0].Track[0].Select(p => p.Lon));
                Assert.Equal((46.5, 7.5, 300d), (((Waypoint)kml.Marks[1].Mark).Lat, ((Waypoint)kml.Marks[1].Mark).Lon, ((Waypoint)kml.Marks[1].Mark).Alt));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void TcxActivityReadsAsTrack()
        {
            // Three trackpoints: the middle one has a time but no Position.
            var tcx = new TcxManager(@"<TrainingCenterDatabase xmlns=""http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
 <Activities><Activity Sport=""Running""><Id>2021-06-01T08:00:00Z</Id>
  <Lap StartTime=""2021-06-01T08:00:00Z""><MaximumSpeed>3</MaximumSpeed><Calories>12</Calories><MaximumHeartRateBpm><Value>150</Value></MaximumHeartRateBpm>
   <Track><Trackpoint><Time>2021-06-01T08:00:00Z</Time><Position><LatitudeDegrees>47.1</LatitudeDegrees><LongitudeDegrees>8.1</LongitudeDegrees></Position><AltitudeMeters>400</AltitudeMeters><HeartRateBpm><Value>140</Value></HeartRateBpm></Trackpoint>
    <Trackpoint><Time>2021-06-01T08:00:30Z</Time></Trackpoint>
    <Trackpoint><Time>2021-06-01T08:01:00Z</Time><Position><LatitudeDegrees>47.2</LatitudeDegrees><LongitudeDegrees>8.2</LongitudeDegrees></Position></Trackpoint></Track>
  </Lap><Notes>Morning</Notes></Activity></Activities>
 <Author xsi:type=""Application_t""><Name>X</Name></Author></TrainingCenterDatabase>");

            Assert.Null(tcx.Error);
            var track = Assert.IsType<TrackEx>(Assert.Single(tcx.Marks));
            // The track name is the Sport attribute followed by an underscore.
            Assert.StartsWith("Running_", track.Mark.Name);
            Assert.Contains("Calories: 12", track.Mark.Info);
            // The point without Position is left out, leaving two points in one segment.
            Assert.Equal(new[] { 47.1, 47.2 }, track.Track.Single().Select(p => p.Lat));
            Assert.Equal((ushort)140, ((Trackpoint)track.Track[0][0]).HeartBeatsPerMinute);
        }

        [Fact]
        public async Task BrokenGpxReportsAnErrorInsteadOfThrowing()
        {
            var gpx = new GpxManager();
            // The input ends inside an attribute, so the XML cannot be parsed.
            await gpx.Read("<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><wpt lat=\"x\"");
            // The failure shows up in Error with no marks, instead of as an exception.
            Assert.NotNull(gpx.Error);
            Assert.Empty(gpx.Marks);
        }
    }
}
