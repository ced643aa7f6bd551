/*
 * Answers a location search with weather from the OpenWeatherMap API, either the current
 * conditions or one forecast entry some hours ahead. Search reads the weather flags and hour from
 * the job's Tag, stores the unit choice in _windspeedMs for Parse, and routes to GetCurrent or
 * GetForecast. Both paths build a cache key from the rounded position, the current hour and the
 * flags, and download JSON only on a cache miss. They deserialize it into the nested types below,
 * and Parse turns each weather record into a Waypoint with an icon and a text label. One shared
 * instance comes from Instance, so its caches live for the process.
 */
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Portal.Weather
{
    public class OpenWeather : IOnlinePortal
    {
        //our user api key list
        public static string APIKEYQVX = "YOUR_OPENWEATHERMAP_API_KEY";

        /// <summary>
        /// Created on the first Instance call and returned to every later caller, so the caches and
        /// _windspeedMs are shared.
        /// </summary>
        private static IOnlinePortal _instance = null;
        /// <summary>
        /// Set by each Search from the UnitMS flag and read by Parse when it writes the wind text.
        /// </summary>
        private bool _windspeedMs;

        /// <summary>
        /// Forecast entries hold the whole parsed list for a key; current entries hold a single
        /// Waypoint.
        /// </summary>
        private ObjectCache<string, SearchResults> _cacheForecast = new ObjectCache<string, SearchResults>();
        private ObjectCache<string, Waypoint> _cacheCurrent = new ObjectCache<string, Waypoint>();
        public static IOnlinePortal Instance()
        {
            if (_instance == null) { _instance = new OpenWeather(); }
            return _instance;
        }
        public string Description => "Weather data from OpenWeatherMap.org";


        public List<Category> Categories { get; } = new List<Category>() { };

        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;

        /// <summary>
        /// A Tag that is not a Parameter leaves hour 0 and default flags, so the current weather is
        /// fetched.
        /// </summary>
        public async Task<SearchResults> Search(SearchJob thissearch)
        {

            Portal.Weather.Parameter p = thissearch.Tag as Portal.Weather.Parameter;
            _windspeedMs = p != null && p.What.HasFlag(eWhatWeather.UnitMS);
            int hour = (p != null ? p.Hour : 0);
            eWhatWeather what = (p != null ? p.What : default(eWhatWeather));

            // Any hour above zero selects the forecast path; zero or less asks for current
            // weather.
            if (hour > 0) { return await GetForecast(thissearch, what,hour); }
            return await GetCurrent(thissearch, what);

        }


        /// <summary>
        /// Used for current data and for each forecast entry, which has the same shape. With both
        /// icon flags set, the wind icon wins. The text flags add up, joined by a space, and the
        /// result becomes the waypoint name, which is empty when neither is set.
        /// </summary>
        private async Task<Waypoint> Parse(RootobjectCurrent data, eWhatWeather what)
        {

            //current weather has just one weather object
            var weather = data.weather.FirstOrDefault();
            if (weather == null) { throw new Exception("data.weather == null!"); }
            Waypoint wp = new Waypoint
            {
                Datetime = Calculations.ConvertUnixtime(data.dt),
                Lat = data.coord.lat,
                Lon = data.coord.lon,
                Source = "@openweathermap.org"
            };
            // Course takes the wind direction in degrees. A gust absent from the JSON stays 0,
            // which GetWindIcon treats as no gusts.
            if (what.HasFlag(eWhatWeather.IconWind))
            {
                wp.Course = data.wind.deg;
                wp.Symbol = Icons.GetWindIcon(data.wind.gust, data.wind.speed);
            }
            else if (what.HasFlag(eWhatWeather.IconRain))
            {
                // The symbol is built from the API's icon code, trimmed, after the default
                // weather-icon style is applied; the waypoint is then passed to
                // LoadWebIconAsBase64.
                DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.WeatherIcon, wp);
                wp.Symbol = $"https://openweathermap.org/img/w/" + weather.icon.Trim() + ".png";
                await MarkStyleFactory<string>.LoadWebIconAsBase64(wp);
            }

            string info = "";
            if (what.HasFlag(eWhatWeather.TextWind))
            {
                // The gust part is left out when the gust is below 1 or equal to the speed.
                // Example: gust 8.3 and speed 5.1 give gust text, " / ", speed text, the unit and
                // the wind-rose direction; gust 0 gives only the speed part. The two branches
                // differ in the unit label and in the last flag passed to Units.ToStringSpeed.
                string winfo = _windspeedMs ?
                    (data.wind.gust < 1 || data.wind.gust == data.wind.speed ? "" : Units.ToStringSpeed(data.wind.gust, true, false) + " / ") + Units.ToStringSpeed(data.wind.speed, true, false) + " m/s " + Units.ToStringCourseWindrose(data.wind.deg)
                    : (data.wind.gust < 1 || data.wind.gust == data.wind.speed ? "" : Units.ToStringSpeed(data.wind.gust, true, true) + " / ") + Units.ToStringSpeed(data.wind.speed, true, true) + " km/h " + Units.ToStringCourseWindrose(data.wind.deg);
                HelperX.AddToString(ref info, " ", winfo);
            }

            if (what.HasFlag(eWhatWeather.TextRain))
            {
                // Temperature is rounded to whole degrees, so 21.6 becomes 22°C.
                string rinfo = data.main.temp.ToString("0°C");
                if (data.precipitation != null) { rinfo = rinfo + " " + data.precipitation.value.ToString("0") + "mm " + data.precipitation.mode; }
                // A null rain object makes the comparison false. Only more than 0.5 mm in three
                // hours is shown, rounded: 2.4 gives "2 mm rain".
                if (data.rain?.h3 > 0.5) { double r = Math.Round(data.rain.h3, 0);rinfo = rinfo + " " + r.ToString() + " mm rain"; };
                HelperX.AddToString(ref info, " ", rinfo);
            }
            wp.Name = info;
            return wp;

        }

        /// <summary>
        /// A linear scan finds the Waypoint whose time is nearest the target in absolute seconds;
        /// on a tie the earlier mark stays, and a list with no Waypoint gives null.
        /// </summary>
        private Waypoint GetClosestTime(SearchResults cacheresult, DateTime time)
        {
            double tmindiff = double.MaxValue;
            Waypoint closest = null;
            foreach (var mark in cacheresult.Marks)
            {
                if (mark.Mark is Waypoint)
                {
                    Waypoint wpt = mark.Mark as Waypoint;
                    var diff = Math.Abs((wpt.Datetime - time).TotalSeconds);
                    if (diff < tmindiff) { tmindiff = diff; closest = wpt; }
                }
            }
            return closest;
        }
        private async Task<SearchResults> GetForecast(SearchJob thissearch, eWhatWeather what, int hour)
        {

            //cached forecast index area + datetime
            string query = "https://api.openweathermap.org/data/2.5/forecast?lat={0}&lon={1}&APPID={2}&units=metric";
            Coordinate center = thissearch.Center;
            // The key changes each UTC hour, so entries from an earlier hour are no longer found
            // and the next call downloads again.
            DateTime hourbase = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, DateTime.UtcNow.Day, DateTime.UtcNow.Hour, 0, 0);


            // Position is rounded to three decimals, so nearby requests share one entry: 47.12345,
            // 8.98765 and 47.1231, 8.9876 both give 47.123_8.988 before the hour and flags.
            string key = center.Latitude.ToString("0.000") + "_" + center.Longitude.ToString("0.000") + "_" + hourbase.ToString() + "_" +  what.ToString();
            if (_cacheForecast.TryGetValue(key, out SearchResults searchResults))
            {
                //always change the dates
                DateTime requestedtime = hourbase.AddHours(hour);
                // At 14:20 UTC with hour 5, the entry nearest 19:00 UTC is taken.
                Waypoint closest = GetClosestTime(searchResults, requestedtime);
                // The forecast carries the city's coordinate, so the returned point is moved to
                // the requested center.
                closest.Lat = center.Latitude;
                closest.Lon = center.Longitude;
                return new SearchResults()
                {
                    Marks =
                    {
                        new WaypointEx(closest,null,closest.Coordinate.GetHashLong())
                    }
                };


            }
            // The request uses the rounded position and metric units, so speeds arrive in m/s and
            // temperatures in °C.
            var result = await HelperWeb.DownloadAsyncResult(Uri.EscapeUriString(string.Format(query, center.Latitude.ToString("0.000"), center.Longitude.ToString("0.000"), APIKEYQVX)), HelperWeb.eWhat.text);
            SearchResults parsed;
            if (result.IsOk == true)
            {
                parsed = await ParseResultForecast(result.ResultAsString, what);
                // Failed downloads and empty results are not cached, so the next call tries again.
                // A cached list is answered from the cache, with the one entry nearest the hour.
                if (parsed.Marks.Count > 0) { _cacheForecast.AddItem(key, parsed); return await GetForecast(thissearch, what, hour); }
            }
            else { parsed = new SearchResults() { ErrorMessage = result.ErrorMessage }; };
            // The caller's Tag is copied onto error and empty results as well.
            parsed.Tag = thissearch.Tag;
            return parsed;
        }

        /// <summary>
        /// The forecast list entries reuse RootobjectCurrent but carry no coordinate of their own,
        /// so each gets the city's. Any exception ends the loop and becomes the ErrorMessage, while
        /// marks added before it stay in the result.
        /// </summary>
        private async Task<SearchResults> ParseResultForecast(string json, eWhatWeather what)
        {
            var result = new SearchResults();

            try
            {
                var response = Newtonsoft.Json.JsonConvert.
                    DeserializeObject<RootobjectForecast>(json,
                     new Newtonsoft.Json.JsonSerializerSettings
                     {
                         TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                         NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                     });

                foreach (var item in response.list)
                {
                    item.coord = response.city.coord;
                    Waypoint wp = await Parse(item, what);
                    // The name gets a relative time label from Units.ToStringSoon, using the
                    // entry's local time.
                    wp.Name += " " + Units.ToStringSoon(wp.DatetimeLocal);
                    result.Marks.Add(new WaypointEx(wp, null, wp.Coordinate.GetHashLong()));
                }
            }
            catch (Exception e) { result.ErrorMessage = HelperX.CreateExeptionMessage(e); }
            return result;

        }

        /// <summary>
        /// Follows the same flow as GetForecast, but the key uses the local clock hour and the
        /// cache stores only the first parsed Waypoint. A hit returns that waypoint's Clone with
        /// the exact requested coordinates set, and no download is made.
        /// </summary>
        private async Task<SearchResults> GetCurrent(SearchJob thissearch, eWhatWeather what)
        {
            string query = @"https://api.openweathermap.org/data/2.5/weather?lat={0}&lon={1}&APPID={2}&units=metric";
            Coordinate center = thissearch.Center;
            DateTime hourbase = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, 0, 0);

            string key = center.Latitude.ToString("0.000") + "_" + center.Longitude.ToString("0.000") + "_" + hourbase.ToString() + "_" +  what.ToString();

            if (_cacheCurrent.ContainsKey(key))
            {
                SearchResults r = new SearchResults();
                var wp = _cacheCurrent[key].Clone as Waypoint;
                //restore coordinates, cached is rounded
                wp.Lat = center.Latitude;
                wp.Lon = center.Longitude;
                r.Marks.Add(new WaypointEx(wp,null,wp.Coordinate.GetHashLong()));
                return r;
            }

            var result = await HelperWeb.DownloadAsyncResult(Uri.EscapeUriString(string.Format(query,
                center.Latitude.ToString("0.000"), center.Longitude.ToString("0.000"), APIKEYQVX)), HelperWeb.eWhat.text);
            SearchResults parsed;
            if (result.IsOk == true)
            {
                parsed= await ParseResultCurrent(result.ResultAsString,what);
                if (parsed.Marks.Count > 0) { _cacheCurrent.AddItem(key, parsed.Marks[0].Mark as Waypoint); }
            }
            else { parsed = new SearchResults() { ErrorMessage = result.ErrorMessage }; };
            parsed.Tag = thissearch.Tag;
            return parsed;
        }


        /// <summary>
        /// An empty weather array is thrown as an error with the raw JSON appended, then caught
        /// below and reported through ErrorMessage.
        /// </summary>
        private async Task<SearchResults> ParseResultCurrent(string json, eWhatWeather what)
        {
            var result = new SearchResults();
            try
            {
                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<RootobjectCurrent>(
                 json,
                 new Newtonsoft.Json.JsonSerializerSettings
                 {
                     TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                     NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                 });
                if (response.weather.FirstOrDefault() == null) { throw new Exception("data.weather == null!" + "\n" + json); }
                Waypoint tmp = await Parse(response, what);
                result.Marks.Add(new WaypointEx(tmp,null,tmp.Coordinate.GetHashLong()));
            }
            catch (Exception e) { result.ErrorMessage = HelperX.CreateExeptionMessage(e); }
            return result;

        }


        #region typed object for current weather

        /// <summary>
        /// Property names follow the JSON keys so Newtonsoft maps them directly; fields absent from
        /// the response keep their defaults, such as 0 for the wind gust.
        /// </summary>
        public class RootobjectCurrent
        {
            public Coord coord { get; set; }
            public Weather[] weather { get; set; }
            public string _base { get; set; }
            public Main main { get; set; }
            public Wind wind { get; set; }
            public Clouds clouds { get; set; }
            public Precipitation precipitation { get; set; }
            public Rain rain { get; set; }
            /// <summary>
            /// Unix time in seconds, converted by Calculations.ConvertUnixtime in Parse.
            /// </summary>
            public int dt { get; set; }
            public Sys sys { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public int cod { get; set; }
        }
        public class Coord
        {
            public float lon { get; set; }
            public float lat { get; set; }
        }
        public class Wind
        {
            public float speed { get; set; }
            public float gust { get; set; }
            public float deg { get; set; }
        }
        public class Clouds
        {
            public int all { get; set; }
        }
        public class Sys
        {
            public float message { get; set; }
            public string country { get; set; }
            public int sunrise { get; set; }
            public int sunset { get; set; }
        }
        public class Weather
        {
            public int id { get; set; }
            public string main { get; set; }
            public string description { get; set; }
            public string icon { get; set; }
        }
        #endregion typed object for current weather

        #region typed object forecast weather

        /// <summary>
        /// Each list element has the same shape as a current-weather response, and the shared
        /// position is in city.
        /// </summary>
        public class RootobjectForecast
        {
            public string cod { get; set; }
            public int message { get; set; }
            public int cnt { get; set; }
            public RootobjectCurrent[] list { get; set; }
            public City city { get; set; }
        }

        public class City
        {
            public int id { get; set; }
            public string name { get; set; }
            public Coord coord { get; set; }
            public string country { get; set; }
            public int population { get; set; }
            public int timezone { get; set; }
            public int sunrise { get; set; }
            public int sunset { get; set; }
        }

        #endregion  typed object forecast weather

        #region common

        public class Main
        {
            public float temp { get; set; }
            public float feels_like { get; set; }
            public float temp_min { get; set; }
            public float temp_max { get; set; }
            public int pressure { get; set; }
            public int sea_level { get; set; }
            public int grnd_level { get; set; }
            public int humidity { get; set; }
            public float temp_kf { get; set; }
        }


        public class Rain
        {
            /// <summary>
            /// The JSON key 3h is not a valid C# name, so the attribute maps it to h3.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(PropertyName = "3h")]
            public float h3 { get; set; }
        }
        public class Precipitation
        {
            public float value { get; set; }
            public string mode { get; set; }
        }

        #endregion  common

    }
}
