/*
 * Exports either a list of marks as a GPX file or a whole database's existing file, then sends the
 * result to Dropbox, to an e-mail or to a local-file check. The constructor builds a grid with a
 * heading, two option pickers and a Start button, and which choices the pickers offer depends on
 * whether marks were passed. Clicking Start stores the picked destination and format in
 * App.Settings, calls CreateFile for a path and passes it to SendFile2Dest only when that path is
 * non-null. Results go to lblMessage through ShowMessage, and caught exceptions are shown by
 * HelperXF.ShowExceptionMessage.
 */
using BraroTec.Helper;
using System;
using LanraVia.Db;
using LanraVia.Live.Cloud;
using LanraVia.Localization;
using LanraVia.Xml.Gpx;
using Xamarin.Forms;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using LanraVia.Declares.Clouds;

namespace BraroTec.Db
{
    public class FilesExportPage : ContentPage
    {
        ICloudServices _cloud;
        List<IMark> _marks;
        LanraVia.Db.EnumsConsts.eDatatypes _datatype;
        ViewModel _viewmodel;
        Categorie _cat;

        public FilesExportPage(ViewModel viewmodel, Categorie cat, List<IMark> marks)
        {
            Title = "Export";
            Icon = HelperXF.IconFileName("export");
            _viewmodel = viewmodel;
            _marks = marks;
            _cat = cat;

            _cloud = DependencyService.Get<ICloudServices>();

            Grid grid = new Grid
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
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition ()
                }
            };
            // Starts at -1 so the first ++row puts the heading in row 0. The children then fill
            // rows 0 to 4, and the last star-sized row stays empty to take the remaining height.
            int row = -1;

