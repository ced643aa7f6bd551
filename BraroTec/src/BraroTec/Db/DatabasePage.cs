/*
 * Shows the app's databases as a tab holding a list, plus one tab each for tracks, routes,
 * waypoints and maps, added only while the selected database contains that kind of data. Choosing
 * a list item stores it in App.AllMyData.SelectedDb, and that value decides which type tabs are
 * present. Switching tabs binds the new tab's DbTableRecord to the selected database and rebuilds
 * the toolbar. On the list tab the page offers its own create, activate, rename, import/export and
 * delete actions. On a table tab the toolbar comes from that table record.
 */
using Xamarin.Forms;
using LanraVia.Db;
using System.Collections.Generic;
using System.Linq;
using System;
using LanraVia.Localization;
using BraroTec.Helper;
using LanraVia;

namespace BraroTec.Db
{
    public class DatabasePage : TabbedPage
    {
        ListView lstDatabases;
        /// <summary>
        /// The four type tabs are built once in the constructor and are later only added to or
        /// removed from Children, so each keeps its DbTableRecord.
        /// </summary>
        ContentPage pviTracks;
        ContentPage pviRoutes;
        ContentPage pviWps;
        ContentPage pviMaps;
        /// <summary>
        /// Table record of the tab in view, or null while the database list tab is shown;
        /// CreateAppBar, UpdateListsIfChanges and the import/export action branch on it.
        /// </summary>
        DbTableRecord _currentlist;

        /// <summary>
        /// Held as Page, so members of DatabasePage are reached through casts.
        /// </summary>
        static Page _instance;

        /// <summary>
        /// Builds the page on first call and returns that same object on every later call.
        /// </summary>
        internal static Page Instance()
        {
            if (_instance == null)
            {
                _instance = new DatabasePage();
            }
            return _instance;
        }

