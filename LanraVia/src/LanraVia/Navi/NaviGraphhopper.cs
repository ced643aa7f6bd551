/*
 * Computes routes through the Graphhopper web routing API and turns the JSON answer into a track
 * and a list of turn-by-turn waypoints for on-road guidance. CalcRoute or CalcRouteAsync clear
 * every cached result and reduce the waypoints to stations. They settle the empty, single-point
 * and too-many cases locally and otherwise pass the stations to DoCalcRoute, which builds the
 * request, downloads and deserializes the answer, and fills the shared NaviStatus. ResultTrack,
 * ResultDirectons and AlternativeSegments are then built lazily from the stored answer for the
 * path chosen by SetAlternativeRoute. NewLocation and ProcessNewLocation feed positions to a
 * DirectionsOnroad built from those lazy values. The API key, app name and limited-options mode
 * are static, so every instance shares them.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Helper;
using LanraVia.Navi.Profiles;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.Db.DbHelper;

namespace LanraVia.Navi
{
    using static HelperX;
    using static Units;
    using static Calculations;
    using static EnumsConsts;
    public class NaviGraphhopper : INavi, IDisposable
    {
        /// <summary>
        /// Deserialized answer of the last successful download; null until DoCalcRoute succeeds,
        /// and every lazy property reads its paths from here.
        /// </summary>
        private GraphhopperRoutingResult _routingResult;

        /// <summary>
        /// Stations of the last request as returned by RouteEx.JustStations; the directions list
        /// hands out entries of this list itself for the start, via points and finish.
        /// </summary>
        private List<RouteWaypoint> _stations;
        private List<RouteWaypoint> _resultDirectons;
        /// <summary>
        /// Cache for ResultTrack; null means the track is rebuilt from _routingResult on the next
        /// read.
        /// </summary>
        private Segment _resultTrack;
        /// <summary>
        /// Created on the first location update after a successful result and cleared by each new
        /// calculation, so it always wraps the current track and directions.
        /// </summary>
        private IDirections _directions;
        private const string apikey_old_qvm = "YOUR_GRAPHHOPPER_API_KEY_1";
        private const string apikey_new_lanravia = "YOUR_GRAPHHOPPER_API_KEY_2";
        private const string apikey_garrarel = "YOUR_GRAPHHOPPER_API_KEY_3";
        private const string apikey_erx = "YOUR_GRAPHHOPPER_API_KEY_4";
        /// <summary>
        /// Static, so it switches GetSupportedOptions and GetSupportedProfiles for all instances at
        /// once.
        /// </summary>
        private static bool _limitedOptions = false;
        /// <summary>
        /// Used until SetApiKey picks another key.
        /// </summary>
        private static string APIKEY = apikey_old_qvm;
        private static string APPNAME = "LANRAVIA";
        /// <summary>
        /// Requests with more stations than this are rejected before any download.
        /// </summary>
        private static int MAXSTATIONS = 150;
        /// <summary>
        /// Number of stations sent in the last request; shown in every summary string.
        /// </summary>
        private int _rwpCount;
        /// <summary>
        /// Index into _routingResult.paths that ResultTrack and ResultDirectons build from; 0 is
        /// the main path.
        /// </summary>
        private int _alternativeRoute;
        /// <summary>
        /// Cache of the tracks of all paths except the selected one.
        /// </summary>
        private Segments _alternativeSegments;

        public enum eApiKey { oldqvm, newqvx, erx, garrarel };
        public Action<NaviStatus> StatusAction { get; set; }
        public NaviStatus Status { get => _status; }
        public OptionFlags Engine => OptionFlags.EngineGraphhopper;
        /// <summary>
        /// Replaced by a new object on every calculation, so a caller holding an older reference
        /// keeps the old values.
        /// </summary>
        private NaviStatus _status = new NaviStatus();
        /// <summary>
        /// Restores a finished route without contacting the service: when the route carries a
        /// stored Navitrack, the status is marked ok and the given waypoints and track become the
        /// results; otherwise the instance starts empty with ResultOk false.
        /// </summary>
        public NaviGraphhopper(Route route, List<RouteWaypoint> rwps)
        {
            if (route != null && route.Navitrack != null) // route KML
            {
                _status.ResultOk = true;
                _status.ResultSummary = route.Summary;
                // Going through the setter stores the list as given, so the lazy builder in the
                // getter never runs for it.
                ResultDirectons = rwps;
                _resultTrack = new Segment(route.Navitrack);
            }
        }

        /// <summary>
        /// Changes the key, app name and options mode for all instances and every later request;
        /// oldqvm and any other unmatched value fall to the default key.
        /// </summary>
        public static void SetApiKey(eApiKey key, bool limitedoptions, String appname)
        {
            _limitedOptions = limitedoptions;
            switch (key)
            {
                case eApiKey.erx:
                    APIKEY = apikey_erx;
                    break;
                case eApiKey.garrarel:
                    APIKEY = apikey_garrarel;
                    break;
                case eApiKey.newqvx:
                    APIKEY = apikey_new_lanravia;
                    break;
                default:
                    APIKEY = apikey_old_qvm;
                    break;
            }
            APPNAME = appname;
        }
        /// <summary>
        /// Picks the options by vehicle flag, checking car first, and then adjusts for the mode.
        /// Example: a curvy profile has seven options; in limited mode four are removed, leaving
        /// ferries, toll and highway, while in full mode OptionPrefereUnpaved is added, giving
        /// eight. Any other profile gets an empty list, which in full mode ends as
        /// OptionPrefereUnpaved alone.
        /// </summary>
        public List<MoreOptionFlags> GetSupportedOptions(Profile profile)
        {
            var optlist = new List<MoreOptionFlags>();
            if (profile.HasFlag(OptionFlags.VehicleCar) || profile.HasFlag(OptionFlags.VehicleCarTomTom))
            {
                optlist = new List<MoreOptionFlags>() { MoreOptionFlags.OptionAvoidFerries, MoreOptionFlags.OptionAvoidToll, MoreOptionFlags.OptionAvoidHighway, MoreOptionFlags.OptionAvoidUTurns, MoreOptionFlags.AlternativeRoutes };
            }
            else if (profile.HasFlag(OptionFlags.VehicleMotorcycleCurvy))
            {
                optlist = new List<MoreOptionFlags>() { MoreOptionFlags.OptionAvoidFerries, MoreOptionFlags.OptionAvoidToll, MoreOptionFlags.OptionAvoidHighway, MoreOptionFlags.OptionAvoidUTurns, MoreOptionFlags.OptionAvoidNarrowRoads, MoreOptionFlags.OptionAvoidSameRoadTwice, MoreOptionFlags.AlternativeRoutes };
            }
            else
            {
                optlist = new List<MoreOptionFlags>();
            }
            if (_limitedOptions)
            {
                // List.Remove ignores flags that are not in the list, so these lines also work for
                // the shorter car list.
                optlist.Remove(MoreOptionFlags.AlternativeRoutes);
                optlist.Remove(MoreOptionFlags.OptionAvoidNarrowRoads);
                optlist.Remove(MoreOptionFlags.OptionAvoidSameRoadTwice);
                optlist.Remove(MoreOptionFlags.OptionAvoidUTurns);
            }
            else
            {
                optlist.Add(MoreOptionFlags.OptionPrefereUnpaved);
            }
            return optlist;
        }

        /// <summary>
        /// Each profile carries the Engine flag so that it leads back to this engine; limited mode
        /// offers three profiles and full mode eleven.
        /// </summary>
        public List<Profile> GetSupportedProfiles()
        {
            var profilelist = new List<Profile>();
            if (_limitedOptions)
            {
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleMotorcycleCurvy));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleShortest));
            }
            else
            {
                //car
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleShortest));
                //profiles
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleMotorcycleCurvy));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleWalking));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleHiking));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleBicycle));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleMoutainbike));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleRacebike));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleScooter));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleTruck));
                profilelist.Add(new Profile(Engine | OptionFlags.VehicleSmallTruck));
            }
            return profilelist;
        }


        /// <summary>
        /// Same work as NewLocation but returns the status instead of passing it to a callback;
        /// with no successful result the status is returned unchanged.
        /// </summary>
        public NaviStatus ProcessNewLocation(Coordinate newlocation)
        {
            if (_status.ResultOk)
            {
                if (_directions == null)
                {
                    // Reading ResultTrack and ResultDirectons here triggers their lazy build from
                    // the selected path if it has not happened yet.
                    _directions = new DirectionsOnroad(ResultTrack, ResultDirectons, _status);
                }
                _directions.NewLocation(newlocation);
            }
            return _status;
        }

        /// <summary>
        /// The callback is invoked without a null check on every call, whether or not a result
        /// exists, so it must be supplied.
        /// </summary>
        public void NewLocation(Coordinate newlocation, Action<NaviStatus> locationaction)
        {
            if (_status.ResultOk)
            {
                if (_directions == null)
                {
                    _directions = new DirectionsOnroad(ResultTrack, ResultDirectons, _status);
                }
                _directions.NewLocation(newlocation);
            }
            locationaction.Invoke(_status);
        }

        /// <summary>
        /// Synchronous entry that reports only through StatusAction. The early branches invoke
        /// StatusAction without a null check, so it must be set. DoCalcRoute is started without
        /// awaiting, so this method returns while the request runs, and the final status arrives
        /// later from DoCalcRoute's finally block.
        /// </summary>
        public void CalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            // All caches are cleared so the lazy properties rebuild from the new answer instead of
            // showing the previous route.
            _alternativeRoute = 0;
            _alternativeSegments = null;
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _routingResult = null;
            _status = new NaviStatus() { ResultOk = false };

            _stations = RouteEx.JustStations(rwps);
            // A single station flagged as a round-trip start is the only one-station case that is
            // sent to the service.
            bool roundtrip = _stations.Count == 1 && _stations[0].IsStartpointRoundtrip;
            if (_stations.Count == 0)
            {
                _status.ResultSummary = AppResources.TextEmpty;
                _status.ResultOk = true;
                StatusAction(_status);
                return;
            }
            // A lone ordinary point needs no routing: the status counts one point and is ok
            // without a request.
            if (_stations.Count == 1 && !roundtrip)
            {
                _status.ResultSummary = CountRecords(eDatatypes.RouteWP, _stations.Count);
                _status.CountPoints = 1;
                _status.ResultOk = true;
                StatusAction(_status);
                return;
            }
            // Example: 150 stations are sent, while 151 are answered with the limit message and
            // ResultOk stays false.
            if (_stations.Count <= MAXSTATIONS)
            {
                _status.IsBusy = true;
                _status.ResultSummary = string.Format(AppResources.NaviCalculating, _stations.Count.ToString(), "Graphhopper");
                StatusAction(_status);
                DoCalcRoute(_stations, profile);
            }
            else
            {
                _status.ResultSummary = $"not more than {MAXSTATIONS} stations.";
                StatusAction(_status);
            }
            return;
        }

        /// <summary>
        /// Same checks as CalcRoute, but the final status is returned and progress is reported
        /// through the optional delegate. StatusAction is still invoked from DoCalcRoute if it is
        /// set.
        /// </summary>
        public async Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress)
        {
            _alternativeSegments = null;
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _routingResult = null;
            _alternativeRoute = 0;
            _status = new NaviStatus() { ResultOk = false };

            _stations = RouteEx.JustStations(rwps);
            bool roundtrip = _stations.Count == 1 && _stations[0].IsStartpointRoundtrip;
            if (_stations.Count == 0)
            {
                _status.ResultSummary = AppResources.TextEmpty;
                _status.ResultOk = true;
            }
            else if (_stations.Count == 1 && !roundtrip)
            {
                _status.ResultSummary = CountRecords(eDatatypes.RouteWP, _stations.Count);
                _status.CountPoints = 1;
                _status.ResultOk = true;
            }
            else if (_stations.Count <= MAXSTATIONS)
            {
                _status.IsBusy = true;
                progress?.Invoke(string.Format(AppResources.NaviCalculating, _stations.Count.ToString(), "Graphhopper"), eReportStatus.Busy, 0);
                if (profile.QuickCalc)
                {
                    // QuickCalc gets the full waypoint list, not just the stations, and fills
                    // status, directions and track by ref without contacting the service.
                    NaviOffroad.QuickCalc(rwps, profile, progress, ref _status, ref _resultDirectons, ref _resultTrack);
                }
                else
                {
                    await DoCalcRoute(_stations, profile);
                }
            }
            else
            {
                _status.ResultSummary = string.Format(AppResources.RtTooMuchStations, MAXSTATIONS);
            }
            return _status;
        }

        /// <summary>
        /// Builds the request from the stations and profile, downloads the answer, and records the
        /// outcome in _status. Errors and exceptions end up in the status rather than being thrown.
        /// </summary>
        private async Task DoCalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            try
            {
                // Kept for Summary, which shows the station count in every summary line.
                _rwpCount = rwps.Count;
                // Placeholders in order: point parameters, vehicle, locale, elevation flag, extra
                // options and key.
                string url = "https://graphhopper.com/api/1/route?{0}&vehicle={1}&locale={2}&points_encoded=false&elevation={3}{4}&key={5}";
                // One point parameter per station, written as lat,lon through FormatDouble5US.
                IEnumerable<string> pointsarray = rwps.Select(r => $"point={FormatDouble5US(r.Lat)},{FormatDouble5US(r.Lon)}");
                bool kurviger = profile.HasFlag(OptionFlags.VehicleMotorcycleCurvy);
                bool tomtomdata = profile.HasFlag(OptionFlags.VehicleCarTomTom);
                // Round-trip mode is taken from the first station's flag alone, whatever the
                // station count.
                bool roundtrip = rwps[0].IsStartpointRoundtrip;
                // The first matching flag wins, so a curvy profile never reaches the car branch;
                // the curvy value also carries the app type and curvature weighting, and no
                // matching flag falls back to car.
                string vehicle = kurviger ? $"motorcycle.kurviger.de&app.type={APPNAME}&weighting=curvature"
                    : tomtomdata ? "car&network_data_provider=tomtom"
                    : profile.HasFlag(OptionFlags.VehicleCar) ? "car"
                    : profile.HasFlag(OptionFlags.VehicleSmallTruck) ? "small_truck"
                    : profile.HasFlag(OptionFlags.VehicleTruck) ? "truck"
                    : profile.HasFlag(OptionFlags.VehicleWalking) ? "foot"
                    : profile.HasFlag(OptionFlags.VehicleHiking) ? "hike"
                    : profile.HasFlag(OptionFlags.VehicleBicycle) ? "bike"
                    : profile.HasFlag(OptionFlags.VehicleMoutainbike) ? "mtb"
                    : profile.HasFlag(OptionFlags.VehicleScooter) ? "scooter"
                    : profile.HasFlag(OptionFlags.VehicleRacebike) ? "racingbike"
                    : "car";
                // Set by any parameter that needs flexible routing; when true, ch.disable=true is
                // appended further down.
                bool additional = false;
                // Turn costs are requested for fastest, curvy, truck, small truck and scooter
                // profiles.
                bool calc_turn_costs = profile.HasFlag(OptionFlags.VehicleFastest) || profile.HasFlag(OptionFlags.VehicleSmallTruck) || profile.HasFlag(OptionFlags.VehicleMotorcycleCurvy) || profile.HasFlag(OptionFlags.VehicleTruck) || profile.HasFlag(OptionFlags.VehicleScooter);
                if (profile.HasFlag(OptionFlags.VehicleShortest))
                {
                    vehicle += "&weighting=shortest";
                    additional = true;
                }
                if (profile.HasOption(MoreOptionFlags.OptionOptimize))
                {
                    vehicle += "&optimize=true";
                }
                string options = "";
                // The curvy vehicle takes separate avoid_* switches, while other vehicles take one
                // combined avoid list below.
                if (kurviger)
                {
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidFerries))
                    {
                        options += "&avoid_ferries=true";
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidToll))
                    {
                        options += "&avoid_toll_roads=true";
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidHighway))
                    {
                        options += "&avoid_motorways=true";
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidNarrowRoads))
                    {
                        options += "&avoid_small_roads=true";
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidSameRoadTwice))
                    {
                        options += "&additional_weighting=avoid_edges";
                        additional = true;
                    }
                    // Curvy routes ask for unpaved details and other vehicles for surface details;
                    // ResultTrack turns whichever comes back into per-point surface labels.
                    options += "&details=unpaved";
                }
                else
                {
                    // AddToString collects the names with ";" as separator, so toll plus motorway
                    // becomes "&avoid=toll;motorway".
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidToll))
                    {
                        AddToString(ref options, ";", "toll");
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidFerries))
                    {
                        AddToString(ref options, ";", "ferry");
                    }
                    if (profile.HasOption(MoreOptionFlags.OptionAvoidHighway))
                    {
                        AddToString(ref options, ";", "motorway");
                    }
                    if (options != "")
                    {
                        options = "&avoid=" + options;
                        additional = true;
                    }
                    options += "&details=surface";
                }
                // The current course is sent as heading rounded to whole degrees, e.g. 87.6
                // becomes 88; curvy and round-trip requests skip this.
                if (!kurviger && !roundtrip && profile.HasOption(MoreOptionFlags.OptionAvoidUTurns))
                {
                    additional = true;
                    options += $"&heading={profile.CurrentCourse.ToString("0")}";
                }
                // The round-trip length comes from the first station's TotalMeters, e.g. 50000
                // gives round_trip.distance=50000; a Course of 0 sends no heading.
                if (roundtrip)
                {
                    additional = true;
                    options += "&algorithm=round_trip";
                    options += $"&round_trip.distance={rwps[0].TotalMeters.ToString("0")}";
                    if (rwps[0].Course > 0) //Heading
                    {
                        options += $"&heading={rwps[0].Course.ToString("0")}";
                    }
                }
                else if (profile.HasOption(MoreOptionFlags.AlternativeRoutes) && rwps.Count == 2)
                {
                    vehicle += "&algorithm=alternative_route";
                }
                // Each blocked item is formatted and all are joined with commas into one
                // block_area value.
                if (profile.Blocked?.Count > 0)
                {
                    var stb = profile.Blocked.Select(b => b.FormatDoubleUS());
                    string block = string.Join(",", stb);
                    options += "&block_area=" + block;
                    additional = true;
                }
                if (additional)
                {
                    options += "&ch.disable=true";
                }
                if (calc_turn_costs)
                {
                    options += "&turn_costs=true";
                }
                // Matches only when motorway is the sole avoided road class and the vehicle is
                // plain car, with no shortest, optimize or other suffix. If Blocked is an empty
                // list, the request switches to the car_avoid_motorway profile: the vehicle
                // placeholder stays empty after "&profile=car_avoid_motorway", and the avoid,
                // ch.disable and turn_costs parts are removed. A null Blocked compares false
                // against 0 and keeps the request unchanged.
                if (options.Contains("&avoid=motorway&") && vehicle == "car")
                {
                    if (profile.Blocked?.Count == 0)
                    {
                        vehicle = "";
                        url = url.Replace("&vehicle=", "&profile=car_avoid_motorway");
                        options = options.Replace("&avoid=motorway", "");
                        options = options.Replace("&ch.disable=true", "");
                        options = options.Replace("&turn_costs=true", "");
                    }
                }
                // Elevation is turned off only for VehicleCarTomTom; the whole assembled URL is
                // escaped in one step.
                string completeUrl = Uri.EscapeUriString(string.Format(url,
                    string.Join("&", pointsarray), vehicle,
                    AppResources.ResourceLanguage,
                    profile.HasFlag(OptionFlags.VehicleCarTomTom) ? "false" : "true",
                    options, APIKEY));
                var m = new MeasureElapsedTime();
                HelperWeb.DownloadResult dl = null;
                // When GraphhopperCustom yields a JSON body, it is posted with the key in the URL,
                // and the GET URL built above is not used.
                var json = GraphhopperCustom.GetJson(rwps, profile);
                if (!string.IsNullOrEmpty(json))
                {
                    dl = await HelperWeb.DownloadAsyncPost($"https://graphhopper.com/api/1/route?key={APIKEY}", json, "application/json");
                }
                else
                {
                    dl = await HelperWeb.DownloadAsyncResult(completeUrl, HelperWeb.eWhat.text);
                }
                m.PrintElapsed("Graphhopper response after ");
                // ResultOk is set only when at least one path came back; one summary line is built
                // per path.
                if (dl.IsOk)
                {
                    _routingResult = DeserialiseJsonString<GraphhopperRoutingResult>(dl.ResultAsString);
                    if (_routingResult.paths?.Count() > 0)
                    {
                        List<string> sl = new List<string>();
                        for (int i = 0; i < _routingResult.paths.Count(); i++)
                        {
                            sl.Add(Summary(i));
                        }
                        _status.ResultSummaries = sl;
                        _status.ResultOk = true;
                    }
                    else
                    {
                        _status.ResultSummary = "no route found";
                    }
                }
                else
                {
                    // The error body is parsed for a readable message; a null from either side
                    // becomes empty in the concatenation, and Trim drops the leftover space.
                    string jserr = DeserialiseJsonString<GraphhopperError>(dl.ResultAsString)?.ToString();
                    _status.ResultSummary = (dl.ErrorMessage + " " + jserr).Trim();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building, downloading or parsing are stored in the status
                // instead of propagating to the caller.
                _status.Error = ex;
            }
            finally
            {
                // Runs in every outcome, so listeners always see IsBusy cleared together with the
                // final result.
                _status.IsBusy = false;
                StatusAction?.Invoke(_status);
            }
        }

        /// <summary>
        /// Clears the caches so the next reads of ResultTrack and ResultDirectons build from the
        /// chosen path; the index is not range-checked here.
        /// </summary>
        public void SetAlternativeRoute(int index)
        {
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _alternativeRoute = index;
            _alternativeSegments = null;
        }

        /// <summary>
        /// Lists the tracks of all paths except the selected one. It walks _alternativeRoute over
        /// every index and clears _resultTrack each time so ResultTrack builds that path, then
        /// restores the index and clears the cache so the selected track is rebuilt. Example: 3
        /// paths with 1 selected gives the tracks of paths 0 and 2; with no result the loop
        /// condition is false and the list stays empty.
        /// </summary>
        public Segments AlternativeSegments
        {
            get
            {
                if (_alternativeSegments == null)
                {
                    int orig = _alternativeRoute;
                    _alternativeSegments = new Segments();
                    for (_alternativeRoute = 0; _alternativeRoute < _routingResult?.paths.Count(); _alternativeRoute++)
                    {
                        _resultTrack = null;
                        if (_alternativeRoute != orig)
                        {
                            _alternativeSegments.Add(ResultTrack);
                        }
                    }
                    _alternativeRoute = orig;
                    _resultTrack = null;
                }
                return _alternativeSegments;
            }
        }



        /// <summary>
        /// Only path 0 writes length, duration and point count into the status; the summary strings
        /// are built for every path.
        /// </summary>
        private string Summary(int routeindex = 0)
        {
            Path rt = _routingResult.paths[routeindex];
            if (routeindex == 0)
            {
                _status.LengthMeters = (int)rt.distance;
                // Graphhopper reports time in milliseconds; integer division gives whole seconds,
                // e.g. 905500 becomes 905.
                _status.DurationSeconds = (rt.time / 1000);
                _status.CountPoints = rt.instructions.Length + 1;
            }
            // Arguments 0 to 2 fill the localized summary text, and {3} appends the point count,
            // which is the instruction count plus one.
            return string.Format(AppResources.TextRouteSummary + " ({3})", ((int)rt.distance).ToStringDist(), TimeSpan.FromSeconds(rt.time / 1000).ToStringDuration(), _rwpCount, rt.instructions.Length + 1);
        }

        /// <summary>
        /// Builds the track of the selected path once and caches it; with no result an empty
        /// Segment is returned without being cached.
        /// </summary>
        public Segment ResultTrack
        {
            get
            {
                if (_resultTrack == null && _routingResult != null)
                {
                    _resultTrack = new Segment();
                    foreach (float[] p in _routingResult.paths[_alternativeRoute].points.coordinates)
                    {
                        // Each coordinate is [lon, lat] or [lon, lat, elevation]; altitude is 0
                        // without the third value, and IdParent records which path the point
                        // belongs to.
                        Trackpoint pt = new Trackpoint() { Lon = p[0], Lat = p[1], Alt = p.Length == 3 ? p[2] : 0, IdParent = _alternativeRoute };
                        _resultTrack.Add(pt);
                    }

                    // Each detail entry is [from, to, value] with both point indices inclusive,
                    // e.g. [0, 4, "asphalt"] labels points 0 through 4.
                    if (_routingResult.paths[_alternativeRoute].details?.surface != null)
                    {
                        foreach (object[] o in _routingResult.paths[_alternativeRoute].details?.surface)
                        {
                            for (int i = Convert.ToInt32(o[0]); i <= Convert.ToInt32(o[1]); i++)
                            {
                                (_resultTrack[i] as Trackpoint).Surface = (string)o[2];
                            }
                        }
                    }
                    // Unpaved details are applied after surface details, so they overwrite any
                    // surface label on the same points.
                    if (_routingResult.paths[_alternativeRoute].details?.unpaved != null)
                    {
                        foreach (object[] o in _routingResult.paths[_alternativeRoute].details?.unpaved)
                        {
                            for (int i = Convert.ToInt32(o[0]); i <= Convert.ToInt32(o[1]); i++)
                            {
                                (_resultTrack[i] as Trackpoint).Surface = (bool)o[2] ? "unpaved" : "paved";
                            }
                        }
                    }
                }
                return _resultTrack ?? new Segment();
            }
            set
            {
                _resultTrack = value;
            }
        }

        /// <summary>
        /// Builds one RouteWaypoint per instruction of the selected path and caches the list. Each
        /// waypoint carries the distance and time accumulated before its instruction: with
        /// instruction distances 100 and 250, the first three entries get 0, 100 and 350 meters.
        /// </summary>
        public List<RouteWaypoint> ResultDirectons
        {
            get
            {
                if (_resultDirectons == null)
                {
                    double total_meters = 0;
                    int total_seconds = 0;
                    _resultDirectons = new List<RouteWaypoint>();
                    RouteWaypoint rwp = null;
                    // With one station, a round trip, a new waypoint is made at the instruction's
                    // first point; otherwise the station nearest to that point is returned.
                    Func<int, Instruction, RouteWaypoint> routewaypoint_detected = (int z, Instruction instruction) =>
                    {
                        if (_stations.Count == 1)
                        {
                            return new RouteWaypoint() { Name = instruction.text, Lat = _routingResult.paths[_alternativeRoute].points.coordinates[instruction.interval[0]][1], Lon = _routingResult.paths[_alternativeRoute].points.coordinates[instruction.interval[0]][0] };
                        }
                        else
                        {
                            FindClosestPoint(new Coordinate(_routingResult.paths[_alternativeRoute].points.coordinates[instruction.interval[0]][1],
                                _routingResult.paths[_alternativeRoute].points.coordinates[instruction.interval[0]][0]),
                                out int i, _stations.Select(s => s.Coordinate).ToArray());
                            return _stations[i];
                        }
                    };
                    if (_routingResult != null)
                    {
                        int instructionscount = _routingResult.paths[_alternativeRoute].instructions.Length;
                        int detectedrwprecord = 0;
                        int nameindex = 0;
                        foreach (Instruction rt in _routingResult.paths[_alternativeRoute].instructions)
                        {
                            // The mapped symbol is overridden below for the start, via-point and
                            // finish instructions.
                            eManeuver maneuver = GetManeuverSymbol(rt.sign, rt.text, rt.turn_angle);
                            nameindex++;
                            if (_resultDirectons.Count == 0)
                            {
                                // The first instruction always maps to the first station and is
                                // marked as the start, whatever its sign.
                                rwp = _stations[0];
                                maneuver = eManeuver.Start;
                            }
                            else if (rt.sign == 5) //Reached via point
                            {
                                detectedrwprecord++;
                                rwp = routewaypoint_detected(detectedrwprecord, rt);
                                maneuver = eManeuver.IntermidiateDest;
                            }
                            else if (rt.sign == 4) //Finish
                            {
                                // The finish is always treated as the last station, both for the
                                // counter and for the maneuver.
                                detectedrwprecord = _stations.Count - 1;
                                rwp = routewaypoint_detected(detectedrwprecord, rt);
                                maneuver = eManeuver.Destination;
                            }
                            else
                            {
                                // Plain turns get a new read-only waypoint at the instruction's
                                // first point, named by its 1-based instruction position.
                                rwp = new RouteWaypoint()
                                {
                                    Name = "rwp_" + nameindex.ToString(),
                                    Lat = _routingResult.paths[_alternativeRoute].points.coordinates[rt.interval[0]][1],
                                    Lon = _routingResult.paths[_alternativeRoute].points.coordinates[rt.interval[0]][0],
                                    Flags = (int)eFlags.ReadOnly
                                };
                            }
                            rwp.TotalMeters = total_meters;
                            rwp.TotalSeconds = total_seconds;
                            rwp.Info = rt.text;
                            // Only this leading label is replaced; other instruction text is kept
                            // as received.
                            if (rt.text.StartsWith("Waypoint "))
                            {
                                rwp.Info = rt.text.Replace("Waypoint ", "Point ");
                            }
                            rwp.ManeuverType = maneuver;
                            rwp.ManeuverRoundaboutExit = rt.exit_number;
                            _resultDirectons.Add(rwp);
                            total_meters += rt.distance;
                            // Milliseconds are cut to whole seconds per instruction before
                            // summing, so 1999 ms adds 1 second.
                            total_seconds += rt.time / 1000;
                        }
                    }
                    else if (_stations?.Count == 1)
                    {
                        // With no routing result, a single station still yields a one-entry list.
                        _resultDirectons.Add(_stations[0]);
                    }
                }
                return _resultDirectons;
            }
            set
            {
                _resultDirectons = value;
            }
        }

        /// <summary>
        /// Turns HTML into plain text by dropping every character from '&lt;' up to and including
        /// '&gt;'. Each "&lt;div " is first prefixed with ", " so text from separate blocks stays
        /// apart, e.g. "Turn &lt;b&gt;left&lt;/b&gt;&lt;div class=x&gt;onto A&lt;/div&gt;" becomes
        /// "Turn left, onto A".
        /// </summary>
        private string GetInstruction(string html_instruction)
        {
            if (html_instruction.Contains("<div "))
            {
                html_instruction = html_instruction.Replace("<div ", ", <div ");
            }
            string instruction = "";
            bool b = true;
            foreach (char c in html_instruction)
            {
                if (c == '<')
                {
                    b = false;
                }
                else if (c == '>')
                {
                    b = true;
                }
                else if (b)
                {
                    instruction += c;
                }
            }
            return instruction;
        }

        /// <summary>
        /// Maps a Graphhopper instruction sign to a maneuver symbol; signs not listed here give
        /// Straight.
        /// </summary>
        private eManeuver GetManeuverSymbol(int maneuver, string instruction, float turn_angle)
        {
            switch (maneuver)
            {
                case 0: // Straight
                    return eManeuver.Straight;
                case 1:
                    return eManeuver.HalfRight;
                case -1:
                    return eManeuver.HalfLeft;
                case 2: // Go right || Exit a roundabout to the right
                    return eManeuver.Right;
                case -2:// Go left || Exit a roundabout to the left
                    return eManeuver.Left;
                case 3: // Turn sharp right
                    return eManeuver.SharpRight;
                case -3:
                    return eManeuver.SharpLeft;
                case 4: // The finish instruction before the last point
                    return eManeuver.Destination;
                case 5: // The instruction before a via point
                    return eManeuver.IntermidiateDest;
                case 6: // Enter a roundabout for 1st,...,Nth exit (see the exit property). If the roundabout is left-hand traffic the instruction sign may be changed e.g. to turn left instead of right
                        //ExitFirst,ExitSecond,ExitThird,...,ExitNth,
                        //These exit instructions are used for the side of street towards the outer of the roundabout e.g. right in right-hand traffic)
                        //ExitLeftFirst,ExitLeftSecond,ExitLeftThird,...,EntLeftNth,
                        //These exit instructions are used for the side of street towards the island of the roundabout e.g. right in left-hand traffic)

                    double angle = Math.Abs(turn_angle * 180 / Math.PI);
                    // The turn angle is converted from radians to absolute degrees and sorted into
                    // sectors of 22.5 degrees. Example: -1.57 rad is about 89.95 degrees, which is
                    // between 3 and 5 sectors (67.5 and 112.5), and the negative sign gives
                    // RoundAboutRight0300. Positive angles use the Left symbols, and an angle of
                    // exactly 0 returns RoundAbout.
                    double degrees = 360.0 / 16;
                    if (turn_angle < 0)
                    {
                        if (angle < 3 * degrees)
                        {
                            return eManeuver.RoundAboutRight0430;
                        }
                        if (angle < 5 * degrees)
                        {
                            return eManeuver.RoundAboutRight0300;
                        }
                        if (angle < 7 * degrees)
                        {
                            return eManeuver.RoundAboutRight0130;
                        }
                        if (angle < 9 * degrees)
                        {
                            return eManeuver.RoundAboutRight1200;
                        }
                        if (angle < 11 * degrees)
                        {
                            return eManeuver.RoundAboutRight1030;
                        }
                        if (angle < 13 * degrees)
                        {
                            return eManeuver.RoundAboutRight0900;
                        }
                        if (angle < 15 * degrees)
                        {
                            return eManeuver.RoundAboutRight0730;
                        }
                    }
                    else if (turn_angle > 0)
                    {
                        if (angle < 3 * degrees)
                        {
                            return eManeuver.RoundAboutLeft0730;
                        }
                        if (angle < 5 * degrees)
                        {
                            return eManeuver.RoundAboutLeft0900;
                        }
                        if (angle < 7 * degrees)
                        {
                            return eManeuver.RoundAboutLeft1030;
                        }
                        if (angle < 9 * degrees)
                        {
                            return eManeuver.RoundAboutLeft1200;
                        }
                        if (angle < 11 * degrees)
                        {
                            return eManeuver.RoundAboutLeft0130;
                        }
                        if (angle < 13 * degrees)
                        {
                            return eManeuver.RoundAboutLeft0300;
                        }
                        if (angle < 15 * degrees)
                        {
                            return eManeuver.RoundAboutLeft0430;
                        }
                    }
                    else
                    {
                        return eManeuver.RoundAbout;
                    }
                    //unfortunately graphhopper doesnt set the angle but provides the exit instead
                    if (instruction.Contains("usfahrt 1") || instruction.Contains("exit 1"))
                    {
                        // Reached only for angles of 337.5 degrees or more; the exit number is
                        // then read from the instruction text, and text with no matching exit
                        // gives RoundAbout.
                        return eManeuver.RoundAboutRight1;
                    }
                    if (instruction.Contains("usfahrt 2") || instruction.Contains("exit 2"))
                    {
                        return eManeuver.RoundAboutRight2;
                    }
                    if (instruction.Contains("usfahrt 3") || instruction.Contains("exit 3"))
                    {
                        return eManeuver.RoundAboutRight3;
                    }
                    if (instruction.Contains("usfahrt 4") || instruction.Contains("exit 4 "))
                    {
                        return eManeuver.RoundAboutRight4;
                    }
                    if (instruction.Contains("usfahrt 5") || instruction.Contains("exit 5 "))
                    {
                        return eManeuver.RoundAboutRight5;
                    }
                    return eManeuver.RoundAbout;
                // Keep, U-turn and the -99 and -98 signs map straight to symbols without looking
                // at angle or text.
                case 7:
                    return eManeuver.KeepRight;
                case -99:
                    return eManeuver.Straight;
                case -98:
                    return eManeuver.UTurnLeft;
                case -7:
                    return eManeuver.KeepLeft;
                case -8:
                    return eManeuver.UTurnLeft;
                default:
                    break;
            }
            return eManeuver.Straight;
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
        #region
        /// <summary>
        /// Property names match the JSON field names so DeserialiseJsonString can fill these
        /// classes directly.
        /// </summary>
        public class GraphhopperRoutingResult
        {
            public Hints hints { get; set; }
            public Path[] paths { get; set; }
            public Info info { get; set; }
        }

        public class Hints
        {
            public string visited_nodesaverage { get; set; }
            public string visited_nodessum { get; set; }
        }

        public class Info
        {
            public int took { get; set; }

            public string[] copyrights { get; set; }
        }

        public class Path
        {
            public Instruction[] instructions { get; set; }
            public float descend { get; set; }
            public float ascend { get; set; }
            public float distance { get; set; }
            public float[] bbox { get; set; }
            public float weight { get; set; }
            public bool points_encoded { get; set; }
            public Points points { get; set; }
            public int transfers { get; set; }
            public object[] legs { get; set; }
            public Details details { get; set; }
            public long time { get; set; }
            public Snapped_Waypoints snapped_waypoints { get; set; }
        }

        public class Points
        {
            /// <summary>
            /// Plain coordinate arrays, because the request sets points_encoded=false.
            /// </summary>
            public float[][] coordinates { get; set; }
            public string type { get; set; }
        }

        public class Details
        {
            /// <summary>
            /// Each entry is [from index, to index, value], read positionally in ResultTrack.
            /// </summary>
            public object[][] surface { get; set; }
            public object[][] road_class { get; set; }
            public object[][] unpaved { get; set; }
        }

        public class Snapped_Waypoints
        {
            public float[][] coordinates { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// interval indexes into points.coordinates, and time is in milliseconds; turn_angle is
        /// treated as radians by GetManeuverSymbol.
        /// </summary>
        public class Instruction
        {
            public float distance { get; set; }
            public float heading { get; set; }
            public int sign { get; set; }
            public int[] interval { get; set; }
            public string text { get; set; }
            public int time { get; set; }
            public string street_name { get; set; }
            public int exit_number { get; set; }
            public bool exited { get; set; }
            public float turn_angle { get; set; }
            public float last_heading { get; set; }
        }

        public class GraphhopperError
        {
            public string message { get; set; }
            public Hint[] hints { get; set; }
            /// <summary>
            /// Returns the message followed by each hint's message and details that it does not
            /// already contain, joined with ", ".
            /// </summary>
            public override string ToString()
            {
                string msg = message;
                if (hints != null)
                {
                    foreach (Hint h in hints)
                    {
                        if (!msg.Contains(h.message))
                        {
                            AddToString(ref msg, ", ", h.message);
                        }
                        if (!msg.Contains(h.details))
                        {
                            AddToString(ref msg, ", ", h.details);
                        }
                    }
                }
                return msg;
            }
        }

        /// <summary>
        /// One entry of the error's hint list, each holding a message and details.
        /// </summary>
        public class Hint
        {
            public string message { get; set; }
            public string details { get; set; }
        }
        #endregion
    }
}
