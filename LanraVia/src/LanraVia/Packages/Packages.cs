/*
 * Installs, checks, removes and builds map packages, which are zip archives with a .qmp or .zip
 * extension, and reads the remote catalogue of packages that can be downloaded. PackageManager
 * maps each package to one folder under RootFolder, named after the package file or its catalogue
 * ModuleID. OpenPackage opens the archive, Info reads its xml description, and UnpackFiles writes
 * the entries into that folder, imports database files and writes the install time into the stored
 * xml. CheckPackageStatus later compares that install time with the catalogue date. QvFiles
 * downloads server lists and file lists as XML, and each File entry keeps its install status as an
 * extra entry in its Categories.
 */
namespace LanraVia.Packages
{
    using Newtonsoft.Json;
    using LanraVia.Db;
    using LanraVia.Files;
    using LanraVia.Geo;
    using LanraVia.Localization;
    using LanraVia.Portal;
    using LanraVia.Qmv;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    /// <summary>
    /// The per-package fields are set by SetFolders and OpenPackage, and later calls read them. A
    /// sequence such as OpenPackage, Info, UnpackFiles, Dispose should run on one instance for one
    /// package at a time.
    /// </summary>
    public class PackageManager : IDisposable
    {
        /// <summary>
        /// The names of these values are also stored as strings in QvFiles.File.Categories through
        /// VersionInfo, so renaming one changes the category shown to users.
        /// </summary>
        public enum eNewPackageStatus { NEW, INSTALLED, UPDATE, Link, ORDERED }
        /// <summary>
        /// Only OpenPackage sets this archive, and Info and UnpackFiles read it, so they need
        /// OpenPackage to have run first.
        /// </summary>
        private ZipArchive _zip;
        private IAllDatatabases _alldata;
        private ReportProgressDelegate _reportProgress;
        /// <summary>
        /// Info fills this lazily from the archive, and UnpackFiles serialises it back with
        /// DateInstalled set.
        /// </summary>
        private PackageInfo _packageInfo;
        /// <summary>
        /// This folder is RootFolder joined with _packageName, and SetFolders rebuilds it on each
        /// call.
        /// </summary>
        private string _packageFolder;
        private string _packageName;
        private string _packageXML;

        #region Constructors
        public PackageManager()
        {
        }

        /// <summary>
        /// The parameterless constructor leaves _alldata null, so any member that touches
        /// RootFolder or file access needs this constructor.
        /// </summary>
        public PackageManager(IAllDatatabases alldata, ReportProgressDelegate reportprogress)
        {
            _alldata = alldata;
            _reportProgress = reportprogress;
        }

        /// <summary>
        /// Releases the archive opened by OpenPackage and clears it, so calling Dispose twice is
        /// harmless.
        /// </summary>
        public void Dispose()
        {
            if (_zip != null)
            {
                _zip.Dispose();
                _zip = null;
            }
        }
        #endregion


        #region Properties

        public string RootFolder { get { return _alldata.RootFolderPackages; } }

        public string XmlName { get { return _packageXML; } }

        #endregion


        #region Folders resolving

        /// <summary>
        /// This is the catalogue list that SetFolders searches by Url to find a ModuleID for .zip
        /// packages. When it is null, names come from the file name only.
        /// </summary>
        public List<QvFiles.File> AllFiles { get; set; }

        /// <summary>
        /// Sets _packageName, _packageXML and _packageFolder from the package path or url. Any
        /// other extension leaves the name from an earlier call in place, and that name is then
        /// validated again.
        /// </summary>
        private void SetFolders(string packagefile)
        {
            try
            {
                var file = AllFiles?.FirstOrDefault(f => f.Url == packagefile);
                switch (packagefile.Extension())
                {
                    case ".qmp":
                        _packageName = Path.GetFileNameWithoutExtension(packagefile).ToProperCase(true);
                        _packageXML = _packageName + ".xml";
                        break;
                    case ".zip":
                        // A .zip package uses its catalogue ModuleID as the folder name when one
                        // exists. For example, ModuleID "M12" gives the folder RootFolder/M12
                        // whatever the archive file is called.
                        _packageName = string.IsNullOrEmpty(file?.ModuleID) ? Path.GetFileNameWithoutExtension(packagefile).ToProperCase(true) : file?.ModuleID;
                        // A .zip package has no known xml name, so later code that joins
                        // _packageXML gets the bare package folder.
                        _packageXML = "";
                        break;
                }
                // The name becomes a single path segment, so this rejects anything that could
                // point outside RootFolder.
                if (!IsSingleFolderName(_packageName))
                    throw new InvalidDataException("Invalid package name: " + _packageName);
                _packageFolder = Path.Combine(RootFolder, _packageName);
            }
            catch (Exception ex)
            {
                // The wrapper adds the package path to the message and keeps the first exception
                // as InnerException.
                throw new Exception(ex.Message + " in PackageManager.SetFolder: " + packagefile, ex);
            }
        }

