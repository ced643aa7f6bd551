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
  public class PlatformDependand
  {
    public static NaviOsmSharpCreateDelegate CreateOsmSharpNavi;
    public static NaviHereCreateDelegate CreateHereNavi;
    public static GeocodingHereCreateDelegate CreateHereGeocoder;

    public delegate LanraVia.Navi.INavi NaviOsmSharpCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps);
    public delegate LanraVia.Navi.INavi NaviHereCreateDelegate(Route route, System.Collections.Generic.List<RouteWaypoint> rwps);
    public delegate Portal.IOnlinePortal GeocodingHereCreateDelegate();

    /// <summary>
    /// The numbers are given explicitly, so reordering members keeps their integer values, but
    /// renumbering changes what any stored integer means.
    /// </summary>
    public enum OS { WindowsstoreappPhone = 0, Windowsstoreapp = 1, WP8 = 2, Android = 3, IOS = 4, AndroidXF = 5, WindowsstoreappPhoneXF = 6 };

    private static string _applicationTitle;

    public static OS OS_Platform { get; set; }
    public static string WikiBase { get; set; }
    public static string ApplicationTitle { get { return _applicationTitle; } set { _applicationTitle = value; } }
    public static string Readme { get; set; }
    public static string FileSuffix { get; set; }
    public static string BackcolorHex { get; set; }
  }
}
