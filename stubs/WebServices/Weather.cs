// Stands in for the online services the app calls: weather (OpenWeather, Yr), tides (marea) and traffic (Autobahn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WebServices
{
    internal static class Weather
    {
        public static Reply Handle(Request r)
        {
            // No appid is checked, and units= and lang= are never read, so every request gets
            // Celsius, metres per second and English descriptions. OpenWeather refuses a call
            // without a valid appid with 401, and it gives kelvin unless units asks for something
            // else.
            if (r.HostIs("api.openweathermap.org"))
            {
                double lat = r.Num("lat"), lon = r.Num("lon");
                if (double.IsNaN(lat + lon))
                    return Reply.Json(new { cod = "400", message = "wrong latitude or longitude" }, 400);
                bool xml = r["mode"] == "xml";
                switch (r.Path)
                {
                    case "/data/2.5/weather": return Reply.Json(Current(lat, lon, DateTime.UtcNow, true));
                    // The cnt value only shapes the XML reply. The JSON forecast always lists 40
                    // three-hour slots, whereas OpenWeather cuts the list to cnt.
                    case "/data/2.5/forecast": return xml ? ForecastXml(lat, lon, (int)r.Num("cnt", 8), false) : Forecast(lat, lon);
                    // The daily forecast is XML whatever mode says, while OpenWeather's daily
                    // endpoint answers in JSON unless mode=xml is given.
                    case "/data/2.5/forecast/daily": return ForecastXml(lat, lon, (int)r.Num("cnt", 5), true);
                }
                return null;
            }
            if (r.HostIs("openweathermap.org") && r.Path.StartsWith("/img/w/"))
                return Reply.Bytes(Png.Blank(50, 50, 0x6080C0), "image/png");
            // No User-Agent is required here, but api.met.no refuses requests that do not identify
            // themselves.
            if (r.HostIs("api.met.no") && r.Path == "/weatherapi/locationforecast/2.0/compact")
                return Yr(r.Num("lat"), r.Num("lon"));
            if (r.HostIs("api.marea.ooo") && r.Path == "/v2/tides")
                return Tides(r);
            if (r.HostIs("verkehr.autobahn.de"))
                return Autobahn(r.Path);
            return null;
        }

        #region The weather formula
        /// <summary>
        /// Weather at a place and hour, derived from latitude, longitude, season and time of day.
        /// </summary>
        public class Values
        {
            public double Temp, Pressure, Humidity, Wind, Gust, Deg, Rain;
            public int Id => Rain > 0 ? 500 : Humidity > 60 ? 803 : 800;
            public string Main => Rain > 0 ? "Rain" : Humidity > 60 ? "Clouds" : "Clear";
            public string Description => Rain > 0 ? "light rain" : Humidity > 60 ? "broken clouds" : "clear sky";
            public string Icon => Rain > 0 ? "10d" : Humidity > 60 ? "04d" : "01d";
        }

        /// <summary>
        /// These values come from a formula of position and time, with no observed or modelled
        /// weather behind them as the real services have. The same place and hour always give the
        /// same weather.
        /// </summary>
        public static Values At(double lat, double lon, DateTime utc)
        {
            double day = utc.DayOfYear + utc.Hour / 24.0;
            double season = Math.Cos(2 * Math.PI * (day - 200) / 365) * Math.Sign(lat);
            double local = (utc.Hour + lon / 15 + 24) % 24;
            var v = new Values
            {
                Temp = Math.Round(14 - 0.5 * (Math.Abs(lat) - 45) + 9 * season + 4 * Math.Sin(2 * Math.PI * (local - 9) / 24) + 2 * Math.Sin(lon / 10), 1),
                Humidity = Math.Round(60 + 25 * Math.Sin(lat * 0.7 + lon * 0.3 + day * 0.4)),
                Pressure = Math.Round(1013 + 12 * Math.Sin(day * 0.5 + lon * 0.1)),
                Wind = Math.Round(5.5 + 2.5 * Math.Sin(day * 0.9 + lat), 1),
                Deg = Math.Round((day * 37 + lon * 10 + 3600) % 360),
            };
            v.Gust = Math.Round(v.Wind * 1.6, 1);
            v.Rain = Math.Round(Math.Max(0, v.Humidity - 70) / 5, 1);
            return v;
        }

        static long Unix(DateTime t) => (long)(t - DateTime.UnixEpoch).TotalSeconds;

        static Dictionary<string, object> Current(double lat, double lon, DateTime t, bool withcoord)
        {
            var v = At(lat, lon, t);
            var item = new Dictionary<string, object>
            {
                ["weather"] = new[] { new { id = v.Id, main = v.Main, description = v.Description, icon = v.Icon } },
                ["main"] = new { temp = v.Temp, pressure = v.Pressure, humidity = v.Humidity },
                ["wind"] = new { speed = v.Wind, gust = v.Gust, deg = v.Deg },
                ["rain"] = new Dictionary<string, double> { ["3h"] = v.Rain },
                ["dt"] = Unix(t),
            };
            if (withcoord)
            {
                item["coord"] = new { lon, lat };
                item["name"] = Data.Nearest(lat, lon).name;
            }
            return item;
        }

        static DateTime NextSlot(DateTime t) => new DateTime(t.Year, t.Month, t.Day, t.Hour / 3 * 3, 0, 0, DateTimeKind.Utc).AddHours(3);

        static Reply Forecast(double lat, double lon)
        {
            var start = NextSlot(DateTime.UtcNow);
            return Reply.Json(new
            {
                list = Enumerable.Range(0, 40).Select(i => Current(lat, lon, start.AddHours(3 * i), false)).ToList(),
                city = new { coord = new { lon, lat }, name = Data.Nearest(lat, lon).name },
            });
        }

        static readonly string[] Compass = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
        static readonly string[] Beaufort = { "Calm", "Light air", "Light breeze", "Gentle Breeze", "Moderate breeze", "Fresh Breeze", "Strong breeze" };

        static Reply ForecastXml(double lat, double lon, int count, bool daily)
        {
            var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<weatherdata>");
            sb.Append($"<location><name>{Geo.Esc(Data.Nearest(lat, lon).name)}</name><location latitude=\"{Geo.F(lat)}\" longitude=\"{Geo.F(lon)}\"/></location><forecast>");
            var start = daily ? DateTime.UtcNow.Date.AddHours(12) : NextSlot(DateTime.UtcNow);
            for (int i = 0; i < Math.Max(1, count); i++)
            {
                var t = daily ? start.AddDays(i) : start.AddHours(3 * i);
                var v = At(lat, lon, t);
                double min = daily ? Enumerable.Range(0, 8).Min(h => At(lat, lon, t.Date.AddHours(3 * h)).Temp) : v.Temp;
                double max = daily ? Enumerable.Range(0, 8).Max(h => At(lat, lon, t.Date.AddHours(3 * h)).Temp) : v.Temp;
                string F(DateTime d) => d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                sb.Append(daily ? $"<time day=\"{t:yyyy-MM-dd}\">" : $"<time from=\"{F(t)}\" to=\"{F(t.AddHours(3))}\">")
                  .Append($"<symbol number=\"{v.Id}\" name=\"{v.Description}\" var=\"{v.Icon}\"/><precipitation value=\"{Geo.F(v.Rain)}\"/>")
                  .Append($"<windDirection deg=\"{Geo.F(v.Deg)}\" code=\"{Compass[(int)Math.Round(v.Deg / 22.5) % 16]}\" name=\"{Compass[(int)Math.Round(v.Deg / 22.5) % 16]}\"/>")
                  .Append($"<windSpeed mps=\"{Geo.F(v.Wind)}\" name=\"{Beaufort[Math.Min(6, (int)(v.Wind / 2))]}\"/>")
                  .Append($"<temperature unit=\"celsius\" value=\"{Geo.F(v.Temp)}\" min=\"{Geo.F(min)}\" max=\"{Geo.F(max)}\"/>")
                  .Append($"<pressure unit=\"hPa\" value=\"{Geo.F(v.Pressure)}\"/><humidity value=\"{Geo.F(v.Humidity)}\" unit=\"%\"/></time>");
            }
            return Reply.Xml(sb.Append("</forecast></weatherdata>").ToString());
        }

        static Reply Yr(double lat, double lon)
        {
            if (double.IsNaN(lat + lon))
                return Reply.Text("400 lat and lon needed", 400);
            var start = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            return Reply.Json(new
            {
                type = "Feature",
                properties = new
                {
                    timeseries = Enumerable.Range(0, 48).Select(i =>
                    {
                        var t = start.AddHours(i);
                        var v = At(lat, lon, t);
                        return new
                        {
                            time = t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                            data = new Dictionary<string, object>
                            {
                                ["instant"] = new { details = new { air_temperature = v.Temp, wind_from_direction = v.Deg, wind_speed = v.Wind, air_pressure_at_sea_level = v.Pressure, relative_humidity = v.Humidity } },
                                ["next_1_hours"] = new { summary = new { symbol_code = v.Rain > 0 ? "rain" : "cloudy" }, details = new { precipitation_amount = Math.Round(v.Rain / 3, 1) } },
                                ["next_6_hours"] = new { summary = new { symbol_code = v.Rain > 0 ? "rain" : "cloudy" }, details = new { precipitation_amount = Math.Round(v.Rain * 2, 1) } },
                            },
                        };
                    }).ToList(),
                },
            });
        }
        #endregion

        public static bool IsEuropeanSummerTime(DateTime utc)
        {
            DateTime LastSunday(int month)
            {
                var d = new DateTime(utc.Year, month, DateTime.DaysInMonth(utc.Year, month), 1, 0, 0, DateTimeKind.Utc);
                return d.AddDays(-(int)d.DayOfWeek);
            }
            return utc >= LastSunday(3) && utc < LastSunday(10);
        }

        /// <summary>
        /// Sunrise and sunset (UTC) from the sun's declination and the equation of time.
        /// </summary>
        public static (DateTime rise, DateTime set) SunTimes(double lat, double lon, DateTime date)
        {
            double g = 2 * Math.PI / 365 * (date.DayOfYear - 1);
            double decl = 0.006918 - 0.399912 * Math.Cos(g) + 0.070257 * Math.Sin(g) - 0.006758 * Math.Cos(2 * g) + 0.000907 * Math.Sin(2 * g);
            double eqtime = 229.18 * (0.000075 + 0.001868 * Math.Cos(g) - 0.032077 * Math.Sin(g) - 0.014615 * Math.Cos(2 * g) - 0.040849 * Math.Sin(2 * g));
            double phi = lat * Math.PI / 180;
            double cosha = Math.Max(-1, Math.Min(1, Math.Cos(90.833 * Math.PI / 180) / (Math.Cos(phi) * Math.Cos(decl)) - Math.Tan(phi) * Math.Tan(decl)));
            double ha = Math.Acos(cosha) * 180 / Math.PI;
            double noon = 720 - 4 * lon - eqtime;
            return (date.Date.AddMinutes(noon - 4 * ha), date.Date.AddMinutes(noon + 4 * ha));
        }

        /// <summary>
        /// Semi-diurnal tide (12.42 h), phase from the longitude, range growing with the latitude.
        /// </summary>
        static Reply Tides(Request r)
        {
            if (string.IsNullOrEmpty(r["x-marea-api-token"] ?? (r.Headers.TryGetValue("x-marea-api-token", out var tok) ? tok : null)))
                return Reply.Json(new { error = "missing api token" }, 401);
            double lat = r.Num("latitude"), lon = r.Num("longitude");
            if (double.IsNaN(lat + lon))
                return Reply.Json(new { error = "latitude and longitude needed" }, 400);
            const double half = 12.42 * 3600 / 2;
            double amplitude = Math.Round(0.5 + Math.Abs(lat) / 30, 2);
            var now = Unix(DateTime.UtcNow);
            var end = now + (long)(r.Num("duration", 1440) * 60);
            long first = (long)(Math.Floor((now - lon / 360 * 2 * half) / half) + 1);
            var extremes = new List<object>();
            for (long k = first; k * half + lon / 360 * 2 * half <= end; k++)
            {
                bool high = k % 2 == 0;
                extremes.Add(new { timestamp = (long)(k * half + lon / 360 * 2 * half), datetime = DateTime.UnixEpoch.AddSeconds(k * half + lon / 360 * 2 * half).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), height = high ? amplitude : -amplitude, state = high ? "HIGH TIDE" : "LOW TIDE" });
            }
            return Reply.Json(new { unit = "m", datum = "MSL", latitude = lat, longitude = lon, extremes });
        }

        static readonly Dictionary<string, string[]> Roads = new Dictionary<string, string[]>
        {
            ["A1"] = new[] { "Bremen", "Hamburg" }, ["A3"] = new[] { "Köln", "Frankfurt am Main", "Nürnberg" },
            ["A5"] = new[] { "Bad Homburg vor der Höhe", "Frankfurt am Main", "Heidelberg", "Freiburg im Breisgau" },
            ["A7"] = new[] { "Hamburg", "Hannover" }, ["A8"] = new[] { "Stuttgart", "München" },
            ["A9"] = new[] { "Berlin", "Leipzig", "Nürnberg", "München" }, ["A10"] = new[] { "Potsdam", "Berlin" },
        };

        /// <summary>
        /// A road list, and for every leg of a road a warning at its middle (jam or roadworks by
        /// the day).
        /// </summary>
        static Reply Autobahn(string path)
        {
            var parts = path.Trim('/').Split('/');
            if (path.TrimEnd('/') == "/o/autobahn")
                return Reply.Json(new { roads = Roads.Keys.ToList() });
            if (parts.Length != 5 || parts[0] != "o" || parts[1] != "autobahn" || parts[3] != "services" || !Roads.TryGetValue(parts[2], out var road))
                return null;
            // Every service other than warning, such as roadworks or closure, gives an empty list
            // here, where the Autobahn API lists real entries.
            if (parts[4] != "warning")
                return Reply.Json(new Dictionary<string, object> { [parts[4]] = new object[0] });
            var places = road.Select(n => Data.Places.First(p => p.name == n)).ToList();
            var warnings = places.Zip(places.Skip(1), (a, b) => new
            {
                identifier = $"{parts[2]}-{a.name}-{b.name}-{DateTime.UtcNow:yyyyMMdd}",
                title = $"{parts[2]} | {a.name} - {b.name}",
                subtitle = (DateTime.UtcNow.DayOfYear + a.name.Length) % 2 == 0 ? "Stau" : "Baustelle",
                coordinate = new { lat = Geo.F((a.lat + b.lat) / 2), @long = Geo.F((a.lon + b.lon) / 2) },
            }).ToList();
            return Reply.Json(new { warning = warnings });
        }
    }
}
