using LanraVia.Geo;
using LanraVia.Packages;
using LanraVia.Db;
using LanraVia.Portal;
using LanraVia.Portal.Weather;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LanraVia.Tests
{
    /// <summary>
    /// The online jobs of the app against the web services stand-in: searches and package servers.
    /// </summary>
    [Collection("WebServices")]
    public class OnlineServicesTests
    {
        /// <summary>
        /// Filled by Progress; the shop test reads it after GetFiles has ended to find the error
        /// report.
        /// </summary>
        readonly List<string> _messages = new List<string>();

        /// <summary>
        /// Records each report as "Status: message" (for example "Error: ..."), so a test can check
        /// the status with StartsWith.
        /// </summary>
        bool Progress(string message, eReportStatus status, int percent = 0)
        {
            lock (_messages)
                _messages.Add(status + ": " + message);
            return true;
        }

        /// <summary>
        /// Sorted alphabetically, so the assertions compare sets of names and not the order the
        /// service returned them in.
        /// </summary>
        static List<string> Names(SearchResults result) => result.Marks.Select(m => m.Mark.Name).OrderBy(n => n).ToList();

        [Fact]
        public async Task AddressSearchAroundCursor_FindsThePlacesNearIt()
        {
            var frankfurt = new Coordinate(50.11, 8.68);
            var result = await SearchTools.SeachAddressOnline("am Main", eSearchRegion.RadiusAroundMapCursor, 30000, frankfurt, frankfurt);

            // Passing ErrorMessage as the assertion's message shows the service's error text when
            // the search fails.
            Assert.False(result.HasError, result.ErrorMessage);
            Assert.Equal(new[] { "Frankfurt am Main", "Offenbach am Main" }, Names(result));
        }

        [Fact]
        public async Task PoiSearchOfACategory_FindsOnlyThosePoisWithinTheRadius()
        {
            var berlin = new Coordinate(52.52, 13.405);
            var result = await SearchTools.SeachPortalOnline(null, eSearchRegion.Everywhere, 3000, berlin, berlin, null, "Petrol", eSearchWhere.OsmOverpass);

            Assert.False(result.HasError, result.ErrorMessage);
            Assert.Equal(new[] { "Aral Holzmarktstraße", "Shell Invalidenstraße" }, Names(result));

            var frankfurt = new Coordinate(50.11, 8.68);
            var diy = await SearchTools.SeachPortalOnline(null, eSearchRegion.Everywhere, 5000, frankfurt, frankfurt, null, "301", eSearchWhere.OsmOverpass);
            Assert.Equal(new[] { "Hornbach Frankfurt" }, Names(diy));
        }

        [Fact]
        public async Task WeatherForecastForAnHour_GivesTheOneEntryNearestIt_WithTheTextsAsked()
        {
            var frankfurt = new Coordinate(50.11, 8.68);
            var rain = await OpenWeather.Instance().Search(new SearchJob(eSearchWhere.LocationMap) { Center = frankfurt, Tag = new Parameter { Hour = 9, What = eWhatWeather.TextRain } });
            var entry = (Waypoint)Assert.Single(rain.Marks).Mark;
            // Hour 9 asks for the forecast about nine hours ahead; the window of 6.5 to 10.5 hours
            // from now accepts the single entry nearest that hour.
            Assert.InRange(entry.Datetime, DateTime.UtcNow.AddHours(6.5), DateTime.UtcNow.AddHours(10.5));

            var wind = await OpenWeather.Instance().Search(new SearchJob(eSearchWhere.LocationMap) { Center = frankfurt, Tag = new Parameter { Hour = 9, What = eWhatWeather.TextWind } });
            Assert.Contains("km/h", Assert.Single(wind.Marks).Mark.Name);
        }

        [Fact]
        public async Task PackageServerList_ParsesAndListsThePackagesOfAServer()
        {
            var qvfiles = new QvFiles();
            var servers = await qvfiles.GetServers(Progress, QvFiles.DefaultServerListMobile);
            var europe = servers.Single(s => s.Name == "QV Europe");
            var files = await qvfiles.GetFiles(europe, Progress);

            Assert.Equal(QvFiles.Server.Types.Normal, europe.Type);
            var testland = files.Files.Single(f => f.Name == "Testland");
            Assert.Equal("TESTLAND01", testland.ModuleID);
            Assert.EndsWith("/testland.qmp", testland.Url);
        }

        [Fact]
        public async Task ShopServer_RefusesTheLogin_GetFilesReportsAnError()
        {
            var shop = new QvFiles.Server { Name = "Shop", Type = QvFiles.Server.Types.MyZallaViaMaps, Url = "https://mapshop.example/rest?apikey=K&email=a@b.c&password=x" };

            // A refused login makes GetFiles return null and report through Progress with an Error
            // status.
            Assert.Null(await new QvFiles().GetFiles(shop, Progress));
            Assert.Contains(_messages, m => m.StartsWith("Error"));
        }
    }
}
