/*
 * Shows live navigation guidance as a set of views layered over a map in a RelativeLayout. They
 * are a maneuver symbol with the distance to it, a next-direction panel, a destination panel, a
 * roundabout exit number and a StauLayer button. AddToView places or removes the views and
 * subscribes to or unsubscribes from GPS location events. Each new location is processed on a
 * background task into a NaviStatus, and UpdateNavi then writes that status into the labels on the
 * main thread. That step can speak the instruction and start a route recalculation.
 * UpdateNaviSettings reapplies user settings, such as font scale, visibility and voice, and
 * refreshes the view from the current status.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;

using LanraVia;
using LanraVia.Maps;
using LanraVia.Geo;
using LanraVia.Db;
using LanraVia.Navi;
using LanraVia.Localization;
using Brinorel.MapEngine.Layer;
using BraroTec.Helper;

namespace BraroTec.Maps
{
    public class NaviInfoDashboard
    {
        private Label txtInfo_1_1, txtInfo_1_2, txtInfo_1_3;
        private Label txtInfo_2_1, txtInfo_2_2;
        private StackLayout layoutsymdist, layoutnext, layoutdest;
        private Label txtRoundaboutExit;
        private Xamarin.Forms.Image imgNavisym;
        /// <summary>
        /// Holds the integer value of the maneuver symbol last shown, so the image source is
        /// reloaded only when the symbol changes.
        /// </summary>
        private int _imgNavisymTag;
        private ImageButtonEx btnStau;
        private RelativeLayout _mapLayout;
        private StauLayer _stauLayer;
        /// <summary>
        /// Font scale factor currently applied to the labels, so a new factor is applied as a ratio
        /// to the sizes already scaled.
        /// </summary>
        private float _oldFactor = 1f;
        private double _imgSymWidth = 75;

        /// <summary>
        /// Guards AttachEvents so the location handler is subscribed at most once and unsubscribed
        /// only when subscribed.
        /// </summary>
        private bool _attached;
        private bool _settingSpeech;
        /// <summary>
        /// Taken with TryEnter in LocationHelper_OnNewLocation, so a location that arrives while
        /// another is being handled is dropped rather than queued.
        /// </summary>
        private object _lock1 = new object();

        public NaviInfoDashboard()
        {
            // InitUI is async void, so the constructor returns before the StauLayer button image
            // has finished loading.
            InitUI();
        }
        private async void InitUI()
        {
            Color naviback = Color.FromHex("#BFF3F376");

            this.txtInfo_1_1 = new Label { Style = Styles.QvmTextMediumStyleBold, HorizontalOptions = LayoutOptions.Start, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center };
            this.txtInfo_1_2 = new Label { Style = Styles.QvmTextMediumStyleBold, HorizontalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.NoWrap };
            this.txtInfo_1_3 = new Label { Style = Styles.QvmTextMediumStyleBold, HorizontalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.NoWrap };

            this.txtInfo_2_1 = new Label { Style = Styles.QvmTextNormalStyleBlack, VerticalOptions = LayoutOptions.Start, MinimumWidthRequest = 200 };
            this.txtInfo_2_2 = new Label { Style = Styles.QvmTextNormalStyleBlack };

            this.txtRoundaboutExit = new Label { Style = Styles.QvmTextMediumStyleBold };

            // Other views are placed by constraints that read view sizes, and those constraints
            // are only evaluated again on a layout pass. Forcing one keeps the destination panel
            // aligned to the bottom right when its text changes height.
            this.txtInfo_2_2.SizeChanged += (s, e) => //only for repositioning, where this label changes size
            {
                this._mapLayout?.ForceLayout();
            };
            this.UpdateNaviSettings();


            this.imgNavisym = new Xamarin.Forms.Image { Source = HelperXF.ImageSourceFromLanraviaResource("navi.navdir_grey"), Rotation = 0, WidthRequest = this._imgSymWidth, HeightRequest = this._imgSymWidth, HorizontalOptions = LayoutOptions.Center };


            // One recognizer is shared by the distance label, both info labels and the symbol
            // image, so a tap on any of them opens the same NaviPopup menu.
            var gesture = new TapGestureRecognizer();
            gesture.Tapped += (s, e) => { this.NaviPopup(); };
            this.txtInfo_2_1.GestureRecognizers.Add(gesture);
            this.txtInfo_2_2.GestureRecognizers.Add(gesture);
            this.txtInfo_1_3.GestureRecognizers.Add(gesture);
            this.imgNavisym.GestureRecognizers.Add(gesture);

            this.btnStau = new ImageButtonEx();
            this.btnStau.Clicked += BtnStau_Clicked;


            this.layoutsymdist = StandardLayouts.StackLayoutColumn(this.imgNavisym, this.txtInfo_1_3);
            this.layoutsymdist.BackgroundColor = naviback;
            this.layoutsymdist.Padding = 10;

            this.layoutdest = StandardLayouts.StackLayoutColumn(this.txtInfo_2_2);
            this.layoutdest.BackgroundColor = naviback;
            this.layoutdest.Padding = 10;
            this.layoutdest.IsVisible = App.Settings.NaviShowTotaldist;

            this.layoutnext = StandardLayouts.StackLayoutColumn(this.txtInfo_2_1);
            this.layoutnext.HorizontalOptions = LayoutOptions.Start;
            this.layoutnext.BackgroundColor = naviback;
            this.layoutnext.Padding = 10;
            this.layoutnext.IsVisible = App.Settings.NaviShowManoever;

            this.UpdateNaviSettings();

            // Loaded last and awaited, so everything above is already built when the image request
            // starts.
            await this.btnStau.LoadImage("124-grey-stau", 40);
        }


        private void BtnStau_Clicked(object sender, EventArgs e)
        {
            _stauLayer?.Request(false);
        }

        internal double TotalDistHeight
        {
            get
            {
                // Reports 0 when the navigation info or the total-distance panel is turned off, so
                // callers can offset other controls by this value without checking the settings
                // themselves.
                if (!App.Settings.NaviInfoVisible || !App.Settings.NaviShowTotaldist)
                    return 0;

                // Adds a fixed 6 to the measured panel height, e.g. a 40-high panel yields 46.
                return this.layoutdest.Height + 6;
            }
        }

        internal void AddToView(RelativeLayout maplayout, bool add)
        {
            if (add)
            {
                this._mapLayout = maplayout;
                // layoutnext fills the space left of the symbol column. With parent width 400, no
                // notches, buttons_left 10 and layoutsymdist width 95, it starts at x=10 and is
                // 400-30-95=275 wide, ending at 285. That leaves a 10 gap before layoutsymdist at
                // x=400-95-10=295.
                maplayout.Children.Add(this.layoutnext, Constraint.RelativeToParent((layout) => MapPage.buttons_left + (MapPage._notchesLandscape)), Constraint.RelativeToParent((layout) => MapPage.buttons_left + (MapPage._notchesPortrait)), Constraint.RelativeToParent((parent) => parent.Width - 2 * MapPage._notchesLandscape - 3 * MapPage.buttons_left - this.layoutsymdist.Width), null);
                maplayout.Children.Add(this.layoutsymdist, Constraint.RelativeToParent((parent) => parent.Width - this.layoutsymdist.Width - MapPage.buttons_left), Constraint.RelativeToParent((layout) => MapPage.buttons_left + (MapPage._notchesPortrait)), null, null);
                // Placed directly under the symbol column: its top is the column's top plus the
                // column's height plus another buttons_left gap.
                maplayout.Children.Add(this.btnStau, Constraint.RelativeToParent((parent) => parent.Width - this.btnStau.Width - MapPage.buttons_left), Constraint.RelativeToParent((parent) => MapPage.buttons_left + this.layoutsymdist.Height + MapPage.buttons_left + (MapPage._notchesPortrait)), null, null);
                // Overlays the roundabout exit number 3 units in from the top-left corner of the
                // symbol column.
                maplayout.Children.Add(this.txtRoundaboutExit, Constraint.RelativeToParent((parent) => parent.Width - this.layoutsymdist.Width - MapPage.buttons_left + 3), Constraint.RelativeToParent((layout) => MapPage.buttons_left + (MapPage._notchesPortrait) + 3), null, null);
                // Anchored to the bottom-right corner, lifted by half of each notch inset and by
                // buttons_left.
                maplayout.Children.Add(this.layoutdest, Constraint.RelativeToParent((parent) => parent.Width - this.layoutdest.Width - MapPage.buttons_left), Constraint.RelativeToParent((parent) => parent.Height - this.layoutdest.Height - (MapPage._notchesPortrait) / 2 - (MapPage._notchesLandscape) / 2 - MapPage.buttons_left), null, null);
            }
            else
            {
                maplayout.Children.Remove(this.layoutnext);
                maplayout.Children.Remove(this.layoutsymdist);
                maplayout.Children.Remove(this.layoutdest);
                maplayout.Children.Remove(this.btnStau);
                maplayout.Children.Remove(this.txtRoundaboutExit);
            }


            // Runs for both add and remove, so event subscription follows the views being on the
            // map.
            AttachEvents(add);
        }

        private void AttachEvents(bool attach)
        {
            if (attach && !_attached)
            {
                this._attached = true;
                App.GpsListener.MyLocation.OnNewLocation += LocationHelper_OnNewLocation;
                // On attach the current fix is processed at once, and the current status is drawn,
                // so the dashboard is filled without waiting for the next location event.
                this.InstallStatusUpdate();
                this.UpdateNavi(App.NaviHelper.ActiveRoute.Navi.Status);
            }
            else if (!attach && _attached)
            {
                this._attached = false;
                App.GpsListener.MyLocation.OnNewLocation -= LocationHelper_OnNewLocation;
                // Besides removing the location handler, detaching clears the Navi status
                // callback.
                App.NaviHelper.ActiveRoute.Navi.StatusAction = null;
            }
        }

        internal void UpdateNaviSettings()
        {
            // Returns until InitUI has built the layouts, since the code below touches btnStau,
            // layoutnext and the labels.
            if (layoutdest == null)
                return;

            if (App.Settings.StauMapVisible && App.NaviHelper.IsNavigating)
            {
                this.btnStau.IsVisible = true;
                // While navigating with the StauLayer map turned on, the layer is added through
                // the LayerManager and bound to the active route. Otherwise an existing layer is
                // only looked up and unbound from the route.
                this._stauLayer = (StauLayer)MapPage.MapControl.LayerManager.Add(StauLayer.StauMapEx, false);
                this._stauLayer?.SetActiveRoute(App.NaviHelper.ActiveRoute);
            }
            else
            {
                this.btnStau.IsVisible = false;
                this._stauLayer = (StauLayer)MapPage.MapControl.LayerManager.FindLayer(StauLayer.StauMapEx);
                this._stauLayer?.SetActiveRoute(null);
            }

            this.layoutnext.IsVisible = App.Settings.NaviShowManoever;

            float naviinfosizefactor = App.Settings.NaviInfoSizeFactor;
            if (this._oldFactor != naviinfosizefactor)
            {
                // Scales by the ratio of new to old factor, so repeated changes don't compound.
                // From 1 to 1.5, a size 16 becomes 24. A later change to 1.2 gives ratio 0.8, and
                // 24 becomes 19.2, which equals 16 × 1.2.
                float reldiffsize = naviinfosizefactor / this._oldFactor;
                this.txtInfo_1_1.FontSize *= reldiffsize;
                this.txtInfo_1_2.FontSize *= reldiffsize;
                this.txtInfo_1_3.FontSize *= reldiffsize;
                this.txtInfo_2_1.FontSize *= reldiffsize;
                this.txtInfo_2_2.FontSize *= reldiffsize;
                this._oldFactor = naviinfosizefactor;
            }

            // Full instructions may wrap over several lines; otherwise the direction text is cut
            // to one line with an ellipsis.
            this.txtInfo_2_1.LineBreakMode = App.Settings.NaviShowFullInstructions ? LineBreakMode.WordWrap : LineBreakMode.TailTruncation;

            this._settingSpeech = App.Settings.NaviVoice;

            if (App.NaviHelper.ActiveRoute?.Navi != null)
                this.UpdateNavi(App.NaviHelper.ActiveRoute.Navi.Status);
        }

        private void LocationHelper_OnNewLocation(Coordinate newlocation)
        {
            // Holds the lock only while the task is queued and the StauLayer is updated. The
            // ProcessNewLocation work inside Task.Run runs after the lock is released.
            if (System.Threading.Monitor.TryEnter(this._lock1))
            {
                try
                {
                    System.Threading.Tasks.Task.Run(() =>
                                          {
                                              NaviStatus status = App.NaviHelper.ActiveRoute.Navi.ProcessNewLocation(newlocation);
                                              this.UpdateNavi(status);
                                          });

                    if (this._stauLayer != null)
                    {
                        this._stauLayer.SetLocation(newlocation);
                        // The layer reports whether its icon changed, and the image is reloaded on
                        // the main thread only in that case.
                        string icon = this._stauLayer.ButtonIcon(out bool changed);
                        if (changed)
                        {
                            Device.BeginInvokeOnMainThread(() => btnStau.LoadImage(icon, 40));
                        }
                    }
                }
                catch (Exception){ }
                finally
                {
                    System.Threading.Monitor.Exit(this._lock1);
                }
            }
        }

        private void InstallStatusUpdate()
        {
            if (App.GpsListener.MyLocation.IsOk)
            {
                // Only runs with a valid fix. Otherwise the dashboard keeps whatever it showed
                // until the next location event.
                NaviStatus status = App.NaviHelper.ActiveRoute.Navi.ProcessNewLocation(App.GpsListener.MyLocation.Location);
                this.UpdateNavi(status);
            }
        }

        private void UpdateNavi(NaviStatus status)
        {
            // Skips drawing while the Navi status reports busy, so no passed route points are
            // removed during that time either.
            if (App.NaviHelper.ActiveRoute.Navi.Status.IsBusy)
                return;
            ((IMapControlQvm3)MapPage.MapControl).RemoveActiveRoutePoints(App.NaviHelper.ActiveRoute, status.TrpPointsToGo);

            // Passed route points are removed for every status. The screen, however, is updated
            // only when the status equals the current Navi status, so a result that is no longer
            // current does not overwrite a newer one.
            if (!status.Equals(App.NaviHelper.ActiveRoute.Navi.Status))
                return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                // When off route, the status itself is changed: it gets the error symbol, a "not
                // on route" distance text, empty destination texts and a recalculation message.
                // The message chosen depends on whether automatic recalculation is on and the last
                // result was OK.
                if (status.LostRoute)
                {
                    status.Symbol = eManeuver.error;
                    this.imgNavisym.Rotation = App.GpsListener.MyLocation.Location.Course;

                    status.NextInfo1 = string.Empty;
                    status.NextInfo2 = string.Empty;
                    status.NextInfo3 = "not on\nroute";
                    status.DestDistanceText = string.Empty;
                    status.DestArrivalText = string.Empty;
                    status.DestArrivalTextShort = string.Empty;

                    if (App.Settings.NaviAutoRecalc && status.ResultOk)
                    {
                        status.NextDirectionText = AppResources.NaviMessRecalc;
                        if (status.NeedImmidiateRecalc)
                        {
                            // Cleared before awaiting RecalcNavi, so updates that run during the
                            // recalculation see false and don't start a second one.
                            status.NeedImmidiateRecalc = false;
                            await MapPage.TaskSlider.RecalcNavi(false, null);
                        }
                    }
                    else
                    {
                        status.NextDirectionText = AppResources.NaviMessRouteNeedRecalc;
                    }

                    // The spoken text follows the displayed message while off route.
                    status.Blabla = status.NextDirectionText;
                }

                if (!App.GpsListener.MyLocation.IsOk)
                {
                    status.NextInfo1 = AppResources.TextNoGpsPosition;
                }
                
                if (this._settingSpeech && App.NaviHelper.IsNavigating)
                {
                    // Speaks the status text and then clears SayitNow, so later redraws of the
                    // same status don't force immediate repetition. With voice off or not
                    // navigating, DontTalk is set instead.
                    App.HelperOS.Speak(status.Blabla, status.SayitNow);
                    status.SayitNow = false;
                }
                else
                {
                    status.DontTalk = true;
                }

                MapPage.SetNaviAutoZoom();

                // All labels are reset before being refilled, so text from the previous status
                // never survives a field that is now empty.
                this.txtInfo_1_1.Text = "";
                this.txtInfo_1_2.Text = "";
                this.txtInfo_1_3.Text = status.NextInfo3; //dist to next
                this.txtInfo_2_1.Text = "";
                this.txtInfo_2_2.Text = "";

                //left label : next direction
                this.txtInfo_2_1.Text = App.NaviHelper.IsNavigating ? status.NextDirectionText : status.NextInfo1 + " " + status.NextInfo2;
                if (App.GpsListener.MyLocation.IsOk && App.Settings.NaviShowFullInstructions)
                {
                    if (this.txtInfo_2_1.Text == null)
                        this.txtInfo_2_1.Text = "";

                    //update with altitude
                    string altmeterstring = Units.ToStringAlt(App.GpsListener.MyLocation.Location.Altitude, true);
                    // Appends the altitude line only if that exact altitude string is not already
                    // in the text.
                    if (!this.txtInfo_2_1.Text.Contains(altmeterstring))
                        this.txtInfo_2_1.Text += Environment.NewLine + AppResources.ParameterAlt + ": " + altmeterstring;
                }

                if (App.Settings.NaviShowTrip)
                {
                    // Uses the online track lookup only to test for a track; duration and length
                    // are read from OnlineTrackEx.
                    if (App.AllMyData.GpsOnlineLogs.GetOnlineTrack("", false) == null)
                        this.txtInfo_2_1.Text += Environment.NewLine + "Trip: empty ";
                    else
                        this.txtInfo_2_1.Text += Environment.NewLine + "Trip: " + Units.ToStringDuration(App.AllMyData.GpsOnlineLogs.OnlineTrackEx.DurationSeconds, true) + " " + Units.ToStringDist(App.AllMyData.GpsOnlineLogs.OnlineTrackEx.LengthMeter);
                }

                //right label : total / arrival distance etc.
                this.txtInfo_2_2.Text = App.Settings.NaviShowFullInstructions ? (status.DestDistanceText + "\n" + status.DestArrivalText)?.Trim() : status.DestArrivalTextShort?.Replace(" ", "\n");

                this.txtRoundaboutExit.Text = status.RoundaboutExit > 0 ? status.RoundaboutExit.ToString() : string.Empty;

                // A panel is shown only when it has text and its setting is on, so an empty status
                // hides it even if the setting is enabled.
                this.layoutnext.IsVisible = !string.IsNullOrEmpty(this.txtInfo_2_1.Text) && App.Settings.NaviShowManoever;
                this.layoutdest.IsVisible = !string.IsNullOrEmpty(this.txtInfo_2_2.Text) && App.Settings.NaviShowTotaldist;

                if (_imgNavisymTag != (int)status.Symbol)
                {
                    _imgNavisymTag = (int)status.Symbol;
                    // For a u-turn, the image comes from the symbol of the route waypoint at
                    // NextManeuverIndex and is drawn 32 wide. Other maneuvers use the mapped navi
                    // resource at the default width of 75.
                    if (status.Symbol == eManeuver.u_turn)
                    {
                        string symbol = App.NaviHelper.ActiveRoute.RWPs[status.NextManeuverIndex].Symbol; //in some cases return or kind of u turn
                        this.imgNavisym.Source = HelperXF.ImageSourceFromLanraviaResource(symbol);
                        this.imgNavisym.WidthRequest = 32;
                    }
                    else
                    {
                        string newManeuver = ManeuverSymbols.GetSymbol(status.Symbol);

                        this.imgNavisym.Source = HelperXF.ImageSourceFromLanraviaResource("navi/" + newManeuver);
                        this.imgNavisym.WidthRequest = _imgSymWidth;
                    }
                }
                // Rotation is set on every update, even when the image source is unchanged.
                this.imgNavisym.Rotation = status.SymbolRotation;
            });
        }

        private void RepeatSpeech()
        {
            if (App.Settings.NaviVoice && App.NaviHelper.IsNavigating)
            {
                // Forces immediate speech of the current instruction, then redraws from the
                // current status.
                App.HelperOS.Speak(App.NaviHelper.ActiveRoute.Navi.Status.Blabla, true);
            }

            this.UpdateNavi(App.NaviHelper.ActiveRoute.Navi.Status);
        }

        private async void NaviPopup()
        {
            System.Collections.Generic.List<string> options = new System.Collections.Generic.List<string>();
            // Passed as the destructive button of the action sheet, so a stop entry appears only
            // while navigating.
            string navistop = null;
            if (App.NaviHelper.IsNavigating)
            {
                navistop = AppResources.NaviStop;
                options.Add(AppResources.Properties);
                options.Add(AppResources.NaviRecalc);
                options.Add(AppResources.NaviGoBack);
                if (App.NaviHelper.ActiveRoute.Profile.IsRoadbook)
                    options.Add(AppResources.NaviAdjustRbDist);
            }
            else
            {
                // When not navigating, the menu offers only a go-back entry and requires an online
                // track. Without one, no menu is shown.
                if (App.AllMyData.GpsOnlineLogs.GetOnlineTrack(null, false) != null)
                    options.Add(AppResources.NaviGoBack + " on my active Tracklog");
                else
                    return;
            }

            string ret = await HelperXF.CurrentPage.DisplayActionSheet(App.NaviHelper.ActiveRoute.Mark.Name, AppResources.DialogCancel, navistop, options.ToArray());
            if (ret == AppResources.NaviRecalc)
            {
                await MapPage.TaskSlider.RecalcNavi(true, null);
            }
            else if (ret == AppResources.NaviGoBack)
            {
                await MapPage.TaskSlider.BackToStart();
            }
            else if (ret == ("Staus"))
            {
                await this._stauLayer?.Request(false);
            }
            else if (ret == AppResources.Properties)
            {
                MapPage.TaskSlider.ShowProperties(App.NaviHelper.ActiveRoute, false);
            }
            else if (ret == AppResources.NaviAdjustRbDist)
            {
                // Converts the travelled roadbook distance from meters to km, rounded to two
                // decimals, and offers it as the default, e.g. 12340 m is offered as 12.34.
                double actdist = Math.Round(App.NaviHelper.ActiveRoute.Navi.Status.DistanceTravelledRoadbookMeter / 1000, 2);
                double meterkm = await AskInputPage.EnterValue(AppResources.NaviAdjustRbDist, AppResources.NaviAdjustRbMessage, actdist);
                // Only a changed value is written back. Entering 12.5 stores 12500 m and shows
                // "12.50 km" in the distance label until the next update overwrites it.
                if (meterkm != actdist)
                {
                    App.NaviHelper.ActiveRoute.Navi.Status.DistanceTravelledRoadbookMeter = meterkm * 1000;
                    this.txtInfo_1_3.Text = meterkm.ToString("0.00 km");
                }
            }
            else if (ret == AppResources.NaviSkipRwp)
            {
                HelperXF.Todo(ret);
            }
            else if (ret == AppResources.NaviStop)
            {
                await MapPage.TaskSlider.StopNavi(true);
            }
            else
            {
                // Any other result, including cancel, resends the current location so the
                // dashboard is processed and redrawn again.
                App.GpsListener.MyLocation.ResendCurrentLocation();
            }
        }
    }
}
