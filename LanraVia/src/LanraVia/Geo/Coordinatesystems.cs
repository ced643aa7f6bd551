/*
 * Turns positions into display text in the coordinate system chosen through Init, and reads user
 * text back into a Coordinate. The one-argument ToStringCoo uses the shared _current system. That
 * system picks between UTM output from LatLonToUtm and a per-axis FormatAngle for the degree
 * formats. TryParse tries the whole-string UTM pattern first and converts with UtmToLatLon.
 * Otherwise it normalizes separators, splits the text into numbers and hemisphere letters, forms
 * two axis groups, converts each with ToDegrees and then decides which group is latitude. Until
 * Init is called, _current is CSWGS84dgm, which FormatAngle formats through its default branch
 * (degrees and decimal minutes).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using static LanraVia.Geo.Units;

namespace LanraVia.Geo
{
    /// <summary>
    /// Formats and parses positions in the coordinate system chosen in the settings (Init).
    /// </summary>
    public static class Coordinatesystems
    {
        private static readonly CultureInfo US = CultureInfo.InvariantCulture;

        /// <summary>The system in use; set from AppSettings.Coordinatesystem at start and on change.</summary>
        private static eCoordinatesystem _current = eCoordinatesystem.CSWGS84dgm;

        public static void Init(eCoordinatesystem system)
        {
            _current = system;
        }

        public static string ToStringCoo(Coordinate coo)
        {
            return ToStringCoo(coo, _current);
        }

        /// <summary>
        /// E.g. "N 50.12345° E 11.12345°", "N 50° 07.407' E 11° 07.407'", "N 50° 07' 24.4" E 11° 07' 24.4"", "32U 651234 5554321".
        /// </summary>
        private static string ToStringCoo(Coordinate coo, eCoordinatesystem system)
        {
            if (system == eCoordinatesystem.CSWGS84utm)
            {
                LatLonToUtm(coo.Latitude, coo.Longitude, out int zone, out char band, out double easting, out double northing);
                // Easting and northing are floored to whole meters, not rounded, so an easting of
                // 651234.9 prints as 651234.
                return zone.ToString(US) + band + " " + Math.Floor(easting).ToString("0", US) + " " + Math.Floor(northing).ToString("0", US);
            }
            return FormatAngle(coo.Latitude, system, "N", "S", 2) + " " + FormatAngle(coo.Longitude, system, "E", "W", 3);
        }

        private static string FormatAngle(double value, eCoordinatesystem system, string pos, string neg, int degdigits)
        {
            // Only the letter carries the sign, and the absolute value is formatted; zero counts
            // as positive and gets N or E.
            string hemi = value < 0 ? neg : pos;
            double a = Math.Abs(value);
            switch (system)
            {
                case eCoordinatesystem.CSWGS84dg:
                    return hemi + " " + a.ToString("0.00000", US) + "°";
                case eCoordinatesystem.CSWGS84dms:
                    {
                        // rounded first to 0.1" so 59.96" does not show as 60.0"
                        long tenths = (long)Math.Round(a * 36000);
                        // Worked example: 50.12345 gives 1804444 tenths of a second, which splits
                        // into deg 50, min 4444/600 = 7 and sec 244/10 = 24.4, printed as 50° 07'
                        // 24.4".
                        long deg = tenths / 36000, min = tenths % 36000 / 600;
                        double sec = tenths % 600 / 10.0;
                        return hemi + " " + deg + "° " + min.ToString("00") + "' " + sec.ToString("00.0", US) + "\"";
                    }
                default:
                    {
                        // The value is rounded to thousandths of a minute before splitting, for
                        // the same carry reason as above: 50.12345 gives 3007407, so deg 50 and
                        // min 7.407, printed as 50° 07.407'.
                        long thousandths = (long)Math.Round(a * 60000);
                        long deg = thousandths / 60000;
                        double min = thousandths % 60000 / 1000.0;
                        return hemi + " " + deg + "° " + min.ToString("00.000", US) + "'";
                    }
            }
        }

        private static readonly Regex UtmPattern = new Regex(@"^\s*(\d{1,2})\s*([C-HJ-NP-X])\s+(\d+(?:[.,]\d+)?)\s*E?\s+(\d+(?:[.,]\d+)?)\s*N?\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Only hemisphere letters and signed point-decimal numbers become tokens, so °, ' and "
        /// simply act as separators.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(@"[NSEWO]|-?\d+(?:\.\d+)?", RegexOptions.IgnoreCase);

        /// <summary>
        /// Reads a position in any of the systems: decimal degrees ("50.1234, 11.5", "-33.9 18.4",
        /// "N 50.1234 E 11.5"), degrees and minutes, degrees minutes seconds (hemisphere letters before
        /// or after, W/S or a minus for negative, O for east) or UTM ("32U 651234 5554321").
        /// </summary>
        public static bool TryParse(string text, out Coordinate coo)
        {
            coo = null;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var utm = UtmPattern.Match(text);
            if (utm.Success)
            {
                int zone = int.Parse(utm.Groups[1].Value, US);
                char band = char.ToUpperInvariant(utm.Groups[2].Value[0]);
                // A zone outside 1..60 fails. A band letter of N or later means the northern
                // hemisphere, which decides whether the false northing is removed.
                if (zone < 1 || zone > 60) return false;
                UtmToLatLon(zone, band >= 'N', Units.StringToDouble(utm.Groups[3].Value), Units.StringToDouble(utm.Groups[4].Value), out double ulat, out double ulon);
                coo = new Coordinate(ulat, ulon);
                return true;
            }

            // a comma is a decimal separator only when no point is used
            string t = text.Replace(";", " ").Replace(", ", " ");
            // After ", " becomes a space, other commas are decimal separators only when the text
            // has no point, so "50,5 11,25" becomes "50.5 11.25".
            t = t.Contains(".") ? t.Replace(",", " ") : Regex.Replace(t, @"(\d),(\d)", "$1.$2").Replace(",", " ");

            var tokens = new List<string>();
            foreach (Match m in TokenPattern.Matches(t))
                tokens.Add(m.Value.ToUpperInvariant());
            if (tokens.Count == 0) return false;

            // groups of numbers, each with its hemisphere letter (or none)
            var groups = new List<(List<double> numbers, string hemi)>();
            // In prefix mode each letter opens a group for the numbers after it; otherwise each
            // letter closes the group of numbers before it.
            bool prefix = char.IsLetter(tokens[0][0]);
            bool haveletters = tokens.Exists(x => char.IsLetter(x[0]));
            var current = new List<double>();
            string letter = null;
            foreach (var tok in tokens)
            {
                if (char.IsLetter(tok[0]))
                {
                    if (prefix)
                    {
                        // The first leading letter adds nothing yet, because no letter or numbers
                        // are pending.
                        if (letter != null || current.Count > 0) groups.Add((current, letter));
                        current = new List<double>();
                        letter = tok;
                    }
                    else
                    {
                        groups.Add((current, tok));
                        current = new List<double>();
                    }
                }
                else
                    current.Add(double.Parse(tok, US));
            }
            // Prefix mode still holds its last letter and numbers, so they are closed into a group
            // here.
            if (prefix) groups.Add((current, letter));
            else if (current.Count > 0)
            {
                // In suffix mode, numbers after the last letter have no hemisphere, so the text is
                // rejected.
                if (haveletters) return false;
                // no letters: the numbers split evenly into latitude and longitude
                if (current.Count % 2 != 0 || current.Count > 6) return false;
                int half = current.Count / 2;
                groups.Add((current.GetRange(0, half), null));
                groups.Add((current.GetRange(half, half), null));
            }
            // Exactly two axes are required, so "50N" alone or three lettered groups fail.
            if (groups.Count != 2) return false;

            if (!ToDegrees(groups[0].numbers, groups[0].hemi, out double v1) || !ToDegrees(groups[1].numbers, groups[1].hemi, out double v2))
                return false;

            double lat = v1, lon = v2;
            // A leading E/W/O group followed by a latitude or unlabeled group is swapped into
            // lat/lon order. Any other placement of a longitude letter first or a latitude letter
            // second, such as "E 11 W 5" or "50 11 N", is rejected.
            bool firstIsLon = groups[0].hemi is "E" or "W" or "O";
            bool secondIsLat = groups[1].hemi is "N" or "S";
            if (firstIsLon && (groups[1].hemi == null || secondIsLat))
            {
                lat = v2;
                lon = v1;
            }
            else if (groups[0].hemi is "E" or "W" or "O" || groups[1].hemi is "N" or "S")
                return false;

            // The range check runs after the swap, so it applies to the final latitude and
            // longitude.
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return false;
            coo = new Coordinate(lat, lon);
            return true;
        }

        private static bool ToDegrees(List<double> numbers, string hemi, out double value)
        {
            value = 0;
            if (numbers.Count < 1 || numbers.Count > 3) return false;
            // The sign comes from a minus on the degrees or from S/W; N, E and O stay positive,
            // and "S -33" still gives -33.
            bool negative = numbers[0] < 0 || hemi == "S" || hemi == "W";
            double deg = Math.Abs(numbers[0]);
            double min = numbers.Count > 1 ? numbers[1] : 0;
            double sec = numbers.Count > 2 ? numbers[2] : 0;
            // only the last part may have decimals; minutes and seconds stay below 60
            if (numbers.Count > 1 && (deg != Math.Floor(deg) || min < 0 || min >= 60)) return false;
            if (numbers.Count > 2 && (min != Math.Floor(min) || sec < 0 || sec >= 60)) return false;
            value = deg + min / 60 + sec / 3600;
            if (negative) value = -value;
            return true;
        }

        #region UTM (WGS84, Krüger series)

        private const double A = 6378137.0;
        private const double F = 1 / 298.257223563;
        private const double K0 = 0.9996;
        /// <summary>
        /// The 20 eight-degree bands run from -80. X appears twice so that index 20, reached by
        /// latitudes 80..84, also maps to X.
        /// </summary>
        private const string Bands = "CDEFGHJKLMNPQRSTUVWXX";

        private static void LatLonToUtm(double lat, double lon, out int zone, out char band, out double easting, out double northing)
        {
            // Zones are 6° wide starting at -180: longitude 11.5 gives floor(191.5/6) + 1 = 32,
            // and longitude 180 would give 61, which wraps to 1.
            zone = (int)Math.Floor((lon + 180) / 6) + 1;
            if (zone > 60) zone = 1;
            // Norway and Svalbard exceptions
            if (lat >= 56 && lat < 64 && lon >= 3 && lon < 12) zone = 32;
            if (lat >= 72 && lat < 84)
            {
                if (lon >= 0 && lon < 9) zone = 31;
                else if (lon >= 9 && lon < 21) zone = 33;
                else if (lon >= 21 && lon < 33) zone = 35;
                else if (lon >= 33 && lon < 42) zone = 37;
            }
            // The index is clamped to 0..20, so latitudes below -80 get C and those above 84 get
            // X.
            band = Bands[Math.Max(0, Math.Min(20, (int)Math.Floor((lat + 80) / 8)))];

            // This is the zone's central meridian: zone 32 gives 31*6 - 180 + 3 = 9°.
            double lon0 = (zone - 1) * 6 - 180 + 3;
            // Here n is the third flattening, a1 the rectifying radius, and alpha holds the
            // third-order Krüger coefficients for the forward series.
            double n = F / (2 - F);
            double a1 = A / (1 + n) * (1 + n * n / 4 + n * n * n * n / 64);
            double[] alpha = { n / 2 - 2 * n * n / 3 + 5 * n * n * n / 16, 13 * n * n / 48 - 3 * n * n * n / 5, 61 * n * n * n / 240 };
            double phi = lat * Math.PI / 180, dlam = (lon - lon0) * Math.PI / 180;
            double e = Math.Sqrt(F * (2 - F));
            // Here t is the tangent of the conformal latitude, which gives the spherical
            // transverse Mercator xi and eta before the series correction.
            double t = Math.Sinh(Atanh(Math.Sin(phi)) - e * Atanh(e * Math.Sin(phi)));
            double xi = Math.Atan2(t, Math.Cos(dlam));
            double eta = Atanh(Math.Sin(dlam) / Math.Sqrt(1 + t * t));
            double x = eta, y = xi;
            for (int j = 1; j <= 3; j++)
            {
                x += alpha[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
                y += alpha[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            }
            // The scale factor K0 is applied, plus the 500000 m false easting and, south of the
            // equator, the 10000000 m false northing.
            easting = 500000 + K0 * a1 * x;
            northing = K0 * a1 * y + (lat < 0 ? 10000000 : 0);
        }

        private static void UtmToLatLon(int zone, bool north, double easting, double northing, out double lat, out double lon)
        {
            double n = F / (2 - F);
            double a1 = A / (1 + n) * (1 + n * n / 4 + n * n * n * n / 64);
            double[] beta = { n / 2 - 2 * n * n / 3 + 37 * n * n * n / 96, n * n / 48 + n * n * n / 15, 17 * n * n * n / 480 };
            double[] delta = { 2 * n - 2 * n * n / 3 - 2 * n * n * n, 7 * n * n / 3 - 8 * n * n * n / 5, 56 * n * n * n / 15 };
            // The false offsets and scale are removed; the beta series then undoes the Krüger
            // terms, and the delta series turns the conformal latitude chi into geodetic latitude.
            double xi = (northing - (north ? 0 : 10000000)) / (K0 * a1);
            double eta = (easting - 500000) / (K0 * a1);
            double xi1 = xi, eta1 = eta;
            for (int j = 1; j <= 3; j++)
            {
                xi1 -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
                eta1 -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
            }
            double chi = Math.Asin(Math.Sin(xi1) / Math.Cosh(eta1));
            double phi = chi;
            for (int j = 1; j <= 3; j++)
                phi += delta[j - 1] * Math.Sin(2 * j * chi);
            double lon0 = (zone - 1) * 6 - 180 + 3;
            lat = phi * 180 / Math.PI;
            lon = lon0 + Math.Atan2(Math.Sinh(eta1), Math.Cos(xi1)) * 180 / Math.PI;
        }

        /// <summary>
        /// This is the log form of the inverse hyperbolic tangent, finite only for |x| &lt; 1.
        /// </summary>
        private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));

        #endregion
    }
}