        /// <summary>
        /// Accepts only a non-empty name with no separators or invalid characters that is not "."
        /// or "..". For example, "alps" passes, while "../x", "a:b" and " .. " all fail.
        /// </summary>
        private static bool IsSingleFolderName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.Trim() != "."
                && name.Trim() != ".."
                && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Returns the folder where the package is or would be installed, and creates it on request
        /// through GetDirExist.
        /// </summary>
        public string GetDestPath(string qmp_url, bool create_if_not_exist = false)
        {
            SetFolders(qmp_url);

            if (create_if_not_exist)
                _alldata.GetDirExist(_packageFolder, true);

            return _packageFolder;
        }
        #endregion


        #region Get/Delete InstalledFiles

        /// <summary>
        /// Returns null, not an empty list, both when the folder is missing and when it holds no
        /// files. Callers test for null only.
        /// </summary>
        public List<string> GetInstalledFiles(string qmp_url)
        {
            SetFolders(qmp_url); // File can be deleted already, but we have to delete empty folder as well...

            // GetDirExist with false only checks whether the folder exists and does not create it.
            if (!_alldata.GetDirExist(_packageFolder, false))
                return null;
            // The true argument asks _alldata to include files in subfolders.
            var files_in_package_folder = _alldata.GetFiles(_packageFolder, "*", true);
            if (files_in_package_folder == null || files_in_package_folder.Count == 0)
                return null;
            else
                return files_in_package_folder;
        }

        /// <summary>
        /// Finds the database marks that belong to the installed raster, vector or DEM files of a
        /// package by matching each file's root-relative path against the url column.
        /// </summary>
        public async Task<List<IMarkEx>> GetInstalledMarkex(string qmp_url)
        {
            var marklist = new List<IMarkEx>();

            var files_in_package_folder = GetInstalledFiles(qmp_url);
            if (files_in_package_folder != null)
                foreach (var file in files_in_package_folder)
                {
                    if (Filetypes.MatchContent(file, Subtype.Rastermap | Subtype.Vectormap | Subtype.Dem))
                    {
                        // Single quotes are doubled so the path can sit inside the SQL string
                        // literal below. For example, O'Neil.map becomes O''Neil.map.
                        var url = Db.DbHelper.StripRoot(file, _alldata)?.Replace("'", "''");
                        MultiSearch ms = new MultiSearch(null);
                        // LIKE with % on both sides matches any map record whose url contains the
                        // relative path, and the search covers the map tables of every open
                        // database.
                        ms.AddDatabaseSearch(_alldata.AllDBs.ToList(), $" [url] LIKE '%{url}%' ", null, null, eSearchInWhichDbs.Maps, eSearchDbFieldsFlags.SqlWhere);
                        var res = await ms.AsyncSearchAllJobs();
                        if (res.HasResult)
                            marklist.AddRange(res.Marks);
                    }
                }
            return marklist;
        }

        /// <summary>
        /// Deletes every installed file and then the folder. It returns null when nothing failed,
        /// or a newline-joined list of error messages.
        /// </summary>
        public string DeleteFiles(string qmp_url)
        {
            string error = null;
            var files_in_package_folder = GetInstalledFiles(qmp_url);
            if (files_in_package_folder != null)
                foreach (var file in files_in_package_folder)
                {
                    try
                    {
                        _alldata.DeleteFile(file);
                    }
                    catch (Exception ex)
                    {
                        // A failed delete does not stop the loop, so the remaining files are still
                        // tried and each error is collected.
                        HelperX.AddToString(ref error, Environment.NewLine, ex.Message);
                    }
                }

            // The folder is removed without recursion, so this fails if any file above could not
            // be deleted.
            if (!_alldata.DeleteFolder(_packageFolder, false))
                HelperX.AddToString(ref error, Environment.NewLine, "Can't delete package folder, maybe not empty?\n " + _packageFolder);

            return error;
        }

        #endregion



