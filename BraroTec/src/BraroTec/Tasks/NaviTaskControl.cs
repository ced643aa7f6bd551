/*
 * Drives the navigation task panel, from calculating a route to a chosen mark through starting,
 * cancelling, recalculating and stopping navigation. Goto builds a planning route from the mark
 * and passes it to the options control to be calculated. The options control then raises its
 * route-calculated event, and the handler either zooms to the result for the user to review or
 * calls Start at once. Start makes the result the active route and keeps a reversed copy for going
 * back. CancelDialog and Stop undo this through the shared fields _routeEx, _original,
 * _activeRouteBackup and _gobackRoute, and Recalc feeds a recomputed route back into Goto.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xamarin.Forms;
using BraroTec.Navi;
using BraroTec.Maps;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Navi;
using LanraVia.Db;
using System.Threading.Tasks;
using LanraVia.Localization;

namespace BraroTec.Tasks
{
    public class NaviTaskControl : Frame
    {
        /// <summary>
        /// Calculates routes and reports results through OnRouteCalculated, which is the only place
        /// _routeEx gets a calculated route.
        /// </summary>
        private NaviOptionsControl _naviOptions = new NaviOptionsControl { HorizontalOptions = LayoutOptions.Start };

        LabelButtonEx _start;
        SwitchLabel _simButton;

        RouteEx _routeEx;
        /// <summary>
        /// Deep copy of the route that was active when Goto ran; it is set only while already
        /// navigating, so CancelDialog can put it back.
        /// </summary>
        RouteEx _activeRouteBackup;
        /// <summary>
        /// Reversed route used when Recalc is asked to go back to the start; built at the first
        /// Start and cleared only in Stop, so later starts during recalcs keep it.
        /// </summary>
        RouteEx _gobackRoute;
        /// <summary>
        /// Mark that navigation started from; it is hidden while navigating and shown again on
        /// cancel or stop.
        /// </summary>
        IMarkEx _original;
        ContentView _simulatorFrame;
        /// <summary>
        /// Cursor-info setting saved at the first Start and written back in Stop.
        /// </summary>
        bool _cursorInfoVisible;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked so that only one Recalc proceeds at a
        /// time.
        /// </summary>
        int _recalcRunning;
        TaskCancelButton _cancel;
        bool _manualRecalc;
        /// <summary>
        /// True from Goto until Start or cancel; while it is set, closing the slider counts as a
        /// cancel.
        /// </summary>
        bool _invokeHideEvent;

        public NaviTaskControl(TaskCancelButton cancel)
        {

            _naviOptions.OnRouteCalculated += _naviOptions_OnRouteCalculated;
            // Closing the slider while a calculated route is still pending acts like the cancel
            // button, and every open or close clears the flag so this fires at most once per Goto.
            MapPage.TaskSlider.OnOpenOrClose += (visible) =>
            {
                if (visible == false && _invokeHideEvent)
                    _cancel.SendClicked();
                _invokeHideEvent = false;
            };

            _start = new LabelButtonEx
            {
                IsEnabled = false,
                ImageSource = HelperXF.ImageSourceFromResource("start"),
                BackgroundColor = Color.LightGreen,
                Text = AppResources.NaviStartDest

            };

            _start.ProperSize(40, 40);
            _start.Clicked += async (s, e) =>
            {
                await Start();
            };

            _cancel = cancel;
            _cancel.Clicked += async (s, e) =>
            {
                await CancelDialog();
            };

            var buttons = StandardLayouts.StackLayoutRow(new object[] { cancel, _start, 10 });


            _simulatorFrame = new ContentView();

            _simButton = new SwitchLabel(@"Simulator");
            _simButton.OnNewValue += _simButton_Toggled;

            Content = StandardLayouts.StackLayoutColumn(new object[] { buttons, _naviOptions, new Thickness(6) });
        }

        /// <summary>
        /// On failure this only disables the start button; on success it swaps the shown mark for
        /// the styled route.
        /// </summary>
        async void _naviOptions_OnRouteCalculated(NaviStatus status, RouteEx routeex)
        {
            _start.IsEnabled = status.ResultOk;

            if (status.ResultOk)
            {
                if (_original != null)
                {
                    _original.Hidden = true;
                    MapPage.HideMark(_original);
                }


                _routeEx = routeex;
                LanraVia.Db.Style.DefaultStyles.ApplyDefaultStyle(LanraVia.Db.Style.DefaultStyles.StyleTypes.ActiveRouteStyle, routeex.Mark);
                // Draws the route's first waypoint with size 10.
                routeex.RWPs[0].Size1 = 10;

                await MapPage.UpdateMark(routeex, WhatsChanging.Data);
                // A manual recalc stops here so the user can check the route and press Start;
                // otherwise the route replaces the active one at once, which is how silent recalcs
                // during navigation take effect.
                if (_manualRecalc)
                {
                    MapPage.ZoomMarks(new List<IMarkEx> { routeex });
                }
                else
                {
                    await Start();
                }

                // Runs after Start as well, so on the automatic path the button ends up enabled
                // even though Start disabled it.
                _start.IsEnabled = true;
            }
        }

        internal async Task Goto(IMarkEx markex, bool manual_recalc)
        {
            _invokeHideEvent = true;
            _routeEx = null;
            if (markex is RouteEx)
                MapPage.TaskSlider.StopRouteplanning(markex as RouteEx);

            // While navigating, a full clone of the current route is kept so a cancel can return
            // to it.
            _activeRouteBackup = App.NaviHelper.IsNavigating ? (RouteEx)App.NaviHelper.ActiveRoute.FullClone() : null;
            // _original is replaced only when not navigating; during a recalc the mark from the
            // first Goto remains the one to restore.
            if (_activeRouteBackup == null)
            {
                _original = markex;
            }

            _manualRecalc = manual_recalc;
            // A route is cloned with its points; any other mark is wrapped in a new route that
            // uses the current navigation settings.
            App.NaviHelper.ActiveRouteInPlaning = (markex is RouteEx) ? markex.FullCloneWithPoints() as RouteEx : new RouteEx(markex.Mark, markex.Viewmodel, App.Settings.NaviOptions, App.Settings.NaviMoreOptions, null);
            App.NaviHelper.ActiveRouteInPlaning.ModifyStartIfAlreadyHalfway(markex, App.GpsListener.MyLocation.Location);

            // The current GPS location is passed in as the start waypoint before the route is
            // calculated.
            App.NaviHelper.ActiveRouteInPlaning.PrepareNavi(App.GpsListener.MyLocation.ToWaypointStart, App.AllMyData.GpsOnlineLogs, false, true);
            // The manual path shows the options for this route to the user; the silent path
            // calculates without showing them.
            if (manual_recalc)
            {
                _naviOptions.ShowOptionsForRoute(App.NaviHelper.ActiveRouteInPlaning);
                await _naviOptions.CalcRoute();
            }
            else
            {
                await _naviOptions.CalcRouteSilent(App.NaviHelper.ActiveRouteInPlaning);
            }
        }

        private async Task Start()
        {
            try
            {
                // Read before SetActiveRoute below, so it tells a first start apart from replacing
                // a route during navigation.
                bool thisisrecalc = App.NaviHelper.IsNavigating;

                if (_original != null)
                {
                    _original.Hidden = true;
                    MapPage.HideMark(_original);
                }

                MapPage.RemoveMark(App.NaviHelper.ActiveRoute, true);
                MapPage.RemoveMark(_routeEx, false);

                // Built only once per navigation; the reversed clone drops its first waypoint.
                if (_gobackRoute == null)
                {

                    _gobackRoute = _routeEx.CloneReverted();
                    _gobackRoute.RWPs.RemoveAt(0);
                }

                _routeEx.Mark.Layer = 41000;
                App.NaviHelper.SetActiveRoute(_routeEx, _original);

                App.NaviHelper.ActiveRoute.Mark.Visible = true;
                App.NaviHelper.ActiveRoute.Navi.Status.NeedStartZoom = true;
                await MapPage.UpdateMark(App.NaviHelper.ActiveRoute, WhatsChanging.Data);
                // Only the first start saves the cursor-info setting and switches the map to
                // navigation info, so a recalc does not overwrite the saved value.
                if (!thisisrecalc)
                {
                    _cursorInfoVisible = App.Settings.CursorInfoVisible;
                    App.Settings.CursorInfoVisible = false;
                    App.Settings.NaviInfoVisible = true;
                    MapPage.SetInfoVisible();
                }

                MapPage.PrepareForNavi();
                _invokeHideEvent = false;
                // The slider stays open while a simulator exists.
                if (_simulator == null)
                    MapPage.TaskSlider.Hide();
                _start.IsEnabled = false;

                MapPage.TaskSlider.RefreshPM();
            }
            catch (Exception ex) { }
        }

        private async Task CancelDialog()
        {
            _invokeHideEvent = false;
            MapPage.RemoveMark(_routeEx, false);
            // With a backup, the earlier active route is made active and visible again; otherwise
            // only the original mark is unhidden.
            if (_activeRouteBackup != null)
            {
                App.NaviHelper.SetActiveRoute(_activeRouteBackup, null);
                App.NaviHelper.ActiveRoute.Mark.Visible = true;
                await MapPage.UpdateMark(App.NaviHelper.ActiveRoute, WhatsChanging.Visibility);

            }
            else
                if (_original != null)
            {
                _original.Hidden = false;
                MapPage.HideMark(_original);
            }
        }

        internal async Task Stop(bool ask = true)
        {
            // Confirmation is asked only when ask is true and navigation is running; in every
            // other case teardown runs directly.
            if (!ask || !App.NaviHelper.IsNavigating || await HelperXF.CurrentPage.DisplayAlert("", AppResources.NaviStop, AppResources.DialogYes, AppResources.DialogCancel))
            {
                MapPage.RemoveMark(_routeEx, false);
                MapPage.RemoveMark(App.NaviHelper.ActiveRoute, true);

                App.NaviHelper.SetActiveRoute(null, null);

                if (_original != null)
                {
                    _original.Hidden = false;
                    MapPage.HideMark(_original);
                }

                _original = null;
                _routeEx = null;
                _naviOptions.ShowOptionsForRoute(null);
                // Restores the cursor-info setting saved by the first Start.
                App.Settings.CursorInfoVisible = _cursorInfoVisible;
                App.Settings.NaviInfoVisible = false;
                MapPage.SetInfoVisible();
                _gobackRoute = null;
                if(_start != null)
                _start.IsEnabled = false;

                StopSim();

                MapPage.TaskSlider.RefreshPM();

            }
        }

        /// <summary>
        /// Only one recalc runs at a time; a call that arrives while another is running returns
        /// without doing anything.
        /// </summary>
        internal async Task Recalc(bool manual_recalc, IMarkEx insertnewnextpoint = null, bool backtostart = false, IMarkEx original = null)
        {
            // The first caller swaps 0 to 1 and gets 0 back; a concurrent caller gets 1 and skips,
            // and the finally block resets the flag even when Goto throws.
            if (Interlocked.CompareExchange(ref _recalcRunning, 1, 0) == 0)
            {
                try
                {
                    RouteEx wegpunkt = null;

                    // The passed-in original is used only when none is stored yet.
                    if (_original == null)
                        _original = original;


                    // While navigating, the source is either the stored go-back route or a recalc
                    // of the active route with an optional inserted next point; otherwise the
                    // pending calculated route is used, and with neither nothing happens.
                    if (App.NaviHelper.IsNavigating)
                    {
                        if (backtostart)
                        {
                            wegpunkt = _gobackRoute;
                        }
                        else
                        {
                            wegpunkt = App.NaviHelper.ActiveRoute.GetRecalcRoute(insertnewnextpoint);
                        }
                    }
                    else
                    {
                        if (_routeEx != null)
                        {
                            MapPage.RemoveMark(_routeEx, false);
                            wegpunkt = _routeEx.GetRecalcRoute(null);
                        }

                    }

                    if (wegpunkt != null)
                    {
                        await Goto(wegpunkt, manual_recalc);
                    }
                }
                catch (Exception ex)
                {
                }
                finally { Interlocked.Exchange(ref _recalcRunning, 0); }
            }
        }

        private Simulator _simulator;

        private void _simButton_Toggled(bool toggled)
        {
            // Any running simulator is stopped first, so toggling on again does not leave two
            // running.
            StopSim();

            if (toggled)
            {
                // Simulation starts only when there is a calculated route with a non-empty track.
                if (_routeEx == null || _routeEx.Track.IsEmpty)
                    return;


                _simulator = new Simulator(_routeEx, App.GpsListener.MyLocation.Location);
                _simulator.OnSimulatedLocation += (l) =>
                {
                    // Simulated positions are passed to the GPS listener in place of real ones.
                    App.GpsListener.SimulatorNewLocation(l);
                };

                var simControl = new SimulatiorControl(_simulator);
                _simulatorFrame.Content = simControl;
                App.GpsListener.IsSimulating = true;

            }
        }

        /// <summary>
        /// Also works when no simulator exists: it still clears the frame and turns the simulating
        /// flag off.
        /// </summary>
        void StopSim()
        {
            if (_simulator != null)
                _simulator.Dispose();
            _simulatorFrame.Content = null;
            App.GpsListener.IsSimulating = false;
            _simulator = null;

        }


    }
}
