/*
 * Runs the route-planning tab. With no route in planning it shows buttons to start a route or
 * round trip, or to search existing routes; while a route is in planning it shows that route's
 * properties with OK and undo buttons. The route lives in _routex and is exposed as
 * RouteInPlanning. CreateNewRoute and EditRoute set it and tint the tab button, and Reset clears
 * it and brings the start buttons back. Points come in through AddToRoute, which goes through
 * NewRouteWith to create a route first when none exists.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Search;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using static LanraVia.Db.EnumsConsts;
using static LanraVia.Db.Sorting;

namespace BraroTec.Tasks
{
    class RoutePlanningTask : PropertiesTaskTabs
    {
        Helper.ActivityIndicatorEx _busy;
        List<View> _editButtons;
        RouteEx _routex;
        View _routeList;
        View _routeplanningButtons;
        SearchTaskControl _searchControl;
        /// <summary>
        /// Set only by CreateNewRoute and cleared by Reset, so an undo with no history deletes an
        /// empty route only if it was created here, not one opened through EditRoute.
        /// </summary>
        bool _isNewRoute;

        public RoutePlanningTask(SearchTaskControl searchcontrol) : base(AppResources.TextPlanning, "route")
        {
            // Shared by the OK and undo buttons. "ok" ends planning. "undo" reverts the last
            // change and redraws when there is history. With no history, it deletes a new route
            // that still has no waypoints, and otherwise just ends planning.
            async void callback(string s)
            {
                if (s == "ok")
                    Reset(_routex);
                else if (s == "undo")
                    if (_routex.Undo.CanUndo)
                    { 
                        _routex.UndoLast();
                        await Maps.MapPage.UpdateRoute(_routex, null);
                    }
                    else if (_routex.RWPs.Count == 0 && _isNewRoute ) // delete empty new route
                        await Commands.DeleteMark(_routex);
                    else
                        Reset(_routex);
            };

            _busy = new Helper.ActivityIndicatorEx(false, true);
            var butnewr = new Helper.LabelButtonEx { ImageSource = HelperXF.ImageSourceFromResource("route_add"), Text = AppResources.TextNewRoute, HorizontalOptions = LayoutOptions.Start };
            butnewr.Clicked += async (s, e) => await ShowMenu(AppResources.TextNewRoute, false);

            var butroundtrip = new Helper.LabelButtonEx { ImageSource = HelperXF.ImageSourceFromResource("roundtrip"), Text = AppResources.TextNewRoundtrip, HorizontalOptions = LayoutOptions.Start };
            butroundtrip.Clicked += async (s, e) => await ShowMenu(AppResources.TextNewRoundtrip, true);

            var butsearchr = new Helper.LabelButtonEx { ImageSource = HelperXF.ImageSourceFromResource("route"), Text = string.Format(AppResources.TextDbMy, AppResources.TextDbRoutes), HorizontalOptions = LayoutOptions.Start };
            butsearchr.Clicked += async (s, e) => await Maps.MapPage.TaskSlider.ShowSearchPoints(SearchParameter.eWhat.Routes, SearchParameter.eWhere.DbCurrent);

            // Added to the start buttons only when PlatformDependant.IsERX holds (see below).
            var butonline = new Helper.LabelButtonEx { ImageSource = HelperXF.ImageSourceFromResource("download"), Text = "BRATETO Touren", HorizontalOptions = LayoutOptions.Start };
            butonline.Clicked += async (s, e) => await Maps.MapPage.TaskSlider.ShowSearchPoints(SearchParameter.eWhat.Tours, SearchParameter.eWhere.easyROUTES);

            var butok = new Button { ImageSource = HelperXF.ImageSourceFromResource("ok") };
            Helper.StandardLayouts.ProperSize(butok, 40, 40);
            butok.Clicked += (s, e) => callback("ok");

            var butundo = new Button { ImageSource = HelperXF.ImageSourceFromResource("undo") };
            Helper.StandardLayouts.ProperSize(butundo, 40, 40);
            butundo.Clicked += (s, e) => callback("undo");
            // Lets planning end when the planned route is changed, deleted or hidden somewhere
            // else.
            DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;

            // Passed to the properties view while planning; TabWasActivated disables both when the
            // license check fails.
            _editButtons = new List<View> { butok, butundo };
            _routeplanningButtons = Helper.StandardLayouts.StackLayoutColumn(butnewr, butroundtrip, butsearchr);
            if (PlatformDependant.IsERX)
                (_routeplanningButtons as StackLayout).Children.Add(butonline);

            ShowRoutePlanningStart(_routeplanningButtons);
        }

        /// <summary>
        /// Does nothing when no route is in planning. A null argument ends planning for whatever
        /// route is planned, and a route argument ends it only if it is the planned one, so calls
        /// for other routes are ignored.
        /// </summary>
        public async void Reset(RouteEx route)
        {
            if (RouteInPlanning == null) return;
            if (route == null || route == RouteInPlanning )
            {
                // Restores the colour saved before the tab button was tinted.
                Button.BackgroundColor = _backColor;
                _routex = null;
                _isNewRoute = false;
                ShowRoutePlanningStart(_routeplanningButtons);
            }
        }

        /// <summary>
        /// Ends planning when the change event's selection contains the planned route and the
        /// change is an update or deletion. It also ends planning for any change while that route's
        /// mark is hidden.
        /// </summary>
        private void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
        {
            if (_routex == null) return;
            if (whatchanged == WhatsChanging.Updated || whatchanged == WhatsChanging.Deleted || !_routex.Mark.Visible)
                if (selection.Contains(_routex))
                    Reset(null);
        }

        /// <summary>
        /// Handles both start buttons. With nothing planned, it prompts for a name prefilled with
        /// the next free one, and an empty or cancelled prompt creates nothing. With a route in
        /// planning, it asks whether editing is done and resets on yes.
        /// </summary>
        async Task ShowMenu(string title, bool roundtrip)
        {
            if (RouteInPlanning == null)
            {
                var initialname = await NewRouteName(roundtrip);
                var s = await HelperXF.CurrentPage.DisplayPromptAsync( title, AppResources.Name + " " + title, AppResources.DialogOk, AppResources.DialogCancel, null, 100, Keyboard.Text, initialname);
                if (!string.IsNullOrEmpty(s))
                    await CreateNewRoute(s,roundtrip);  
            }
            else
            {
                if (await HelperXF.AskYeyNo("Are you done editing this route ?\n\n" + _routex.Mark.Name,AppResources.TextPlanning))
                    Reset(_routex);
            }
        }

        /// <summary>
        /// Starts as a default Button's background and is overwritten in CreateNewRoute with the
        /// tab button's current colour, so Reset can put it back.
        /// </summary>
        static Xamarin.Forms.Color _backColor = new Xamarin.Forms.Button().BackgroundColor;
        /// <summary>
        /// Colour that marks the tab button while a route is in planning.
        /// </summary>
        internal static Xamarin.Forms.Color ButtonBackColor = Xamarin.Forms.Color.LightGreen;

        public override async void TabWasActivated()
        {
            // Checked on every activation; when planning is not allowed, the OK and undo buttons
            // are disabled.
            if (!await License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.PlanningRts, true))
                _editButtons.ForEach(b => b.IsEnabled = false );
        }

        public  RouteEx RouteInPlanning => _routex;

        public async Task AddToRoute(IMarkEx markex)
        {
            // Only point marks can be route points; anything else is ignored.
            if (!(markex.Mark is IMarkPoint)) return;

            if ( RouteInPlanning == null)
            {
                // NewRouteWith calls AddToRoute itself once the route exists, so this path returns
                // here with the point already added and ends.
                await NewRouteWith(markex, false);
                return;
            }

            // A round trip has its waypoints cleared first, so it holds only the point being
            // added.
            if (RouteInPlanning.Roundtrip)
                RouteInPlanning.RWPs.Clear();

            RouteInPlanning.AddPoint(markex.Mark as IMarkPoint, int.MaxValue);
            // Flags the route for recalculation before the map redraws it, with progress shown
            // through _busy.
            RouteInPlanning.NeedRecalc = true;
            await Maps.MapPage.UpdateRoute(RouteInPlanning, _busy.ReportProgress);
        }

        public async Task NewRouteWith(IMarkEx markex, bool roundtrip)
        {
            // Non-point marks are rejected before any route is created, so no empty route is saved
            // for them.
            if (!(markex?.Mark is IMarkPoint mp)) return;
            await CreateNewRoute(null, roundtrip);
            // RouteInPlanning is now set, so AddToRoute appends the point instead of creating
            // another route.
            await AddToRoute(markex);
        }

        public void EditRoute(IMarkEx markex)
        {
            // The cast throws if the mark is not a RouteEx. A hidden route is shown on the map
            // before its properties open.
            _routex = (RouteEx)markex;
            Button.BackgroundColor = ButtonBackColor;
            if (!_routex.Mark.Visible)
                Maps.MapPage.ShowMark(_routex, true);
            ShowPropertiesRoutePlanning(_routex, _routeList, _editButtons);
        }

        /// <summary>
        /// Builds a visible Route in the active database's category for new routes. It names the
        /// route from the argument or the next free name, applies the default route style and wraps
        /// it in a RouteEx. It then sets round-trip mode and a routing profile from the app's
        /// navigation settings, saves, tints the tab button and opens the properties view.
        /// </summary>
        async Task CreateNewRoute(string name = null, bool roundtrip = false)
        {
            var newrt = new Route
            {
                Visible = true,
                IdCat = App.AllMyData.ActiveDb.NewItemCategorieId(eDatatypes.Route ),
            };

            _isNewRoute = true;
            newrt.Name = name ?? await NewRouteName(roundtrip);
            LanraVia.Db.Style.DefaultStyles.ApplyDefaultStyle(LanraVia.Db.Style.DefaultStyles.StyleTypes.RouteStyle, newrt);
            _routex = new RouteEx(newrt,App.AllMyData.ActiveDb);

            _routex.Roundtrip = roundtrip;
            _routex.Profile = new LanraVia.Navi.Profiles.Profile((LanraVia.Navi.Profiles.OptionFlags)App.Settings.NaviOptions, App.Settings.RoutingFileLocal) { MoreOptions = (LanraVia.Navi.Profiles.MoreOptionFlags)App.Settings.NaviMoreOptions };
            await _routex.Save(false);

            _backColor = Button.BackgroundColor;
            Button.BackgroundColor = ButtonBackColor;
            
            ShowPropertiesRoutePlanning(_routex, _routeList, _editButtons);
        }

        /// <summary>
        /// Tries the base name, then "base 1", "base 2" and so on up to 999, against the names of
        /// every route in the active database. For example, if "X" and "X 1" exist, it returns "X
        /// 2". If all 1000 are taken it falls back to the base name plus "-xx".
        /// </summary>
        async Task<string> NewRouteName(bool roundtrip)
        {
            var basename = roundtrip ? AppResources.TextNewRoundtrip : DbHelper.NewRecord (eDatatypes.Route);
            var allrts = await GetAllRoutes();
            for (var n = 0; n < 1000; n++)
            {
                var basename2 = n == 0 ? basename : basename + " " + n.ToString();
                if (allrts.FirstOrDefault(m => m.Mark.Name == basename2) == null)
                    return basename2;             
            }
            return basename + "-xx";
        }

        /// <summary>
        /// Runs a route search over the active database on a background task, clears the busy
        /// indicator afterwards and returns the found marks.
        /// </summary>
        async Task<List<IMarkEx>> GetAllRoutes()
        {
            Worker worker = null;
            await Task.Run(async () =>
            {
                worker = new Worker(Maps.MapPage.MapControl, _busy, new List<LanraVia.Db.ViewModel> { App.AllMyData.ActiveDb }, App.AllMyData.ActiveDb, 0, "", "", null, false);
                var param = new SearchParameter { What = SearchParameter.eWhat.Routes, Where = SearchParameter.eWhere.DbCurrent };
                await worker.Run(param);
                _busy.ReportProgress("", eReportStatus.Normal, 0);
            });
            return worker.Results.Marks;
        }
    
    }
}
