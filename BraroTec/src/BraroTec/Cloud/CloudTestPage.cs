/*
 * Shows a test page with one button per cloud provider, and on a tap signs in to that provider and
 * reports the result in a status line. InitView builds the buttons, a status label and a busy
 * indicator, and keeps the label and indicator in fields so LoginCloud can update them later. A
 * tap calls LoginCloud with a provider value. LoginCloud creates the service through App.HelperOS,
 * connects, and then writes either the account info or the provider's own status text into the
 * label.
 */
using System;
using Xamarin.Forms;
using LanraVia.Live.Cloud;
using BraroTec.Helper;
using static LanraVia.Db.IExternalDataProvider;

namespace BraroTec.Cloud
{
    public class CloudTestPage : Xamarin.Forms.ContentPage
    {
        /// <summary>
        /// Status line that LoginCloud writes to; it is only created inside InitView, so it stays
        /// null until InitView has run.
        /// </summary>
        Label _status;
        ActivityIndicatorEx _busyIndicator;


        public CloudTestPage()
        {
            Title = "CloudTestPage";
            IconImageSource = HelperXF.ImageSourceFromResource("info");
            InitView();
        }

        public void InitView()
        {
            // InitView only builds the view when no Content is set yet, so calling it again does
            // not stack up duplicate buttons or replace the fields.
            if (this.Content == null)
            {
                var drop1Button = new Xamarin.Forms.Button()
                {
                    Text = "DropBox",
                    HorizontalOptions = LayoutOptions.Start,
                };
                drop1Button.Clicked += (s, e) =>
                {
                    LoginCloud(Providers.DropBox);
                };

                var drop2Button = new Xamarin.Forms.Button()
                {
                    Text = "OneDrive",
                    HorizontalOptions = LayoutOptions.Start,
                };
                drop2Button.Clicked += (s, e) =>
                {
                    LoginCloud(Providers.OneDrive);
                };

                // The Box and GoogleDrive buttons are created disabled, so their Clicked handlers
                // cannot fire until IsEnabled is set to true.
                var drop3Button = new Xamarin.Forms.Button()
                {
                    Text = "Box",
                    HorizontalOptions = LayoutOptions.Start,
                    IsEnabled = false
                };
                drop3Button.Clicked += (s, e) =>
                {
                    LoginCloud(Providers.Box);
                };

                var drop4Button = new Xamarin.Forms.Button()
                {
                    Text = "GoogleDrive",
                    HorizontalOptions = LayoutOptions.Start,
                    IsEnabled = false
                };
                drop4Button.Clicked += (s, e) =>
                {
                    LoginCloud(Providers.GoogleDrive);
                };

                _status = new Label()
                {
                    Text = "...",
                    VerticalOptions = LayoutOptions.Center,
                };

                _busyIndicator = new ActivityIndicatorEx()
                {
                    IsVisible = false,
                };


                var stattus = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Children =
                    {
                        _status,
                        _busyIndicator,
                    },
                };
                var bottons = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(10),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Children =
                    {
                        drop1Button,
                        drop2Button,
                        drop3Button,
                        drop4Button,
                        stattus,
                    }
                };

                Content = bottons;
            }
        }

        /// <summary>
        /// Runs on the UI thread from a button tap. The indicator is switched on first and switched
        /// off after either branch, so both success and failure leave it stopped.
        /// </summary>
        private async void LoginCloud(Providers whichone)
        {
            _status.Text = "Connecting to " + whichone;
            _busyIndicator.SetRunning(true);

            // The provider is created again on every tap, with an empty second argument, so no
            // connection state is kept between taps.
            var provider = App.HelperOS.CreateCloudServices(whichone, "");
            if (await provider.Connect() == true)
            {
                var info = await provider.GetAccountInfo();
                _status.Text = whichone + ", " + info;
            }
            else
            {
                // On a failed Connect, the reason is read from the provider through the
                // IExternalDataProvider interface instead of from the cloud service type.
                _status.Text = ((LanraVia.Db.IExternalDataProvider)provider).StatusText;
            }
            _busyIndicator.SetRunning(false);
        }
    }
}
