using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanraVia.Live.Azure
{
    /// <summary>
    /// Answer of the location sharing service.
    /// </summary>
    public class AzureResult
    {
        public bool IsOk { get; set; }
        /// <summary>Text for the user: "ok" or the error.</summary>
        public string Status { get; set; } = "";
        /// <summary>Set when the service created a new record for this device.</summary>
        public string NewRecordId { get; set; }
    }

    /// <summary>
    /// REST client of the location sharing service: shares this device's position under a
    /// record id and reads the positions shared with a key.
    /// </summary>
    public class AzureRestClient
    {
        const string Url = "https://lanravia-live.azurewebsites.net/api/locations";

        /// <summary>The answer of the last share.</summary>
        public AzureResult LastResult { get; private set; } = new AzureResult();

        /// <summary>
        /// Sends the position under recordid (empty: the service creates a record and returns its
        /// id). keys are the keys others read it with; resultaction gets the answer.
        /// </summary>
        public async Task<bool> ShareMyLocation(string recordid, Coordinate location, string name, string keys, Action<AzureResult> resultaction, string message)
        {
            var body = new JObject
            {
                ["id"] = recordid ?? "",
                ["name"] = name ?? "",
                ["keys"] = keys ?? "",
                ["message"] = message ?? "",
            };
            foreach (var p in ToJson(location)) body[p.Key] = p.Value;
            var result = new AzureResult();
            var dn = await HelperWeb.DownloadAsyncPost(Url, body.ToString(Formatting.None), "application/json");
            if (dn.IsOk)
            {
                var answer = JObject.Parse(dn.ResultAsString);
                result.IsOk = true;
                result.Status = (string)answer["status"] ?? "ok";
                var id = (string)answer["id"];
                if (!string.IsNullOrEmpty(id) && id != recordid) result.NewRecordId = id;
            }
            else
            {
                result.Status = dn.ErrorMessage;
            }
            LastResult = result;
            resultaction?.Invoke(result);
            return result.IsOk;
        }

        /// <summary>All positions shared with key.</summary>
        public async Task<List<Waypoint>> GetShared(string key)
        {
            var dn = await HelperWeb.DownloadAsyncResult(Url + "?key=" + Uri.EscapeDataString(key ?? ""), HelperWeb.eWhat.text);
            if (!dn.IsOk) throw new Exception(dn.ErrorMessage);
            return JArray.Parse(dn.ResultAsString).Select(r => ToWaypoint((JObject)r)).ToList();
        }

        /// <summary>The newest position of one record; null when the record is gone.</summary>
        public async Task<Waypoint> GetRecord(string recordid)
        {
            var dn = await HelperWeb.DownloadAsyncResult(Url + "/" + Uri.EscapeDataString(recordid ?? ""), HelperWeb.eWhat.text);
            if (!dn.IsOk) return null;
            return ToWaypoint(JObject.Parse(dn.ResultAsString));
        }

        static JObject ToJson(Coordinate c)
        {
            return new JObject
            {
                ["lat"] = c.Latitude,
                ["lon"] = c.Longitude,
                ["alt"] = c.Altitude,
                ["speed"] = c.Speed,
                ["course"] = c.Course,
                ["time"] = c.Datetime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            };
        }

        static Waypoint ToWaypoint(JObject r)
        {
            return new Waypoint()
            {
                Name = (string)r["name"],
                Info = (string)r["message"],
                Source = LiveLocation.CreateSource(eLiveLocationServer.QlikView, (string)r["id"]),
                Coordinate = new Coordinate((double)r["lat"], (double)r["lon"], (double?)r["alt"] ?? 0, (double?)r["course"] ?? 0, (double?)r["speed"] ?? 0,
                    DateTime.Parse((string)r["time"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), 0, 0, 0),
                Visible = true,
            };
        }
    }
}
