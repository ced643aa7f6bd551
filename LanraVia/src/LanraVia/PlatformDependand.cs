using LanraVia.Db;
using LanraVia.Navi;
using LanraVia.Geo;

using LanraVia.Localization;

using Newtonsoft.Json.Linq;

namespace LanraVia
{
  /// <summary>
  /// Static settings and factory hooks shared across the app. The hooks stay null until assigned,
  /// and calling an unassigned one throws NullReferenceException.
  /// </summary>
  public class PlatformDependant
  {
    public static NaviOsmSharpCreateDelegate CreateOsmSharpNavi;
    public static NaviHereCreateDelegate CreateHereNavi;
    public static GeocodingHereCreateDelegate CreateHereGeocoder;
    public static NaviQmrCreateDelegate CreateQmrNavi;
    public static NaviTelogisCreateDelegate CreateTelogisNavi;

    public delegate LanraVia.Navi.INavi NaviOsmSharpCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps);
    public delegate LanraVia.Navi.INavi NaviHereCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps);
    public delegate Portal.IOnlinePortal GeocodingHereCreateDelegate();
    public delegate LanraVia.Navi.INavi NaviQmrCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps, string qmrfile);
    public delegate LanraVia.Navi.INavi NaviTelogisCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps);

    /// <summary>
    /// The numbers are given explicitly, so reordering members keeps their integer values, but
    /// renumbering changes what any stored integer means.
    /// </summary>
    public enum OS { WindowsstoreappPhone = 0, Windowsstoreapp = 1, WP8 = 2, Android = 3, IOS = 4, AndroidXF = 5, WindowsstoreappPhoneXF = 6, WindowsUwpXF = 7,
      // The X apps with the shop login are numbered above 8 (Packages checks > 8).
      Androind = 9 };

    private static string _applicationTitle;

    public static OS OS_Platform { get; set; }
    public static string WikiBase { get; set; }
    public static string ApplicationTitle { get { return _applicationTitle; } set { _applicationTitle = value; } }
    public static string Readme { get; set; }
    public static string FileSuffix { get; set; }
    public static string BackcolorHex { get; set; }

    public static bool IsAndroid { get { return OS_Platform == OS.Android || OS_Platform == OS.AndroidXF || OS_Platform == OS.Androind; } }
    public static bool IsIOS { get { return OS_Platform == OS.IOS; } }
    public static bool IsUWP { get { return OS_Platform == OS.WindowsUwpXF; } }
    /// <summary>Set by the head: the mobile build.</summary>
    public static bool IsQVM { get; set; }
    /// <summary>Set by the head: the partner (ERX) build.</summary>
    public static bool IsERX { get; set; }
    public static bool IsUWPMobileDarkTheme { get; set; }
    /// <summary>Suffix of themed icon names (e.g. "refresh" + Theme).</summary>
    public static string Theme { get; set; }
    public static string AppNameShort { get; set; }
    /// <summary>Folder under which the app keeps its data.</summary>
    public static string AppDataRootFolder { get; set; }
    /// <summary>Extra text appended to shared locations of test accounts.</summary>
    public static string DebugAppMode { get; set; }
  }
}
