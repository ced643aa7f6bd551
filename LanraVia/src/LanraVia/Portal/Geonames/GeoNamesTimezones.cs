/*
 * Looks up time zone data for a coordinate from the GeoNames timezone service, and separately
 * estimates a whole-hour offset from longitude alone. GetTimezone writes its result into the
 * coordinate's More data and reports only whether the download succeeded. The longitude method
 * needs no network.
 */
using System;
using System.Threading.Tasks;
using static LanraVia.Geo.Units;
using static LanraVia.HelperX;

namespace LanraVia.Portal.Geonames
{
    public class GeoNamesTimezones
    {
        /// <summary>
        /// Mirrors the JSON reply, with property names matching its keys.
        /// </summary>
        public class Rootobject
        {
            public string sunrise { get; set; }
            public float lng { get; set; }
            public string countryCode { get; set; }
            public float gmtOffset { get; set; }
            public float rawOffset { get; set; }
            public string sunset { get; set; }
            public string timezoneId { get; set; }
            public float dstOffset { get; set; }
            public string countryName { get; set; }
            public string time { get; set; }
            public float lat { get; set; }
        }
        public static async Task<bool> GetTimezone(LanraVia.Geo.Coordinate coo)
        {
            try
            {
                var result = await HelperWeb.DownloadAsyncResult(string.Format("http://api.geonames.org/timezoneJSON?lat={0}&lng={1}&username=sample_user",
                    FormatDouble5US(coo.Latitude), FormatDouble5US(coo.Longitude)));
                if (result.IsOk)
                {
                    var root = HelperX.DeserialiseJsonString<Rootobject>(result.ResultAsString);
                    // The remote local time minus the device's local now gives the offset, rounded
                    // to one decimal, so a reply time two hours ahead gives 2.0. Only when time
                    // does not parse is rawOffset used, and then only if IsBetween accepts it for
                    // -24 to 24.
                    if (DateTime.TryParse(root.time, out DateTime dt))
                    {
                        coo.More.CurrentTimezomeOffset = (float)Math.Round((dt - DateTime.Now).TotalHours, 1);
                    }
                    else if (HelperX.IsBetween(root.rawOffset, -24d, 24d))
                    {
                        coo.More.GmtTimezomeOffset = root.rawOffset;
                    }
                    // Returns true whenever the download succeeds, even if neither offset was set.
                    // Exceptions, including a null reply object, end in false.
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Calculate the offset in hours from the GMT for a given longitude.
        /// </summary>
        /// <param name="longitude">Longitude in decimal degree format.</param>
        /// <returns></returns>
        public static int CalculateTimezoneOffsetHoursFromLongitude(double longitude)
        {
            int signForHemisphere = longitude < 0 ? -1 : 1;

            // This yields the absolute value of the longitude.
            double degree = Math.Sqrt(Math.Pow(longitude, 2));

            if (degree <= 7.5)
            {
                return 0;
            }

            degree -= 7.5;
            double timezoneOffsetDecimal = degree / 15;

            // Any remainder rounds up into the next 15-degree band. Longitude 20 gives 12.5 / 15 =
            // 0.83, plus 1, floored to 1. Longitude 22.5 gives exactly 1. Longitude -100 gives
            // 92.5 / 15 = 6.17, plus 1, floored to 6 + 1 = 7, so the result is -7.
            if (degree % 15 > 0)
            {
                timezoneOffsetDecimal++;
            }

            int timezoneOffset = (int)Math.Floor(timezoneOffsetDecimal);
            return (signForHemisphere * timezoneOffset);
        }
    }
}
