/*
 * Drives the map page's bottom or side task panel: a Frame whose PanContainer shows either a tab
 * strip of task tabs or a single task view such as properties, share or directions. Entry points
 * that open a single view first call SaveState on that task's TaskCancelButton and then pass the
 * view to Show, so the back button can bring back the earlier content. Show and Hide change
 * visibility and raise OnOpenOrClose only when it actually changes. Dragging the container resizes
 * the panel through App.Settings.TaskSliderSize. The SingleTab subclasses below supply their views
 * through CreateView, and several of them refresh in TabWasActivated.
 */
namespace BraroTec.Tasks
{
    using System.Linq;
    using LanraVia;
    using LanraVia.Db;
    using LanraVia.Localization;
    using LanraVia.Search;
    using BraroTec.GPS;
    using BraroTec.Helper;
    using BraroTec.Maps;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class TaskSlider : Frame
    {
        PropertiesTaskTabs _propertiesTask;

        RoutePlanningTask _planningTask;

        DirectionsTask _directionsTask;

        SearchTask _searchTask;

        TabControl _tabControl;

        ProjectManagerTask _pm;

        internal PanContainer _panContainer;

        DashboardTask _dash;

        /// <summary>
        /// _sizeBackup holds the size from before MakeSureSize enlarged the panel; 0 means there is
        /// nothing to restore.
        /// </summary>
        double _newSize, _sizeBackup;

        /// <summary>
        /// Receives the new visibility. Show and Hide raise it only on a real change, while
        /// ToggleShowOrHide raises it on every call.
        /// </summary>
        public event OnOpenOrCloseDelegate OnOpenOrClose;

        public TaskSlider()
        {
            HasShadow = false;
            CornerRadius = 0;
            Padding = 0;
            IsVisible = false;
            BackgroundColor = Color.Transparent;

            _searchTask = new SearchTask();
            _propertiesTask = new PropertiesTaskTabs();
            _planningTask = new RoutePlanningTask(_searchTask.SearchTaskControl);
            _directionsTask = new DirectionsTask();
            _pm = new ProjectManagerTask();
            _dash = new DashboardTask();
            var tabs = new System.Collections.Generic.List<ISingleTab>();
            // The ERX build gets seven tabs and the other build gets eight. _pm and _dash are
            // constructed on both branches, so RefreshPM and RefreshDashboard always have an
            // object to call.
            if (PlatformDependant.IsERX)
                tabs = new System.Collections.Generic.List<ISingleTab> { _searchTask, _planningTask, new ErxMapsTask(), new TracklogTask(), new GpsSimpleTask(), new LiveTask(), _dash };
            else
                tabs = new System.Collections.Generic.List<ISingleTab> { _searchTask, _planningTask, _pm, new PoisTask(), new MapsTask(), new GpsTask(), new LiveTask(), _dash };
            _tabControl = new TabControl(tabs);
            // Remembers the last tab for ToggleShowOrHide, but skips the planning tab, which the
            // route entry points open directly.
            _tabControl.OnTabChanged += (t) =>
            {
                if (t.Name != _planningTask.Name)
                    App.Settings.LastBottomMenu = t.Name;
            };

            _panContainer = new PanContainer();
            // Portrait resizes by the vertical drag and landscape by the horizontal drag, so
            // dragging up or left grows the panel. Example: size 400 and dy -50 gives 450, while
            // dy +320 gives 80. Below 100 the panel hides and the stored size stays 400 for the
            // next opening.
            _panContainer.OnPanCompleted += (dx, dy) =>
            {
                var newsize = App.Settings.TaskSliderSize;
                if (MapPage.IsPortrait)
                    newsize = newsize - dy;
                else
                    newsize = newsize - dx;

                if (newsize < 100)
                {
                    Hide();
                }
                else
                {
                    App.Settings.TaskSliderSize = newsize;                
                    MapPage.ReSizeTaskslider();
                }
            };

            Content = _panContainer;
        }
        /// <summary>
        /// Returns true when the press was handled: a pending back-button snapshot is restored,
        /// otherwise the visible panel is hidden.
        /// </summary>
        public bool AndroidBackButtonPressed()
        {
            if (IsVisible)
            {
                if (TaskCancelButton.Current != null)
                    TaskCancelButton.Current.RestoreState();
                else
                    Hide();
                return true;
            }
            return false;
        }
        public void ShowProperties(IMarkEx markex, bool autosave = true)
        {
            // SaveState runs before Show so the snapshot captures the content that is about to be
            // replaced.
            Device.BeginInvokeOnMainThread(() =>
            {
                _propertiesTask.TaskCancelButton.SaveState(_panContainer, "showprops", markex);
                MapPage.ShowMapWindow();
                Show(_propertiesTask.Control);
                _propertiesTask.ShowProperties(markex, autosave);
            });
        }

        public void ShowShare(IMarkEx markex)
        {
            // A new ShareTask is created per call, so each share gets its own control and
            // back-button snapshot.
            var shareTask = new ShareTask(new Selection(markex));
            shareTask.TaskCancelButton.SaveState(_panContainer, "showshare", markex);
            Show(shareTask.Control);
        }

        /// <summary>
        /// async void: the caller cannot await the route update. Show runs first so the tab strip
        /// is in place before the planning tab is selected.
        /// </summary>
        public async void AddToRoute(IMarkEx markex)
        {
            Show();
            _tabControl.SetTab(_planningTask.Name);
            await _planningTask.AddToRoute(markex);
        }

        public async void NewRouteWith(IMarkEx markex, bool roundtrip = false)
        {
            Show();
            _tabControl.SetTab(_planningTask.Name);
            await _planningTask.NewRouteWith(markex, roundtrip);
        }
        public void EditRoute(IMarkEx markex)
        {
            Show();
            _tabControl.SetTab(_planningTask.Name);
            _planningTask.EditRoute(markex);
        }
        public void RefreshPM()
        {
            _pm?.TabWasActivated();
        }
        public void RefreshDashboard()
        {
            _dash?.TabWasActivated();
        }
        public RouteEx CurrentRouteInPlanning { get => _planningTask.RouteInPlanning; }
        /// <summary>
        /// Empty when nothing is being planned or the planned route is the one being navigated. A
        /// roundtrip gives the set-start text; otherwise the append text includes the route's name.
        /// </summary>
        public string AddToRouteMenuItem
        {
            get
            {
                if (CurrentRouteInPlanning == null)
                    return string.Empty;
                if (CurrentRouteInPlanning == App.NaviHelper.ActiveRoute)
                    return string.Empty;
                if (CurrentRouteInPlanning.Roundtrip)
                    return AppResources.RoundtripSetStart;
                return string.Format(AppResources.AppendToRoute, CurrentRouteInPlanning.Mark.Name);
            }
        }
        public void StopRouteplanning(RouteEx routex)
        {
            _planningTask.Reset(routex);
        }
        public async System.Threading.Tasks.Task ShowNavi(IMarkEx markex)
        {
            // Without an active GPS the user only gets a message, and the panel is left unchanged.
            if (!App.GpsListener.GpsActive)
            {
                HelperXF.Message(AppResources.TextGpsIsOff);
                return;
            }
            // Passing no mark means the back button restores the plain snapshot.
            _directionsTask.TaskCancelButton.SaveState(_panContainer, "shownavi", null);
            Show(_directionsTask.Control);
            await _directionsTask.Goto(markex, true);
        }
        public void ShowSearch()
        {
            Show();
            _tabControl.SetTab(_searchTask.Name);
        }

        public async System.Threading.Tasks.Task ShowSearchPoints(SearchParameter.eWhat what, SearchParameter.eWhere where)
        {
            Show();
            _tabControl.SetTab(_searchTask.Name);
            await _searchTask.SearchTaskControl.RefreshForAddPoints(what, where);
        }
        public async System.Threading.Tasks.Task StopNavi(bool ask)
        {
            await _directionsTask.Stop(ask);
        }
        public async System.Threading.Tasks.Task RecalcNavi(bool show_options, IMarkEx insertnewnextpoint = null)
        {
            // Without options the route is recalculated silently: no snapshot is taken and the
            // panel is not shown.
            if (show_options)
            {
                _directionsTask.TaskCancelButton.SaveState(_panContainer, "recalcnavi", null);
                Show(_directionsTask.Control);
            }
            await _directionsTask.Recalc(show_options, insertnewnextpoint, null);
        }
        public async System.Threading.Tasks.Task ResumeNavi(IMarkEx route)
        {
            // Uses the route instance already loaded on the map when IsSame matches, and falls
            // back to the given object otherwise.
            var mark = MapPage.GetLoadedMarks(LanraVia.Db.EnumsConsts.eDatatypes.Route, false).FirstOrDefault(r => r.IsSame(route));
            if (mark != null) route = mark;
            await _directionsTask.Goto(route, false);
        }
        public async System.Threading.Tasks.Task BackToStart()
        {
            _directionsTask.TaskCancelButton.SaveState(_panContainer, "backtostart", null);
            Show(_directionsTask.Control);
            await _directionsTask.BackToStart();
        }
        /// <summary>
        /// Acts only on iOS in portrait. It enlarges the panel to at least minsize_percent of the
        /// display height in device-independent units. Example: 2436 px at density 3 is 812, and 50
        /// percent gives 406, so a size of 300 is backed up and raised to 406. A size that is
        /// already large enough clears the backup instead.
        /// </summary>
        public void MakeSureSize(double minsize_percent)
        {
            if (Device.RuntimePlatform != Device.iOS)
                return;

            if (!MapPage.IsPortrait)
                return;

            var newsize = (DeviceDisplay.MainDisplayInfo.Height / DeviceDisplay.MainDisplayInfo.Density) * minsize_percent / 100;
            if (App.Settings.TaskSliderSize < newsize)
            {
                _sizeBackup = App.Settings.TaskSliderSize;
                App.Settings.TaskSliderSize = newsize;
                MapPage.ReSizeTaskslider();
            }
            else
                _sizeBackup = 0;
        }
        public void RestoreSize()
        {
            // A backup of 0 means MakeSureSize did not enlarge the panel, so nothing changes.
            if (_sizeBackup > 0)
            {
                App.Settings.TaskSliderSize = _sizeBackup;
                _sizeBackup = 0;
                MapPage.ReSizeTaskslider();
            }
        }
        /// <summary>
        /// Space reserved for the drag grabber, 35 while visible and 0 when hidden.
        /// </summary>
        internal double GrabberSize { get => IsVisible ? 35 : 0; }
        internal double SizeIfVisible
        {
            get
            {
                // This getter writes to settings: any stored size below 150 is reset to 400
                // permanently, even while hidden.
                if (App.Settings.TaskSliderSize < 150)
                    App.Settings.TaskSliderSize = 400;
                return IsVisible ? App.Settings.TaskSliderSize : 0;
            }
        }
        /// <summary>
        /// IsVisible is flipped and the event raised first, so the Show call below sees the panel
        /// already visible and does not raise it again. It then brings back the tab strip on the
        /// last remembered tab.
        /// </summary>
        public bool ToggleShowOrHide()
        {
            IsVisible = !IsVisible;
            OnOpenOrClose?.Invoke(IsVisible);
            if (IsVisible)
            {
                Show();
                _tabControl.SetTab(App.Settings.LastBottomMenu);
            }
            return IsVisible;
        }
        /// <summary>
        /// A null content means the tab strip. The content is reassigned only when it differs from
        /// what is shown.
        /// </summary>
        internal void Show(View content = null)
        {
            if (content == null)
                content = _tabControl;
            if (_panContainer.ContentTask != content)
            {
                _panContainer.ContentTask = content;
            }
            if (!IsVisible)
            {
                IsVisible = true;
                OnOpenOrClose?.Invoke(IsVisible);
            }
        }
        internal void Hide()
        {
            if (IsVisible)
            {
                IsVisible = false;
                OnOpenOrClose?.Invoke(IsVisible);
            }
        }
    }

