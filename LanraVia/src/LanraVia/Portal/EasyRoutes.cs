/*
 * Builds a query URL from a search job, downloads the portal's JSON answer and turns each tour
 * into a route stub with one waypoint at its start. Each stub is flagged so that its full data is
 * fetched from Source, the tour's GPX link. FullDataDownloaded then takes that GPX text, copies
 * the first route's points into the stub and clears the flag and source. Download and parse
 * failures are reported as text rather than as exceptions.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    /// <summary>
    /// Tours of the easyROUTES portal (tourenfahrer.de). A search gives the tours with only their
    /// start point; the full route (GPX at Mark.Source) is loaded by FullDataDownloaded.
    /// </summary>
    public class EasyRoutes : IOnlinePortal
    {
        const string UrlApi = "https://www.tourenfahrer.de/easyroutes/api/tours?";

        public string Description => "Online easyROUTES tours (tourenfahrer.de)";
        public List<Category> Categories { get; } = new List<Category> { new Category { Key = null, Label = "All" } };
        public List<Category> Categories2 => null;
        public string Label2 => string.Empty;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // UrlApi already ends in "?", so limit comes first and every further parameter is
            // appended with "&".
            var url = UrlApi + "limit=" + thissearch.MaxResults;
            // Latitude and longitude are formatted with five decimals in US format, and the radius
            // is given in whole kilometres; for example, 25000 m becomes "25".
            if (Coordinate.IsCoordinateOk(thissearch.Center))
                url += $"&lat={Units.FormatDouble5US(thissearch.Center.Latitude)}&lon={Units.FormatDouble5US(thissearch.Center.Longitude)}&radius={(thissearch.Radius_meter / 1000).ToString("0")}";
            // The phrase and the user id are escaped so that spaces or "&" cannot break the query.
            if (!string.IsNullOrEmpty(thissearch.Phrase))
                url += "&q=" + Uri.EscapeDataString(thissearch.Phrase);
            if (!string.IsNullOrEmpty(thissearch.UserId))
                url += "&user=" + Uri.EscapeDataString(thissearch.UserId);

            var download = await HelperWeb.DownloadAsyncResult(url, HelperWeb.eWhat.text);
            var results = new SearchResults();
            if (!download.IsOk)
                results.ErrorMessage = download.ErrorMessage;
            else
            {
                // Parsing sits in a try block so that malformed JSON becomes ErrorMessage instead
                // of an exception.
                try
                {
                    foreach (var tour in HelperX.DeserialiseJsonString<List<Tour>>(download.ResultAsString))
                    {
                        // The length is converted from km to metres for ToStringDist; for example,
                        // 12.5 km is passed as 12500.
                        var route = new Route
                        {
                            Name = tour.title,
                            Info = tour.description,
                            Summary = Units.ToStringDist(tour.lengthKm * 1000),
                            Source = tour.gpxUrl,
                            Flags = (int)eFlagUse.TrackFullDataFromSource,
                        };
                        var routeex = new RouteEx(route, null);
                        // The single waypoint is the tour's start, so the stub has a position
                        // before its GPX is loaded.
                        routeex.AddPoint(new RouteWaypoint { Name = tour.title, Lat = tour.lat, Lon = tour.lon });
                        results.Marks.Add(routeex);
                    }
                }
                catch (Exception ex)
                {
                    results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
                }
            }
            // The Tag is copied so that the caller can match this result to its job.
            results.Tag = thissearch.Tag;
            return results;
        }

        /// <summary>
        /// Puts the points of the first route in the GPX data into route. Returns null when done,
        /// else the error.
        /// </summary>
        public static async Task<string> FullDataDownloaded(RouteEx route, string data)
        {
            try
            {
                var gpx = new GpxManager();
                await gpx.Read(data);
                if (!string.IsNullOrEmpty(gpx.Error))
                    return gpx.Error;
                var tour = gpx.Marks?.OfType<RouteEx>().FirstOrDefault();
                // Only the first route in the GPX counts; a missing route or one with no points is
                // an error.
                if (tour == null || tour.CountPoints() == 0)
                    return "No route in the tour data";
                // The stub's start waypoint is removed first so that the route holds only the GPX
                // points.
                route.ClearPoints();
                foreach (var rwp in tour.RWPs)
                    route.AddPoint(rwp);
                // Clearing Flags and Source stops the route from being marked for download again,
                // and NeedRecalc asks for its legs to be recalculated.
                route.Mark.Flags = 0;
                route.Mark.Source = null;
                route.NeedRecalc = true;
                return null;
            }
            catch (Exception ex)
            {
                return HelperX.CreateExeptionMessage(ex);
            }
        }

        /// <summary>
        /// One tour of the JSON answer; names match its keys.
        /// </summary>
        class Tour
        {
            /// <summary>
            /// The property names are lower case so that they match the JSON keys.
            /// </summary>
            public string title { get; set; }
            public string description { get; set; }
            public double lengthKm { get; set; }
            public double lat { get; set; }
            public double lon { get; set; }
            public string gpxUrl { get; set; }
        }
    }
}
