/*
 * A tab page for sharing the device's own location: it edits the sharing settings and sends the
 * current position on demand. InitView builds the form once, and each field's change handler
 * writes valid input straight into App.Settings, so nothing waits for Save. The "share now" button
 * passes the stored UID, current location, name, typed keys and message to the share client. Its
 * callback stores any new record id the server returns as ShareMyUID, so later shares send that
 * id. The status label shows the client's last result followed by the stored UID.
 */
namespace BraroTec.Live
{
    using BraroTec.Helper;

    using LanraVia;
    using LanraVia.Db;
    using LanraVia.Live;
    using LanraVia.Live.Azure;
    using LanraVia.Localization;

    using System;
    using System.Threading.Tasks;

    using Xamarin.Forms;

    public class ShareControl : ContentPage, ITabbedPageControl
    {
        /// <summary>
        /// Host page handed to the constructor.
        /// </summary>
        private Page _page;
        private Label lblMessage;
        private Switch tswShare;
        private Entry txtIntervall;
        private Entry txtName;
        private Entry txtShared;
        private Entry txtMessage;
        ActivityIndicator _busyIndicator;

        /// <summary>
        /// Only the title and icon are set here; the controls are created later by InitView.
        /// </summary>
        public ShareControl(Page page)
        {
            _page = page;
            Title = AppResources.TextShare;
            Icon = (FileImageSource)HelperXF.IconFileName("teilen");
        }

        public void Help()
        {
            HelperXF.Help(Title, AppResources.ShareHint, "20_overview:70_live");
        }

