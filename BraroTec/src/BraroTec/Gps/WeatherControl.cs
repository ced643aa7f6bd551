/*
 * Builds the weather tab once, in InitView, and refreshes it from the mode picker, from map cursor
 * moves and from Show. Each refresh goes through UpdateWeather: Position picks the coordinate for
 * the chosen mode, the portal call runs off the UI thread, and the answer fills the list or puts
 * the error in the message line. The chosen mode lives in App.Settings.WeatherMode, so the picker
 * reopens on it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using LanraVia.Portal.Weather;
using Xamarin.Forms;
using static LanraVia.WeatherOnline;

namespace BraroTec.GPS
{
    /// <summary>
    /// Weather tab: the forecast for today or five days at my position or at the map cursor, as
    /// chosen (kept in the settings), from the weather service.
    /// </summary>
    public class WeatherControl : ContentPage, ITabbedPageControl
    {
        Label lblMessage;
        ListView lstWeather;
        OptionPicker<eMode> pickMode;

        public string IconName { get; } = "weather";

        public WeatherControl()
        {
            Title = "Weather";
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        public void InitView()
        {
            // Content is set at the end of the first build, so any later call returns here and the
            // controls and the cursor handler are created only once.
            if (Content != null)
                return;

            var vStack = new StackLayout { Orientation = StackOrientation.Vertical, Padding = 12 };

            string location = AppResources.AppBarLocationButtonText, cursor = "map cursor";
            pickMode = new OptionPicker<eMode>(AppResources.TextLocation, 70, 220);
            // Labels and Values pair up by index: the first label names
            // eMode.Today_at_my_location, and so on. Both lists must keep the same order.
            pickMode.ValueLabels = new List<string>
            {
                AppResources.TextToday + ", " + location,
                "5 days, " + location,
                AppResources.TextToday + ", " + cursor,
                "5 days, " + cursor
            };
            pickMode.Values = new List<eMode> { eMode.Today_at_my_location, eMode.Five_days_at_my_location, eMode.Today_at_mapcursor, eMode.Five_days_at_mapcorsor };
            pickMode.SelectedItem = App.Settings.WeatherMode;
            // Each new choice is stored in the settings before the forecast for it is fetched.
            pickMode.OnNewValue += (mode) =>
            {
                App.Settings.WeatherMode = mode;
                UpdateWeather();
            };
            vStack.Children.Add(pickMode);

            lstWeather = new ListView
            {
                ItemTemplate = new DataTemplate(() => new WeatherListviewItem(50)),
                HasUnevenRows = true,
                SeparatorVisibility = SeparatorVisibility.None
            };
            // Display only: no row stays selected.
            lstWeather.ItemSelected += (s, e) => lstWeather.SelectedItem = null;
            vStack.Children.Add(lstWeather);

            lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent, HorizontalOptions = LayoutOptions.EndAndExpand };
            vStack.Children.Add(lblMessage);

            // The forecast at the cursor follows the cursor.
            MapCursor.OnCursorChanged -= MapCursor_OnCursorChanged;
            // Removing the handler first keeps this page subscribed at most once, so one cursor
            // move never starts two requests.
            MapCursor.OnCursorChanged += MapCursor_OnCursorChanged;
            Content = vStack;
            UpdateWeather();
        }

        /// <summary>
        /// In the two modes at my position a cursor move changes nothing, so no request is made.
        /// </summary>
        void MapCursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
        {
            if (IsAtCursor(pickMode.SelectedItem))
                UpdateWeather();
        }

        static bool IsAtCursor(eMode mode) => mode == eMode.Today_at_mapcursor || mode == eMode.Five_days_at_mapcorsor;

        /// <summary>
        /// The position to show data for: the map cursor, or my position (the current fix, else
        /// the last one known). Null, with the reason shown, when there is none.
        /// </summary>
        internal static Coordinate Position(bool atcursor, Label message)
        {
            // With atcursor set, only the stored cursor location counts. Otherwise the live fix is
            // used while MyLocation.IsOk, else MyLastLocation.
            Coordinate coo;
            if (atcursor)
                coo = App.Settings.CursorLocation;
            else
                coo = App.GpsListener.MyLocation.IsOk ? App.GpsListener.MyLocation.Location : App.Settings.MyLastLocation;
            if (Coordinate.IsCoordinateOk(coo))
                return coo;
            // The reason goes into the label the caller passes in; the caller clears its list when
            // it gets null.
            message.Text = atcursor ? AppResources.MessageSetCursor : AppResources.TextNoGpsPosition;
            return null;
        }

        async void UpdateWeather()
        {
            var mode = pickMode.SelectedItem;
            var coo = Position(IsAtCursor(mode), lblMessage);
            if (coo == null)
            {
                lstWeather.ItemsSource = null;
                return;
            }
            // A new portal for each request carries the mode, which decides between today and five
            // days.
            IWeather portal = new OpenWeathermapOrg { Mode = mode };
            // Task.Run keeps the network call off the UI thread, and the code after the await
            // updates the views. The check below compares only the mode. If Today is picked and
            // then 5 days, a late Today answer is dropped.
            var w = await Task.Run(() => portal.GetWeather(coo));
            // Only the answer to the newest request is shown.
            if (mode != pickMode.SelectedItem)
                return;
            // An empty error means the forecasts are valid.
            if (string.IsNullOrEmpty(w.error))
            {
                lstWeather.ItemsSource = w.forecasts;
                // When the service names no place, the coordinate (or its address) is shown with
                // the portal's description.
                string place = string.IsNullOrEmpty(w.place) ? coo.ToStringAddressOrCoordinate() : w.place;
                lblMessage.Text = $"{place} ({portal.Description})";
            }
            else
            {
                // On an error the old forecasts are cleared, so they are never shown under the
                // error text.
                lstWeather.ItemsSource = null;
                lblMessage.Text = w.error;
            }
        }

        /// <summary>
        /// Before InitView the controls are null, so a refresh only happens once the tab has been
        /// built.
        /// </summary>
        public void Show()
        {
            if (Content != null)
                UpdateWeather();
        }

        public void Help()
        {
        }

        public IMarkEx Markex { get; set; }

        /// <summary>
        /// Nothing waits to be saved: the mode is written to the settings as soon as it is picked.
        /// </summary>
        public bool Save()
        {
            return true;
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }
    }
}
