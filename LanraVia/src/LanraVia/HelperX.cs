using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using LanraVia.Localization;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace LanraVia
{
    /// <summary>
    /// General static helpers: (de)serialising, flags, colours as ARGB ints, text building,
    /// exception messages and embedded resources of this assembly.
    /// </summary>
    public static class HelperX
    {
        #region colors

        public static int ColorBlack => Argb2Color(255, 0, 0, 0);
        public static int ColorWhite => Argb2Color(255, 255, 255, 255);
        public static int ColorGreen => Argb2Color(255, 0, 128, 0);
        public static int ColorGrey => Argb2Color(255, 128, 128, 128);

        /// <summary>Packs the channels into one int, alpha in the highest byte.</summary>
        public static int Argb2Color(int a, int r, int g, int b)
        {
            return ((a & 0xff) << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
        }

        /// <summary>The same from channels given as fractions 0..1 (as Xamarin.Forms colours have them).</summary>
        public static int Argb2Color(double a, double r, double g, double b)
        {
            return Argb2Color((int)Math.Round(a * 255), (int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255));
        }

        public static int Rgb2Color(int r, int g, int b)
        {
            return Argb2Color(255, r, g, b);
        }

        /// <summary>The channels in memory order of the int: [0]=blue, [1]=green, [2]=red, [3]=alpha.</summary>
        public static byte[] Color2Argb(int color)
        {
            return new byte[] { (byte)color, (byte)(color >> 8), (byte)(color >> 16), (byte)(color >> 24) };
        }

        #endregion

        #region flags and numbers

        public static void FlagSet(ref int flags, int flag, bool set = true)
        {
            if (set) flags |= flag;
            else flags &= ~flag;
        }

        public static void FlagClear(ref int flags, int flag)
        {
            flags &= ~flag;
        }

        /// <summary>True if min &lt;= value &lt;= max.</summary>
        public static bool IsBetween(double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        public static void Clip(ref int value, int min, int max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
        }

        public static void Clip(ref float value, float min, float max)
        {
            if (value < min) value = min;
            else if (value > max) value = max;
        }

        #endregion

        #region strings

        /// <summary>Appends text as a new line; null or empty text is skipped.</summary>
        public static void AddLine(ref string text, string line)
        {
            AddToString(ref text, "\n", line);
        }

        /// <summary>Appends add, with the separator if text is not empty; null or empty add is skipped.</summary>
        public static void AddToString(ref string text, string separator, string add)
        {
            if (string.IsNullOrEmpty(add)) return;
            text = string.IsNullOrEmpty(text) ? add : text + separator + add;
        }

        /// <summary>The first maxlines lines of text (all of it if it has no more).</summary>
        public static string TruncMaxLines(string text, int maxlines)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var lines = text.Split('\n');
            return lines.Length <= maxlines ? text : string.Join("\n", lines.Take(maxlines));
        }

        /// <summary>
        /// Object and verb in the word order of the UI language: "Wegpunkt löschen" in German,
        /// "Delete Waypoint" otherwise.
        /// </summary>
        public static string FormatDeOrEn(string obj, string verb)
        {
            return AppResources.ResourceLanguage == "de" ? obj + " " + verb : verb + " " + obj;
        }

        /// <summary>
        /// Message of the exception and its inner exceptions (optionally with stack trace), headed by
        /// title; it is also written to the debug output.
        /// </summary>
        public static string CreateExeptionMessage(Exception ex, bool stacktrace = false, string title = null)
        {
            if (ex == null) return title ?? "";
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(title)) sb.AppendLine(title);
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e != ex) sb.Append("-> ");
                sb.AppendLine(e.GetType().Name + ": " + e.Message);
            }
            if (stacktrace && ex.StackTrace != null) sb.AppendLine(ex.StackTrace);
            var msg = sb.ToString().TrimEnd();
            Debug.WriteLine(msg);
            return msg;
        }

        /// <summary>
        /// A HTML link to url, showing text (or the url if text is empty); null if url is no web url.
        /// With html_document the link is wrapped as a whole html text.
        /// </summary>
        public static string HtmlLink(string url, string text = null, bool html_document = false)
        {
            if (!url.IsWebUrl()) return null;
            var link = $"<a href=\"{url}\">{System.Net.WebUtility.HtmlEncode(string.IsNullOrEmpty(text) ? url : text)}</a>";
            return html_document ? $"<html>{link}</html>" : link;
        }

        /// <summary>
        /// The text of an html fragment: tags removed, line breaks kept as new lines.
        /// </summary>
        public static string RemoveHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            var text = System.Text.RegularExpressions.Regex.Replace(html, @"<br\s*/?>|</p>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", string.Empty);
            return System.Net.WebUtility.HtmlDecode(text).Trim();
        }

        /// <summary>
        /// Width and height from the header of a PNG image; false (0, 0) when it is none.
        /// </summary>
        public static bool GetPngSize(byte[] png, out int width, out int height)
        {
            width = height = 0;
            // 8 bytes signature, then the IHDR chunk: length, "IHDR", width and height big-endian.
            if (png == null || png.Length < 24 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47) return false;
            width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
            height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            return true;
        }

        /// <summary>
        /// Offset of the device's time zone from UTC now, in hours (e.g. 1 or 5.5).
        /// </summary>
        public static double GetCurrentTimeZoneOffsetHours()
        {
            return TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalHours;
        }

        public static string TodayToString()
        {
            return DateTime.Today.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Date and time for names, e.g. "2026-12-13_17-05-09".
        /// </summary>
        public static string NowToString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        }

        /// <summary>
        /// A numbered waypoint name: number in the .NET number format, e.g. 7 and "000" give "007",
        /// 7 and "MOB-00" give "MOB-07".
        /// </summary>
        public static string NewWpName(int number, string format)
        {
            return number.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>True if the texts of the app are German.</summary>
        public static bool IsGerman => AppResources.ResourceLanguage == "de";

        public static bool CheckCancelRequested(CancellationToken token, string where)
        {
            if (!token.IsCancellationRequested) return false;
            Debug.WriteLine("Cancelled: " + where);
            return true;
        }

        #endregion

        #region serialise

        public static string SerialiseJsonString<T>(T obj, bool typenames = false, Formatting formatting = Formatting.None, DefaultValueHandling defaultvalues = DefaultValueHandling.Include)
        {
            var settings = new JsonSerializerSettings
            {
                Formatting = formatting,
                DefaultValueHandling = defaultvalues,
                TypeNameHandling = typenames ? TypeNameHandling.Auto : TypeNameHandling.None,
            };
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T DeserialiseJsonString<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>XML text of obj (no declaration); null and ex set on failure.</summary>
        public static string SerialiseXmlString<T>(T obj, out Exception ex)
        {
            ex = null;
            try
            {
                return XmlText(obj, null);
            }
            catch (Exception e)
            {
                ex = e;
                return null;
            }
        }

        /// <summary>XML text of obj without declaration, with the given namespaces (or the default ones).</summary>
        internal static string XmlText(object obj, XmlSerializerNamespaces ns)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true }))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj, ns);
            }
            return sb.ToString();
        }

        /// <summary>Object read from XML text; default and ex set on failure.</summary>
        public static T DeserialiseXmlString<T>(string xml, out Exception ex)
        {
            ex = null;
            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                ex = e;
                return default(T);
            }
        }

        #endregion

        #region resources

        /// <summary>
        /// Full name of the embedded resource whose name is, or ends with, name (case-invariant;
        /// '/' and '\' count as '.'); null if there is none.
        /// </summary>
        public static string FindResourceName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var n = name.Replace('/', '.').Replace('\\', '.').TrimStart('.');
            var names = typeof(HelperX).Assembly.GetManifestResourceNames();
            return names.FirstOrDefault(r => r.Equals(n, StringComparison.OrdinalIgnoreCase))
                ?? names.FirstOrDefault(r => r.EndsWith("." + n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Bytes of an embedded resource (of this assembly if none is given); null if missing.</summary>
        public static byte[] ReadImageFromResource(string resourcename, Assembly assembly = null)
        {
            if (string.IsNullOrEmpty(resourcename)) return null;
            using (var stream = (assembly ?? typeof(HelperX).Assembly).GetManifestResourceStream(resourcename))
            {
                if (stream == null) return null;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Text of an embedded resource (of this assembly if none is given); null if missing.</summary>
        public static string ReadTextFromResource(string resourcename, Assembly assembly = null)
        {
            if (string.IsNullOrEmpty(resourcename)) return null;
            using (var stream = (assembly ?? typeof(HelperX).Assembly).GetManifestResourceStream(resourcename))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>True if the bytes start like a PNG, JPEG, GIF, BMP or WebP image.</summary>
        public static bool IsImage(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12) return false;
            bool starts(params byte[] magic) => magic.Select((b, i) => bytes[i] == b).All(x => x);
            return starts(0x89, 0x50, 0x4E, 0x47)           // PNG
                || starts(0xFF, 0xD8, 0xFF)                 // JPEG
                || starts(0x47, 0x49, 0x46, 0x38)           // GIF8
                || starts(0x42, 0x4D)                       // BMP
                || (starts(0x52, 0x49, 0x46, 0x46) && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50); // RIFF..WEBP
        }

        #endregion
    }
}
