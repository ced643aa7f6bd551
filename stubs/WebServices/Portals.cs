// Stands in for the online services the app calls: search portals (Nominatim, Google, GeoNames, Overpass, Wikidata, GPSies, easyROUTES, what3words).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WebServices
{
    /// <summary>
    /// Answers requests the app would send to online search, geocoding, timezone, map-query and
    /// track services. Handle matches the host and path, and each handler builds its reply only
    /// from the shipped Data places and POIs. An unknown host or path gives null. No API key,
    /// username or other credential in the request is checked, unlike Google, GeoNames and
    /// what3words, which refuse requests without one.
    /// </summary>
    internal static class Portals
    {
        public static Reply Handle(Request r)
        {
            if (r.HostIs("nominatim.openstreetmap.org"))
                return r.Path == "/search" ? NominatimSearch(r) : r.Path == "/reverse" ? NominatimReverse(r) : null;
            if (r.HostIs("maps.google.com", "maps.googleapis.com"))
                return r.Path == "/maps/api/geocode/json" ? GoogleGeocode(r) : r.Path == "/maps/api/place/nearbysearch/json" ? GooglePlaces(r) : null;
            if (r.HostIs("maps.gstatic.com") && r.Path.EndsWith(".png"))
                return Reply.Bytes(Png.Blank(24, 24, 0x4285F4), "image/png");
            if (r.HostIs("api.geonames.org"))
                return r.Path == "/search" ? GeoNamesSearch(r) : r.Path == "/timezoneJSON" ? GeoNamesTimezone(r) : null;
            if (r.HostIs("lz4.overpass-api.de", "overpass-api.de") && r.Path == "/api/interpreter")
                return Overpass(r["data"] ?? "");
            if (r.HostIs("query.wikidata.org") && r.Path == "/sparql")
                return Wikidata(r["query"] ?? "");
            if (r.HostIs("www.gpsies.com"))
                return r.Path == "/api.do" ? GpsiesSearch(r) : r.Path == "/download.do" ? GpsiesDownload(r["fileId"]) : null;
            if (r.HostIs("www.tourenfahrer.de") && r.Path.StartsWith("/easyroutes/api/tours"))
                return EasyRoutes(r);
            if (r.HostIs("api.what3words.com") && r.Path == "/v3/convert-to-coordinates")
                return What3Words(r["words"] ?? "");
            return null;
        }

        /// <summary>
        /// Places whose name is in the phrase or holds it, e.g. "Alexanderplatz 1, Berlin" finds
        /// Alexanderplatz and Berlin.
        /// </summary>
        static IEnumerable<Place> FindPlaces(string phrase)
        {
            phrase = (phrase ?? "").Trim();
            return Data.Places.Where(p => phrase.Length > 0 && (Data.Matches(p.name, phrase) || phrase.IndexOf(p.name, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        static bool InBox(double lat, double lon, double s, double w, double n, double e) => lat >= s && lat <= n && lon >= w && lon <= e;

        #region Nominatim
        static Reply NominatimSearch(Request r)
        {
            var hits = FindPlaces(r["q"]).Select(p => (p.name, p.lat, p.lon, p.country, p.type))
                .Concat(Data.Pois.Where(p => Data.Matches(p.name, r["q"]) && r["q"]?.Trim().Length > 0)
                    .Select(p => (p.name, p.lat, p.lon, Data.Nearest(p.lat, p.lon).country, p.tags.Values.First())));
            // Each result carries only lat, lon, display_name and type, while real Nominatim
            // results also carry fields such as place_id, osm_type and boundingbox.
            var box = Geo.Numbers(r["viewbox"]);
            if (r["bounded"] == "1" && box.Length == 4)
                hits = hits.Where(h => InBox(h.lat, h.lon, Math.Min(box[1], box[3]), Math.Min(box[0], box[2]), Math.Max(box[1], box[3]), Math.Max(box[0], box[2])));
            var limit = (int)r.Num("limit", 10);
            return Reply.Json(hits.Take(limit).Select(h => new Dictionary<string, string>
            {
                ["lat"] = Geo.F(h.lat, "0.0000000"), ["lon"] = Geo.F(h.lon, "0.0000000"),
                ["display_name"] = h.name + ", " + Data.CountryName(h.country), ["type"] = h.Item5,
            }));
        }

        static Reply NominatimReverse(Request r)
        {
            double lat = r.Num("lat"), lon = r.Num("lon");
            var place = double.IsNaN(lat + lon) ? null : Data.Nearest(lat, lon);
            if (place == null || Geo.Distance(lat, lon, place.lat, place.lon) > 50000)
                return Reply.Json(new { error = "Unable to geocode" });
            var poi = Data.Pois.OrderBy(p => Geo.Distance(lat, lon, p.lat, p.lon)).First();
            var name = place.name + ", " + Data.CountryName(place.country);
            if (Geo.Distance(lat, lon, poi.lat, poi.lon) < 500)
                name = poi.name + ", " + name;
            return Reply.Json(new Dictionary<string, string> { ["lat"] = Geo.F(lat), ["lon"] = Geo.F(lon), ["display_name"] = name, ["type"] = "house" });
        }
        #endregion

        #region Google
        static readonly Dictionary<string, string> GoogleTypes = new Dictionary<string, string>
        {
            ["hotel"] = "lodging", ["guest_house"] = "lodging", ["hostel"] = "lodging", ["motel"] = "lodging", ["camp_site"] = "campground",
            ["fuel"] = "gas_station", ["restaurant"] = "restaurant", ["hospital"] = "hospital", ["pharmacy"] = "pharmacy",
            ["parking"] = "parking", ["supermarket"] = "supermarket", ["city"] = "locality", ["town"] = "locality",
        };

        static string GoogleType(string osmvalue) => GoogleTypes.TryGetValue(osmvalue ?? "", out var t) ? t : "point_of_interest";

        static object GoogleResult(string name, double lat, double lon, string address, string type, bool place)
        {
            var icon = "https://maps.gstatic.com/mapfiles/place_api/icons/v1/png_71/" + type + "-71.png";
            return new
            {
                formatted_address = address,
                name = place ? name : null,
                vicinity = place ? address : null,
                rating = place ? 3 + Math.Abs(name.GetHashCode() % 20) / 10.0 : 0,
                types = new[] { type, place ? "establishment" : "political" },
                icon = place ? icon : null,
                geometry = new { location = new { lat, lng = lon } },
                address_components = new[]
                {
                    new { long_name = place ? name : name, types = new[] { place ? "establishment" : "locality" } },
                    new { long_name = Data.CountryName(Data.Nearest(lat, lon).country), types = new[] { "country" } },
                },
            };
        }

        static Reply GoogleReply(List<object> results) => Reply.Json(new { status = results.Count > 0 ? "OK" : "ZERO_RESULTS", results });

        static Reply GoogleGeocode(Request r)
        {
            if (string.IsNullOrWhiteSpace(r["address"]))
                return Reply.Json(new { status = "INVALID_REQUEST", error_message = "Missing address", results = new object[0] });
            var hits = FindPlaces(r["address"]);
            var b = Geo.Numbers(r["bounds"]);
            // These bounds drop every place outside the box, while Google's geocoding uses bounds
            // only to bias results, not to restrict them.
            if (b.Length == 4)
                hits = hits.Where(p => InBox(p.lat, p.lon, b[0], b[1], b[2], b[3]));
            return GoogleReply(hits.Select(p => GoogleResult(p.name, p.lat, p.lon, p.name + ", " + Data.CountryName(p.country), GoogleType(p.type), false)).ToList());
        }

        static Reply GooglePlaces(Request r)
        {
            var loc = Geo.Numbers(r["location"]);
            var radius = r.Num("radius", 0);
            if (loc.Length != 2 || radius <= 0)
                return Reply.Json(new { status = "INVALID_REQUEST", error_message = "location and radius needed", results = new object[0] });
            var type = r["type"];
            var hits = Data.Pois.Where(p => Geo.Distance(loc[0], loc[1], p.lat, p.lon) <= radius && Data.Matches(p.name, r["keyword"])
                && (type == null || p.tags.Values.Any(v => GoogleType(v) == type)));
            // All hits come back in one reply with no next_page_token, while Google's nearby
            // search gives at most 20 results per page.
            return GoogleReply(hits.Select(p =>
            {
                var place = Data.Nearest(p.lat, p.lon);
                return GoogleResult(p.name, p.lat, p.lon, place.name, GoogleType(p.tags.Values.First()), true);
            }).ToList());
        }
        #endregion

        #region GeoNames
        static Reply GeoNamesSearch(Request r)
        {
            IEnumerable<Place> hits = Data.Places;
            if (r["name_startsWith"] != null)
                hits = hits.Where(p => Data.Matches(p.name, r["name_startsWith"], true));
            else if (r["fuzzy"] != null)
                hits = hits.Where(p => Fuzzy(p.name, r["name"]) >= r.Num("fuzzy", 1));
            else
                hits = hits.Where(p => Data.Matches(p.name, r["name"] ?? r["q"]));
            if (r["country"] != null)
                hits = hits.Where(p => p.country.Equals(r["country"], StringComparison.OrdinalIgnoreCase));
            if (r["north"] != null)
                hits = hits.Where(p => InBox(p.lat, p.lon, r.Num("south"), r.Num("west"), r.Num("north"), r.Num("east")));
            var list = hits.Take((int)r.Num("maxRows", 100)).ToList();
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\n<geonames style=\"FULL\">");
            // totalResultsCount here is the number returned after the maxRows cut, while GeoNames
            // reports the total of all matches.
            sb.Append($"<totalResultsCount>{list.Count}</totalResultsCount>");
            foreach (var p in list)
            {
                bool city = p.type == "city" || p.type == "town";
                sb.Append($"<geoname><toponymName>{Geo.Esc(p.name)}</toponymName><name>{Geo.Esc(p.name)}</name><lat>{Geo.F(p.lat)}</lat><lng>{Geo.F(p.lon)}</lng>")
                  .Append($"<geonameId>{9000000 + Data.Places.IndexOf(p)}</geonameId><countryCode>{p.country}</countryCode><countryName>{Data.CountryName(p.country)}</countryName>")
                  .Append(city ? "<fcl>P</fcl><fcode>PPL</fcode><fclName>city, village,...</fclName><fcodeName>populated place</fcodeName>"
                               : "<fcl>S</fcl><fcode>BLDG</fcode><fclName>spot, building, farm</fclName><fcodeName>" + p.type + "</fcodeName>")
                  .Append($"<population>{p.population}</population>")
                  .Append($"<alternateName lang=\"link\">https://en.wikipedia.org/wiki/{Uri.EscapeDataString(p.name.Replace(' ', '_'))}</alternateName></geoname>");
            }
            return Reply.Xml(sb.Append("</geonames>").ToString());
        }

        /// <summary>
        /// Similarity 0..1 from the edit distance, as GeoNames' fuzzy parameter.
        /// </summary>
        static double Fuzzy(string a, string b)
        {
            a = a.ToLowerInvariant(); b = (b ?? "").Trim().ToLowerInvariant();
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return 1 - (double)d[a.Length, b.Length] / Math.Max(1, Math.Max(a.Length, b.Length));
        }

        static readonly Dictionary<string, string> Zones = new Dictionary<string, string>
        {
            ["DE"] = "Europe/Berlin", ["AT"] = "Europe/Vienna", ["CH"] = "Europe/Zurich", ["FR"] = "Europe/Paris", ["NL"] = "Europe/Amsterdam",
            ["CZ"] = "Europe/Prague", ["IT"] = "Europe/Rome", ["ES"] = "Europe/Madrid", ["GB"] = "Europe/London",
        };

        static Reply GeoNamesTimezone(Request r)
        {
            double lat = r.Num("lat"), lng = r.Num("lng");
            if (double.IsNaN(lat + lng))
                return Reply.Json(new { status = new { message = "invalid lat/lng", value = 14 } });
            var place = Data.Nearest(lat, lng);
            bool known = Geo.Distance(lat, lng, place.lat, place.lon) < 300000;
            // Offsets are simplified: 1 hour near a known place, or 0 in GB, with one more hour in
            // European summer time, and otherwise the longitude divided by 15 and rounded.
            // GeoNames gives real zone data for any point instead.
            double raw = known && place.country != "GB" ? 1 : known ? 0 : Math.Round(lng / 15);
            var now = DateTime.UtcNow;
            double dst = known && Weather.IsEuropeanSummerTime(now) ? raw + 1 : raw;
            var (rise, set) = Weather.SunTimes(lat, lng, now.Date);
            string Local(DateTime t) => t.AddHours(dst).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            return Reply.Json(new
            {
                time = Local(now), rawOffset = raw, gmtOffset = raw, dstOffset = raw + (known ? 1 : 0),
                timezoneId = known ? Zones[place.country] : "Etc/GMT" + (raw <= 0 ? "+" : "-") + Math.Abs(raw),
                countryCode = known ? place.country : "", countryName = known ? Data.CountryName(place.country) : "",
                sunrise = Local(rise), sunset = Local(set), lat, lng,
            });
        }
        #endregion

        #region Overpass
        static readonly Regex Statement = new Regex(@"(node|way|relation)((?:\[[^\]]*\])*)\(([^)]*)\);");
        static readonly Regex Filter = new Regex(@"\[([^\]]*)\]");

        /// <summary>
        /// Answers "(stmt;stmt;...);out center [N];" with the shipped places and POIs as nodes;
        /// a highway query gets the street nearest to the point.
        /// </summary>
        static Reply Overpass(string data)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\" generator=\"WebServices stand-in\">");
            var m = Regex.Match(data, @"out center(?: tags)?(?: (\d+))?;");
            int max = m.Success && m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : int.MaxValue;
            var nodes = Data.Pois.Select(p => (p.name, p.lat, p.lon, p.tags, id: 100 + Data.Pois.IndexOf(p)))
                .Concat(Data.Places.Select(p => (p.name, p.lat, p.lon, tags: new Dictionary<string, string> { ["place"] = p.type, ["wikidata"] = p.wikidata }
                    .Where(t => t.Value != null).ToDictionary(t => t.Key, t => t.Value), id: 10 + Data.Places.IndexOf(p)))).ToList();
            int count = 0;
            // Only node statements are matched against the shipped data, and a way query with a
            // highway filter and an around area gives one made-up street. Real Overpass evaluates
            // the whole query language against OpenStreetMap data.
            foreach (Match s in Statement.Matches(data))
            {
                var filters = Filter.Matches(s.Groups[2].Value).Cast<Match>().Select(f => f.Groups[1].Value).ToList();
                var area = Geo.Numbers(s.Groups[3].Value.Replace("around:", ""));
                Func<double, double, bool> inarea = area.Length == 3 ? (la, lo) => Geo.Distance(area[1], area[2], la, lo) <= area[0]
                    : area.Length == 4 ? (la, lo) => InBox(la, lo, area[0], area[1], area[2], area[3]) : (Func<double, double, bool>)((la, lo) => false);
                if (s.Groups[1].Value == "way" && filters.Contains("highway") && area.Length == 3)
                {
                    var near = Data.Nearest(area[1], area[2]);
                    sb.Append($"<way id=\"{Math.Abs((int)(area[1] * 1000) * 7919 + (int)(area[2] * 1000))}\"><center lat=\"{Geo.F(area[1] + 0.0001)}\" lon=\"{Geo.F(area[2])}\"/>")
                      .Append($"<tag k=\"highway\" v=\"residential\"/><tag k=\"name\" v=\"Hauptstraße\"/><tag k=\"addr:city\" v=\"{Geo.Esc(near.name)}\"/><tag k=\"surface\" v=\"asphalt\"/></way>");
                    continue;
                }
                if (s.Groups[1].Value != "node")
                    continue;
                foreach (var n in nodes.Where(n => inarea(n.lat, n.lon) && filters.All(f => OsmFilter(f, n.name, n.tags))))
                {
                    if (count++ >= max)
                        break;
                    sb.Append($"<node id=\"{n.id}\" lat=\"{Geo.F(n.lat, "0.0000000")}\" lon=\"{Geo.F(n.lon, "0.0000000")}\"><tag k=\"name\" v=\"{Geo.Esc(n.name)}\"/>");
                    foreach (var t in n.tags)
                        sb.Append($"<tag k=\"{Geo.Esc(t.Key)}\" v=\"{Geo.Esc(t.Value)}\"/>");
                    sb.Append("</node>");
                }
            }
            return Reply.Xml(sb.Append("</osm>").ToString());
        }

        /// <summary>
        /// One Overpass tag filter: k, "k", k=v, k='v', k~'re'[,i], ~'kre'~'vre'[,i].
        /// </summary>
        static bool OsmFilter(string f, string name, Dictionary<string, string> tags)
        {
            var all = new Dictionary<string, string>(tags) { ["name"] = name };
            bool ci = f.EndsWith(",i");
            if (ci) f = f.Substring(0, f.Length - 2);
            string U(string s) => s.Trim().Trim('\'', '"');
            var opts = ci ? RegexOptions.IgnoreCase : RegexOptions.None;
            if (f.StartsWith("~"))
            {
                var parts = f.Substring(1).Split('~');
                return parts.Length == 2 && all.Any(t => Regex.IsMatch(t.Key, U(parts[0]), opts) && Regex.IsMatch(t.Value, U(parts[1]), opts));
            }
            int i = f.IndexOfAny(new[] { '=', '~' });
            if (i < 0)
            {
                var key = U(f);
                int eq = key.IndexOf('=');
                return eq < 0 ? all.ContainsKey(key) : all.TryGetValue(key.Substring(0, eq), out var v0) && v0 == key.Substring(eq + 1);
            }
            if (!all.TryGetValue(U(f.Substring(0, i)), out var v))
                return false;
            return f[i] == '=' ? v == U(f.Substring(i + 1)) : Regex.IsMatch(v, U(f.Substring(i + 1)), opts);
        }
        #endregion

        #region Wikidata
        static Reply Wikidata(string query)
        {
            // Only the two box corners, LIMIT and the label filter are read from the query, while
            // the real endpoint runs the whole SPARQL query.
            var corners = Regex.Matches(query, @"Point\(([-\d.]+) ([-\d.]+)\)").Cast<Match>().Select(m => Geo.Numbers(m.Groups[1].Value + " " + m.Groups[2].Value)).ToList();
            if (corners.Count < 2)
                return Reply.Text("java.util.concurrent.ExecutionException: query without a box", 400);
            double w = Math.Min(corners[0][0], corners[1][0]), e = Math.Max(corners[0][0], corners[1][0]);
            double s = Math.Min(corners[0][1], corners[1][1]), n = Math.Max(corners[0][1], corners[1][1]);
            var lm = Regex.Match(query, @"LIMIT (\d+)");
            // FILTER CONTAINS(lcase(?placeLabel), '...'): the text with \' and \\ escaped
            var fm = Regex.Match(query, @"FILTER CONTAINS\(lcase\(\?placeLabel\), '((?:\\.|[^\\'])*)'\)");
            var label = Regex.Replace(fm.Groups[1].Value, @"\\(.)", "$1");
            var items = Data.Places.Where(p => p.wikidata != null).Select(p => (p.name, p.lat, p.lon, id: p.wikidata, desc: p.type + " in " + Data.CountryName(p.country)))
                .Concat(Data.Pois.Where(p => p.Tag("wikidata") != null).Select(p => (p.name, p.lat, p.lon, id: p.Tag("wikidata"), desc: p.tags.Values.First())))
                .Where(i => InBox(i.lat, i.lon, s, w, n, e) && i.name.ToLowerInvariant().Contains(label)).Take(lm.Success ? int.Parse(lm.Groups[1].Value) : 1000);
            return Reply.Json(new
            {
                head = new { vars = new[] { "place", "location", "article", "placeLabel", "placeDescription" } },
                results = new
                {
                    bindings = items.Select(i => new Dictionary<string, object>
                    {
                        ["place"] = new { type = "uri", value = "http://www.wikidata.org/entity/" + i.id },
                        ["location"] = new { type = "literal", value = $"Point({Geo.F(i.lon)} {Geo.F(i.lat)})" },
                        ["article"] = new { type = "uri", value = "https://de.wikipedia.org/wiki/" + Uri.EscapeDataString(i.name.Replace(' ', '_')) },
                        ["placeLabel"] = new { type = "literal", value = i.name },
                        ["placeDescription"] = new { type = "literal", value = i.desc },
                    }).ToList(),
                },
            });
        }
        #endregion

        #region Tracks (GPSies, easyROUTES): a round trip of 2 km radius around each place
        static List<(double lat, double lon, double alt)> RoundTrip(Place p, int count = 36)
            => Enumerable.Range(0, count + 1).Select(i => (p.lat + 0.018 * Math.Sin(i * 2 * Math.PI / count),
                p.lon + 0.018 / Math.Cos(p.lat * Math.PI / 180) * Math.Cos(i * 2 * Math.PI / count), 100 + 50 * Math.Sin(i * Math.PI / count))).ToList();

        static double Length(List<(double lat, double lon, double alt)> pts) => pts.Zip(pts.Skip(1), (a, b) => Geo.Distance(a.lat, a.lon, b.lat, b.lon)).Sum();

        static IEnumerable<Place> PlacesAround(Request r, string radiuskey, double factor)
        {
            double lat = r.Num("lat"), lon = r.Num("lon"), radius = r.Num(radiuskey, 0) * factor;
            return Data.Places.Where(p => double.IsNaN(lat + lon) || radius <= 0 || Geo.Distance(lat, lon, p.lat, p.lon) <= radius);
        }

        static Place PlaceOf(string id) => int.TryParse(id, out var i) && i >= 0 && i < Data.Places.Count ? Data.Places[i] : null;

        static Reply GpsiesSearch(Request r)
        {
            var kind = r["trackTypes"] ?? "trekking";
            var hits = PlacesAround(r, "perimeter", 1000).Select(p => (p, title: $"{kind} tour {p.name}")).Where(h => Data.Matches(h.title, r["searchText"])).Take((int)r.Num("limit", 50));
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gpsies><tracks>");
            foreach (var (p, title) in hits)
            {
                var pts = RoundTrip(p);
                var id = Data.Places.IndexOf(p);
                sb.Append($"<track><fileId>{id}</fileId><title>{Geo.Esc(title)}</title><description>Round trip around {Geo.Esc(p.name)}</description>")
                  .Append($"<downloadLink>http://www.gpsies.com/download.do?fileId={id}</downloadLink><externalLink/><trackLengthM>{Geo.F(Length(pts), "0.0")}</trackLengthM>")
                  .Append($"<countTrackpoints>{pts.Count}</countTrackpoints><startPointCountry>{p.country}</startPointCountry><endPointCountry>{p.country}</endPointCountry>")
                  .Append("<altitudeMinHeightM>100</altitudeMinHeightM><altitudeMaxHeightM>150</altitudeMaxHeightM><altitudeDifferenceM>50</altitudeDifferenceM>")
                  .Append("<totalAscentM>50</totalAscentM><totalDescentM>50</totalDescentM></track>");
            }
            return Reply.Xml(sb.Append("</tracks></gpsies>").ToString());
        }

        static Reply GpsiesDownload(string id)
        {
            var p = PlaceOf(id);
            return p == null ? Reply.NotFound("track " + id)
                : Reply.Text(string.Join("\n", RoundTrip(p).Select(t => $"{Geo.F(t.lat)},{Geo.F(t.lon)},{Geo.F(t.alt, "0")}")));
        }

        static Reply EasyRoutes(Request r)
        {
            var m = Regex.Match(r.Path, @"/tours/(\d+)\.gpx$");
            if (m.Success)
            {
                var p = PlaceOf(m.Groups[1].Value);
                if (p == null)
                    return Reply.NotFound("tour");
                var gpx = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gpx version=\"1.1\" creator=\"WebServices stand-in\" xmlns=\"http://www.topografix.com/GPX/1/1\">");
                gpx.Append($"<rte><name>Tour {Geo.Esc(p.name)}</name>");
                foreach (var t in RoundTrip(p, 12))
                    gpx.Append($"<rtept lat=\"{Geo.F(t.lat)}\" lon=\"{Geo.F(t.lon)}\"/>");
                return Reply.Text(gpx.Append("</rte></gpx>").ToString(), 200, "application/gpx+xml");
            }
            if (r.Path.TrimEnd('/') != "/easyroutes/api/tours")
                return null;
            var hits = PlacesAround(r, "radius", 1000).Where(p => Data.Matches("Tour " + p.name, r["q"])).Take((int)r.Num("limit", 50));
            return Reply.Json(hits.Select(p => new
            {
                title = "Tour " + p.name, description = "Motorcycle tour around " + p.name + (r["user"] != null ? " by " + r["user"] : ""),
                lengthKm = Math.Round(Length(RoundTrip(p, 12)) / 1000, 1), p.lat, p.lon,
                gpxUrl = $"https://www.tourenfahrer.de/easyroutes/api/tours/{Data.Places.IndexOf(p)}.gpx",
            }));
        }
        #endregion

        /// <summary>
        /// Three words give a fixed point: each word's hash moves it on a grid near the shipped places.
        /// </summary>
        static Reply What3Words(string words)
        {
            var parts = words.Trim().TrimStart('/').Split('.');
            if (parts.Length != 3 || parts.Any(p => !Regex.IsMatch(p, @"^\p{L}+$")))
                return Reply.Json(new { error = new { code = "BadWords", message = "words must be three words separated by dots" } });
            // The position comes from a hash of the words placed near a shipped place, not from
            // the what3words grid. The reply also lacks fields the real API gives, such as
            // country, square and map.
            int h = parts.Aggregate(17, (a, w) => a * 31 + w.Aggregate(0, (b, c) => b * 131 + c));
            var place = Data.Places[Math.Abs(h % Data.Places.Count)];
            double lat = Math.Round(place.lat + (h & 0xFF) / 25600.0, 6), lng = Math.Round(place.lon + ((h >> 8) & 0xFF) / 25600.0, 6);
            return Reply.Json(new { words, nearestPlace = place.name + ", " + Data.CountryName(place.country), coordinates = new { lat, lng } });
        }
    }
}
