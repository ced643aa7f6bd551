/*
 * Imports one file or URL handed over from another app, downloading it first when it is a web URL.
 * The target is the selected database and category, or else the active database with no category.
 * Each time the page appears for a web URL, it fetches the download size and adds it to the info
 * text. Start hands the work to Import, which reports through ShowMessage. Leaving the page sets
 * _cancel, which ShowMessage returns to its caller as false.
 */
using LanraVia;
using LanraVia.Db;
using System;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class ImportFilePage : ContentPage
    {
        ViewModel _viewmodel;
        Categorie _cat;
        string _fileOrUrl;
        /// <summary>
        /// Fixed at construction from whether the input is a web URL; it picks download or direct
        /// import.
        /// </summary>
        bool _needDownloading;
        /// <summary>
        /// True while the page is hidden; read by ShowMessage.
        /// </summary>
        bool _cancel;

        Button btnStart;
        Label lblMessage, lblInfo;
        ActivityIndicator _busyIndicator;

        public ImportFilePage(string fileorurl)
        {
            Title = "Import";
            Icon = (FileImageSource) HelperXF.IconFileName("importfiles");

            // files intent/share from other app 
            if (App.AllMyData.SelectedDb != null)
            {
                _viewmodel = App.AllMyData.SelectedDb;
                _cat = App.AllMyData.SelectedCat;
            }
            else
            {
                _viewmodel = App.AllMyData.ActiveDb;
            }
            if (fileorurl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                fileorurl = fileorurl.Replace("file://", "");
            }
            _fileOrUrl = fileorurl;
            _needDownloading = fileorurl.IsWebUrl();

            var layout = new Grid
            {
                Padding = new Thickness(10, 10, 10, 10),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star }
                }
            };
            // Later controls take the next rows through ++rows; the info and message labels span
            // both columns.
            int rows = -1;

            lblInfo = new Label
            {
                Style = Styles.QvmTextLabelStyleAccent,
                VerticalOptions = LayoutOptions.Start,
                MinimumHeightRequest = 30
            };
            layout.Children.Add(lblInfo, 0, 2, ++rows, rows + 1);
            string destInfo = FilesPage.GetDestInfo(_viewmodel, _cat);

            // The info text shows the optional download prefix and the destination, then the
            // input. UrlInfo appends the size later.
            lblInfo.Text = (_needDownloading ? "Download and " : "") + destInfo;
            lblInfo.Text += "\n\n" + _fileOrUrl + "\n";

            btnStart = new Button
            {
                Text = "Start",
            };
            btnStart.Clicked += new EventHandler(btnStart_Clicked);

            _busyIndicator = new ActivityIndicator();

            var stackb = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 10,
                Children = { btnStart, _busyIndicator }
            };
            layout.Children.Add(stackb, 0, ++rows);

            lblMessage = new Label
            {
                Style = Styles.QvmTextLabelStyleAccent,
                Text = "",
                VerticalOptions = LayoutOptions.Start,
            };
            layout.Children.Add(lblMessage, 0, 2, ++rows, rows + 1);

            _cancel = false;
            Disappearing += ImportFilePage_Disappearing;
            Appearing += ImportFilePage_Appearing;
            
            Content = layout;
        }

        /// <summary>
        /// Clears _cancel so progress reporting works again after returning, and queries the size
        /// on each appearance.
        /// </summary>
        private void ImportFilePage_Appearing(object sender, EventArgs e)
        {
            _cancel = false;
            if (_needDownloading) UrlInfo();
        }

        private void ImportFilePage_Disappearing(object sender, EventArgs e)
        {
            _cancel = true;
        }

        /// <summary>
        /// Import's progress callback. The started status disables Start, runs the spinner and
        /// appends any nonzero percent, so message m at 42 shows "m 42%". Completed re-enables
        /// Start and adds " - Done." to non-empty text. The UI work is posted to the main thread,
        /// but the return value is read at once: false after the page has disappeared.
        /// </summary>
        private bool ShowMessage(string message, eReportStatus status = default(eReportStatus), int percent = 0)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (status == eReportStatus.started)
                {
                    btnStart.IsEnabled = false;
                    _busyIndicator.IsRunning = true;
                    if (percent != 0) message += String.Format(" {0}%", percent);
                }
                else
                {
                    _busyIndicator.IsRunning = false;
                }
                if (status == eReportStatus.completed)
                {
                    btnStart.IsEnabled = true;
                    if (!string.IsNullOrEmpty(message)) message+= " - Done.";
                }
                lblMessage.Text = message;
            });
            return !_cancel;
        }

        private async System.Threading.Tasks.Task UrlInfo()
        {
            ShowMessage("Checking filesize", eReportStatus.started);
            long length = await HelperWeb.DownloadFileSize(_fileOrUrl);
            // The empty message stops the spinner and re-enables Start without adding " - Done.".
            ShowMessage(string.Empty, eReportStatus.completed);

            lblInfo.Text += "Size of download: " 
                +  LanraVia.Geo.Units.FormatSizeMem(length, LanraVia.Geo.Units.eSizeUnit.kByte) + "\n";
        }

        private async void btnStart_Clicked(object sender, System.EventArgs e)
        {
            Import import = new Import(_viewmodel, _cat,
               new ReportProgressDelegate(ShowMessage), this);
            if (_needDownloading)
            {
                // Import derives the destination path from the URL.
                string dest = Import.GetDownloadDestFile(_fileOrUrl);
                await import.Download(_fileOrUrl, dest, false);
            }
            else
            {
                await import.ImportSingleFile(_fileOrUrl, true);
            }
        }
    }
}