        /// <summary>
        /// Opens the database page (on the main thread) and hands it the mark, so the table in view
        /// shows it.
        /// </summary>
        internal static void ShowDbPageAndSelectMark(LanraVia.Db.IMarkEx markex)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The push is awaited, so the mark is handed on only after the page has been
                // placed on the navigation stack.
                await HelperXF.CurrentPage.Navigation.PushAsync(Instance(), App.Animate);
                UpdateListsIfChanges(markex);
            });
        }

        internal static void UpdateListsIfChanges(LanraVia.Db.IMarkEx markex)
        {
            // Does nothing if the page was never built or if the database list tab is in view.
            if (_instance != null && (_instance as DatabasePage)._currentlist != null)
            {
                (_instance as DatabasePage)._currentlist.UpdateListsIfChanges(markex);
            }
        }
        
        public DatabasePage()
        {
            this.Title = AppResources.DatabaseText;
            this.Icon = (FileImageSource)ImageSource.FromFile("qvmicon.png");
            NavigationPage.SetBackButtonTitle(this, AppResources.DialogCancel);
            lstDatabases = new ListView();
            lstDatabases.ItemSelected += lstDatabases_ItemSelected;
            // Only the list tab is added here; the type tabs appear once a database is selected
            // and SetPviVisible adds them.
            Children.Add(new ContentPage() { Title = AppResources.DatabasesText, Icon= (FileImageSource)HelperXF.IconFileName("db"), Padding = (Thickness)6, Content = lstDatabases });
            this.pviTracks = new ContentPage() { Title = "Tracks", Icon = (FileImageSource)HelperXF.IconFileName("tracks"), Content = new DbTableRecord(EnumsConsts.eDatatypes.Track, this) }; 
            this.pviRoutes = new ContentPage() { Title = AppResources.TextDbRoutes, Icon = (FileImageSource)HelperXF.IconFileName("route"), Content = new DbTableRecord(EnumsConsts.eDatatypes.Route, this) };
            this.pviWps = new ContentPage() { Title = AppResources.TextDbWps, Icon = (FileImageSource)HelperXF.IconFileName("wps"), Content = new DbTableRecord(EnumsConsts.eDatatypes.Waypoint, this) };
            this.pviMaps = new ContentPage() { Title = AppResources.TextDbMaps, Icon = (FileImageSource)HelperXF.IconFileName("maps"), Content = new DbTableRecord(EnumsConsts.eDatatypes.Map, this) };
            this.CurrentPageChanged += DatabasePage_CurrentPageChanged;
            // Filling the list and setting its selection happen after the handlers are attached,
            // so the selection handler can add the matching type tabs.
            UpdateDbList();
            CreateAppBar();
        }

        private void DatabasePage_CurrentPageChanged(object sender, System.EventArgs e)
        {
            // Every child is a ContentPage, but the list tab's Content is a ListView, so the
            // as-cast gives null there and marks the list tab as current.
            _currentlist = ((this.CurrentPage as ContentPage).Content as DbTableRecord);
            if (_currentlist != null)
                _currentlist.SetSource(App.AllMyData.SelectedDb);
            CreateAppBar();
        }

        internal void UpdateDbList()
        {
            // ItemsSource is cleared first, so the list rebinds even when AllDBs is still the same
            // collection after UpdateDBsInfo.
            lstDatabases.ItemsSource = null;
            App.AllMyData.UpdateDBsInfo();
            lstDatabases.ItemsSource = App.AllMyData.AllDBs;
            lstDatabases.ItemTemplate = new DataTemplate(typeof(DatabaseListviewItem));
            // With no selection the active database is chosen; if that is also null, the first
            // database is selected, or nothing when the list is empty.
            if (App.AllMyData.SelectedDb == null)
            {
                App.AllMyData.SelectedDb = App.AllMyData.ActiveDb;
            }
            if (App.AllMyData.SelectedDb != null)
            {
                lstDatabases.SelectedItem = App.AllMyData.SelectedDb;
            }
            else
            {
                lstDatabases.SelectedItem = App.AllMyData.AllDBs.FirstOrDefault();
            }
        }

        private void lstDatabases_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // A cleared selection leaves SelectedDb and the tabs unchanged.
            if (e.SelectedItem == null)
                return;
            App.AllMyData.SelectedDb = e.SelectedItem as ViewModel;
            SetPviVisible(this.pviTracks, App.AllMyData.SelectedDb.HasTracks);
            SetPviVisible(this.pviRoutes, App.AllMyData.SelectedDb.HasRoutes);
            SetPviVisible(this.pviWps, App.AllMyData.SelectedDb.HasWps);
            SetPviVisible(this.pviMaps, App.AllMyData.SelectedDb.HasMaps);
        }

        /// <summary>
        /// Acts only when the tab's presence differs from the wanted state, so repeated calls never
        /// add a tab twice. A re-added tab is appended last: if Routes was hidden and is then shown
        /// while Maps is present, Routes ends up after Maps.
        /// </summary>
        private void SetPviVisible(ContentPage pvi, bool visible)
        {
            if (visible && !Children.Contains(pvi))
            {
                Children.Add(pvi);
            }
            else if (!visible && Children.Contains(pvi))
            {
                Children.Remove(pvi);
            }
        }

        private void CreateAppBar()
        {
            if (_currentlist == null)
            {
                // Clearing first stops items from piling up, because this runs on every tab
                // change.
                ToolbarItems.Clear();
                var tbi = new ToolbarItem() { Icon = (FileImageSource)HelperXF.IconFileName("add_db"), Text = AppResources.DbNew, Order = ToolbarItemOrder.Secondary };
                tbi.Clicked += async (s, e) =>
                {
                    var d = await AskInputPage.EnterName("", AppResources.MessageNewDatabase, "", App.AllMyData.AllDBsNames());
                    // A null or empty name ends the action without creating anything.
                    if (!string.IsNullOrEmpty(d))
                    {
                        // A new database is created with all four data types, and selecting it in
                        // the list updates the type tabs.
                        var newdb = App.AllMyData.CreateStandardDb(d, EnumsConsts.eDatatypes.Waypoint, EnumsConsts.eDatatypes.Route, EnumsConsts.eDatatypes.Track, EnumsConsts.eDatatypes.Map);
                        if (newdb != null)
                        {
                            App.AllMyData.SelectedDb = newdb;
                            this.lstDatabases.SelectedItem = App.AllMyData.SelectedDb;
                        }
                    }
                };
                ToolbarItems.Add(tbi);
                var tbmnu = new ToolbarItem() { Icon = (FileImageSource)HelperXF.IconFileName("more"), Text = "Menu", Order = ToolbarItemOrder.Secondary };
                tbmnu.Clicked += async (s, e) =>
                {
                    var db = App.AllMyData.SelectedDb;
                    if (db == null)
                        return;
                    string cdelete = null;
                    var actions = new List<string>();
                    // Activate is left out for the active database and the GPS log and shared
                    // location databases. Rename and delete are left out for the active database
                    // only, and a null destructive text shows no delete button.
                    if (db != App.AllMyData.ActiveDb && db != App.AllMyData.GpsOnlineLogs && db != App.AllMyData.SharedLocations)
                    {
                        actions.Add(AppResources.DbActivate);
                    }
                    if (db != App.AllMyData.ActiveDb)
                    {
                        actions.Add(AppResources.RenameText);
                        cdelete = AppResources.DatabaseDelete;
                    }
                    actions.Add(AppResources.TextImExport);
                    var what = await DisplayActionSheet(db.Name, AppResources.DialogCancel, cdelete, actions.ToArray());
                    // The sheet returns the tapped button's text or null. The localized strings
                    // aren't constants, so they are matched with when guards.
                    switch (what)
                    {
                        case "":
                            break;
                        case null:
                            break;
                        case var @case when @case == AppResources.DbActivate:
                            App.AllMyData.ActiveDb = db;
                            // The list is rebuilt so its entries reflect the new active database.
                            UpdateDbList();
                            break;
                        case var case1 when case1 == AppResources.TextImExport:
                            // _currentlist is read when the button is tapped: on the list tab a
                            // FilesPage is opened for the selected database, otherwise the table
                            // record opens its own.
                            if (_currentlist == null)
                                await this.Navigation.PushAsync(new FilesPage(App.AllMyData.SelectedDb, null, null, null), App.Animate);
                            else
                                await _currentlist.OpenFilesPage();
                            break;
                        case var case2 when case2 == AppResources.RenameText:
                            {
                                var d = await AskInputPage.EnterName("", AppResources.RenameText, db.Name, App.AllMyData.AllDBsNames());
                                if (!string.IsNullOrEmpty(d))
                                {
                                    // A non-null result replaces the selection, so the following
                                    // UpdateDbList selects the renamed entry.
                                    var narenamed = App.AllMyData.RenameDb(db, d);
                                    if (narenamed != null)
                                        App.AllMyData.SelectedDb = narenamed;
                                    UpdateDbList();
                                }

                                break;
                            }

                        case var case3 when case3 == AppResources.DatabaseDelete:
                            {
                                bool ok3 = await DisplayAlert("", string.Format(AppResources.DatabaseDeleteMessage, db.Name), AppResources.DialogYes, AppResources.DialogCancel);
                                if (ok3)
                                {
                                    // The index is taken before deleting and then clipped to the
                                    // smaller list. With three databases, deleting index 2 leaves
                                    // a count of 2, so the index is clipped to 1, the new last
                                    // item. Deleting index 0 selects the database that moved into
                                    // slot 0.
                                    var selectedIdx = App.AllMyData.AllDBs.IndexOf(db);
                                    if (App.AllMyData.Delete(db))
                                        if (App.AllMyData.AllDBs.Count > 0)
                                        {
                                            HelperX.Clip(ref selectedIdx, 0, App.AllMyData.AllDBs.Count - 1);
                                            App.AllMyData.SelectedDb = App.AllMyData.AllDBs[selectedIdx];
                                            this.lstDatabases.SelectedItem = App.AllMyData.SelectedDb;
                                        }
                                }

                                break;
                            }
                    }
                };
                ToolbarItems.Add(tbmnu);
            }
            else
            {
                // On a table tab the table record builds the toolbar for its own data type.
                _currentlist.ChangeToolbar();
            }

        }
    }
}
