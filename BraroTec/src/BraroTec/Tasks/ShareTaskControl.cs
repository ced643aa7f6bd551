/*
 * Shares the current Selection in one of three ways: as a GPX file, as a qmp package file, or sent
 * over NetDrop to a device found by scanning. The chosen way is stored in App.Settings.ShareFormat
 * (0 GPX, 1 qmp, 2 NetDrop), which preselects the radio button next time. Start checks the
 * ShareData permission. It then either writes a file and passes it to the platform share dialog,
 * or sends to the device picked in the NetDrop panel. That panel's picker is filled by CheckDest,
 * which picks the device again by its name, kept in the static _lastChoice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using BraroTec.Helper;
using LanraviaApp = BraroTec.License.AccountManager;
using LanraVia.Declares;
using GarviVel;
using BraroTec.License;
using LanraVia.Xml;
using LanraVia;
using LanraVia.Localization;
using Xamarin.Essentials;
using LanraVia.Packages;
using static LanraVia.Db.EnumsConsts;
using static BraroTec.Helper.StandardLayouts;

namespace BraroTec.Tasks
{
    public class ShareTaskControl : Xamarin.Forms.Frame
    {
        Xamarin.Forms.Button _startButton;

        LanraVia.Db.Selection _selection;

        Xamarin.Forms.View _netdropstack;
        Xamarin.Forms.RadioButton rbNetdrop;
        Xamarin.Forms.RadioButton rbQmp;
        Xamarin.Forms.RadioButton rbGpx;
        /// <summary>
        /// Static, so the name of the last chosen device outlives this control and preselects it in
        /// the next one.
        /// </summary>
        static string _lastChoice;
        /// <summary>
        /// Set only by the device picker's handler; while it is null, SendNetdrop does nothing.
        /// </summary>
        IExternalDataProvider _netdropDest;
        ReportProgressControl progress;
        Xamarin.Forms.Button btnRefresh;
        Helper.OptionPicker<IExternalDataProvider> destpicker;
        /// <summary>
        /// Set by GetDeviceList when a scan fails; CheckDest shows it instead of the "no device"
        /// message.
        /// </summary>
        string _scanError;


        public ShareTaskControl(LanraVia.Db.Selection selection, TaskCancelButton taskcancelbutton) : base()
        {

            this.HasShadow = false;
            this.Padding = 0;
            _selection = selection;

            rbNetdrop = new Xamarin.Forms.RadioButton() { Content = AppResources.ShareNetdrop.Replace("LANRAVIA/M", "DrasaZa X/easyROUTES X/Mobile"), GroupName = "export", IsChecked = App.Settings.ShareFormat == 2, Style = Styles.QvmTextNormalStyle, IsVisible = LanraviaApp.ActualVersion.IsAllowed(GarviVel.User.SpecificVersion.Function.NetDrop) };
            rbQmp = new Xamarin.Forms.RadioButton() { Content = AppResources.ShareQmp.Replace("LANRAVIA/M", "DrasaZa X/easyROUTES X/Mobile"), GroupName = "export", IsChecked = App.Settings.ShareFormat == 1, Style = Styles.QvmTextNormalStyle };
            rbGpx = new Xamarin.Forms.RadioButton() { Content = AppResources.ShareGpx, GroupName = "export", IsChecked = App.Settings.ShareFormat == 0, Style = Styles.QvmTextNormalStyle };

            // Builds the panel and sets the progress, destpicker and btnRefresh fields that
            // CheckDest needs; it stays hidden until NetDrop is chosen.
            _netdropstack = GetNetdropPicker();
            _netdropstack.IsVisible = false;
            var radiostack = StackLayoutColumn(rbGpx, rbQmp, rbNetdrop, _netdropstack);

            rbNetdrop.CheckedChanged += RbNetdrop_CheckedChanged;
            rbQmp.CheckedChanged += RbQmp_CheckedChanged;
            rbGpx.CheckedChanged += RbGpx_CheckedChanged;


            _startButton = new Xamarin.Forms.Button() { Text = AppResources.Start, HorizontalOptions = Xamarin.Forms.LayoutOptions.Center };
            _startButton.Clicked += _startButton_Clicked;

            taskcancelbutton.HorizontalOptions = Xamarin.Forms.LayoutOptions.Start;

            var explainlabel = new Xamarin.Forms.Label() { Text = AppResources.ShareSelect + Environment.NewLine + _selection.ToString() };

            var columnStack = StackLayoutColumn(taskcancelbutton, explainlabel, radiostack, _startButton);
            columnStack.Padding = new Xamarin.Forms.Thickness(6, 12, 3, 3);

            Content = new Xamarin.Forms.ScrollView() { Content = columnStack };
            // The initial IsChecked values were set before the handlers were attached, so a stored
            // NetDrop choice is applied by calling the handler directly; it reads only the sender.
            if (rbNetdrop.IsChecked) RbNetdrop_CheckedChanged(rbNetdrop, null);
        }




        async void _startButton_Clicked(object sender, EventArgs e)
        {
            // The permission check runs before any file is written or anything is sent.
            if (!await AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.ShareData,true)) return;
            if (rbNetdrop.IsChecked) await SendNetdrop();
            else if (rbQmp.IsChecked) await Export(LanraVia.Declares.Clouds.eExportFormat.Qmp);
            else if (rbGpx.IsChecked) await Export(LanraVia.Declares.Clouds.eExportFormat.Gpx);


        }

        /// <summary>
        /// Stores the format, hides the NetDrop panel and enables Start again, which the device
        /// picker may have disabled.
        /// </summary>
        private void RbQmp_CheckedChanged(object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            if ((sender as Xamarin.Forms.RadioButton).IsChecked)
            {
                App.Settings.ShareFormat = 1;
                _netdropstack.IsVisible = false;
                _startButton.IsEnabled = true;
            }

        }
        private void RbGpx_CheckedChanged(object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            if ((sender as Xamarin.Forms.RadioButton).IsChecked)
            {
                App.Settings.ShareFormat = 0;
                _netdropstack.IsVisible = false;
                _startButton.IsEnabled = true;
            }

        }
        /// <summary>
        /// Calls CheckDest without forcing a scan, so a device already chosen is kept and only a
        /// missing one leads to a scan.
        /// </summary>
        async void RbNetdrop_CheckedChanged(object sender, Xamarin.Forms.CheckedChangedEventArgs e)
        {
            if ((sender as Xamarin.Forms.RadioButton).IsChecked)
            {
                App.Settings.ShareFormat = 2;
                _netdropstack.IsVisible = true;

                await CheckDest(false);



            }
        }

        /// <summary>
        /// A null or empty name means creating the file failed and the error was already shown, so
        /// nothing is shared.
        /// </summary>
        async Task Export(LanraVia.Declares.Clouds.eExportFormat format)
        {
            string sharefile = await CreateFile(format);


            if (!string.IsNullOrEmpty(sharefile))
            {
                ShareFileRequest share = new ShareFileRequest()
                {
                    Title = AppResources.Share,
                    File = new ShareFile(sharefile)
                };
                await Share.RequestAsync(share);
            }



        }

        /// <summary>
        /// Errors are shown and turned into null; a format other than Gpx or Qmp also gives null.
        /// </summary>
        private async Task<string> CreateFile(LanraVia.Declares.Clouds.eExportFormat format)
        {
            try
            {
                if (format == LanraVia.Declares.Clouds.eExportFormat.Gpx)
                {
                    return await CreateGpxFile();
                }
                else if (format == LanraVia.Declares.Clouds.eExportFormat.Qmp)
                {
                    // The qmp name is built with the same "GPX" argument as the GPX file, with
                    // ".qmp" added.
                    var filename = App.AllMyData.CreateFileName(_selection.ToString(), "GPX", true) + ".qmp";
                    PackageManager.Export(_selection, filename);
                    return filename;
                }

            }
            catch (Exception e)
            {
                HelperXF.ShowExceptionMessage(e);
            }
            return null;
        }

        /// <summary>
        /// Writes the marks of the selection through GpxManager. The using block closes the stream
        /// before BroadcastNewFile announces the file.
        /// </summary>
        async Task<string> CreateGpxFile()
        {
            try
            {
                var _marks = _selection.Select(x => x.Mark).ToList();
                var desttype = _selection.ToString();
                string filename = App.AllMyData.CreateFileName(desttype, "GPX", true) + ".gpx";
                var stream = await App.AllMyData.GetWriteFileStream(filename);
                using (stream)
                {
                    new GpxManager().Export( stream, _marks, _selection.DestViewmodel, null);
                }
                App.AllMyData.BroadcastNewFile(filename);
                return filename;
            }
            catch (Exception e)
            {
                HelperXF.ShowExceptionMessage(e);
                return null;
            }
        }

        Xamarin.Forms.View GetNetdropPicker()
        {
            progress = new ReportProgressControl(null);
            Xamarin.Forms.ContentView destoptionspanel = new Xamarin.Forms.ContentView();
            destpicker = new Helper.OptionPicker<LanraVia.Db.IExternalDataProvider>(AppResources.TextDevice)
            { VerticalOptions = Xamarin.Forms.LayoutOptions.Center };
            // Records the device and its name, shows the parameter view that the device supplies
            // for this selection and progress, and enables Start only when a device is chosen.
            destpicker.OnNewValue += new Helper.OptionPicker<LanraVia.Db.IExternalDataProvider>.ValueChangedDelegate(
                (LanraVia.Db.IExternalDataProvider v) =>
                {
                    _netdropDest = v;
                    _lastChoice = _netdropDest?.Name;
                    // A null device, or a control that is not a View, leaves the options panel
                    // empty.
                    var view = _netdropDest?.SendParameterControl(_selection, progress.ReportProgress) as Xamarin.Forms.View;
                    destoptionspanel.Content = view;
                    _startButton.IsEnabled = (_netdropDest != null);

                });
            btnRefresh = new Xamarin.Forms.Button { ImageSource = HelperXF.ImageSourceFromGarrarelResource("refresh" + PlatformDependant.Theme), HorizontalOptions = Xamarin.Forms.LayoutOptions.End, BackgroundColor=Xamarin.Forms.Color.Transparent, VerticalOptions = Xamarin.Forms.LayoutOptions.Center };
            // The refresh button always forces a full scan.
            btnRefresh.Clicked += async (s, e) => { await CheckDest(true); };
            var stack = StackLayoutRow(destpicker, btnRefresh);
        
                var full = StackLayoutColumn(stack, progress);
                full.Padding = new Xamarin.Forms.Thickness(20, 0, 0, 0);
            return full;

        }
        /// <summary>
        /// With full false and a device already chosen, the list holds only that device and no scan
        /// runs. The refresh button is disabled for the whole call.
        /// </summary>
        async Task CheckDest(bool full)
            {

            progress.ReportProgress("Scanning...", eReportStatus.Active);
            btnRefresh.IsEnabled = false;

            // _lastChoice is copied before the picker's lists are replaced and restored
            // afterwards, so the device chosen before the refresh is matched by name; no match
            // leaves nothing selected.
            var tmp = _lastChoice;
            List<IExternalDataProvider> co;
            if (_netdropDest == null || full) co = await GetDeviceList(_selection);
            else co = new List<IExternalDataProvider>() { _netdropDest };
            destpicker.ValueLabels = co.Select(v => v.Name).ToList();
            destpicker.Values = co;
            _lastChoice = tmp;
            destpicker.SelectedItem = destpicker.Values.Find(d => d.Name == _lastChoice);


            destpicker.SetLabel(DbHelper.CountRecords(eDatatypes.Connection, co.Count));
            // A scan error takes priority. Otherwise an empty list shows the not-found message for
            // the selection's datatype, and any devices found leave the text empty.
            var mst = string.IsNullOrEmpty(_scanError) ? (co.Count == 0 ? string.Format(AppResources.SendNoDeviceFound, DbHelper.DatatypesToString(_selection.Datatype)) : "") : _scanError;
            progress.ReportProgress(mst, eReportStatus.Ready);
            btnRefresh.IsEnabled = true;
        }

        /// <summary>
        /// Clears _scanError each time. A failed scan stores the manager's WorkerStatus but still
        /// returns whatever devices it lists.
        /// </summary>
        internal async Task<List<IExternalDataProvider>> GetDeviceList(LanraVia.Db.Selection selection)
        {
            _scanError = "";
            try
            {
                if (!await App.NetDropManager.Scan(selection.Datatype))
                { _scanError = App.NetDropManager.WorkerStatus; }
                return App.NetDropManager.AvailableDevices;
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks before sending again once the selection is marked SentOk. Start stays disabled
        /// while Send runs in Task.Run. An exception is reported through the progress control and
        /// counts as failure. Only success sets SentOk and reports success.
        /// </summary>
        async Task SendNetdrop()
        {
            if (_netdropDest == null) return;
            var allowsend = true;
            if (_selection.SentOk)
                allowsend = await HelperXF.AskYeyNo(AppResources.DataWasSentAlready + "\n" + AppResources.QuestionSendAgain);

            if (allowsend)
                {
                progress.ReportProgress("Sending ...", eReportStatus.Active);


                _startButton.IsEnabled = false;
                var success = await Task.Run(async () =>
                {
                    try
                    {
                        await _netdropDest.Send(_selection);
                        return true;
                    }
                    catch (Exception e)
                    {
                        var em = e.CreateExeptionMessage(false, null);
                        progress.ReportProgress(em, eReportStatus.Excepion);
                        return false;
                    }
                   

                });
                _startButton.IsEnabled = true;
                if (success) { _selection.SentOk = true;  progress.ReportProgress(AppResources.TextSuccess, eReportStatus.Ready); }
            }
        }
    }
}
