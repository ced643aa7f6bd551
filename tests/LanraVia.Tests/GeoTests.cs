/*
 * Tests the geographic helpers against known values. Coordinate text in several notations is
 * printed and parsed back, and distances, speeds and durations are printed in the chosen units.
 * Distance, course and point-to-line geometry are checked between real places. Further tests cover
 * track reduction, Google polyline coding, storing a route path and matching its points to
 * maneuvers, area joins and tiles, a Proj4 mercator calibration against WebMercator, and label
 * overlap in an R-tree. Tests that switch the static coordinate system or units reset them in
 * finally blocks.
 */
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Geo.RTree;
using LanraVia.Maps.Projection;
using Xunit;
using static LanraVia.Geo.Units;

namespace LanraVia.Tests
{
    public class GeoTests
    {
        private static readonly Coordinate Berlin = new Coordinate(52.52, 13.405);
        private static readonly Coordinate Munich = new Coordinate(48.1351, 11.582);

        [Theory]
        [InlineData(eCoordinatesystem.CSWGS84dg, "S 33.85680° E 151.21530°")]
        [InlineData(eCoordinatesystem.CSWGS84dgm, "S 33° 51.408' E 151° 12.918'")]
        [InlineData(eCoordinatesystem.CSWGS84dms, "S 33° 51' 24.5\" E 151° 12' 55.1\"")]
        [InlineData(eCoordinatesystem.CSWGS84utm, "56H 334900 6252288")]
        public void CoordinateIsShownAndReadBackInEachSystem(eCoordinatesystem system, string expected)
        {
            try
            {
                Coordinatesystems.Init(system);
                // For -33.8568 the output is S 33° with 0.8568·60 = 51.408', then 0.408·60 = 24.48
                // → 24.5". For 151.2153 it is 0.2153·60 = 12.918', then 0.918·60 = 55.08 → 55.1".
                var text = Coordinatesystems.ToStringCoo(new Coordinate(-33.8568, 151.2153));
                Assert.Equal(expected, text);
                Assert.True(Coordinatesystems.TryParse(text, out var coo));
                // Parsing the printed text must land near the start point despite each notation's
                // rounding.
                Assert.True(Coordinate.IsCoordinatesClose(coo, new Coordinate(-33.8568, 151.2153), 0.00002));
            }
            finally
            {
                // Init sets static state, so the dgm system is restored whatever the assertions
                // did.
                Coordinatesystems.Init(eCoordinatesystem.CSWGS84dgm);
            }
        }

        /// <summary>
        /// Accepted text includes comma decimals, letter suffixes, spaced degrees-minutes-seconds
        /// and UTM. "N 50 30 0" is 50 + 30/60 = 50.5, and "W 11 15 0" is −(11 + 15/60) = −11.25.
        /// </summary>
        [Theory]
        [InlineData("50.5, 11.25", 50.5, 11.25)]
        [InlineData("50,5 11,25", 50.5, 11.25)]
        [InlineData("11.25E 50.5N", 50.5, 11.25)]
        [InlineData("N 50 30 0 W 11 15 0", 50.5, -11.25)]
        [InlineData("33U 389918 5819699", 52.51627, 13.37770)]
        public void SearchTextIsReadAsCoordinate(string text, double lat, double lon)
        {
            Assert.True(Coordinatesystems.TryParse(text, out var coo));
            // Values are compared to 4 decimal places, which is about 11 m of latitude.
            Assert.Equal(lat, coo.Latitude, 4);
            Assert.Equal(lon, coo.Longitude, 4);
        }

        /// <summary>
        /// Rejected inputs: a place name, a latitude of 95, minutes of 61, and three bare numbers.
        /// </summary>
        [Theory]
        [InlineData("Berlin")]
        [InlineData("95 10")]
        [InlineData("N 50 61 E 10 5")]
        [InlineData("50 11 12")]
        public void TextThatIsNoCoordinateIsRejected(string text)
        {
            Assert.False(Coordinatesystems.TryParse(text, out _));
        }

