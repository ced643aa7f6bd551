/*
 * Builds the map page's interface in code and handles what the map, the GPS and the buttons report
 * back. InitUI creates the ten buttons, the four button grids, the status labels and the info area
 * once. OnSizeAllocated then moves the buttons into top and bottom rows or into left and right
 * columns, depending on orientation. InitMap, LoadMarks and RestoreMapStatus fill the map control
 * from settings, every database and the static queues _setCursorAndCenter, _zoomOnShow and
 * _showThisMark. Map and mark taps open action sheets that edit, move, hide or route marks. GPS
 * callbacks switch to the main thread to update the position, auto-centring, the location icon and
 * the status bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Portal;
using LanraVia.Maps;
using BraroTec.Find;
using BraroTec.GPS;
using LanraVia.Qmv;
using BraroTec.Db;
using LanraVia.Localization;
using BraroTec.Navi;

namespace BraroTec.Maps
{
    public partial class MapPage : ContentPage
    {
        /// <summary>
        /// Shows the messages passed to UpdateProgress, next to the activity spinner.
        /// </summary>
        private Label lblMapStatusbar;
        /// <summary>
        /// Filled by UpdateStatusbar with the zoom level and, if the setting is on, the centre
        /// coordinates.
        /// </summary>
        private Label lblZoom;
        /// <summary>
        /// Each button is created once in InitUI and keeps its handler. SetPortrait and
        /// SetLandscape only move it between grids.
        /// </summary>
        private Button btnBack;
        private Button btnCursorInfo;
        private Button btnNaviInfo;
        private Button btnFindInfo;
        private Button btnDatabase;
        private Button btnZoomIn;
        private Button btnZoomOut;
        private Button btnSaveLoc;
        private Button btnMyLocation;
        private Button btnMapContent;
        /// <summary>
        /// Top and bottom each hold five buttons in one row for portrait. Left and right each hold
        /// five in one column for landscape. Only one pair is a child of gridMap at a time.
        /// </summary>
        private Grid gridTop;
        private Grid gridLeft;
        private Grid gridRight;
        private Grid gridBottom;
        /// <summary>
        /// The page content in both orientations. The map control fills it, and the button grids
        /// and overlays sit on top.
        /// </summary>
        private Grid gridMap;
        /// <summary>
        /// Visible and spinning only while UpdateProgress reports the Started status.
        /// </summary>
        ActivityIndicator _activity;
        /// <summary>
        /// Null until the first OnSizeAllocated, so the first size pass always builds a layout.
        /// </summary>
        private bool? _orientationPortrait;
        /// <summary>
        /// The last GPS status handled, used to skip repeated notifications of the same status.
        /// </summary>
        private CurrentLocation.eStatus last_status;
        /// <summary>
        /// The three info panels are created lazily by InfoVisible and reused, so their state
        /// survives toggling.
        /// </summary>
        private CursorInfoControl _cursorInfo;
        private FindInfoControl _findInfo;
        private NaviInfoControl _naviInfo;
        /// <summary>
        /// Holds whichever info panel is shown, or an empty view. It sits in the second row and
        /// middle column of gridMap.
        /// </summary>
        private ContentView _infoView;

        /// <summary>
        /// The single page, created by ShowMapWindow. Most static helpers do nothing while it is
        /// null.
        /// </summary>
        static MapPage _instance;
        /// <summary>
        /// Coordinate queued by the static helpers. InitMap uses it as the first centre, and
        /// RestoreMapStatus moves the cursor there and then clears it.
        /// </summary>
        static Coordinate _setCursorAndCenter;

        /// <summary>
        /// This delegates to the view, so _map is available once InitUI has created
        /// _mapControlView.
        /// </summary>
        private IMapControl _map { get { return _mapControlView.MapControl; } }
        /// <summary>
        /// Runs once from the constructor. It creates and wires every control, but places no button
        /// in a grid. That happens in SetPortrait or SetLandscape when the first size arrives. _map
        /// becomes usable only after _mapControlView is assigned below.
        /// </summary>
        private void InitUI()
        {
            btnBack = new Button()
            {
                Image = HelperXF.IconFileName("back"),
                Style = Styles.QvmButtonMapPage,
            };
            btnBack.Clicked += btnBack_Clicked;

            btnCursorInfo = new Button()
            {
                Image = HelperXF.IconFileName("mapcursor"),
                Style = Styles.QvmButtonMapPage,
            };
            // Each info button flips its own stored flag and passes false for the other two. For
            // example, with the cursor panel shown, a cursor click passes (false, false, false)
            // and the area becomes empty.
            btnCursorInfo.Clicked += (s, e) => InfoVisible(!App.Settings.CursorInfoVisible, false, false);

            btnNaviInfo = new Button()
            {
                Image = HelperXF.IconFileName("mapnavi"),
                Style = Styles.QvmButtonMapPage,
            };
            btnNaviInfo.Clicked += (s, e) => InfoVisible(false, !App.Settings.NaviInfoVisible, false);

            btnFindInfo = new Button()
            {
                Image = HelperXF.IconFileName("mapfind"),
                Style = Styles.QvmButtonMapPage,
            };
            btnFindInfo.Clicked += (s, e) => InfoVisible(false, false, !App.Settings.SearchInfoVisible);

            btnDatabase = new Button()
            {
                Image = HelperXF.IconFileName("mapdb"),
                Style = Styles.QvmButtonMapPage,
            };
            btnDatabase.Clicked += btnDatabase_Clicked;

            btnZoomIn = new Button()
            {
                Image = HelperXF.IconFileName("zoomin"),
                Style = Styles.QvmButtonMapPage,
            };
            // The zoom moves to the next higher half step. For example, 3.2 becomes
            // floor(6.4)+1=7, then 7/2=3.5, and 3.5 becomes 4.0.
            btnZoomIn.Clicked += (s, e) =>
                    {
                        var z = (float)Math.Floor(_map.Zoom * 2) + 1;
                        _map.Zoom = z / 2;
                    };

            btnZoomOut = new Button()
            {
                Image = HelperXF.IconFileName("zoomout"),
                Style = Styles.QvmButtonMapPage,
            };
            // The zoom moves to the next lower half step. For example, 3.2 becomes ceil(6.4)-1=6,
            // then 6/2=3.0, and 3.0 becomes 2.5.
            btnZoomOut.Clicked += (s, e) =>
            {
                var z = (float)Math.Ceiling(_map.Zoom * 2) - 1;
                _map.Zoom = z / 2;
            };

            btnSaveLoc = new Button()
            {
                Image = HelperXF.IconFileName("save_loc"),
                Style = Styles.QvmButtonMapPage,
            };
            btnSaveLoc.Clicked += btnSaveLoc_Clicked;

            btnMyLocation = new Button()
            {
                Image = HelperXF.IconFileName("location_none"),
                Style = Styles.QvmButtonMapPage,
            };
            btnMyLocation.Clicked += btnMyLocation_Clicked;

            btnMapContent = new Button()
            {
                Image = HelperXF.IconFileName("mapcontent"),
                Style = Styles.QvmButtonMapPage,
            };
            btnMapContent.Clicked += btnMapContent_Clicked;

            // Five equal star columns give each button a fifth of the width. The Auto row height
            // follows the buttons until UpdateNaviInfoSizeFactor sets a fixed height.
            gridTop = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                Padding = 0,
                RowDefinitions = {
                                           new RowDefinition { Height = GridLength.Auto },
                                     },
                ColumnDefinitions = {
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                     }
            };

            // Same shape as gridTop, for the five map action buttons in portrait.
            gridBottom = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                Padding = 0,
                RowDefinitions = {
                                           new RowDefinition { Height = GridLength.Auto },
                                     },
                ColumnDefinitions = {
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                           new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                     }
            };            

            // Five equal star rows, one per button, in a single column 45 units wide.
            // UpdateNaviInfoSizeFactor later replaces that width.
            gridLeft = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                Padding = 0,
                RowDefinitions = {
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                     },
                ColumnDefinitions = {
                                           new ColumnDefinition { Width = new GridLength(45, GridUnitType.Absolute) },
                                     }
            };

            // Same shape as gridLeft, for the five map action buttons in landscape.
            gridRight = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                Padding = 0,
                RowDefinitions = {
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                           new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                                     },
                ColumnDefinitions = {
                                           new ColumnDefinition { Width = new GridLength(45, GridUnitType.Absolute) },
                                     }
            };

            // The map grid has rows for top buttons, the info view, the map body and bottom
            // buttons, and columns for left buttons, the map and right buttons. The map control
            // spans all of it underneath.
            gridMap = new Grid()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                ColumnSpacing = 0,
                RowSpacing = 0,
                RowDefinitions = {
                                           new RowDefinition { Height = GridLength.Auto },
                                           new RowDefinition { Height = GridLength.Auto },
                                           new RowDefinition (),
                                           new RowDefinition { Height = GridLength.Auto },
                                     },
                ColumnDefinitions = {
                                           new ColumnDefinition { Width = GridLength.Auto },
                                           new ColumnDefinition (),
                                           new ColumnDefinition { Width = GridLength.Auto },
                                     },
            };
            

            // The map control's progress reports go to UpdateProgress, which drives the status
            // label and the spinner.
            _mapControlView = new MapControlView()
            {
                ReportProgress = UpdateProgress,
            };
                        

            lblMapStatusbar = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Style = Styles.QvmTextNormalStyle,
                BackgroundColor = Color.FromHex("DFffffff"),
            };


            _activity = new ActivityIndicator();

            // Puts the status text and the spinner side by side on one line.
            var c = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                        {
                            lblMapStatusbar,
                            _activity,
                        },
            };

            lblZoom = new Label()
            {
                HorizontalOptions = LayoutOptions.Start,
                Style = Styles.QvmTextLabelStyle,
                BackgroundColor = Color.FromHex("BFffffff"),
            };


            // The overlay stack at the bottom left of the map area holds the status line, the zoom
            // text and the scale bar. InputTransparent lets taps on it reach the map underneath.
            var f = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.End,
                Padding = 3,
                InputTransparent = true,
                Children =
                        {
                            (View) c,
                            (View) lblZoom,
                            _scaleBar,
                        },
            };

            // The request gives the panel a width of 550 units, and Start keeps it against the
            // left edge.
            _infoView = new ContentView()
            {
                WidthRequest = 550,
                HorizontalOptions = LayoutOptions.Start,
            };

            // With the (view, left, right, top, bottom) overload, the map spans columns 0 to 2 and
            // rows 0 to 3. The button grids added later lie over its edges.
            gridMap.Children.Add(_mapControlView, 0, 3, 0, 4);

            // The info panel goes to the middle column of row 1, and the overlay stack to the
            // middle column of row 2, the stretching map body.
            gridMap.Children.Add(_infoView, 1, 1);
            gridMap.Children.Add(f, 1, 2);
        }


        /// <summary>
        /// The buttons from the other layout are cleared first, because a view can have only one
        /// parent grid.
        /// </summary>
        private void SetPortrait()
        {
            gridLeft.Children.Clear();
            gridRight.Children.Clear();

            // The navigation and panel buttons go left to right in columns 0 to 4. The map action
            // buttons follow in the bottom row.
            gridTop.Children.Add(btnBack, 0, 0);
            gridTop.Children.Add(btnCursorInfo, 1, 0);
            gridTop.Children.Add(btnNaviInfo, 2, 0);
            gridTop.Children.Add(btnFindInfo, 3, 0);
            gridTop.Children.Add(btnDatabase, 4, 0);

            gridBottom.Children.Add(btnZoomIn, 0, 0);
            gridBottom.Children.Add(btnZoomOut, 1, 0);
            gridBottom.Children.Add(btnSaveLoc, 2, 0);
            gridBottom.Children.Add(btnMyLocation, 3, 0);
            gridBottom.Children.Add(btnMapContent, 4, 0);


            // On iOS, a 20-unit top inset is applied while the status bar is shown. Other
            // platforms get no padding.
            gridMap.Padding = Device.OnPlatform(App.Settings.StatusBarVisible ? new Thickness(0, 20, 0, 0) : 0, 0, 0);
            // The side grids leave gridMap before the top grid spans all three columns of row 0
            // and the bottom grid spans row 3.
            gridMap.Children.Remove(gridLeft);
            gridMap.Children.Remove(gridRight);
            gridMap.Children.Add(gridTop, 0, 3, 0, 1);
            gridMap.Children.Add(gridBottom, 0, 3, 3, 4);
            
            Content = gridMap;
        }

        /// <summary>
        /// Mirrors SetPortrait. The top and bottom grids are emptied, and the same buttons are
        /// stacked in the left and right columns.
        /// </summary>
        private void SetLandscape()
        {
            gridTop.Children.Clear();
            gridBottom.Children.Clear();

            // The navigation and panel buttons go top to bottom in rows 0 to 4 of the left column.
            // The map action buttons go into the right column.
            gridLeft.Children.Add(btnBack, 0, 0);
            gridLeft.Children.Add(btnCursorInfo, 0, 1);
            gridLeft.Children.Add(btnNaviInfo, 0, 2);
            gridLeft.Children.Add(btnFindInfo, 0, 3);
            gridLeft.Children.Add(btnDatabase, 0, 4);

            gridRight.Children.Add(btnZoomIn, 0, 0);
            gridRight.Children.Add(btnZoomOut, 0, 1);
            gridRight.Children.Add(btnSaveLoc, 0, 2);
            gridRight.Children.Add(btnMyLocation, 0, 3);
            gridRight.Children.Add(btnMapContent, 0, 4);

            gridMap.Padding = Device.OnPlatform(App.Settings.StatusBarVisible ? new Thickness(0, 20, 0, 0) : 0, 0, 0);
            // Top and bottom leave gridMap. The left grid then covers column 0 and the right grid
            // column 2, both across all four rows.
            gridMap.Children.Remove(gridTop);
            gridMap.Children.Remove(gridBottom);
            gridMap.Children.Add(gridLeft, 0, 1, 0, 4);
            gridMap.Children.Add(gridRight, 2, 3, 0, 4);
            
            Content = gridMap;
        }


        /// <summary>
        /// Xamarin calls this for every layout pass with the page's new size. Only an orientation
        /// change leads to any rebuilding work.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // The layout is not rebuilt while the search field has focus. The keyboard can change
            // the size and would otherwise flip the orientation.
            if (BraroTec.Find.FindControl.IsSearchFieldFocussed)
            {
                return;
            }
                
            // Portrait needs height strictly above width. For example, 400×700 is portrait, while
            // 700×400 and a square 700×700 are landscape.
            bool portrait = (height > width);

            // The layout is rebuilt only on the first call or when the orientation actually
            // changes.
            if (!_orientationPortrait.HasValue || _orientationPortrait.Value != portrait)
            {
                _orientationPortrait = portrait;

                if (_orientationPortrait.Value)
                {
                    SetPortrait();
                }
                else
                {
                    SetLandscape();
                }
            }
        }

        /// <summary>
        /// Called from OnAppearing before RestoreMapStatus, which relies on _cursor existing.
        /// </summary>
        private void InitMap()
        {
            // The cursor doubles as a first-run flag. Centre, zoom and marks load only when it is
            // null, which includes after ReLoadAll.
            if (_cursor == null)
            {
                // The cursor starts at the saved cursor location, with the Free address search
                // engine.
                _cursor = new MapCursor()
                {
                    RequestCursorAddressSearchEngine = eSearchWhere.Free,
                    Location = App.Settings.CursorLocation,
                };

                // A queued cursor position takes priority over the saved centre.
                _map.Center = _setCursorAndCenter ?? App.Settings.MapCenter;
                _map.Zoom = App.Settings.MapZoomlevel;

                // The map's cursor symbol is placed at the cursor's location.
                _map.CursorLocation = _cursor.Location;

                // Marks are loaded after centre and zoom are set. The info panel is restored after
                // the cursor exists, because CursorInfoControl is built around _cursor.
                LoadMarks();
                InfoVisible();
            }
            // Runs on every appearing, so a changed cursor-address setting takes effect each time
            // the page shows.
            _cursor.RequestCursorAddress = App.Settings.MapSettingsCursorAddress;
        }

        /// <summary>
        /// Adds every visible map, track, route and waypoint of every database to the map control,
        /// each wrapped with its database.
        /// </summary>
        private void LoadMarks()
        {
            // Maps from all databases are collected first, so the layer sort below works across
            // databases. For example, a layer 1 map in the second database is added before a layer
            // 2 map in the first.
            var maps = new List<MapEx>();
            foreach (var db in App.AllMyData.AllDBs)
            {

                foreach (var item in db.VisibleMaps())
                {
                    maps.Add(new MapEx(item, db));
                }
            }
            // Maps are added in ascending Layer order across all databases, so lower layers are
            // added first.
            foreach (var map in maps.OrderBy(x => x.Mark.Layer))
            {
                _map.AddMap(map);
            }


            // Tracks, then routes, then waypoints are added per database, in database list order.
            for (int i = 0; i < App.AllMyData.AllDBs.Count; i++)
            {
                var db = App.AllMyData.AllDBs[i];
                foreach (var item in db.VisibleTracks())
                {
                    _map.AddTrack(new TrackEx(item, db));
                }
                foreach (var item in db.VisibleRoutes())
                {
                    _map.AddRoute(new RouteEx(item, db));
                }                
                foreach (var item in db.VisibleWaypoints())
                {
                    _map.AddWaypoint(new WaypointEx(item, db));
                }
            }
            // Without a valid fix, the map's location symbol is left unchanged.
            if (App.GpsListener.MyLocation.IsOk)
            {
                _map.MyLocation = App.GpsListener.MyLocation.Location;
            }
        }

        /// <summary>
        /// The instance side of the static RemoveMark.
        /// </summary>
        internal void RemoveMarkex(IMarkEx markex)
        {
            // The cursor's own route is not removed from the map here; leaving route mode is used
            // instead.
            if (IsCursorRouteMode && markex.Equals(_cursorInfo.CursorRoute))
            {
                _cursorInfo.SetRoutemode(false);
            }
            else
            {
                _map.RemoveMark(markex);
            }
        }


        /// <summary>
        /// async void, called from OnAppearing and from ShowMapWindow when the page is already
        /// current. It applies and clears the queued static state, and any exception is shown by
        /// the catch below.
        /// </summary>
        internal async void RestoreMapStatus()
        {
            try
            {
                // Pending marks are added only if they are missing, and then the queue is cleared.
                if (_showThisMark != null)
                {
                    // Marks are added one at a time in queue order, each awaited before the next.
                    foreach (var item in _showThisMark)
                    {
                        if (!_map.ContainsMark(item))
                        {
                            await _map.AddMark(item);
                        }
                    }
                    _showThisMark = null;
                }

                // A pending zoom area takes precedence. When both an area and a cursor coordinate
                // are queued, only the area is applied now, and _setCursorAndCenter stays queued
                // for a later call.
                if (LocationArea.IsValid(_zoomOnShow))
                {
                    // An area with zero width or height, such as a single point, is only centred.
                    // Setting it as the visible detail would need a non-zero extent.
                    if (_zoomOnShow.WidthInDegrees == 0 || _zoomOnShow.HeightInDegrees == 0)
                    {
                        _map.Center = _zoomOnShow.Center;
                    }
                    else
                    {
                        _map.CurrentVisibleMapDetail = _zoomOnShow;
                    }
                    _zoomOnShow = null;
                }
                else if (_setCursorAndCenter != null)
                {
                    // Cursor and map centre both move to the queued coordinate before it is
                    // cleared.
                    _cursor.Location = _setCursorAndCenter;
                    _map.Center = _setCursorAndCenter;
                    _setCursorAndCenter = null;
                }
                // The "last uncentred" time is reset to its minimum, so auto-centre can take
                // effect on the next fix.
                _lastLocationUnCenterd = new DateTime();
                // Refreshes the scale bar and zoom text for the centre and zoom set above.
                UpdateStatusbar();
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex, true);
            }
        }

        /// <summary>
        /// Called from OnAppearing. Position and status events are subscribed only while GPS is
        /// active.
        /// </summary>
        internal void InstallGpsListeners()
        {
            // Handlers are removed first, so calling this repeatedly never subscribes twice.
            App.GpsListener.MyLocation.OnNewLocation -= LocationHelper_OnNewLocation;
            App.GpsListener.MyLocation.OnNewStatus -= LocationHelper_OnNewStatus;

            if (App.GpsListener.GpsActive)
            {
                App.GpsListener.MyLocation.OnNewLocation += LocationHelper_OnNewLocation;
                App.GpsListener.MyLocation.OnNewStatus += LocationHelper_OnNewStatus;
            }
            else
            {
                // With GPS off, the location symbol is removed from the map.
                _map.MyLocation = null;
            }
        }

        /// <summary>
        /// The cursor moves to the tapped point in both modes. In route mode the tap also appends a
        /// route point there. Otherwise the point is searched for POIs.
        /// </summary>
        private void _map_OnMapClicked(Coordinate coo)
        {
            if (IsCursorRouteMode)
            {
                _cursor.Location = coo;
                AddToCursorRoute(new RouteWaypoint() { Coordinate = coo }  );
            }
            else
            {
                _cursor.Location = coo;
                CheckPoisAtPoint(coo);
            }
        }
        /// <summary>
        /// async void, so a caller that starts it does not wait for the action sheets and the
        /// editor.
        /// </summary>
        private async void CheckPoisAtPoint(Coordinate coo)
        {
            // The search tolerance is the visible height in degrees per page unit, times 10. For
            // example, 0.05° over 500 units gives 0.001°.
            var res = _instance._map.CurrentVisibleMapDetail.HeightInDegrees / this.Height * 10;
            // Filled by GetLoadedMarks but not read here.
            bool all_hidden;
            // Every visible vector map is queried, and the first chosen item opens the editor and
            // ends the search.
            foreach (MapEx map in GetLoadedMarks(EnumsConsts.eDatatypes.Map, out all_hidden))
            {
                // Hidden maps and maps without vector data are skipped.
                if (!map.Hidden && map.VectorMap != null)
                {
                    // The query zoom is the map zoom plus the vector map's ZoomOffset. For
                    // example, zoom 14 with an offset of -1 queries at 13, using the tolerance
                    // res.
                    List<Poi> pois = await (map.VectorMap).GetClosestPoisAsync(coo.Latitude, coo.Longitude, _map.Zoom + map.VectorMap.Map.Vecmapsettings.ZoomOffset, res);
                    if (pois != null && pois.Count > 0)
                    {                        
                        // Names are built in POI order, so index i in poinames matches pois[i] in
                        // the loop below.
                        var poinames = new string[pois.Count];
                        for (int i = 0; i < pois.Count; i++)
                        {
                            poinames[i] = QmvHelper.BuildNameFromLabel(pois[i], "No Name");
                            var taglist = map.VectorMap.GetStyle(pois[i].StyleId).Tags;
                            // The style's tag list is appended to the name when
                            // CheckTagShowInPopup accepts it.
                            if (TagMappingEx.CheckTagShowInPopup(taglist))
                            {
                                poinames[i] += ", " + taglist;
                            }
                        }
                        // The sheet title is the POI count text from DbHelper.CountRecords, and
                        // the names are the choices.
                        var action = await DisplayActionSheet(DbHelper.CountRecords(EnumsConsts.eDatatypes.Poi, pois.Count), AppResources.DialogCancel, null, poinames);
                        // If no name matches the choice, the loop ends and the search goes on with
                        // the next map.
                        for (int i = 0; i < pois.Count; i++)
                        {
                            // The choice is matched by its display text. If two POIs share a name,
                            // the first one wins.
                            if (poinames[i] == action)
                            {                                
                                // The chosen POI becomes a visible waypoint that carries its URL
                                // item, and it opens in the editor without a view model.
                                IMark wp = QmvHelper.ToWP(pois[i], map.VectorMap.GetUrlItem(pois[i]));
                                wp.Visible = true;
                                await MarkInfo.EditMark(wp, null, -1, -1);
                                return;
                            }
                        }
                    }
                    else //no POIs at Point
                    {
                        // A line lookup at the tap point is done only when debug info is enabled.
                        if (App.Settings.MapSettingDebugInfo)
                        {
                            // The closest line is searched with the same zoom and tolerance as the
                            // POI query, passing null as the last argument.
                            IVectorMapItem line = await map.VectorMap.GetClosestLineAsync(coo.Latitude, coo.Longitude, _map.Zoom + map.VectorMap.Map.Vecmapsettings.ZoomOffset, res, null);
                            if (line != null)
                            {
                                string displaylabel = QmvHelper.BuildNameFromLabel(line, "No Name");
                                string taglist = map.VectorMap.GetStyle(line.StyleId).Tags;
                                if (TagMappingEx.CheckTagShowInPopup(taglist))
                                {
                                    displaylabel = displaylabel + ", " + taglist;
                                }
                                var displaylist = new string[] { displaylabel };
                                // A one-entry sheet. Only picking that entry opens the line as a
                                // waypoint in the editor.
                                var action = await DisplayActionSheet("Line info", AppResources.DialogCancel, null, displaylist);

                                if (displaylabel == action)
                                {                                    
                                    IMark wp = QmvHelper.ToWP((Line)line, taglist, map.VectorMap.GetUrlItem(line));
                                    wp.Visible = true;
                                    await MarkInfo.EditMark(wp, null, -1, -1);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the action sheet for a tapped mark from its data type, then runs the chosen
        /// action. segment_index is the tapped track point or route segment, coo the tap position,
        /// and marker the drawn object used for dragging.
        /// </summary>
        private async void _map_OnMarkClicked(IMarkEx markex, Coordinate coo, int segment_index, double px, double py, object marker)
        {
            if (markex == null)
            {
                return;
            }
            // isrouteline and istrackline mean the line of a route or track was tapped, and isrwp
            // means a single route point. loaded means the mark has a view model.
            bool isrouteline = markex.Datatype == EnumsConsts.eDatatypes.Route;
            bool istrackline = markex.Datatype == EnumsConsts.eDatatypes.Track;
            bool isshared = (markex.Datatype == EnumsConsts.eDatatypes.Waypoint && (markex as WaypointEx).IsSharedLocation);


            bool isrwp = markex.Datatype == EnumsConsts.eDatatypes.Routepoint;
            bool iswp = markex.Datatype == EnumsConsts.eDatatypes.Waypoint;
            bool loaded = markex.Viewmodel != null;


            // Route points take their parent route here. For a tapped route line, routeex is set
            // further down.
            RouteEx routeex = isrwp ? (markex as RouteWaypointEx).ParentRoute : null;
            RouteWaypoint rwp = isrwp ? (RouteWaypoint)markex.Mark : null;
            Trackpoint trp = null;

            string destructive = null;
            // For a route point, the title shows the route name and point name.
            string mline = isrwp ? (markex as RouteWaypointEx).ParentRoute.Mark.Name + "/" + markex.Mark.Name : markex.Mark.Name;
            if (istrackline)
            {
                // For tracks, segment_index is used as the index of the tapped track point, and
                // its ListInfo2 text becomes a second title line.
                trp = (markex as TrackEx).Track.GetPoint(segment_index) as Trackpoint;
                mline = mline + "\n" + trp.ListInfo2;
            }            
            List<string> actions = new List<string>();
            // The navigation label is shared by waypoints and route lines and is compared against
            // the choice later.
            string nav = "Start " + AppResources.NaviPageTitle;
            // Route points and tracks get Info and Info List, and tracks also get Info XY.
            // Everything else gets only Info.
            if (isrwp)
            {
                actions.Add("Info");
                actions.Add("Info List");
            }
            else if (istrackline)
            {
                 actions.Add("Info");
                 actions.Add("Info List");
                 actions.Add("Info XY");
            }
            else
            {
                actions.Add("Info");
            }

            // Only waypoints offer Zoom.
            if (iswp)
            {
                actions.Add("Zoom");
            }
            // Hiding is offered only for loaded, non-route-point marks. It is dropped again if a
            // route can undo, and a route point replaces it with Delete.
            if (!isrwp && loaded)
            {
                destructive = String.Format(AppResources.HideMark, DbHelper.DatatypeToString(markex.Datatype));
            }
            if (iswp)
            {
                actions.Add(nav);
            }
            // Move and Add to route are offered only for waypoints and route points that are not
            // shared locations. Move also needs a loaded view model.
            if ((!isshared && (iswp || isrwp)))
            {
                if (loaded)
                {
                    actions.Add(AppResources.TextMove);
                }
                if (IsCursorRouteMode)
                {
                    actions.Add(AppResources.AddToRoute);
                }
            }
            // A route line can insert a point, undo its last change and start navigation.
            if (isrouteline)
            {
                routeex = markex as RouteEx;
                actions.Add(AppResources.InsertRwp);
                if (routeex.CanUndo)
                {
                    actions.Add("Undo");
                    destructive = null;
                }
                actions.Add(nav);
            }
            if (isrwp)
            {
                destructive = AppResources.AppBarDeleteButtonText;
                if (!IsCursorRouteMode)
                {
                    // New points at the start or end are offered only on the first or last route
                    // point, and not in cursor route mode.
                    if (rwp.Pos == 1)
                    {
                        actions.Add(AppResources.AddNewRwpFirst);
                    }
                    else if (rwp.Pos == routeex.PointsCount)
                    {
                        actions.Add(AppResources.AddNewRwpEnd);
                    }
                }
            }
            // When destructive is null, the sheet has no destructive entry.
            var action = await DisplayActionSheet(mline, AppResources.DialogCancel, destructive, actions.ToArray());
            if (action == "Info")
            {
                if (isrwp)
                {
                    await MarkInfo.EditMark(new RouteWaypointEx(rwp, routeex));
                }
                else
                {
                    await MarkInfo.EditMark(markex.Mark, markex.Viewmodel, -1, -1);
                }
            }
            else if (action == "Zoom")
            {
                // The mark's coordinate is sent through SetCursorAndCenter, then the zoom grows by
                // one step, for example from 12.5 to 13.5.
                SetCursorAndCenter((markex.Mark as IMarkPoint).Coordinate);
                _map.Zoom++;
            }
            else if (action == "Info List")
            {
                if (isrwp)
                {
                    // Route points open the route's point list at the point's Id, and tracks open
                    // at the tapped point's Pos.
                    await MarkInfo.EditMark(routeex.Mark, routeex.Viewmodel, rwp.Id, -1);
                }
                else if (istrackline)
                {
                    await MarkInfo.EditMark(markex.Mark, markex.Viewmodel, trp.Pos, -1);
                }
            }
            else if (action == "Info XY")
            {
                // Info XY passes the tapped index and 4 to the editor.
                await MarkInfo.EditMark(markex.Mark, markex.Viewmodel, segment_index, 4);
            }
            else if (action == AppResources.AppBarDeleteButtonText)
            {
                // The point is removed from the route, which is then redrawn.
                routeex.DeleteRouteWp(rwp);
                _map.UpdateRoute(routeex);
            }
            else if (action != null && action == destructive) //hide
            {
                // The mark leaves the map and is saved as not visible, then the database lists are
                // refreshed for it.
                _map.RemoveMark(markex);
                markex.Mark.Visible = false;
                markex.Save(false);

                DatabasePage.UpdateListsIfChanges(markex);
            }
            else if (action == AppResources.AddToRoute)
            {
                if (isrwp)
                {
                    AddToCursorRoute(rwp);
                }
                else
                {
                    // A waypoint is converted with ToRwp before it joins the cursor route.
                    AddToCursorRoute((markex.Mark as Waypoint).ToRwp);
                }
            }
            else if (action == AppResources.InsertRwp)
            {
                // The new point is inserted after the clicked segment.
                _map.AddRouteWpDrag(routeex, coo, segment_index + 1, false);
            }
            else if (action == "Undo")
            {
                routeex.UndoLast();
                _map.UpdateRoute(routeex);
            }
            else if (action == AppResources.RouteRecalc)
            {
                routeex.NeedRecalc = true;
                _map.UpdateRoute(routeex);
            }
            else if (action == AppResources.AddNewRwpFirst)
            {
                // Index 0 starts the drag for a new point at the start of the route, from the
                // first point's coordinate.
                _map.AddRouteWpDrag(routeex, rwp.Coordinate, 0, false);
            }
            else if (action == AppResources.AddNewRwpEnd)
            {
                // 9999 is passed as the index for adding at the end of the route.
                _map.AddRouteWpDrag(routeex, rwp.Coordinate, 9999, false);
            }
            else if (action == AppResources.TextMove)
            {
                ((dynamic)marker).StartDrag(new Action<double, double, bool>((newlat, newlon, done) =>
                {
                    // Intermediate drag updates are ignored, and only the final position is
                    // stored.
                    if (done)
                    {
                        // The mark's own coordinate object is changed in place. Route points then
                        // go through MoveRouteWp and a redraw, while other points are saved.
                        var c = (markex.Mark as IMarkPoint).Coordinate;
                        c.Latitude = newlat;
                        c.Longitude = newlon;
                        if (isrwp)
                        {
                            routeex.MoveRouteWp(rwp, c);
                            _map.UpdateRoute(routeex);
                        }
                        else
                        {
                            (markex.Mark as IMarkPoint).Coordinate = c;
                            markex.Save(false);
                        }
                    }
                }));
            }
            else if (action == nav)
            {
                // Navigation starts on a new RouteEx built from the tapped mark, its view model
                // and the saved navigation options.
                var r = await NaviStarter.Goto(new RouteEx(markex.Mark, markex.Viewmodel, App.Settings.NaviOptions), true, false);

                // After a route starts navigation and is saved, the original route mark is removed
                // from the map.
                if (r == eMarkInfoResult.Saved)
                {
                    if (isrouteline)
                    {
                        RemoveMark(markex);
                    }
                }
            }
        }

        /// <summary>
        /// False while no cursor info panel has been created.
        /// </summary>
        internal bool IsCursorRouteMode
        {
            get
            {
                return _cursorInfo != null && _cursorInfo.Routemode;
            }
        }

        /// <summary>
        /// Assumes _cursorInfo exists. Callers in this file reach it only when IsCursorRouteMode is
        /// true, which guarantees that.
        /// </summary>
        internal void AddToCursorRoute(RouteWaypoint rwp)
        {
            _cursorInfo.CursorRoute.AddRouteWp(rwp);
            _map.UpdateRoute(_cursorInfo.CursorRoute);
        }

        /// <summary>
        /// Handles the static MapCursor event. It saves the cursor location to settings and moves
        /// the map's cursor symbol to it.
        /// </summary>
        private void Cursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
        {
            App.Settings.CursorLocation = _cursor.Location;
            _map.CursorLocation = _cursor.Location; 
        }


        /// <summary>
        /// Moves the map centre to the cursor without moving the cursor.
        /// </summary>
        internal void CenterCursor()
        {
            _map.Center = _cursor.Location;
        }

        /// <summary>
        /// Time of the last user-driven move away from the position. The default DateTime value
        /// lets auto-centre act at the next fix.
        /// </summary>
        DateTime _lastLocationUnCenterd;
        MapCursor _cursor;
        /// <summary>
        /// Created or removed in OnAppearing according to the compass setting.
        /// </summary>
        CompassControl _compass;

        void LocationHelper_OnNewLocation(Coordinate newlocation)
        {
            // GPS events can arrive off the UI thread, so map work is marshalled to the main
            // thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (App.Settings.TracklogActive)
                {
                    // While track logging is active, each fix is also appended to the live track
                    // drawn on the map.
                    _map.AddOnlineTrackPoint(newlocation);
                }
                _map.MyLocation = App.GpsListener.MyLocation.Location;

                if (App.Settings.AutoCenterLocation)
                {
                    // Auto-centre happens only if the user has not panned away within the
                    // configured number of seconds. When it centres, the icon check is skipped.
                    if ((DateTime.Now - _lastLocationUnCenterd).TotalSeconds > App.Settings.AutoCenterLocationSeconds)
                    {
                        _map.Center = newlocation;
                        return;
                    }
                }
                // Without centring, only the location icon and the status bar are updated.
                CheckLocationCenterd(false);
            });
        }

        void LocationHelper_OnNewStatus(CurrentLocation.eStatus newstatus)
        {
            // Only real status changes update the icon.
            if (last_status != newstatus)
            {
                last_status = newstatus;
                Device.BeginInvokeOnMainThread(() =>
                {
                    CheckLocationCenterd(false);
                });
            }
        }

        /// <summary>
        /// Passes the map's rotation to the compass rose when one is shown.
        /// </summary>
        void _map_OnMapHeadingChanged(double heading)
        {
            if (_compass != null)
            {
                _compass.MapHeading = heading;
            }
        }

        /// <summary>
        /// Last icon file assigned to the location button. It is null at first, so the first check
        /// always assigns an icon.
        /// </summary>
        string _lastIconId;
        /// <summary>
        /// Chooses the location button's icon from the fix state and the distance between the fix
        /// and the map centre. It can also restart the uncentred timer, and it refreshes the status
        /// bar on every call.
        /// </summary>
        private void CheckLocationCenterd(bool reset_uncenteredtime)
        {
            string id;
            if (App.GpsListener.MyLocation.IsOk)
            {
                // The map counts as locked on the position within 0.0001 units. A locked, free or
                // no-fix icon is picked.
                if (Coordinate.IsCoordinatesClose(App.GpsListener.MyLocation.Location, _map.Center, 0.0001))
                {
                    id = HelperXF.IconFileName("location_lock");
                }
                else
                {
                    id = HelperXF.IconFileName("location");
                    // Only a user-driven centre change starts the "uncentred" timer that delays
                    // auto-centre.
                    if (reset_uncenteredtime)
                    {
                        _lastLocationUnCenterd = DateTime.Now;
                    }
                }
            }
            else
            {
                id = HelperXF.IconFileName("location_none");
            }
            // The button image is reassigned only when the icon changes.
            if (id != _lastIconId)
            {
                _lastIconId = id;
                this.btnMyLocation.Image = id;
            }

            UpdateStatusbar();
        }

        /// <summary>
        /// A centre change reported by the map passes true, so an off-position centre starts the
        /// delay before auto-centre.
        /// </summary>
        void _map_OnMapCenterChanged()
        {
            CheckLocationCenterd(true);
        }

        /// <summary>
        /// Returns to the app's root page, not just the previous page.
        /// </summary>
        private async void btnBack_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopToRootAsync(App.Animate);

        }

        /// <summary>
        /// Opens the shared database page from DatabasePage.Instance.
        /// </summary>
        private async void btnDatabase_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(DatabasePage.Instance(), App.Animate);
        }

        private async void btnMapContent_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new MapContentPage(), App.Animate);
        }

        /// <summary>
        /// With a fix, the symbol and the centre jump to it. Without one, the toast tells whether
        /// GPS is on but has no position or is switched off.
        /// </summary>
        private void btnMyLocation_Clicked(object sender, EventArgs e)
        {
            if (App.GpsListener.MyLocation.IsOk)
            {
                _map.MyLocation = App.GpsListener.MyLocation.Location;
                // Clearing the timer lets auto-centre resume at once after the jump to the
                // position.
                _lastLocationUnCenterd = new DateTime();
                _map.Center = App.GpsListener.MyLocation.Location;
            }
            else if (App.Settings.GpsActive)
            {
                HelperXF.ShowToast(AppResources.TextNoGpsPosition);
            }
            else
            {
                HelperXF.ShowToast(AppResources.TextGpsIsOff);
            }
        }

        private void btnSaveLoc_Clicked(object sender, EventArgs e)
        {
            if (App.GpsListener.MyLocation.IsOk)
            {
                // Without a numbering mode, the waypoint is named from the share ID and the
                // current time, stamped in UTC and made visible.
                var wp = new Waypoint()
                {
                    Name = App.Settings.ShareMyID + "_" + HelperX.NowToString(),
                    Coordinate = App.GpsListener.MyLocation.Location,
                    Datetime = DateTime.UtcNow,
                    Visible = true,
                };
                // In numbering mode 1, the time-based name is replaced by a numbered name, and
                // MobSaveAutoIncrement is flagged.
                if (App.Settings.MobNameMode == 1)
                {
                    wp.Name = HelperX.NewWpName(App.Settings.MobNameNextNumber, App.Settings.MobNameFormat);
                    wp.MobSaveAutoIncrement = true;
                }
                // The editor opens for the GpsOnlineLogs data without being awaited, so the click
                // handler returns at once.
                MarkInfo.EditMark(wp, App.AllMyData.GpsOnlineLogs, -1, -1);
            }
            else if (App.Settings.GpsActive)
            {
                HelperXF.ShowToast(AppResources.TextNoGpsPosition);
            }
            else
            {
                HelperXF.ShowToast(AppResources.TextGpsIsOff);
            }
        }

        /// <summary>
        /// Re-applies the three visibility flags stored in settings.
        /// </summary>
        private void InfoVisible()
        {
            InfoVisible(App.Settings.CursorInfoVisible, App.Settings.NaviInfoVisible, App.Settings.SearchInfoVisible);
        }
        /// <summary>
        /// Visibility flags are stored first. The controls that are switched off detach their
        /// events before the shown one attaches its own.
        /// </summary>
        private void InfoVisible(bool cursor, bool navi, bool search)
        {
            App.Settings.CursorInfoVisible = cursor;
            App.Settings.SearchInfoVisible = search;
            App.Settings.NaviInfoVisible = navi;

            // Only the cursor and navi panels detach events. The search panel has no such call
            // here.
            if (!cursor && _cursorInfo != null)
            {
                _cursorInfo.AttachEvents(false);
            }
            if (!navi && _naviInfo != null)
            {
                _naviInfo.AttachEvents(false);
            }

            // Only one panel is shown, in priority order cursor, then search, then navi. An empty
            // view clears the area.
            if (cursor)
            {
                if (_cursorInfo == null)
                {
                    _cursorInfo = new CursorInfoControl(_cursor);
                }
                _cursorInfo.AttachEvents(true);
                _infoView.Content = _cursorInfo;
            }
            else if (search)
            {
                if (_findInfo == null)
                {
                    _findInfo = new FindInfoControl();
                }                
                _infoView.Content = _findInfo;
            }
            else if (navi)
            {
                if (_naviInfo == null)
                {
                    _naviInfo = new NaviInfoControl();
                }
                _naviInfo.AttachEvents(true);
                _infoView.Content = _naviInfo;
            }
            else
            {
                // A new empty view replaces any panel when all three flags are false.
                _infoView.Content = new ContentView();
            }
        }




        MapControlView _mapControlView;

        /// <summary>
        /// Progress callback of the map control. It can be called from any thread, so the UI work
        /// is posted to the main thread. It returns true in every case.
        /// </summary>
        private bool UpdateProgress(string message, eReportStatus status, int percent = 0)
        {
            // Error text is hidden unless debug info is on, but the indicator is still updated.
            if (status == eReportStatus.ErrorMessage && !App.Settings.MapSettingDebugInfo)
            {
                message = string.Empty;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                // The spinner shows only for Started. Any other status, including errors, hides
                // it.
                bool show = (status == eReportStatus.Started);
                _activity.IsRunning = show;
                _activity.IsVisible = show;
                
                if (status == eReportStatus.MessageNoInternet)
                {
                    // The no-internet message is chosen here and depends on whether tile downloads
                    // need Wi-Fi.
                    message = App.Settings.TileDownloadNeedWifi ? AppResources.TextNoInternetWifi : AppResources.TextNoInternet;
                }

                this.lblMapStatusbar.Text = message;
            });
            return true;
        }

        /// <summary>
        /// Zoom and latitude used for the last scale bar. A start of 0 makes the first call with a
        /// non-zero zoom compute the scale.
        /// </summary>
        private float _oldZoom = 0;
        double _oldLat;
        private void UpdateStatusbar()
        {
            // The scale is recomputed only when the zoom changes or the latitude moves by more
            // than 1°, since the metres per pixel vary with both.
            if (_oldZoom != _map.Zoom || Math.Abs(_oldLat - _map.Center.Latitude) > 1)
            {
                double resolution = _map.ResolutionMeterPixel;
                // A zero resolution hides the bar. The old values are kept so the next call tries
                // again.
                if (resolution == 0)
                {
                    _scaleBar.IsVisible = false;
                }
                else
                {
                    _oldLat = _map.Center.Latitude;
                    _oldZoom = _map.Zoom;
                    // The bar targets a sixth of the page width, rounded to a neat distance. For
                    // example, at 2 m/px and 360 units, 60 units gives 120 m, rounded to 100 m,
                    // for a width of 50.
                    double resolutionPixel = this.Width / 6;
                    var resolutionValue = Units.RoundScaleValue(resolution * resolutionPixel);
                    _scaleBar.SetText(Units.ToStringDist(resolutionValue, false, true));
                    _scaleBar.WidthRequest = resolutionValue / resolution;
                    // The bar is hidden at zoom 3 or below and at 80° latitude or higher.
                    _scaleBar.IsVisible = _map.Zoom > 3 && Math.Abs(_oldLat) < 80;
                }
            }

            // The centre coordinates are added on a second line only when the setting is on.
            var coordsInfo = "";
            if (App.Settings.MapSettingsDisplayCenterCoords)
            {
                coordsInfo = Environment.NewLine + "Center " + Coordinatesystems.ToStringCoo(new Coordinate(_map.Center.Latitude, _map.Center.Longitude));
            }
            // For example, zoom 13.5 with the coordinate setting off gives the text "Zoom 13.5".
            lblZoom.Text = string.Format("Zoom {0}", _map.Zoom.ToString("0.0")) + coordsInfo;
        }

        /// <summary>
        /// Called from OnAppearing. It rescales the scale bar, the navi panel, the location symbol
        /// and the button strips, but only when the size factor or the location symbol setting
        /// differs from the last applied value.
        /// </summary>
        private void UpdateNaviInfoSizeFactor()
        {
            if (_oldFactor != App.Settings.NaviInfoSizeFactor || _oldSym != App.Settings.NaviMyLocationSymbol)
            {
                // The factor is relative to the last one applied. For example, going from 1.5 to 3
                // passes 2 to the scale bar.
                float f = App.Settings.NaviInfoSizeFactor / _oldFactor;

                // The scale bar gets the relative factor, then the status text is refreshed.
                _scaleBar.SetFactor(f);
                UpdateStatusbar();
                if (_naviInfo != null)
                {
                    _naviInfo.UpdateNaviSettings();
                }
                // The position is cleared and set again so the location symbol is redrawn with the
                // new settings.
                _map.MyLocation = null;
                if (App.GpsListener.MyLocation.IsOk)
                {
                    _map.MyLocation = App.GpsListener.MyLocation.Location;
                }
                // The button strip is 0.7 times the factor times the base size, but never smaller
                // than the base. For example, factor 2 gives 1.4 times the base, while factor 1
                // stays at the base size.
                var bsize = HelperXF.ButtonSize * App.Settings.NaviInfoSizeFactor * 0.7f;
                if (bsize < HelperXF.ButtonSize)
                {
                    bsize = HelperXF.ButtonSize;
                }
                // The computed size replaces the 45-unit side columns and the Auto top and bottom
                // rows set in InitUI, as absolute lengths.
                gridLeft.ColumnDefinitions[0].Width = bsize;
                gridRight.ColumnDefinitions[0].Width = bsize;
                gridTop.RowDefinitions[0].Height = bsize;
                gridBottom.RowDefinitions[0].Height = bsize;
                // The factor is stored so the next call scales relative to it.
                _oldFactor = App.Settings.NaviInfoSizeFactor;
            }
        }
    }
}
