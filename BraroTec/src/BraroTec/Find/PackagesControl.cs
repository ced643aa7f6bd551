/*
 * Lists the map packages a chosen server offers, filters them by category, and lets the user
 * download, inspect or delete each one. InitView builds the controls once and then loads the
 * server list; choosing a server loads its file list, checks each file's install status and fills
 * the category picker, whose choice sets the list's items. Tapping a package checks its status
 * again and offers only the actions that status allows. ShowMessage is passed to PackageManager,
 * QvFiles and Import as their progress callback: it updates the label and busy state on the main
 * thread and returns false after the page has disappeared.
 */
using Microsoft.CSharp;
using BraroTec;
using BraroTec.Db;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Packages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Find
{
    public class PackagesControl : ContentPage, ITabbedPageControl
    {
        public PackagesControl(Page page)
        {
            // Every DisplayAlert and DisplayActionSheet call in this class goes through _page, so
            // an enclosing tabbed page hosts the dialogs.
            _page = page ?? this;   // alone (DownloadMapsPage) it shows its own dialogs
            _qvFiles = new QvFiles();

            // PackageManager reports through ShowMessage, so its progress drives the busy
            // indicator and the enabled state of the list.
            _qmpManager = new PackageManager(App.AllMyData, this.ShowMessage);
            this.Title = AppResources.TextPackages;
            this.Icon = (FileImageSource)HelperXF.IconFileName("downloadpackage");
            _cancel = false;

            // Disappearing sets _cancel, after which ShowMessage returns false to whoever is
            // reporting progress.
            this.Disappearing += QvMapsControl_Disappearing;
            this.Appearing += QvMapsControl_Appearing;
        }

        private void QvMapsControl_Appearing(object sender, EventArgs e)
        {
        }

        private void QvMapsControl_Disappearing(object sender, EventArgs e)
        {
            // Nothing resets _cancel on Appearing; it stays true until the next list tap sets it
            // back to false.
            _cancel = true;
        }

        /// <summary>
        /// Controls are created only while Content is null, so later calls reuse them, but the
        /// server list is reloaded on every call.
        /// </summary>
        public void InitView()
        {
            //lazy intitialization
            if (this.Content == null)
            {

                int width = 70;
                int hitsCount = 0;

                var mainLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = 6
                };

                _pickServer = new Helper.OptionPicker<LanraVia.Packages.QvFiles.Server>("Server", width, hitsCount);
                _pickServer.OnNewValue += _pickServer_OnNewValue;

                _pickCat = new Helper.OptionPicker<string>(AppResources.TextCategorie, width, hitsCount);
                _pickCat.OnNewValue += _pickCat_OnNewValue;

                mainLayout.Children.Add(_pickServer);
                mainLayout.Children.Add(_pickCat);

                lblMessage = new Label
                {
                    Style = Styles.QvmTextLabelStyleAccent,
                    Text = "",
                    LineBreakMode = LineBreakMode.WordWrap,
                    VerticalOptions = LayoutOptions.Center
                };
                _busyIndicator = new ActivityIndicator();

                var miscLayout = new StackLayout()
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 5
                };
                miscLayout.Children.Add(lblMessage);
                miscLayout.Children.Add(_busyIndicator);



                mainLayout.Children.Add(miscLayout);

                // List of packages
                lstHits = new ListView { HasUnevenRows = true };
                lstHits.VerticalOptions = LayoutOptions.FillAndExpand;
                lstHits.ItemTemplate = new DataTemplate(typeof(PackageFilesListviewItem));
                lstHits.ItemTapped += lstHits_ItemTapped;

                mainLayout.Children.Add(lstHits);

                this.Content = mainLayout;

            }

            // RefreshServers is not awaited, so InitView returns before the server list has
            // arrived.
            RefreshServers();

        }

        private async Task RefreshServers()
        {
            // The list may be null; the picker then gets null values and no server is selected.
            var servers = await _qvFiles.GetServers(this.ShowMessage,LanraVia.Packages.QvFiles.DefaultServerListMobile); ;
            _pickServer.Values = servers;

            // select server from settings
            if (servers != null)
            {
                // The shop login asks for the shop's maps: its server counts as the stored one.
                var shop = ShowShopPage ? servers.FirstOrDefault(x => x.Type == LanraVia.Packages.QvFiles.Server.Types.MyZallaViaMaps) : null;
                if (shop != null)
                    App.Settings.QvDownloadServerName = shop.Name;
                // ShowShopPage applies to one server list only and is cleared once a non-null list
                // arrives.
                ShowShopPage = false;

                // The server whose name matches the stored setting is selected; if none matches,
                // the first server in the list is used instead.
                foreach (var service in servers)
                    if (App.Settings.QvDownloadServerName == service.Name)
                    {
                        _pickServer.SelectedItem = service;
                        break;
                    }

                if (_pickServer.SelectedItem == null)
                    _pickServer.SelectedItem = servers.FirstOrDefault();
            }
        }

        /// <summary>
        /// Any change first empties the list and label; a non-null server is stored in the settings
        /// and its files are loaded.
        /// </summary>
        private async void _pickServer_OnNewValue(LanraVia.Packages.QvFiles.Server value)
        {
            ClearResultList();

            if (value != null)
            {
                App.Settings.QvDownloadServerName = value.Name;
                await RefreshServer(value);
            }

        }

        private void _pickCat_OnNewValue(string value)
        {

            // Index 0 shows every file; RefreshServer selects cats[0] after each load, so a new
            // server starts with the full list.
            if (_pickCat.SelectedIndex == 0)
                this.lstHits.ItemsSource = _filelist.Files;
            else
            {
                // Other entries keep only the files whose Categories contain the chosen name.
                var cat = _filelist.Files.Where(x => x.Categories.Contains(value)).ToList();
                this.lstHits.ItemsSource = cat;
            }

            // The label joins the file list's Info with the visible count; for example, a category
            // matching 3 files shows Info followed by CountRecords for 3 maps.
            lblMessage.Text = _filelist.Info + ", " + DbHelper.CountRecords(LanraVia.Db.EnumsConsts.eDatatypes.Map, ((List<LanraVia.Packages.QvFiles.File>)this.lstHits.ItemsSource).Count);
            
        }


        /// <summary>
        /// If GetFiles returns null, the list stays cleared and the category picker keeps its old
        /// values.
        /// </summary>
        private async Task RefreshServer(LanraVia.Packages.QvFiles.Server server)
        {
            _filelist = await _qvFiles.GetFiles(server,this.ShowMessage);

            if (_filelist != null)
            {
                // Statuses are checked one file at a time and all before the categories are set,
                // so rows show their status when they first appear.
                foreach (var item in _filelist.Files)
                {
                    await _qmpManager.CheckPackageStatus(item );
                }


                var cats = _filelist.GetCategories();
                _pickCat.Values = cats;
                _pickCat.SelectedItem = cats[0];

            }

        }

        private void ClearResultList()
        {
            this.lstHits.SelectedItem = null;
            this.lstHits.ItemsSource = null;
            this.lblMessage.Text = "";
        }

        private async void lstHits_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // A tap resets _cancel so that work started now reports as not cancelled, even after
            // the page has disappeared before.
            this._cancel = false;
            var qmpfile = this.lstHits.SelectedItem as LanraVia.Packages.QvFiles.File;
            // The status is checked again because a download or delete since the list was loaded
            // may have changed it.
            await _qmpManager.CheckPackageStatus(qmpfile);

            var actions = new List<string>();
            string delete = null;

            // Link offers the web page; INSTALLED offers Info and delete; UPDATE offers Info,
            // Download and delete; NEW offers only Download; any other status ends the tap with no
            // action.
            switch (qmpfile.VersionInfo)
            {
				case PackageManager.eNewPackageStatus.Link:
					actions.Add(AppResources.OpenWebpage);
                    break;
                case PackageManager.eNewPackageStatus.INSTALLED:
                    actions.Add("Info");
                    delete = AppResources.AppBarDeleteButtonText;
                   break;
				case PackageManager.eNewPackageStatus.UPDATE:
                    actions.Add("Info");
                    actions.Add("Download");
                    delete = AppResources.AppBarDeleteButtonText;
                    break;
                case PackageManager.eNewPackageStatus.NEW:
                    actions.Add("Download");
                   break;
                default:
                    return;
            }

            string command;
            // A NEW package skips the action sheet and goes straight to Download, which still asks
            // for confirmation.
            if (qmpfile.VersionInfo == PackageManager.eNewPackageStatus.NEW)
                command = actions[0];
            else
            {
                command =
                    await
                        _page.DisplayActionSheet(qmpfile.Name, AppResources.DialogCancel, delete,
                            actions.ToArray());
            }

            #region Download
            if (command == AppResources.OpenWebpage)
            {
                Device.OpenUri(new Uri(qmpfile.Url));
            }
            else if (command == "Info")
            {
                await Info(qmpfile);
            }
            else if (command == "Download")
            {
                await Download(qmpfile);
            }
            else if (command == delete)
            {
                await DeletePackage(qmpfile);
            }
            #endregion

        }

        /// <summary>
        /// After confirmation, every installed mark for the package URL is removed from the map and
        /// from its view model before the files are deleted and the routing list is refreshed.
        /// </summary>
        private async Task DeletePackage(LanraVia.Packages.QvFiles.File qmpfile)
        {
            string s = string.Format(AppResources.PackageDeleteMessage, qmpfile.Name);
            if (await _page.DisplayAlert("", s, AppResources.DialogYes, AppResources.DialogNo))
            {
                var installed = await _qmpManager.GetInstalledMarkex(qmpfile.Url);
                foreach (var item in installed)
                {
                    BraroTec.Maps.MapPage.RemoveMark(item);
                    item.Viewmodel.DeleteItem(item.Mark);
                }
                // DeleteFiles returns an error text, which is null or empty on success.
                var error = _qmpManager.DeleteFiles(qmpfile.Url);
                BraroTec.Navi.RoutingFiles.RefreshList();

                // The status goes back to NEW whether or not DeleteFiles reported an error.
                qmpfile.VersionInfo = LanraVia.Packages.PackageManager.eNewPackageStatus.NEW;  // back to download state mode

                if (!string.IsNullOrEmpty(error))
                    this.ShowMessage(error, eReportStatus.Error);
                else
                    this.ShowMessage(string.Format(AppResources.RecordsDeleted, qmpfile.Name), eReportStatus.Ok);
            }
        }

        /// <summary>
        /// Opens the first installed mark for the package in the mark editor; if none is installed,
        /// a message points the user to the database page.
        /// </summary>
        private async Task Info(LanraVia.Packages.QvFiles.File qmpfile)
        {
            
            var installed = await _qmpManager.GetInstalledMarkex(qmpfile.Url);
            if (installed.Count > 0)
            {
                var result = await MarkInfo.EditMark(installed.FirstOrDefault());
                if (result == eMarkInfoResult.Deleted)
                {
                    // Deleting the mark in the editor returns the package to the NEW state.
                    qmpfile.VersionInfo = PackageManager.eNewPackageStatus.NEW;  // back to download state mode
                }
            }
            else
                ShowMessage(string.Format("Please find {0} on Database-Page.", qmpfile.Name), eReportStatus.Info);
            
        }

        private async Task Download(LanraVia.Packages.QvFiles.File qmpfile)
        {
            if (!App.HelperOS.IsConnectedInternet(true))
            {
                // Cancel is the accept button here, so yes is true when the user chooses to
                // cancel.
                bool yes =
                    await
                        _page.DisplayAlert("Download Warning", String.Format(AppResources.TextNoWifiDownlaod, qmpfile.SizeFormatted), AppResources.DialogCancel, "Download");
                if (yes)   
                   return;
            }

            // The destination is the manager's path for the URL combined with the URL's file name.
            var sDestDir = _qmpManager.GetDestPath(qmpfile.Url, true);
            var destfile = Path.Combine(sDestDir, Path.GetFileName(qmpfile.Url));
 
            // Three times the package size must be free; for example, a 200 MB package needs at
            // least 600 MB free in the target folder.
            if (App.HelperOS.GetFreeStorageSpaceMB(Path.GetDirectoryName(destfile)) < qmpfile.SizeMB * 3)
            {
                await
                    _page.DisplayAlert("Download Warning", AppResources.MessageNoSpace, AppResources.DialogCancel);
                return;
            }
            
            // The prompt shows the name, the size, the target path relative to the data root and
            // the active database name.
            var s = String.Format(AppResources.DownloadAsk, qmpfile.Name, qmpfile.SizeFormatted, DbHelper.StripRoot(destfile, App.AllMyData), App.AllMyData.ActiveDb.Name);
            var yes2 = await _page.DisplayAlert(qmpfile.Name, s, "Download", AppResources.DialogCancel);
            if (yes2)
            {
                var import = new Import(App.AllMyData.ActiveDb,null,ShowMessage,this);
                if (await import.Download(qmpfile.Url, destfile, false))
                {
                    // The status becomes INSTALLED only when Import.Download reports success.
                    qmpfile.VersionInfo =  PackageManager.eNewPackageStatus.INSTALLED;  // set download state mode to info mode
                }
            }

        }



        /// <summary>
        /// Status unknown means work is in progress: the busy indicator runs, the server picker and
        /// list are disabled, and a nonzero percent is appended, so "Loading" with 45 becomes
        /// "Loading 45%". Any other status stops the indicator and re-enables both controls.
        /// </summary>
        private bool ShowMessage(string message, eReportStatus status, int percent = 0)
        {
            // Callers may report from background threads, so every control change is queued to the
            // main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (status == eReportStatus.unknown)
                {
                    this._busyIndicator.IsRunning = true;
                    this._pickServer.IsEnabled = false;
                    this.lstHits.IsEnabled = false;
                    if (percent != 0)
                        message += string.Format(" {0}%", percent);
                }
                else
                {
                    this._busyIndicator.IsRunning = false;
                    this._pickServer.IsEnabled = true;
                    this.lstHits.IsEnabled = true;
                }


                lblMessage.Text = message;
            });

            // Returns at once, before the queued update runs; the value reflects _cancel at the
            // moment of the call.
            return !this._cancel;

        }

        public void Help()
        {
        }

        public LanraVia.Db.IMarkEx Markex { get; set; }

        /// <summary>
        /// Always reports success; the page has nothing to save.
        /// </summary>
        public bool Save()
        {
            return true;
        }

        /// <summary>
        /// Set before the page opens (licence screen, shop login): the next server list selects
        /// the shop's server.
        /// </summary>
        public static bool ShowShopPage { get; set; }

        private Label lblMessage;
        private ActivityIndicator _busyIndicator;
        private ListView lstHits;
        private Page _page;
        private QvFiles _qvFiles;
        /// <summary>
        /// Set by RefreshServer and read by the category handler; null until a file list has
        /// loaded.
        /// </summary>
        private QvFiles.FileList _filelist;

        private PackageManager _qmpManager;
        private Helper.OptionPicker<LanraVia.Packages.QvFiles.Server> _pickServer;
        private Helper.OptionPicker<string> _pickCat;
        /// <summary>
        /// True from Disappearing until the next tap; ShowMessage returns its negation.
        /// </summary>
        private bool _cancel;

        public void Show()
        {
        }
        #region sort

        private class SortDist : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // Marks where either Vector is null compare as equal; otherwise the order is
                // ascending by distance.
                if (x.Vector != null && y.Vector != null)
                    return x.Vector.Distance.CompareTo(y.Vector.Distance);

                return 0;
            }
        }

        private class SortLastUsed : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // Arguments are swapped, so the newest Modified comes first.
                return y.Mark.Modified.CompareTo(x.Mark.Modified);
            }
        }

        private class SortRating : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // Arguments are swapped, so the highest rating comes first.
                return y.Mark.Rating.CompareTo(x.Mark.Rating);
            }
        }

        private class SortName : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // Ascending by name, using string.CompareTo, which is culture-sensitive.
                return x.Mark.Name.CompareTo(y.Mark.Name);
            }
        }

        #endregion
        private bool Dirty
        {
            get; set;
        }

        #region ITabbedPageControl

        /// <summary>
        /// Returns false for every command, with nothing awaited.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }

        #endregion
    }
}
