/*
 * Collects traffic warnings near a route from the autobahn.de API. Search reads the route's
 * points, downloads the list of roads, then fetches the warnings of every road in parallel. A
 * warning is kept only if it lies inside the route's enlarged bounding box, is within
 * MaxDistanceMeter of a route point, and has not been seen before. Kept warnings become waypoints
 * named after their title.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Portal.Traffic
{
    /// <summary>
    /// Traffic warnings of the German autobahns (verkehr.autobahn.de) along a route: the
    /// SearchJob.Tag is the RouteEx, each warning within 500 m of its track becomes a waypoint
    /// whose Info is the message.
    /// </summary>
    public class Autobahn : IOnlinePortal
    {
        const string UrlApi = "https://verkehr.autobahn.de/o/autobahn/";
        const double MaxDistanceMeter = 500;

        public string Description => "Verkehrsmeldungen deutsche Autobahnen (autobahn.de)";
        public List<Category> Categories { get; } = new List<Category>();
        public List<Category> Categories2 => null;
        public string Label2 => string.Empty;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // Tag is copied first so every return path, error or not, carries it.
            var results = new SearchResults { Tag = thissearch.Tag };
            var route = thissearch.Tag as RouteEx;
            if (route == null)
            {
                results.ErrorMessage = AppResources.NoActiveRoute;
                return results;
            }
            var points = RoutePoints(route);
            // A route without points gives an empty, error-free result and no download at all.
            if (points.Count == 0)
                return results;

            var download = await HelperWeb.DownloadAsyncResult(UrlApi, HelperWeb.eWhat.text);
            if (!download.IsOk)
            {
                results.ErrorMessage = download.ErrorMessage;
                return results;
            }
            try
            {
                // A missing roads array is treated as no roads, so the loop below does nothing.
                var roads = HelperX.DeserialiseJsonString<RoadList>(download.ResultAsString)?.roads ?? new string[0];
                // One request per road, all sent at once; Task.WhenAll keeps input order, so
                // answers[i] belongs to roads[i].
                var answers = await Task.WhenAll(roads.Select(r => HelperWeb.DownloadAsyncResult(UrlApi + Uri.EscapeDataString(r.Trim()) + "/services/warning", HelperWeb.eWhat.text)));

                // The route's area grown by about 1 km sorts out most warnings cheaply.
                double south = points.Min(p => p.Latitude) - 0.01, north = points.Max(p => p.Latitude) + 0.01;
                // 0.01° of latitude is about 1.1 km; 0.015° of longitude is about the same at 50°
                // north, where one degree of longitude shrinks to roughly 72 km.
                double west = points.Min(p => p.Longitude) - 0.015, east = points.Max(p => p.Longitude) + 0.015;
                var seen = new HashSet<string>();
                for (int i = 0; i < roads.Length; i++)
                {
                    // A failed road answer is skipped without an error, so the result then lacks
                    // that road's warnings.
                    if (!answers[i].IsOk)
                        continue;
                    var warnings = HelperX.DeserialiseJsonString<WarningList>(answers[i].ResultAsString)?.warning;
                    if (warnings == null)
                        continue;
                    foreach (var w in warnings.Where(w => w.coordinate != null))
                    {
                        // Coordinates arrive as strings; the key "long" needs the @ prefix because
                        // it is a C# keyword.
                        var coo = new Coordinate(Units.StringToDouble(w.coordinate.lat), Units.StringToDouble(w.coordinate.@long));
                        if (coo.Latitude < south || coo.Latitude > north || coo.Longitude < west || coo.Longitude > east)
                            continue;
                        // A warning counts when at least one route point is within 500 m of it;
                        // this is the costly test, so it runs only after the box check.
                        if (!points.Any(p => Calculations.CalcDistanceMeter(p, coo) <= MaxDistanceMeter))
                            continue;
                        // Duplicates are dropped by identifier; without one the key is road name
                        // plus latitude plus longitude, since + binds tighter than ??.
                        if (!seen.Add(w.identifier ?? roads[i] + coo.Latitude + coo.Longitude))
                            continue;
                        // For road " A3 ", title "Stau" and no subtitle, Info becomes "A3: Stau".
                        var info = roads[i].Trim() + ": " + w.title + (string.IsNullOrEmpty(w.subtitle) ? "" : ", " + w.subtitle);
                        results.Marks.Add(new WaypointEx(new Waypoint
                        {
                            Name = w.title,
                            Info = info,
                            Lat = coo.Latitude,
                            Lon = coo.Longitude,
                            Source = "@autobahn.de",
                        }, null));
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure sets the error but keeps the marks already added.
                results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
            }
            return results;
        }

        /// <summary>
        /// The calculated track of the route, else its stations.
        /// </summary>
        static List<Coordinate> RoutePoints(RouteEx route)
        {
            var track = route.Track;
            // Track is flattened segment by segment, and points without a coordinate are dropped;
            // an empty or null track falls back to the route's stations, RWPs.
            if (track != null && track.Count > 0)
                return track.SelectMany(s => s).Select(p => p.Coordinate).Where(c => c != null).ToList();
            return route.RWPs.Select(r => new Coordinate(r.Lat, r.Lon)).ToList();
        }

        #region JSON of the answers, names match its keys

        class RoadList
        {
            public string[] roads { get; set; }
        }

        class WarningList
        {
            public Warning[] warning { get; set; }
        }

        class Warning
        {
            public string identifier { get; set; }
            public string title { get; set; }
            public string subtitle { get; set; }
            public LatLong coordinate { get; set; }
        }

        class LatLong
        {
            public string lat { get; set; }
            public string @long { get; set; }
        }

        #endregion
    }
}
