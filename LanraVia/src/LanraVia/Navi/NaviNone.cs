/*
 * A routing engine that does nothing: every member returns the same empty status or a new empty
 * list, track or segment set, so callers can treat a route without an engine like any other.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;

namespace LanraVia.Navi
{
    /// <summary>
    /// The engine of a route without a routing engine: it calculates nothing and gives no guidance.
    /// </summary>
    public class NaviNone : INavi
    {
        /// <summary>
        /// Stays NaviStatus.Empty; no member replaces it.
        /// </summary>
        NaviStatus _status = NaviStatus.Empty;

        public Action<NaviStatus> StatusAction { get; set; }
        public NaviStatus Status => _status;
        public OptionFlags Engine => OptionFlags.EngineNone;

        public List<Profile> GetSupportedProfiles() => new List<Profile>();
        public List<MoreOptionFlags> GetSupportedOptions(Profile profile) => new List<MoreOptionFlags>();

        public NaviStatus ProcessNewLocation(Coordinate newlocation) => _status;

        /// <summary>
        /// The callback is called at once, on the caller's thread, with the unchanged status.
        /// </summary>
        public void NewLocation(Coordinate newlocation, Action<NaviStatus> locationaction) => locationaction(_status);

        /// <summary>
        /// Reports the empty status through StatusAction, when one is set, instead of calculating
        /// anything.
        /// </summary>
        public void CalcRoute(List<RouteWaypoint> rwps, Profile profile) => StatusAction?.Invoke(_status);

        public Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress) => Task.FromResult(_status);

        public void SetAlternativeRoute(int index) { }
        public Segments AlternativeSegments => new Segments();
        public Segment ResultTrack => new Segment();
        public List<RouteWaypoint> ResultDirectons => new List<RouteWaypoint>();

        public void Dispose() { }
    }
}
