/*
 * A page for browsing the device file system and picking one file to import into a view model and
 * category. The constructor chooses the allowed extensions from the category, builds the layout
 * and lists the last import folder. Tapping a folder changes _currentdir and relists; tapping a
 * file sets FileToImport, which enables Start. Start stores the folder as the next starting point
 * and hands the file to Import, which reports progress back through ShowMessage.
 */
using LanraVia;
using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class FilesImportSelectPage : ContentPage
    {
        ViewModel _viewmodel;
        Categorie _cat;
        string _fileToImport;
        string _currentdir;
        /// <summary>
        /// Extensions passed to the file listing and shown in the prompt; fixed at construction.
        /// </summary>
        List<string> _filter;

        Button btnStart;
        Label lblMessage, lblInfo;
        ListView lstFiles;
        ActivityIndicator _busyIndicator;

        public FilesImportSelectPage(ViewModel viewmodel, Categorie cat)
        {
            Title = "Import";
            Icon = (FileImageSource) HelperXF.IconFileName("importfiles");
            _viewmodel = viewmodel;
            _cat = cat;
            // No category means a whole database file is imported; map categories accept map and
            // tile formats; every other category accepts only .gpx.
            if (cat == null)
            {
                _filter = new List<string>(new string[1] { ".qvmdb" });
            }
            else if (cat.Datatype == EnumsConsts.eDatatypes.Map)
            {
                _filter = new List<string>(new string[] { ".qmz", ".qmv", ".mbtiles", ".qmr", ".qmp" });
            }
            else
            {
                _filter = new List<string>(new string[1] { ".gpx" });
            }

            var layout = new Grid
            {
                Padding = new Thickness(10, 10, 10, 10),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                }
            };
            // Starts at -1 so each ++rows puts the next control in rows 0 to 3, in order.
            int rows = -1;

            lblInfo = new Label
            {
                Style = Styles.QvmTextLabelStyleAccent,
                VerticalOptions = LayoutOptions.Start,
                MinimumHeightRequest = 30
            };
            lblInfo.Text = FilesPage.GetDestInfo(_viewmodel, _cat);
            layout.Children.Add(lblInfo, 0, ++rows);

            lblMessage = new Label
            {
                Style = Styles.QvmTextLabelStyleAccent,
                Text = "",
                VerticalOptions = LayoutOptions.Start,
            };
            layout.Children.Add(lblMessage, 0, ++rows);

            btnStart = new Button
            {
                Text = "Start Import",
                HorizontalOptions = LayoutOptions.Start,
                IsEnabled = false,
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

            lstFiles = new ListView
            {
                ItemTemplate = new DataTemplate(typeof(FileEntryListviewItem))
            };
            lstFiles.ItemTapped += new System.EventHandler<ItemTappedEventArgs>(lstFiles_ItemTapped);
            layout.Children.Add(lstFiles, 0, ++rows);

            // Opens in the last import folder, or at the root when none is stored.
            _currentdir = App.Settings.LastImportPath;
            if (string.IsNullOrEmpty(_currentdir)) _currentdir = "/";
            FillList();

            Content = layout;
        }

        private void lstFiles_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var p = lstFiles.SelectedItem as ListEntry;
            if (p != null)
            {
                if (p.IsDir)
                {
                    // A folder named "/" jumps to the root, ".." goes up one level, and any other
                    // name is appended. For example, /sdcard with ".." gives "/", and "/" with
                    // Download gives /Download.
                    if (p.Name == "/")
                    {
                        _currentdir = "/";
                    }
                    else if (p.Name == "..")
                    {
                        _currentdir = Path.GetDirectoryName(_currentdir);
                    }
                    else
                    {
                        _currentdir = Path.Combine(_currentdir, p.Name);
                    }
                    // Relisting also clears the selected file.
                    FillList();
                }
                else
                {
                    // A file tap only selects it; the import starts with the button.
                    FileToImport = Path.Combine(_currentdir, p.Name);
                }
            }
        }

        /// <summary>
        /// Lists folders first, then files matching _filter, each with its own icon. It then clears
        /// the selection, since the old file may not be in the new folder.
        /// </summary>
        void FillList()
        {
            List<ListEntry> listEntries = new List<ListEntry>();
            string[] dirs = App.HelperOS.GetFileList(_currentdir, true);
            foreach (var item in dirs)
            {
                listEntries.Add(new ListEntry
                {
                    Icon = "fs_folder.png",
                    IsDir = true,
                    Name = item,
                });
            }
            string[] files = App.HelperOS.GetFileList(_currentdir, false, _filter);
            foreach (var item in files)
            {
                listEntries.Add(new ListEntry
                {
                    Icon = "fs_file.png",
                    IsDir = false,
                    Name = item,
                });
            }
            lstFiles.ItemsSource = listEntries;
            FileToImport = null;
        }

        /// <summary>
        /// The setter keeps Start in step with the selection. Null shows the expected extensions,
        /// e.g. "select .gpx", and disables Start; a path is shown and enables it.
        /// </summary>
        string FileToImport
        {
            get { return _fileToImport; }
            set
            {
                _fileToImport = value;
                if (_fileToImport == null)
                {
                    ShowMessage("select " + String.Join(", ", _filter));
                    btnStart.IsEnabled = false;
                }
                else
                {
                    ShowMessage(_fileToImport);
                    btnStart.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Serves as Import's progress callback and also shows local messages, so all UI changes
        /// are posted to the main thread. The started status disables Start, runs the spinner and
        /// appends "..."; completed appends " - Done."; any other status stops the spinner. Always
        /// returns true.
        /// </summary>
        private bool ShowMessage(string message, eReportStatus status = default(eReportStatus), int percent = 0)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (status == eReportStatus.started)
                {
                    btnStart.IsEnabled = false;
                    _busyIndicator.IsRunning = true;
                    message += "...";
                }
                else
                {
                    _busyIndicator.IsRunning = false;
                }
                if (status == eReportStatus.completed) message += " - Done.";
                lblMessage.Text = message;
            });
            return true;
        }

        private void btnStart_Clicked(object sender, System.EventArgs e)
        {
            // Saved before importing, so the page reopens in this folder next time.
            App.Settings.LastImportPath = _currentdir;
            Import import = new Import(_viewmodel, _cat, new ReportProgressDelegate(ShowMessage), this);
            import.ImportSingleFile(FileToImport, false);
        }

        /// <summary>
        /// One row of the list. Name is the bare entry name, joined with _currentdir when a full
        /// path is needed.
        /// </summary>
        private class ListEntry
        {
            public string Icon { get; set; }
            public string Name { get; set; }
            public bool IsDir { get; set; }
        }
    }
}
