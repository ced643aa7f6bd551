/*
 * Shows the categories (tables) of one data type from a view model in one list, and the records of
 * the selected category in a second list. It also rebuilds the page's toolbar to match whether any
 * record is checked. SetSource loads a view model. Selecting a table stores it in _cat and
 * App.AllMyData.SelectedCat and reloads the records. Record item views report check changes back
 * through a static callback, which switches between the two toolbars. Toolbar actions write
 * through App.AllMyData.SelectedDb and then reload the lists, while size changes switch the layout
 * between stacked (portrait) and side by side (landscape).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using BraroTec;
using BraroTec.Helper;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Localization;
using Xamarin.Forms;

namespace BraroTec.Db
{
    /// <summary>
    /// A layout holding the tables list and the records list; it needs the owning Page because it
    /// replaces that page's toolbar items and shows its dialogs.
    /// </summary>
    public class DbTableRecord : StackLayout
    {
        #region Fields

        /// <summary>
        /// Data type whose categories and records are shown; fixed at construction and passed to
        /// the category and record queries.
        /// </summary>
        private eDatatypes _datatype;
        private ViewModel _viewmodel;
        /// <summary>
        /// Currently selected category; null before a table is selected, after a different view
        /// model is set and after the table is deleted. Record loading, new record, paste and the
        /// menu all depend on it.
        /// </summary>
        private Categorie _cat;
        private ListView lstTables;
        private ListView lstRecords;
        private Page _page;
        /// <summary>
        /// Name of the toolbar last built, so a repeated request for the same toolbar is skipped;
        /// SetSource resets it to null so the next request rebuilds the toolbar.
        /// </summary>
        private string _currentAppbar;
        /// <summary>
        /// Set by ChangeToolbar when at least one loaded record is checked.
        /// </summary>
        private bool _hasSelection;
        /// <summary>
        /// Null until the first size allocation, so the first OnSizeAllocated always applies an
        /// orientation.
        /// </summary>
        private bool? _orientationPortrait;
        #endregion

        #region lifetime
        /// <summary>
        /// Builds both lists with their header bars and adds them in the order tables, records;
        /// both stay empty until SetSource. Routes get the summing item template, every other type
        /// the info template.
        /// </summary>
        public DbTableRecord(eDatatypes datatype, Page page)
        {
            this.Padding = 6;
            this._datatype = datatype;
            this._page = page;
            this.lstTables = new ListView();
            this.lstTables.ItemTemplate = new DataTemplate(typeof(TableListviewItem));
            this.lstTables.ItemSelected += this.lstTables_ItemSelected;
            this.lstRecords = new ListView();
            if (this._datatype == eDatatypes.Route || this._datatype == eDatatypes.Route)
            {
                this.lstRecords.ItemTemplate = new DataTemplate(typeof(RecordListviewItemSum));
            }
            else
            {
                this.lstRecords.ItemTemplate = new DataTemplate(typeof(RecordListviewItemInfo));
            }
            // Tapping opens the editor; checking a record is reported separately through
            // RecordListviewItem.SelectCheckChangedProc.
            this.lstRecords.ItemTapped += this.lstRecords_ItemTapped;

            StackLayout slHeadTables = new StackLayout() { Orientation = StackOrientation.Vertical };
            slHeadTables.Children.Add(Styles.HeaderBar(AppResources.TextDbTables));
            slHeadTables.Children.Add(lstTables);

            StackLayout slHeadRecords = new StackLayout() { Orientation = StackOrientation.Vertical };
            slHeadRecords.Children.Add(Styles.HeaderBar(DbHelper.DatatypesToString(datatype)));
            slHeadRecords.Children.Add(lstRecords);

            this.Children.Add(slHeadTables);
            this.Children.Add(slHeadRecords);
        }
        #endregion

        #region public
        /// <summary>
        /// The check callback is re-registered and the toolbar marker cleared on every call because
        /// the callback is static and shared by all instances; the lists are reloaded only when the
        /// view model differs.
        /// </summary>
        public void SetSource(ViewModel viewmodel)
        {
            this._currentAppbar = null;
            RecordListviewItem.SelectCheckChangedProc = this.SelectCheckChanged;
            if (this._viewmodel != viewmodel)
            {
                this._viewmodel = viewmodel;
                // With _cat cleared, UpdateTables selects the first category and its ItemSelected
                // handler takes it as the new _cat.
                this._cat = null;
                // Record items read the view model from this static property, so it is set before
                // the lists are refilled.
                RecordListviewItem.Viewmodel = this._viewmodel;
                this.UpdateTables();
                this.UpdateRecords();
            }
        }
        /// <summary>
        /// Reloads only for a mark of the shown view model, keeping the current table selected (0
        /// when none). The reload is posted to the UI thread so this can be called from any thread.
        /// </summary>
        internal void UpdateListsIfChanges(IMarkEx markex)
        {
            if (markex != null && this._viewmodel.Equals(markex.Viewmodel))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.UpdateTables(this._cat?.Id ?? 0);
                    this.UpdateRecords();
                });
            }
        }
        /// <summary>
        /// In portrait the tables list requests 50 units per category plus two extra rows, capped
        /// at half of this layout's height. For example, 3 categories give (3+2)*50 = 250, and 10
        /// categories give 600, which is cut to 300 when Height is 600. In landscape, or with no
        /// source yet, the request is 0.
        /// </summary>
        private void TableHeight()
        {
            if (this._orientationPortrait == true && this.lstTables.ItemsSource != null)
            {
                double height = (this.lstTables.ItemsSource as ObservableCollection<Categorie>).Count + 2;
                height = height * 50.0;
                double maxheight = this.Height / 2;
                if (height > maxheight)
                {
                    height = maxheight;
                }
                this.lstTables.HeightRequest = height;
            }
            else
            {
                this.lstTables.HeightRequest = 0;
            }
        }
        /// <summary>
        /// Reloads the categories, then selects the one with select_catid, falling back to the
        /// first; with no categories nothing is selected. Setting SelectedItem raises
        /// lstTables_ItemSelected, which updates _cat and the records when the id changed.
        /// </summary>
        private void UpdateTables(int select_catid = 0)
        {
            List<Categorie> cats = this._viewmodel.GetCategories(this._datatype);
            // Selection is cleared before the source is replaced, so the later assignment of
            // SelectedItem raises ItemSelected again.
            this.lstTables.SelectedItem = null;
            this.lstTables.ItemsSource = null;
            this.lstTables.ItemsSource = new ObservableCollection<Categorie>(cats);
            if (select_catid > 0)
            {
                // First requires the id to be among the loaded categories; callers pass the
                // current or just saved category id.
                this.lstTables.SelectedItem = cats.First(cat => cat.Id == select_catid);
            }
            if (this.lstTables.SelectedItem == null)
            {
                this.lstTables.SelectedItem = cats.FirstOrDefault();
            }
            if (this.lstTables.SelectedItem != null)
            {
                this.lstTables.ScrollTo(this.lstTables.SelectedItem, ScrollToPosition.MakeVisible, false);
            }
            // The height depends on the new category count.
            this.TableHeight();
        }

        /// <summary>
        /// Ignores a cleared selection and a reselection of the same category id, comparing by Id
        /// rather than by reference, so records and toolbar are not rebuilt needlessly.
        /// </summary>
        private void lstTables_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Categorie cat = this.lstTables.SelectedItem as Categorie;
            if (cat == null)
            {
                return;
            }
            if (this._cat == null || this._cat.Id != cat.Id)
            {
                this._cat = cat;
                // Shares the choice app-wide.
                App.AllMyData.SelectedCat = cat;
                this.UpdateRecords();
                // A different table has no checked records, so the plain toolbar is shown.
                this.ToolbarNothingSelected();
            }
        }
        /// <summary>
        /// Loads the selected category's records sorted by name; with no category the list stays
        /// empty.
        /// </summary>
        private void UpdateRecords()
        {
            //=> need for apply new ItemSource
            this.lstRecords.ItemsSource = null;
            if (this._cat != null)
            {
                ObservableCollection<IMark> marks = new ObservableCollection<IMark>(this._viewmodel.GetCategorieRecords(this._datatype, this._cat.Id, "ORDER BY [Name]"));
                this.lstRecords.ItemsSource = marks;
            }
        }
        /// <summary>
        /// Callback from a record item when its check state changes; the flag is not needed because
        /// ChangeToolbar rescans all records.
        /// </summary>
        private void SelectCheckChanged(bool selected)
        {
            this.ChangeToolbar();
        }
        /// <summary>
        /// Opens the mark editor on the tapped record in the selected database.
        /// </summary>
        private async void lstRecords_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (this.lstRecords.SelectedItem != null)
            {
                eMarkInfoResult result = await MarkInfo.EditMark(this.lstRecords.SelectedItem as IMark, App.AllMyData.SelectedDb);
            }

        }
        /// <summary>
        /// Selects the record with the given id in the freshly loaded list. When no record matches,
        /// or the list has no source, First throws and the exception is swallowed, leaving the
        /// selection unchanged; this also covers id 0.
        /// </summary>
        private void MakeRecordVisible(int id)
        {
            try
            {
                IMark mark = (this.lstRecords.ItemsSource as IEnumerable<IMark>).First(x => x.Id == id);
                if (mark != null)
                {
                    this.lstRecords.SelectedItem = mark;
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Collects the checked records in list order; the result is empty when nothing is loaded
        /// or checked.
        /// </summary>
        private List<IMark> GetSelected()
        {
            List<IMark> list = new List<IMark>();
            if (this.lstRecords.ItemsSource != null)
            {
                foreach (IMark item in this.lstRecords.ItemsSource)
                {
                    if (item.Selected)
                    {
                        list.Add(item);
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Recomputes _hasSelection by scanning for a checked record, stopping at the first one,
        /// and shows the matching toolbar.
        /// </summary>
        internal void ChangeToolbar()
        {
            this._hasSelection = false;
            if (this.lstRecords.ItemsSource != null)
            {
                foreach (IMark item in this.lstRecords.ItemsSource)
                {
                    if (item.Selected)
                    {
                        this._hasSelection = true;
                        break;
                    }
                }
            }
            if (this._hasSelection)
            {
                this.ToolbarSelectedItems();
            }
            else
            {
                this.ToolbarNothingSelected();
            }
        }
        #endregion Public

        #region ToolBar

        /// <summary>
        /// Builds the toolbar for when no record is checked: new table, new record (waypoints and
        /// routes), paste and a secondary menu. It returns early when this toolbar is already
        /// shown, so handlers are not created twice; otherwise all of the page's items are
        /// replaced.
        /// </summary>
        private void ToolbarNothingSelected()
        {
            if (this._currentAppbar == "ToolbarNothingSelected")
            {
                return;
            }
            this._currentAppbar = "ToolbarNothingSelected";
            var tbitems = this._page.ToolbarItems;
            tbitems.Clear();
            var tbiaddtable = new ToolbarItem() { Icon = HelperXF.IconFileName("add_table"), Text = AppResources.TextNewTable };
            tbiaddtable.Clicked += async (s, e) =>
            {
                // The current category names go to the input page together with the prompt; a null
                // or empty result saves nothing.
                string name = await AskInputPage.EnterName("", AppResources.TextNewTable + " " + this._datatype.ToString(), "", this._viewmodel.GetCategoriesNames(this._datatype));
                if (!string.IsNullOrEmpty(name))
                {
                    int id = App.AllMyData.SelectedDb.SaveCategorie(new Categorie { Name = name, Datatype = this._datatype });
                    // SaveCategorie returns the new id, which UpdateTables then selects.
                    this.UpdateTables(id);
                }
            };
            tbitems.Add(tbiaddtable);
            if (this._datatype == eDatatypes.Waypoint || this._datatype == eDatatypes.Route || this._datatype == eDatatypes.Route)
            {
                var tbitem = new ToolbarItem() { Icon = HelperXF.IconFileName("add"), Text = DbHelper.NewRecord(this._datatype) };
                tbitem.Clicked += async (s, e) =>
                {
                    if (this._cat != null)
                    {
                        // A positive id means a record was created; the lists are reloaded and the
                        // new record selected.
                        int id = await MarkInfo.NewMark(this._cat, this._datatype, App.AllMyData.SelectedDb);
                        if (id > 0)
                        {
                            this.UpdateTables(this._cat.Id);
                            this.UpdateRecords();
                            this.MakeRecordVisible(id);
                        }
                    }
                };
                tbitems.Add(tbitem);
            }
            var tbpaste = new ToolbarItem() { Icon = HelperXF.IconFileName("paste"), Text = AppResources.AppBarPaste };
            tbpaste.Clicked += (s, e) =>
            {
                if (this._cat != null)
                {
                    string messages = "";
                    // Paste returns the new ids, or null with the reason in messages; on success
                    // the first pasted record is selected.
                    var ids = CopyPaste.Paste(App.AllMyData.SelectedDb, this._cat, out messages);
                    if (ids != null)
                    {
                        this.UpdateTables(this._cat.Id);
                        this.UpdateRecords();
                        this.MakeRecordVisible(ids.FirstOrDefault());
                    }
                    else
                    {
                        HelperXF.Message(messages);
                    }
                }
            };
            tbitems.Add(tbpaste);
            var tbmore = new ToolbarItem { Icon = HelperXF.IconFileName("more"), Text = "Menu", Order = ToolbarItemOrder.Secondary };
            tbmore.Clicked += async (s, e) =>
            {
                // With no tables _cat is null here; only the import (of a database) is offered then.
                if (this._cat == null)
                {
                    if (await this._page.DisplayActionSheet(null, AppResources.DialogCancel, null, "Import") == "Import")
                    {
                        await this.OpenFilesPage();
                    }
                    return;
                }
                // Cancel and table delete are the sheet's cancel and destructive buttons; the
                // returned string is compared with the same localized texts.
                string action = await this._page.DisplayActionSheet(this._cat.Name, AppResources.DialogCancel, AppResources.TableDelete, AppResources.SelectAll, AppResources.RenameText, "Import");
                if (action == AppResources.SelectAll)
                {
                    if (this.lstRecords.ItemsSource != null)
                    {
                        foreach (IMark item in this.lstRecords.ItemsSource)
                        {
                            item.Selected = true;
                        }
                    }
                    // Records were checked directly, so the selection toolbar is shown without a
                    // rescan.
                    this.ToolbarSelectedItems();
                }
                else if (action == AppResources.TableDelete)
                {
                    bool acknowledge = await this._page.DisplayAlert("", string.Format(AppResources.TableDeleteMessage, this._cat.Name), AppResources.DialogYes, AppResources.DialogCancel);
                    if (acknowledge)
                    {
                        App.AllMyData.SelectedDb.DeleteCategorie(this._cat.Id);
                        // Clearing _cat lets UpdateTables select the first remaining category, or
                        // none.
                        this._cat = null;
                        this.UpdateTables();
                    }
                }
                else if (action == AppResources.RenameText)
                {
                    string name = await AskInputPage.EnterName("", AppResources.RenameText, this._cat.Name, this._viewmodel.GetCategoriesNames(this._datatype));
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Renames the current Categorie object itself, saves it, and reloads so
                        // the list shows the new name.
                        this._cat.Name = name;
                        App.AllMyData.SelectedDb.SaveCategorie(this._cat);
                        this.UpdateTables(this._cat.Id);
                    }
                }
                else if (action == "Import")
                {
                    await this.OpenFilesPage();
                }
            };
            tbitems.Add(tbmore);
        }
        /// <summary>
        /// Builds the toolbar shown while records are checked: delete, show in map, copy and a
        /// secondary menu with hide, cut, unselect all and export. Like its counterpart, it is
        /// skipped if already shown.
        /// </summary>
        private void ToolbarSelectedItems()
        {
            if (this._currentAppbar == "ToolbarSelectedItems")
            {
                return;
            }
            this._currentAppbar = "ToolbarSelectedItems";
            var tbitems = this._page.ToolbarItems;
            tbitems.Clear();
            var tbdel = new ToolbarItem() { Icon = HelperXF.IconFileName("delete"), Text = AppResources.AppBarDeleteButtonText };
            tbdel.Clicked += async (s, e) =>
            {
                // The selection is captured before the dialog, so the count shown is the count
                // deleted.
                var selectedItems = this.GetSelected();
                bool acknowledge = await this._page.DisplayAlert("", string.Format(AppResources.MessageDeleteItems, DbHelper.CountRecords(this._datatype, selectedItems.Count)), AppResources.DialogYes, AppResources.DialogCancel);
                if (acknowledge)
                {
                    // Each mark is removed from the map and queued in the file deleter; the queued
                    // deletions then run in one DeleteFiles call.
                    DeleteMarkFiles fileDeleter = new DeleteMarkFiles();
                    foreach (IMark mark in selectedItems)
                    {
                        IMarkEx markex = DbHelper.NewMarkEx(mark, App.AllMyData.SelectedDb);
                        MapPage.RemoveMark(markex);
                        fileDeleter.DeleteMark(markex);
                    }
                    await fileDeleter.DeleteFiles(true, this._page);
                    this.UpdateTables(this._cat.Id);
                    this.UpdateRecords();
                    // The deleted records were the checked ones, so the plain toolbar follows.
                    this.ToolbarNothingSelected();
                }
            };
            tbitems.Add(tbdel);
            var tbitem = new ToolbarItem() { Icon = HelperXF.IconFileName("showinmap"), Text = AppResources.TextShowInMap };
            tbitem.Clicked += (s, e) =>
            {
                // Each checked record is unchecked, made visible and saved if it was hidden, then
                // all of them go to the map together.
                List<IMarkEx> list = new List<IMarkEx>();
                foreach (IMark item in this.GetSelected())
                {
                    item.Selected = false;
                    if (!item.Visible)
                    {
                        item.Visible = true;
                        App.AllMyData.SelectedDb.SaveMark(item);
                    }
                    list.Add(DbHelper.NewMarkEx(item, App.AllMyData.SelectedDb));
                }
                MapPage.ShowMarks(list, true);
                this.ToolbarNothingSelected();
            };
            tbitems.Add(tbitem);
            var tbcopy = new ToolbarItem() { Icon = HelperXF.IconFileName("copy"), Text = AppResources.AppBarCopy };
            tbcopy.Clicked += (s, e) =>
            {
                // InitCopy starts a clip for this category; false marks a copy, while the cut
                // action below passes true.
                CopyPaste.InitCopy(App.AllMyData.SelectedDb, this._cat, false);
                foreach (IMark item in this.GetSelected())
                {
                    CopyPaste.AddToClip(item);
                }
            };
            tbitems.Add(tbcopy);
            var tbmore = new ToolbarItem { Icon = HelperXF.IconFileName("more"), Text = "Menu", Order = ToolbarItemOrder.Secondary };
            tbmore.Clicked += async (s, e) =>
            {
                var selectedItems = this.GetSelected();
                // The sheet title shows the number of checked records.
                string action = await this._page.DisplayActionSheet(DbHelper.CountRecords(this._datatype, selectedItems.Count), AppResources.DialogCancel, null, AppResources.HideAll, AppResources.AppBarCut, AppResources.UnSelectAll, "Export");
                if (action == AppResources.UnSelectAll)
                {
                    foreach (IMark item in this.lstRecords.ItemsSource)
                    {
                        item.Selected = false;
                    }
                    this.ToolbarNothingSelected();
                }
                else if (action == AppResources.AppBarCut)
                {
                    CopyPaste.InitCopy(App.AllMyData.SelectedDb, this._cat, true);
                    foreach (IMark item in selectedItems)
                    {
                        CopyPaste.AddToClip(item);
                    }
                }
                else if (action == AppResources.HideAll)
                {
                    foreach (IMark item in selectedItems)
                    {
                        if (item.Visible)
                        {
                            item.Visible = false;
                            App.AllMyData.SelectedDb.SaveMark(item);
                            // Hidden records are saved and removed from the map but stay checked.
                            MapPage.RemoveMark(DbHelper.NewMarkEx(item, App.AllMyData.SelectedDb));
                        }
                    }
                }
                else if (action == "Export")
                {
                    await this.OpenFilesPage();
                }
            };
            tbitems.Add(tbmore);

        }
        /// <summary>
        /// Export when records are checked, otherwise Import.
        /// </summary>
        private string ImOrExport => this._hasSelection ? "Export" : "Import";
        /// <summary>
        /// Opens the files page for the selected database and category with the checked records.
        /// From the plain toolbar the list is empty and _cat may be null.
        /// </summary>
        internal async Task OpenFilesPage()
        {
            var list = this.GetSelected();
            FilesPage filesPage = new FilesPage(App.AllMyData.SelectedDb, this._cat, list);
            await this.Navigation.PushAsync(filesPage);
        }
        #endregion

        #region ChangeOrientation
        /// <summary>
        /// Runs on every layout pass; the orientation and table height change only when portrait
        /// and landscape flip, judged by height greater than width.
        /// </summary>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Setting Padding in the constructor already runs a layout, before the lists exist.
            if (this.lstTables == null)
                return;
            bool orientationPortrait = height > width;
            if (!this._orientationPortrait.HasValue || this._orientationPortrait.Value != orientationPortrait)
            {
                this._orientationPortrait = orientationPortrait;
                // Portrait stacks tables above records; landscape puts them side by side.
                this.Orientation = this._orientationPortrait.Value ? StackOrientation.Vertical : StackOrientation.Horizontal;
                this.TableHeight();
            }
        }
        #endregion ChangeOrientation
    }
}
