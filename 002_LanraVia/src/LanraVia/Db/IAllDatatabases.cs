using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// All open databases of the app and the file access of its data folder; the platform head
    /// implements it.
    /// </summary>
    public interface IAllDatatabases
    {
        IEnumerable<ViewModel> AllDBs { get; }

        string DownloadDir { get; }
        string RootFolderPackages { get; }

        /// <summary>
        /// Opens a database file and adds it to AllDBs.
        /// </summary>
        void Import(string file);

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
