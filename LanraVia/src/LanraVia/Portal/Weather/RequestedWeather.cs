/*
 * Holds a weather answer for a place as a list of Forecast entries and renders them as text, one
 * forecast's lines after another.
 */
using System;
using System.Collections.Generic;
using System.Text;
using static LanraVia.Db.Style.DefaultStyles;
using LanraVia.Localization;
using LanraVia.Geo;
using LanraVia.Db.Style;
using LanraVia.Db;

namespace LanraVia.Portal.Weather
{
    public class RequestedWeather
    {

        public bool ok;
        public string place;
        public string datum;
        public string error;
        public Coordinate location;


        public List<Forecast> forecasts = new List<Forecast>();

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            foreach (var forecast in forecasts)
            {
                sb.AppendLine(forecast.ToString());
            }

            return sb.ToString();
        }



        public class Forecast

        {

            public string condition;
            public string humidity;
            public byte[] icon;
            public string iconname;
            public string wind;
            public string datetime;
            public bool hourly;
            public string temp_low;
            public string temp_high;
            public string press;
            public string rain;
            /// <summary>
            /// Returns the stored text when it is set and non-empty, and otherwise the ToString
            /// rendering.
            /// </summary>
            public string Full { get { return string.IsNullOrEmpty(_full) ? ToString() : _full; } set { _full = value; } }

            private string _full;
            public string ImageUrl { get { return iconname; } }
            /// <summary>
            /// Builds a header line from datetime, then a line with temperatures, pressure and
            /// humidity, then rain, condition and wind. An unparsable datetime is shown as given,
            /// and an empty one drops the header.
            /// </summary>
            public override string ToString()
            {
                string info = string.Empty;
                if (!string.IsNullOrEmpty(datetime))
                {
                    DateTime t = new DateTime();
                    if (DateTime.TryParse(datetime, out t))
                    {
                        // Whole days are truncated: tomorrow 15:00 minus today 00:00 is 1.625
                        // days, giving 1 and the Tomorrow label; three days out falls to the
                        // weekday and date format.
                        var days = (int)(t - DateTime.Today).TotalDays;
                        switch (days)
                        {
                            case 0:
                                info = AppResources.TextToday + ", " + t.ToString("dddd");
                                break;
                            case 1:
                                info = AppResources.TextTomorrow + ", " + t.ToString("dddd");
                                break;
                            default:
                                info = t.ToString("dddd, dd. MMM");
                                break;
                        }
                        if (hourly) { info = info + ", " + t.Hour.ToString("00") + ":00"; }
                    }
                    else { info = datetime; }
                    info += "\n";
                }
                // Differing low and high temperatures show as 12/18°C, equal ones as 12°C. The
                // rain and condition pair is trimmed so a missing part leaves no stray space, and
                // wind is appended only when present.
                info += ((temp_low != temp_high) ? temp_low + "/" + temp_high : temp_low) + "°C, " + press + ", " + humidity + "\n" +
                    (rain + " " + condition).Trim() + (string.IsNullOrEmpty(wind) ? "" : ", " + wind);
                return info;

            }


        }

    }
}
