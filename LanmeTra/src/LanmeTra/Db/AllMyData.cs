/*
 * Keeps one open ViewModel for each database file in the Databases folder under the app's own
 * storage, and supplies the app's data folders and simple file helpers. The constructor lists the
 * existing files, makes sure the three standard databases exist by finding them by name or
 * creating them, and then picks the active database. UpdateDBsInfo, Import, CreateStandardDb,
 * RenameDb and Delete keep AllDBs in step with the files on disk, and Dispose closes every listed
 * database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using SQLite;

namespace LanmeTra.Db
{
    /// <summary>
    /// The databases and data folders of the Android app: the database files of the Databases
    /// folder, among them the GPS log, the shared locations and the online maps databases, and
    /// the active one that new marks go to.
    /// </summary>
    public class AllMyData : IAllDatatabases
    {
        /// <summary>
        /// Each folder getter creates its folder under this root when it is read.
        /// </summary>
        readonly string _root;
        readonly string _deletable;
        /// <summary>
        /// Backing field of ActiveDb; RenameDb and Delete compare databases against it.
        /// </summary>
        ViewModel _activeDb;

        /// <param name="nonBackupableDir">The app's own storage, root of all its folders.</param>
        /// <param name="deletableDir">The removable storage; empty when there is none.</param>
        /// <param name="activeDbName">File name of the database last active.</param>
        public AllMyData(string nonBackupableDir, string deletableDir, string activeDbName)
        {
            _root = nonBackupableDir;
            _deletable = deletableDir;
            // The root must exist before UpdateDBsInfo lists the Databases folder below it.
            Directory.CreateDirectory(_root);
            AllDBs = new List<ViewModel>();
            UpdateDBsInfo();
            // Each standard database is looked up by its type name, ignoring case, and is created
            // only when no file of that name was found.
            GpsOnlineLogs = FindDb(DbType.GpsOnlineLogs.ToString()) ?? CreateStandardDb(DbType.GpsOnlineLogs.ToString(), StandardDb.Tables(DbType.GpsOnlineLogs));
            SharedLocations = FindDb(DbType.SharedLocations.ToString()) ?? CreateStandardDb(DbType.SharedLocations.ToString(), StandardDb.Tables(DbType.SharedLocations));
            OnlineMapsAndPois = FindDb(DbType.OnlineMapsAndPois.ToString()) ?? CreateStandardDb(DbType.OnlineMapsAndPois.ToString(), StandardDb.Tables(DbType.OnlineMapsAndPois));
            // The GPS log and the shared locations never become the active database; the first
            // start gets the standard one.
            var active = FindDb(Path.GetFileNameWithoutExtension(activeDbName ?? string.Empty));
            if (active == null || active == GpsOnlineLogs || active == SharedLocations)
                active = AllDBs.FirstOrDefault(db => db != GpsOnlineLogs && db != SharedLocations && db != OnlineMapsAndPois)
                    ?? CreateStandardDb(DbType.MyData.ToString(), StandardDb.Tables(DbType.MyData));
            // Assigning through the setter stores the chosen file name in the settings.
            ActiveDb = active;
        }

        public List<ViewModel> AllDBs { get; }

        public ViewModel ActiveDb
        {
            get { return _activeDb; }
            set
            {
                _activeDb = value;
                // The start page shows the active database by the setting.
                if (value != null && App.Settings != null)
                    App.Settings.ActiveDatabaseName = Path.GetFileName(value.Path);
            }
        }
        public ViewModel SelectedDb { get; set; }
        public Categorie SelectedCat { get; set; }
        public ViewModel GpsOnlineLogs { get; }
        public ViewModel SharedLocations { get; }
        public ViewModel OnlineMapsAndPois { get; }

        public string RootFolder => _root;
        /// <summary>
        /// Reading this creates the Databases folder if it is missing, so Directory.GetFiles in
        /// UpdateDBsInfo does not fail on a first start.
        /// </summary>
        public string RootFolderDbs => Folder("Databases");
        public string RootFolderGpx => Folder("GPX");
        public string RootFolderMaps => Folder("Maps");
        public string RootFolderPic => Folder("Pictures");
        public string RootFolderRouting => Folder("Routing");
        public string RootFolderPackages => Folder("Packages");
        /// <summary>Downloads go to the removable storage when there is one and the settings say so.</summary>
        public string DownloadDir => string.IsNullOrEmpty(_deletable) || App.Settings?.AndroidUseExternalForDownloads != true ? Folder("Download") : Directory.CreateDirectory(Path.Combine(_deletable, "Download")).FullName;

        string Folder(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

        /// <summary>
        /// Names come from file names without their extension, and the match ignores case, so Trips
        /// and trips count as the same database.
        /// </summary>
        ViewModel FindDb(string name) => AllDBs.FirstOrDefault(db => string.Equals(db.Name, name, StringComparison.OrdinalIgnoreCase));

        public List<string> AllDBsNames() => AllDBs.Select(db => db.Name.ToLower()).ToList();

        public void UpdateDBsInfo()
        {
            var files = Directory.GetFiles(RootFolderDbs, "*" + StandardDb.Extension);
            // ToList copies the matches first, because removing from AllDBs while enumerating it
            // would throw; databases whose file is gone are closed and dropped.
            foreach (var gone in AllDBs.Where(db => !File.Exists(db.Path)).ToList())
            {
                gone.Dispose();
                AllDBs.Remove(gone);
            }
            // Files not yet known by full path are opened and appended in case-insensitive name
            // order, after the databases already listed.
            foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (!AllDBs.Any(db => PathEquals(db.Path, file)))
                    Open(file);
            }
        }

        /// <summary>
        /// Comparing full paths makes relative and absolute forms of one file equal, and case is
        /// ignored.
        /// </summary>
        static bool PathEquals(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        ViewModel Open(string file)
        {
            var db = new ViewModel(new SQLiteConnectionEx(file), file, Path.GetFileNameWithoutExtension(file), EnumsConsts.eDatatypes.Database);
            AllDBs.Add(db);
            return db;
        }

        /// <summary>
        /// Returns null for a blank name, a name with characters not allowed in file names, a name
        /// already in use (ignoring case), or when StandardDb.Create throws; otherwise the file is
        /// RootFolderDbs plus the name plus the standard extension.
        /// </summary>
        public ViewModel CreateStandardDb(string name, params EnumsConsts.eDatatypes[] tables)
        {
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || FindDb(name) != null)
                return null;
            try
            {
                var db = StandardDb.Create(Path.Combine(RootFolderDbs, name + StandardDb.Extension), tables);
                AllDBs.Add(db);
                return db;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("CreateStandardDb " + ex.Message);
                return null;
            }
        }

        public ViewModel Import(string file)
        {
            // A file already open under the same full path returns its existing ViewModel instead
            // of opening a second connection.
            var known = AllDBs.FirstOrDefault(db => PathEquals(db.Path, file));
            if (known != null)
                return known;
            SQLiteConnectionEx conn = null;
            try
            {
                conn = new SQLiteConnectionEx(file);
                var db = new ViewModel(conn, file, Path.GetFileNameWithoutExtension(file), EnumsConsts.eDatatypes.Database);
                AllDBs.Add(db);
                return db;
            }
            catch (Exception ex)
            {
                // Not a database file.
                System.Diagnostics.Debug.WriteLine("Import " + ex.Message);
                // The connection is disposed here because no ViewModel took it over.
                conn?.Dispose();
                return null;
            }
        }

        public ViewModel RenameDb(ViewModel db, string newname)
        {
            // The new name must be valid and unused, and the database must be in AllDBs; otherwise
            // the method returns null and nothing changes.
            if (string.IsNullOrWhiteSpace(newname) || newname.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || FindDb(newname) != null)
                return null;
            var index = AllDBs.IndexOf(db);
            if (index < 0)
                return null;
            // The file keeps its folder and extension, and only the name part is replaced by
            // newname.
            var file = Path.Combine(Path.GetDirectoryName(db.Path), newname + Path.GetExtension(db.Path));
            // The connection is closed before the move, so the file is no longer held open.
            db.Dispose();
            File.Move(db.Path, file);
            var renamed = new ViewModel(new SQLiteConnectionEx(file), file, newname, db.Datatype);
            // Replacing the entry at the same index keeps the order of AllDBs.
            AllDBs[index] = renamed;
            // Selections that pointed at the old object now point at the renamed one; ActiveDb is
            // assigned through the setter, so the setting records the new file name.
            if (SelectedDb == db)
                SelectedDb = renamed;
            if (_activeDb == db)
                ActiveDb = renamed;
            return renamed;
        }

        public bool Delete(ViewModel db)
        {
            // The active database stays.
            if (db == null || db == _activeDb || !AllDBs.Remove(db))
                return false;
            // Only a database that was in AllDBs gets here, and it is closed before its file is
            // deleted.
            db.Dispose();
            File.Delete(db.Path);
            if (SelectedDb == db)
            {
                SelectedDb = null;
                // The category selection is cleared together with the database selection.
                SelectedCat = null;
            }
            return true;
        }

        public string FilenameInData(string file)
        {
            if (string.IsNullOrEmpty(file))
                return null;
            // The path is first resolved by Rootfolder.ToRealPath; the removable storage is tried
            // only if that file does not exist.
            var real = LanraVia.Files.Rootfolder.ToRealPath(file);
            if (File.Exists(real))
                return real;
            // Files kept relative to the removable storage.
            if (!string.IsNullOrEmpty(_deletable) && !Path.IsPathRooted(file) && File.Exists(Path.Combine(_deletable, file)))
                return Path.Combine(_deletable, file);
            return null;
        }

        public string CopyFile(string file, string destfolder, bool overwrite, bool create_folder)
        {
            if (create_folder)
                Directory.CreateDirectory(destfolder);
            var dest = Path.Combine(destfolder, Path.GetFileName(file));
            // The copy keeps the source file name, and File.Copy throws if the destination exists
            // and overwrite is false.
            File.Copy(file, dest, overwrite);
            return dest;
        }

        public string CreateFileName(string name, string subfolder, bool create_folder)
        {
            // A null subfolder puts the file directly in the root.
            var folder = Path.Combine(_root, subfolder ?? string.Empty);
            if (create_folder)
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        /// <summary>No media scanner here: the file is visible as it is.</summary>
        public void BroadcastNewFile(string file)
        {
            System.Diagnostics.Debug.WriteLine("New file " + file);
        }

        /// <summary>
        /// A missing file gives -1, which differs from the 0 of an empty file.
        /// </summary>
        public long GetFileSize(string file) => File.Exists(file) ? new FileInfo(file).Length : -1;

        public ViewModel GetMapCache(string mapname) => DbHelper.GetMapCache(mapname, EnumsConsts.eDatatypes.MapTile);
        public string GetMapCacheName(string mapname, out long size) => DbHelper.GetMapCacheName(mapname, out size);
        public SQLiteConnectionEx OpenNewSqliteDb(string file, bool readOnly) => new SQLiteConnectionEx(file, readOnly);

        /// <summary>
        /// Returns true when the folder exists afterwards, and false only when it is missing and
        /// may not be created.
        /// </summary>
        public bool GetDirExist(string folder, bool create_if_not_exist)
        {
            if (Directory.Exists(folder))
                return true;
            if (!create_if_not_exist)
                return false;
            Directory.CreateDirectory(folder);
            return true;
        }

        public bool DeleteFolder(string folder, bool recursive)
        {
            if (!Directory.Exists(folder))
                return false;
            // Without recursive, Directory.Delete throws on a folder that is not empty.
            Directory.Delete(folder, recursive);
            return true;
        }

        public List<string> GetFiles(string folder, string pattern, bool recursive)
        {
            // A missing folder gives an empty list instead of an exception.
            if (!Directory.Exists(folder))
                return new List<string>();
            return Directory.GetFiles(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
        }

        public bool GetFileExists(string file) => File.Exists(file);
        public void DeleteFile(string file) => File.Delete(file);
        public void SetFileLastWriteTime(string file, DateTime time) => File.SetLastWriteTime(file, time);
        public Task<Stream> GetReadFileStream(string file) => Task.FromResult<Stream>(File.OpenRead(file));
        public Task<Stream> GetWriteFileStream(string file)
        {
            // The parent folder is created first; File.Create then replaces the content of any
            // existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return Task.FromResult<Stream>(File.Create(file));
        }

        /// <summary>Closes all databases (app end).</summary>
        public void Dispose()
        {
            // Every listed database is closed, and the list itself is left unchanged.
            foreach (var db in AllDBs)
                db.Dispose();
        }
    }
}
