/*
 * Provides the search panel: a search bar, filter and sort buttons, a progress indicator and a
 * result list. Typing or pressing search calls Search, which has PrepareParameter fill the shared
 * SearchParameter from the text, the _what/_where/_filter selection and the app settings, then
 * starts a Worker. Each run takes a new id, so only the latest run's results reach the list.
 * Worker_OnSearchFinished sorts results by distance when the sort setting asks for it and shows
 * them on the main thread. The filter menu, RefreshForAddPoints and data-change notifications
 * change the selection and call Refresh, which clears the list and forces a search even when the
 * text is unchanged.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Portal;
using LanraVia.Search;
using BraroTec.Find;
using BraroTec.Helper;
using BraroTec.Maps;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using static LanraVia.Db.EnumsConsts;
using static LanraVia.Db.Ratings;
using static LanraVia.Db.Sorting;
using static BraroTec.Maps.MapPage;

namespace BraroTec.Tasks
{
    // must be view, so TaskSlider.ShowContentViews can take it

    public class SearchTaskControl : Frame
    {
        SearchBar txtSearch;
        ActivityIndicatorEx _busyIndicator;
        ResultsListView lstHits;
        SearchResults _results;
        SearchParameter parameter;
        Button optionFilter;
        /// <summary>
        /// Makes the next PrepareParameter skip its unchanged-query check; set by Refresh and the
        /// active-database toggle, cleared once used.
        /// </summary>
        bool _force;
        /// <summary>
        /// Counts started searches; the finish callback compares against it so results of earlier
        /// searches are dropped.
        /// </summary>
        int _searchId;
        LanraVia.Search.SearchParameter.eWhat _what = SearchParameter.eWhat.All;
        LanraVia.Search.SearchParameter.eWhere _where = SearchParameter.eWhere.All;
        /// <summary>
        /// Default filter, restored each time a filter menu entry is picked.
        /// </summary>
        LanraVia.Search.SearchParameter.eFilter _filter = SearchParameter.eFilter.NotNearTours | SearchParameter.eFilter.NotFav ;

        /// <summary>
        /// The optional extra buttons are appended after the sort button in the top row.
        /// </summary>
        public SearchTaskControl( Button extrabutton = null, Button extrabutton2 = null)
        {
            HasShadow = false;
            Padding = new Thickness(0);

            // Only What is set here; PrepareParameter compares TextToSearch and What against the
            // current input to skip repeated searches.
            parameter = new SearchParameter { What = _what };

            _busyIndicator = new ActivityIndicatorEx(true, true);

            txtSearch = new SearchBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 100,
                Text = "",
                Keyboard = Keyboard.Plain,
                Style = Styles.QvmTextNormalStyle,
            };

            // Every keystroke starts a search; PrepareParameter drops those whose text and type
            // are unchanged.
            txtSearch.TextChanged += async (s, e) => await  Search();
            iOSSpecific.SearchBar.SetSearchBarStyle(txtSearch.On<iOS>(), iOSSpecific.UISearchBarStyle.Minimal);
            // Asks the task slider for 40 on Android and 80 elsewhere while the bar has focus, and
            // RestoreSize is called when it loses focus.
            txtSearch.Focused += (s, e) => MapPage.TaskSlider.MakeSureSize(Device.RuntimePlatform == "Android" ? 40 : 80);
            txtSearch.Unfocused += (s, e) => MapPage.TaskSlider.RestoreSize();
            txtSearch.SearchButtonPressed += async (s,e) => await Refresh();

            SearchHint();

            optionFilter = new Button { ImageSource = HelperXF.ImageSourceFromResource("filter") };
            StandardLayouts.ProperSize(optionFilter, 40, 40);
            optionFilter.Clicked +=  async (s, e) =>
            {
                // Each entry gets a checkmark prefix when it matches the current selection. The
                // returned choice is compared against these exact strings, so the prefixed text is
                // what gets matched.
                string searchall = (_where == SearchParameter.eWhere.All ? checkmark + " " : "") + "Alles suchen";
                string searchalloffline = (_where == SearchParameter.eWhere.Databases  ? checkmark + " " : "") + "Nur Offline suchen";
                string searchtours = (_what == SearchParameter.eWhat.Tours ? checkmark + " " : "") + "BRATETO Touren";
                string searchwps = (_what == SearchParameter.eWhat.Waypoints ? checkmark + " " : "") + AppResources.TextDbWps;
                string searchroutes = (_what == SearchParameter.eWhat.Routes ? checkmark + " " : "") + AppResources.TextDbRoutes;
                string searchtracks = (_what == SearchParameter.eWhat.Tracks ? checkmark + " " : "") + AppResources.TextDbTracks;
                string searchmaps = (_what == SearchParameter.eWhat.Maps ? checkmark + " " : "") + AppResources.TextDbMaps;
                string onlyactivedb = (App.Settings.SearchOnlyActiveDb ? checkmark + " " : "") + "Nur in " + App.AllMyData.ActiveDb.Name;

                var choices = new List<string> { searchall, searchalloffline, searchtours, searchwps, searchroutes, searchtracks, searchmaps, onlyactivedb };
                // On IsERX the maps and active-database entries are removed; elsewhere the tours
                // entry is removed.
                if (PlatformDependant.IsERX)
                {
                    choices.Remove(searchmaps);
                    choices.Remove(onlyactivedb);
                }
                else
                    choices.Remove(searchtours);

               var choice =await HelperXF.CurrentPage.DisplayActionSheet(AppResources.TextSearch + " " + _what.ToString(), AppResources.DialogCancel, null, choices.ToArray());

                App.HelperOS.IsConnectedInternet (false);

                if (!string.IsNullOrEmpty(choice) && choice != AppResources.DialogCancel)
                {
                    // Every accepted choice resets the filter and clears _where first. Picking a
                    // single type such as routes therefore leaves _where at 0, and
                    // PrepareParameter's setting-based database scope alone decides where to
                    // search.
                    _filter = SearchParameter.eFilter.NotNearTours | SearchParameter.eFilter.NotFav ;
                    _where = 0;
                    if (choice == searchall)
                    {
                        _what = SearchParameter.eWhat.All;
                        _where = SearchParameter.eWhere.All;
                    }
                    else if ( choice == searchalloffline   )
                    {
                        _what = SearchParameter.eWhat.All;
                        _where = SearchParameter.eWhere.Databases;
                    }
                    else if (choice == onlyactivedb)
                    {
                        // Toggles the setting without touching _what or _where and then falls
                        // through to the refresh below.
                        App.Settings.SearchOnlyActiveDb = !App.Settings.SearchOnlyActiveDb;
                        _force = true;  // reload                   
                        // no return statement, have to search
                    }
                    else if (choice == searchtours )
                    {
                        _what = SearchParameter.eWhat.Tours;
                        _where = SearchParameter.eWhere.Online;
                        // restart online
                    }
                    else if (choice == searchwps)
                        _what = SearchParameter.eWhat.Waypoints; 
                    else if (choice == searchroutes)
                        _what = SearchParameter.eWhat.Routes;
                    else if (choice == searchtracks)
                        _what = SearchParameter.eWhat.Tracks;
                    else if (choice == searchmaps)
                        _what = SearchParameter.eWhat.Maps;
                    else if (choice == StandardLayouts.MENUSEPARATOR)
                        return;
                    else
                        _what = SearchParameter.eWhat.Online | SearchParameter.eWhat.Routes | SearchParameter.eWhat.Waypoints;
                    SearchHint();
                    _busyIndicator.ReportProgress("", eReportStatus.Normal, 0);
                    await Refresh();
                }
            };


            var optionSort = new Button { ImageSource = HelperXF.ImageSourceFromResource("sort") };
            StandardLayouts.ProperSize(optionSort, 40, 40);
            // The four labels come from ModeLabel with the current mode; the chosen label is
            // parsed back into a Mode, stored in the settings and followed by a refresh. An
            // unparsable choice changes nothing.
            optionSort.Clicked += async (s, e) =>
            {
                List<string> choices = new List<string>();
                var current = App.Settings.TableOrderBy;
                choices.Add(ModeLabel(Mode.DistanceToMe, current));
                choices.Add(ModeLabel(Mode.DistanceToMapCenter, current));
                choices.Add(ModeLabel(Mode.NameAZ, current));
                choices.Add(ModeLabel(Mode.Rating, current));
                var choice =  await HelperXF.CurrentPage.DisplayActionSheet(AppResources.Sort, AppResources.DialogCancel, null, choices.ToArray());
                App.HelperOS.IsConnectedInternet(false);
                if (!string.IsNullOrEmpty(choice) && choice != AppResources.DialogCancel)
                    if (TryParse(choice, out Mode nsortmode))
                    {
                        App.Settings.TableOrderBy = nsortmode;
                        _busyIndicator.ReportProgress("", eReportStatus.Normal, 0);
                       await Refresh();
                    }
            };


            // Tapping a hit loads its mark, and the list reports progress through the panel's busy
            // indicator.
            lstHits = new ResultsListView { LoadMarkOnTap = true, Progress = _busyIndicator.ReportProgress };
            StackLayout Page2Content = StandardLayouts.StackLayoutRow(txtSearch, optionFilter, optionSort) ;
            if (extrabutton != null)
                Page2Content.Children.Add(extrabutton);
            if (extrabutton2 != null)
                Page2Content.Children.Add(extrabutton2);

            StackLayout Page2 = StandardLayouts.StackLayoutColumn( Page2Content, _busyIndicator, lstHits);           
            Content = Page2;

            DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;

        }

        /// <summary>
        /// Clearing Data empties the list at once, and _force makes Search run even when the text
        /// and type are unchanged.
        /// </summary>
        public async Task Refresh()
        {
            lstHits.Data = null;
            _force = true;
            await Search();
        }

        /// <summary>
        /// A request for All only applies when the current selection is neither All nor Waypoints.
        /// From Routes it switches to All and refreshes, but from Waypoints nothing changes. Any
        /// other type always replaces the selection and refreshes.
        /// </summary>
        public async Task RefreshForAddPoints(SearchParameter.eWhat what, SearchParameter.eWhere where)
        {
            if (what == SearchParameter.eWhat.All )
            {
                if (_what != SearchParameter.eWhat.All && _what != SearchParameter.eWhat.Waypoints )
                {
                    _what = what;
                    _where = where;
                    SearchHint();
                    await Refresh();
                }
            }
            else
            {
                _what = what;
                _where = where;
                SearchHint();
                await Refresh(); ;
            }
        }

        private void SearchHint()
        {
            // Shows the tours label when _where equals Online, otherwise the enum name of _what.
            txtSearch.Placeholder = string.Format(AppResources.TextSearch + " {0}", _where == SearchParameter.eWhere.Online ? "BRATETO Touren" : _what.ToString());
        }

        /// <summary>
        /// Refreshes only for additions and updates, and only when the changed datatype equals the
        /// single type selected. A combined selection or All never matches these equality checks.
        /// </summary>
        private async void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
        {
            if (whatchanged != WhatsChanging.Added && whatchanged != WhatsChanging.Updated)
                return;
            if (selection.Datatype == eDatatypes.Waypoint && _what == SearchParameter.eWhat.Waypoints ||
                selection.Datatype == eDatatypes.Route && _what == SearchParameter.eWhat.Routes ||
                selection.Datatype == eDatatypes.Track && _what == SearchParameter.eWhat.Tracks ||
                selection.Datatype == eDatatypes.Poi && _what == SearchParameter.eWhat.Pois ||
                selection.Datatype == eDatatypes.Map  && _what == SearchParameter.eWhat.Maps )
            {
                await Refresh();
            }
        }

        /// <summary>
        /// Stores the chosen mode and gives it to the list. Existing results are re-sorted only for
        /// the two distance modes, and for DistanceToMe only with a valid GPS fix; otherwise the
        /// current order stays.
        /// </summary>
        void SortList(string newsort)
        {
            if (TryParse(newsort, out Mode newsortmode))
            {
                App.Settings.TableOrderBy = newsortmode;
                lstHits.SortMode = newsortmode;
                if (_results != null && _results.HasResult)
                {
                    if (App.Settings.TableOrderBy == Mode.DistanceToMe )
                    {
                        if (App.GpsListener.MyLocation.IsOk)
                        {
                            _results.SortDistance(App.GpsListener.MyLocation.Location);
                            lstHits.Data = _results.Marks;
                        }
                    }
                    else if ( App.Settings.TableOrderBy == Mode.DistanceToMapCenter)
                    {
                        _results.SortDistance(MapPage.CurrentVisibleMapDetail.Center);
                        lstHits.Data = _results.Marks;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false to skip the search. It skips on null text, and on text and type equal to
        /// the last run unless forced.
        /// </summary>
        private bool PrepareParameter()
        {
            _busyIndicator.ReportProgress("", eReportStatus.Normal , 0);

            if (txtSearch.Text == null )
                return false;

            string tosearch = txtSearch.Text == null ? "" : txtSearch.Text.Trim();
            if (!_force && parameter.TextToSearch == tosearch && parameter.What == _what)
                return false;
            // Cleared before the length check, so a forced refresh with too short an online query
            // still uses up the force.
            _force = false;

            // Online searches need at least three characters; for example "ab" clears the list and
            // searches nothing.
            if (_what.HasFlag(SearchParameter.eWhat.Online) && tosearch.Length < 3)
            {
                lstHits.Data = null;
                return false;
            }
          
            // Stripped after the duplicate and length checks, so those checks see the unstripped
            // text.
            tosearch = tosearch.Replace("CLLocationCoordinate2D", "");

            // Combines the setting-based database scope with _where. For example, Online with
            // SearchOnlyActiveDb off gives Databases | Online.
            var where = App.Settings.SearchOnlyActiveDb ? SearchParameter.eWhere.DbCurrent : SearchParameter.eWhere.Databases;
            parameter.Where = where | _where;
            parameter.Filter = _filter ;
            parameter.What = _what;
            parameter.TextToSearch = tosearch;
          
            // Favourites add the favourites filter. Online searches centre on the map or the
            // user's location according to the sort mode. The radius is the larger of 100000 m and
            // the visible map width: a 30 km wide view gives 100000, a 250 km view gives 250000.
            // Other sort modes send radius 0 and the base filter.
            if (_where.HasFlag(SearchParameter.eWhere.Favorites))
                parameter.Filter =  _filter | SearchParameter.eFilter.Favorites ;
            else if (_where.HasFlag(SearchParameter.eWhere.Online))
            {
                if (App.Settings.TableOrderBy == Mode.DistanceToMapCenter)
                {
                    parameter.Center = MapPage.CurrentVisibleMapDetail.Center;
                    parameter.RadiusMeter = (int)System.Math.Max(100000, MapPage.CurrentVisibleMapDetail.WidthInMeter);
                    parameter.Filter = _filter | SearchParameter.eFilter.Favorites ; // in Umgebung; auch die schon mal angesehenen

                }
                else if (App.Settings.TableOrderBy == Mode.DistanceToMe)
                {
                    parameter.Center = App.GpsListener.MyLocation.Location;
                    parameter.RadiusMeter = (int)System.Math.Max(100000, MapPage.CurrentVisibleMapDetail.WidthInMeter);
                    parameter.Filter = _filter | SearchParameter.eFilter.Favorites;
                }
                else
                {
                    parameter.RadiusMeter = 0;
                    parameter.Filter = _filter;
                }
            }
            // The tour portal user is sent only when tours are requested.
            parameter.PortalUser = (parameter.What.HasFlag(SearchParameter.eWhat.Tours)) ? BraroTec.License.AccountManager.OemConfig.GetTourenPortalUser : string.Empty;
            return true;
        }

        /// <summary>
        /// Searches the active database alone or every database, per the setting.
        /// </summary>
        private async Task Search()
        {
            if (!PrepareParameter())
                return;

            // Captured before the run; a later search increments _searchId, so this run's results
            // are discarded if it is no longer the latest.
            int searchid = ++_searchId;
            bool HidePopups = true;
            List<ViewModel> alldbs = App.Settings.SearchOnlyActiveDb ? new List<ViewModel>() { App.AllMyData.ActiveDb } :  App.AllMyData.AllDBs.ToList() ;
            LanraVia.Search.Worker worker = new LanraVia.Search.Worker(MapPage.MapControl , _busyIndicator, alldbs, App.AllMyData.ActiveDb,0,
                App.Settings.SearchOnlyActiveDb? App.AllMyData.ActiveDb.Name :"",
                "", 
                parameter.Center,   
                HidePopups );
            worker.OnSearchFinished += (s, r) => { if (searchid == _searchId) Worker_OnSearchFinished(s, r); };
            await worker.Run(parameter);
        }

        private void Worker_OnSearchFinished(object sender, SearchResults results)
        {
            // Runs on the main thread because it updates the list. Null or empty results leave the
            // previous hits shown.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (results != null && results.HasResult)
                {
                    _results = results;
                    // With DistanceToMe but no GPS fix neither branch sorts, and the results keep
                    // the worker's order.
                    if (App.Settings.TableOrderBy == Mode.DistanceToMe  && App.GpsListener.MyLocation.IsOk)
                    {
                        _results.SortDistance(App.GpsListener.MyLocation.Location);
                    }
                    else if ( App.Settings.TableOrderBy == Mode.DistanceToMapCenter)
                    {
                        _results.SortDistance(MapPage.CurrentVisibleMapDetail.Center);
                    }

                    // Other modes are left to the list's own SortMode.
                    lstHits.SortMode = App.Settings.TableOrderBy;
                    lstHits.Data = _results?.Marks;
                }
            });

        }

    }
}
