using LanraVia.Localization;
using System;
using System.Globalization;

namespace LanraVia.Geo
{
    /// <summary>
    /// Formats and parses values for display in the unit system chosen in the settings (Init).
    /// Internally distances and altitudes are meters, speeds km/h, courses degrees.
    /// </summary>
    public static class Units
    {
        public enum eUnits
        {
            meter_kilometer,
            yard_mile,
            feet_mile,
        }

        public enum eCoordinatesystem
        {
            /// <summary>Decimal degrees: N 50.12345° E 11.12345°</summary>
            CSWGS84dg,
            /// <summary>Degrees, decimal minutes: N 50° 07.407' E 11° 07.407'</summary>
            CSWGS84dgm,
            /// <summary>Degrees, minutes, seconds: N 50° 07' 24.4" E 11° 07' 24.4"</summary>
            CSWGS84dms,
            /// <summary>UTM: 32U 651234 5554321</summary>
            CSWGS84utm,
        }

        public enum eGridUnit
        {
            Degree,
        }

        public enum eSizeUnit
        {
            kByte,
            Megabytes,
        }

        private const double MeterPerMile = 1609.344;
        private const double MeterPerYard = 0.9144;
        private const double MeterPerFoot = 0.3048;
        private static readonly CultureInfo US = CultureInfo.InvariantCulture;

        /// <summary>The unit system in use; set from AppSettings.Units at start and on change.</summary>
        private static eUnits _current = eUnits.meter_kilometer;

        public static void Init(eUnits units)
        {
            _current = units;
        }

        private static bool IsMetric => _current == eUnits.meter_kilometer;

        public static string FormatDouble5US(double value)
        {
            return value.ToString("0.00000", US);
        }

        /// <summary>
        /// Parses with '.' or ',' as decimal separator; 0 when the text is no number.
        /// </summary>
        public static double StringToDouble(string text)
        {
            if (double.TryParse(text?.Trim().Replace(',', '.'), NumberStyles.Float, US, out double d))
                return d;
            return 0;
        }

        /// <summary>
        /// Parses an integer (a decimal number is rounded); 0 when the text is no number.
        /// </summary>
        public static int StringToInt(string text)
        {
            if (int.TryParse(text?.Trim(), NumberStyles.Integer, US, out int i))
                return i;
            return (int)Math.Round(StringToDouble(text));
        }

        /// <summary>
        /// The longest neat length (1, 2 or 5 times a power of ten, in the unit ToStringDist shows
        /// for it) not above meter, in metres; for scale bars. 0 for no length.
        /// </summary>
        public static double RoundScaleValue(double meter)
        {
            if (!(meter > 0)) return 0;
            double unit = IsMetric ? 1 : meter / MeterPerMile >= 0.25 ? MeterPerMile : _current == eUnits.yard_mile ? MeterPerYard : MeterPerFoot;
            double value = meter / unit;
            double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double first = value / power;
            double neat = first >= 5 ? 5 : first >= 2 ? 2 : 1;
            return neat * power * unit;
        }

        /// <summary>
        /// Distance, e.g. "850 m", "1.25 km", "0.8 mi", "420 ft". Rounded gives coarser steps as
        /// navigation shows them (10 steps in the small unit, at most one decimal below 10 in the large one).
        /// </summary>
        public static string ToStringDist(double meter, bool numberonly = false, bool rounded = false)
        {
            double small, large;
            string smallunit, largeunit;
            bool usesmall;
            if (IsMetric)
            {
                small = meter; large = meter / 1000;
                smallunit = "m"; largeunit = "km";
                usesmall = Math.Abs(meter) < 1000;
            }
            else
            {
                bool yards = _current == eUnits.yard_mile;
                small = meter / (yards ? MeterPerYard : MeterPerFoot); large = meter / MeterPerMile;
                smallunit = yards ? "yd" : "ft"; largeunit = "mi";
                usesmall = Math.Abs(large) < 0.25;
            }

            string text;
            if (usesmall)
            {
                text = rounded ? (Math.Round(small / 10) * 10).ToString("0", US) : small.ToString("0", US);
                return numberonly ? text : text + " " + smallunit;
            }
            double abs = Math.Abs(large);
            string format = rounded ? (abs < 10 ? "0.#" : "0") : (abs < 10 ? "0.00" : abs < 100 ? "0.0" : "0");
            text = large.ToString(format, US);
            return numberonly ? text : text + " " + largeunit;
        }

        /// <summary>
        /// Distance as spoken by the navigation voice, e.g. "300 meters", "1.5 kilometers", "500 feet";
        /// abbreviated uses the unit symbols.
        /// </summary>
        public static string ToStringDistSpeech(double meter, bool abbreviated)
        {
            double small, large;
            string smallunit, largeunit;
            bool usesmall;
            if (IsMetric)
            {
                small = meter; large = meter / 1000;
                smallunit = abbreviated ? "m" : "meters"; largeunit = abbreviated ? "km" : "kilometers";
                usesmall = meter < 950;
            }
            else
            {
                bool yards = _current == eUnits.yard_mile;
                small = meter / (yards ? MeterPerYard : MeterPerFoot); large = meter / MeterPerMile;
                smallunit = abbreviated ? (yards ? "yd" : "ft") : (yards ? "yards" : "feet");
                largeunit = abbreviated ? "mi" : "miles";
                usesmall = large < 0.25;
            }
            if (usesmall)
            {
                // spoken distances are rounded to 50 above 100, to 10 below
                double step = small >= 100 ? 50 : 10;
                return (Math.Max(step, Math.Round(small / step) * step)).ToString("0", US) + " " + smallunit;
            }
            return Math.Round(large, large < 10 ? 1 : 0).ToString("0.#", US) + " " + largeunit;
        }

