/*
 * Drives the database screen headlessly, through its toolbar, action-sheet menu, name dialogs and
 * list cells, and checks the effect on the databases and files behind it. The constructor gives
 * each test a fresh temporary folder wrapped in a FolderData, publishes it as App.AllMyData, and
 * shows a DatabasePage inside a NavigationPage as the main page. A menu choice or a dialog reply
 * is enqueued in Headless.Answers before the tap that raises it, and several replies are enqueued
 * in the order the questions come. Effects that happen asynchronously are awaited with Until,
 * which polls its lambda. Dispose closes every database and then removes the folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.Views;
using BraroTec.Db;
using BraroTec.Helper;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Localization;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Tests
{
    /// <summary>
    /// The database screen as the start page opens it, driven through its toolbar, dialogs and list cells.
    /// </summary>
    public class DatabaseScreenTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own unique folder and
        /// starts from empty storage.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("dbscreen").FullName;
        /// <summary>
        /// Shared with the page through App.AllMyData; the tests read and change databases through
        /// it directly as well as through the UI.
        /// </summary>
        readonly FolderData _data;
        readonly DatabasePage _page;

        public DatabaseScreenTests()
        {
            // Xamarin.Forms must be initialised before any page or renderer is created below.
            Forms.Init();
            // Drops replies left in the static queue by an earlier test, so they cannot answer
            // this test's dialogs.
            Headless.Answers.Clear();
            // The page reads the static App.AllMyData, so it has to be set before DatabasePage is
            // constructed.
            App.AllMyData = _data = new FolderData(_folder);
            _page = new DatabasePage();
            Application.Current = new Application { MainPage = new NavigationPage(_page) };
            // Renders the navigation page so that toolbar items, list cells and renderers exist
            // for the tests to drive.
            Headless.Show(Application.Current.MainPage);
        }

        public void Dispose()
        {
            // Closes every database first, so that no open connection holds a file when the folder
            // is then deleted recursively.
            _data.AllDBs.ForEach(db => db.Dispose());
            Directory.Delete(_folder, true);
        }

        [Fact]
        public Task ListsAndCreatesDatabases() => Headless.Run(async () =>
        {
            // A fresh FolderData holds a single database named MyData, and the first list of the
            // page shows it.
            Assert.Equal(new[] { "MyData" }, Items<ViewModel>(Lists(_page).First()).Select(db => db.Name));

            Tap(AppResources.DbNew);
            await EnterName("Trips");

            // Until keeps polling until the lambda yields a database, which happens once the
            // dialog's OK has created "Trips".
            var trips = await Until(() => _data.AllDBs.FirstOrDefault(db => db.Name == "Trips"));
            Assert.Same(trips, _data.SelectedDb);
            // The new database gets the four tables, so all four data tabs show.
            Assert.Equal(5, _page.Children.Count);
        });

        [Fact]
        public Task EmptyDatabaseNameIsRefused() => Headless.Run(async () =>
        {
            Tap(AppResources.DbNew);
            // The OK button stays disabled for an empty name, so EnterName returns it without
            // clicking it.
            var ok = await EnterName("");

            Assert.False(ok.IsEnabled);
            ((IButtonController)Buttons(Modal).First(b => b.Text == AppResources.DialogCancel)).SendClicked();
            // Waiting for the modal stack to empty shows that Cancel closed the dialog without
            // creating anything.
            await Until(() => Modal == null);
            // Only the default database is left, so the empty name created no database.
            Assert.Single(_data.AllDBs);
        });

        [Fact]
        public Task RenamesAndDeletesDatabase() => Headless.Run(async () =>
        {
            // Created outside the UI; selecting it makes it the target of the toolbar menu.
            var db = _data.CreateStandardDb("Old", eDatatypes.Waypoint);
            _data.SelectedDb = db;
            var rows = ((ITemplatedItemsView<Cell>)Lists(_page).First()).TemplatedItems;
            // Row 0 is MyData, so the new database is in row 1.
            Assert.Equal(db, rows[1].BindingContext);

            // The reply is enqueued before the Menu tap, so the action sheet that tap opens picks
            // Rename at once.
            Headless.Answers.Enqueue(AppResources.RenameText);
            Tap("Menu");
            await EnterName("New");
            var renamed = await Until(() => _data.AllDBs.FirstOrDefault(d => d.Name == "New"));
            // The renamed database lives in a file on disk under its new path.
            Assert.True(File.Exists(renamed.Path));
            // The row shows the renamed database, not the closed one.
            Assert.Equal(renamed, rows[1].BindingContext);

            Headless.Answers.Enqueue(AppResources.DatabaseDelete);
            // The second reply confirms the delete question that follows the menu choice.
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Tap("Menu");
            // Once only MyData is left, the renamed database's file must be gone as well.
            await Until(() => _data.AllDBs.Count == 1);
            Assert.False(File.Exists(renamed.Path));
        });

        [Fact]
        public Task ActivatesDatabase() => Headless.Run(async () =>
        {
            var trips = _data.CreateStandardDb("Trips", eDatatypes.Waypoint);
            // The database was added outside the UI, so the list has to be refreshed before it can
            // be selected.
            _page.UpdateDbList();
            var list = Lists(_page).First();
            list.SelectedItem = trips;
            // The selection shows only the tabs of the data the database holds.
            Assert.Equal(new[] { AppResources.DatabasesText, AppResources.TextDbWps }, _page.Children.Select(p => p.Title));
            // The cell is looked up anew on every call, by the database's index in the list, so
            // the check after activation sees the row as it is then rather than a cell captured
            // earlier.
            var cell = new Func<ViewCell>(() => (ViewCell)((ITemplatedItemsView<Cell>)list).TemplatedItems[Items<ViewModel>(list).IndexOf(trips)]);
            Assert.DoesNotContain(All(cell().View).OfType<Label>(), l => l.Text == "(active)");

            Headless.Answers.Enqueue(AppResources.DbActivate);
            Tap("Menu");
            // Activation happens after the action sheet, so the test waits for ActiveDb to switch
            // to the new database.
            await Until(() => _data.ActiveDb == trips);
            // The list marks the new active database.
            Assert.Contains(All(cell().View).OfType<Label>(), l => l.Text == "(active)");
        });

        [Fact]
        public Task ExportsWholeDatabaseToDropbox() => Headless.Run(async () =>
        {
            var datasetting = Environment.GetEnvironmentVariable(Android.Content.Context.DataFolderVariable);
            // Points the data folder at the temporary folder for the export; the old value is
            // restored in the finally block, so later tests see it unchanged.
            Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, _folder);
            // the Android head registers its cloud account with the app's services
            DependencyService.Register<LanraVia.Db.ICloudServices, LanmeTra.Cloud.CloudServices>();
            // Sends exports to the Dropbox destination instead of a local file.
            App.Settings = new DictSettings { ExportDest = (int)LanraVia.Declares.Clouds.eExportDest.dropbox };
            try
            {
                Headless.Answers.Enqueue(AppResources.TextImExport);
                Tap("Menu");
                var files = await Until(() => Top as FilesPage);
                ((IButtonController)Buttons(files).First(b => b.Text == "Start Export")).SendClicked();

                // Two files with the active database's file name under the folder: the database
                // itself plus its exported copy.
                await Until(() => Directory.GetFiles(_folder, Path.GetFileName(_data.ActiveDb.Path), SearchOption.AllDirectories).Length == 2);
            }
            finally
            {
                Environment.SetEnvironmentVariable(Android.Content.Context.DataFolderVariable, datasetting);
            }
        });

        [Fact]
        public Task BrowsesTablesWithRecordsByName_SideBySideInLandscape() => Headless.Run(async () =>
        {
            // SaveCategorie returns the new table's id, which is then used as the IdCat of the
            // records saved into it.
            var second = _data.ActiveDb.SaveCategorie(new Categorie { Name = "Second", Datatype = eDatatypes.Waypoint });
            foreach (var name in new[] { "Pond", "Ash" })
                _data.ActiveDb.SaveMark(new Waypoint { Name = name, Lat = 47, Lon = 11, IdCat = second });
            // "Well" goes into the first waypoint table, which the tab shows at first.
            var records = OpenTab(AppResources.TextDbWps, "Well");
            var tables = Lists(_page.CurrentPage).First();
            // Only the first table's record is listed, not those of "Second".
            Assert.Equal(new[] { "Well" }, Items<IMark>(records).Select(m => m.Name));
            // Each table shows how many records it holds.
            Assert.Equal(new[] { 1, 2 }, Items<Categorie>(tables).Select(c => c.CountRecords));

            // Selecting a table in the left list reloads the record list with that table's
            // records.
            tables.SelectedItem = Items<Categorie>(tables).Single(c => c.Id == second);
            // Saved as Pond, Ash but listed as Ash, Pond, so the records are ordered by name.
            Assert.Equal(new[] { "Ash", "Pond" }, Items<IMark>(records).Select(m => m.Name));

            var view = (StackLayout)((ContentPage)_page.CurrentPage).Content;
            // The tables list and the records list are stacked vertically in portrait.
            Assert.Equal(StackOrientation.Vertical, view.Orientation);
            // Rotating to landscape turns the layout horizontal; rotating back in finally leaves
            // portrait for later tests.
            Headless.Rotate();
            try
            {
                await Until(() => view.Orientation == StackOrientation.Horizontal);
            }
            finally
            {
                Headless.Rotate();
            }
        });

        [Fact]
        public Task RenamesAndDeletesTable() => Headless.Run(async () =>
        {
            OpenTab(AppResources.TextDbWps, "Well");
            // A new database holds exactly one waypoint table, the one that "Well" was saved into.
            var cat = _data.ActiveDb.GetCategories(eDatatypes.Waypoint).Single();

            Headless.Answers.Enqueue(AppResources.RenameText);
            Tap("Menu");
            await EnterName("Springs");
            await Until(() => _data.ActiveDb.GetCategorie(cat.Id).Name == "Springs");
            // The list of tables shows the new name on the table that stays selected.
            Assert.Equal("Springs", ((Categorie)Lists(_page.CurrentPage).First().SelectedItem).Name);

            Headless.Answers.Enqueue(AppResources.TableDelete);
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Tap("Menu");
            // Delete is confirmed by the second reply; afterwards no waypoint table is left.
            await Until(() => _data.ActiveDb.GetCategories(eDatatypes.Waypoint).Count == 0);
            // Deleting a table also removes its records, so "Well" can no longer be found.
            Assert.Null(_data.ActiveDb.FindFirstMark("Well", eDatatypes.Waypoint));

            // FolderOS lists the real temporary folder for the import browser.
            App.Settings = new DictSettings { LastImportPath = _folder };
            App.HelperOS = FolderOS.Create();
            Headless.Answers.Enqueue("Import");
            Tap("Menu");
            // With no table left, Import still opens the files page on its import selection page.
            Assert.IsType<FilesImportSelectPage>(((FilesPage)await Until(() => Top as FilesPage)).CurrentPage);
        });

        [Fact]
        public Task ExistingTableNameIsRefused() => Headless.Run(async () =>
        {
            OpenTab(AppResources.TextDbWps);
            Tap(AppResources.TextNewTable);
            // The name of the only existing waypoint table is typed again, which the dialog must
            // refuse.
            var ok = await EnterName(_data.ActiveDb.GetCategories(eDatatypes.Waypoint).Single().Name);

            Assert.False(ok.IsEnabled);
            // The dialog explains the refusal with the "file exists" message.
            Assert.Contains(All(Modal).OfType<Label>(), l => l.Text == AppResources.MessageFileExists);
        });

        [Fact]
        public Task CreatesTableAndWaypointInIt() => Headless.Run(async () =>
        {
            var records = OpenTab(AppResources.TextDbWps);
            Tap(AppResources.TextNewTable);
            // Creating the table selects it, so the waypoint created next goes into it.
            await EnterName("Trees");
            var trees = await Until(() => _data.ActiveDb.GetCategories(eDatatypes.Waypoint).FirstOrDefault(c => c.Name == "Trees"));

            Tap(AppResources.TextNewWp);
            var editor = await Until(() => Top as MarkInfoPage);
            // The first Entry of the editor's first tab is taken to be the name field.
            All(editor.Children[0]).OfType<Entry>().First().Text = "Oak";
            // DoCommand reports true when the editor closed and saved.
            Assert.True(await editor.DoCommand(eTabbedPageCommand.Close));

            // After saving, the tab lists its first table again.
            var oak = await Until(() => _data.ActiveDb.FindFirstMark("Oak", eDatatypes.Waypoint));
            // The waypoint was saved into the table selected when it was created, not into the
            // first table.
            Assert.Equal(trees.Id, oak.IdCat);
        });

        [Fact]
        public Task TappedRecordOpensEditorThatSavesChangedName() => Headless.Run(async () =>
        {
            var records = OpenTab(AppResources.TextDbWps, "Hut");
            var wp = Items<IMark>(records).Single();

            ((IListViewController)records).NotifyRowTapped(0, 0, null);
            var editor = await Until(() => Top as MarkInfoPage);
            All(editor.Children[0]).OfType<Entry>().First().Text = "Mountain hut";
            await editor.DoCommand(eTabbedPageCommand.Close);

            // The editor's Result completes with Saved once the changed name was stored.
            Assert.Equal(eMarkInfoResult.Saved, await editor.Result);
            Assert.Equal("Mountain hut", _data.ActiveDb.GetMark(wp.Id, eDatatypes.Waypoint).Name);

            // A colour picker closed with the back key, then the editor left with it: the change is saved.
            ((Waypoint)Items<IMark>(records).Single()).Symbol = "flag";
            ((IListViewController)records).NotifyRowTapped(0, 0, null);
            editor = await Until(() => Top as MarkInfoPage);
            All(editor.Children[0]).OfType<Entry>().First().Text = "Old hut";
            // Switches the editor to its style tab, where the colour button is.
            editor.CurrentPage = editor.Children.OfType<StyleControl>().Single();
            ((IButtonController)Buttons(editor.CurrentPage).First(b => b.Text.Trim() == AppResources.ParameterColor)).SendClicked();
            (await Until(() => Modal)).SendBackButtonPressed();
            await Until(() => Modal == null);
            // Leaving by navigation, not through the Close command, must still save the name typed
            // before.
            await editor.Navigation.PopAsync();
            await Until(() => _data.ActiveDb.GetMark(wp.Id, eDatatypes.Waypoint).Name == "Old hut");
        });

        [Fact]
        public Task EditorSketchTab_DrawsOverACameraPhoto_AndLeavingSavesItIntoTheWaypoint() => Headless.Run(async () =>
        {
            App.Settings = new DictSettings();
            Forms.Init(new LanmeTra.App(), null);   // the activity: the context of the renderers, answers the camera
            var photo = Path.Combine(_folder, "photo.png");
            // A 400 by 300 all-red PNG is written as the photo the camera returns.
            using (var red = new SKBitmap(400, 300))
            {
                red.Erase(SKColors.Red);
                File.WriteAllBytes(photo, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            }
            var records = OpenTab(AppResources.TextDbWps, "Hut");
            var wp = Items<IMark>(records).Single();
            ((IListViewController)records).NotifyRowTapped(0, 0, null);
            var editor = await Until(() => Top as MarkInfoPage);
            editor.CurrentPage = editor.Children.OfType<SketchControl>().Single();
            // Xamarin.Forms' own layout pass of the new tab may be left pending by an earlier test's ended main loop.
            ((Layout)((ContentPage)editor.CurrentPage).Content).ForceLayout();

            ((IButtonController)Buttons(editor.CurrentPage).Single(b => b.Text.Trim() == "Photo")).SendClicked();
            // The camera request raised by the Photo button is answered with the red picture.
            Android.Provider.CameraApp.Device.Answer(photo);
            var image = All(editor.CurrentPage).OfType<SketchImage>().Single();
            // The photo is loaded asynchronously, so drawing waits until the renderer has it as
            // its background.
            await Until(() => image.Renderer.BackgroundImage != null);
            // A finger across the middle of the view, that is across the middle of the photo.
            var view = Xamarin.Forms.Platform.Android.Platform.GetRenderer(image).View;
            // The centre of the view in view coordinates; the stroke runs 60 to either side of it,
            // 120 wide at the same height.
            float x = (float)image.Width / 2, y = (float)image.Height / 2;
            // Down, Move and Up carry rising event times 0, 1 and 2, which make up one continuous
            // stroke.
            view.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, x - 60, y, 0));
            view.OnTouchEvent(MotionEvent.Obtain(0, 1, MotionEventActions.Move, x + 60, y, 0));
            view.OnTouchEvent(MotionEvent.Obtain(0, 2, MotionEventActions.Up, x + 60, y, 0));
            await editor.DoCommand(eTabbedPageCommand.Close);

            // The sketch is read back from the database after Close saved the waypoint.
            using var saved = SKBitmap.Decode(((Waypoint)_data.ActiveDb.GetMark(wp.Id, eDatatypes.Waypoint)).Sketch);
            // The stored sketch keeps the photo's own size, not the size of the view.
            Assert.Equal((400, 300), (saved.Width, saved.Height));
            // The photo's centre pixel, (200, 150), lies under the stroke drawn across the view's
            // middle and is black.
            Assert.Equal(SKColors.Black, saved.GetPixel(200, 150));
            // A corner pixel far from the stroke keeps the photo's red.
            Assert.Equal(SKColors.Red, saved.GetPixel(10, 10));
        });

        [Fact]
        public Task SelectsAndDeletesRecords() => Headless.Run(async () =>
        {
            var records = OpenTab(AppResources.TextDbWps, "A", "B");
            Headless.Answers.Enqueue(AppResources.SelectAll);
            Tap("Menu");
            // The delete button appears on the toolbar only once records are flagged, so it marks
            // the end of Select all.
            await Until(() => _page.ToolbarItems.Any(t => t.Text == AppResources.AppBarDeleteButtonText));

            Headless.Answers.Enqueue(AppResources.DialogYes);
            Tap(AppResources.AppBarDeleteButtonText);
            // The reply confirms the delete question; the list then empties.
            await Until(() => Items<IMark>(records).Count == 0);
            Assert.Null(_data.ActiveDb.FindFirstMark("A", eDatatypes.Waypoint));
        });

        [Fact]
        public Task DeletesMapRecordAndAfterAskingItsFile() => Headless.Run(async () =>
        {
            // The map file lies in the maps folder of the data, which the record's Url points to.
            var file = Path.Combine(Directory.CreateDirectory(_data.RootFolderMaps).FullName, "alps.mbtiles");
            File.WriteAllText(file, "tiles");
            // NewItemCategorieId gives the table that new map records go into.
            _data.ActiveDb.SaveMark(new MapItem { Name = "Alps", Url = file, IdCat = _data.ActiveDb.NewItemCategorieId(eDatatypes.Map) });
            _page.CurrentPage = _page.Children.First(p => p.Title == AppResources.TextDbMaps);
            await SelectAll();

            Headless.Answers.Enqueue(AppResources.DialogYes);   // delete the record
            // Two questions follow: first the record, then its map file; both are answered yes.
            Headless.Answers.Enqueue(AppResources.DialogYes);   // and its map file
            Tap(AppResources.AppBarDeleteButtonText);
            // The file is removed only because the second question was answered yes.
            await Until(() => !File.Exists(file));
            Assert.Null(_data.ActiveDb.FindFirstMark("Alps", eDatatypes.Map));
        });

        [Fact]
        public Task CopiesAndCutsRecordIntoAnotherTable() => Headless.Run(async () =>
        {
            var second = _data.ActiveDb.SaveCategorie(new Categorie { Name = "Second", Datatype = eDatatypes.Waypoint });
            var records = OpenTab(AppResources.TextDbWps, "Well");
            // The row's check box flags the record and switches the toolbar.
            var cell = (ViewCell)((ITemplatedItemsView<Cell>)records).TemplatedItems[0];
            // Checking the box flags the record, and the Copy button shows on the toolbar.
            All(cell.View).OfType<CheckBox>().First().IsChecked = true;
            Tap(AppResources.AppBarCopy);
            Headless.Answers.Enqueue(AppResources.UnSelectAll);
            // Clearing the flags after Copy leaves the copied records held, so the toolbar offers
            // Paste.
            Tap("Menu");
            await Until(() => _page.ToolbarItems.Any(t => t.Text == AppResources.AppBarPaste));

            Lists(_page.CurrentPage).First().SelectedItem = _data.ActiveDb.GetCategorie(second);
            // Paste inserts the held record into the table selected just before.
            Tap(AppResources.AppBarPaste);

            var copy = await Until(() => _data.ActiveDb.GetCategorieRecords(eDatatypes.Waypoint, second).SingleOrDefault());
            Assert.Equal("Well", copy.Name);
            // The table pasted into stays selected and shows the copy.
            Assert.Equal(second, ((Categorie)Lists(_page.CurrentPage).First().SelectedItem).Id);
            // The records list already shows the pasted copy, so the target table was reloaded.
            Assert.Equal(copy.Id, Items<IMark>(records).Single().Id);
            // A copy leaves the record in its table; a cut takes it out.
            Lists(_page.CurrentPage).First().SelectedItem = _data.ActiveDb.GetCategorie(_data.ActiveDb.NewItemCategorieId(eDatatypes.Waypoint));
            Assert.Single(Items<IMark>(records), m => m.Name == "Well");
            // Flags every record of the first table, here only "Well".
            await SelectAll();
            Headless.Answers.Enqueue(AppResources.AppBarCut);
            Tap("Menu");
            Headless.Answers.Enqueue(AppResources.UnSelectAll);
            Tap("Menu");
            // Cut, then Unselect all, again leaves Paste on the toolbar.
            await Until(() => _page.ToolbarItems.Any(t => t.Text == AppResources.AppBarPaste));
            Lists(_page.CurrentPage).First().SelectedItem = _data.ActiveDb.GetCategorie(second);
            Tap(AppResources.AppBarPaste);
            // Second holds two records: the earlier copy plus the record just cut.
            await Until(() => _data.ActiveDb.GetCategorieRecords(eDatatypes.Waypoint, second).Count == 2);
            // The cut emptied the table it came from.
            Assert.Empty(_data.ActiveDb.GetCategorieRecords(eDatatypes.Waypoint, _data.ActiveDb.NewItemCategorieId(eDatatypes.Waypoint)));
        });

        [Fact]
        public Task ShowsAndHidesRecordsOnMap() => Headless.Run(async () =>
        {
            App.Settings = new DictSettings { GpsActive = false };
            // The helper and GPS listener are created by Platform.Create for the map page that
            // Show in map opens.
            App.HelperOS = Platform.Create<LanraVia.IHelperOS>();
            App.GpsListener = Platform.Create<LanraVia.Gps.IGpsListener>(("MyLocation", new LanraVia.Geo.CurrentLocation(App.Settings)));
            // one map page per process, as in the app: a map page of another test belongs to its navigation
            typeof(Maps.MapPage).GetField("_instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
            OpenTab(AppResources.TextDbWps, "Well");
            // Checked again and again: true while the map page has "Well" among its loaded
            // waypoint marks.
            var onMap = new Func<bool>(() => Maps.MapPage.GetLoadedMarks(eDatatypes.Waypoint).Any(m => m.Mark.Name == "Well"));

            await SelectAll();
            Tap(AppResources.TextShowInMap);
            // Show in map pushes the map page and loads the flagged records into it.
            await Until(() => Top is Maps.MapPage && onMap());
            // Showing a record on the map also stores it as visible.
            Assert.True(_data.ActiveDb.FindFirstMark("Well", eDatatypes.Waypoint).Visible);

            // Back to the database page, where the flags are set again before Hide all.
            await Application.Current.MainPage.Navigation.PopAsync();
            await SelectAll();
            Headless.Answers.Enqueue(AppResources.HideAll);
            Tap("Menu");
            // Hide all clears the stored Visible flag, and the map then drops the mark.
            await Until(() => !_data.ActiveDb.FindFirstMark("Well", eDatatypes.Waypoint).Visible);
            Assert.False(onMap());
        });

        [Fact]
        public Task EditorShowInMapKeepsTheMarkVisible() => Headless.Run(async () =>
        {
            App.Settings = new DictSettings { GpsActive = false };
            App.HelperOS = Platform.Create<LanraVia.IHelperOS>();
            App.GpsListener = Platform.Create<LanraVia.Gps.IGpsListener>(("MyLocation", new LanraVia.Geo.CurrentLocation(App.Settings)));
            typeof(Maps.MapPage).GetField("_instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
            var records = OpenTab(AppResources.TextDbWps, "Well");
            ((IListViewController)records).NotifyRowTapped(0, 0, null);
            var editor = await Until(() => Top as MarkInfoPage);

            // The editor's Show in map command reports true and opens the map page.
            Assert.True(await editor.DoCommand(eTabbedPageCommand.Showinmap));
            await Until(() => Top is Maps.MapPage);
            // The record is stored as visible after the editor leaves for the map.
            Assert.True(_data.ActiveDb.FindFirstMark("Well", eDatatypes.Waypoint).Visible);
        });

        /// <summary>Menu, Import: the last file of the import folder chosen and imported into the current tab's table.</summary>
        async Task ImportTheLastFile()
        {
            Headless.Answers.Enqueue("Import");
            Tap("Menu");
            // The files page is pushed asynchronously after the Import choice, so its arrival is
            // awaited.
            var files = await Until(() => Top as FilesPage);
            // The files page has a single list; its last row is the newest entry of the listing.
            var list = Lists(files).Single();
            ((IListViewController)list).NotifyRowTapped(0, Items<object>(list).Count - 1, null);
            ((IButtonController)Buttons(files).First(b => b.Text == "Start Import")).SendClicked();
        }

        /// <summary>
        /// Two waypoints in one GPX file, named Spring and Bridge.
        /// </summary>
        [Fact]
        public Task ImportsGpxFileIntoTable() => Headless.Run(async () =>
        {
            var import = Directory.CreateDirectory(Path.Combine(_folder, "Import")).FullName;
            File.WriteAllText(Path.Combine(import, "walk.gpx"), "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"t\" xmlns=\"http://www.topografix.com/GPX/1/1\">"
                + "<wpt lat=\"47.1\" lon=\"11.2\"><name>Spring</name></wpt><wpt lat=\"47.2\" lon=\"11.3\"><name>Bridge</name></wpt></gpx>");
            App.Settings = new DictSettings { LastImportPath = import };
            App.HelperOS = FolderOS.Create();
            var records = OpenTab(AppResources.TextDbWps);

            await ImportTheLastFile();

            // Bridge is the later waypoint of the file; once it is found, the import has gone
            // through.
            await Until(() => _data.ActiveDb.FindFirstMark("Bridge", eDatatypes.Waypoint));
            // Both waypoints land in the first waypoint table, which the tab showed.
            Assert.Equal(2, _data.ActiveDb.GetCategorieRecords(eDatatypes.Waypoint, _data.ActiveDb.NewItemCategorieId(eDatatypes.Waypoint)).Count);
        });

        [Fact]
        public Task ImportsGpxRouteWithItsPointsIntoRoutesTable() => Headless.Run(async () =>
        {
            var import = Directory.CreateDirectory(Path.Combine(_folder, "Import")).FullName;
            // One route named Ridge with three route points.
            File.WriteAllText(Path.Combine(import, "ridge.gpx"), "<?xml version=\"1.0\"?><gpx version=\"1.1\" creator=\"t\" xmlns=\"http://www.topografix.com/GPX/1/1\"><rte><name>Ridge</name>"
                + "<rtept lat=\"47.1\" lon=\"11.2\"/><rtept lat=\"47.2\" lon=\"11.3\"/><rtept lat=\"47.3\" lon=\"11.4\"/></rte></gpx>");
            App.Settings = new DictSettings { LastImportPath = import };
            App.HelperOS = FolderOS.Create();
            _page.CurrentPage = _page.Children.First(p => p.Title == AppResources.TextDbRoutes);

            await ImportTheLastFile();

            // The success message is built with the same text and count the import shows, here for
            // one route.
            var message = string.Format(AppResources.ImportSuccessful, DbHelper.CountRecords(eDatatypes.Route, 1));
            await Until(() => All(Top).OfType<Label>().Any(l => l.Text == message));
            var route = _data.ActiveDb.FindFirstMark("Ridge", eDatatypes.Route);
            // The route goes into the first route table, and its three points are stored with it.
            Assert.Equal(_data.ActiveDb.NewItemCategorieId(eDatatypes.Route), route.IdCat);
            Assert.Equal(3, _data.ActiveDb.GetRouteWaypoints(route).Count);
        });

        [Fact]
        public Task ImportGoesToTheTableOfTheTabShown() => Headless.Run(async () =>
        {
            App.Settings = new DictSettings { LastImportPath = _folder };
            App.HelperOS = FolderOS.Create();
            // Switching to Maps and back must leave the import aimed at the waypoint table again.
            OpenTab(AppResources.TextDbWps);
            OpenTab(AppResources.TextDbMaps);
            OpenTab(AppResources.TextDbWps);

            Headless.Answers.Enqueue("Import");
            Tap("Menu");
            var files = await Until(() => Top as FilesPage);
            var table = _data.ActiveDb.GetCategorie(_data.ActiveDb.NewItemCategorieId(eDatatypes.Waypoint));
            // The files page names the destination with GetDestInfo for the first waypoint table.
            Assert.Contains(All(files).OfType<Label>(), l => l.Text == FilesPage.GetDestInfo(_data.ActiveDb, table));
        });

        [Fact]
        public Task ImportBrowserGoesUpAndToTheRoot() => Headless.Run(async () =>
        {
            App.Settings = new DictSettings { LastImportPath = Directory.CreateDirectory(Path.Combine(_folder, "Import")).FullName };
            // The Android helper lists the real file system, so the browser can leave the
            // temporary folder.
            App.HelperOS = new LanmeTra.HelperAndroid();
            OpenTab(AppResources.TextDbWps);
            Headless.Answers.Enqueue("Import");
            Tap("Menu");
            var list = Lists(await Until(() => Top as FilesPage)).Single();
            var rows = new Func<List<string>>(() => ((ITemplatedItemsView<Cell>)list).TemplatedItems.Select(c => All(((ViewCell)c).View).OfType<Label>().First().Text).ToList());
            // The Import folder is empty, so only the root entry "/" and the parent entry ".." are
            // listed.
            Assert.Equal(new[] { "/", ".." }, rows());

            ((IListViewController)list).NotifyRowTapped(0, 1, null);
            Assert.Contains(rows(), r => Path.GetFileName(r) == "Import");

            ((IListViewController)list).NotifyRowTapped(0, 0, null);
            // At the root there is no parent entry any more.
            Assert.DoesNotContain("..", rows());
            // Some row is a folder on the way to the temporary folder, so the listing is of the
            // root.
            Assert.Contains(rows(), r => _folder.StartsWith(r + "/"));
        });

        [Fact]
        public Task RoutePointsTabChosenOnTheConsoleListsThePoints() => Headless.Run(async () =>
        {
            var db = _data.ActiveDb;
            // RouteEx wraps a route of the first route table; its points are added and then saved
            // with it.
            var route = new RouteEx(new Route { Name = "Ridge", IdCat = db.NewItemCategorieId(eDatatypes.Route) }, db);
            foreach (var lat in new[] { 47.1, 47.2, 47.3 })
                route.AddRouteWp(new RouteWaypoint { Lat = lat, Lon = 11 }, false);
            // The route and its three points are stored before the routes tab lists them.
            await route.Save(true);
            ((IListViewController)OpenTab(AppResources.TextDbRoutes)).NotifyRowTapped(0, 0, null);
            var editor = await Until(() => Top as MarkInfoPage);

            // A console with null input and output; Print shows the screen's state, and Execute
            // runs a text command.
            var console = new ConsoleDisplay(TextReader.Null, TextWriter.Null);
            console.Print();
            // The tab command counts from 1, so the index of the route points tab is raised by
            // one.
            console.Execute("tab " + (editor.Children.IndexOf(editor.Children.OfType<RouteWPsControl>().Single()) + 1));
            var list = Lists(editor.CurrentPage).Single();
            // The route points tab lists the three saved points.
            Assert.Equal(3, Items<object>(list).Count);

            // Selects the second point, at 47.2, for the edit menu that the next button opens.
            list.SelectedItem = Items<object>(list)[1];
            Headless.Answers.Enqueue(AppResources.RwpUp);
            ((IButtonController)Buttons(editor.CurrentPage).Single(b => b.Text == "Edit RWPs")).SendClicked();
            // Moving it up makes it the route's first point, so the first stored latitude becomes
            // 47.2.
            await Until(() => db.GetRouteWaypoints(route.Mark).First().Lat == 47.2);
        });

        [Fact]
        public Task ImportsMapFileIntoMapTable() => Headless.Run(async () =>
        {
            var import = Directory.CreateDirectory(Path.Combine(_folder, "Import")).FullName;
            // Writes an MBTiles file that carries the name "Alps" in its metadata, for the map
            // import to read.
            using (var tiles = new LanraVia.Tiles.MapBoxTileManager(new SQLiteConnectionEx(Path.Combine(import, "alps.mbtiles"), false), null))
                tiles.WriteMetas(new MapItem { Name = "Alps" });
            App.Settings = new DictSettings { LastImportPath = import };
            App.HelperOS = FolderOS.Create();
            _page.CurrentPage = _page.Children.First(p => p.Title == AppResources.TextDbMaps);

            await ImportTheLastFile();

            var map = (MapItem)await Until(() => _data.ActiveDb.FindFirstMark("Alps", eDatatypes.Map));
            // The map record points at the imported file where it lies, in the import folder.
            Assert.Equal(Path.Combine(import, "alps.mbtiles"), map.Url);
        });

        [Fact]
        public Task ExportsSelectedRecordsAsGpx() => Headless.Run(async () =>
        {
            // Exports go to a local file in the data's GPX folder.
            App.Settings = new DictSettings { ExportDest = (int)LanraVia.Declares.Clouds.eExportDest.file };
            var records = OpenTab(AppResources.TextDbWps, "Spring", "Bridge");
            Headless.Answers.Enqueue(AppResources.SelectAll);
            Tap("Menu");
            await Until(() => _page.ToolbarItems.Any(t => t.Text == AppResources.AppBarDeleteButtonText));

            Headless.Answers.Enqueue("Export");
            Tap("Menu");
            var files = await Until(() => Top as FilesPage);
            ((IButtonController)Buttons(files).First(b => b.Text == "Start Export")).SendClicked();

            // Polls until the GPX folder exists and holds exactly one .gpx file.
            var gpx = await Until(() => Directory.Exists(_data.RootFolderGpx) ? Directory.GetFiles(_data.RootFolderGpx, "*.gpx").SingleOrDefault() : null);
            using (var stream = File.OpenRead(gpx))
                Assert.Equal(new[] { "Bridge", "Spring" }, new LanraVia.Xml.Gpx.Gpx(stream).Marks.Select(m => m.Mark.Name).OrderBy(n => n));
        });

        /// <summary>
        /// Shows the tab of a datatype with the given waypoints in its first table; returns its record list.
        /// </summary>
        ListView OpenTab(string title, params string[] waypoints)
        {
            // The waypoints always go into the first waypoint table, whatever tab the title names.
            var db = _data.ActiveDb;
            foreach (var name in waypoints)
                db.SaveMark(new Waypoint { Name = name, Lat = 47, Lon = 11, IdCat = db.NewItemCategorieId(eDatatypes.Waypoint) });
            // Showing the tab with the given title; every call in these tests passes an existing
            // title.
            _page.CurrentPage = _page.Children.First(p => p.Title == title);
            // On a data tab the first list holds the tables and the last one the records.
            return Lists(_page.CurrentPage).Last();
        }

        /// <summary>
        /// Flags all records of the tab through its menu.
        /// </summary>
        async Task SelectAll()
        {
            // Enqueued before the Menu tap, so the action sheet picks Select all.
            Headless.Answers.Enqueue(AppResources.SelectAll);
            Tap("Menu");
            // The delete button shows only with records flagged, which ends the wait.
            await Until(() => _page.ToolbarItems.Any(t => t.Text == AppResources.AppBarDeleteButtonText));
        }

        /// <summary>
        /// Finds the first toolbar item with the text and activates it as a tap would; First throws
        /// if none is shown.
        /// </summary>
        void Tap(string text) => ((IMenuItemController)_page.ToolbarItems.First(t => t.Text == text)).Activate();

        /// <summary>
        /// The topmost modal page, or null when no dialog is open.
        /// </summary>
        static Page Modal => Application.Current.MainPage.Navigation.ModalStack.LastOrDefault();
        /// <summary>
        /// The page on top of the main navigation stack, such as an editor, files page or map.
        /// </summary>
        static Page Top => ((NavigationPage)Application.Current.MainPage).CurrentPage;

        /// <summary>
        /// Types a name into the name dialog (AskInputPage) and presses OK when it allows; returns the OK button.
        /// </summary>
        static async Task<Button> EnterName(string name)
        {
            // The dialog opens modally and asynchronously, so the test waits for it.
            var dialog = await Until(() => Modal);
            All(dialog).OfType<Entry>().First().Text = name;
            var ok = Buttons(dialog).First(b => b.Text == AppResources.DialogOk);
            // Clicking only when enabled lets the tests see a refused name on the returned button.
            if (ok.IsEnabled)
                ((IButtonController)ok).SendClicked();
            return ok;
        }

        static IEnumerable<Button> Buttons(Element root) => All(root).OfType<Button>();
        static List<ListView> Lists(Element root) => All(root).OfType<ListView>().ToList();
        /// <summary>
        /// An ItemsSource that is null or not enumerable gives an empty list, not an exception.
        /// </summary>
        static List<T> Items<T>(ListView list) => (list.ItemsSource as IEnumerable)?.OfType<T>().ToList() ?? new List<T>();

        /// <summary>
        /// The platform's file listing (IHelperOS.GetFileList) over the real folders; other members answer defaults.
        /// </summary>
        public class FolderOS : System.Reflection.DispatchProxy
        {
            /// <summary>
            /// DispatchProxy builds an IHelperOS whose calls all go to Invoke below.
            /// </summary>
            public static LanraVia.IHelperOS Create() => Create<LanraVia.IHelperOS, FolderOS>();

            protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
            {
                // Matched by name only, so every overload called GetFileList is handled the same
                // way.
                if (method.Name == nameof(LanraVia.IHelperOS.GetFileList))
                {
                    // The arguments are read by position: the folder, a flag for folders only, and
                    // a list of extensions.
                    var folder = (string)args[0];
                    if ((bool)args[1])
                        return Directory.GetDirectories(folder).Select(Path.GetFileName).ToArray();
                    var filter = args[2] as List<string>;
                    // Extensions are lowercased and include the dot; with filter [".gpx"], files
                    // walk.gpx and note.txt give only "walk.gpx", and a null filter keeps all
                    // files.
                    return Directory.GetFiles(folder).Where(f => filter == null || filter.Contains(Path.GetExtension(f).ToLowerInvariant())).Select(Path.GetFileName).ToArray();
                }
                // Every other member answers a default: zero or false for value types, and null
                // for reference types and void.
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
            }
        }

    }
}
