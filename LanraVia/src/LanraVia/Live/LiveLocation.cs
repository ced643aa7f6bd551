/*
 * Reads positions shared on a server; only the QlikView server makes network calls, through one
 * AzureRestClient per instance, and the others answer with the key help as an error and an empty
 * result or false. A shared waypoint's Source, built by CreateSource, carries both the server name
 * and the record id, so GetServer(source) and RecordId can later rebuild the reader and fetch that
 * record.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Live.Azure;

namespace LanraVia.Live
{
    public enum eLiveLocationServer
    {
        QlikView,
        Google,
        Osm,
    }

    /// <summary>
    /// Reads positions shared on a server. Only the app's own sharing service (QlikView) can be
    /// read; the other servers tell so.
    /// </summary>
    public class LiveLocation : ILiveLocation
    {
        readonly eLiveLocationServer _server;
        readonly AzureRestClient _client = new AzureRestClient();

        LiveLocation(eLiveLocationServer server)
        {
            _server = server;
        }

        /// <summary>Source of a shared waypoint: "server:recordid".</summary>
        public static string CreateSource(eLiveLocationServer server, string recordid) => server + ":" + recordid;

        public static ILiveLocation GetServer(eLiveLocationServer server, string key)
        {
            return new LiveLocation(server);
        }

        /// <summary>The server named in a shared waypoint's Source.</summary>
        public static ILiveLocation GetServer(string source)
        {
            var name = source?.Split(':')[0];
            // A null or unknown name fails to parse and leaves server at its default, QlikView,
            // the first enum member.
            Enum.TryParse(name, out eLiveLocationServer server);
            return new LiveLocation(server);
        }

        /// <summary>What to enter as key for the server.</summary>
        public static string GetKeyHelp(eLiveLocationServer server)
        {
            return server == eLiveLocationServer.QlikView ? "key, at least 4 letters or digits" : server + " is not supported";
        }

        static string RecordId(string source)
        {
            // Splits at the first colon only: "QlikView:ab:cd" gives "ab:cd"; a source with no
            // colon is taken whole as the record id.
            var i = source?.IndexOf(':') ?? -1;
            return i < 0 ? source : source.Substring(i + 1);
        }

        public async Task<List<Waypoint>> GetAllShared(string key, ReportProgressDelegate progress)
        {
            if (_server != eLiveLocationServer.QlikView)
            {
                progress?.Invoke(GetKeyHelp(_server), eReportStatus.Error);
                return new List<Waypoint>();
            }
            // IsProperKeyList accepts an empty list, so the whitespace check is what rejects a
            // missing key here.
            if (!HelperAzure.IsProperKeyList(key) || string.IsNullOrWhiteSpace(key))
            {
                progress?.Invoke(GetKeyHelp(_server), eReportStatus.Error);
                return new List<Waypoint>();
            }
            return await _client.GetShared(key.Trim());
        }

        public async Task<bool> UpdateWaypoint(WaypointEx wpex, ReportProgressDelegate progress)
        {
            var wp = wpex.Mark as Waypoint;
            // Other servers return false without reporting progress.
            if (_server != eLiveLocationServer.QlikView) return false;
            var newer = await _client.GetRecord(RecordId(wp.Source));
            if (newer == null)
            {
                progress?.Invoke(wp.Name + ": not found", eReportStatus.Error);
                return false;
            }
            // Name and Source stay as they were; only the position, message and time are taken
            // from the fetched record.
            wp.Coordinate = newer.Coordinate;
            wp.Info = newer.Info;
            wp.Datetime = newer.Datetime;
            return true;
        }

        /// <summary>Name and the local time of the position.</summary>
        public string GetLabel(Waypoint wp)
        {
            // For example "Boat 14:05" for a position with that local time.
            return wp.Name + " " + wp.Datetime.ToLocalTime().ToString("HH:mm");
        }
    }
}
