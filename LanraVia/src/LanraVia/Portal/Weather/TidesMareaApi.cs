/*
 * Fetches tide extremes for a coordinate from the Marea API and returns them as RequestedWeather
 * forecasts. GetWeather builds the URL and sends the API token as a request header. It turns each
 * extreme into one hourly forecast line with local time, state and height. Failures come back in
 * error rather than as exceptions, and Instance hands out one shared object.
 */
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace LanraVia.Portal.Weather
{
    /// <summary>
    /// High and low tides of the next 24 hours at a coastal location from the Marea tides API;
    /// each tide is one forecast line.
    /// </summary>
    public class TidesMareaApi : IWeather
    {
        const string UrlApi = "https://api.marea.ooo/v2/tides?duration=1440&latitude={0}&longitude={1}";
        const string ApiToken = "YOUR_MAREA_API_TOKEN";

        /// <summary>
        /// Created on the first call to Instance and reused after that.
        /// </summary>
        static IWeather _instance;
        public static IWeather Instance()
        {
            if (_instance == null) { _instance = new TidesMareaApi(); }
            return _instance;
        }

        public string Description => "Marea tides";

        public async Task<RequestedWeather> GetWeather(Coordinate location)
        {
            var url = string.Format(UrlApi, Units.FormatDouble5US(location.Latitude), Units.FormatDouble5US(location.Longitude));
            var result = await HelperWeb.DownloadAsyncResult(url, HelperWeb.eWhat.text, new Dictionary<string, string> { { "x-marea-api-token", ApiToken } });
            // The download's error message is preferred; when it is empty, the answer body itself
            // is shown as the error.
            if (!result.IsOk)
                return new RequestedWeather { error = string.IsNullOrEmpty(result.ErrorMessage) ? result.ResultAsString : result.ErrorMessage, location = location };
            try
            {
                var tides = HelperX.DeserialiseJsonString<Rootobject>(result.ResultAsString);
                var weather = new RequestedWeather { ok = true, location = location, datum = tides.datum };
                // A missing extremes array counts as none.
                foreach (var extreme in tides.extremes ?? new Extreme[0])
                {
                    // Timestamps are Unix seconds, shown in the device's local time; datetime uses
                    // the sortable "s" pattern yyyy-MM-ddTHH:mm:ss, and a height of 1.2 prints as
                    // "1.20".
                    var time = DateTimeOffset.FromUnixTimeSeconds(extreme.timestamp).LocalDateTime;
                    weather.forecasts.Add(new RequestedWeather.Forecast
                    {
                        datetime = time.ToString("s", CultureInfo.InvariantCulture),
                        hourly = true,
                        condition = extreme.state,
                        Full = $"{time:HH:mm}  {extreme.state}  {extreme.height.ToString("0.00", CultureInfo.InvariantCulture)} {tides.unit}",
                    });
                }
                // With no extremes the result still has ok set to true but carries "No tides
                // found" in error.
                if (weather.forecasts.Count == 0)
                    weather.error = "No tides found";
                return weather;
            }
            catch (Exception ex)
            {
                return new RequestedWeather { error = HelperX.CreateExeptionMessage(ex), location = location };
            }
        }

        #region JSON of the answer, names match its keys

        class Rootobject
        {
            public string unit { get; set; }
            public string datum { get; set; }
            public Extreme[] extremes { get; set; }
        }

        class Extreme
        {
            public long timestamp { get; set; }
            public float height { get; set; }
            public string state { get; set; }
        }

        #endregion
    }
}