        /// <summary>
        /// Imperial rows: 1250 m / 1609.344 = 0.777 → 0.78 mi, 200 m = 218.7 yd or 656.2 ft, 90
        /// km/h = 55.9 → 56 mph, and 300 m = 984.3 → 984 ft of altitude in both.
        /// </summary>
        [Theory]
        [InlineData(eUnits.meter_kilometer, "1.25 km", "200 m", "90 km/h", "300 m")]
        [InlineData(eUnits.yard_mile, "0.78 mi", "219 yd", "56 mph", "984 ft")]
        [InlineData(eUnits.feet_mile, "0.78 mi", "656 ft", "56 mph", "984 ft")]
        public void ValuesAreShownInTheChosenUnits(eUnits units, string dist, string shortdist, string speed, string alt)
        {
            try
            {
                Units.Init(units);
                Assert.Equal(dist, Units.ToStringDist(1250));
                Assert.Equal(shortdist, Units.ToStringDist(200));
                Assert.Equal(speed, Units.ToStringSpeed(90));
                Assert.Equal(alt, Units.ToStringAlt(300));
                // weather wind: the caller writes the unit, so no conversion to the unit system
                Assert.Equal("36", Units.ToStringSpeed(10, true, true));
            }
            finally
            {
                // Restores the metric units the other tests expect.
                Units.Init(eUnits.meter_kilometer);
            }
        }

        [Fact]
        public void NavigationTextsRoundDistancesAndDurations()
        {
            // Navigation rounding: 257 m → 260 m, 1234 m → 1.2 km, 310 m is spoken as 300 meters,
            // 3900 s = 1 h 5 min, and 230° falls in the SW sector.
            Assert.Equal("260 m", Units.ToStringDist(257, false, true));
            Assert.Equal("1.2 km", Units.ToStringDist(1234, false, true));
            Assert.Equal("300 meters", Units.ToStringDistSpeech(310, false));
            Assert.Equal("1 h 05 min", Units.ToStringDuration(3900, true));
            Assert.Equal("1:05:00", Units.ToStringDuration(3900, false));
            Assert.Equal("SW", Units.ToStringCourseWindrose(230));
        }

        [Fact]
        public void DistanceAndCourseBetweenCities()
        {
            // Berlin to Munich is about 504 km heading south-southwest, hence the 190–200° range
            // and "504 km SSW".
            double dist = Calculations.CalcDistanceMeter(Berlin, Munich);
            Assert.InRange(dist, 503000, 506000);
            double course = Calculations.CalcCourse(Berlin, Munich);
            Assert.InRange(course, 190, 200);

            // Travelling the computed distance along the computed course from Berlin must end
            // within 1 m of Munich.
            var reached = Calculations.CalcPointDistCourse(Berlin, dist, course);
            Assert.True(Calculations.CalcDistanceMeter(reached, Munich) < 1);
            var info = new LocationVector(Berlin, Munich).Info;
            Assert.Equal("504 km SSW", info);
        }

        [Fact]
        public void TracklogTakesPositionsOnlyAfterTheResolutionDistance()
        {
            var start = new Coordinate(-45, 170);
            Assert.True(Calculations.TracklogResolutionNewPosition(start, 50));
            // The calls run in order. 30 m east is under the 50 resolution and refused, a
            // resolution of 0 accepts it, and 60 m east exceeds 50.
            Assert.False(Calculations.TracklogResolutionNewPosition(Calculations.CalcPointDistCourse(start, 30, 90), 50));
            Assert.True(Calculations.TracklogResolutionNewPosition(Calculations.CalcPointDistCourse(start, 30, 90), 0));
            Assert.True(Calculations.TracklogResolutionNewPosition(Calculations.CalcPointDistCourse(start, 60, 90), 50));
            // Coordinate.Empty is not a valid position.
            Assert.False(Coordinate.IsCoordinateOk(Coordinate.Empty));
        }

        [Fact]
        public void PointToLineDistanceIsClampedToTheLineEnds()
        {
            var a = new Coordinate(50, 10);
            var b = new Coordinate(50, 10.01);
            // The line runs east along latitude 50. A point 0.001° north of its middle is about
            // 111 m away, its foot is at longitude 10.005 and clamp is 0.
            double d = Calculations.CalcDistancePointLine(a, b, new Coordinate(50.001, 10.005), out int clamp, out var foot);
            Assert.Equal(0, clamp);
            Assert.InRange(d, 110, 112);
            Assert.Equal(10.005, foot.Longitude, 6);

            // A point beyond b is clamped: clamp becomes 1 and the foot is b itself.
            Calculations.CalcDistancePointLine(a, b, new Coordinate(50, 10.02), out clamp, out foot);
            Assert.Equal(1, clamp);
            Assert.Equal(b, foot);
        }

