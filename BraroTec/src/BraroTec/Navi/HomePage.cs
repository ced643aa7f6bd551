/*
 * Shows the saved home waypoint and a route to it from the current GPS position. UpdateHome runs
 * each time the page appears and after a confirmed options change. It loads or creates the
 * waypoint named "Home" and checks that both home and the GPS position are valid. It then rebuilds
 * the two-point route and starts a calculation whose callback fills the distance label and enables
 * the go button. Setting home stores the current GPS location in that waypoint and saves it, and
 * going home navigates the calculated route. _wpHome is assigned only by UpdateHome, which
 * OnAppearing calls before the buttons can be used.
 */
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
namespace BraroTec.Navi
{
    public class HomePage : ContentPage
    {
        /// <summary>
        /// Returns one cached page, created on the first call and reused afterwards, so its route
        /// and waypoint state persist between visits.
        /// </summary>
        internal static Page Instance()
        {
            if (_instance == null)
                _instance = new HomePage();
            return _instance;
        }
        private static Page _instance = null;
        public HomePage()
        {
            Title = "Home";
            StackLayout stlMain = new StackLayout { Orientation = StackOrientation.Vertical, Padding = 10, Spacing = 10 };
            var lblform1 = new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.Home1 };
            // The "..." placeholders stay until UpdateHome replaces them when the page appears.
            lblCurrentHome = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = string.Format(AppResources.Home2, "...") };
            btnSetHome = new Button { Text = AppResources.Home3 };
            btnSetHome.Clicked += BtnSetHome_Clicked;
            stlMain.Children.Add(lblform1);
            stlMain.Children.Add(lblCurrentHome);
            stlMain.Children.Add(btnSetHome);
            var lblform2 = new Label { Style = Styles.QvmTextLabelStyle, Text = "\n\n" + AppResources.Home4 };
            lblDistTime = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = string.Format(AppResources.Home5, "...") };
            btnGoHome = new Button { Text = AppResources.Home6 };
            btnGoHome.Clicked += BtnGoHome_Clicked;
            btnOptions = new Button { Text = AppResources.NaviRoutingOptions, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.EndAndExpand };
            btnOptions.Clicked += BtnOptions_Clicked;
            stlMain.Children.Add(lblform2);
            stlMain.Children.Add(lblDistTime);
            stlMain.Children.Add(btnGoHome);
            stlMain.Children.Add(btnOptions);
            Content = new ScrollView() { Content = stlMain };
            // An empty route with the configured navigation profile exists from construction, so
            // the options dialog has a profile to edit before any route is built.
            _routeHome = new RouteEx { Profile = new Profile(App.Settings.NaviOptions), RWPs = new List<RouteWaypoint>() };
        }

        private async void BtnOptions_Clicked(object sender, EventArgs e)
        {
            // Only a confirmed change of options rebuilds the route and recalculates.
            if (await NaviOptions.Choose(_routeHome)) UpdateHome();
        }

        private RouteEx _routeHome;
        private Waypoint _wpHome;
        Button btnSetHome, btnGoHome, btnOptions;
        Label lblCurrentHome, lblDistTime;

        #region override functions

        protected override void OnAppearing()
        {
            base.OnAppearing(); 
            UpdateHome();
        }
        private async void BtnGoHome_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("", btnGoHome.Text + "?", AppResources.DialogYes, AppResources.DialogCancel))
            {
                // Drops the first route waypoint, which UpdateHome set to the start at the current
                // location, leaving the home waypoint before navigation begins.
                _routeHome.RWPs.RemoveAt(0);
                NaviStarter.Goto(_routeHome, false, false);
            }
        }
        private async void BtnSetHome_Clicked(object sender, EventArgs e)
        {
            if (await DisplayAlert("", btnSetHome.Text + "?", AppResources.DialogYes, AppResources.DialogCancel))
            {
                // The set button is enabled only when this location is valid; the Home waypoint
                // keeps its name, category and symbol and only gets new coordinates and a UTC
                // timestamp.
                _wpHome.Coordinate = App.GpsListener.MyLocation.Location;
                _wpHome.Datetime = DateTime.UtcNow;
                WaypointEx wpx = new WaypointEx(_wpHome, App.AllMyData.GpsOnlineLogs);
                wpx.Save(false);
                await Maps.MapPage.UpdateMark(wpx);
                UpdateHome();
            }
        }
        /// <summary>
        /// sets GP (GpsPointHome)
        /// </summary>
        private void GetHomeWp()
        {
            // Reuses the first existing waypoint named "Home"; otherwise it builds a new visible
            // one in a new waypoint category, which is saved only when the user sets home.
            _wpHome = App.AllMyData.GpsOnlineLogs.FindFirstMark("Home", EnumsConsts.eDatatypes.Waypoints) as Waypoint;
            if (_wpHome == null) _wpHome = new Waypoint { Name = "Home", IdCat = App.AllMyData.GpsOnlineLogs.NewItemCategorieId(EnumsConsts.eDatatypes.Waypoints), Visible = true, Symbol = "g16a_residence" };
        }

        /// <summary>
        /// set buttons from GpsPointHome
        /// </summary>
        private void UpdateHome()
        {
            GetHomeWp();
            LanraVia.Geo.Coordinate home = App.GpsListener.MyLocation.Location;
            // Go and options start disabled and are re-enabled only once a route is built and
            // calculated; set home depends only on a valid GPS fix.
            btnGoHome.IsEnabled = false;
            btnOptions.IsEnabled = false;
            btnSetHome.IsEnabled = home.IsOk;
            lblDistTime.Text = "";
            if (!_wpHome.Coordinate.IsOk) { lblCurrentHome.Text = AppResources.TextNone; return; }
            if (!home.IsOk) { lblCurrentHome.Text = AppResources.TextNoGpsPosition; return; }
            // When the current position is within the 0.0001 tolerance of home, only the home info
            // is shown and no route is calculated, so both route buttons stay disabled.
            if (LanraVia.Geo.Coordinate.IsCoordinatesClose(_wpHome.Coordinate, home, 0.0001, double.MaxValue)) { InfoHome(_wpHome.Coordinate); return; }
            InfoHome(_wpHome.Coordinate);
            // A fresh list on each call keeps exactly two waypoints, current position then home,
            // instead of accumulating them across calls.
            _routeHome.RWPs = new List<RouteWaypoint>();
            _routeHome.AddRouteWp(App.GpsListener.MyLocation.ToWaypointStart.ToRwp, true);
            _routeHome.AddRouteWp(_wpHome.ToRwp, true);

            btnOptions.IsEnabled = true;
            Action<NaviStatus> displayresult = new Action<NaviStatus>((NaviStatus result) =>
            {
                // The calculation may report from another thread, so label and button changes are
                // marshalled to the UI thread; while busy, the label names the profile being used.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (result.IsBusy)
                        lblDistTime.Text = string.Format(AppResources.TextCalculateWith, _routeHome.Profile.ToString());
                    else
                    {
                        lblDistTime.Text = result.ResultSummary + ", " + _routeHome.Profile.ToString();

                        btnGoHome.IsEnabled = result.ResultOk;
                    }
                });
            });
            NaviStarter.Calculate(_routeHome, displayresult);
        }

        /// <summary>
        /// set labels from GpsPointHome, does e searchonline for description
        /// </summary>
        private async void InfoHome(LanraVia.Geo.Coordinate home)
        {
            lblCurrentHome.Text = string.Format(AppResources.Home2, home.ToString5s());
            // Async void: the coordinate text appears at once, and the first online hit's address
            // is appended later if the search returns one.
            LanraVia.Portal.SearchResults srr = await LanraVia.Portal.MultiSearch.AsyncSearchJob(new LanraVia.Portal.SearchJob(LanraVia.Portal.eSearchWhere.Online_FirstHit) { Center = home, Phrase = null }, null);
            if (srr.HasResult) { lblCurrentHome.Text += ", " + srr.Address.Default; }
        }
        #endregion override functions
    }
}
