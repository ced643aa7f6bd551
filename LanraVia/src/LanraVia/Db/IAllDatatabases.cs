using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SQLite;

namespace LanraVia.Db
{
    /// <summary>
    /// All open databases of the app and the file access of its data folder; the platform head
    /// implements it.
    /// </summary>
    public interface IAllDatatabases : IDisposable
    {
        List<ViewModel> AllDBs { get; }

        string DownloadDir { get; }
        string RootFolderPackages { get; }

        /// <summary>
        /// Opens a database file and adds it to AllDBs; null when it is no database.
        /// </summary>
        ViewModel Import(string file);

        /// <summary>
        /// The database new marks go to.
        /// </summary>
        ViewModel ActiveDb { get; set; }
        /// <summary>
        /// Database and table chosen last on the database screen.
        /// </summary>
        ViewModel SelectedDb { get; set; }
        Categorie SelectedCat { get; set; }
        ViewModel GpsOnlineLogs { get; }
        ViewModel SharedLocations { get; }
        /// <summary>The online maps and POI portals offered for selection.</summary>
        ViewModel OnlineMapsAndPois { get; }

        List<string> AllDBsNames();
        /// <summary>
        /// Creates a database file of that name in the databases folder with a table for each
        /// datatype and adds it to AllDBs; null when it cannot be created.
        /// </summary>
        ViewModel CreateStandardDb(string name, params EnumsConsts.eDatatypes[] tables);
        /// <summary>
        /// Renames the database and its file; returns the database under the new name, null on failure.
        /// </summary>
        ViewModel RenameDb(ViewModel db, string newname);
        /// <summary>
        /// Closes the database, deletes its file and removes it from AllDBs.
        /// </summary>
        bool Delete(ViewModel db);
        /// <summary>
        /// Reads the database files of the databases folder again (new or removed files).
        /// </summary>
        void UpdateDBsInfo();

        string RootFolder { get; }
        string RootFolderDbs { get; }
        string RootFolderGpx { get; }
        string RootFolderMaps { get; }
        string RootFolderPic { get; }
        /// <summary>Folder of the offline routing files (*.qmr).</summary>
        string RootFolderRouting { get; }

        /// <summary>
        /// Full path of a file stored relative to the data folder (as map urls are); null when missing.
        /// </summary>
        string FilenameInData(string file);
        /// <summary>
        /// Copies a file into a folder; returns the new path.
        /// </summary>
        string CopyFile(string file, string destfolder, bool overwrite, bool create_folder);
        /// <summary>
        /// Path for a new file of that name in a subfolder of the data folder.
        /// </summary>
        string CreateFileName(string name, string subfolder, bool create_folder);
        /// <summary>
        /// Tells the OS about a new file (media scanner, file browsers).
        /// </summary>
        void BroadcastNewFile(string file);
        /// <summary>
        /// Size in bytes, -1 when the file does not exist.
        /// </summary>
        long GetFileSize(string file);
        /// <summary>
        /// The tile cache database of an online map and its file.
        /// </summary>
        ViewModel GetMapCache(string mapname);
        string GetMapCacheName(string mapname, out long size);
        SQLiteConnectionEx OpenNewSqliteDb(string file, bool readOnly);

        bool GetDirExist(string folder, bool create_if_not_exist);
        bool DeleteFolder(string folder, bool recursive);
        List<string> GetFiles(string folder, string pattern, bool recursive);
        bool GetFileExists(string file);
        void DeleteFile(string file);
        void SetFileLastWriteTime(string file, DateTime time);
        Task<Stream> GetReadFileStream(string file);
        Task<Stream> GetWriteFileStream(string file);
    }
}