        [Fact]
        public void DouglasPeuckerKeepsTheCornersOfAZigZag()
        {
            var seg = new Segment();
            // corners at 0, 4, 8, 12 with points on the straight lines between them
            for (int i = 0; i <= 12; i++)
            {
                // i % 8 climbs 0.01° per step for i 0–4, falls for 5–8 and climbs again for 9–12.
                // The corners sit at longitudes 0, 0.04, 0.08 and 0.12, and every other point lies
                // on a straight leg that a 0.001 tolerance drops.
                int leg = i % 8;
                double lat = leg <= 4 ? leg * 0.01 : (8 - leg) * 0.01;
                seg.Add(new Trackpoint { Lat = lat, Lon = i * 0.01 });
            }
            var reduced = seg.Reduced(0.001);
            Assert.Equal(new List<double> { 0.0, 0.04, 0.08, 0.12 }, reduced.ConvertAll(p => System.Math.Round(p.Lon, 2)));
        }

        [Fact]
        public void GooglePolylineIsDecodedAndEncoded()
        {
            // Decoding is checked against known points to 5 decimals, and encoding those points
            // again must give back exactly the same text.
            const string poly = "_p~iF~ps|U_ulLnnqC_mqNvxq`@";
            var seg = GooglePoly.DecodePolyline(poly);
            Assert.Equal(3, seg.Count);
            Assert.Equal(38.5, seg[0].Lat, 5);
            Assert.Equal(-120.2, seg[0].Lon, 5);
            Assert.Equal(40.7, seg[1].Lat, 5);
            Assert.Equal(-120.95, seg[1].Lon, 5);
            Assert.Equal(43.252, seg[2].Lat, 5);
            Assert.Equal(-126.453, seg[2].Lon, 5);
            Assert.Equal(poly, GooglePoly.EncodeSegment(seg));
        }

        [Fact]
        public void RoutePathIsStoredAndMatchedToItsManeuvers()
        {
            var path = new Segment();
            for (int i = 0; i < 5; i++)
                path.Add(new Trackpoint { Lat = 50, Lon = 10 + i * 0.01 });
            // The segment must survive a round trip through ToBlob and the Segment constructor.
            var stored = new Segment(path.ToBlob());
            Assert.Equal(5, stored.Count);
            Assert.Equal(10.04, stored[4].Lon, 6);

            // 0.01° of longitude at latitude 50 is about 715.6 m, so four steps give about 2862 m,
            // heading 90° east.
            stored.RecalcDistanceCourse();
            Assert.InRange(stored[4].TotalMeters, 2850, 2870);
            Assert.Equal(90, stored[0].Course, 0);

            var maneuvers = new List<RouteWaypoint>
            {
                new RouteWaypoint { Lat = 50, Lon = 10, TotalMeters = 0, TotalSeconds = 0 },
                new RouteWaypoint { Lat = 50, Lon = 10.02, TotalMeters = stored[2].TotalMeters, TotalSeconds = 100 },
                new RouteWaypoint { Lat = 50, Lon = 10.04, TotalMeters = stored[4].TotalMeters, TotalSeconds = 300 },
            };
            // Times are spread by distance between maneuvers. Point 1 is halfway to the maneuver
            // at 100 s, giving 50 s; point 3 is halfway from 100 s to 300 s, giving 200 s.
            stored.RecalcTimes(maneuvers);
            Assert.Equal(50, stored[1].TotalSeconds, 3);
            Assert.Equal(200, stored[3].TotalSeconds, 3);

            stored.RecalcTrpIdx2RwpIdx(maneuvers);
            // Each path point maps to the maneuver ahead of it: points 1 and 2 give maneuver 1,
            // and points 3 and 4 give maneuver 2.
            Assert.Equal(new List<int> { 0, 1, 1, 2, 2 }, new List<int> { 0, 1, 2, 3, 4 }.ConvertAll(i => stored.GetNextRwpIdx(i)));
        }

