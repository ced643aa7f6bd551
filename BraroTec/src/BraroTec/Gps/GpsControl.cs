/*
 * Shows the GPS receiver's live state in a tab page. InitView builds the grid of captioned rows
 * once and must run before Show, SetGpsActive or the NMEA switch touch the labels; Show and
 * DoCommand do nothing while Content is still null. Request(true) subscribes to position and
 * status events and asks the listener for satellites and NMEA, and Request(false) undoes all of
 * that. Receiver callbacks may arrive off the UI thread, so every label update goes through
 * Device.BeginInvokeOnMainThread. The NMEA queue is shared between callback and reset and is
 * guarded by a lock.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using Xamarin.Forms;

namespace BraroTec.GPS
{
    /// <summary>
    /// GPS tab: switches the GPS on and off and shows the current position, the satellites and,
    /// on request, the NMEA sentences of the receiver, with a compass rose. Satellites, NMEA and
    /// compass are requested while the tab is shown (Show) and released on Close.
    /// </summary>
    public class GpsControl : ContentPage, ITabbedPageControl
    {
        Switch swGps, swNmea;
        Label lblStatus, lblPosition, lblAltitude, lblSpeed, lblCourse, lblTime, lblSats, lblNmea;
        CompassControl _compass;
        /// <summary>The last NMEA sentences, newest last.</summary>
        readonly Queue<string> _nmea = new Queue<string>();
        /// <summary>
        /// Caps the queue: when an eleventh sentence is added, the oldest is dropped, so the label
        /// never shows more than ten lines.
        /// </summary>
        const int NmeaLines = 10;

        public string IconName { get; } = "gps";

        public GpsControl()
        {
            Title = "GPS";
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        public void InitView()
        {
            // Building only once keeps the controls, and the handlers attached to them, from being
            // created twice.
            if (Content != null)
                return;

            var grid = new Grid { Padding = new Thickness(10), RowSpacing = 4 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110, GridUnitType.Absolute) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int row = 0;
            // Each call adds an auto-height row with the caption in column 0 and the view in
            // column 1, then advances row. The GPS switch lands in row 0, the status in row 1, and
            // so on.
            void AddRow(string caption, View view)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = caption, VerticalOptions = LayoutOptions.Center }, 0, row);
                grid.Children.Add(view, 1, row++);
            }
            Label Value() => new Label { Style = Styles.QvmTextNormalStyle };

            // Toggled runs SetGpsActive whenever IsToggled changes, including when Show assigns
            // the stored setting.
            swGps = new Switch { IsToggled = App.Settings.GpsActive, HorizontalOptions = LayoutOptions.Start };
            swGps.Toggled += (s, e) => SetGpsActive(e.Value);
            AddRow("GPS", swGps);
            AddRow("Status", lblStatus = Value());
            AddRow(AppResources.TextCoordinate, lblPosition = Value());
            AddRow(AppResources.ParameterAlt, lblAltitude = Value());
            AddRow(AppResources.ParameterSpeed, lblSpeed = Value());
            AddRow(AppResources.ParameterCourse, lblCourse = Value());
            AddRow(AppResources.ParameterTime, lblTime = Value());

            // Satellite table and NMEA sentences are column-aligned texts.
            lblSats = new Label { Style = Styles.QvmTextNormalStyle, FontFamily = "monospace" };
            AddRow("Satellites", lblSats);
            swNmea = new Switch { HorizontalOptions = LayoutOptions.Start };
            // Switching NMEA calls RequestNmea directly, which also empties the shown sentences.
            swNmea.Toggled += (s, e) => RequestNmea(e.Value);
            AddRow("NMEA", swNmea);
            lblNmea = new Label { Style = Styles.QvmTextNormalStyle, FontFamily = "monospace", FontSize = 10 };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Left 0 and right 2 make the NMEA text span both columns. ++row both closes this row
            // and moves on to the next one.
            grid.Children.Add(lblNmea, 0, 2, row, ++row);

            _compass = new CompassControl(false);
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(200, GridUnitType.Absolute) });
            // The compass rose spans both columns in a fixed 200-unit row after the NMEA text.
            grid.Children.Add(_compass.Rose, 0, 2, row, ++row);

            Content = new ScrollView { Content = grid };
            // Fills the labels at once instead of waiting for the first location event.
            ShowLocation();
        }

        /// <summary>
        /// The wish is kept in the settings (the start page shows it, the next start follows it);
        /// the receiver is switched only when it is not already in that state.
        /// </summary>
        void SetGpsActive(bool active)
        {
            App.Settings.GpsActive = active;
            if (App.GpsListener.GpsActive != active)
                App.GpsListener.GpsActive = active;
            if (active)
                Request(true);
            else
                lblSats.Text = "";
            ShowLocation();
        }

        /// <summary>
        /// The listener may raise events on a worker thread, so the refresh is queued on the UI
        /// thread.
        /// </summary>
        void Location_OnNewLocation(Coordinate location) => Device.BeginInvokeOnMainThread(ShowLocation);

        void Location_OnNewStatus(CurrentLocation.eStatus status) => Device.BeginInvokeOnMainThread(ShowLocation);

        /// <summary>
        /// Follows the position and asks the receiver for satellites and (when switched on) NMEA,
        /// or stops all that.
        /// </summary>
        void Request(bool request)
        {
            var current = App.GpsListener.MyLocation;
            // Handlers are removed before being added, because Show and SetGpsActive can both call
            // Request(true). Removing a handler that is not attached does nothing.
            current.OnNewLocation -= Location_OnNewLocation;
            current.OnNewStatus -= Location_OnNewStatus;
            if (request)
            {
                current.OnNewLocation += Location_OnNewLocation;
                current.OnNewStatus += Location_OnNewStatus;
            }
            RequestSatStatus(request);
            // NMEA is requested only if the NMEA switch is on as well.
            RequestNmea(request && swNmea.IsToggled);
        }

        void ShowLocation()
        {
            var current = App.GpsListener.MyLocation;
            var location = current.Location;
            // While GPS is switched off in the settings, the status shows the off text instead of
            // the receiver status.
            lblStatus.Text = App.Settings.GpsActive ? current.Status.ToString() : AppResources.TextGpsIsOff;
            if (Coordinate.IsCoordinateOk(location))
            {
                lblPosition.Text = Units.ToStringCoo(location);
                lblAltitude.Text = Units.ToStringAlt(location.Altitude);
                lblSpeed.Text = Units.ToStringSpeed(location.Speed);
                lblCourse.Text = Units.ToStringCourse(location.Course);
                // Converts the fix time to local time, so a fix at 12:00 UTC shows as 14:00:00 at
                // UTC+2.
                lblTime.Text = location.Datetime.ToLocalTime().ToString("HH:mm:ss");
                _compass.MapHeading = location.Course;
            }
            else
            {
                lblPosition.Text = AppResources.TextNoGpsPosition;
                lblAltitude.Text = lblSpeed.Text = lblCourse.Text = lblTime.Text = "";
            }
        }

        void RequestSatStatus(bool request)
        {
            App.GpsListener.RequestSatStatus(request, (table) => Device.BeginInvokeOnMainThread(() => lblSats.Text = table));
        }

        void RequestNmea(bool request)
        {
            // Clearing under the lock keeps it from racing a sentence callback that is still
            // enqueuing.
            lock (_nmea)
                _nmea.Clear();
            lblNmea.Text = "";
            App.GpsListener.RequestNmea(request, (sentence) =>
            {
                string text;
                lock (_nmea)
                {
                    _nmea.Enqueue(sentence.Trim());
                    if (_nmea.Count > NmeaLines)
                        _nmea.Dequeue();
                    // The text is joined inside the lock so that it is a consistent snapshot. Only
                    // the string goes to the UI thread.
                    text = string.Join("\n", _nmea);
                }
                Device.BeginInvokeOnMainThread(() => lblNmea.Text = text);
            });
        }

        /// <summary>
        /// Called when the tab comes on screen.
        /// </summary>
        public void Show()
        {
            if (Content == null)
                return;
            // Re-reads the setting, since it may have changed elsewhere while the tab was hidden.
            swGps.IsToggled = App.Settings.GpsActive;
            Request(true);
            _compass.Active = true;
            ShowLocation();
        }

        public void Help()
        {
        }

        public IMarkEx Markex { get; set; }

        public bool Save()
        {
            return true;
        }

        /// <summary>
        /// Close releases position, satellites, NMEA and compass.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            // Only Close is handled, and only after InitView. Every other case reports false.
            if (cmd == eTabbedPageCommand.Close && Content != null)
            {
                Request(false);
                _compass.Active = false;
                return true;
            }
            return false;
        }
    }
}