    /// <summary>
    /// Creates the NaviTaskControl lazily on first use and hands it this tab's TaskCancelButton,
    /// which the constructor assigns beforehand. Goto, Stop and Recalc therefore share one
    /// instance, whether or not the view has been built.
    /// </summary>
    internal class DirectionsTask : SingleTab
    {
        NaviTaskControl _instance;
        NaviTaskControl _naviTaskControl { get { if (_instance is null) _instance = new NaviTaskControl(TaskCancelButton); return _instance; } }

        public DirectionsTask() : base("Directions", "dest", "Directions")
        {
            TaskCancelButton = new TaskCancelButton();
        }
        public override View CreateView() =>
           _naviTaskControl.Content;
        internal async System.Threading.Tasks.Task Goto(IMarkEx markex, bool manual_recalc)
        {
            await _naviTaskControl.Goto(markex, manual_recalc);
        }
        internal async System.Threading.Tasks.Task Stop(bool ask = true)
        {
            await _naviTaskControl.Stop(ask);
        }
        internal async System.Threading.Tasks.Task Recalc(bool manual_recalc, IMarkEx insertnewnextpoint = null, IMarkEx originalroute = null)
        {
            await _naviTaskControl.Recalc(manual_recalc, insertnewnextpoint, false, originalroute);
        }
        /// <summary>
        /// Back to start is a manual recalculation with the third flag set, which plain Recalc
        /// passes as false.
        /// </summary>
        internal async System.Threading.Tasks.Task BackToStart()
        {
            await _naviTaskControl.Recalc(true, null, true, null);
        }
    }