        #region Create simple
        /// <summary>
        /// Builds output_path/name.qmp from name.qmv and name.qmr in the same folder, an optional
        /// legend file stored as legend.bm, and a generated name.xml description.
        /// </summary>
        public async Task CreateSimple(string output_path, string name, BoundingBox bb, string legend = "")
        {
            var qmp = Path.Combine(output_path, name + ".qmp");
            using (var qmpstream = await _alldata.GetWriteFileStream(qmp))
            using (var qmpzip = new ZipArchive(qmpstream, ZipArchiveMode.Create))
            {
                await AddFile(qmpzip, name + ".qmv", Path.Combine(output_path, name + ".qmv"));
                await AddFile(qmpzip, name + ".qmr", Path.Combine(output_path, name + ".qmr"));
                // legend is a source file path, and the archive entry always gets the fixed name
                // legend.bm.
                if (!string.IsNullOrEmpty(legend))
                    await AddFile(qmpzip, "legend.bm", legend);
                {
                    // This block runs whether or not a legend was added, because the if above
                    // covers only the legend line, so every package gets its xml.
                    using (MemoryStream mem = new MemoryStream())
                    {
                        var info = new PackageInfo();
                        // bb decides which PackageInfo is written. Without it, the xml holds
                        // default values and an empty DateCompiled.
                        if (bb != null)
                        {
                            var y = AppResources.TextPackages;
                            info = new PackageInfo() { Info = string.Empty, MyDataMapTable = y, DateCompiled = DateTime.UtcNow };
                        }
                        XmlSerializer xsSubmit = new XmlSerializer(typeof(PackageInfo));
                        xsSubmit.Serialize(mem, info);
                        // The serializer leaves the position at the end, so without rewinding,
                        // AddFile would copy zero bytes into the xml entry.
                        mem.Seek(0, SeekOrigin.Begin);

                        await AddFile(qmpzip, name + ".xml", mem);
                    }
                }
            }
            // This reports Done only after both using blocks have closed, which finishes writing
            // the zip directory to the stream.
            _reportProgress.Invoke("Done", eReportStatus.Done);
        }

        /// <summary>
        /// Copies a file into a new archive entry. A missing source is reported and skipped, and
        /// any exception is reported as an error and swallowed, so CreateSimple continues with the
        /// next file.
        /// </summary>
        private async Task AddFile(ZipArchive archive, string entry_name, string source_path)
        {
            try
            {
                if (_alldata.GetFileExists(source_path))
                {
                    _reportProgress.Invoke($"adding to package {entry_name}", eReportStatus.Info);

                    var qmp_entry = archive.CreateEntry($"{entry_name}", CompressionLevel.Optimal);
                    qmp_entry.LastWriteTime = DateTime.Now;
                    using (var qmvstream = await _alldata.GetReadFileStream(source_path))
                    using (var dest = qmp_entry.Open())
                    {
                        await qmvstream.CopyToAsync(dest);
                    }
                }
                else _reportProgress.Invoke($"skipped, because not existing: {entry_name}", eReportStatus.Info);
            }
            catch (Exception ex)
            {
                _reportProgress.Invoke(ex.Message, eReportStatus.Error);
            }
        }

        /// <summary>
        /// Unlike the path version, this one lets exceptions propagate and copies from the stream's
        /// current position, so the caller must rewind it first.
        /// </summary>
        private async Task AddFile(ZipArchive archive, string entry_name, System.IO.Stream source_stream)
        {
            _reportProgress.Invoke($"adding to package {entry_name}", eReportStatus.Busy);

            var qmp_entry = archive.CreateEntry($"{entry_name}", CompressionLevel.Optimal);
            qmp_entry.LastWriteTime = DateTime.Now;
            using (var dest = qmp_entry.Open())
            {
                await source_stream.CopyToAsync(dest);
            }
        }
        #endregion


