/*
 * Implements IAllDatatabases on a plain folder. The constructor creates the MyData database under
 * Databases, and every database created, imported or renamed through this class is kept in AllDBs
 * so that it can be closed later. Folder properties are paths under RootFolder: the Databases and
 * Routing properties create their directory on every read, the others only combine paths. File
 * helpers map directly onto System.IO. Shared locations, online maps and the map cache answer
 * null, or -1 for sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using SQLite;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Tests
{
    /// <summary>
    /// The app's data folder in a temp folder with one database, as the platform head keeps it (test helper).
    /// </summary>
    class FolderData : IAllDatatabases
    {
        public FolderData(string root)
        {
            RootFolder = root;
            // MyData is also the first entry of AllDBs, since CreateStandardDb adds it there.
            ActiveDb = CreateStandardDb("MyData", StandardDb.Tables(DbType.MyData));
        }

        public List<ViewModel> AllDBs { get; } = new List<ViewModel>();
        public ViewModel ActiveDb { get; set; }
        public ViewModel SelectedDb { get; set; }
        public Categorie SelectedCat { get; set; }
        public ViewModel GpsOnlineLogs { get; set; }
        public ViewModel SharedLocations => null;
        public ViewModel OnlineMapsAndPois => null;
        /// <summary>
        /// Closes every tracked database but leaves the files and folders on disk.
        /// </summary>
        public void Dispose() => AllDBs.ForEach(db => db.Dispose());
        public string RootFolder { get; }
        /// <summary>
        /// CreateDirectory returns the existing folder if there is one, so reading this property is
        /// repeatable and always yields a folder that exists.
        /// </summary>
        public string RootFolderDbs => Directory.CreateDirectory(Path.Combine(RootFolder, "Databases")).FullName;
        public string RootFolderGpx => Path.Combine(RootFolder, "GPX");
        public string RootFolderMaps => Path.Combine(RootFolder, "Maps");
        public string RootFolderPic => Path.Combine(RootFolder, "Pictures");
        public string RootFolderRouting => Directory.CreateDirectory(Path.Combine(RootFolder, "Routing")).FullName;
        public string RootFolderPackages => Path.Combine(RootFolder, "Packages");
        public string DownloadDir => Path.Combine(RootFolder, "Download");

        /// <summary>
        /// Names are lowercased, so comparing names against this list ignores case.
        /// </summary>
        public List<string> AllDBsNames() => AllDBs.Select(db => db.Name.ToLower()).ToList();
        public ViewModel CreateStandardDb(string name, params eDatatypes[] tables)
        {
            // The file name is the database name plus StandardDb.Extension, inside the Databases
            // folder.
            var db = StandardDb.Create(Path.Combine(RootFolderDbs, name + StandardDb.Extension), tables);
            AllDBs.Add(db);
            return db;
        }
        /// <summary>
        /// Creates a database named after the file's base name, without passing any table types.
        /// </summary>
        public ViewModel Import(string file) => CreateStandardDb(Path.GetFileNameWithoutExtension(file));
        public ViewModel RenameDb(ViewModel db, string newname)
        {
            var file = Path.Combine(RootFolderDbs, newname + StandardDb.Extension);
            // The connection is closed first, because SQLite keeps the file open and the move
            // would fail.
            db.Dispose();
            File.Move(db.Path, file);
            // The moved file is opened again without table types.
            var renamed = StandardDb.Create(file, new eDatatypes[0]);
            // The reopened database takes the old one's slot, so the order of AllDBs does not
            // change.
            AllDBs[AllDBs.IndexOf(db)] = renamed;
            return renamed;
        }
        public bool Delete(ViewModel db)
        {
            db.Dispose();
            File.Delete(db.Path);
            // The result tells whether the database was in AllDBs; the file is deleted either way.
            return AllDBs.Remove(db);
        }
        public void UpdateDBsInfo() { }

        public string FilenameInData(string file) => File.Exists(file) ? file : null;
        public string CopyFile(string file, string destfolder, bool overwrite, bool create_folder)
        {
            // The destination folder is created if needed, and the file keeps its name.
            var dest = Path.Combine(Directory.CreateDirectory(destfolder).FullName, Path.GetFileName(file));
            // File.Copy throws if the destination exists and overwrite is false.
            File.Copy(file, dest, overwrite);
            return dest;
        }
        public string CreateFileName(string name, string subfolder, bool create_folder) =>
            Path.Combine(Directory.CreateDirectory(Path.Combine(RootFolder, subfolder)).FullName, name);
        public void BroadcastNewFile(string file) { }
        /// <summary>
        /// A missing file reports -1, not 0.
        /// </summary>
        public long GetFileSize(string file) => File.Exists(file) ? new FileInfo(file).Length : -1;
        public ViewModel GetMapCache(string mapname) => null;
        public string GetMapCacheName(string mapname, out long size) { size = -1; return null; }
        public SQLiteConnectionEx OpenNewSqliteDb(string file, bool readOnly) => new SQLiteConnectionEx(file, readOnly);
        /// <summary>
        /// With create_if_not_exist, the DirectoryInfo returned by CreateDirectory reports that the
        /// folder exists; without it, only the existing state is checked.
        /// </summary>
        public bool GetDirExist(string folder, bool create_if_not_exist) => (create_if_not_exist ? Directory.CreateDirectory(folder) : new DirectoryInfo(folder)).Exists;
        public bool DeleteFolder(string folder, bool recursive) { Directory.Delete(folder, recursive); return true; }
        public List<string> GetFiles(string folder, string pattern, bool recursive) =>
            Directory.GetFiles(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
        public bool GetFileExists(string file) => File.Exists(file);
        public void DeleteFile(string file) => File.Delete(file);
        public void SetFileLastWriteTime(string file, DateTime time) => File.SetLastWriteTime(file, time);
        public Task<Stream> GetReadFileStream(string file) => Task.FromResult<Stream>(File.OpenRead(file));
        public Task<Stream> GetWriteFileStream(string file) => Task.FromResult<Stream>(File.Create(file));
    }
}