    internal class ShareTask : SingleTab
    {
        ShareTaskControl _control;

        Selection _selection;

        public ShareTask(Selection selection) : base(AppResources.Share, "share", AppResources.Share)
        {
            _selection = selection;
            TaskCancelButton = new TaskCancelButton();
        }
        public override async void TabWasActivated()
        {
        }
        /// <summary>
        /// The control is built once per ShareTask, around the selection passed to the constructor.
        /// </summary>
        public override View CreateView()
        {
            if (_control is null)
                _control = new ShareTaskControl(_selection, TaskCancelButton);
            return _control;
        }
    }

    internal class SearchTask : SingleTab
    {
        SearchTaskControl _search;
        /// <summary>
        /// Created on first access. TaskSlider reads it when constructing RoutePlanningTask, so
        /// search and planning share one control.
        /// </summary>
        public SearchTaskControl SearchTaskControl { get { if (_search == null) _search = new SearchTaskControl(null, null); return _search; } }
        public SearchTask() : base(AppResources.TextSearch, "find", AppResources.TextSearch)
        {
        }
        public override View CreateView() => SearchTaskControl.Content;
    }

    internal class GpsTask : SingleTab
    {
        public GpsTask() : base("GPS", "gps", "GPS, Tracklogs, Weather, Astro")
        {
        }
        public override View CreateView()
        {
            var content = new ContentView();

            var gpsPage = new GpsPage();
            // Each child page must implement ITabbedPageControl, or the cast gives null and
            // InitView throws.
            foreach (var i in gpsPage.Children as System.Collections.Generic.IEnumerable<Page>)
                (i as ITabbedPageControl).InitView();

            TabControl tabControl;

            // Each child page's content becomes a SingleTab that keeps its page control, so the
            // tab-change handler can initialise it again.
            tabControl = new TabControl(gpsPage.Children.Select(p =>
                            new SingleTab(p.Title, (p as ITabbedPageControl).IconName, "")
                            {
                                Control = (p as ContentPage).Content,
                                TabbedPageControl = (p as ITabbedPageControl)
                            }).OfType<ISingleTab>().ToList());

            tabControl.OnTabChanged += Tabcontrol_OnTabChanged;
            tabControl.SetTab("");

            content.Content = tabControl;
            return content;
        }