        [Fact]
        public void AreasJoinContainAndSplitIntoTiles()
        {
            // 1000 m around Berlin gives a box about 2000 m wide. 0.005° north (about 556 m) is
            // inside and 0.02° (about 2.2 km) is outside.
            var area = new LocationArea(Berlin, 1000);
            Assert.True(area.IsPointIn(new Coordinate(52.525, 13.41)));
            Assert.False(area.IsPointIn(new Coordinate(52.54, 13.405)));
            Assert.InRange(area.WidthInMeter, 1990, 2010);

            // An empty area grows to cover Munich and the Berlin box, taking the box's north edge
            // and Munich's longitude as its west edge.
            var joined = new LocationArea();
            joined.Join(Munich);
            joined.Join(area);
            Assert.Equal(area.North, joined.North);
            Assert.Equal(Munich.Longitude, joined.West);
            Assert.True(joined.IsIntersecting(area));

            // 49.5–50.5 N and 10.5–11.5 E each cross a whole-degree line, so 1° tiles give a 2×2
            // grid of four tiles; the last is named N51E11_1.
            var tiles = new LocationArea(50.5, 10.5, 49.5, 11.5).GetTilesAtSize(1);
            Assert.Equal(4, tiles.Count);
            Assert.Equal("N51E11_1", tiles[3].ToStringNWSize);
        }

        [Fact]
        public void MercatorCalibrationOfTheLayersMatchesWebMercator()
        {
            // Spherical mercator on radius 6378137. 20037508.342789244 is π·6378137, half the
            // projected world width.
            var calibration = new CalibrationInfo { CalMode = CalMode.ScaleFactor1, ProjParams = "+proj=merc +a=6378137 +b=6378137" };
            calibration.CalibrationPoints = CalibrationInfo.Create4(WebMercator.World, (int)WebMercator.WorldProjected.Width, (int)WebMercator.WorldProjected.Height);
            calibration.CalPointsAreLatLon = true;
            var proj = new Proj4(calibration, 20037508.342789244);

            // The world's north-west corner maps to x = 0, y = 0, and Munich matches WebMercator
            // to 3 decimals.
            proj.LatLon2XY(WebMercator.World.North, -180, out double x, out double y);
            Assert.Equal(0, x, 3);
            Assert.Equal(0, y, 3);
            proj.LatLon2XY(Munich.Latitude, Munich.Longitude, out x, out y);
            new WebMercator().LatLon2XY(Munich.Latitude, Munich.Longitude, out double wx, out double wy);
            Assert.Equal(wx, x, 3);
            Assert.Equal(wy, y, 3);

            // projected areas have North above (smaller y than) South
            var projected = Tools.ProjectedArea(proj, new LocationArea(Berlin, 1000));
            Assert.True(projected.North < projected.South);
            // Munich's projected point lies outside the projected Berlin box.
            Assert.True(projected.IsPointIn(y - 1, x, 0) == false);
        }

        [Fact]
        public void OverlappingLabelsAndNearbyEqualIconsAreSkipped()
        {
            // Forty 20×10 boxes placed 30 apart leave gaps of 10, so none overlaps. A box at 305,3
            // then overlaps the one at 300,0.
            var tree = new RTreeOverlap();
            for (int i = 0; i < 40; i++)
                Assert.False(tree.IsOverlapping(i * 30, 0, 20, 10, ""));
            Assert.True(tree.IsOverlapping(305, 3, 20, 10, ""));
            // In this mode a box at 330,40 touches no earlier box yet is refused next to the
            // "fuel" one placed at 300,20, while "parking" at the same spot is accepted.
            Assert.False(tree.IsOverlapping(300, 20, 20, 10, "fuel", RTreeOverlap.eCheckMode.constanc2000));
            Assert.True(tree.IsOverlapping(330, 40, 10, 10, "fuel", RTreeOverlap.eCheckMode.constanc2000));
            Assert.False(tree.IsOverlapping(330, 40, 10, 10, "parking", RTreeOverlap.eCheckMode.constanc2000));
        }
    }
}
