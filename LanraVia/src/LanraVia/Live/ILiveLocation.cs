using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Db;

namespace LanraVia.Live
{
    /// <summary>
    /// A server others share their positions on.
    /// </summary>
    public interface ILiveLocation
    {
        /// <summary>The positions shared with key, as waypoints whose Source names server and record.</summary>
        Task<List<Waypoint>> GetAllShared(string key, ReportProgressDelegate progress);
        /// <summary>Fetches the newest position of the waypoint's record into it.</summary>
        Task<bool> UpdateWaypoint(WaypointEx wpex, ReportProgressDelegate progress);
        /// <summary>The text shown with a shared position on the map.</summary>
        string GetLabel(Waypoint wp);
    }
}
