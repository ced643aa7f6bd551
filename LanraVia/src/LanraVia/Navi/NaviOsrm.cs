/*
 * Asks the OSRM route service at Server for a route through the stations, with full GeoJSON
 * geometry and turn-by-turn steps, and turns each returned route into an OnlineRoute for
 * NaviOnline. Maneuver and Instruction derive the eManeuver and an English instruction text from
 * each step's type, modifier, road name and roundabout exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;
using Newtonsoft.Json.Linq;

namespace LanraVia.Navi
{
    /// <summary>
    /// Onroad routing with an OSRM server (route service, API v1, GeoJSON geometry with steps).
    /// </summary>
    public class NaviOsrm : NaviOnline
    {
        const string Server = "https://router.project-osrm.org";

        public NaviOsrm(Route route, List<RouteWaypoint> rwps) : base(route, rwps) { }

        public override OptionFlags Engine => OptionFlags.EngineOSRM;
        protected override string ServiceName => "OSRM";
        protected override int MaxStations => 25;

        /// <summary>
        /// Car, walking and bicycle; ProfileName maps them to the driving, foot and bike path
        /// parts.
        /// </summary>
        public override List<Profile> GetSupportedProfiles()
        {
            return new List<Profile>
            {
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest),
                new Profile(Engine | OptionFlags.VehicleWalking),
                new Profile(Engine | OptionFlags.VehicleBicycle)
            };
        }

        /// <summary>
        /// The same options for every profile; unlike Bing there is no traffic option.
        /// </summary>
        public override List<MoreOptionFlags> GetSupportedOptions(Profile profile)
        {
            return new List<MoreOptionFlags> { MoreOptionFlags.OptionAvoidToll, MoreOptionFlags.OptionAvoidHighway, MoreOptionFlags.OptionAvoidFerries, MoreOptionFlags.AlternativeRoutes };
        }

        /// <summary>
        /// Walking is checked before bicycle; every other profile, including the car ones, routes
        /// as driving.
        /// </summary>
        static string ProfileName(Profile profile)
        {
            if (profile.IsWalking) return "foot";
            if (profile.HasFlag(OptionFlags.VehicleBicycle)) return "bike";
            return "driving";
        }

        static string CreateUrl(List<RouteWaypoint> stations, Profile profile)
        {
            // OSRM takes longitude before latitude, with the stations joined by semicolons.
            var coords = string.Join(";", stations.Select(s => Units.FormatDouble5US(s.Lon) + "," + Units.FormatDouble5US(s.Lat)));
            var url = $"{Server}/route/v1/{ProfileName(profile)}/{coords}?overview=full&geometries=geojson&steps=true";
            // Lets the server return more than one route; NaviOnline offers the others as
            // alternatives.
            if (profile.HasOption(MoreOptionFlags.AlternativeRoutes)) url += "&alternatives=true";
            var exclude = new List<string>();
            if (profile.HasOption(MoreOptionFlags.OptionAvoidToll)) exclude.Add("toll");
            if (profile.HasOption(MoreOptionFlags.OptionAvoidHighway)) exclude.Add("motorway");
            if (profile.HasOption(MoreOptionFlags.OptionAvoidFerries)) exclude.Add("ferry");
            // For example avoiding tolls and highways gives &exclude=toll,motorway; with no avoid
            // option the parameter is left out.
            if (exclude.Count > 0) url += "&exclude=" + string.Join(",", exclude);
            return url;
        }

        protected override async Task<List<OnlineRoute>> Request(List<RouteWaypoint> stations, Profile profile, NaviStatus status)
        {
            var result = await HelperWeb.DownloadAsyncResult(CreateUrl(stations, profile), HelperWeb.eWhat.text);
            if (!result.IsOk)
            {
                status.ResultSummary = result.ErrorMessage;
                return null;
            }
            var json = JObject.Parse(result.ResultAsString);
            // A reply whose code is not Ok gives its message, or the code itself, as the summary
            // and null as the result.
            if ((string)json["code"] != "Ok")
            {
                status.ResultSummary = (string)json["message"] ?? (string)json["code"];
                return null;
            }
            var routes = new List<OnlineRoute>();
            foreach (var r in json["routes"])
            {
                var route = new OnlineRoute() { Meters = (double)r["distance"], Seconds = (double)r["duration"] };
                foreach (var c in r["geometry"]["coordinates"])
                    route.Points.Add(new Coordinate((double)c[1], (double)c[0]));
                int leg = 0;
                foreach (var l in r["legs"])
                {
                    foreach (var s in l["steps"])
                    {
                        var m = s["maneuver"];
                        var type = (string)m["type"];
                        // the arrival at a station is the next leg's start or the destination
                        if (type == "arrive") continue;
                        var modifier = (string)m["modifier"];
                        // Steps without an exit get 0.
                        int exit = (int?)m["exit"] ?? 0;
                        route.Steps.Add(new OnlineStep()
                        {
                            Leg = leg,
                            Lon = (double)m["location"][0],
                            Lat = (double)m["location"][1],
                            Meters = (double)s["distance"],
                            Seconds = (double)s["duration"],
                            Maneuver = Maneuver(type, modifier, exit),
                            RoundaboutExit = exit,
                            Info = Instruction(type, modifier, (string)s["name"], exit),
                        });
                    }
                    leg++;
                }
                routes.Add(route);
            }
            return routes;
        }

        /// <summary>
        /// Roundabouts map to a numbered member counted from RoundAboutLeft1 or RoundAboutRight1,
        /// with the exit capped at 5: exit 3 on a right-hand one gives RoundAboutRight1 + 2, exit 7
        /// gives RoundAboutRight1 + 4, no exit gives plain RoundAbout.
        /// </summary>
        static eManeuver Maneuver(string type, string modifier, int exit)
        {
            if (type == "depart") return eManeuver.Start;
            if (type == "roundabout" || type == "rotary")
            {
                // A modifier containing left picks the left-hand members; any other, or none, the
                // right-hand ones.
                bool left = modifier != null && modifier.Contains("left");
                if (exit < 1) return eManeuver.RoundAbout;
                exit = Math.Min(exit, 5);
                return (eManeuver)((int)(left ? eManeuver.RoundAboutLeft1 : eManeuver.RoundAboutRight1) + exit - 1);
            }
            // Ramps and forks only change how left and right turns are named; slight turns at a
            // fork become ForkLeft or ForkRight.
            bool ramp = type == "on ramp" || type == "off ramp";
            bool fork = type == "fork";
            switch (modifier)
            {
                case "uturn": return eManeuver.u_turn;
                case "sharp left": return eManeuver.SharpLeft;
                case "left": return ramp ? eManeuver.RampLeft : eManeuver.Left;
                case "slight left": return fork ? eManeuver.ForkLeft : ramp ? eManeuver.RampLeft : eManeuver.HalfLeft;
                case "sharp right": return eManeuver.SharpRight;
                case "right": return ramp ? eManeuver.RampRight : eManeuver.Right;
                case "slight right": return fork ? eManeuver.ForkRight : ramp ? eManeuver.RampRight : eManeuver.HalfRight;
            }
            // A straight, missing or unknown modifier gives Merge for a merge step and Straight
            // otherwise.
            return type == "merge" ? eManeuver.Merge : eManeuver.Straight;
        }

        /// <summary>
        /// Builds the English text: type turn, modifier slight right and name Main Street give Turn
        /// slight right onto Main Street; a roundabout with exit 2 gives Enter the roundabout and
        /// take exit 2.
        /// </summary>
        static string Instruction(string type, string modifier, string name, int exit)
        {
            string text;
            if (type == "depart") text = "Head " + (modifier ?? "straight");
            else if (type == "roundabout" || type == "rotary") text = exit > 0 ? $"Enter the roundabout and take exit {exit}" : "Enter the roundabout";
            else if (modifier == "uturn") text = "Make a U-turn";
            else if (modifier == null || modifier == "straight") text = "Continue";
            else text = (type == "fork" ? "Keep " : "Turn ") + modifier;
            // An empty or missing road name leaves the onto part out.
            return string.IsNullOrEmpty(name) ? text : text + " onto " + name;
        }
    }
}
