// Stands in for the online services the app calls: routing (GraphHopper, Google, OSRM, Bing), live location sharing, licence server.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WebServices
{
    internal static class Navi
    {
        public static Reply Handle(Request r)
        {
            if (r.HostIs("graphhopper.com") && r.Path == "/api/1/route")
                return GraphHopper(r);
            if (r.HostIs("maps.googleapis.com", "maps.google.com") && r.Path == "/maps/api/directions/xml")
                return GoogleDirections(r);
            if (r.HostIs("router.project-osrm.org") && r.Path.StartsWith("/route/v1/"))
                return Osrm(r);
            if (r.HostIs("dev.virtualearth.net") && r.Path.StartsWith("/REST/v1/Routes/"))
                return Bing(r);
            if (r.HostIs("lanravia-live.azurewebsites.net") && r.Path.StartsWith("/api/locations"))
                return Live(r);
            // The licence and device server (GarviVel LicManager) refuses every request.
            if (r.HostIs("lic.navigator.example"))
                return Reply.Json(new { error = "licence refused", message = "No licence or device registration on this server" }, 403);
            return null;
        }

        #region Straight legs between the points
        /// <summary>
        /// Metres per second of a profile (car, bike, foot, ...).
        /// </summary>
        static double Speed(string profile)
        {
            profile = (profile ?? "car").ToLowerInvariant();
            return profile.StartsWith("foot") || profile.StartsWith("hike") || profile.StartsWith("walk") ? 5 / 3.6
                : profile.Contains("mtb") || profile.StartsWith("bike") || profile.StartsWith("bicycl") || profile.StartsWith("cycl") ? 18 / 3.6
                : profile.Contains("racingbike") ? 25 / 3.6 : profile.Contains("truck") ? 60 / 3.6 : profile.Contains("scooter") ? 40 / 3.6 : 80 / 3.6;
        }

        class Leg
        {
            public double[] From, To;
            public double Meters, Seconds, Heading;
        }

        /// <summary>
        /// Routes here are straight lines from point to point at one speed per profile, while real
        /// routers follow roads; e.g. 10 000 m by car at 80 km/h gives 450 s.
        /// </summary>
        static List<Leg> Legs(List<double[]> points, double speed)
            => points.Zip(points.Skip(1), (a, b) =>
            {
                var m = Geo.Distance(a[0], a[1], b[0], b[1]);
                return new Leg { From = a, To = b, Meters = Math.Round(m, 1), Seconds = Math.Round(m / speed), Heading = Math.Round(Geo.Bearing(a[0], a[1], b[0], b[1]), 1) };
            }).ToList();

        static readonly string[] Directions = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        static string Direction(double heading) => Directions[(int)Math.Round(heading / 45) % 8];

        /// <summary>
        /// Names come from the nearest shipped place rather than from streets.
        /// </summary>
        static string PlaceName(double[] p) => Data.Nearest(p[0], p[1]).name;

        /// <summary>
        /// Heights are a sine pattern between 50 and 150 m, not terrain data.
        /// </summary>
        static double Elevation(double lat, double lon) => Math.Round(100 + 50 * Math.Sin(lat * 10) * Math.Cos(lon * 10), 1);

        /// <summary>
        /// Google's polyline encoding; with elevation a third value per point in centimetres (as GraphHopper).
        /// </summary>
        static string Encode(IEnumerable<double[]> points, bool elevation)
        {
            var sb = new StringBuilder();
            long plat = 0, plon = 0, pele = 0;
            void Add(long v)
            {
                v = v < 0 ? ~(v << 1) : v << 1;
                for (; v >= 0x20; v >>= 5)
                    sb.Append((char)((0x20 | (v & 0x1f)) + 63));
                sb.Append((char)(v + 63));
            }
            foreach (var p in points)
            {
                long lat = (long)Math.Round(p[0] * 1e5), lon = (long)Math.Round(p[1] * 1e5);
                Add(lat - plat); Add(lon - plon); plat = lat; plon = lon;
                if (elevation)
                {
                    long ele = (long)Math.Round(Elevation(p[0], p[1]) * 100);
                    Add(ele - pele); pele = ele;
                }
            }
            return sb.ToString();
        }
        #endregion

        static Reply GraphHopperError(string message, int status) => Reply.Json(new { message, hints = new[] { new { message, details = "java.lang.IllegalArgumentException" } } }, status);

        /// <summary>
        /// GET with point=lat,lon (points_encoded, elevation, vehicle) or POST JSON with points [[lon,lat],...].
        /// </summary>
        static Reply GraphHopper(Request r)
        {
            // Any non-empty key passes here; the real GraphHopper API checks that the key is
            // valid.
            if (string.IsNullOrEmpty(r["key"]))
                return GraphHopperError("Wrong credentials. Register and get a valid API key at https://www.graphhopper.com/developers/", 401);
            List<double[]> points;
            bool encoded, elevation;
            string profile;
            if (r.Method == "POST")
            {
                JsonNode body;
                try { body = JsonNode.Parse(r.BodyText); }
                catch (JsonException ex) { return GraphHopperError("Invalid JSON: " + ex.Message, 400); }
                points = (body?["points"] as JsonArray ?? new JsonArray()).Select(p => new[] { (double)p[1], (double)p[0] }).ToList();
                encoded = (bool?)body?["points_encoded"] ?? true;
                elevation = (bool?)body?["elevation"] ?? false;
                profile = (string)body?["profile"] ?? (string)body?["vehicle"];
            }
            else
            {
                points = r.QueryList.Where(q => q.Key == "point").Select(q => Geo.Numbers(q.Value)).Where(p => p.Length == 2).ToList();
                encoded = r["points_encoded"] != "false";
                elevation = r["elevation"] == "true";
                profile = r["profile"] ?? r["vehicle"];
            }
            if (points.Count < 2)
                return GraphHopperError("At least 2 points have to be specified, but was:" + points.Count, 400);
            var legs = Legs(points, Speed(profile));
            var coords = points.Select(p => elevation ? new[] { p[1], p[0], Elevation(p[0], p[1]) } : new[] { p[1], p[0] }).ToList();
            // Each leg gives one straight-on instruction (sign 0), waypoints included, where real
            // GraphHopper gives turn signs and sign 5 at a waypoint; only the final arrival uses
            // sign 4.
            var instructions = legs.Select((l, i) => new
            {
                distance = l.Meters, heading = l.Heading, sign = 0, interval = new[] { i, i + 1 }, time = (long)(l.Seconds * 1000),
                text = i == 0 ? $"Head {Direction(l.Heading)} toward {PlaceName(l.To)}" : $"Waypoint {i} reached, continue {Direction(l.Heading)} toward {PlaceName(l.To)}",
                street_name = "",
            }).ToList();
            instructions.Add(new { distance = 0.0, heading = 0.0, sign = 4, interval = new[] { points.Count - 1, points.Count - 1 }, time = 0L, text = "Arrive at destination", street_name = "" });
            var ele = coords.Select(c => elevation ? c[2] : 0).ToList();
            // With straight legs the route points are the unsnapped input points, so points and
            // snapped_waypoints are the same.
            object pts = encoded ? Encode(points, elevation) : new { type = "LineString", coordinates = coords };
            var path = new
            {
                distance = legs.Sum(l => l.Meters), time = (long)(legs.Sum(l => l.Seconds) * 1000), weight = legs.Sum(l => l.Seconds),
                ascend = Math.Round(ele.Zip(ele.Skip(1), (a, b) => Math.Max(0, b - a)).Sum(), 1), descend = Math.Round(ele.Zip(ele.Skip(1), (a, b) => Math.Max(0, a - b)).Sum(), 1),
                bbox = new[] { points.Min(p => p[1]), points.Min(p => p[0]), points.Max(p => p[1]), points.Max(p => p[0]) },
                points_encoded = encoded, points = pts, snapped_waypoints = pts, instructions, transfers = 0, legs = new object[0],
                details = new { surface = new[] { new object[] { 0, points.Count - 1, "asphalt" } } },
            };
            return Reply.Json(new { hints = new { visited_nodesaverage = "0", visited_nodessum = "0" }, info = new { copyrights = new[] { "GraphHopper", "OpenStreetMap contributors" }, took = 1 }, paths = new[] { path } });
        }

        static Reply GoogleDirections(Request r)
        {
            var points = new List<double[]> { Geo.Numbers(r["origin"]) };
            // No API key is required here, unlike the real Directions API; an optimize:true entry
            // is dropped and the waypoints keep their order instead of being reordered.
            points.AddRange((r["waypoints"] ?? "").Split('|').Where(w => w.Length > 0 && !w.StartsWith("optimize:")).Select(Geo.Numbers));
            points.Add(Geo.Numbers(r["destination"]));
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<DirectionsResponse>");
            if (points.Any(p => p.Length != 2))
                return Reply.Xml(sb.Append("<status>NOT_FOUND</status></DirectionsResponse>").ToString());
            var legs = Legs(points, Speed(r["mode"] == "walking" ? "foot" : r["mode"] == "bicycling" ? "bike" : "car"));
            sb.Append($"<status>OK</status><route><summary>{Geo.Esc(PlaceName(points[0]))} - {Geo.Esc(PlaceName(points.Last()))}</summary>");
            string Loc(string tag, double[] p) => $"<{tag}><lat>{Geo.F(p[0])}</lat><lng>{Geo.F(p[1])}</lng></{tag}>";
            foreach (var l in legs)
            {
                sb.Append($"<leg><start_address>{Geo.Esc(PlaceName(l.From))}</start_address><end_address>{Geo.Esc(PlaceName(l.To))}</end_address>")
                  .Append(Loc("start_location", l.From)).Append(Loc("end_location", l.To))
                  .Append($"<duration><value>{l.Seconds}</value></duration>");
                if (r["departure_time"] != null)
                    sb.Append($"<duration_in_traffic><value>{Math.Round(l.Seconds * 1.1)}</value></duration_in_traffic>");
                sb.Append($"<distance><value>{Math.Round(l.Meters)}</value></distance>")
                  .Append($"<step><travel_mode>{(r["mode"] ?? "driving").ToUpperInvariant()}</travel_mode>").Append(Loc("start_location", l.From)).Append(Loc("end_location", l.To))
                  .Append($"<polyline><points>{Geo.Esc(Encode(new[] { l.From, l.To }, false))}</points></polyline>")
                  .Append($"<duration><value>{l.Seconds}</value></duration><distance><value>{Math.Round(l.Meters)}</value></distance>")
                  .Append($"<html_instructions>Head &lt;b&gt;{Direction(l.Heading)}&lt;/b&gt; toward &lt;b&gt;{Geo.Esc(PlaceName(l.To))}&lt;/b&gt;</html_instructions></step></leg>");
            }
            return Reply.Xml(sb.Append("<copyrights>Map data stand-in</copyrights></route></DirectionsResponse>").ToString());
        }

        static Reply Osrm(Request r)
        {
            var parts = r.Path.Split('/');
            // Unlike real OSRM, points are not snapped to roads and the geometry below is always
            // GeoJSON, where OSRM sends an encoded polyline unless geometries=geojson is asked
            // for.
            var points = parts.Length == 5 ? parts[4].Split(';').Select(Geo.Numbers).Select(p => p.Length == 2 ? new[] { p[1], p[0] } : null).ToList() : new List<double[]>();
            if (points.Count < 2 || points.Contains(null))
                return Reply.Json(new { code = "InvalidQuery", message = "Query string malformed close to position 0" }, 400);
            var legs = Legs(points, Speed(parts[3]));
            object Step(string type, double[] p, double m, double s, string name) => new { distance = m, duration = s, name, maneuver = new { type, modifier = "straight", location = new[] { p[1], p[0] } } };
            var route = new
            {
                distance = legs.Sum(l => l.Meters), duration = legs.Sum(l => l.Seconds), weight = legs.Sum(l => l.Seconds),
                geometry = new { type = "LineString", coordinates = points.Select(p => new[] { p[1], p[0] }).ToList() },
                legs = legs.Select(l => new { distance = l.Meters, duration = l.Seconds, summary = PlaceName(l.To), steps = new[] { Step("depart", l.From, l.Meters, l.Seconds, PlaceName(l.From)), Step("arrive", l.To, 0, 0, PlaceName(l.To)) } }).ToList(),
            };
            return Reply.Json(new { code = "Ok", routes = new[] { route }, waypoints = points.Select(p => new { name = PlaceName(p), location = new[] { p[1], p[0] } }).ToList() });
        }

        static Reply Bing(Request r)
        {
            var points = r.QueryList.Where(q => q.Key.StartsWith("wp.")).Select(q => Geo.Numbers(q.Value)).ToList();
            if (points.Count < 2 || points.Any(p => p.Length != 2))
                return Reply.Json(new { statusCode = 400, statusDescription = "Bad Request", errorDetails = new[] { "At least two waypoints are needed." } }, 400);
            var legs = Legs(points, Speed(r.Path.EndsWith("Walking") ? "foot" : "car"));
            // No key is checked, and routePath always comes, built from the waypoints, whereas
            // Bing sends it only when routeAttributes asks for it.
            var route = new
            {
                travelDistance = legs.Sum(l => l.Meters) / 1000, travelDuration = legs.Sum(l => l.Seconds),
                routePath = new { line = new { type = "LineString", coordinates = points } },
                routeLegs = legs.Select((l, i) => new
                {
                    travelDistance = l.Meters / 1000, travelDuration = l.Seconds,
                    itineraryItems = new[]
                    {
                        new { instruction = new { maneuverType = "DepartStart", text = $"Head {Direction(l.Heading)} toward {PlaceName(l.To)}" }, maneuverPoint = new { type = "Point", coordinates = l.From }, travelDistance = l.Meters / 1000, travelDuration = l.Seconds },
                        new { instruction = new { maneuverType = i == legs.Count - 1 ? "ArriveFinish" : "ArriveIntermediate", text = "Arrive at " + PlaceName(l.To) }, maneuverPoint = new { type = "Point", coordinates = l.To }, travelDistance = 0.0, travelDuration = 0.0 },
                    },
                }).ToList(),
            };
            return Reply.Json(new { statusCode = 200, statusDescription = "OK", resourceSets = new[] { new { estimatedTotal = 1, resources = new[] { route } } } });
        }

        #region Live locations: kept in memory
        static readonly ConcurrentDictionary<string, JsonObject> Records = new ConcurrentDictionary<string, JsonObject>();

        /// <summary>
        /// /api/locations: POST a position {id, name, keys, message, lat, lon, alt, speed, course,
        /// time} (empty id: a new record), GET ?key=K the records shared with K ("keys" split at
        /// , ; or space), GET /ID one record.
        /// </summary>
        static Reply Live(Request r)
        {
            var id = r.Path.Length > "/api/locations".Length ? r.Path.Substring("/api/locations/".Length).Trim('/') : "";
            if (r.Method == "POST" && id.Length == 0)
            {
                JsonObject pos;
                try { pos = JsonNode.Parse(r.BodyText) as JsonObject; }
                catch (JsonException) { pos = null; }
                if (pos == null || pos["lat"] == null || pos["lon"] == null)
                    return Reply.Json(new { status = "position needs lat and lon" }, 400);
                id = (string)pos["id"];
                if (string.IsNullOrEmpty(id))
                    id = Guid.NewGuid().ToString("N").Substring(0, 12);
                pos["id"] = id;
                pos["time"] ??= DateTime.UtcNow.ToString("o");
                Records[id] = pos;
                return Reply.Json(new { status = "ok", id });
            }
            if (r.Method != "GET")
                return null;
            if (id.Length > 0)
                return Records.TryGetValue(id, out var rec) ? Reply.Text(rec.ToJsonString(), 200, "application/json") : Reply.NotFound("record " + id);
            var key = r["key"] ?? "";
            var shared = Records.Values.Where(v => key.Length > 0 && ((string)v["keys"] ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(key));
            return Reply.Text(new JsonArray(shared.Select(v => v.DeepClone()).ToArray()).ToJsonString(), 200, "application/json");
        }
        #endregion
    }
}
