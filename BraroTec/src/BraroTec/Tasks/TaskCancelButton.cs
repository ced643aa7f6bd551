/*
 * Provides a "<" back button that records what the task slider was showing and puts it back when
 * pressed. SaveState takes a snapshot of the pan container's task content, the slider's visibility
 * and the current page. It also stores any RouteEx or RouteWaypointEx mark it is given.
 * RestoreState either reopens the stored route's properties or reapplies the snapshot, and then
 * clears the marks and the tab name. The static Current points at the button that last saved
 * state, so the Android back handler can restore through it.
 */
namespace BraroTec.Tasks
{
    using BraroTec.GPS;
    using BraroTec.Helper;
    using BraroTec.Maps;
    using LanraVia.Db;
    using Xamarin.Forms;

    public class TaskCancelButton : Button
    {
        View _currentView;

        bool _currentlyVisibible;

        PanContainer _panContainer;

        PageIds _pageId;

        IMarkEx _routeEx, _routeWpEx;

        string _currentTab;

        /// <summary>
        /// Set by SaveState and cleared by RestoreState; TaskSlider.AndroidBackButtonPressed
        /// restores through it when it is not null and otherwise just hides the slider.
        /// </summary>
        public static TaskCancelButton Current { get; private set; }

        public TaskCancelButton()
        {
            Text = "<";
            FontAttributes = FontAttributes.Bold;
            FontSize = 20;
            StandardLayouts.ProperSize(this, cWidth: 40, cHeight: 40);
            Clicked += TaskCancelButton_Clicked;
        }

        private void TaskCancelButton_Clicked(object sender, System.EventArgs e)
        {
            RestoreState();
        }

        /// <summary>
        /// The snapshot is taken only while no route mark is held and the tab name differs, so the
        /// earliest view is kept across nested calls. Example: SaveState(pc, "showprops", route)
        /// takes the snapshot, and a later SaveState(pc, "showprops", waypoint) skips it but stores
        /// the waypoint, so both marks are now set.
        /// </summary>
        public void SaveState(PanContainer pancontainer, string currenttab, IMarkEx markex = null)
        {
            // The pan container is replaced on every call, even when the snapshot below is
            // skipped.
            _panContainer = pancontainer;
            if (_routeEx is null && _currentTab != currenttab)
            {
                _currentTab = currenttab;
                _currentlyVisibible = MapPage.TaskSlider.IsVisible;                
                _currentView = _panContainer.ContentTask;
                _pageId = MainPageMasterDetail.Instance.CurrentPageId;
            }
            if (markex is RouteEx) _routeEx = markex;
            if (markex is RouteWaypointEx) _routeWpEx = markex;

            Current = this;
        }

        internal void RestoreState()
        {
            // With both a route and a waypoint stored, back returns to the route's properties
            // instead of the saved view.
            if (_routeEx != null && _routeWpEx != null)
            {
                MapPage.TaskSlider.ShowProperties(_routeEx);
            }
            else
            {
                _panContainer.ContentTask = _currentView;
                MapPage.TaskSlider.IsVisible = _currentlyVisibible;
                // Navigates only when the page has changed since the snapshot, so staying on the
                // same page causes no navigation.
                if (_pageId != MainPageMasterDetail.Instance.CurrentPageId) MainPageMasterDetail.Instance.NavigateToPage(_pageId);
            }
            _routeEx = null;
            _routeWpEx = null;
            // An empty tab name differs from any non-empty name, so the next SaveState takes a
            // fresh snapshot.
            _currentTab = string.Empty;
            // Clearing Current makes the Android back button hide the slider instead of restoring.
            Current = null;
        }
    }

    /// <summary>
    /// Variant that snapshots the pan container's Content and the visibility of its parent, which
    /// must be a ContentView or the cast yields null. It never sets Current.
    /// </summary>
    public class TaskCancelButton00 : Button
    {
        View _currentView;

        bool _currentlyVisibible;

        PanContainer _panContainer;

        PageIds _pageId;

        IMarkEx _routeEx, _routeWpEx;

        string _currentTab;

        public TaskCancelButton00()
        {
            Text = "<";
            FontSize = 30;
            FontAttributes = FontAttributes.Bold;
            StandardLayouts.ProperSize(this, cWidth: 60, cHeight: 40);
            Clicked += TaskCancelButton_Clicked;
        }

        private void TaskCancelButton_Clicked(object sender, System.EventArgs e)
        {
            RestoreState();
        }

        public void SaveState(PanContainer pancontainer, string currenttab, IMarkEx markex = null)
        {            
            // Unlike TaskCancelButton, the pan container is stored only when a new snapshot is
            // taken.
            if (_routeEx is null && _currentTab != currenttab)
            {
                _currentTab = currenttab;
                _panContainer = pancontainer;
                _currentlyVisibible = (_panContainer.Parent as ContentView).IsVisible;               
                _currentView = _panContainer.Content;
                _pageId = MainPageMasterDetail.Instance.CurrentPageId;
            }
            if (markex is RouteEx) _routeEx = markex;
            if (markex is RouteWaypointEx) _routeWpEx = markex;
        }

        internal void RestoreState()
        {
            if (_routeEx != null && _routeWpEx != null)
            {
                MapPage.TaskSlider.ShowProperties(_routeEx);
            }
            else
            {
                _panContainer.Content = _currentView;
                (_panContainer.Parent as ContentView).IsVisible = _currentlyVisibible;
                if (_pageId != MainPageMasterDetail.Instance.CurrentPageId) MainPageMasterDetail.Instance.NavigateToPage(_pageId);
            }
            _routeEx = null;
            _routeWpEx = null;

            _currentTab = string.Empty;
        }        
    }
}
