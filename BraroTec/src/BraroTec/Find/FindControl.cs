/*
 * Builds a search page for one of four modes (address lookup, local databases, the visible map,
 * online portals), lays out its controls, runs the search and lists the hits. InitView creates the
 * entry, pickers and list once, and the pickers write their choices straight into App.Settings.
 * Search later reads those settings and the text kept by txtSearch_TextChanged. It then either
 * queues jobs on a MultiSearch or, for databases, calls SearchTools directly. Results reach
 * lstHits on the UI thread, ordered by one of the nested comparers. Tapping a hit either moves the
 * map cursor (Map mode) or adds toolbar items whose handlers download full data before showing,
 * editing or routing to the mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanraVia;
using LanraVia.Geo;
using LanraVia.Portal;
using LanraVia.Db;
using LanraVia.Localization;
using BraroTec.Db;
using BraroTec.Helper;

namespace BraroTec.Find
{
    /// <summary>
    /// Acts as both a content page and an ITabbedPageControl; each instance is tied to one
    /// eSearchMode chosen at construction.
    /// </summary>
    public class FindControl : Xamarin.Forms.ContentPage, ITabbedPageControl
    {
        /// <summary>
        /// Chosen once in the constructor; InitView, Search, ClearResultList and the tap handler
        /// all branch on it.
        /// </summary>
        eSearchMode _mode;

        Xamarin.Forms.Label lblMessage;
        Xamarin.Forms.ActivityIndicator _busyIndicator;
        Xamarin.Forms.Button btnFind;
        Xamarin.Forms.Button btnRadius;
        /// <summary>
        /// Portal created by the server picker's handler and the source of the category list;
        /// _searchWhere is set together with it and selects the online service in Search.
        /// </summary>
        IOnlinePortal _server;
        /// <summary>
        /// Key of the chosen portal category, passed to the online radius search; stays null until
        /// a category is picked.
        /// </summary>
        string _categorie;
        eSearchWhere _searchWhere;
        /// <summary>
        /// Latest search result, set after each awaited search and read by the main-thread callback
        /// that fills lstHits.
        /// </summary>
        SearchResults _results;
        /// <summary>
        /// Pieces of the FindHits resource split on '|'; only the first piece is read, as the text
        /// shown while a search runs.
        /// </summary>
        string[] _mess;
        Xamarin.Forms.ListView lstHits;
        /// <summary>
        /// Host page: shows the radius action sheet, and in non-Map modes its toolbar carries the
        /// item actions.
        /// </summary>
        Xamarin.Forms.Page _page;
        /// <summary>
        /// Text appended to the finished status, assigned only in Map mode; in other modes it stays
        /// null, which string concatenation treats as empty.
        /// </summary>
        string _resultSuffix;

        /// <summary>
        /// Static, so it holds the entry of the most recently built FindControl in any mode, and
        /// IsSearchFieldFocussed reports on that one entry only.
        /// </summary>
        static Xamarin.Forms.Entry txtSearch;
        public static bool IsSearchFieldFocussed => txtSearch != null && txtSearch.IsFocused;

        public enum eSearchMode { Address, Database, Map, Online }
        /// <summary>
        /// Last text typed, kept by txtSearch_TextChanged and read by Search instead of reading the
        /// entry itself.
        /// </summary>
        string _searchText = string.Empty;

        public FindControl(eSearchMode mode, Xamarin.Forms.Page page)
        {
            _mess = AppResources.FindHits.Split('|');

            _mode = mode;
            _page = page;

            // Only Map mode builds its view here; the other modes set just the tab title and icon
            // and leave Content null until InitView is called.
            switch (_mode)
            {
                case eSearchMode.Map:
                    Title = null;
                    InitView();
                    break;
                case eSearchMode.Address:
                    Title = AppResources.TextAddress;
                    Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("adresse");
                    break;
                case eSearchMode.Database:
                    Title = AppResources.DatabasesText;
                    Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("db");
                    break;
                case eSearchMode.Online:
                    Title = "Pois/Tours";
                    Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("poitours");
                    break;
            }
        }


        /// <summary>
        /// The Content null check makes later calls do nothing, so the pickers and their settings
        /// handlers are never created or wired twice.
        /// </summary>
        public void InitView()
        {
            if (this.Content == null)
            {
                // Values handed to the OptionPicker constructors: the region picker gets lw and 0,
                // the type, category and server pickers get lw and op.
                int lw = 80;
                int op = 220;
                Xamarin.Forms.StackLayout mainLayout = new Xamarin.Forms.StackLayout() { Orientation = Xamarin.Forms.StackOrientation.Vertical, Padding = 6 };
                // Declared before the switch so the lambdas below can capture them; the Database
                // region handler reads pickWhat although it is assigned further down in that case.
                OptionPicker<int> pickRegion=null;
                OptionPicker<int> pickWhat=null;
                OptionPicker<LanraVia.Portal.OnlinePortal.eServer> pickServer = null;
                OptionPicker<LanraVia.Portal.Category> pickCategory = null;

                Xamarin.Forms.StackLayout stackOptions = new Xamarin.Forms.StackLayout() { Orientation = Xamarin.Forms.StackOrientation.Vertical };

                lblMessage = new Xamarin.Forms.Label { Style = Styles.QvmTextLabelStyleAccent, Text = "", LineBreakMode = Xamarin.Forms.LineBreakMode.WordWrap };
                _busyIndicator = new Xamarin.Forms.ActivityIndicator();

                // Assigning the static field replaces any entry built by another FindControl.
                txtSearch = new Xamarin.Forms.Entry { HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand };
                txtSearch.TextChanged += txtSearch_TextChanged;

                btnFind = new Xamarin.Forms.Button { Text = AppResources.TextFind };
                btnFind.Clicked += (s, e) => Search();

                Xamarin.Forms.Button btnHide = new Xamarin.Forms.Button { Image = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("pfeilup"), WidthRequest = 60 };
                // s1 is the new visibility of the option area; it is applied to each child and
                // then to the stack, with the up arrow shown while the options are visible.
                btnHide.Clicked += (s, e) => 
                {
                    var s1 = !stackOptions.IsVisible;
                    btnHide.Image = (Xamarin.Forms.FileImageSource)(s1 ? HelperXF.IconFileName("pfeilup") : HelperXF.IconFileName("pfeildown"));
                    foreach (var child in stackOptions.Children)
                    {
                        child.IsVisible = s1;
                    }
                    stackOptions.IsVisible = s1;
                };

                // Column 0 takes the remaining width for the entry; columns 1 and 2 size to the
                // find and hide buttons. Map mode adds no hide button, so column 2 stays empty
                // there.
                Xamarin.Forms.Grid searchLayout = new Xamarin.Forms.Grid() { ColumnSpacing = 5 };
                searchLayout.ColumnDefinitions.Add(new Xamarin.Forms.ColumnDefinition());
                searchLayout.ColumnDefinitions.Add(new Xamarin.Forms.ColumnDefinition { Width = Xamarin.Forms.GridLength.Auto });
                searchLayout.ColumnDefinitions.Add(new Xamarin.Forms.ColumnDefinition { Width = Xamarin.Forms.GridLength.Auto });
                searchLayout.RowDefinitions.Add(new Xamarin.Forms.RowDefinition { Height = Xamarin.Forms.GridLength.Auto });
                searchLayout.Children.Add(txtSearch, 0, 0);
                searchLayout.Children.Add(btnFind, 1, 0);

                Xamarin.Forms.StackLayout subchoicesLayout = new Xamarin.Forms.StackLayout() { Orientation = Xamarin.Forms.StackOrientation.Horizontal };
                this.btnRadius = new Xamarin.Forms.Button { Text = "Radius", VerticalOptions = Xamarin.Forms.LayoutOptions.Center };
                btnRadius.Clicked += (s, e) => ChooseRadius();
                subchoicesLayout.Children.Add(btnRadius);

                this.lstHits = new Xamarin.Forms.ListView { VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand };
                lstHits.ItemTemplate = new Xamarin.Forms.DataTemplate(typeof(HitsListviewItem));
                lstHits.ItemTapped += lstHits_ItemTapped;

                // Each mode picks its own option controls and placeholder; Map mode adds no
                // options and starts the hit list collapsed.
                switch (_mode)
                {
                    case eSearchMode.Address:
                        pickRegion = new OptionPicker<int>("Region", lw, 0);
                        pickRegion.ValueLabels = new List<string>() { AppResources.FindAreaWorld, AppResources.FindAreaCursor, AppResources.FindAreaLocation };
                        pickRegion.Values = new List<int>() { 0, 1, 2 };
                        // OnNewValue is subscribed only after this assignment, so restoring the
                        // stored value cannot reach the handler.
                        pickRegion.SelectedItem = (int)App.Settings.FindRegionFilter;
                        pickRegion.OnNewValue += (newvalue) => App.Settings.FindRegionFilter = (eSearchRegion)newvalue;
                        subchoicesLayout.Children.Insert(0, pickRegion);
                        
                        txtSearch.Placeholder = AppResources.FindAddressHint;
                        stackOptions.Children.Add(subchoicesLayout);
                        mainLayout.Children.Add(stackOptions);
                        searchLayout.Children.Add(btnHide, 2, 0);
                        break;

                    case eSearchMode.Database:
                        pickRegion = new OptionPicker<int>("Region", lw, 0);
                        pickRegion.ValueLabels = new List<string>() { AppResources.TextAll, AppResources.FindAreaCursor, AppResources.FindAreaLocation };
                        pickRegion.Values = new List<int>() { 0, 1, 2 };
                        pickRegion.SelectedItem = (int)App.Settings.FindRegionFilter;
                        // Picking a non-zero region (cursor or location) switches the type filter
                        // to waypoints; pickWhat is assigned below, before InitView returns and
                        // the picker can be used.
                        pickRegion.OnNewValue += (newvalue) =>
                        {
                            App.Settings.FindRegionFilter = (eSearchRegion)newvalue;
                            if (newvalue != 0)
                            {
                                pickWhat.SelectedItem = (int)eSearchInWhichDbs.Waypoints;  // clear favourite and 'all'
                            }
                        };
                        subchoicesLayout.Children.Insert(0, pickRegion);

                        pickWhat = new OptionPicker<int>("Types", lw, op);
                        pickWhat.ValueLabels = new List<string>() { AppResources.TextAll, AppResources.NaviTextDests, AppResources.TextFavourites, AppResources.TextDbWps, AppResources.TextDbTracks, AppResources.TextDbRoutes, AppResources.TextDbMaps, "Vector maps" };
                        // The labels above match these enum values by position, cast to int for
                        // the picker; reordering one list without the other mislabels the choices.
                        pickWhat.Values = new List<eSearchInWhichDbs>() { eSearchInWhichDbs.All, eSearchInWhichDbs.Destinations, eSearchInWhichDbs.Favourites, eSearchInWhichDbs.Waypoints, eSearchInWhichDbs.Tracks, eSearchInWhichDbs.Routes, eSearchInWhichDbs.Maps, eSearchInWhichDbs.Qmvs }.Select(w => (int)w).ToList();
                        pickWhat.SelectedItem = (int)App.Settings.FindDbFilter;
                        pickWhat.OnNewValue += (newvalue) => App.Settings.FindDbFilter = (eSearchInWhichDbs)newvalue;

                        txtSearch.Placeholder = AppResources.FindDbHint;
                        stackOptions.Children.Add(subchoicesLayout);
                        stackOptions.Children.Add(pickWhat);
                        mainLayout.Children.Add(stackOptions);
                        searchLayout.Children.Add(btnHide, 2, 0);
                        break;
                    case eSearchMode.Online:
                        
                        pickRegion = new OptionPicker<int>("Region", lw, 0);
                        // The world option (0) is not offered here; a stored 0 is still handled in
                        // Search, where it takes the cursor branch.
                        pickRegion.ValueLabels = new List<string>() { AppResources.FindAreaCursor, AppResources.FindAreaLocation };
                        pickRegion.Values = new List<int>() { 1, 2 };
                        pickRegion.SelectedItem = (int)App.Settings.FindRegionFilter;
                        pickRegion.OnNewValue += (newvalue) => App.Settings.FindRegionFilter = (eSearchRegion)newvalue;
                        subchoicesLayout.Children.Insert(0, pickRegion);

                        pickCategory = new OptionPicker<LanraVia.Portal.Category>("Categorie", lw, op);
                        // Stores the key at the current server's index in the ';'-separated
                        // setting, so each server keeps its own category: server index 1, "a;b;c"
                        // and key "x" give "a;x;c".
                        pickCategory.OnNewValue += (newvalue) => 
                        {
                            if (newvalue != null)
                            {
                                _categorie = newvalue.Key;
                                var categs = App.Settings.OnlineSearchPortalCategories.Split(';');
                                categs[App.Settings.OnlineSearchPortalServer] = _categorie;
								App.Settings.OnlineSearchPortalCategories = String.Join(";", categs);
                            }
                        };

                        pickServer = new OptionPicker<LanraVia.Portal.OnlinePortal.eServer>("Server", lw, op);
                        pickServer.Values = new List<LanraVia.Portal.OnlinePortal.eServer>((LanraVia.Portal.OnlinePortal.eServer[])Enum.GetValues(typeof(LanraVia.Portal.OnlinePortal.eServer)));
                        // Switching server stores its index, creates the portal and its
                        // _searchWhere, then refills the category picker and selects the category
                        // stored for that server.
                        pickServer.OnNewValue += (newvalue) =>
                        {
                            var newindex = (int)newvalue;
                            App.Settings.OnlineSearchPortalServer = newindex;
                            this._server = LanraVia.Portal.OnlinePortal.CreateInstance(newvalue.ToString(), out this._searchWhere);

                            pickCategory.Values = this._server.Categories;
                            // c stays 0 when no stored key matches, so the first category is
                            // chosen; when several categories match, the last one wins.
                            int c = 0;
                            var categories = App.Settings.OnlineSearchPortalCategories.Split(';');
                            for (int i = 0; i < pickCategory.Values.Count; i++)
                            {
                                if (pickCategory.Values[i].Key == categories[newindex])
                                {
                                    c = i;
                                }
                            }
                            if (pickCategory.Values.Count > 0)    // a geocoder (Google) has no categories
                                pickCategory.SelectedItem = pickCategory.Values[c];
                        };
                        // The handler above is already attached, so if the picker reports this
                        // initial value, _server, _searchWhere and the category list are loaded
                        // from the stored server.
                        pickServer.SelectedItem = (LanraVia.Portal.OnlinePortal.eServer)App.Settings.OnlineSearchPortalServer;

                        stackOptions.Children.Add(subchoicesLayout);
                        stackOptions.Children.Add(pickServer);
                        stackOptions.Children.Add(pickCategory);
                        mainLayout.Children.Add(stackOptions);
                        searchLayout.Children.Add(btnHide, 2, 0);
                        
                        txtSearch.Placeholder = AppResources.FindPoiHint;
                        break;
                    case eSearchMode.Map:
                        txtSearch.Placeholder = AppResources.FindAddressHint1;
                        // The list starts at zero height; Search sets it from the hit count and
                        // ClearResultList sets it back to zero.
                        lstHits.BackgroundColor = Xamarin.Forms.Color.Transparent;
                        lstHits.HeightRequest = 0;
                        break;
                }


                Xamarin.Forms.StackLayout labels = new Xamarin.Forms.StackLayout { Orientation = Xamarin.Forms.StackOrientation.Horizontal, Spacing = 5 };

                labels.Children.Add(lblMessage);
                labels.Children.Add(_busyIndicator);

                mainLayout.Children.Add(searchLayout);
                mainLayout.Children.Add(labels);
                mainLayout.Children.Add(lstHits);

                Content = mainLayout;
            }
        }


        /// <summary>
        /// radius for search
        /// </summary>
        async void ChooseRadius()
        {
            // Four fixed radii in metres, 5 km up to 5000 km, formatted by Units.ToStringDist; the
            // chosen button text is matched back against these same strings.
            string[] radiuslist = new string[] {Units.ToStringDist(5000),Units.ToStringDist(50000),Units.ToStringDist(500000),Units.ToStringDist(5000000)};
            string ss = await _page.DisplayActionSheet("Radius " + Units.ToStringDist(App.Settings.FindRadiusMeter), AppResources.DialogCancel, null, radiuslist);
            // Cancel, or dismissing the sheet, matches none of the strings and leaves
            // FindRadiusMeter unchanged.
            if (ss == radiuslist[0]) App.Settings.FindRadiusMeter = 5000;
            else if (ss == radiuslist[1]) App.Settings.FindRadiusMeter = 50000;
            else if (ss == radiuslist[2]) App.Settings.FindRadiusMeter = 500000;
            else if (ss == radiuslist[3]) App.Settings.FindRadiusMeter = 5000000;
        }


        private void txtSearch_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            // Emptying the entry clears the previous hits and the status at once.
            if (String.IsNullOrEmpty(e.NewTextValue))
            {
                ClearResultList();
            }
            _searchText = e.NewTextValue;
        }


        /// <summary>
        /// Null when nothing is selected or the selection is not an IMarkEx; the action methods
        /// check this before doing anything.
        /// </summary>
        IMarkEx SelectedItem
        {
            get { return (this.lstHits.SelectedItem as IMarkEx); }
        }


        /// <summary>
        /// click on result item of search
        /// </summary>
        private void lstHits_ItemTapped(object sender, Xamarin.Forms.ItemTappedEventArgs e)
        {
            // In Map mode a tap only moves the cursor, and only for waypoint marks; other kinds of
            // mark are ignored.
            if (_mode == eSearchMode.Map)
            {
                if (SelectedItem != null)
                {
                    var wpt = SelectedItem.Mark as Waypoint;
                    if (wpt != null)
                    {
                        Maps.MapPage.SetCursorAndCenter(wpt.Coordinate);
                    }
                }
            }
            else
            {
                var mt = _page.ToolbarItems;
                // A tap that leaves no selection removes the item actions.
                if (SelectedItem == null)
                {
                    mt.Clear();
                    return;
                }

                // The actions are added only while the toolbar is empty, so later taps keep the
                // existing set; their handlers read SelectedItem when clicked, not the item tapped
                // here.
                if (mt.Count == 0)
                {
                    var info = new Xamarin.Forms.ToolbarItem { Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("info"), Text = "Info" };
                    mt.Add(info);
                    info.Clicked += async (s, ev) => { await Info(); };

                    var showinmap = new Xamarin.Forms.ToolbarItem() { Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("showinmap"), Text = AppResources.TextShowInMap };
                    mt.Add(showinmap);
                    showinmap.Clicked += async (s, ev) => { await ShowInMap(); };

                    if (!(SelectedItem.Mark is MapItem map && map.IsQmv)) //vector maps can not navigated
                    {
                        var dest = new Xamarin.Forms.ToolbarItem() { Icon = (Xamarin.Forms.FileImageSource)HelperXF.IconFileName("dest"), Text = AppResources.NaviTextDest };
                        dest.Clicked += async (s, ev) => { await Goto(); };
                        mt.Add(dest);
                    }
                }
            }
        }


        /// <summary>
        /// Like Info and Goto, this first lets OnlinePortal.DownloadFullData complete the mark into
        /// the active database, reporting through ShowMessage, and continues only if that returns
        /// true.
        /// </summary>
        internal async System.Threading.Tasks.Task ShowInMap()
        {
            if (SelectedItem != null)
            {
                if (await OnlinePortal.DownloadFullData(SelectedItem, App.AllMyData.ActiveDb, ShowMessage))
                {
                    Maps.MapPage.ShowMark(SelectedItem, true);
                }
            }
        }


        /// <summary>
        /// Opens the mark editor once the full data is present.
        /// </summary>
        internal async System.Threading.Tasks.Task Info()
        {
            if (SelectedItem != null)
            {
                if (await OnlinePortal.DownloadFullData(SelectedItem, App.AllMyData.ActiveDb, ShowMessage))
                {
                    await MarkInfo.EditMark(SelectedItem);
                }
            }
        }


        internal async System.Threading.Tasks.Task Goto()
        {
            if (SelectedItem != null)
            {
                if (await OnlinePortal.DownloadFullData(SelectedItem, App.AllMyData.ActiveDb, ShowMessage))
                {
                    // A mark with Id 0 is saved first, so the RouteEx is built from a stored mark.
                    if (SelectedItem.Mark.Id == 0)
                    {
                        SelectedItem.Save(true);    // save fake new dbdata for routing
                    }
                    Navi.NaviStarter.Goto(new RouteEx(SelectedItem.Mark, SelectedItem.Viewmodel, App.Settings.NaviOptions), true, false);
                }
            }
        }


        /// <summary>
        /// Resets the selection, items and status text; in Map mode it also collapses the list.
        /// </summary>
        private void ClearResultList()
        {
            this.lstHits.SelectedItem = null;
            this.lstHits.ItemsSource = null;

            this.lblMessage.Text = "";
            if (_mode == eSearchMode.Map)
            {
                this.lstHits.HeightRequest = 0;       //  this has null height at first call of map/searchpage
            }
        }


        /// <summary>
        /// Each mode either fills MultiSearch s with jobs and a sort order for the shared block at
        /// the end, or returns early with a hint in lblMessage. Database mode and a typed
        /// coordinate in Map mode leave s null and skip that block.
        /// </summary>
        async void Search()
        {
            MultiSearch s = null;
            eSortResult sort = eSortResult.None;


            if (_mode == eSearchMode.Address)
            {
                var where = eSearchWhere.Nominatim;
                if (String.IsNullOrWhiteSpace(_searchText))
                {
                    lblMessage.Text = AppResources.FindSpecFilter;
                    return;
                }

                s = new MultiSearch(50);
                // World (0) runs a plain text search sorted by name, as there is no centre to
                // measure distances from.
                if (App.Settings.FindRegionFilter == 0)
                {
                    sort = eSortResult.Name;
                    s.AddSearch(where, _searchText);
                }
                else if ((int)App.Settings.FindRegionFilter == 1)
                {
                    // Cursor (1) needs a valid cursor position; otherwise the user is asked to set
                    // one and nothing is searched.
                    if (App.Settings.CursorLocation.IsOk)
                    {
                        sort = eSortResult.Dist;
                        s.AddRadiusSearch(where, _searchText, App.Settings.CursorLocation, App.Settings.FindRadiusMeter, null, null);
                    }
                    else
                    {
                        lblMessage.Text = AppResources.MessageSetCursor;
                        return;
                    }

                }
                else if ((int)App.Settings.FindRegionFilter == 2)
                {
                    if (App.GpsListener.MyLocation.IsOk)
                    {
                        sort = eSortResult.Dist;
                        s.AddRadiusSearch(where, _searchText, App.GpsListener.MyLocation.Location, App.Settings.FindRadiusMeter, null, null);
                    }
                    else
                    {
                        lblMessage.Text = AppResources.TextNoGpsPosition;
                        return;
                    }
                }
            }
            else if (_mode == eSearchMode.Map)
            {
                var curArea = Maps.MapPage.CurrentVisibleMapDetail;

                var sText = _searchText;
                if (String.IsNullOrEmpty(sText))
                {
                    lblMessage.Text = AppResources.FindAddressHint1;
                    return;
                }

                Coordinate h = null;
                // Text that parses as a coordinate just moves the cursor there; s stays null, so
                // no search runs and the list is left as it was.
                if (Coordinatesystems.TryParse(sText, out h))
                {
                    Maps.MapPage.SetCursorAndCenter(h);
                }
                else
                {
                    sort = eSortResult.Dist;
                    // The status suffix names the location only when the GPS position lies within
                    // the 0.0001 tolerance of the visible map centre; otherwise it names the map
                    // centre.
                    if (App.GpsListener.MyLocation.IsOk && Coordinate.IsCoordinatesClose(App.GpsListener.MyLocation.Location, curArea.Center, 0.0001))
                    {
                        _resultSuffix = " " + AppResources.FindAreaLocation;
                    }
                    else
                    {
                        _resultSuffix = " " + AppResources.AroundMapCenter;
                    }
                    // Maps are left out so the visible-map search never returns stored maps.
                    var hits = eSearchInWhichDbs.Waypoints | eSearchInWhichDbs.Routes | eSearchInWhichDbs.Tracks;

                    s = new MultiSearch(10);
                    // The cast applies to the summed width and height before doubling: a 3000 m by
                    // 2000 m view gives a radius of 10000 m.
                    var rad = (int)(curArea.WidthInMeter + curArea.HeightInMeter) * 2;

                    bool hasVectormapLoaded;
                    // Each loaded map that is not hidden and has a vector map gets three searches,
                    // over ways, names and info fields.
                    foreach (MapEx vmc in Maps.MapPage.GetLoadedMarks(LanraVia.Db.EnumsConsts.eDatatypes.Map, out hasVectormapLoaded))
                    {
                        if (!vmc.Hidden)
                        {
                            if (vmc.VectorMap != null)
                            {
                                s.AddVectormapSearch(vmc.VectorMap, sText, curArea.Center, rad, null, eSearchDbFieldsFlags.Ways);
                                s.AddVectormapSearch(vmc.VectorMap, sText, curArea.Center, rad, null, eSearchDbFieldsFlags.Name);
                                s.AddVectormapSearch(vmc.VectorMap, sText, curArea.Center, rad, null, eSearchDbFieldsFlags.Info);
                            }
                        }
                    }

                    // The databases and Nominatim are queried around the same centre as the vector
                    // maps; MultiSearch is built with 10 here, not the 50 used by the other modes.
                    s.AddDatabaseSearch(App.AllMyData.AllDBs.ToList(), sText, "", curArea.Center, hits, App.Settings.SearchDbFlags, null, 0);
                    s.AddRadiusSearch(eSearchWhere.Nominatim, sText, curArea.Center, rad, null, null);
                }
            }
            else if (_mode == eSearchMode.Database)
            {
                // Filters (all, destinations, rated, kinds of marks, vector maps), region and sort
                // are SearchTools' (002); its result is shown like the others below.
                ShowMessage(_mess[0], LanraVia.eReportStatus.Started);
                // Without a valid GPS position, a default Coordinate is passed in its place.
                _results = await SearchTools.SeachDatabasesLocal(_searchText, App.Settings.FindRegionFilter, App.Settings.FindRadiusMeter, App.Settings.CursorLocation, App.GpsListener.MyLocation.IsOk ? App.GpsListener.MyLocation.Location : new Coordinate(), App.Settings.SearchDbFlags, App.Settings.FindDbFilter, App.AllMyData);
                // This mode does not use s, so the list is filled and the status finished here
                // rather than in the shared block.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => this.lstHits.ItemsSource = _results.Marks);
                ShowMessage(_results.Status, LanraVia.eReportStatus.Finished);
            }
            else if (_mode == eSearchMode.Online)
            {
                s = new MultiSearch(50);
                sort = eSortResult.Dist;
                // App.Settings.FindEasyroutesAbos is passed only when the portal is easyROUTES;
                // other portals get null.
                string abo = (_searchWhere == eSearchWhere.easyROUTES) ? App.Settings.FindEasyroutesAbos : null;
                // A stored 0 falls into this branch too: a world filter left over from Address
                // mode searches around the cursor here.
                if ((int)App.Settings.FindRegionFilter <= 1)
                {
                    if (App.Settings.CursorLocation.IsOk)
                    {
                        s.AddRadiusSearch(_searchWhere, _searchText, App.Settings.CursorLocation, App.Settings.FindRadiusMeter, _categorie, abo);
                    }
                    else
                    {
                        lblMessage.Text = AppResources.MessageSetCursor;
                        return;
                    }
                }
                else if ((int)App.Settings.FindRegionFilter == 2)
                {
                    if (App.GpsListener.MyLocation.IsOk)
                    {
                        s.AddRadiusSearch(_searchWhere, _searchText, App.GpsListener.MyLocation.Location, App.Settings.FindRadiusMeter, _categorie, abo);
                    }
                    else
                    {
                        lblMessage.Text = AppResources.TextNoGpsPosition;
                        return;
                    }
                }
            }

            if (s != null)
            {
                // Old hits are cleared and the busy state is shown before the jobs are awaited.
                this.lstHits.ItemsSource = null;
                ShowMessage(_mess[0], LanraVia.eReportStatus.Started);

                // Only non-empty texts are stored as SearchLast.
                if (!String.IsNullOrEmpty(_searchText))
                {
                    App.Settings.SearchLast = _searchText;
                }

                _results = await s.AsyncSearchAllJobs();

                // Sorted in place before the list receives it; None keeps the order returned by
                // AsyncSearchAllJobs.
                if (sort == eSortResult.Dist)
                {
                    _results.Marks.Sort(new SortDist());
                }
                else if (sort == eSortResult.LastUsed)
                {
                    _results.Marks.Sort(new SortLastUsed());
                }
                else if (sort == eSortResult.Rating)
                {
                    _results.Marks.Sort(new SortRating());
                }
                else if (sort == eSortResult.Name)
                {
                    _results.Marks.Sort(new SortName());
                }

                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => 
                {
                    this.lstHits.ItemsSource = _results.Marks;

                    if (_mode == eSearchMode.Map)
                    {
                        // Map mode gives the list 45 per hit, so 4 hits give 180, and collapses it
                        // to 0 when there are no results.
                        this.lstHits.HeightRequest = (_results.HasResult ? _results.Marks.Count * 45 : 0);      //  set it on the ui-thread
                    }
                });

                // On error the suffix is dropped, so only the status text is shown.
                if (!_results.NoError)
                {
                    _resultSuffix = "";
                }
                ShowMessage(_results.Status + _resultSuffix, LanraVia.eReportStatus.Finished);
            }
        }


        /// <summary>
        /// Posts its work to the UI thread, so search callbacks can call it. Started shows the
        /// spinner, disables the find button and appends "..."; any other status undoes that. It
        /// always returns true.
        /// </summary>
        bool ShowMessage(string message, LanraVia.eReportStatus status, int percent = 0)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (status == LanraVia.eReportStatus.Started)
                {
                    _busyIndicator.IsRunning = true;
                    btnFind.IsEnabled = false;
                    message += "...";
                }
                else
                {
                    _busyIndicator.IsRunning = false;
                    btnFind.IsEnabled = true;
                }
                lblMessage.Text = message;
            });

            return true;
        }


        public void Help()
        {
        }


        #region ITabbedPageControl
        public LanraVia.Db.IMarkEx Markex { get; set; }
        /// <summary>
        /// Nothing to store; always reports success.
        /// </summary>
        public bool Save()
        {
            return true;
        }

        bool Dirty { get; set; }


        public void Show()
        {
        }
        /// <summary>
        /// Reports every command as not handled.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }
        #endregion

        /// <summary>
        /// Ascending by distance; when either hit has no Vector, the pair counts as equal.
        /// </summary>
        class SortDist : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                if (x.Vector != null && y.Vector != null)
                {
                    return x.Vector.Distance.CompareTo(y.Vector.Distance);
                }
                else
                {
                    return 0;
                }
            }
        }

        class SortLastUsed : Comparer<IMarkEx>
        {
            /// <summary>
            /// The parameters are swapped (y, x), so the most recently modified mark comes first.
            /// </summary>
            public override int Compare(IMarkEx y, IMarkEx x)
            {
                return x.Mark.Modified.CompareTo(y.Mark.Modified);
            }
        }

        class SortRating : Comparer<IMarkEx>
        {
            /// <summary>
            /// The same swap puts the highest rating first.
            /// </summary>
            public override int Compare(IMarkEx y, IMarkEx x)
            {
                return x.Mark.Rating.CompareTo(y.Mark.Rating);
            }
        }

        class SortName : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // Ascending by name using string.CompareTo, which compares by the current culture.
                return x.Mark.Name.CompareTo(y.Mark.Name);
            }
        }



    }
}