        #region Check package status
        /// <summary>
        /// Sets VersionInfo for one catalogue entry: Link when it has no size, ORDERED when it was
        /// ordered, otherwise NEW, UPDATE or INSTALLED by reading the installed package xml.
        /// </summary>
        public async Task CheckPackageStatus(QvFiles.File qmpfile)
        {
            // A zero size marks a link entry, and no disk check is made. The VersionInfo setter
            // still turns this into ORDERED when Status is the ordered status.
            if (qmpfile.SizeMB == 0f)
            {
                qmpfile.VersionInfo = eNewPackageStatus.Link;
                return;
            }

            if (qmpfile.Status == ZallaViaCommercialMaps.STATUSORDERED)
            {
                qmpfile.VersionInfo = eNewPackageStatus.ORDERED;
                return;
            }

            // Without a Url, no folder can be resolved, so VersionInfo keeps its previous value.
            if (string.IsNullOrEmpty(qmpfile.Url))
                return;

            // The entry starts as NEW, and only a readable installed xml or the file check below
            // moves it off NEW.
            qmpfile.VersionInfo = eNewPackageStatus.NEW;

            SetFolders(qmpfile.Url);

            // For a .zip package, _packageXML is empty, so this path is the package folder itself.
            var xmlfile = Path.Combine(_packageFolder, _packageXML);
            if (_alldata.GetFileExists(xmlfile))
            {
                try
                {
                    string xmlfilecontenStrInstalled;
                    using (var streamReadfromxmlfile = await _alldata.GetReadFileStream(xmlfile))
                    {
                        xmlfilecontenStrInstalled = streamReadfromxmlfile.ReadStringStream();
                    }
                    if (!string.IsNullOrEmpty(xmlfilecontenStrInstalled))
                    {
                        var pk = xmlfilecontenStrInstalled.DeserialiseXmlString<PackageInfo>(out var ex);
                        if (pk != null)
                        {
                            // Compares the catalogue date with the DateInstalled that UnpackFiles
                            // wrote. For example, a catalogue date two hours later gives
                            // TotalHours of 2, so the status is UPDATE, while an equal or earlier
                            // date gives INSTALLED.
                            if ((qmpfile.Date - pk.DateInstalled).TotalHours > 0)
                                qmpfile.VersionInfo = eNewPackageStatus.UPDATE;
                            else
                                qmpfile.VersionInfo = eNewPackageStatus.INSTALLED;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (System.IO.File.Exists(xmlfile))
            {
                // This is reached when _alldata does not report the xml but the local file system
                // does. The file is not parsed, so the entry counts as installed without a date
                // comparison.
                qmpfile.VersionInfo = eNewPackageStatus.INSTALLED;
            }
        }

        #endregion


        #region Unpacking

        /// <summary>
        /// Must run before Info and UnpackFiles. It keeps the stream open inside _zip until Dispose
        /// and resolves the target folder from the same path.
        /// </summary>
        public async Task OpenPackage(string qmp_file_name)
        {
            try
            {
                var stream = await _alldata.GetReadFileStream(qmp_file_name);
                _zip = new ZipArchive(stream, ZipArchiveMode.Read, false);
                SetFolders(qmp_file_name);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// entry.Length is the uncompressed size, so sizebytes is the unpacked total, and the names
        /// are last path segments only.
        /// </summary>
        public static void AnalyzeQmp(string zipfile, out long sizebytes, out List<string> files)
        {
            sizebytes = 0;
            files = new List<string>();
            using (var stream = System.IO.File.OpenRead(zipfile))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                foreach (var entry in zip.Entries)
                {
                    sizebytes += entry.Length;
                    files.Add(entry.Name);
                }
            }
        }

        /// <summary>
        /// This static list is shared by all callers and replaced on each UnpackAll call. After a
        /// failure, it holds the files written before the error.
        /// </summary>
        public static List<string> FilesUnpacked { get; private set; }
        /// <summary>
        /// Extracts every entry flat into destdirectory and keeps only the file name. The progress
        /// callback returns false to cancel, which is reported as an error and rethrown.
        /// </summary>
        public static async Task<bool> UnpackAll(string zipfile, string destdirectory, ReportProgressDelegate progress)
        {
            try
            {
                progress(string.Format(AppResources.TextUnpacking, ""), eReportStatus.Busy);

                FilesUnpacked = new List<string>();
                using (var stream = System.IO.File.OpenRead(zipfile))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Backslashes are turned into slashes so GetFileName also strips
                        // Windows-style folder parts. Directory entries end in a slash, so they
                        // give an empty name and are skipped.
                        var ename = Path.GetFileName(entry.Name.Replace("\\", "/"));
                        if (string.IsNullOrEmpty(ename))
                            continue;
                        var file = Path.Combine(destdirectory, ename);
                        if (!progress(string.Format(AppResources.TextUnpacking, ename), eReportStatus.Busy))
                            throw new Exception("cancelled");
                        // File.Create overwrites an existing file with the same name, so two
                        // entries with the same name in different archive folders leave only the
                        // last one.
                        using (var dest_str = System.IO.File.Create(file))
                        using (var source_str = entry.Open())
                        {
                            await source_str.CopyToAsync(dest_str);
                            FilesUnpacked.Add(file);
                        }
                    }
                }
                progress("Done", eReportStatus.Done);
                return true;
            }
            catch (Exception ex)
            {
                progress(ex.Message, eReportStatus.Error);
                throw;
            }
        }

        /// <summary>
        /// Lazily deserialises the first entry whose name ends in .xml, or returns an empty
        /// PackageInfo when there is none. It needs _zip from OpenPackage.
        /// </summary>
        public PackageInfo Info
        {
            get
            {
                if (_packageInfo == null) //get Info:
                {
                    foreach (var entry in _zip.Entries)
                    {
                        if (entry.Name.EndsWithCaseInvariant(".xml"))
                        {
                            using (var stream = entry.Open())
                            {
                                var ser = new XmlSerializer(typeof(PackageInfo));
                                _packageInfo = (PackageInfo)ser.Deserialize(stream);
                                break;
                            }
                        }
                    }
                }
                // The empty fallback is cached, so a package without xml is not scanned again.
                return _packageInfo ?? (_packageInfo = new PackageInfo());
            }
        }

        /// <summary>
        /// Extracts the open package into its folder and returns the count of installed entries and
        /// a summary such as "Imported: a.qmv, b.qmr, Skipped: 0". A failed entry is deleted and
        /// listed under Skipped, and the loop goes on.
        /// </summary>
        public async Task<Tuple<int, string>> UnpackFiles(Func<string, string, Task<bool>> FileImportFunc, QvFiles.File qvfile)
        {
            var success = "";
            var errors = "";
            var cnt = 0;

            // GetDirExist with true creates the folder, and a false result means even creating it
            // failed.
            if (!_alldata.GetDirExist(_packageFolder, true))
                throw new Exception("Can't create dir " + _packageFolder);

            foreach (var entry in _zip.Entries)
            {
                // This flattens folder paths as UnpackAll does, so every file lands directly in
                // _packageFolder.
                var ename = Path.GetFileName(entry.Name.Replace("\\", "/"));
                var file = Path.Combine(_packageFolder, ename);
                var isxml = ename.EndsWithCaseInvariant(".xml");
                try
                {
                    using (var dest_str = await _alldata.GetWriteFileStream(file))
                    {
                        // The xml entry is not copied from the archive. Instead, the cached
                        // _packageInfo is written with the current UTC time as DateInstalled,
                        // which CheckPackageStatus later compares.
                        if (isxml)
                        {
                            using (var source_str = new MemoryStream())
                            {
                                _packageInfo.DateInstalled = DateTime.UtcNow;
                                XmlSerializer xsSubmit = new XmlSerializer(typeof(PackageInfo));
                                xsSubmit.Serialize(source_str, _packageInfo);
                                source_str.Seek(0, SeekOrigin.Begin);

                                await source_str.CopyToAsync(dest_str);
                            }
                        }
                        else
                        {
                            _reportProgress?.Invoke($"Importing {ename}", eReportStatus.Busy);
                            using (var source_str = entry.Open())
                            {
                                await source_str.CopyToAsync(dest_str);
                            }
                        }
                    }
                    // Keeps the archive timestamp on the extracted file instead of the time of
                    // extraction.
                    _alldata.SetFileLastWriteTime(file, entry.LastWriteTime.DateTime);

                    if (file.EndsWithCaseInvariant(".qmv"))
                    {
                        // .qmv files get catalogue data from qvfile patched in after extraction.
                        UpgradeQmv.PatchInfo(file, qvfile);
                    }

                    if (ename.IsDbFile())
                        _alldata.Import(file);

                    // A false result from the import callback is turned into an exception so the
                    // entry goes through the same delete-and-skip path as a write failure.
                    if (!isxml && FileImportFunc != null)
                        if (!await FileImportFunc(file, Info.MyDataMapTable))
                            throw new Exception();

                    cnt++;
                    HelperX.AddToString(ref success, ", ", ename);
                }
                catch (Exception)
                {
                    HelperX.AddToString(ref errors, ", ", ename);
                    _alldata.DeleteFile(file);
                    _reportProgress.Invoke($"error installing {ename}", eReportStatus.Error);
                }
                _reportProgress?.Invoke("", eReportStatus.Done);
            }

            //Delete folder if it holds no map files:
            try
            {
                // The folder is kept only if at least one file has one of the listed map
                // extensions, for example a.qmv. If only the xml and side files remain, the whole
                // folder is removed recursively.
                var lst = Directory.GetFiles(_packageFolder);
                bool deleteit = false;
                foreach (var file in lst)
                {
                    if (new List<string> { ".qmr", ".qmv", ".qvmdb", ".map", ".poi", ".gmg", ".mbtiles" }.Any(e => file.EndsWithCaseInvariant(e)))
                    {
                        deleteit = true;
                        break;
                    }
                }
                if (!deleteit)
                {
                    Directory.Delete(_packageFolder, true);
                }
            }
            catch (Exception) //If delete not possible, just ignore ...
            {
            }

            // Empty lists are shown as "0", so a run where nothing failed reads "Skipped: 0".
            var messages = $"Imported: {(string.IsNullOrEmpty(success) ? "0" : success)}, Skipped: {(string.IsNullOrEmpty(errors) ? "0" : errors)}";
            return new Tuple<int, string>(cnt, messages);
        }
        #endregion

        #region Export
        /// <summary>
        /// Writes the selection as JSON into a single zip entry named after the selection's
        /// ToString plus .jsel.
        /// </summary>
        public static void Export(Selection selection, string filename)
        {
            using (var stream = System.IO.File.Create(filename))
            using (var zip = new System.IO.Compression.ZipArchive(stream, ZipArchiveMode.Create))
            {
                var result = selection.ToJson();
                var item = zip.CreateEntry(selection.ToString() + ".jsel");
                item.LastWriteTime = DateTime.UtcNow;
                using (StreamWriter writer = new StreamWriter(item.Open()))
                {
                    writer.Write(result);
                }
            }
        }
        #endregion
    }


    /// <summary>
    /// This is the XML-serialised package description stored in each package. CreateSimple and
    /// UnpackFiles write it, and Info and CheckPackageStatus read it.
    /// </summary>
    public class PackageInfo
    {
        public string Info { get; set; }
        public bool CloseAllMaps { get; set; }
        public bool UnloadAllMarks { get; set; }
        public double MapCenterLat { get; set; }
        public double MapCenterLon { get; set; }
        public float MapZoomLevel { get; set; }
        public string MyDataMapTable { get; set; }
        public DateTime DateCompiled { get; set; }
        public DateTime DateInstalled { get; set; }
    }

    /// <summary>
    /// Handles the download catalogue: a server list points to servers, each server serves a
    /// FileList, and every File in it can be matched to an installed package by PackageManager.
    /// </summary>
    public class QvFiles
    {
        /// <summary>
        /// The delegate form lets a server supply its own parser when its answer is not a plain
        /// serialised FileList.
        /// </summary>
        public delegate FileList DeserialiseDelegate(string xml, out Exception ex);
        public delegate FileList GetFilesLocalDelegate(Server server);

        /// <summary>
        /// Returns the XML of a two-entry FileList built in memory.
        /// </summary>
        public static string GetTestXml()
        {
            var f1 = new File { Name = "Map1", Info = "Info zu map1", Categories = new List<string> { "Karte", "OSM" }, SizeMB = 1, Date = DateTime.UtcNow, Url = "map1.qmv" };
            var f2 = new File { Name = "Map2", Info = "Info zu map2", Categories = new List<string> { "Karte", "OSM" }, SizeMB = 2, Date = DateTime.UtcNow, Url = "map2.qmv" };
            return new FileList { Name = "Testfiles", Info = "Server für ein paar testfiles", Files = new List<File> { f1, f2 } }.SerialiseXmlString(out var _);
        }

        /// <summary>
        /// Downloads and parses the server list at serverlist.Url. It returns its servers, or
        /// reports the error and returns null on failure.
        /// </summary>
        public async Task<List<Server>> GetServers(ReportProgressDelegate reportprogress, ServerList serverlist)
        {
            try
            {
                reportprogress?.Invoke("Reading list of servers", eReportStatus.Busy);
                var result = await HelperWeb.DownloadAsyncResult(serverlist.Url, HelperWeb.eWhat.text);
                if (result.IsOk)
                {
                    var list = result.ResultAsString.DeserialiseXmlString<ServerList>(out var ex);
                    reportprogress?.Invoke($"{list.Servers.Count} server loaded.", eReportStatus.Done);
                    return list.Servers;
                }
                reportprogress?.Invoke(result.ErrorMessage, eReportStatus.Error);
            }
            catch (Exception ex)
            {
                reportprogress?.Invoke(ex.Message, eReportStatus.Error);
            }
            return null;
        }

        /// <summary>
        /// These static server lists each pair a display name with the address of a server list
        /// document for GetServers.
        /// </summary>
        public static ServerList DefaultServerList = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist.xml" };
        public static ServerList DefaultServerListQv7 = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_qv7.xml" };
        public static ServerList DefaultServerListLanravia = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_lanravia.xml" };
        public static ServerList DefaultServerListBrinorel022 = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_brinorel022.xml" };
        public static ServerList DefaultServerListEasyRoutes = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_er.xml" };
        public static ServerList DefaultServerListMobile = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_qvm.xml" };
        public static ServerList DefaultServerListGarrarel = new ServerList { Name = "Download " + AppResources.TextPackages, Url = "https://files.example/karten/qm/downloads/serverlist_garrarel.xml" };

        public static ServerList DebugTestServerList = new ServerList { Name = "(Admin) Test server", Url = "https://files.example/karten/qm/downloads/admin-test-serverlist.xml" };
        public static Server DebugTestServer = new Server { Name = "(Admin) Test server", Url = "https://files.example/karten/qm/downloads/admin-test-server.xml", FileList = new FileList() };

        public class ServerList
        {
            public string Name { get; set; }
            public string Url { get; set; }
            public List<Server> Servers { get; set; }
        }

        /// <summary>
        /// One catalogue source. DeserialiseFunc and GetFilesLocal are XmlIgnore, so they can only
        /// be set in code and never come from a downloaded list.
        /// </summary>
        public class Server
        {
            public string Name { get; set; }
            public Types Type { get; set; }
            public string Url { get; set; }
            public string UrlBase1 { get; set; }
            public string UrlBase2 { get; set; }
            public string PostContent { get; set; }
            public FileList FileList { get; set; }
            [XmlIgnore]
            public DeserialiseDelegate DeserialiseFunc { get; set; }
            [XmlIgnore]
            public GetFilesLocalDelegate GetFilesLocal { get; set; }
            public override string ToString()
            {
                return Name;
            }
            public enum Types { Normal, MyZallaViaMaps, BratetoPost, GarrarelShopMaps }
        }

        /// <summary>
        /// This keeps the last raw download from GetFiles and is set before the success check, so
        /// it also holds failed or non-XML answers.
        /// </summary>
        public HelperWeb.DownloadResult RawData { get; private set; }

        /// <summary>
        /// Returns a server's FileList from the local delegate, or by downloading with GET, or with
        /// a form POST for BratetoPost. Every failure is reported through reportprogress and gives
        /// null.
        /// </summary>
        public async Task<FileList> GetFiles(Server server, ReportProgressDelegate reportprogress)
        {
            try
            {
                if (server.GetFilesLocal != null)
                    return server.GetFilesLocal(server);

                reportprogress($"Reading directory from {server.Name}", eReportStatus.Busy);
                HelperWeb.DownloadResult result;
                if (server.Type == Server.Types.BratetoPost)
                    result = await HelperWeb.DownloadAsyncPost(server.Url, server.PostContent, "application/x-www-form-urlencoded");
                else
                    result = await HelperWeb.DownloadAsyncResult(server.Url, HelperWeb.eWhat.text);
                RawData = result;
                if (result.IsOk)
                {
                    // An answer without an XML declaration is treated as an error text, and two
                    // exact strings are recognised as login failures.
                    if (!result.ResultAsString.Contains("<?xml"))
                    {
                        if (result.ResultAsString == "ERROR: Login failed" || (server.Type == Server.Types.BratetoPost && result.ResultAsString == "error"))
                        {
                            // Which login hint is shown depends on comparing the platform value
                            // with 8.
                            if ((int)PlatformDependant.OS_Platform > 8)
                                reportprogress(AppResources.ZallaViaLoginError, eReportStatus.Error);
                            else
                                reportprogress(AppResources.ZallaViaHint1 + Environment.NewLine + AppResources.ZallaViaAccountHint, eReportStatus.Error);
                        }
                        else
                        {
                            reportprogress("No valid answer received\n" + result.ResultAsString.Ellipse(40, false, true), eReportStatus.Error);
                        }
                        return null;
                    }

                    // This drops leading characters, such as whitespace or a byte-order mark,
                    // before the first "<". The Contains check above guarantees a "<" exists, so
                    // the loop ends.
                    while (!result.ResultAsString.StartsWith("<"))
                        result.ResultAsString = result.ResultAsString.Substring(1);

                    Exception ex;
                    // If parsing fails, the error is reported but the parser's result is still
                    // returned, so callers may get null or a partial list.
                    var filelist = server.DeserialiseFunc != null ? server.DeserialiseFunc(result.ResultAsString, out ex) : result.ResultAsString.DeserialiseXmlString<FileList>(out ex);
                    if (ex != null)
                    {
                        reportprogress(HelperX.CreateExeptionMessage(ex, false, null), eReportStatus.Error);
                    }
                    else
                    {
                        reportprogress("", eReportStatus.Done);
                        // Only servers whose name starts with "QV" get their files sorted by name,
                        // and the other lists keep server order.
                        if (server.Name.StartsWith("QV"))
                            filelist.Files.Sort((x, y) => x.Name.CompareTo(y.Name));
                    }
                    return filelist;
                }
                reportprogress(result.ErrorMessage, eReportStatus.Error);
            }
            catch (Exception ex)
            {
                reportprogress(ex.Message, eReportStatus.Error);
            }
            return null;
        }

        public class FileList
        {
            public string Name { get; set; }
            public string OriginalUrl { get; set; }
            public int ClientID { get; set; }
            public string Info { get; set; }
            public List<File> Files { get; set; }

            /// <summary>
            /// Returns all categories of all files, without duplicates and sorted. UPDATE is moved
            /// to the top, and AppResources.FindAll is inserted above everything, so the result
            /// always has at least that one entry.
            /// </summary>
            public List<string> GetCategories()
            {
                var vs = new List<string>();
                foreach (var file in Files) { vs.AddRange(file.Categories); }
                var u = vs.Distinct().ToList(); u.Sort();
                // UPDATE always first
                var i = u.IndexOf(PackageManager.eNewPackageStatus.UPDATE.ToString());
                if (i >= 0)
                {
                    u.RemoveAt(i); u.Insert(0, PackageManager.eNewPackageStatus.UPDATE.ToString());
                }
                u.Insert(0, AppResources.FindAll);
                return u;
            }
        }

        /// <summary>
        /// A catalogue entry. Its install status lives in VersionInfo and is also mirrored as a
        /// category string so it can be filtered like any other category.
        /// </summary>
        public class File : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public string Info { get; set; }
            public string ModuleID { get; set; }
            public string Status { get; set; }
            public float Count { get; set; }
            public int Expires { get; set; }
            public string Download { get; set; }
            public string DownloadInfo { get; set; }
            public List<string> Categories { get; set; }
            public string Url { get; set; }
            [XmlIgnore] public object ThumbnailImage { get; set; }
            public string Thumbnail { get; set; }
            public float SizeMB { get; set; }
            public DateTime Date { get; set; }
            public string OrderNo { get; set; }

            /// <summary>
            /// SizeMB is taken as binary megabytes. For example, 1.5 becomes 1.5 × 1024 × 1024 =
            /// 1572864 bytes.
            /// </summary>
            long SizeBytes => (long)(SizeMB * 1024 * 1024);

            /// <summary>
            /// Sizes of 1 MB or less show as an empty string.
            /// </summary>
            public string SizeFormatted => SizeMB <= 1 ? "" : Units.FormatSizeMem(SizeBytes, Units.eSizeUnit.Megabytes, false);
            /// <summary>
            /// The date is shown only for years after 2000, so a default DateTime is left out, and
            /// it is followed by the categories joined with "/" and the size.
            /// </summary>
            public string DateCatSize => (Date.Year > 2000 ? Date.ToString("d") + "  " : "") + (Categories == null || Categories.Count == 0 ? SizeFormatted : string.Join("/", Categories) + "  " + SizeFormatted);

            PackageManager.eNewPackageStatus _version;
            /// <summary>
            /// The setter forces ORDERED for ordered entries, swaps the old status string in
            /// Categories for the new one, and raises a change notification for DateCatSize only
            /// when the value really changes. The category swap happens even when the value stays
            /// the same.
            /// </summary>
            [XmlIgnore]
            public PackageManager.eNewPackageStatus VersionInfo { get { return _version; } set { if (Status == ZallaViaCommercialMaps.STATUSORDERED) value = PackageManager.eNewPackageStatus.ORDERED; if (Categories == null) Categories = new List<string>(); Categories.Remove(_version.ToString()); Categories.Add(value.ToString()); if (value != _version) { _version = value; NotifyPropertyChanged(nameof(DateCatSize)); } } }
            public event PropertyChangedEventHandler PropertyChanged;
            private void NotifyPropertyChanged(string propertyName) { if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); } }
        }

    }
}