        void Tabcontrol_OnTabChanged(ISingleTab tab)
        {
            (tab as SingleTab).TabbedPageControl.InitView();
        }
    }

    internal class GpsSimpleTask : SingleTab
    {
        GpsControl _gps;
        public GpsSimpleTask() : base("GPS", "gps", "GPS")
        {
        }
        public override View CreateView()
        {
            ContentView content = new ContentView();

            _gps = new GpsControl();
            _gps.InitView();

            content.Content = _gps.Content;
            return content;
        }
        public override void TabWasActivated()
        {
            // _gps stays null until CreateView has run, so activation before then does nothing.
            _gps?.Show();
        }
    }

    internal class TracklogTask : SingleTab
    {
        TracklogControl _trackLog;

        public TracklogTask() : base("Tracklog", "tracks", "Tracklogs")
        {
        }
        public override View CreateView()
        {
            ContentView content = new ContentView();

            _trackLog = new TracklogControl();
            _trackLog.InitView();

            content.Content = _trackLog.Content;
            return content;
        }
        public override void TabWasActivated()
        {
            _trackLog?.Show();
        }
    }

    internal class LiveTask : SingleTab
    {
        /// <summary>
        /// Kept as a field so TabWasActivated can disable the whole live view.
        /// </summary>
        ContentView viewview;

