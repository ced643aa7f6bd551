/*
 * Answers a weather search with one waypoint at the search centre, built from the MET Norway
 * compact forecast. Search reads the flags and hours ahead from the job's Parameter tag and gets
 * the forecast series for the centre, from the cache or by download. It then picks the series
 * entry nearest the requested time and hands it to ToWaypoint. ToWaypoint sets the icon and writes
 * the requested wind and temperature/precipitation texts into the waypoint's name.
 */
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Portal.Weather
{
    /// <summary>
    /// Weather from Yr (the Norwegian met office's locationforecast). SearchJob.Tag is a
    /// Parameter as for OpenWeather: Hour 0 the weather now, above 0 hours ahead. The forecast
    /// is cached per coordinate rounded to 0.01° and per hour.
    /// </summary>
    public class YrWeather : IOnlinePortal
    {
        const string UrlApi = "https://api.met.no/weatherapi/locationforecast/2.0/compact?lat={0}&lon={1}";

        /// <summary>
        /// Created on the first call of Instance and then shared, so its forecast cache serves
        /// every caller of Instance.
        /// </summary>
        static IOnlinePortal _instance;
        public static IOnlinePortal Instance()
        {
            if (_instance == null) { _instance = new YrWeather(); }
            return _instance;
        }

        /// <summary>
        /// Keyed by rounded latitude, longitude and UTC hour; an entry is added only after a
        /// successful download with at least one series entry, so a failed or empty answer is
        /// fetched again on the next search.
        /// </summary>
        readonly ObjectCache<string, List<Timeserie>> _cache = new ObjectCache<string, List<Timeserie>>();

        public string Description => "Weather data from Yr, MET Norway";
        public List<Category> Categories { get; } = new List<Category>();
        public List<Category> Categories2 => null;
        public string Label2 => string.Empty;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            var p = thissearch.Tag as Parameter;
            // Without a Parameter tag, no flag bits are set and hour 0 is used.
            var what = p?.What ?? default(eWhatWeather);
            int hour = p?.Hour ?? 0;
            var center = thissearch.Center;
            var results = new SearchResults { Tag = thissearch.Tag };

            // Two decimals in invariant culture give a dot separator and a shared cell: 59.9139
            // and 59.9101 both become "59.91", so nearby centres reuse one cached forecast, and
            // the request itself is sent with the rounded values.
            var lat = center.Latitude.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var lon = center.Longitude.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            var now = DateTime.UtcNow;
            // The UTC hour stamp in the key means a cached series is used only within the same UTC
            // hour; the next hour needs a new download.
            var key = $"{lat}_{lon}_{now:yyyyMMddHH}";
            var series = _cache.GetItem(key);
            if (series == null)
            {
                var download = await HelperWeb.DownloadAsyncResult(string.Format(UrlApi, lat, lon), HelperWeb.eWhat.text);
                if (!download.IsOk)
                {
                    results.ErrorMessage = download.ErrorMessage;
                    return results;
                }
                try
                {
                    series = HelperX.DeserialiseJsonString<Rootobject>(download.ResultAsString)?.properties?.timeseries?.ToList();
                }
                catch (Exception ex)
                {
                    results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
                    return results;
                }
                // A missing properties or timeseries object gives null above and is reported the
                // same way as an empty list.
                if (series == null || series.Count == 0)
                {
                    results.ErrorMessage = "Yr: no forecast";
                    return results;
                }
                _cache.AddItem(key, series);
            }

            // The entry closest to the requested time; the first one for now.
            var requested = hour > 0 ? now.AddHours(hour) : now;
            // Sorts by absolute distance in seconds from the target; with hour 3 asked at 10:20,
            // the entry nearest 13:20 wins, whether it lies before or after that time.
            var entry = series.OrderBy(t => Math.Abs((t.time - requested).TotalSeconds)).First();
            results.Marks.Add(new WaypointEx(ToWaypoint(entry, center, what), null, center.GetHashLong()));
            return results;
        }

        static Waypoint ToWaypoint(Timeserie entry, Coordinate center, eWhatWeather what)
        {
            var now = entry.data.instant.details;
            var wp = new Waypoint
            {
                Datetime = entry.time,
                Lat = center.Latitude,
                Lon = center.Longitude,
                Source = "@met.no",
            };
            // IconWind is tested first, so a request with both icon bits gets the wind symbol;
            // Arrows and WindBarbs contain the IconWind bit and take this branch too.
            if (what.HasFlag(eWhatWeather.IconWind))
            {
                wp.Course = now.wind_from_direction;
                wp.Symbol = Icons.GetWindIcon(0, now.wind_speed);
            }
            else if (what.HasFlag(eWhatWeather.IconRain))
            {
                DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.WeatherIcon, wp);
            }

            string info = "";
            if (what.HasFlag(eWhatWeather.TextWind))
            {
                var ms = what.HasFlag(eWhatWeather.UnitMS);
                // UnitMS selects the m/s label, otherwise km/h, and the speed is followed by the
                // compass text of the direction the wind comes from.
                HelperX.AddToString(ref info, " ", Units.ToStringSpeed(now.wind_speed, true, !ms) + (ms ? " m/s " : " km/h ") + Units.ToStringCourseWindrose(now.wind_from_direction));
            }
            if (what.HasFlag(eWhatWeather.TextRain))
            {
                // The rain text begins with the air temperature rounded to whole degrees: 12.6
                // gives "13°C".
                var rain = now.air_temperature.ToString("0°C");
                // Precipitation comes from the next-hour block, else the six-hour block, else 0;
                // only amounts above 0.5 are shown, rounded: 0.4 adds nothing, 2.6 adds " 3 mm
                // rain".
                var rainmm = entry.data.next_1_hours?.details?.precipitation_amount ?? entry.data.next_6_hours?.details?.precipitation_amount ?? 0;
                if (rainmm > 0.5)
                    rain += " " + Math.Round(rainmm, 0).ToString() + " mm rain";
                HelperX.AddToString(ref info, " ", rain);
            }
            wp.Name = info;
            return wp;
        }

        #region JSON of the compact forecast, names match its keys

        class Rootobject
        {
            public Properties properties { get; set; }
        }

        class Properties
        {
            public Timeserie[] timeseries { get; set; }
        }

        class Timeserie
        {
            public DateTime time { get; set; }
            public Data data { get; set; }
        }

        class Data
        {
            public Instant instant { get; set; }
            public Next next_1_hours { get; set; }
            public Next next_6_hours { get; set; }
        }

        class Instant
        {
            public InstantDetails details { get; set; }
        }

        class InstantDetails
        {
            public float air_temperature { get; set; }
            public float wind_from_direction { get; set; }
            public float wind_speed { get; set; }
        }

        class Next
        {
            public NextDetails details { get; set; }
        }

        class NextDetails
        {
            public float precipitation_amount { get; set; }
        }

        #endregion
    }
}
