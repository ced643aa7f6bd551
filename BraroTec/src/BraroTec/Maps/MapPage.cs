/*
 * Static entry points let other parts of the app drive one shared map page. Each one either acts
 * on the existing page in _instance, or stores a request (a cursor position, marks to show, an
 * area to zoom to) in static fields and then opens the page. ShowMapWindow creates the page the
 * first time it is needed, pops the navigation stack to the root and pushes the page. If the page
 * is already current, it calls RestoreMapStatus instead. OnAppearing hooks up map, cursor and GPS
 * events and resumes the map, and OnDisappearing saves the view, pauses the map and unhooks the
 * same map and cursor handlers, so the two must be changed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Portal;
using LanraVia.Qmv;
using LanraVia.Maps;
using BraroTec.Find;
using BraroTec.GPS;
using BraroTec.Db;
using LanraVia.Localization;
using System.Threading.Tasks;

namespace BraroTec.Maps
{
    public partial class MapPage : ContentPage
    {	
        /// <summary>
        /// Marks waiting to be shown when the page is next displayed. ShowMarks replaces this list,
        /// UpdateMark appends to it while the page is not current, and AddMark removes entries from
        /// it.
        /// </summary>
        private static List<IMarkEx> _showThisMark;
        /// <summary>
        /// Combined bounding box of the marks to zoom to. It is set by ShowMarks when zoom is true
        /// and by ZoomMarks.
        /// </summary>
        private static LocationArea _zoomOnShow { get; set; }

        internal static void Pause()
        {
            if (_instance != null)
            {
                _instance._map.Pause();
            }
        }

        internal static void Resume()
        {
            if (_instance != null)
            {
                _instance._map.Resume();
            }
        }

        /// <summary>
        /// When the page exists, the cursor and the map center move at once. Otherwise the
        /// coordinate is stored in _setCursorAndCenter and the page is opened.
        /// </summary>
        internal static void SetCursorAndCenter(Coordinate cursor)
        {
            if (_instance != null)
            {
                _instance._cursor.Location = cursor;
                _instance._map.Center = cursor;
            }
            else
            {
                _setCursorAndCenter = cursor;
                ShowMapWindow();
            }
        }

       
        /// <summary>
        /// The change is forwarded only when the given route equals the active navigation route and
        /// the navigation info panel exists.
        /// </summary>
        public static void NotifyNaviRouteChanges(RouteEx routeex)
        {
            if (App.NaviHelper.ActiveRoute.Equals(routeex) && _instance._naviInfo != null)
            {
                _instance._naviInfo.NotifyNaviRouteChanges();
            }
        }

        /// <summary>
        /// Stores the cursor the same way SetCursorAndCenter does when no page exists, then shows
        /// the single mark without zooming.
        /// </summary>
        internal static void ShowMark(IMarkEx markex, Coordinate cursor)
        {
            _setCursorAndCenter = cursor;
            ShowMark(markex, false);
        }

        internal static void ShowMark(IMarkEx markex, bool zoom)
        {
            ShowMarks(new List<IMarkEx>() { markex }, zoom);
        }

        /// <summary>
        /// Centers markex symbol in the center of map.
        /// </summary>
        /// <param name="markex">Single mark or track or route</param>
        internal static void ShowMarks(List<IMarkEx> markex, bool zoom)
        {
            // With zoom, the bounding boxes of all marks are joined into one area. If that area is
            // not valid, a toast is shown and no mark is queued and no page is opened.
            if (zoom)
            {
                _zoomOnShow = new LocationArea();
                foreach (var item in markex)
                {
                    _zoomOnShow.Join(item.BoundingBox);
                }
                if (!(LocationArea.IsValid(_zoomOnShow)))
                {
                    HelperXF.ShowToast(AppResources.MessNoPointsShow);
                    return;
                }
            }
            // Replaces any previously queued list instead of merging with it.
            _showThisMark = markex;
            ShowMapWindow();
        }

        /// <summary>
        /// Works like ShowMarks with zoom, but leaves _showThisMark untouched.
        /// </summary>
        internal static void ZoomMarks(List<IMarkEx> markex)
        {
            _zoomOnShow = new LocationArea();
            foreach (var item in markex)
            {
                _zoomOnShow.Join(item.BoundingBox);
            }
            if (!(LocationArea.IsValid(_zoomOnShow)))
            {
                HelperXF.ShowToast(AppResources.MessNoPointsShow);
                return;
            }

            ShowMapWindow();
        }

        internal static async Task UpdateMark(IMarkEx markex)
        {
            if (_instance == null)
            {
                return;
            }
            // A route point is not handled as its own mark, so its parent route is removed and
            // re-added in its place.
            if (markex.Datatype == EnumsConsts.eDatatypes.Routepoint)
            {
                markex = (markex as RouteWaypointEx).ParentRoute;
            }
            // The old mark is removed first, so a changed mark is redrawn and a mark that is now
            // invisible stays removed.
            _instance._map.RemoveMark(markex);
            if (markex.Mark.Visible)
            {
                // The mark is drawn at once only while the map page is on screen. Otherwise it is
                // queued once, since the Contains check prevents duplicates.
                if (HelperXF.CurrentPage == _instance)
                {
                    await _instance._map.AddMark(markex);
                }
                else
                {
                    if (_showThisMark == null)
                    {
                        _showThisMark = new List<IMarkEx>();
                    }
                    if (!_showThisMark.Contains(markex))
                    {
                        _showThisMark.Add(markex);
                    }
                }
            }
        }

        internal static void RemoveMark(IMarkEx markex)
        {
            if (_instance != null)
            {
                _instance.RemoveMarkex(markex);
            }
        }

        internal static void AddMark(IMarkEx markex)
        {
            if (_instance != null)
            {
                // Drops the mark from the pending queue so it is not added a second time later.
                // The map's AddMark call is not awaited here.
                if (_showThisMark != null)
                {
                    _showThisMark.Remove(markex);
                }
                _instance._map.AddMark(markex);
            }
        }
       
        internal static void SetInfoVisible()
        {
            if (_instance != null)
            {
                _instance.InfoVisible();
            }
        }

        internal static void HideMark(IMarkEx markex)
        {
            if (_instance != null)
            {
                _instance._map.HideMark(markex);
            }
        }
        internal static List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype, out bool all_hidden)
        {
            return _instance._map.GetLoadedMarks(datatype, out all_hidden);
        }

        /// <summary>
        /// Because this is async void, exceptions are caught here and shown as a message. Popping
        /// to the root without animation before the push leaves the map page directly above the
        /// root page.
        /// </summary>
        public static async void ShowMapWindow()
        {
            try
            {
                if (HelperXF.CurrentPage != _instance)
                {
                    if (_instance == null)
                    {
                        _instance = new MapPage();
                    }
                    var navi = Application.Current.MainPage.Navigation;
                    await navi.PopToRootAsync(false);
                    await navi.PushAsync(_instance, App.Animate);
                }
                else
                {
                    _instance.RestoreMapStatus();
                }
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex, true);
            }
        }

        public static void ReLoadAll()
        {
            if (_instance != null)
            {
                // On iOS the map is closed and the cursor is cleared. On other platforms the user
                // is only told to restart the app.
                if (Device.OS == TargetPlatform.iOS)
                {
                    _instance._map.Close();
                    _instance._cursor = null;
                }
                else
                {
                    HelperXF.Message("Please restart QVM for these changes to take effect.", "");
                }
            }
        }

        public static LocationArea CurrentVisibleMapDetail
        {
            get { return _instance._map.CurrentVisibleMapDetail; }
        }

        private MapScaleBar _scaleBar = new MapScaleBar();
        private float _oldFactor = 1;
        private string _oldSym = string.Empty;
        public MapPage()
        {
            // The map itself is not set up here but in OnAppearing, each time the page appears.
            NavigationPage.SetHasNavigationBar(this, false);
            Title = AppResources.MapPageTitle;

            InitUI();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The map is initialised and its saved status restored before any event handler is
            // attached.
            InitMap();
            RestoreMapStatus();

            UpdateNaviInfoSizeFactor();

            // The static cursor event and the map events subscribed here are removed again in
            // OnDisappearing. A static event would otherwise keep a reference to the page.
            MapCursor.OnCursorChanged += Cursor_OnCursorChanged;

            _map.OnMapClicked += _map_OnMapClicked;
            _map.OnMarkClicked += _map_OnMarkClicked;
            _map.OnMapCenterChanged += _map_OnMapCenterChanged;
            _map.OnMapHeadingChanged += _map_OnMapHeadingChanged;
            _map.UpdateMapParams();
            _map.Resume();
            InstallGpsListeners();

            App.HelperOS.KeepScreenOn = App.Settings.NoPowerSave;
            App.HelperOS.StatusBarHidden = !App.Settings.StatusBarVisible;
            // The compass rose is created only once and placed in the grid at column 1, row 2.
            // Turning the setting off deactivates it, removes it and clears the field, so a later
            // appearance creates a new one.
            if (App.Settings.MapSettingCompass)
            {
                if (_compass == null)
                {
                    _compass = new CompassControl(true);
                    gridMap.Children.Add(_compass.Rose, 1, 2);
                    _compass.Active = true;
                }                
            }
            else
            {
                if (_compass != null)
                {
                    _compass.Active = false;
                    gridMap.Children.Remove(_compass.Rose);
                    _compass = null;
                }
            }            
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Center and zoom are written to the settings before the map is paused, keeping the
            // last view. The keep-screen-on and status-bar overrides are reset for the other
            // pages.
            App.Settings.MapCenter = _map.Center;
            App.Settings.MapZoomlevel = _map.Zoom;
            _map.Pause();
            _map.OnMapClicked -= _map_OnMapClicked;
            _map.OnMarkClicked -= _map_OnMarkClicked;
            _map.OnMapCenterChanged -= _map_OnMapCenterChanged;
            _map.OnMapHeadingChanged -= _map_OnMapHeadingChanged;
            MapCursor.OnCursorChanged -= Cursor_OnCursorChanged;
            App.HelperOS.KeepScreenOn = false;
            App.HelperOS.StatusBarHidden = false;
        }
    }
}
