/*
 * Connects the network-drop machinery to this app: it supplies UI controls for sending and
 * settings, describes where received data will land, and imports received packages. DoImport
 * splits packages in two. Basic database marks are made visible, saved and imported into the first
 * category of the active database. Other selections are scanned for file entries, each written
 * under the databases root folder and imported as a single file. The settings control ties a
 * status label to the manager's status events and a checkbox to the stored listening flag.
 */
using Newtonsoft.Json;
using BraroTec.Db;
using LanraVia;
using LanraVia.Db;
using LanraVia.NetDrop;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin;
using Xamarin.Forms;
namespace BraroTec.NetDrop
{
    public class NetDropWorkerQvm : IWorkerPlatform
    {
        public NetDropWorkerQvm(DropSettings settingsinstance)
        {
            SettingsInstance = settingsinstance;
        }

        public DropSettings SettingsInstance { get; set; }

        public object CreateSendParameterControl(string info)
        {
            var lblInfo = new Label() { Text = info, Style = Styles.QvmTextLabelStyleAccent };
            return lblInfo;
        }

        public string GetDestinationInfo(EnumsConsts.eDatatypes datatype)
        {
            if (datatype == EnumsConsts.eDatatypes.Database)
            {
                // Whole databases are described with a fixed target folder; other datatypes name
                // the database that a new mark in the active database's first category would
                // belong to.
                return string.Format("{0}, Import {1} -> {2}", PlatformDependant.AppNameShort, DbHelper.DatatypesToString(datatype), "QVM_Data/DBs");
            }
            ViewModel ActiveVm = App.AllMyData.ActiveDb;
            Categorie catFirst = ActiveVm.GetCategories(datatype).FirstOrDefault();
            string FolderName = DbHelper.GetDatabaseName(DbHelper.NewMarkEx(catFirst, ActiveVm));
            return string.Format("{0}, Import {1} -> {2}", PlatformDependant.AppNameShort, DbHelper.DatatypesToString(datatype), FolderName);
        }
        public async Task<string> DoImport(DropPackage package)
        {
            try
            {
                string importtext = "";
                // Fixed to true, so marks are always made visible and saved, and the after-import
                // message is shown rather than the database page.
                bool showinmapafterimport = true;
                var sel = package.Selection;
                if (sel.IsBasicDatabaseMark)
                {
                    ViewModel vm = App.AllMyData.ActiveDb;
                    Categorie cat = vm.GetCategories(sel.Datatype).FirstOrDefault();
                    Import import = new Import(vm, cat, null, null);
                    if (showinmapafterimport)
                    {
                        foreach (IMarkEx item in sel)
                        {
                            item.Mark.Visible = true;
                        }
                        // Visibility is saved before ImportSelection runs on the selection.
                        await sel.Save(false);
                    }
                    import.ImportSelection(sel);
                    string sNameDest = DbHelper.GetDatabaseName(sel.MarkExFirstItem);
                    // {0} takes the selection text and {1} the destination database name, appended
                    // on a new line.
                    importtext = string.Format(LanraVia.Localization.AppResources.ImportSuccessful + "\n-> {1}", sel.ToString(), sNameDest);
                    if (showinmapafterimport)
                    {
                        Import.AfterImportMessage(sel, "QvNetDrop");
                    }
                    else
                    {
                        DatabasePage.ShowDbPageAndSelectMark(sel.MarkExFirstItem);
                    }
                }
                else
                {
                    // The import gets a progress callback that ignores its arguments and always
                    // returns true.
                    var report = new ReportProgressDelegate((message, status, percent) => true);
                   
                    foreach (IMarkEx item in sel)
                    {
                        // Only FileEx entries are imported; other items in the selection are
                        // skipped.
                        if (item is FileEx)
                        {
                            string file = (item as FileEx).WriteBytesToFile(App.AllMyData.RootFolderDbs);
                            var import = new Import(null, null, report, null);
                            await import.ImportSingleFile(file, false);
                            // Adds one success line per imported file to the returned text.
                            HelperX.AddLine(ref importtext, string.Format(LanraVia.Localization.AppResources.ImportSuccessful, Path.GetFileName(file)));
                        }
                    }
                }
                return importtext;
            }
            catch (Exception)
            {
                // Exceptions are rethrown unchanged to the caller.
                throw;
            }
        }
        public object SettingsControl()
        {
            App.NetDropManager.CheckStillSameIP();
            var lblStatus = new Label() { Style = Styles.QvmTextLabelStyleAccent };
            // Status updates may come from any thread, so the label is set on the UI thread;
            // without the Power-Extension it shows the unavailable message instead of the status.
            var statusaction = new Action<string>((status) => { Device.BeginInvokeOnMainThread(() => { lblStatus.Text = BraroTec.Helper.PowerExt.Available == false ? "NetDrop not available, get Power-Extension first" : status; }); });
            App.NetDropManager.OnWorkerStatusChanged += (s) => { statusaction(s); };
            // Shows the current status immediately rather than waiting for the next change event.
            statusaction(App.NetDropManager.WorkerStatus);
            var chkListen = new Helper.ImageTextCheckbox(LanraVia.Localization.AppResources.ActivateAppTitle);
            // The checkbox is checked and usable only when the Power-Extension is available.
            chkListen.Checked = BraroTec.Helper.PowerExt.Available && App.Settings.NetDropSettings.Listening;
            chkListen.IsEnabled = BraroTec.Helper.PowerExt.Available;
            // Reads the settings value, sets Listening, and assigns it back through the
            // App.Settings property.
            chkListen.OnCheckedChanged += (newvalue) => { var s = App.Settings.NetDropSettings; s.Listening = newvalue; App.Settings.NetDropSettings = s; };
            var stlstatus = new StackLayout() { Orientation = StackOrientation.Horizontal, Padding = 4 }; stlstatus.Children.Add(chkListen); stlstatus.Children.Add(lblStatus);
            return stlstatus;
        }
    }
}