        /// <summary>
        /// Speed given in km/h (or in m/s with meterpersecond); numberonly returns the km/h (or m/s)
        /// number without converting it to the unit system.
        /// </summary>
        public static string ToStringSpeed(double speed, bool numberonly = false, bool meterpersecond = false)
        {
            if (numberonly)
                return (meterpersecond ? speed * 3.6 : speed).ToString("0", US);

            double kmh = meterpersecond ? speed * 3.6 : speed;
            return IsMetric ? kmh.ToString("0", US) + " km/h" : (kmh * 1000 / MeterPerMile).ToString("0", US) + " mph";
        }

        /// <summary>
        /// Altitude given in meters, e.g. "512 m" or "1680 ft".
        /// </summary>
        public static string ToStringAlt(double meter)
        {
            return IsMetric ? meter.ToString("0", US) + " m" : (meter / MeterPerFoot).ToString("0", US) + " ft";
        }

        /// <summary>
        /// Without unit the bare number in the unit of the settings, e.g. "512" (for editing).
        /// </summary>
        public static string ToStringAlt(double meter, bool withunit)
        {
            if (withunit) return ToStringAlt(meter);
            return (IsMetric ? meter : meter / MeterPerFoot).ToString("0", US);
        }

        /// <summary>
        /// Reads an altitude in the unit of the settings (a trailing "m" or "ft" is allowed) into meters.
        /// </summary>
        public static bool ParseAlt(string text, out double meter)
        {
            meter = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var number = text.Trim().TrimEnd('m', 'f', 't', 'M', 'F', 'T').Trim().Replace(',', '.');
            if (!double.TryParse(number, System.Globalization.NumberStyles.Float, US, out var value)) return false;
            meter = IsMetric ? value : value * MeterPerFoot;
            return true;
        }

        public static string ToStringCourse(double course)
        {
            return ((course % 360 + 360) % 360).ToString("0", US) + "°";
        }

        private static readonly string[] WindRose = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };

        /// <summary>
        /// One of the 16 wind rose directions, e.g. 50° gives "NE".
        /// </summary>
        public static string ToStringCourseWindrose(double course)
        {
            int idx = (int)Math.Round(((course % 360 + 360) % 360) / 22.5) % 16;
            return WindRose[idx];
        }

        public static string ToStringDuration(TimeSpan duration)
        {
            return ToStringDuration(duration.TotalSeconds, true);
        }

        /// <summary>
        /// Duration, rounded e.g. "45 s", "12 min", "2 h 05 min", "1 d 3 h"; else "2:05:30".
        /// </summary>
        public static string ToStringDuration(double seconds, bool rounded = true)
        {
            var ts = TimeSpan.FromSeconds(Math.Round(Math.Abs(seconds)));
            string sign = seconds < 0 ? "-" : "";
            if (!rounded)
                return sign + ((int)ts.TotalHours).ToString(US) + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
            if (ts.TotalMinutes < 1)
                return sign + ts.Seconds + " s";
            if (ts.TotalHours < 1)
                return sign + (int)Math.Round(ts.TotalMinutes) + " min";
            if (ts.TotalDays < 1)
                return sign + ts.Hours + " h " + ts.Minutes.ToString("00") + " min";
            return sign + (int)ts.TotalDays + " d " + ts.Hours + " h";
        }

        /// <summary>
        /// A time in the near future: "Today 14:00", "Tomorrow 09:00", else weekday and date.
        /// </summary>
        public static string ToStringSoon(DateTime time)
        {
            var days = (time.Date - DateTime.Now.Date).TotalDays;
            if (days == 0) return AppResources.TextToday + " " + time.ToString("HH:mm");
            if (days == 1) return AppResources.TextTomorrow + " " + time.ToString("HH:mm");
            return time.ToString("ddd d.M. HH:mm");
        }

        /// <summary>
        /// ToStringSoon of a UTC or local time; without time only the day ("Today", "Tomorrow", date).
        /// </summary>
        public static string ToStringSoon(DateTime time, bool utc, bool withtime)
        {
            var local = utc ? time.ToLocalTime() : time;
            if (withtime) return ToStringSoon(local);
            var days = (local.Date - DateTime.Now.Date).TotalDays;
            if (days == 0) return AppResources.TextToday;
            if (days == 1) return AppResources.TextTomorrow;
            return local.ToString("ddd d.M.");
        }

        /// <summary>
        /// Memory size in the given unit, e.g. "12 MB"; decimals adds one decimal.
        /// </summary>
        public static string FormatSizeMem(long bytes, eSizeUnit unit, bool decimals = true)
        {
            double value = unit == eSizeUnit.kByte ? bytes / 1024.0 : bytes / (1024.0 * 1024.0);
            return value.ToString(decimals ? "0.0" : "0", US) + (unit == eSizeUnit.kByte ? " kB" : " MB");
        }

        public static string ToStringCoo(Coordinate coo)
        {
            return Coordinatesystems.ToStringCoo(coo);
        }
    }
}
