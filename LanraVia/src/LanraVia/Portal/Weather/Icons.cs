/*
 * Picks a wind icon from gust and mean wind speed and returns it as Base64 text. The nine PNGs are
 * read from embedded resources once, when the class is first used, and GetWindIcon only sorts the
 * two speeds into bands to choose one of them.
 */
using LanraVia.Db;
using static LanraVia.Db.Style.DefaultStyles;
using LanraVia.Db.Style;

namespace LanraVia.Portal.Weather
{
    public class Icons
    {
        /// <summary>
        /// Single-digit images stand for a band where the mean speed keeps up with the gusts;
        /// two-digit ones, such as 21, are chosen when the gusts reach a band but the mean speed
        /// stays one band lower.
        /// </summary>
        private static byte[] _windIcon1 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind1.png");
        private static byte[] _windIcon2 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind2.png");
        private static byte[] _windIcon3 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind3.png");
        private static byte[] _windIcon4 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind4.png");
        private static byte[] _windIcon5 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind5.png");
        private static byte[] _windIcon21 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind21.png");
        private static byte[] _windIcon32 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind32.png");
        private static byte[] _windIcon43 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind43.png");
        private static byte[] _windIcon54 { get; } = HelperX.ReadImageFromResource("LanraVia.Portal.Weather.Icons.wind54.png");

        /// <summary>
        /// Inputs are m/s and are converted to km/h. Example: gust 10 m/s is 36 km/h, which falls
        /// in the third band; speed 5 m/s is 18 km/h, at most 28.8, so wind32 is returned, while
        /// speed 9 m/s (32.4 km/h) gives wind3.
        /// </summary>
        public static string GetWindIcon(float gust_ms, float speed_ms)
        {
            double gustKmh = gust_ms * 3.6;
            double speedKmh = speed_ms * 3.6;

            //if no gusts, use basic wind
            if (gustKmh == 0) { gustKmh = speedKmh; }

            // Band limits are multiples of 4 m/s: 4, 8, 12 and 17 m/s.
            double ws1 = 4 * 3.6;//14,4 kmh
            double ws2 = ws1 * 2;//28.8 kmh
            double ws3 = ws1 * 3; //43.2 kmh
            double ws4 = ws1 * 4.25;//61.2 kmh

            if (gustKmh <= ws1) { return Extensions.ArrayToBase64String(_windIcon1); }
            else if (gustKmh <= ws2)
            {
                //one vs two bars for speed
                if (speedKmh <= ws1) { return Extensions.ArrayToBase64String(_windIcon21); }
                else { return Extensions.ArrayToBase64String(_windIcon2); }
            }
            else if (gustKmh <= ws3)
            {
                if (speedKmh <= ws2) { return Extensions.ArrayToBase64String(_windIcon32); }
                else { return Extensions.ArrayToBase64String(_windIcon3); }
            }
            else if (gustKmh <= ws4)
            {
                if (speedKmh <= ws3) { return Extensions.ArrayToBase64String(_windIcon43); }
                else { return Extensions.ArrayToBase64String(_windIcon4); }
            }
            else
            {
                if (speedKmh <= ws4) { return Extensions.ArrayToBase64String(_windIcon54); }
                else { return Extensions.ArrayToBase64String(_windIcon5); }
            }
        }
    }
}