        public void InitView()
        {
            // The form is built only while Content is null, so repeated InitView calls keep the
            // existing controls and handlers instead of adding a second set.
            if (this.Content == null)
            {
                // A fixed 130-unit label column and a star input column, with seven auto rows:
                // switch, interval, name, keys, message, button and status label.
                var grid = new Grid() {Padding = new Thickness(10)};

                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130, GridUnitType.Absolute) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Starting at -1 puts the first control in row 0; each label then reuses the row
                // its control just advanced to.
                var row = -1;
                tswShare = new Switch { IsToggled = App.Settings.ShareMyLocation };
                tswShare.Toggled += (s, e) =>
                                        {
                                            App.Settings.ShareMyLocation = tswShare.IsToggled;
                                        };
                grid.Children.Add(tswShare, 1, ++row);
                grid.Children.Add(new Label {Style = Styles.QvmTextLabelStyle, Text = AppResources.ShareMyLocation + "          " , VerticalOptions = LayoutOptions.Center}, 0, row);

                // The setting is stored in seconds but shown in whole minutes, and integer
                // division drops the remainder: 150 seconds shows as 2.
                txtIntervall = new Entry {Text = (App.Settings.ShareIntervallSeconds/60).ToString(), Keyboard = Keyboard.Numeric, WidthRequest = 100, HorizontalOptions = LayoutOptions.Start};
                txtIntervall.TextChanged += (s, e) =>
                                            {
                                                int value;
                                                // Text that does not parse as an int, such as an
                                                // empty field or "1.5", leaves the setting
                                                // unchanged; "5" stores 300 seconds.
                                                if (int.TryParse(txtIntervall.Text, out value))
                                                {
                                                    App.Settings.ShareIntervallSeconds = value * 60;
                                                }
                                            };
                grid.Children.Add(txtIntervall, 1, ++row);
                grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.ShareIntervall, VerticalOptions = LayoutOptions.Center}, 0, row);

                
                txtName = new Entry { Text = App.Settings.ShareMyID , HorizontalOptions = LayoutOptions.FillAndExpand};
                txtName.TextChanged += (s, e) =>
                                            {
                                                // Blank or whitespace-only text is not stored, so
                                                // clearing the field keeps the last non-blank name
                                                // in the settings.
                                                if (!string.IsNullOrWhiteSpace(txtName.Text))
                                                {
                                                    App.Settings.ShareMyID = txtName.Text;
                                                }
                                            };
                grid.Children.Add(txtName, 1, ++row);
                grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = "Name", VerticalOptions = LayoutOptions.Center}, 0, row);

                txtShared = new Entry { Text = App.Settings.SharedKeys, HorizontalOptions = LayoutOptions.FillAndExpand };
                txtShared.TextChanged += (s, e) =>
                                                {
                                                    // Only text that HelperAzure.IsProperKeyList accepts
                                                    // replaces the stored keys; other text stays in the
                                                    // field without being saved.
                                                    if (HelperAzure.IsProperKeyList(txtShared.Text))
                                                    {
                                                        App.Settings.SharedKeys = txtShared.Text;
                                                    }
                                                };
                grid.Children.Add(txtShared, 1, ++row);
                grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.SharedKeys, VerticalOptions = LayoutOptions.Center }, 0, row);

                txtMessage = new Entry { Text = App.Settings.ShareMessage, HorizontalOptions = LayoutOptions.FillAndExpand };
                txtMessage.TextChanged += (s, e) =>
                                       {
                                           // As with the name, a blank message leaves the previous
                                           // stored message in place.
                                           if (!string.IsNullOrWhiteSpace(txtMessage.Text))
                                           {
                                               App.Settings.ShareMessage = txtMessage.Text;
                                           }
                                       };
                grid.Children.Add(txtMessage, 1, ++row);
                grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.TextSendMyStatus, VerticalOptions = LayoutOptions.Center }, 0, row);


                var btnShareNow = new Button
                                      {
                                          Text = AppResources.ShareNow,
                                          HorizontalOptions = LayoutOptions.Start
                                      };
                btnShareNow.Clicked += btnShareNow_Clicked;
                grid.Children.Add(btnShareNow, 0, ++row);

                lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent };
                // The status label spans both columns in the last row; the end indexes 2 and row+1
                // are exclusive.
                grid.Children.Add(lblMessage, 0, 2, ++row, row+1);

                // The first status shown is the share client's last result, followed by the stored
                // UID on a second line.
                ShowMessage(App.GpsListener.MyLocation.ShareClient.LastResult.Status + "\n" + App.Settings.ShareMyUID, eReportStatus.Complete);

                Content = grid;
            }
        }

        private async void btnShareNow_Clicked(object sender, EventArgs e)
        {
            // Runs when the share call reports back: a non-null NewRecordId replaces ShareMyUID,
            // so a first share with no UID yet receives one that later shares reuse.
            Action<AzureResult> action = (result) =>
                {
                    if (result.NewRecordId != null)
                    {
                        App.Settings.ShareMyUID = result.NewRecordId;
                    }
                    ShowMessage(App.GpsListener.MyLocation.ShareClient.LastResult.Status + "\n" + App.Settings.ShareMyUID, eReportStatus.Complete);
                };

            // Keys are read from the field rather than from App.Settings.SharedKeys, so the text
            // as typed is sent even when IsProperKeyList did not store it.
            var keys = txtShared.Text;
            await App.GpsListener.MyLocation.ShareClient.ShareMyLocation(App.Settings.ShareMyUID, App.GpsListener.MyLocation.Location, App.Settings.ShareMyID, keys, action, App.Settings.ShareMessage);

        }

        /// <summary>
        /// The label is set through the main-thread dispatcher, since this is also reached from the
        /// share callback; the status argument does not change the output and the result is always
        /// true.
        /// </summary>
        bool ShowMessage(string message, eReportStatus status)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblMessage.Text = message;
            });

            return true;

        }
        public void Show()
        {
        }

        public IMarkEx Markex { get; set; }

        /// <summary>
        /// Nothing is left to store here, because every edit was already written to App.Settings by
        /// the field handlers.
        /// </summary>
        public bool Save()
        {
            return true;
        }

        bool Dirty { get; set; }

        /// <summary>
        /// No tab command is handled; every command returns false.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }

    }
}
