using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps;
using Brinorel.MapEngine;
using BraroTec.Tasks;

namespace BraroTec.Maps
{
    /// <summary>
    /// The members other pages and panels call on the map page (static, acting on the single
    /// instance once it exists).
    /// </summary>
    public partial class MapPage
    {
        /// <summary>
        /// Margin of panels laid over the map from its edges and from each other.
        /// </summary>
        internal const int buttons_left = 4;
        /// <summary>
        /// Extra insets for a screen notch; this page keeps its buttons in their own rows and
        /// columns, so none are needed.
        /// </summary>
        internal const int _notchesPortrait = 0;
        internal const int _notchesLandscape = 0;

        internal static bool IsPortrait => _instance?._orientationPortrait ?? true;

        static TaskSlider _taskSlider;
        /// <summary>
        /// The slide-in task panel of another version. It has no place in this page and is not
        /// shown; it is made on first use for the panels that still call it.
        /// </summary>
        internal static TaskSlider TaskSlider => _taskSlider ?? (_taskSlider = new TaskSlider());

        /// <summary>
        /// The task panel is not shown on this page, so there is nothing to resize.
        /// </summary>
        internal static void ReSizeTaskslider()
        {
        }

        /// <summary>
        /// The map engine's control of the page; null until the page exists.
        /// </summary>
        internal static ITheNewMapControl MapControl => _instance?._map as ITheNewMapControl;

        internal static void CenterAtLoacion(Coordinate location)
        {
            if (_instance != null)
            {
                _instance._map.Center = location;
            }
        }

        /// <summary>
        /// centerOnMap false moves only the cursor (the saved cursor while the page does not exist).
        /// </summary>
        internal static void SetCursorAndCenter(Coordinate cursor, bool centerOnMap)
        {
            if (centerOnMap)
            {
                SetCursorAndCenter(cursor);
            }
            else if (_instance != null)
            {
                _instance._cursor.Location = cursor;
            }
            else
            {
                App.Settings.CursorLocation = cursor;
            }
        }

        /// <summary>
        /// Every kind of change redraws the mark (removed, and added again while visible).
        /// </summary>
        internal static Task UpdateMark(IMarkEx markex, WhatsChanging what)
        {
            return UpdateMark(markex);
        }

        /// <summary>
        /// Recalculates a route that needs it and draws the route or track anew.
        /// </summary>
        internal static async Task UpdateRoute(IMarkEx markex, ReportProgressDelegate progress)
        {
            if (MapControl != null)
            {
                await MapControl.UpdateRouteOrTrack(markex, progress);
            }
        }

        /// <summary>
        /// activeRoute: the mark is the route being navigated; the navigation panel then drops it
        /// too.
        /// </summary>
        internal static void RemoveMark(IMarkEx markex, bool activeRoute)
        {
            RemoveMark(markex);
            if (activeRoute && _instance?._naviInfo != null)
            {
                _instance._naviInfo.NotifyNaviRouteChanges();
            }
        }

        /// <summary>
        /// followHidden: the mark's Hidden flag decides, so a mark no longer hidden is shown again.
        /// </summary>
        internal static void HideMark(IMarkEx markex, bool followHidden)
        {
            if (!followHidden || markex.Hidden)
            {
                HideMark(markex);
            }
            else if (MapControl != null)
            {
                MapControl.LayerManager.SetVisible(markex, true);
            }
        }

        internal static void SetInfoVisible(bool cursor, bool navi, bool search)
        {
            if (_instance != null)
            {
                _instance.InfoVisible(cursor, navi, search);
            }
        }

        internal static Task ShowMarks(List<IMarkEx> markex)
        {
            ShowMarks(markex, false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// includeHidden: all marks of the type loaded in the map; otherwise only those shown.
        /// Empty while the page does not exist.
        /// </summary>
        internal static List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype, bool includeHidden)
        {
            if (_instance == null)
            {
                return new List<IMarkEx>();
            }
            if (includeHidden)
            {
                return GetLoadedMarks(datatype);
            }
            bool all_hidden;
            return GetLoadedMarks(datatype, out all_hidden);
        }

        internal static List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype)
        {
            return MapControl?.GetLoadedMarks(datatype) ?? new List<IMarkEx>();
        }

        /// <summary>
        /// Applies changed dashboard settings (panel size, navigation panel, scale bar, compass).
        /// </summary>
        internal static void UpdateMapDashboardSettings()
        {
            if (_instance != null)
            {
                _instance.UpdateNaviInfoSizeFactor();
                _instance._naviInfo?.UpdateNaviSettings();
                _instance.UpdateStatusbar();
            }
        }

        /// <summary>
        /// Navigation starts: the map follows my position again, and the navigation panel takes the
        /// navigation settings (voice ...) and binds to the active route.
        /// </summary>
        internal static void PrepareForNavi()
        {
            if (_instance == null)
            {
                return;
            }
            _instance._lastLocationUnCenterd = new DateTime();
            if (App.GpsListener.MyLocation.IsOk)
            {
                _instance._map.Center = App.GpsListener.MyLocation.Location;
            }
            _instance._naviInfo?.UpdateNaviSettings();
            _instance._naviInfo?.NotifyNaviRouteChanges();
            SetNaviAutoZoom();
        }

        /// <summary>
        /// While navigating with auto zoom (or at the start), the zoom follows the speed: 17 up to
        /// 20 km/h, one level less for each doubling above, not below 12.
        /// </summary>
        internal static void SetNaviAutoZoom()
        {
            if (_instance == null || !App.NaviHelper.IsNavigating)
            {
                return;
            }
            var status = App.NaviHelper.ActiveRoute.Navi.Status;
            if (App.Settings.NaviAutoZoomFactor > 0 || status.NeedStartZoom)
            {
                status.NeedStartZoom = false;
                double kmh = App.GpsListener.MyLocation.IsOk ? App.GpsListener.MyLocation.Location.Speed * 3.6 : 0;
                float zoom = kmh <= 20 ? 17 : (float)Math.Max(12, 17 - Math.Log(kmh / 20, 2));
                if (Math.Abs(_instance._map.Zoom - zoom) >= 0.5)
                {
                    _instance._map.Zoom = zoom;
                }
            }
        }

        /// <summary>
        /// The shown waypoints with the blockage symbol become points the routing avoids.
        /// </summary>
        internal static void AddBlockages(RouteEx routeex)
        {
            var symbol = DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.Blockage).Symbol;
            var blocked = new List<double>();
            foreach (var wpex in GetLoadedMarks(EnumsConsts.eDatatypes.Waypoint, false))
            {
                if (wpex.Mark is Waypoint wp && wp.Symbol == symbol)
                {
                    blocked.Add(wp.Coordinate.Latitude);
                    blocked.Add(wp.Coordinate.Longitude);
                }
            }
            var p = routeex.Profile;
            p.Blocked = blocked;
            routeex.Profile = p;
        }
    }
}
