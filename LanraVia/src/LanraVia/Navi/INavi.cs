using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;

namespace LanraVia.Navi
{
    /// <summary>
    /// A routing engine: calculates a route for a profile and then follows new locations along it.
    /// </summary>
    public interface INavi : IDisposable
    {
        Action<NaviStatus> StatusAction { get; set; }
        NaviStatus Status { get; }
        OptionFlags Engine { get; }
        List<Profile> GetSupportedProfiles();
        List<MoreOptionFlags> GetSupportedOptions(Profile profile);
        NaviStatus ProcessNewLocation(Coordinate newlocation);
        void NewLocation(Coordinate newlocation, Action<NaviStatus> locationaction);
        void CalcRoute(List<RouteWaypoint> rwps, Profile profile);
        Task<NaviStatus> CalcRouteAsync(List<RouteWaypoint> rwps, Profile profile, ReportProgressDelegate progress);
        void SetAlternativeRoute(int index);
        Segments AlternativeSegments { get; }
        Segment ResultTrack { get; }
        List<RouteWaypoint> ResultDirectons { get; }
    }

    /// <summary>
    /// Follows locations along a calculated route and writes the results into the NaviStatus.
    /// </summary>
    public interface IDirections
    {
        void NewLocation(Coordinate newlocation);
    }
}
