/*
 * Tab page that lists tide forecasts for either the map cursor or the own location. InitView
 * builds the controls once and subscribes to cursor changes. It then loads data, and every picker,
 * date or cursor change triggers a new load as well. UpdateTides picks a coordinate from the
 * chosen source, fetches the forecast from TidesMareaApi on a worker task, binds the forecasts to
 * the list and reports place or error in the message label. The remaining ITabbedPageControl
 * members do nothing beyond returning fixed results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Maps;
using xf = Xamarin.Forms;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using LanraVia.Portal.Weather;

namespace BraroTec.GPS
{
    public class TidesMareaControl : xf.ContentPage, ITabbedPageControl
    {
        #region Controls
        xf.Label lblMessage;
        xf.ListView lstTides;
        OptionPicker<int> pickWhere;
        OptionPicker<double> pickTZ;
        xf.DatePicker dateTides;
        #endregion

        IWeather _portal;

        #region interface ITabbedPageControl

        public event OnDirtyDelegate OnDirty;

        public string IconName { get; } = "tides";

        /// <summary>
        /// Only title and icon are set here; the controls are built later in InitView.
        /// </summary>
        public TidesMareaControl()
        {
            Title = "Tides";
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        /// <summary>
        /// The Content null check turns every call after the first into a no-op.
        /// </summary>
        public void InitView()
        {
            if (Content is null)
            {
                var vStack = new xf.StackLayout()
                {
                    Orientation = xf.StackOrientation.Vertical,
                    Padding = 12
                };

                // Label and control column widths are shared by all rows, so the columns line up.
                int lColWidth = 70, cColWidth = 220;

                // --- Reference -------------------------------------------------
                pickWhere = new OptionPicker<int>(AppResources.TextLocation, lColWidth, cColWidth);
                pickWhere.ValueLabels = new List<string>()
                {
                    AppResources.SaveWpCursor,
                    AppResources.AppBarLocationButtonText
                };
                // 1 stands for the cursor and 2 for the own location; UpdateTides tests exactly
                // these values.
                pickWhere.Values = new List<int>()
                {
                    1, 2
                };
                pickWhere.SelectedItem = 2; // MyLocation
                pickWhere.OnNewValue += new OptionPicker<int>.ValueChangedDelegate((v) => UpdateTides());

                vStack.Children.Add(pickWhere);
                // --- Timezone --------------------------------------------------
                pickTZ = new OptionPicker<Double>(AppResources.TextTimezone, lColWidth, cColWidth);
                var zones = new List<string>()
                {
                    "UTC -12",
                    "UTC -11",
                    "UTC -10",
                    "UTC -9",
                    "UTC -8",
                    "UTC -7",
                    "UTC -6",
                    "UTC -5",
                    "UTC -4",
                    "UTC -3",
                    "UTC -2",
                    "UTC -1",
                    "UTC",
                    "UTC +1",
                    "UTC +2",
                    "UTC +3",
                    "UTC +4",
                    "UTC +5",
                    "UTC +6",
                    "UTC +7",
                    "UTC +8",
                    "UTC +9",
                    "UTC +10",
                    "UTC +11",
                    "UTC +12",
                    "UTC +13"
                };
                // The offset is truncated to whole hours, e.g. +5.5 becomes 5, and marks "UTC +5"
                // at index 5 + 12 = 17. Offsets outside -12..13 fall back to 0, and no entry is
                // marked.
                int lhdif = (int)HelperX.GetCurrentTimeZoneOffsetHours();
                if (lhdif < -12 || lhdif > 13)
                {
                    lhdif = 0; // no local
                }
                else
                {
                    // Mark local
                    zones[lhdif + 12] += " (local)";
                }
                pickTZ.ValueLabels = zones;
                // Values line up by index with the 26 labels from -12 to +13.
                pickTZ.Values = new List<Double>()
                {
                    -12, -11 ,-10 ,-9 ,-8, -7, -6, -5, -4, -3, -2, -1, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13
                };
                // Preselects the local offset, or 0 (UTC) when it was out of range.
                pickTZ.SelectedItem = lhdif;
                pickTZ.OnNewValue += new OptionPicker<double>.ValueChangedDelegate((v) => UpdateTides());
                // --- date ----------
                dateTides = new xf.DatePicker()
                {
                    Date = DateTime.Today,
                    Style = Styles.QvmTextNormalStyle,
                    HorizontalOptions = xf.LayoutOptions.Start,
                    WidthRequest = cColWidth
                };
                dateTides.DateSelected += (object s, xf.DateChangedEventArgs e) =>
                {
                    UpdateTides();
                };

                // line 3 date and time
                var hStack3 = new xf.StackLayout()
                {
                    Orientation = xf.StackOrientation.Horizontal
                };
                hStack3.Children.Add(new xf.Label() { Style = Styles.QvmTextLabelStyle, Text = AppResources.ParameterDate, WidthRequest = lColWidth });
                hStack3.Children.Add(dateTides);
                vStack.Children.Add(hStack3);

                // --- Forecast -----------------------------------------------
                lstTides = new xf.ListView()
                {
                    ItemTemplate = new xf.DataTemplate(() =>
                    {
                        return new WeatherListviewItem(30);
                    }),
                    HasUnevenRows = true,
                    SeparatorVisibility = xf.SeparatorVisibility.None
                };
                vStack.Children.Add(lstTides);

                // Clearing the selection right away keeps the rows display-only.
                lstTides.ItemSelected += (object s, xf.SelectedItemChangedEventArgs e) =>
                {
                    lstTides.SelectedItem = null;
                };

                // --- Message ------------------------------------------------
                lblMessage = new xf.Label()
                {
                    Style = Styles.QvmTextLabelStyleAccent,
                    Text = "",
                    HorizontalOptions = xf.LayoutOptions.EndAndExpand,
                    VerticalOptions = xf.LayoutOptions.Center
                };
                vStack.Children.Add(lblMessage);

                // Removing before adding keeps at most one handler of this page on the event.
                MapCursor.OnCursorChanged -= MapCursor_OnCursorChanged;
                MapCursor.OnCursorChanged += MapCursor_OnCursorChanged;
                Content = vStack;
                // The first load runs after all controls exist, since UpdateTides reads pickWhere
                // and writes lstTides and lblMessage.
                UpdateTides();
            }
        }


        /// <summary>
        /// Every cursor change reloads, even when the own location is the selected source.
        /// </summary>
        private void MapCursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
        {
            UpdateTides();
        }

        /// <summary>
        /// The chosen source sets coo, and a message is shown when it has no usable position. The
        /// fetch runs only when coo.IsOk; otherwise the list keeps its previous items.
        /// </summary>
        async void UpdateTides()
        {
            RequestedWeather w;
            Coordinate coo = new Coordinate();

            // The portal is fetched again on each call, and its Description later labels the
            // result.
            _portal = TidesMareaApi.Instance();
            if (pickWhere.SelectedItem == 1)
            {
                // Cursor was selected
                if (App.Settings.CursorLocation.IsOk)
                {
                    coo = App.Settings.CursorLocation;
                }
                else
                {
                    ShowMessage(AppResources.MessageSetCursor, eReportStatus.cancelled);
                }
            }
            else if (pickWhere.SelectedItem == 2)
            {
                if (App.GpsListener.MyLocation.IsOk)
                {
                    coo = App.GpsListener.MyLocation.Location;
                }
                else
                {
                    // Without a current GPS fix the last stored location is used before giving up.
                    coo = App.Settings.MyLastLocation;
                    if (!coo.IsOk)
                        ShowMessage(AppResources.TextNoGpsPosition, eReportStatus.cancelled);
                }
            }

            if (coo.IsOk)
            {
                w = null;
                // The fetch runs on a worker task; awaiting it returns to the calling context
                // before ItemsSource is set.
                await Task.Run(async () =>
                {
                    w = await _portal.GetWeather(coo);
                });
                // An empty error means success. The message then shows the portal's place, or the
                // coordinate text when no place came back.
                if (string.IsNullOrEmpty(w.error))
                {
                    lstTides.ItemsSource = w.forecasts;
                    string coos = string.IsNullOrEmpty(w.place) ? coo.ToStringAddressOrCoordinate() : w.place;
                    ShowMessage($"{coos} ({_portal.Description})", eReportStatus.ok);
                }
                else ShowMessage(w.error, eReportStatus.error);
            }
        }

        /// <summary>
        /// Sets the label text on the main thread, so it can be called from any thread; it returns
        /// true every time.
        /// </summary>
        private bool ShowMessage(string message, eReportStatus status)
        {
            xf.Device.BeginInvokeOnMainThread(() =>
            {
                lblMessage.Text = message;
            });
            return true;
        }
        // Wird vom 'Fenster-System' beim einblenden der Registerkarte aufgerufen
        public void Show()
        {
        }
        public void Help()
        {
        }

        public IMarkEx Markex { get; set; }

        /// <summary>
        /// Nothing is stored, so Save reports success every time.
        /// </summary>
        public bool Save()
        {
            return true;
        }

        private bool Dirty { get; set; }

        /// <summary>
        /// No tab commands are handled; every command returns false.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }
        #endregion
    }
}
