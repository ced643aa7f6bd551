/*
 * Builds a GET request to the Bing Maps REST routes service from the stations and the profile,
 * downloads the JSON and turns each returned route into an OnlineRoute with its path points and
 * its instructions per leg. NaviOnline calls Request from CalcRouteAsync and does the rest:
 * summaries, track, directions and guidance. The key is a static field shared by every instance,
 * so SetApiKey has to run before a request for its key to be sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Navi.Profiles;
using Newtonsoft.Json.Linq;

namespace LanraVia.Navi
{
    /// <summary>
    /// Onroad routing with the Bing Maps REST routes service.
    /// </summary>
    public class NaviBing : NaviOnline
    {
        /// <summary>
        /// Static and not readonly: SetApiKey replaces it for all instances, and CreateUrl appends
        /// it to every request URL.
        /// </summary>
        static string KEY = "YOUR_BING_API_KEY";

        /// <summary>
        /// A stored route with a navigation track is taken over by the base constructor, so
        /// guidance can start without asking the service.
        /// </summary>
        public NaviBing(Route route, List<RouteWaypoint> rwps) : base(route, rwps) { }

        /// <summary>
        /// The key of the edition, for every instance. Bing offers no option that a limited
        /// edition leaves out, so limitedoptions changes nothing here.
        /// </summary>
        public static void SetApiKey(string key, bool limitedoptions)
        {
            KEY = key;
        }

        public override OptionFlags Engine => OptionFlags.EngineOnroadBing;
        protected override string ServiceName => "Bing";
        // see the waypoint limit of the routes API
        protected override int MaxStations => 25;

        /// <summary>
        /// Car fastest, car shortest and walking; in CreateUrl shortest switches optimize to
        /// distance and walking switches the path to Walking.
        /// </summary>
        public override List<Profile> GetSupportedProfiles()
        {
            return new List<Profile>
            {
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest),
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleShortest),
                new Profile(Engine | OptionFlags.VehicleWalking)
            };
        }

        /// <summary>
        /// The same options for every profile; the profile argument is not read.
        /// </summary>
        public override List<MoreOptionFlags> GetSupportedOptions(Profile profile)
        {
            return new List<MoreOptionFlags> { MoreOptionFlags.OptionAvoidToll, MoreOptionFlags.OptionAvoidHighway, MoreOptionFlags.OptionAvoidFerries, MoreOptionFlags.OptionAvoidTraffic, MoreOptionFlags.AlternativeRoutes };
        }

        static string CreateUrl(List<RouteWaypoint> stations, Profile profile)
        {
            var mode = profile.IsWalking ? "Walking" : "Driving";
            // The travel mode is part of the path; each station becomes a numbered wp parameter,
            // wp.0 for the first, with latitude before longitude.
            var url = $"https://dev.virtualearth.net/REST/v1/Routes/{mode}?";
            for (int i = 0; i < stations.Count; i++)
                url += $"wp.{i}={Units.FormatDouble5US(stations[i].Lat)},{Units.FormatDouble5US(stations[i].Lon)}&";
            // Shortest wins over avoid-traffic: a profile with both optimizes by distance, and
            // only without VehicleShortest does the traffic option pick timeWithTraffic over time.
            string optimize = profile.HasFlag(OptionFlags.VehicleShortest) ? "distance" : profile.HasOption(MoreOptionFlags.OptionAvoidTraffic) ? "timeWithTraffic" : "time";
            // routePath asks for the full line of each route, which Request reads into Points;
            // culture asks for the instruction texts in the app's language.
            url += "optimize=" + optimize + "&routeAttributes=routePath&culture=" + AppResources.ResourceLanguage;
            var avoid = new List<string>();
            if (profile.HasOption(MoreOptionFlags.OptionAvoidToll)) avoid.Add("tolls");
            if (profile.HasOption(MoreOptionFlags.OptionAvoidHighway)) avoid.Add("highways");
            if (profile.HasOption(MoreOptionFlags.OptionAvoidFerries)) avoid.Add("ferry");
            // For example avoiding tolls and ferries gives &avoid=tolls,ferry; with no avoid
            // option the parameter is left out.
            if (avoid.Count > 0) url += "&avoid=" + string.Join(",", avoid);
            // Up to three routes; Request reads each of them and NaviOnline offers all but the
            // chosen one as alternatives.
            if (profile.HasOption(MoreOptionFlags.AlternativeRoutes)) url += "&maxSolutions=3";
            return url + "&key=" + KEY;
        }

        protected override async Task<List<OnlineRoute>> Request(List<RouteWaypoint> stations, Profile profile, NaviStatus status)
        {
            // A failed download puts its error message into the status and returns null, which
            // CalcRouteAsync turns into an empty route list, so ResultOk stays false.
            var result = await HelperWeb.DownloadAsyncResult(CreateUrl(stations, profile), HelperWeb.eWhat.text);
            if (!result.IsOk)
            {
                status.ResultSummary = result.ErrorMessage;
                return null;
            }
            var json = JObject.Parse(result.ResultAsString);
            var routes = new List<OnlineRoute>();
            // Only the first resource set is read; without resources the service's error text
            // becomes the summary and an empty list is returned.
            var resources = json["resourceSets"]?.FirstOrDefault()?["resources"];
            if (resources == null)
            {
                // The first entry of errorDetails is preferred; statusDescription is used only
                // when there is none.
                status.ResultSummary = (string)json["errorDetails"]?.FirstOrDefault() ?? (string)json["statusDescription"];
                return routes;
            }
            foreach (var r in resources)
            {
                // distances come in km
                var route = new OnlineRoute() { Meters = (double)r["travelDistance"] * 1000, Seconds = (double)r["travelDuration"] };
                // Bing gives each path coordinate as [lat, lon], which matches the Coordinate
                // argument order.
                foreach (var c in r["routePath"]["line"]["coordinates"])
                    route.Points.Add(new Coordinate((double)c[0], (double)c[1]));
                // leg counts the routeLegs from 0, the leg starting at the first station;
                // ResultDirectons uses it to put each station in front of its leg's instructions.
                int leg = 0;
                foreach (var l in r["routeLegs"])
                {
                    foreach (var item in l["itineraryItems"])
                    {
                        var type = (string)item["instruction"]["maneuverType"];
                        // Arrivals are skipped because the arrival at a station shows up as the
                        // next leg's departure, and ResultDirectons appends the destination
                        // itself.
                        if (type == "ArriveFinish" || type == "ArriveIntermediate") continue;
                        var point = item["maneuverPoint"]["coordinates"];
                        route.Steps.Add(new OnlineStep()
                        {
                            Leg = leg,
                            Lat = (double)point[0],
                            Lon = (double)point[1],
                            Meters = (double)item["travelDistance"] * 1000,
                            Seconds = (double)item["travelDuration"],
                            Maneuver = Maneuver(type),
                            Info = (string)item["instruction"]["text"],
                        });
                    }
                    leg++;
                }
                routes.Add(route);
            }
            return routes;
        }

        /// <summary>
        /// Maps Bing maneuver types to eManeuver; both departure kinds become Start and both
        /// roundabout kinds become RoundAbout, without an exit number.
        /// </summary>
        static eManeuver Maneuver(string type)
        {
            switch (type)
            {
                case "DepartStart": case "DepartIntermediateStop": return eManeuver.Start;
                case "TurnLeft": return eManeuver.Left;
                case "TurnRight": return eManeuver.Right;
                case "TurnLeftSharp": return eManeuver.SharpLeft;
                case "TurnRightSharp": return eManeuver.SharpRight;
                case "BearLeft": return eManeuver.HalfLeft;
                case "BearRight": return eManeuver.HalfRight;
                case "KeepLeft": return eManeuver.KeepLeft;
                case "KeepRight": return eManeuver.KeepRight;
                case "TakeRampLeft": return eManeuver.RampLeft;
                case "TakeRampRight": return eManeuver.RampRight;
                case "UTurn": return eManeuver.u_turn;
                case "Merge": return eManeuver.Merge;
                case "EnterRoundabout": case "EnterThenExitRoundabout": return eManeuver.RoundAbout;
                case "TakeFerry": return eManeuver.Ferry;
            }
            // Every type not listed, including unknown ones, becomes Straight.
            return eManeuver.Straight;
        }
    }
}
