/*
 * Holds navigation entry points. Some are static and share one static active route; others work on
 * a per-instance CurrentNavi. The constructor hands its flags to SetNavi. Starting from a waypoint
 * to a waypoint turns the destination into a one-element waypoint list and passes it to StartNavi.
 */
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Geo;

using LanraVia.Localization;



namespace LanraVia.Navi
{
  public class _HelperNavi
  {
    internal delegate void UpdateStatusEventHandler(string status, bool done);
    internal event UpdateStatusEventHandler UpdateStatus;
    internal INavi CurrentNavi = null;
    /// <summary>
    /// Static, so every instance and every static member reads the same value through ActiveRoute.
    /// </summary>
    static RouteEx _activeroute = null;
    static bool cmb_visible;

    /// <summary>
    /// The flags go straight to SetNavi, so constructing an instance also applies its navigation
    /// options.
    /// </summary>
    public _HelperNavi(EnumsConsts.eFlags _flags)
    {
      SetNavi(_flags);
    }

    public void CalcRoute(List<Waypoint> rwps, EnumsConsts.eFlags _flags)
    {
    }

    public void SetNavi(EnumsConsts.eFlags navioptions)
    {
    }

    private void CurrentNavi_UpdateStatus(string status, bool done)
    {
    }

    internal static void StopIfArrived()
    {
    }
    internal static bool ChooseNaviOptions(string text)
    {
      return false;
    }

    #region Active Route
    public static RouteEx ActiveRoute
    {
      get { return _activeroute; }
      set
      {
      }
    }

    public static void StartNaviToUri(string cmd)
    {
    }
    public static void StartNaviFrom(Waypoint from_wp, Route to_rt)
    {
    }

    public static void StartNaviFrom(Waypoint from_wp, Track to_tr)
    {
    }

    public static void StartNaviFrom(Waypoint from_wp, Waypoint to_wp)
    {
      List<Waypoint> rwps = new List<Waypoint>();
      // The list holds what to_wp.Clone returns, cast to Waypoint, not to_wp itself.
      rwps.Add((Waypoint)to_wp.Clone);
      // The destination name becomes the dialog caption, and route options are shown only when an
      // active route exists. No page is passed, and automatic recalculation and track following
      // are both off.
      StartNavi(from_wp, rwps,
        null,
        to_wp.Name, ActiveRoute != null, false, false);
    }
    static void StartNavi(Waypoint from_wp, List<Waypoint> to_wps, object page, string dialog_caption, bool route_opts_visible, bool auto_recalc, bool follow_track)
    {
    }
    public static void RecalcNavi(bool autocalc_no_gui)
    {
    }
    #endregion

    #region Alternate Route in combobox, background not necessary
    internal static bool CanSkipThisRwp { get { return false; } }
    internal static void SkipThisRwp()
    {
    }
    #endregion
  }
}
