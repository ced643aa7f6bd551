/*
 * Computes on-road routes by asking an online directions service for an XML answer, then turns
 * that answer into a point track, turn-by-turn waypoints and summary text. CalcRouteAsync or
 * CalcRoute first clear every cached result, take the stations from the given waypoints and check
 * how many there are. Between 2 and 23 stations, DoCalcRoute builds the request URL, downloads the
 * answer and deserializes it into the nested xml classes. ResultTrack and ResultDirectons are then
 * built lazily from that stored answer, for the route selected by _alternativeRoute, and
 * SetAlternativeRoute clears both caches so they are rebuilt. On the first position,
 * ProcessNewLocation and NewLocation create guidance from the track and directions, and every step
 * shares one NaviStatus object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.IO;
using System.Xml.Serialization;
using System.Xml;

using LanraVia.Localization;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;


#pragma warning disable 1591                            // no xml comment

namespace LanraVia.Navi
{
    /// <summary>
    /// Route engine for the online service. Results are kept in private caches that the calculation
    /// methods and SetAlternativeRoute reset, and the public getters fill them on first access.
    /// </summary>
    public class NaviGoogle : INavi, IDisposable
    {
        /// <summary>
        /// Callback that receives the status. CalcRoute calls it directly in every branch, so it
        /// must be set before CalcRoute is used. DoCalcRoute calls it only when it is set.
        /// </summary>
        public Action<NaviStatus> StatusAction { get; set; }
        /// <summary>
        /// Returns the current status object. Each calculation replaces _status with a new
        /// instance, so a reference kept from an earlier call does not see later results.
        /// </summary>
        public NaviStatus Status { get { return _status; } }
        public OptionFlags Engine { get { return OptionFlags.EngineOnroadGoogle; } }

        /// <summary>
        /// This object is the one passed to DirectionsOnroad and the one filled by DoCalcRoute and
        /// Summary. It is replaced at the start of every calculation.
        /// </summary>
        NaviStatus _status = new NaviStatus();

        #region Init
        /// <summary>
        /// With a null route or a route without a track, ResultOk stays false, so location updates
        /// do nothing until a route is calculated.
        /// </summary>
        public NaviGoogle(Route route, List<RouteWaypoint> rwps)
        {
            // Rebuilds from a stored route: the track is copied and the given waypoints become the
            // directions; there is no service result behind them.
            if (route != null && route.Navitrack != null)
            {
                _status.ResultOk = true;
                _status.ResultSummary = route.Summary;
                // Assigning through the setter fills the directions cache, so the getter never
                // tries to build directions from a service answer that does not exist here.
                ResultDirectons = rwps;

                // Filling _resultTrack makes ResultTrack return this copy instead of decoding
                // polylines, because that getter only builds when the cache is null.
                _resultTrack = new Segment(route.Navitrack);

            }
        }

        /// <summary>
        /// Offers three profiles, each combining this engine's flag with one vehicle: car set to
        /// fastest, walking and bicycle.
        /// </summary>
        public List<Profile> GetSupportedProfiles()
        {
            return new List<Profile>
            {
                new Profile(Engine | OptionFlags.VehicleCar | OptionFlags.VehicleFastest),
                new Profile(Engine | OptionFlags.VehicleWalking),
                new Profile(Engine | OptionFlags.VehicleBicycle)
            };
        }

        /// <summary>
        /// Returns the same five options whatever profile is passed. DoCalcRoute turns them into
        /// the avoid, departure_time and alternatives parameters.
        /// </summary>
        public List<MoreOptionFlags> GetSupportedOptions(Profile profile)
        {
            return new List<MoreOptionFlags>
            {
                MoreOptionFlags.OptionAvoidFerries,
                MoreOptionFlags.OptionAvoidToll,
                MoreOptionFlags.OptionAvoidHighway,
                MoreOptionFlags.OptionAvoidTraffic,                                                   
                MoreOptionFlags.AlternativeRoutes
            };
        }

        /// <summary>
        /// Variant that returns the status instead of reporting it through a callback. Without a
        /// result it returns the status unchanged.
        /// </summary>
        public NaviStatus ProcessNewLocation(Coordinate newlocation)
        {
            if(_status.ResultOk)
            {
                // Guidance is created when the first position arrives and uses the track and
                // directions as they are at that time.
                if (_directions == null)
                {
                    _directions = new DirectionsOnroad(ResultTrack, ResultDirectons, _status);
                }
                // Each position, the first included, is passed on to the guidance object, which
                // was given this same _status when it was created.
                _directions.NewLocation(newlocation);
            }


            // The same object is returned whether or not a route exists, so callers check
            // ResultOk.
            return _status;
        }

        /// <summary>
        /// Callback variant of ProcessNewLocation. locationaction is called without a null check,
        /// so it must not be null.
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

            // Called even when there is no result, so the caller always gets the status.
            locationaction(_status);
        }
        #endregion

        #region Calc

        /// <summary>
        /// Stations of the last calculation. ResultDirectons reuses these very objects as start,
        /// intermediate and destination waypoints, and overwrites their Info, ManeuverType and
        /// totals.
        /// </summary>
        List<RouteWaypoint> _stations;
        /// <summary>
        /// Cache for ResultDirectons. null means the getter builds it again on next access.
        /// </summary>
        List<RouteWaypoint> _resultDirectons = null;
        /// <summary>
        /// Cache for ResultTrack, also filled by ResultTrack_0 and by the constructor.
        /// </summary>
        Segment _resultTrack = null;
        /// <summary>
        /// Guidance object built lazily from the track and directions. It is cleared whenever they
        /// change.
        /// </summary>
        IDirections _directions = null;
        
        /// <summary>
        /// Awaitable calculation. It returns the status after the download has finished, and
        /// DoCalcRoute has also reported that status through StatusAction by then.
        /// </summary>
        public async Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress)
        {
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _googleResult = null;
            _alternativeRoute = 0;
            _alternativeSegments = null;
            // Resets all cached state so results from an earlier request are never mixed with this
            // one.
            _status = new NaviStatus() { ResultOk = false };

            // Only the list returned by RouteEx.JustStations is counted and sent to the service.
            // rwps itself is still passed to QuickCalc.
            _stations = RouteEx.JustStations(rwps);

            // Limit on the number of stations in one request; larger lists are refused before any
            // request is sent.
            int maxsize = 23;       // see https://developers.google.com/maps/documentation/directions/intro#Limits

            // No stations counts as a success with an empty-text summary, so the caller does not
            // treat it as an error.
            if (_stations.Count == 0)
            {
                _status.ResultSummary = AppResources.TextEmpty;
                _status.ResultOk = true;
            }
            else if (_stations.Count == 1)
            {
                // A single station needs no request. It is reported as one point, and
                // ResultDirectons later returns just that station.
                _status.ResultSummary = DbHelper.CountRecords(EnumsConsts.eDatatypes.RouteWP, _stations.Count);
                _status.ResultOk = true;
                _status.CountPoints = 1;
            }
            else if (_stations.Count <= maxsize)
            {
                // IsBusy is cleared in the finally block of DoCalcRoute.
                _status.IsBusy = true;                
                // Progress starts at 0 with the station count. For example, 5 stations give the
                // calculating text with "5" and "Google".
                progress?.Invoke(string.Format(AppResources.NaviCalculating,_stations.Count.ToString(), "Google"), eReportStatus.Busy, 0);

                if (profile.QuickCalc)
                {
                    // Quick calculation gives a result without asking the online service.
                    NaviOffroad.QuickCalc(rwps, profile, progress, ref _status, ref _resultDirectons, ref _resultTrack);
                }
                else
                {
                    // Awaiting here means the returned _status already holds the outcome or the
                    // error message.
                    await DoCalcRoute(_stations, profile);
                }
            }
            else
            {
                // For example, 24 stations stop here: ResultOk stays false and the summary text
                // gives the limit.
                _status.ResultSummary = string.Format("not more than {0} stations.", maxsize);
            }

            return _status;
        }

        /// <summary>
        /// Fire-and-forget variant that reports every outcome through StatusAction. Unlike
        /// CalcRouteAsync it never checks profile.QuickCalc, so it always asks the service when
        /// there are 2 to 23 stations.
        /// </summary>
        public void CalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            _resultDirectons = null;
            _resultTrack = null;
            _directions = null;
            _googleResult = null;
            _alternativeRoute = 0;
            _alternativeSegments = null;
            _status = new NaviStatus() { ResultOk = false };

            _stations = RouteEx.JustStations(rwps);

            // Same limit as in CalcRouteAsync: lists of more than 23 stations are refused here as
            // well.
            int maxsize = 23;       // see https://developers.google.com/maps/documentation/directions/intro#Limits

            if (_stations.Count == 0)
            {
                _status.ResultSummary = AppResources.TextEmpty;
                _status.ResultOk = true;
                StatusAction(_status);
            }
            else if (_stations.Count == 1)
            {
                _status.ResultSummary = DbHelper.CountRecords(EnumsConsts.eDatatypes.RouteWP, _stations.Count);
                _status.ResultOk = true;
                _status.CountPoints = 1;
                StatusAction(_status);
            }
            else if (_stations.Count <= maxsize)
            {
                _status.IsBusy = true;
                // The calculating text goes into the summary here, because this variant has no
                // progress callback.
                _status.ResultSummary = string.Format(AppResources.NaviCalculating, _stations.Count.ToString(), "Google");
                StatusAction(_status);

                // Not awaited: the result comes back later through StatusAction once the download
                // finishes.
                DoCalcRoute(_stations, profile);
            }
            else
            {
                _status.ResultSummary = string.Format("not more than {0} stations.", maxsize);
                StatusAction(_status);
            }
        }

        // https://developers.google.com/maps/documentation/directions/intro#Speed
        private async Task DoCalcRoute(List<RouteWaypoint> rwps, Profile profile)
        {
            // Any exception from building the URL, the download or deserialization ends in the
            // catch block. The finally block then clears IsBusy and reports the status in every
            // case.
            try
            {
                // Each placeholder is replaced in turn. Most placeholders include their '&'
                // separator, so an unused option is removed together with it.
                string url = "https://maps.googleapis.com/maps/api/directions/xml?origin=%lat1,%lon1&destination=%lat2,%lon2&%waypoints&%mode&%avoid&%more&language=%lang&key=YOUR_GOOGLE_API_KEY";

                url = url.Replace("%lang", AppResources.ResourceLanguage);

                // Callers only reach here with at least two stations, so the first and last items
                // are distinct origin and destination.
                int rwpsCount = rwps.Count;
                int rwpsLast = rwpsCount - 1;
                url = url.Replace("%lat1", Units.FormatDouble5US(rwps[0].Lat));
                url = url.Replace("%lon1", Units.FormatDouble5US(rwps[0].Lon));
                url = url.Replace("%lat2", Units.FormatDouble5US(rwps[rwpsLast].Lat));
                url = url.Replace("%lon2", Units.FormatDouble5US(rwps[rwpsLast].Lon));

                // The flags are checked in this order. A profile carrying several vehicle flags
                // gets the first one that matches, with walking ahead of car.
                if (profile.HasFlag(OptionFlags.VehicleWalking))
                {
                    url = url.Replace("%mode&", "mode=walking&");
                }
                else if (profile.HasFlag(OptionFlags.VehicleCar))
                {
                    url = url.Replace("%mode&", "mode=driving&");
                }
                else if (profile.HasFlag(OptionFlags.VehicleBicycle))
                {
                    url = url.Replace("%mode&", "mode=bicycling&");
                }
                else if (profile.HasFlag(OptionFlags.VehiclePublic))
                {
                    url = url.Replace("%mode&", "mode=transit&");
                }
                else
                {
                    // Leaving the mode out makes the service use its default mode.
                    url = url.Replace("%mode&", "&");
                }


                // The three avoid options are joined with the '|' separator passed to AddToString.
                // Traffic is not an avoid value and is handled below.
                string avoids = "";
                if (profile.HasOption(MoreOptionFlags.OptionAvoidToll))
                {
                    HelperX.AddToString(ref avoids, "|", "tolls");
                }
                if (profile.HasOption(MoreOptionFlags.OptionAvoidFerries))
                {
                    HelperX.AddToString(ref avoids, "|", "ferries");
                }
                if (profile.HasOption(MoreOptionFlags.OptionAvoidHighway))
                {
                    HelperX.AddToString(ref avoids, "|", "highways");
                }
                // The prefix is only added when something is avoided. Otherwise the placeholder
                // and its '&' are replaced by an empty string.
                if (avoids != "")
                {
                    avoids = "avoid=" + avoids + "&";
                }
                url = url.Replace("%avoid&", avoids);


                string more = "";
                if (profile.HasOption(MoreOptionFlags.OptionAvoidTraffic))
                {
                    // Setting a departure time makes the service return duration_in_traffic, which
                    // Summary uses in place of the plain duration.
                    more += "departure_time=now&";
                }
                // Alternative routes are only asked for when there are no intermediate waypoints,
                // because the service only returns them in that case.
                if (profile.HasOption(MoreOptionFlags.AlternativeRoutes) && rwps.Count == 2)
                {
                    more += "alternatives=true&";
                }
                // An empty string removes the placeholder when neither option is set.
                url = url.Replace("%more&", more);

                string waypoints = "";
                // Only the stations between origin and destination are sent; they are joined with
                // '|'. With two stations the placeholder is simply removed.
                for (int i = 1; i <= rwpsLast - 1; i++)
                {
                    string latlon = Units.FormatDouble5US(rwps[i].Lat) + "," + Units.FormatDouble5US(rwps[i].Lon);
                    if (String.IsNullOrEmpty(waypoints))
                    {
                        waypoints = "&waypoints=" + latlon;
                    }
                    else
                    {
                        waypoints = waypoints + "|" + latlon;
                    }
                }
                // The placeholder is matched together with its leading '&', so removing it leaves
                // no double separator.
                url = url.Replace("&%waypoints", waypoints);


                var dnresult = await HelperWeb.DownloadAsyncResult(url, HelperWeb.eWhat.text);
                // On a failed download, ResultOk stays false and the download's error message
                // becomes the summary.
                if (dnresult.IsOk)
                {
                    // The root element must be named DirectionsResponse, the class name, because
                    // no XmlRoot attribute sets another name.
                    XmlSerializer serializer = new XmlSerializer(typeof(DirectionsResponse));
                    StringReader reader = new StringReader(dnresult.ResultAsString);
                    // The parsed answer is kept, because ResultTrack, ResultDirectons and
                    // AlternativeSegments all read it later.
                    _googleResult = (DirectionsResponse)serializer.Deserialize(reader);

                    // A status other than OK, for example a result with no routes, is shown to the
                    // user as the summary text.
                    if (_googleResult.status == "OK")
                    {
                        List<string> res = new List<string>();
                        // One summary per returned route; only route 0 also fills the length,
                        // duration and point count.
                        for (int i = 0; i < _googleResult.routes.Count(); i++)
                        {
                            // Summary(0) runs first and fills the length, duration and point count
                            // in _status. Each summary text follows the position of its route.
                            res.Add(Summary(i));
                        }
                        // The summaries are in the same order as the routes, so a list index can
                        // be passed to SetAlternativeRoute.
                        _status.ResultSummaries = res;
                        _status.ResultOk = true;
                    }
                    else
                    {
                        _status.ResultSummary = _googleResult.status;
                    }
                }
                else
                {
                    _status.ResultSummary = dnresult.ErrorMessage;
                }
                // Returns here on the normal path, but the finally block still clears IsBusy and
                // reports the status.
                return;
            }
            catch (Exception x)
            {
                // The exception is stored for the caller. ResultOk is only set after all summaries
                // succeed, so a failure leaves it false.
                _status.Error = x;
            }
            finally
            {
                // Runs after the normal return as well, so a busy state is never left set after
                // the download.
                _status.IsBusy = false;
                StatusAction?.Invoke(_status);
            }
        }
        #endregion

        #region alternatives

        /// <summary>
        /// Index into _googleResult.routes of the route the track and directions are built from. 0
        /// is the first route.
        /// </summary>
        int _alternativeRoute;
        /// <summary>
        /// Cache of the tracks of the routes that are not selected. SetAlternativeRoute clears it.
        /// </summary>
        Segments _alternativeSegments;

        /// <summary>
        /// index must lie within the returned routes, because the getters use it to index routes
        /// without a check.
        /// </summary>
        public void SetAlternativeRoute(int index)
        {
            // Clears the cached track and directions so both are rebuilt from the newly chosen
            // route on next access.
            _resultDirectons = null;
            _resultTrack = null;
            _alternativeRoute = index;
            _alternativeSegments = null;
            _directions = null;
        }

        /// <summary>
        /// Example: with 3 routes and route 1 selected, the result holds the tracks of routes 0 and
        /// 2.
        /// </summary>
        public Segments AlternativeSegments
        {
            get
            {
                if (_alternativeSegments == null)
                {
                    if (_googleResult?.routes == null)
                    {
                        // This empty result is not cached, so a call made after a successful
                        // calculation still builds the list.
                        return new Segments();
                    }
                    // Keeps the selected index so that it can be restored after the loop has
                    // walked every route.
                    int save = _alternativeRoute;
                    _alternativeSegments = new Segments();                    
                    // Uses the _alternativeRoute field itself as the loop counter, because
                    // ResultTrack reads that field. It is reset to the selected index afterwards,
                    // and the cached track cleared so it is rebuilt for the selected route.
                    for (_alternativeRoute = 0; _alternativeRoute < _googleResult.routes.Count(); _alternativeRoute++)
                    {
                        _resultTrack = null;
                        // Only the routes not currently selected are collected, for showing the
                        // alternatives beside the chosen route.
                        if (_alternativeRoute != save)
                        {
                            // Reading ResultTrack here builds the track for the index currently in
                            // _alternativeRoute. It only rebuilds because _resultTrack was cleared
                            // just above.
                            _alternativeSegments.Add(ResultTrack);
                        }
                    }
                    _alternativeRoute = save;
                    _resultTrack = null;
                }
                return _alternativeSegments;
            }
        }
        #endregion

        #region google xml

        /// <summary>
        /// Parsed service answer. It is null until a download succeeds, and every calculation
        /// resets it.
        /// </summary>
        private DirectionsResponse _googleResult;        

        /// <summary>
        /// Builds the summary text of one route. For route 0 it also stores the route's totals in
        /// _status, which is why DoCalcRoute calls it with index 0 first.
        /// </summary>
        private string Summary(int routeindex=0)
        {
            gmRoute route = _googleResult.routes[routeindex];
            if (routeindex == 0)
            {
                // Total length is the sum of the leg lengths. For example, legs of 1200 m and 800
                // m give 2000.
                _status.LengthMeters = route.legs.Sum(l => l.distance.meter);
                /// s. https://developers.google.com/maps/documentation/directions/
                _status.DurationSeconds = route.legs.Sum(l => { return l.duration_in_traffic != null ? l.duration_in_traffic.seconds : l.duration.seconds; });                
                // This counts steps, that is, instructions, not decoded polyline points.
                _status.CountPoints = route.legs.Sum(l => l.steps.Length);
            }
            // The format receives distance {0}, duration {1}, station count {2} and step count
            // {3}. The station count is legs + 1, so 2 legs give 3 stations.
            return String.Format(AppResources.TextRouteSummary + " ({3})",
                Units.ToStringDist(route.legs.Sum(l => l.distance.meter)),
                Units.ToStringDuration(TimeSpan.FromSeconds(route.legs.Sum(l => { return l.duration_in_traffic != null ? l.duration_in_traffic.seconds : l.duration.seconds; }))),
                route.legs.Count() + 1,
                route.legs.Sum(l => l.steps.Length));
        }

        /// <summary>
        /// Decodes the polyline of every step of the selected route into one point track. Each
        /// point carries the step's speed, the course from the last kept point, and the running
        /// distance and time.
        /// </summary>
        public Segment ResultTrack
        {
            get
            {
                if (_resultTrack == null)
                {
                    // Without an answer the cache stays null, so every call returns a new empty
                    // segment until a result arrives.
                    if(_googleResult?.routes != null)
                    {
                        _resultTrack = new Segment();
                        StringBuilder sb = new StringBuilder();
                        // These values run across every leg and step, so the totals keep growing
                        // from the start of the route to its end.
                        double speed = 0;
                        double cs = 0;
                        double tm = 0;
                        TimeSpan ts = new TimeSpan();
                        IMarkPoint smp = null;
                        // Only the selected route is decoded. AlternativeSegments changes
                        // _alternativeRoute to decode the others.
                        foreach (var leg in _googleResult.routes[_alternativeRoute].legs)
                        {
                            foreach (var step in leg.steps)
                            {
                                if (step.duration.seconds > 0)
                                {
                                    // Speed in km/h from the step's own distance and time: 500 m
                                    // in 60 s gives 500/60*3.6 = 30 km/h. A step with zero
                                    // duration keeps the previous step's speed.
                                    speed = (double)step.distance.meter / step.duration.seconds * 3.6;
                                }
                                sb.Append(step.polyline.points + "\n");
                                var points = GooglePoly.DecodePolyline(step.polyline.points);
                                foreach (IMarkPoint item in points)
                                {
                                    bool keep = true;
                                    // The very first point has no predecessor, so it is kept with
                                    // zero distance, time and course.
                                    if (smp != null)
                                    {
                                        double dm = Calculations.CalcDistanceMeter(smp.Coordinate, item.Coordinate);
                                        tm += dm;
                                        if (step.distance.meter > 0)
                                        {
                                            // Time is spread over the step in proportion to
                                            // distance: 20 m of a 200 m, 40 s step adds 4 s.
                                            // Zero-length steps add no time, which avoids dividing
                                            // by zero.
                                            double sec = dm / step.distance.meter * step.duration.seconds;
                                            ts += TimeSpan.FromSeconds(sec);
                                        }
                                        cs = Calculations.CalcCourse(smp.Coordinate, item.Coordinate);  // why has google poly not Course-Field
                                        // Points less than 1 m from the last kept point are
                                        // dropped, because step polylines repeat their joining
                                        // point and a zero distance gives no usable course.
                                        // Distance and time are still added, so the totals stay
                                        // correct.
                                        keep = dm > 1;
                                    }
                                    if (keep)
                                    {
                                        // Only kept points receive values. A dropped point's
                                        // distance and time are already in tm and ts, so the next
                                        // kept point carries them.
                                        item.Speed = speed;
                                        item.Course = cs;
                                        item.TotalMeters = tm;
                                        item.TotalSeconds = ts.TotalSeconds;
                                        // Tags each point with the route index so tracks from
                                        // different alternatives can be told apart.
                                        item.IdParent = _alternativeRoute;
                                        _resultTrack.Add(item);
                                        smp = item;
                                    }
                                }
                            }
                        }
                    }
                }
                // Never returns null, so callers get an empty segment when there is no result yet.
                return _resultTrack ?? new Segment();
            }
        }


        /// <summary>
        /// Builds the same track as ResultTrack and shares its _resultTrack cache, so whichever
        /// getter runs first fills it. Unlike ResultTrack, it caches an empty segment when there is
        /// no answer and it does not set IdParent.
        /// </summary>
        public Segment ResultTrack_0
        {
            get
            {
                if (_resultTrack == null)
                {
                    _resultTrack = new Segment();
                    StringBuilder sb = new StringBuilder();
                    if (_googleResult != null && _googleResult.routes != null)
                    {
                        double speed = 0;
                        double cs = 0;
                        double tm = 0;
                        TimeSpan ts = new TimeSpan();
                        IMarkPoint smp = null;
                        foreach (var leg in _googleResult.routes[_alternativeRoute].legs)
                        {
                            foreach (var step in leg.steps)
                            {
                                if (step.duration.seconds > 0)
                                {
                                    speed = (double)step.distance.meter / step.duration.seconds * 3.6;
                                }
                                sb.Append(step.polyline.points + "\n");
                                var points = GooglePoly.DecodePolyline(step.polyline.points);
                                foreach (IMarkPoint item in points)
                                {
                                    bool keep = true;
                                    if (smp != null)
                                    {
                                        double dm = Calculations.CalcDistanceMeter(smp.Coordinate, item.Coordinate);
                                        tm += dm;
                                        double sec = dm / step.distance.meter * step.duration.seconds;
                                        ts += TimeSpan.FromSeconds(sec);
                                        cs = Calculations.CalcCourse(smp.Coordinate, item.Coordinate);  // why has google poly not Course-Field
                                        keep = dm > 1;
                                    }
                                    if (keep)
                                    {
                                        item.Speed = speed;
                                        item.Course = cs;
                                        item.TotalMeters = tm;
                                        item.TotalSeconds = ts.TotalSeconds;
                                        _resultTrack.Add(item);
                                        smp = item;                               
                                    }
                                }
                            }
                        }
                    }
                }
                return _resultTrack;
            }
        }

        /// <summary>
        /// Builds one waypoint per step of the selected route, plus a final destination waypoint.
        /// Each carries an instruction, a maneuver and the distance and time from the start.
        /// </summary>
        public List<RouteWaypoint> ResultDirectons
        {
            get
            {
                if (_resultDirectons == null)
                {
                    // Running totals over all steps. Seconds are whole numbers because step
                    // durations are integers.
                    double meters = 0;
                    int seconds = 0;

                    _resultDirectons = new List<RouteWaypoint>();
                    RouteWaypoint rwp = null;

                    if (_googleResult != null && _googleResult.routes != null)
                    {
                        int legslast = _googleResult.routes[_alternativeRoute].legs.Length - 1;
                        int iStations = 0;
                        for (int ileg = 0; ileg <= legslast; ileg++)
                        {
                            int stepslast = _googleResult.routes[_alternativeRoute].legs[ileg].steps.Length - 1;
                            for (int istep = 0; istep <= stepslast; istep++)
                            {
                                var step = _googleResult.routes[_alternativeRoute].legs[ileg].steps[istep];

                                // New waypoints are named by their position in the list. For
                                // example, the fifth entry gets "rwp_5".
                                int num = _resultDirectons.Count + 1;

                                // The first step of each leg starts at a station, so the station
                                // object is reused instead of creating a new waypoint. The legs
                                // are matched to _stations by position, which assumes one leg per
                                // pair of stations.
                                if (ileg == 0 && istep == 0)
                                {
                                    iStations = 0;
                                    rwp = _stations[iStations];
                                    rwp.Info = GetInstruction(step.html_instructions);
                                    rwp.ManeuverType = GetManeuverSymbol(step.maneuver, "");
                                }
                                else if (istep == 0)
                                {
                                    iStations += 1;
                                    rwp = _stations[iStations];
                                    rwp.Info = GetInstruction(step.html_instructions);
                                    rwp.ManeuverType = eManeuver.IntermidiateDest;
                                }
                                else
                                {
                                    // Steps inside a leg get a new waypoint at the step's start
                                    // location.
                                    rwp = new RouteWaypoint()
                                    {
                                        Name = "rwp_" + num.ToString(),
                                        Lat = step.start_location.lat,
                                        Lon = step.start_location.lng,
                                        Flags = 262144
                                    };
                                    rwp.Info = GetInstruction(step.html_instructions);
                                    // The cleaned instruction is passed along so the maneuver can
                                    // be guessed when the service leaves it out.
                                    rwp.ManeuverType = GetManeuverSymbol(step.maneuver, rwp.Info);
                                    rwp.ManeuverRoundaboutExit = GetRoundaboutExit(step.maneuver, rwp.Info);
                                }


                                // Totals are taken before this step's own distance and time are
                                // added, so each waypoint holds the distance and time needed to
                                // reach it.
                                rwp.TotalMeters = meters;
                                rwp.TotalSeconds = seconds;
                                // Example: one leg with steps of 100, 200 and 300 m gives totals
                                // of 0, 100 and 300, then a destination with 600.
                                _resultDirectons.Add(rwp);

                                meters += step.distance.meter;
                                seconds += step.duration.seconds;

                                // After the last step the final station is added as the
                                // destination, carrying the full route totals.
                                if (ileg == legslast && istep == stepslast)
                                {
                                    // The destination is always the last station, whichever leg is
                                    // being processed.
                                    iStations = _stations.Count - 1;
                                    rwp = _stations[iStations];
                                    rwp.Info = AppResources.NaviTextDest;
                                    rwp.TotalMeters = meters;
                                    rwp.TotalSeconds = seconds;
                                    rwp.ManeuverType = eManeuver.Destination;
                                    _resultDirectons.Add(rwp);
                                }
                            }
                        }

                    }
                    else if (_stations?.Count == 1)
                    {
                        // Without an answer and with exactly one station, the directions are that
                        // station alone. With no stations the list stays empty.
                        _resultDirectons.Add(_stations[0]);
                    }
                }
                return _resultDirectons;
            }
            // Used by the constructor to supply stored directions. Assigning null makes the getter
            // rebuild from the answer.
            set
            {
                _resultDirectons = value;
            }
        }

        /// <summary>
        /// Turns the service's HTML instruction into plain text. Example: "Turn
        /// &lt;b&gt;left&lt;/b&gt; onto X&lt;div x&gt;Toll road&lt;/div&gt;" becomes "Turn left
        /// onto X, Toll road".
        /// </summary>
        private string GetInstruction(string html_instruction)
        {
            // Puts a comma before nested div parts, such as notes, so they stay readable once the
            // tags are removed.
            if (html_instruction.Contains("<div "))                
            {
                html_instruction = html_instruction.Replace("<div ", ", <div ");
            }

            string otext = "";
            bool append = true;
            // Removes tags by skipping everything from '<' to '>'. Entities such as &amp; are left
            // as they are.
            foreach (char chr in html_instruction)
            {
                if (chr == '<')
                {
                    append = false;
                }
                else if (chr == '>')
                {
                    append = true;                    
                }
                else if (append)
                {
                    // Each kept character is appended to the string one at a time.
                    otext += chr;
                }
            }
            return otext;
        }

        /// <summary>
        /// Maps the service's maneuver name to the app's symbol. The first step of a route passes
        /// an empty instruction, so when its maneuver is missing nothing is guessed and it ends up
        /// as straight.
        /// </summary>
        private eManeuver GetManeuverSymbol(string maneuver, string instruction)
        {
            // The service sometimes leaves out maneuver; then the direction is guessed from
            // English or German words in the text.
            if (maneuver == null)
            {
                // Contains is case-sensitive, so only these exact lower-case words are matched.
                if (instruction.Contains("links") || instruction.Contains("left"))
                {
                    maneuver = "turn-left";
                }
                else if (instruction.Contains("rechts") || instruction.Contains("right"))
                {
                    maneuver = "turn-right";
                }
            }

            // Any guessed value from above flows into the same switch as names sent by the
            // service.
            switch (maneuver)
            {
                case "turn-sharp-left":
                    return eManeuver.SharpLeft;
                case "turn-left":
                    return eManeuver.Left;
                case "turn-sharp-right":
                    return eManeuver.SharpRight;
                case "turn-right":
                    return eManeuver.Right;

                case "uturn-right":
                    return eManeuver.UTurnRight;
                case "uturn-left":
                    return eManeuver.UTurnLeft;

                case "turn-slight-right":
                    return eManeuver.HalfRight;
                case "turn-slight-left":
                    return eManeuver.HalfLeft;

                case "ramp-right":
                    return eManeuver.RampRight;
                case "ramp-left":
                    return eManeuver.RampLeft;

                case "roundabout-left":
                    // The straight-on check comes before the exit number, so an instruction that
                    // contains both gives the straight variant.
                    if (instruction.Contains("geradeaus ") || instruction.Contains("straight "))
                    {
                        return eManeuver.RoundAboutLeft1200;
                    }
                    else if (instruction.Contains("erste ") || instruction.Contains("first "))
                    {
                        return eManeuver.RoundAboutLeft1;
                    }
                    else if (instruction.Contains("zweite ") || instruction.Contains("second "))
                    {
                        return eManeuver.RoundAboutLeft2;
                    }
                    else if (instruction.Contains("dritte ") || instruction.Contains("third "))
                    {
                        return eManeuver.RoundAboutLeft3;
                    }
                    else if (instruction.Contains("vierte ") || instruction.Contains("forth "))
                    {
                        return eManeuver.RoundAboutLeft4;
                    }
                    else if (instruction.Contains("fünfte ") || instruction.Contains("fifth "))
                    {
                        return eManeuver.RoundAboutLeft5;
                    }
                    else
                    {
                        return eManeuver.RoundAbout;
                    }

                // Same checks as the left-hand roundabout, using the right-hand symbols.
                case "roundabout-right":
                    if (instruction.Contains("geradeaus ") || instruction.Contains("straight "))
                    {
                        return eManeuver.RoundAboutRight1200;
                    }
                    if (instruction.Contains("erste ") || instruction.Contains("first "))
                    {
                        return eManeuver.RoundAboutRight1;
                    }
                    else if (instruction.Contains("zweite ") || instruction.Contains("second "))
                    {
                        return eManeuver.RoundAboutRight2;
                    }
                    else if (instruction.Contains("dritte ") || instruction.Contains("third "))
                    {
                        return eManeuver.RoundAboutRight3;
                    }
                    else if (instruction.Contains("vierte ") || instruction.Contains("forth "))
                    {
                        return eManeuver.RoundAboutRight4;
                    }
                    else if (instruction.Contains("fünfte ") || instruction.Contains("fifth "))
                    {
                        return eManeuver.RoundAboutRight5;
                    }
                    else
                    {
                        return eManeuver.RoundAbout;
                    }
                case "fork-right":
                    return eManeuver.ForkRight;
                case "fork-left":
                    return eManeuver.ForkLeft;

                case "merge":
                    return eManeuver.Merge;
                case "ferry-train":
                    return eManeuver.FerryTrain;
                case "ferry":
                    return eManeuver.Ferry;

                case "keep-left":
                    return eManeuver.KeepLeft;
                case "keep-right":
                    return eManeuver.KeepRight;

                case "straight":
                // Unknown or missing maneuvers are shown as straight.
                default:
                    return eManeuver.Straight;
            }
        }

        /// <summary>
        /// Returns the roundabout exit number read from the instruction text. Example: "take the
        /// second exit" gives 2.
        /// </summary>
        private int GetRoundaboutExit(string maneuver, string instruction)
        {
            // Only roundabout maneuvers give an exit number; 0 means none.
            if (maneuver == null)
            {
                return 0;
            }

            // Unlike GetManeuverSymbol, there is no straight-on check here, so the first ordinal
            // word found decides the number.
            if (maneuver == "roundabout-left" || maneuver == "roundabout-right")
            {
                if (instruction.Contains("erste ") || instruction.Contains("first "))
                {
                    return 1;
                }
                else if (instruction.Contains("zweite ") || instruction.Contains("second "))
                {
                    return 2;
                }
                else if (instruction.Contains("dritte ") || instruction.Contains("third "))
                {
                    return 3;
                }
                else if (instruction.Contains("vierte ") || instruction.Contains("forth "))
                {
                    return 4;
                }
                else if (instruction.Contains("fünfte ") || instruction.Contains("fifth "))
                {
                    return 5;
                }
            }
            return 0;
        }
        #endregion

        /// <summary>
        /// Nothing is held that needs releasing, so the method is empty.
        /// </summary>
        public void Dispose()
        {
        }

        #region xml

        /// <summary>
        /// Classes that mirror the service's XML answer for XmlSerializer. Field names match
        /// element names, and XmlElement on the arrays reads repeated elements that sit directly
        /// under their parent.
        /// </summary>
        [XmlType(AnonymousType = true)]
        public class DirectionsResponse
        {
            /// <summary>
            /// DoCalcRoute compares this text with "OK". Any other value becomes the summary.
            /// </summary>
            public string status;
            [XmlElement("route")]
            public gmRoute[] routes;
        }

        [XmlType(AnonymousType = true)]
        public class gmRoute
        {
            public string summary;
            public string copyrights;
            [XmlElement("leg")]
            public gmLeg[] legs;
        }

        [XmlType(AnonymousType = true)]
        public class gmLeg
        {
            /// <summary>
            /// Only distance, duration, duration_in_traffic and steps are read by the code above.
            /// </summary>
            public string start_address;
            public string end_address;
            public gmLocation start_location;
            public gmLocation end_location;
            public gmDuration duration;
            /// <summary>
            /// Stays null when the element is absent, which Summary uses to fall back to the plain
            /// duration.
            /// </summary>
            public gmDuration duration_in_traffic;
            public gmDistance distance;
            [XmlElement("step")]
            public gmStep[] steps;
        }

        [XmlType(AnonymousType = true)]
        public class gmStep
        {
            /// <summary>
            /// The code above reads start_location, polyline, duration, distance, html_instructions
            /// and maneuver.
            /// </summary>
            public string travel_mode;
            public gmLocation start_location;
            public gmLocation end_location;
            public gmPolyline polyline;
            public gmDuration duration;
            public gmDistance distance;
            public string html_instructions;
            /// <summary>
            /// Stays null when the element is absent, which makes GetManeuverSymbol guess from the
            /// text and GetRoundaboutExit return 0.
            /// </summary>
            public string maneuver;
        }

        /// <summary>
        /// Reads the element's value child, in meters.
        /// </summary>
        [XmlType(AnonymousType = true)]
        public class gmDistance
        {
            [XmlElement("value")]
            public int meter;
        }

        /// <summary>
        /// Reads the element's value child, in seconds.
        /// </summary>
        [XmlType(AnonymousType = true)]
        public class gmDuration
        {
            [XmlElement("value")]
            public int seconds;
        }

        [XmlType(AnonymousType = true)]
        public class gmLocation
        {
            /// <summary>
            /// Decimal degrees. ResultDirectons copies them into waypoint Lat and Lon.
            /// </summary>
            public double lat;
            public double lng;
        }

        [XmlType(AnonymousType = true)]
        public class gmPolyline
        {
            /// <summary>
            /// Encoded polyline string that GooglePoly.DecodePolyline turns into track points.
            /// </summary>
            public string points;
            public string levels;
        }
        #endregion
    }
}
