/*
 * Brings external files into the app's data. It maps a download URL to a local destination,
 * downloads the file with progress reports, then sends each file by its kind to a database, GPX,
 * map, package or routing importer. Every step reports through the progress delegate given to the
 * constructor. The destination view model and category given there decide where GPX marks and maps
 * are stored. Package import feeds each unpacked file back through the map, routing and database
 * importers and changes the current category as it goes, and a successful database import is
 * exposed through NewDb.
 */
using LanraVia;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Packages;
using LanraVia.Qmv;
using LanraVia.Tiles;
using LanraVia.Xml.Gpx;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class Import
    {
        /// <summary>
        /// Filter for GPX import, taken from the category; None lets every mark type through.
        /// </summary>
        eDatatypes _datatype;
        /// <summary>
        /// Receives imported marks and maps; GPX import replaces it with a new standard database
        /// when it or the category is missing.
        /// </summary>
        ViewModel _destViewmodel;
        /// <summary>
        /// Set by ImportDB to the opened database, or to null when that import fails.
        /// </summary>
        ViewModel _newdb;
        /// <summary>
        /// Package import overwrites this with each map table's category, so later imports on the
        /// same instance use that category.
        /// </summary>
        Categorie _cat;

        /// <summary>
        /// Invoked without a null check, so it must be set.
        /// </summary>
        ReportProgressDelegate _reportProgress;

        public ViewModel NewDb { get { return _newdb; } }

        public Import(ViewModel destviewmodel, Categorie cat, ReportProgressDelegate reportprogress, Page page)
        {
            _destViewmodel = destviewmodel;
            _cat = cat;
            // A null category gives eDatatypes.None, so GPX import then accepts all mark types.
            _datatype = _cat == null ? eDatatypes.None : _cat.Datatype;
            _reportProgress = reportprogress;
            _page = page;
        }

        /// <summary>
        /// Checks run in the order package, database, map, routing, GPX, and the first match wins;
        /// a name matching none gives an empty string. Example: a URL ending in "trip.gpx" gives
        /// RootFolderGpx combined with "trip.gpx".
        /// </summary>
        public static string GetDownloadDestFile(string url)
        {
            string file = Path.GetFileName(url);
            string destfile = String.Empty;
            if (file.IsPackageFile())
            {
                // Created without a progress callback because only the destination path is needed.
                string dest = new PackageManager(App.AllMyData, null).GetDestPath(url, true);
                destfile = Path.Combine(dest, Path.GetFileName(url));
            }
            else if (file.IsDbFile())
            {
                destfile = Path.Combine(App.AllMyData.RootFolderDbs, file);
            }
            else if (file.IsMapFile())
            {
                destfile = Path.Combine(App.AllMyData.RootFolderMaps, file);
            }
            else if (file.IsRoutingFile())
            {
                destfile = Path.Combine(App.AllMyData.RootFolder, "Routing", file);
            }
            else if (file.IsGpxFile())
            {
                destfile = Path.Combine(App.AllMyData.RootFolderGpx, file);
            }
            return destfile;
        }

        /// <summary>
        /// With use_existing, a file already at destfile is reused; otherwise url is downloaded
        /// there. On success the file is imported with copy_to_qvmdata true. Returns false on
        /// cancel or on any exception, which is shown to the user and reported as an error.
        /// </summary>
        public async Task<bool> Download(String url, String destfile, bool use_existing = false)
        {
            try
            {
                bool ok = false;
                _reportProgress("Connecting " + url, eReportStatus.StartShort, 0);

                if (use_existing && App.AllMyData.GetFileExists(destfile))
                {
                    ok = true;
                    _reportProgress("Using already existing file " + destfile, eReportStatus.Ok, 0);
                }
                else
                {
                    {
                        // The write stream is closed before the import below opens the file.
                        using (Stream destfilestream = await App.AllMyData.GetWriteFileStream(destfile))
                        {
                            // ok takes the download result inside the condition, so a cancelled
                            // download leaves it false and skips the import.
                            if (ok = await HelperWeb.DownloadFile(url, destfilestream, _reportProgress))
                            {
                                _reportProgress("Downloaded to " + destfile, eReportStatus.Ok, 0);
                            }
                            else
                            {
                                _reportProgress("Cancelled", eReportStatus.Ok, 0);
                            }
                        }
                    }
                }
                if (ok)
                {
                    // Import errors are reported inside ImportSingleFile and do not change the
                    // returned value.
                    await ImportSingleFile(destfile, true);
                }
                return ok;
            }
            catch (Exception exception)
            {
                HelperXF.Message(HelperX.CreateExeptionMessage(exception, true, url));
                _reportProgress(exception.Message, eReportStatus.Error, 0);
                return false;
            }
        }

        /// <summary>
        /// Needed only for the confirmation dialog of packages that carry info text.
        /// </summary>
        Page _page;

        /// <summary>
        /// Never throws: any exception from an importer is turned into an error report.
        /// copy_to_qvmdata only affects routing files.
        /// </summary>
        /// <summary>
        /// Saves copies of the marks, with their points, into the destination database and category.
        /// </summary>
        public void ImportSelection(Selection selection)
        {
            foreach (var markex in selection)
            {
                // The copy's Id is cleared to 0 and it is moved to the target category and view
                // model; each save is awaited synchronously before the next mark.
                var copy = markex.FullCloneWithPoints();
                copy.Mark.Id = 0;
                copy.Mark.IdCat = _cat.Id;
                copy.Viewmodel = _destViewmodel;
                copy.Save(true).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Tells the user what came in and from where.
        /// </summary>
        public static void AfterImportMessage(Selection selection, string source)
        {
            HelperXF.Message(string.Format(AppResources.ImportSuccessful, selection.ToString()), source);
        }

        public async Task ImportSingleFile(String file, bool copy_to_qvmdata)
        {
            try
            {
                _reportProgress(String.Format(AppResources.Importing, System.IO.Path.GetFileName(file)), eReportStatus.StartShort, 0);

                // Kinds are tested in the order database, GPX, map, package, routing; an unmatched
                // file is reported as unknown instead of throwing.
                if (file.IsDbFile())
                {
                    ImportDB(file);
                }
                else if (file.IsGpxFile())
                {
                    await ImportGpx(file);
                }
                else if (file.IsMapFile())
                {
                    await ImportMap(file);
                }
                else if (file.IsPackageFile())
                {
                    await ImportPackage(file);
                }
                else if (file.IsRoutingFile())
                {
                    ImportRouting(file, copy_to_qvmdata);
                }
                else
                {
                    _reportProgress(String.Format(AppResources.ImportUnknown, Path.GetFileName(file)), eReportStatus.Error, 0);
                }
            }
            catch (Exception exception)
            {
                _reportProgress(HelperX.CreateExeptionMessage(exception, false, file), eReportStatus.Error, 0);
            }
        }
        /// <summary>
        /// A file already in the app's Routing folder (compared ignoring case) is left alone with
        /// no report. Any other file is copied into that folder and reported under its new path
        /// when copy_to_qvmdata is true, or registered where it lies as an external routing file
        /// when it is false.
        /// </summary>
        private void ImportRouting(String sourcefile, bool copy_to_qvmdata)
        {
            String dest1 = Path.GetDirectoryName(sourcefile);
            String dest2 = Path.Combine(App.AllMyData.RootFolder, "Routing");
            String dest3 = Path.Combine(dest2, Path.GetFileName(sourcefile));
            if (!dest1.Equals(dest2, StringComparison.CurrentCultureIgnoreCase))
            {
                if (copy_to_qvmdata)
                {
                    App.AllMyData.CopyFile(sourcefile, dest2, true, true);
                    _reportProgress(string.Format(AppResources.ImportSuccessful, dest3), eReportStatus.Ok, 0);
                }
                else
                {
                    Navi.RoutingFiles.AddExternalFile(sourcefile);
                    _reportProgress(string.Format(AppResources.ImportSuccessful, sourcefile), eReportStatus.Ok, 0);
                }
            }
        }
        /// <summary>
        /// Asks for confirmation when the package has info text, applies its display flags, imports
        /// each unpacked file, applies the stored map center and zoom, and deletes the package
        /// file. Declining the dialog keeps the file and still returns true; only an exception
        /// returns false.
        /// </summary>
        private async Task<bool> ImportPackage(String qmp_file)
        {
            PackageManager qmp = new PackageManager(App.AllMyData, _reportProgress);
            try
            {
                await qmp.OpenPackage(qmp_file);

                if (string.IsNullOrEmpty(qmp.Info.Info) || await _page.DisplayAlert("", qmp.Info.Info, AppResources.DialogYes, AppResources.DialogCancel))
                {
                    // A package naming this table is moved to the localized packages table and has
                    // its center, zoom, unload and close settings cleared, so the later steps
                    // leave the current view unchanged.
                    if (qmp.Info.MyDataMapTable == "QV-Maps")
                    {
                        qmp.Info.MyDataMapTable = AppResources.TextPackages;
                        qmp.Info.MapCenterLat = 0;
                        qmp.Info.MapCenterLon = 0;
                        qmp.Info.MapZoomLevel = 0;
                        qmp.Info.UnloadAllMarks = false;
                        qmp.Info.CloseAllMaps = false;
                    }

                    if (qmp.Info.UnloadAllMarks)
                    {
                        foreach (ViewModel item in App.AllMyData.AllDBs)
                        {
                            item.SetAllMarksVisible(false);
                        }
                    }
                    // Runs before unpacking, and ImportMap below gets CloseAllMaps as its visible
                    // flag, so in that case only the package's own maps end up shown.
                    if (qmp.Info.CloseAllMaps)
                    {
                        foreach (ViewModel item in App.AllMyData.AllDBs)
                        {
                            item.SetAllMapsVisible(false);
                        }
                    }

                    // Called for each unpacked file with its table. A map with a table name goes
                    // into a Map category of that name, which also becomes _cat. Routing files are
                    // registered in place and databases are opened. Other files, and maps without
                    // a table, are skipped. Item2 of the result supplies the text of the final
                    // success message.
                    String ok = (await qmp.UnpackFiles(async (file, table) =>
                    {
                        if (file.IsMapFile() && !String.IsNullOrEmpty(table))
                        {
                            int idcat = _destViewmodel.GetOrCreateCategorieId(table, eDatatypes.Map);
                            _cat = _destViewmodel.GetCategorie(idcat);
                            await ImportMap(file, qmp.Info.CloseAllMaps);
                        }
                        else if (file.IsRoutingFile())
                        {
                            ImportRouting(file, false);
                        }
                        else if (file.IsDbFile())
                        {
                            ImportDB(file);
                        }
                        return true;
                    }, null)).Item2;

                    // A latitude of exactly 0 counts as no stored center; otherwise the coordinate
                    // is used only if valid.
                    if (qmp.Info.MapCenterLat != 0)
                    {
                        Coordinate coord = new Coordinate(qmp.Info.MapCenterLat, qmp.Info.MapCenterLon);
                        if (coord.IsOk)
                        {
                            App.Settings.MapCenter = coord;
                        }
                    }
                    // Only zoom levels 1 to 19 are applied; 0 means unset, and 20 or more is
                    // ignored.
                    if (qmp.Info.MapZoomLevel > 0 && qmp.Info.MapZoomLevel < 20)
                    {
                        App.Settings.MapZoomlevel = qmp.Info.MapZoomLevel;
                    }
                    _reportProgress("deleting " + qmp_file, default(eReportStatus), 0);
                    qmp.Dispose();
                    App.AllMyData.DeleteFile(qmp_file);
                    // Names the database and, when set, the category, joined by a backslash, e.g.
                    // "MyData\Hiking".
                    _reportProgress(string.Format(AppResources.ImportSuccessful, ok) + " in " + _destViewmodel.Name + (_cat != null ? "\\" + _cat.Name : ""), eReportStatus.Ok, 0);
                }
                return true;
            }
            catch (Exception exception)
            {
                _reportProgress(HelperX.CreateExeptionMessage(exception, false, qmp_file), eReportStatus.Error, 0);
                return false;
            }
            finally
            {
                qmp.Dispose();
            }
        }
        /// <summary>
        /// The extension picks the reader: .qmv opens as a vector map on layer 20, .mbtiles
        /// supplies its metadata, and .qmz supplies its map info read with the settings key, on
        /// layer 10. .vec.qmz is refused with a message, and any other extension returns false. The
        /// .vec.qmz test must come before .qmz because such names also end in .qmz.
        /// </summary>
        private async Task<bool> ImportMap(String file, bool visible = false)
        {
            String dir = Path.GetDirectoryName(file);
            // On iOS a file outside the app root is copied into the maps folder, and the copy is
            // imported.
            if (Device.OS == TargetPlatform.iOS && !dir.ContainsCaseInvariant(App.AllMyData.RootFolder))  // iOS needs direct filepath
            {
                file = App.AllMyData.CopyFile(file, App.AllMyData.RootFolderMaps, true, true);
            }

            MapItem map = new MapItem();
            if (file.EndsWith(".qmv", StringComparison.CurrentCultureIgnoreCase))
            {
                VectorMap qmvmap = new VectorMap(App.AllMyData.OpenNewSqliteDb(file, true));
                qmvmap.OpenForRead(null);
                map = qmvmap.Map;
                map.Layer = 20;
                // Clears any id stored in the file's own map record.
                map.Id = 0;
            }
            else if (file.EndsWith(".mbtiles", StringComparison.CurrentCultureIgnoreCase))
            {
                MapBoxTileManager db = new MapBoxTileManager(App.AllMyData.OpenNewSqliteDb(file, false), null);
                db.ReadMetas(map);
                db.Dispose();
            }
            else if (file.EndsWith(".vec.qmz", StringComparison.CurrentCultureIgnoreCase))
            {
                HelperXF.Message("Filetype not supported anymore, please use .qmv\n\n" + file);
                return false;
            }
            else if (file.EndsWith(".qmz", StringComparison.CurrentCultureIgnoreCase))
            {
                using (Stream s = await App.AllMyData.GetReadFileStream(file))
                using (QmzManager qmz = new QmzManager(s, null, App.Settings.QmzKey, null))
                {
                    map = qmz.MapInfo;
                    map.Layer = 10;
                }
            }
            else
            {
                return false;
            }

            // Without a Map category, the view model supplies its category for new map items.
            if (_cat == null || _cat.Datatype != eDatatypes.Map)
            {
                map.IdCat = _destViewmodel.NewItemCategorieId(eDatatypes.Map);
            }
            else
            {
                map.IdCat = _cat.Id;
            }

            // On iOS the stored Url is relative to the data root; elsewhere the full path is kept.
            if (Device.OS == TargetPlatform.iOS)
            {
                map.Url = file.StripRoot(App.AllMyData);
            }
            else
            {
                map.Url = file;
            }
            map.Visible = visible;
            _destViewmodel.SaveMap(map);
            _reportProgress(String.Format(AppResources.ImportSuccessful, map.Name), eReportStatus.Ok, 0);
            DatabasePage.UpdateListsIfChanges(map.NewMarkEx(_destViewmodel));
            return true;
        }
        /// <summary>
        /// Files outside both the app root and the packages folder (compared ignoring case) are
        /// copied into the databases folder first. Returns false and reports an error when the
        /// app's import gives null.
        /// </summary>
        private bool ImportDB(String file)
        {
            if (!file.StartsWith(App.AllMyData.RootFolder, StringComparison.CurrentCultureIgnoreCase) && !file.StartsWith(App.AllMyData.RootFolderPackages, StringComparison.CurrentCultureIgnoreCase))
            {
                file = App.AllMyData.CopyFile(file, App.AllMyData.RootFolderDbs, true, true);
            }

            _newdb = App.AllMyData.Import(file);
            if (_newdb == null)
            {
                _reportProgress(string.Format(AppResources.ImportError, file), eReportStatus.Error, 0);
                return false;
            }
            _reportProgress(string.Format(AppResources.ImportSuccessful, _newdb.Name), eReportStatus.Ok, 0);
            return true;
        }
        /// <summary>
        /// When the view model or the category is missing, a new standard MyData database is
        /// created and named after the file, e.g. "tour" for "tour.gpx".
        /// </summary>
        private async Task<bool> ImportGpx(String file)
        {
            if (_destViewmodel == null || _cat == null)
            {
                _destViewmodel = App.AllMyData.CreateStandardDb(Path.GetFileNameWithoutExtension(file), LanraVia.Db.DefaultDbs.StandardDb.Tables(LanraVia.Db.DefaultDbs.DbType.MyData));
            }

            // With a category set, all three types share it; otherwise each type gets the view
            // model's category for new items of that type.
            int catid_wp = _cat != null ? _cat.Id : _destViewmodel.NewItemCategorieId(eDatatypes.Waypoint);
            int catid_rt = _cat != null ? _cat.Id : _destViewmodel.NewItemCategorieId(eDatatypes.Route);
            int catid_tr = _cat != null ? _cat.Id : _destViewmodel.NewItemCategorieId(eDatatypes.Track);
            int cnt_wp = 0, cnt_tr = 0, cnt_rt = 0;

            IMarkEx markexupdate = null;

            using (Stream s = await App.AllMyData.GetReadFileStream(file))
            {
                foreach (var markex in new Gpx(s).Marks)
                {
                    // Marks outside the filter are skipped. Marks of any type other than these
                    // three keep the category read from the file and are saved, but are not
                    // counted.
                    if (markex.Datatype == _datatype || _datatype == eDatatypes.None)
                    {
                        if (markex.Datatype == eDatatypes.Waypoint)
                        {
                            markex.Mark.IdCat = catid_wp;
                            cnt_wp++;
                        }
                        else if (markex.Datatype == eDatatypes.Route)
                        {
                            markex.Mark.IdCat = catid_rt;
                            cnt_rt++;
                        }
                        else if (markex.Datatype == eDatatypes.Track)
                        {
                            markex.Mark.IdCat = catid_tr;
                            cnt_tr++;
                        }
                        markex.Viewmodel = _destViewmodel;
                        markex.Save(true);     // true for faster import with one commit
                        // Only the last saved mark is kept for the list refresh; it stays null
                        // when nothing was imported.
                        markexupdate = markex;
                    }
                }
            }
            DatabasePage.UpdateListsIfChanges(markexupdate);
            // Non-zero counts are joined with ", " in the order waypoints, routes, tracks; e.g. 3
            // waypoints and 1 track give two parts. When all counts are zero, ImportedNothing is
            // reported instead.
            string count = "";
            if (cnt_wp > 0) HelperX.AddToString(ref count, ", ", DbHelper.CountRecords(eDatatypes.Waypoint, cnt_wp));
            if (cnt_rt > 0) HelperX.AddToString(ref count, ", ", DbHelper.CountRecords(eDatatypes.Route, cnt_rt));
            if (cnt_tr > 0) HelperX.AddToString(ref count, ", ", DbHelper.CountRecords(eDatatypes.Track, cnt_tr));
            if (!string.IsNullOrEmpty(count))
            {
                count = String.Format(AppResources.ImportSuccessful, count);
            }
            else
            {
                count = AppResources.ImportedNothing;
            }
            _reportProgress(count, eReportStatus.Ok, 0);
            return true;
        }
    }
}