        public LiveTask() : base("Live", "live", "Life share and sharing")
        {
        }
        public override View CreateView()
        {
            viewview = new ContentView();

            var live = new BraroTec.Live.LivePage();
            foreach (var i in live.Children as System.Collections.Generic.IEnumerable<Page>)
                (i as ITabbedPageControl).InitView();

            TabControl tabControl;
            tabControl = new TabControl(live.Children.Select(p =>
                            new SingleTab(p.Title, (p as ITabbedPageControl).IconName, "")
                            {
                                Control = (p as ContentPage).Content
                            }).OfType<ISingleTab>().ToList());

            tabControl.SetTab("");

            viewview.Content = tabControl;
            return viewview;
        }
        public override async void TabWasActivated()
        {
            // Without the ShareLocation permission the view is disabled, and nothing here enables
            // it again.
            if (!await BraroTec.License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.ShareLocation, true))
                viewview.IsEnabled = false;
        }
    }

    internal class DashboardTask : SingleTab
    {
        DashboardTaskControl _dash;

        public DashboardTask() : base("Dashboard", "dashboard", "Adapt dashboard")
        {
        }
        public override void TabWasActivated()
        {
            _dash?.Refresh();
        }
        public override View CreateView()
        {
            ScrollView scroll = new ScrollView();
            _dash = new DashboardTaskControl();
            scroll.Content = _dash.Content;
            return scroll;
        }
    }

    internal class ProjectManagerTask : SingleTab
    {
        ProjectManagerTaskControl _pm;

        public ProjectManagerTask() : base("PM", "options", "Project Manager")
        {
            // Subscribes to every data change notification and refreshes only once the control
            // exists.
            DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
        }

        void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
        {
            _pm?.Refresh();
        }

        public override async void TabWasActivated()
        {
            if (_pm == null)
                return;
            _pm.Refresh();
        }
        public override View CreateView()
        {
            _pm = new ProjectManagerTaskControl();
            _pm.OnAppearing();
            return _pm.Content;
        }
    }

    internal class MapsTask : SingleTab
    {
        SelectMapTaskControl _maps;
        public MapsTask() : base(AppResources.TextDbMaps, "maps", AppResources.TextDbMaps)
        {
            DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
        }
        void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
        {
            // Only changes to map data refresh the map list.
            if (selection.Datatype == LanraVia.Db.EnumsConsts.eDatatypes.Map)
                _maps?.Refresh();
        }

        public override void TabWasActivated()
        {
            _maps?.Refresh();
        }
        public override View CreateView()
        {
            _maps = new SelectMapTaskControl();
            return _maps.Content;
        }
    }
    internal class ErxMapsTask : SingleTab
    {
        public ErxMapsTask() : base(AppResources.TextDbMaps, "maps", AppResources.TextDbMaps)
        {
        }
        public override View CreateView()
        {
            // Two map selectors differing by their flag, plus weather and astro pages; each must
            // implement ITabbedPageControl.
            var mapContentPages = new System.Collections.Generic.List<ContentPage>
            {
            new SelectMapTaskControl_ERXM(false),
            new SelectMapTaskControl_ERXM(true),
            new WeatherControl(),
            new AstroControl(),
            };
            foreach (var i in mapContentPages)
                (i as ITabbedPageControl).InitView();

            TabControl tabControl;

            tabControl = new TabControl(mapContentPages.Select(p =>
                            new SingleTab(p.Title, (p as ITabbedPageControl).IconName, "")
                            {
                                Control = p.Content,
                                TabbedPageControl = (p as ITabbedPageControl)
                            }).OfType<ISingleTab>().ToList());

            tabControl.SetTab("");


            var contentview = new ContentView
            {
                Content = tabControl
            };

            return contentview;
        }
    }

    internal class PoisTask : SingleTab
    {
        PoisTaskControl _pois;
        public PoisTask() : base("Pois", "pois", "Pois")
        {
        }
        public override void TabWasActivated()
        {
            _pois?.Refresh();
        }
        public override View CreateView()
        {
            _pois = new PoisTaskControl();
            return _pois.Content;
        }
    }

    /// <summary>
    /// Placeholder tab whose button is disabled and whose view is just a label with the tab's text.
    /// </summary>
    internal class DummyTask : SingleTab
    {
        public DummyTask(string text) : base(text, "", text)
        {
            Button.IsEnabled = false;
            Button.HorizontalOptions = LayoutOptions.FillAndExpand;
            Button.BackgroundColor = Color.White;
        }
        public override View CreateView() =>
            new Label { Text = "TODO " + Button.Text };

    }
}
