/*
 * Two overlay panels for the map page. CursorInfoDashboard shows the map cursor's location text
 * and updates it whenever the static MapCursor.OnCursorChanged event fires. Tapping that panel
 * centers the map on the cursor. MeasurementDashboard turns successive tapped coordinates into a
 * temporary measurement route, recalculates it after each added point and reports progress in its
 * label. Its menu can save the route as a real route, show its properties, start over or stop.
 * Both panels sit at the same constrained spot in the map's RelativeLayout.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using BraroTec.Helper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BraroTec.Maps
{
    /// <summary>
    /// The constructor subscribes to a static event, so the map cursor keeps this instance
    /// referenced until Dispose removes the handler.
    /// </summary>
    public class CursorInfoDashboard
    {
        Label txtLocation;
        MapCursor _cursor;
        StackLayout _stack;

        public CursorInfoDashboard(MapCursor cursor)
        {
            // InitUI runs before _cursor is assigned. This works because the tap lambda reads
            // _cursor only when a tap happens.
            InitUI();
            _cursor = cursor;
            MapCursor.OnCursorChanged += Cursor_OnCursorChanged;
        }

        void InitUI()
        {
            var color = Color.FromHex("#bFDE6EDE");
            txtLocation = new Label() { Text = " " }; txtLocation.Style = Styles.QvmTextNormalStyleBlack;

            _stack = StandardLayouts.StackLayoutColumn(txtLocation);
            _stack.BackgroundColor = color;
            _stack.Padding = 4;
            _stack.MinimumWidthRequest = 300d;
            var tapped = new TapGestureRecognizer();
            tapped.Tapped += (s, e) =>
            {
                MapPage.CenterAtLoacion(_cursor.Location);
            };
            _stack.GestureRecognizers.Add(tapped);
            _stack.HorizontalOptions = LayoutOptions.Start;
            _stack.Spacing = 0;
        }

        internal void AddToView(RelativeLayout maplayout, bool add)
        {
            // The constraints give x = buttons_left + _notchesLandscape and y = buttons_left +
            // _notchesPortrait, with a width that leaves the same margin on both sides. For
            // example, a parent width of 800, buttons_left of 60 and a notch of 0 give width 680
            // at x=60.
            if (add)
                maplayout.Children.Add(_stack,
                         Constraint.RelativeToParent((parent) => MapPage.buttons_left + MapPage._notchesLandscape),
                         Constraint.RelativeToParent((parent) => MapPage.buttons_left + MapPage._notchesPortrait),
                         Constraint.RelativeToParent((parent) => { return parent.Width - 2 * MapPage._notchesLandscape - 2 * MapPage.buttons_left; }));
            else
                maplayout.Children.Remove(_stack);

            AttachEvents(add);
        }

        internal void AttachEvents(bool attach)
        {

        }

        /// <summary>
        /// The event's arguments are ignored and the text comes from the cursor's LocationText. The
        /// label is set on the main thread, as Xamarin.Forms needs for UI changes, whichever thread
        /// raised the event.
        /// </summary>
        void Cursor_OnCursorChanged(Coordinate location, double curser_width_degree)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                txtLocation.Text = _cursor.LocationText;
            });
        }

        public void Dispose()
        {
            MapCursor.OnCursorChanged -= Cursor_OnCursorChanged;
        }
    }
    /// <summary>
    /// The UI is built lazily on the first AddToView. _measure is the route being measured and
    /// _last is the last accepted tap. Both are cleared together by ResetMeasurement and after a
    /// save.
    /// </summary>
    public class MeasurementDashboard
    {
        StackLayout _stack;
        Helper.ReportProgressControl _progress;
        Helper.ImageTextCheckbox chkMeasure;
        public MeasurementDashboard()
        {
        }
        void InitUi()
        {
            var color = Color.FromHex("#bFDDADDD");

            _progress = new Helper.ReportProgressControl(Styles.QvmTextLabelStyle)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            _progress.ReportProgress("Measure", eReportStatus.Undefined, 0);

            var btnMenu = new Button()
            {
                ImageSource = HelperXF.ImageSourceFromResource("burgermenu"),
                Style = Styles.QvmButtonMapPage
            };
            btnMenu.VerticalOptions = LayoutOptions.Start;
            btnMenu.BackgroundColor = Color.Transparent;
            btnMenu.Clicked += async (s, e) =>
            {
                await ShowMenu();
            };
            _stack = StandardLayouts.StackLayoutRow(btnMenu, _progress);
            _stack.BackgroundColor = color;
            _stack.Padding = 4;
            _stack.MinimumWidthRequest = 300d;
            _stack.HorizontalOptions = LayoutOptions.Start;
            _stack.Spacing = 6;
        }

        /// <summary>
        /// The menu has two modes. With answeraction, a RouteWaypointEx offers Move and Delete, and
        /// otherwise a segment_index above 0 offers Insert. Without answeraction, it offers New,
        /// Properties and Save as route. Answers are matched against the same localized strings
        /// that built the list.
        /// </summary>
        internal async Task ShowMenu(IMarkEx markex = null,int segment_index=0, Action<string> answeraction = null)
        {
            List<string> arr = new List<string>();
            var appendman = LanraVia.Localization.AppResources.TextMove;
            var delete = LanraVia.Localization.AppResources.AppBarDeleteButtonText;

            if (answeraction != null)
            {
                if (markex is RouteWaypointEx)
                {
                    arr.Add(appendman);
                    arr.Add(delete);
                }
                else if (segment_index > 0)
                {
                    arr.Add(LanraVia.Localization.AppResources.InsertRwp);
                }
            }
            else
            {
                arr = new List<string> { LanraVia.Localization.AppResources.AppBarNewText, LanraVia.Localization.AppResources.Properties, string.Format(LanraVia.Localization.AppResources.SaveAsNew, LanraVia.Localization.AppResources.TextDbRoute) };
            }

            var stopmeasurement = "Stop measurement";
            var answer = await HelperXF.CurrentPage.DisplayActionSheet("Measurement", LanraVia.Localization.AppResources.DialogCancel, stopmeasurement, arr.ToArray());
            // Saving first removes the temporary mark and applies default route and waypoint
            // styles. It then resets every flag to none before saving and redrawing the route as a
            // new item. The panel is removed directly rather than through AddToView, so
            // ResetMeasurement never runs and the saved route's mark stays on the map.
            if (answer == string.Format(LanraVia.Localization.AppResources.SaveAsNew, LanraVia.Localization.AppResources.TextDbRoute))
            {
                MapPage.RemoveMark(_measure, false);
                DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.Route, _measure.Mark);
                foreach (var r in _measure.RWPs)
                {
                    DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.rwp, r);
                    r.Flags = (int)eDbFlag.none;
                }
                _measure.Mark.Flags = (int)eDbFlag.none;
                await _measure.Save(true);
                await MapPage.UpdateMark(_measure, WhatsChanging.NewItem);
                MapPage.TaskSlider.ShowProperties(_measure, true);
                _mapLayout.Children.Remove(_stack);
                _measure = null;
                _last = null;
            }
            else if (answer == LanraVia.Localization.AppResources.Properties)
            {
                MapPage.TaskSlider.ShowProperties(_measure, false);
            }
            else if (answer == stopmeasurement)
            {
                // Stopping removes the panel. AddToView then calls ResetMeasurement, which also
                // removes the measurement mark.
                AddToView(_mapLayout, false);
            }
            else if (answer == LanraVia.Localization.AppResources.AppBarNewText)
            {
                ResetMeasurement();
                _measure = CreateRoute();
            }

            else if (answeraction != null)
            {
                answeraction(answer);
            }
        }

        internal void Stop()
        {
            AddToView(_mapLayout, false);
        }


        RelativeLayout _mapLayout;
        /// <summary>
        /// The layout is stored so that menu actions can later remove the panel.
        /// </summary>
        internal void AddToView(RelativeLayout maplayout, bool add)
        {
            _mapLayout = maplayout;
            if (add)
            {
                if (_stack == null)
                    InitUi();

                // A repeated add returns before ResetMeasurement, so a measurement in progress
                // survives. Every other path ends with ResetMeasurement, so showing the panel
                // starts from an empty state.
                if (maplayout.Children.Contains(_stack))
                    return; // already there

                maplayout.Children.Add(_stack,
                          Constraint.RelativeToParent((parent) => MapPage.buttons_left + MapPage._notchesLandscape),
                          Constraint.RelativeToParent((parent) => MapPage.buttons_left + MapPage._notchesPortrait),
                          Constraint.RelativeToParent((parent) => { return parent.Width - 2 * MapPage._notchesLandscape - 2 * MapPage.buttons_left; }));
            }
            else if (_stack != null)
                maplayout.Children.Remove(_stack);

            ResetMeasurement();
        }

        internal void AttachEvents(bool attach)
        {

        }

        RouteEx _measure;
        Coordinate _last;
        /// <summary>
        /// Taps close to the previous point, as judged by IsCoordinatesClose with the given
        /// tolerances, are ignored. The map mark is redrawn after each accepted point.
        /// </summary>
        public async Task Measure(Coordinate newcursor)
        {
            if (Coordinate.IsCoordinatesClose(_last, newcursor, 1e-6, 1.0))
            { return; }

            _last = newcursor;

            // int.MaxValue is passed as the position argument, which is larger than any waypoint
            // index.
            var rwp = RouteEx.CreateMeasureRouteWp(newcursor);

            // The first point only creates the route and prompts for the next point. Each later
            // point triggers a recalculation that reports progress into the label and notifies
            // listeners of the changed content.
            if (_measure == null)
            {
                _measure = CreateRoute();
                _measure.AddPoint(rwp, int.MaxValue);
                _progress.ReportProgress($"Tap next point in map for measurement", eReportStatus.Undefined, 0);
            }
            else
            {
                _measure.AddPoint(rwp, int.MaxValue);

                await _measure.CalculateAsync(_progress.ReportProgress, false);
                DataChangedNotifier.Notify(WhatsChanging.Content, _measure);
            }

            await MapPage.UpdateMark(_measure, WhatsChanging.NewItem);
        }

        public bool IsMeasurement => _measure != null;

        /// <summary>
        /// Clearing _last means the next tap is not compared against a point from the discarded
        /// measurement.
        /// </summary>
        internal void ResetMeasurement()
        {
            if (_measure == null)
                return;

            MapPage.RemoveMark(_measure, false);
            _measure = null;
            _last = null;
        }

        /// <summary>
        /// Because _measure is already non-null here, the first tap after this takes the else
        /// branch in Measure. It adds the point and calculates at once.
        /// </summary>
        internal void NewMeasurement()
        {
            ResetMeasurement();
            _measure = CreateRoute();
            _progress.ReportProgress($"Tap point in map for measurement", eReportStatus.Undefined, 0);
        }

        /// <summary>
        /// Callers pass no coordinates, so the route starts empty. It is named with the localized
        /// Measurement text and uses the app's navigation options.
        /// </summary>
        static RouteEx CreateRoute(params Coordinate[] coordinates)
        {
            var route= RouteEx.CreateMeasureRoute (App.Settings.NaviOptions, App.Settings.NaviMoreOptions, AppResources.Measurement, coordinates);
            return route;
        }
    }
}
