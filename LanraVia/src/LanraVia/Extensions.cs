using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;

namespace LanraVia
{
    /// <summary>
    /// Extension methods on strings, numbers, flags, streams and objects used all over the library.
    /// </summary>
    public static class Extensions
    {
        #region strings

        public static bool ContainsCaseInvariant(this string s, string value)
        {
            return s != null && value != null && s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool StartsWithCaseInvariant(this string s, string value)
        {
            return s != null && value != null && s.StartsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithCaseInvariant(this string s, string value)
        {
            return s != null && value != null && s.EndsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EqualCaseInvariant(this string s, string value)
        {
            return string.Equals(s, value, StringComparison.OrdinalIgnoreCase);
        }

        public static int IndexOfCaseInvariant(this string s, string value)
        {
            return s.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        }

        public static string ReplaceCaseInvariant(this string s, string oldvalue, string newvalue)
        {
            return s?.Replace(oldvalue, newvalue, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shortens s to maxlength characters: keeps the end instead of the start with cutfront, and
        /// marks the cut with "..." (counted in maxlength) with dots.
        /// </summary>
        public static string Ellipse(this string s, int maxlength, bool cutfront, bool dots)
        {
            if (s == null || s.Length <= maxlength) return s;
            var dotstext = dots ? "..." : "";
            var keep = Math.Max(0, maxlength - dotstext.Length);
            return cutfront ? dotstext + s.Substring(s.Length - keep) : s.Substring(0, keep) + dotstext;
        }

        /// <summary>Lower-case extension of a file name or path, with the dot (e.g. ".gpx").</summary>
        public static string Extension(this string file)
        {
            return Path.GetExtension(file)?.ToLowerInvariant();
        }

        /// <summary>
        /// Keeps only the letters a-z, A-Z and digits; with excludeblank blanks are kept too, with
        /// extended also all other letters (umlauts ...) and the signs + - , .
        /// </summary>
        public static string Filter_09azAZ(this string s, bool excludeblank = false, bool extended = false)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || (excludeblank && c == ' ')
                    || (extended && (char.IsLetterOrDigit(c) || "+-,.".IndexOf(c) >= 0)))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Drops empty and repeated (case-invariant) parts of a separated list.</summary>
        public static string FilterDoublettes(this string s, string separator)
        {
            if (s == null) return null;
            var parts = s.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return string.Join(separator, parts);
        }

        /// <summary>Capitalises the first letter of every word; with underscoreasblank '_' becomes a blank first.</summary>
        public static string ToProperCase(this string s, bool underscoreasblank = false)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (underscoreasblank) s = s.Replace('_', ' ');
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s);
        }

        public static bool IsWebUrl(this string s)
        {
            return s != null && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>See <see cref="HelperX.HtmlLink"/>.</summary>
        public static string HtmlLink(this string url)
        {
            return HelperX.HtmlLink(url);
        }

        static readonly Regex _htmlTag = new Regex(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*(\s[^<>]*)?/?\s*>");

        /// <summary>True if the text holds HTML tags.</summary>
        public static bool IsHtml(this string s)
        {
            return s != null && _htmlTag.IsMatch(s);
        }

        /// <summary>The text as html document, line breaks as &lt;br&gt;.</summary>
        public static string ToHtml(this string s)
        {
            return "<html>" + (s ?? "").Replace("\r\n", "\n").Replace("\n", "<br>") + "</html>";
        }

        public static bool IsSvgFile(this string file)
        {
            return file.Extension() == ".svg";
        }

        /// <summary>True for a database file of the app (.qvmdb).</summary>
        public static bool IsDbFile(this string file)
        {
            return file.Extension() == ".qvmdb";
        }

        /// <summary>True for a map file the app imports (.qmz, .qmv, .mbtiles).</summary>
        public static bool IsMapFile(this string file)
        {
            var ext = file.Extension();
            return ext == ".qmz" || ext == ".qmv" || ext == ".mbtiles";
        }

        /// <summary>True for the tile cache of an online map (see DbHelper.GetMapCacheName).</summary>
        public static bool IsMapCacheFile(this string file)
        {
            return file.EndsWithCaseInvariant("_cache.mbtiles");
        }

        public static bool IsGpxFile(this string file)
        {
            return file.Extension() == ".gpx";
        }

        /// <summary>True for a package of maps and marks (.qmp).</summary>
        public static bool IsPackageFile(this string file)
        {
            return file.Extension() == ".qmp";
        }

        /// <summary>True for an offline routing file (.qmr).</summary>
        public static bool IsRoutingFile(this string file)
        {
            return file.Extension() == ".qmr";
        }

        /// <summary>The path relative to the data folder (see DbHelper.StripRoot).</summary>
        public static string StripRoot(this string file, Db.IAllDatatabases alldata)
        {
            return Db.DbHelper.StripRoot(file, alldata);
        }

        /// <summary>Whether the text is base64 data, as an image stored in a mark's symbol is.</summary>
        public static bool IsBase64(this string s)
        {
            if (string.IsNullOrEmpty(s) || s.Length % 4 != 0)
                return false;
            return Convert.TryFromBase64String(s, new byte[s.Length], out _);
        }

        public static byte[] ToByteArray(this string s)
        {
            return s == null ? null : Encoding.UTF8.GetBytes(s);
        }

        public static string Base64Encode(this string s)
        {
            return s == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        public static string ArrayToBase64String(this byte[] bytes)
        {
            return bytes == null ? null : Convert.ToBase64String(bytes);
        }

        /// <summary>Date as yyyy-MM-dd, with withtime followed by _HH-mm-ss (usable in names).</summary>
        public static string DateToString(this DateTime date, bool withtime)
        {
            return date.ToString(withtime ? "yyyy-MM-dd_HH-mm-ss" : "yyyy-MM-dd");
        }

        #endregion

        #region numbers and flags

        public static bool IsBetween(this double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        public static bool IsBetween(this float value, float min, float max)
        {
            return value >= min && value <= max;
        }

        public static bool IsBetween(this int value, int min, int max)
        {
            return value >= min && value <= max;
        }

        /// <summary>Absolute difference.</summary>
        public static double Delta(this double a, double b)
        {
            return Math.Abs(a - b);
        }

        public static bool IsEven(this int value)
        {
            return (value & 1) == 0;
        }

        public static bool IsOdd(this int value)
        {
            return (value & 1) != 0;
        }

        public static string FormatDoubleUS(this double value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Unit formatting as extensions; see Geo.Units.

        public static string FormatDouble5US(this double value) => Geo.Units.FormatDouble5US(value);

        public static string ToStringDist(this double meter) => Geo.Units.ToStringDist(meter);

        public static string ToStringDist(this int meter) => Geo.Units.ToStringDist(meter);

        public static string ToStringSpeed(this double speed) => Geo.Units.ToStringSpeed(speed);

        public static string ToStringSpeed(this int speed, bool numberonly, bool meterpersecond) => Geo.Units.ToStringSpeed(speed, numberonly, meterpersecond);

        public static string ToStringDuration(this TimeSpan duration) => Geo.Units.ToStringDuration(duration);

        /// <summary>True if any bit of flag is set.</summary>
        public static bool IsFlagSet(this int flags, int flag)
        {
            return (flags & flag) != 0;
        }

        /// <summary>
        /// Adds the offset to each value (moves drawing coordinates).
        /// </summary>
        public static void Offset(this float[] values, float offset)
        {
            for (int i = 0; i < values.Length; i++)
                values[i] += offset;
        }

        public static bool IsFlagNotSet(this int flags, int flag)
        {
            return (flags & flag) == 0;
        }

        public static void FlagSet(ref this int flags, int flag, bool set = true)
        {
            HelperX.FlagSet(ref flags, flag, set);
        }

        public static void FlagClear(ref this int flags, int flag)
        {
            HelperX.FlagClear(ref flags, flag);
        }

        #endregion

        #region streams

        /// <summary>The lines of a text stream; the stream stays open.</summary>
        public static IEnumerable<string> ReadLinesStream(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    yield return line;
            }
        }

        /// <summary>The whole text of a stream; the stream stays open.</summary>
        public static string ReadStringStream(this Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }

        #endregion

        #region misc

        public static bool CheckCancelRequested(this CancellationToken token, string where)
        {
            return HelperX.CheckCancelRequested(token, where);
        }

        public static string CreateExeptionMessage(this Exception ex, bool stacktrace, string title = null)
        {
            return HelperX.CreateExeptionMessage(ex, stacktrace, title);
        }

        public static string SerialiseXmlString<T>(this T obj, out Exception ex)
        {
            return HelperX.SerialiseXmlString(obj, out ex);
        }

        /// <summary>XML text of obj with the given namespaces; throws on failure.</summary>
        public static string SerialiseXmlString<T>(this T obj, XmlSerializerNamespaces ns)
        {
            return HelperX.XmlText(obj, ns);
        }

        public static T DeserialiseXmlString<T>(this string xml, out Exception ex)
        {
            return HelperX.DeserialiseXmlString<T>(xml, out ex);
        }

        #endregion
    }
}
