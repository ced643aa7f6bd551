/*
 * Runs an FTP server on the device so files can be pushed in and imported. Turning the switch on
 * starts the server on _port, rooted at App.AllMyData.RootFolder, subscribes to its message,
 * file-added and file-deleted events, starts a 10-minute inactivity timer and keeps the screen on.
 * Turning it off unsubscribes, stops the server and releases the screen. Every server event sets
 * _stayAlive, which the timer clears on each tick. Leaving the page turns the switch off, which
 * goes through the same Toggled handler.
 */
using System;
using LanraVia.Live.Ftp;
using LanraVia.Localization;
using Xamarin.Forms;
using System.IO;
using System.Linq;
using LanraVia.Xml;
using LanraVia.Db;
using LanraVia;

namespace BraroTec.Db
{
    public class FilesFtpServerPage : ContentPage
    {
        ViewModel _viewmodel;
        Categorie _cat;
        IFtpServer _ftpServer;

        public FilesFtpServerPage(ViewModel viewmodel, Categorie cat)
        {
            Title = "FTP-Server";
            Icon = HelperXF.IconFileName("ftp");
            _viewmodel = viewmodel;
            _cat = cat;

            _ftpServer = DependencyService.Get<IFtpServer>();

            var grid = new Grid
            {
                Padding = 10,
                ColumnDefinitions =
                    {
                        new ColumnDefinition{ Width = GridLength.Auto},
                        new ColumnDefinition()
                    },
                RowDefinitions =
                    {
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                        new RowDefinition { Height = GridLength.Auto },
                    }
            };
            // Starts at -1 so the first ++row is row 0.
            int row = -1;

            tswGPS = new Switch { IsToggled = false };
            // The switch sits in column 1 and its label in column 0 of the same row. The label's
            // trailing spaces widen the auto-sized first column.
            grid.Children.Add(tswGPS, 1, ++row);
            grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.FtpActivateServer + "          ", VerticalOptions = LayoutOptions.Center }, 0, row);
            tswGPS.Toggled += tswGPS_Toggled;

            lblInfo = new Label { Style = Styles.QvmTextLabelStyleAccent, VerticalOptions = LayoutOptions.Start, MinimumHeightRequest = 30 };
            lblInfo.Text = FilesPage.GetDestInfo(_viewmodel, _cat);
            grid.Children.Add(lblInfo, left: 0, right: 2, top: ++row, bottom: row + 1);

            lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent};
            // _port is already 1234 here because field initializers run before the constructor
            // body.
            lblMessage.Text = string.Format(AppResources.FtpHint, _port);
            grid.Children.Add(lblMessage, left: 0, right: 2, top: ++row, bottom: row + 1);

            Content = grid;
        }

        Label lblInfo;
        Label lblMessage;
        Switch tswGPS;
        int _port = 1234;
        bool _stayAlive;

        private void tswGPS_Toggled(object sender, ToggledEventArgs e)
        {
            if((sender as Switch).IsToggled)
            {
                // Resetting the switch raises Toggled again with IsToggled false, which runs the
                // off branch. The return keeps the server from starting.
                if(!App.HelperOS.IsConnectedInternet(true))
                {
                    lblMessage.Text = AppResources.FtpEnableWifi;
                    tswGPS.IsToggled = false;
                    return;
                }

                _ftpServer.Start(_port, App.AllMyData.RootFolder);
                _ftpServer.OnMessage += _ftpServer_OnMessage;
                _ftpServer.OnFileAdded += _ftpServer_OnFileAdded;
                _ftpServer.OnFileDeleted += _ftpServer_OnFileDeleted;

                // Device.StartTimer keeps calling the callback on the main thread for as long as
                // it returns true.
                Device.StartTimer(TimeSpan.FromMinutes(10), AutoDisconnectTimerCallback);

                App.HelperOS.KeepScreenOn = true;
            }
            else
            {
                _ftpServer.OnMessage -= _ftpServer_OnMessage;
                _ftpServer.OnFileAdded -= _ftpServer_OnFileAdded;
                _ftpServer.OnFileDeleted -= _ftpServer_OnFileDeleted;
                _ftpServer.Stop();

                App.HelperOS.KeepScreenOn = false;
            }
        }

        /// <summary>
        /// Keeps the server alive for one more period if any event set _stayAlive since the last
        /// tick. For example, with activity at minute 3, the tick at 10 clears the flag and
        /// continues. If nothing happens before the tick at 20, the switch is turned off and false
        /// ends the timer, so the server closes 10 to 20 minutes after the last activity.
        /// </summary>
        bool AutoDisconnectTimerCallback()
        {
            if(_stayAlive)
            {
                _stayAlive = false;
                return true;
            }

            // Going through the switch runs the Toggled off branch, which stops the server and
            // removes the handlers.
            tswGPS.IsToggled = false;
            ShowMessage("Autoclosing connection because of inactivity.", LanraVia.eReportStatus.STARTED);
            return false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops the server whenever the page is left, via the Toggled handler.
            tswGPS.IsToggled = false;
        }

        /// <summary>
        /// Classifies the deleted file by its name. A database file also has its entry removed from
        /// App.AllMyData when one matches the full path case-insensitively. Maps and other files
        /// only produce a message.
        /// </summary>
        void _ftpServer_OnFileDeleted(string path)
        {
            try
            {
                _stayAlive = true;
                // The bare file name is used for classification and messages, while the full path
                // is used for the database match.
                string file = System.IO.Path.GetFileName(path);

                if (file.IsMapCacheFile())
                {
                    ShowMessage("Map-cache was deleted " + file, LanraVia.eReportStatus.STARTED);
                }
                else if (file.IsDbFile())
                {
                    var db = App.AllMyData.AllDBs.FirstOrDefault(db0 => db0.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
                    if (db != null)
                    {
                        App.AllMyData.Delete(db);
                        ShowMessage("Datatase was deleted: " + db.Name, LanraVia.eReportStatus.STARTED);
                    }
                    else
                    {
                        ShowMessage("Can't delete " + file, LanraVia.eReportStatus.STARTED);
                    }
                }
                else if (file.IsMapFile())
                {
                    ShowMessage("Map was deleted " + file + "\nHint: References in databases to this map were not deleted.", LanraVia.eReportStatus.STARTED);
                }
                else
                {
                    ShowMessage("File was deleted " + file, LanraVia.eReportStatus.STARTED);
                }
            }
            catch (Exception ex)
            {
                ShowMessage(LanraVia.HelperX.CreateExeptionMessage(ex), LanraVia.eReportStatus.RED);
            }
        }

        /// <summary>
        /// Each added file gets a new Import bound to this page's viewmodel, category and message
        /// callback.
        /// </summary>
        void _ftpServer_OnFileAdded(string file)
        {
            try
            {
                _stayAlive = true;

                Import import = new Import(_viewmodel, _cat, ShowMessage, this);
                import.ImportSingleFile(file, false);
            }
            catch (Exception ex)
            {
                ShowMessage(LanraVia.HelperX.CreateExeptionMessage(ex), LanraVia.eReportStatus.RED);
            }
        }

        private void _ftpServer_OnMessage(string message)
        {
            _stayAlive = true;

            // Ping messages still count as activity but are not shown.
            if (!message.StartsWith("ping"))
                ShowMessage(message, LanraVia.eReportStatus.STARTED);
        }

        /// <summary>
        /// Server events may arrive off the main thread, so the label update is posted there.
        /// Status and percent are ignored, and the method always returns true.
        /// </summary>
        bool ShowMessage(string message, LanraVia.eReportStatus status = LanraVia.eReportStatus.STARTED, int percent = 0)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblMessage.Text = message;
            });

            return true;
        }
    }
}