            Label lblExport = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = "", VerticalOptions = LayoutOptions.Start, MinimumHeightRequest = 30 };
            // right: 2 makes the heading span both columns.
            grid.Children.Add(lblExport, left: 0, right: 2, top: ++row, bottom: row + 1);

            var opickDest = new OptionPicker<eExportDest>(AppResources.NaviTextDest, 100, 150);
            grid.Children.Add(opickDest, left: 0, right: 2, top: ++row, bottom: row + 1);

            var opickFormat = new OptionPicker<eExportFormat>("Format", 100, 150);
            grid.Children.Add(opickFormat, left: 0, right: 2, top: ++row, bottom: row + 1);

            Button btnStart = new Button { Text = "Start Export" };
            grid.Children.Add(btnStart, 0, ++row);
            btnStart.Clicked += async (s, e) =>
            {
                // The enum values are stored as ints, and the constructor hands these stored
                // values back to Init on the next visit.
                App.Settings.ExportDest = (int)opickDest.SelectedItem;
                App.Settings.ExportFormat = (int)opickFormat.SelectedItem;

                // A null path means the export failed or the format is unsupported, so nothing is
                // sent.
                var filepath = await CreateFile(opickFormat.SelectedItem);
                if (filepath != null)
                    await SendFile2Dest(filepath, opickDest.SelectedItem);
            };

            lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = "", VerticalOptions = LayoutOptions.Start };
            grid.Children.Add(lblMessage, left: 0, right: 2, top: ++row, bottom: row + 1);

            // With marks, the page exports them as GPX and also offers a local file as a
            // destination. Without marks, it exports the whole database in qvdb format to Dropbox
            // or e-mail only.
            if (_marks != null && _marks.Count > 0)
            {
                // Count > 0 guarantees a first element. Only that first mark's datatype is used,
                // both for the heading text and for the GPX file name.
                _datatype = _marks.FirstOrDefault().Datatype();
                lblExport.Text = "Export " + DbHelper.CountRecords(_datatype, _marks.Count);

                opickDest.Init(new List<eExportDest> { eExportDest.dropbox, eExportDest.email, eExportDest.file }, App.Settings.ExportDest);
                opickFormat.Init(new List<eExportFormat> { eExportFormat.Gpx }, App.Settings.ExportFormat);
            }
            else
            {
                // With neither marks nor a viewmodel there is nothing to export, so Start is
                // disabled and the heading stays empty.
                if (_viewmodel == null)
                    btnStart.IsEnabled = false;
                else
                    lblExport.Text = "Export " + _viewmodel.Name;

                opickDest.Init(new List<eExportDest> { eExportDest.dropbox, eExportDest.email }, App.Settings.ExportDest);
                opickFormat.Init(new List<eExportFormat> { eExportFormat.qvdb }, App.Settings.ExportFormat);
            }

            Content = grid;
        }

        Label lblMessage;
        /// <summary>
        /// Only the message text is shown, and status and percent are ignored. The label update is
        /// posted to the main thread so callers such as the cloud Init and CreateEmail callbacks
        /// can use it from any thread.
        /// </summary>
        bool ShowMessage(string message, LanraVia.eReportStatus status, int percent = 0)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                lblMessage.Text = message;
            });

            return true;
        }

        async Task<string> CreateFile(eExportFormat format)
        {
            try
            {
                if (format == eExportFormat.Gpx)
                {
                    var gpx = await CreateGpxFile();
                    return gpx;
                }
                else if (format == eExportFormat.qvdb)
                {
                    return _viewmodel.Path;
                }

                ShowMessage("ToDo " + format.ToString(), LanraVia.eReportStatus.GREEN);
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex);
            }

            return null;
        }

        async Task SendFile2Dest(string path, eExportDest dest)
        {
            try
            {
                // Dropbox uploads only after _cloud.Init reports success with true, and Init
                // receives ShowMessage for its progress text.
                if(dest == eExportDest.dropbox)
                {
                    if (await _cloud.Init(eExport.dropbox_qvd, ShowMessage))
                    {
                        await _cloud.Upload(path);
                    }
                }
                else if (dest == eExportDest.googledrive)
                {
                    if (await _cloud.Init(eExport.googledrive_qvd, ShowMessage))
                    {
                        await _cloud.Upload(path);
                    }
                }
                else if (dest == eExportDest.email)
                {
                    App.HelperOS.CreateEmail("", AppResources.EmailSubject, AppResources.EmailBody, path, ShowMessage);
                }
                else if (dest == eExportDest.file)
                {
                    // No further writing happens here because CreateGpxFile already wrote the
                    // file. The existence check only decides between the success and error
                    // messages.
                    if (App.AllMyData.GetFileExists(path))
                        ShowMessage(AppResources.TextSuccess + " " + path.ToString(), LanraVia.eReportStatus.GREEN);
                    else
                        ShowMessage("Error exporting " + path.ToString(), LanraVia.eReportStatus.RED);
                }
                else
                {
                    ShowMessage("todo: " + dest.ToString(), LanraVia.eReportStatus.GREEN);
                }
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex);
            }
        }

        /// <summary>
        /// The name is the mark's name for a single mark. Otherwise it is category name, "_", the
        /// count text and ".gpx": for category Trips and 3 marks, "Trips_" + CountRecords(datatype,
        /// 3) + ".gpx". CreateFileName turns it into the final name used for the stream, the
        /// broadcast and the return value.
        /// </summary>
        async Task<string> CreateGpxFile()
        {
            try
            {
                //Create Filename
                string filename;
                if (_marks.Count == 1)
                {
                    filename = _marks[0].Name + ".gpx";
                }
                else
                {
                    filename = _cat.Name + "_" + DbHelper.CountRecords(_datatype, _marks.Count) + ".gpx";
                }
                filename = App.AllMyData.CreateFileName(filename, "GPX", true);

                //Create GPX file
                System.IO.Stream stream = await App.AllMyData.GetWriteFileStream(filename);
                // The using block closes the stream, even if Export throws, before the new file is
                // broadcast.
                using (stream)
                {
                    Gpx gpx = new Gpx();
                    gpx.Export(stream, _marks, _viewmodel);
                }

                App.AllMyData.BroadcastNewFile(filename);
                return filename;
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex);
            }

            // Reached only after an exception, which the caller treats as "nothing to send".
            return null;
        }
    }
}
