using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using LanraVia.Packages;
using LanraVia.Portal;
using LanraVia.Qmv;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static LanraVia.Db.EnumsConsts;

namespace LanraVia.Tests
{
    /// <summary>
    /// The online jobs of the app against the web services stand-in: searches, package servers,
    /// package install.
    /// </summary>
    [Collection("WebServices")]
    public class OnlineServicesTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "online_" + Guid.NewGuid().ToString("N"));
        readonly List<string> _messages = new List<string>();

        public OnlineServicesTests() { Directory.CreateDirectory(_folder); }

        public void Dispose() { Directory.Delete(_folder, true); }

        bool Progress(string message, eReportStatus status, int percent = 0)
        {
            lock (_messages)
                _messages.Add(status + ": " + message);
            return true;
        }

        static List<string> Names(SearchResults result) => result.Marks.Select(m => m.Mark.Name).OrderBy(n => n).ToList();

        [Fact]
        public async Task AddressSearchAroundCursor_FindsThePlacesNearIt()
        {
            var frankfurt = new Coordinate(50.11, 8.68);
            var result = await SearchTools.SeachAddressOnline("am Main", eSearchRegion.RadiusAroundMapCursor, 30000, frankfurt, frankfurt);

            Assert.False(result.HasError, result.ErrorMessage);
            Assert.Equal(new[] { "Frankfurt am Main", "Offenbach am Main" }, Names(result));
        }

        [Fact]
        public async Task PoiSearchOfACategory_FindsOnlyThosePoisWithinTheRadius()
        {
            var berlin = new Coordinate(52.52, 13.405);
            var result = await SearchTools.SeachPortalOnline(null, eSearchRegion.Everywhere, 3000, berlin, berlin, null, "Petrol", eSearchWhere.OsmOverpass);

            Assert.False(result.HasError, result.ErrorMessage);
            Assert.Equal(new[] { "Aral Holzmarktstraße", "Shell Invalidenstraße" }, Names(result));
        }

        [Fact]
        public async Task PackageServerList_ParsesAndListsThePackagesOfAServer()
        {
            var qvfiles = new QvFiles();
            var servers = await qvfiles.GetServers(Progress, QvFiles.DefaultServerListMobile);
            var europe = servers.Single(s => s.Name == "QV Europe");
            var files = await qvfiles.GetFiles(europe, Progress);

            Assert.Equal(QvFiles.Server.Types.Normal, europe.Type);
            var testland = files.Files.Single(f => f.Name == "Testland");
            Assert.Equal("TESTLAND01", testland.ModuleID);
            Assert.EndsWith("/testland.qmp", testland.Url);
        }

        [Fact]
        public async Task ShopServer_RefusesTheLogin_GetFilesReportsAnError()
        {
            var shop = new QvFiles.Server { Name = "Shop", Type = QvFiles.Server.Types.MyZallaViaMaps, Url = "https://mapshop.example/rest?apikey=K&email=a@b.c&password=x" };

            Assert.Null(await new QvFiles().GetFiles(shop, Progress));
            Assert.Contains(_messages, m => m.StartsWith("Error"));
        }

        [Fact]
        public async Task Package_DownloadsInstallsIntoTheDatabaseAndDeletesAgain()
        {
            var qvfiles = new QvFiles();
            var servers = await qvfiles.GetServers(Progress, QvFiles.DefaultServerListMobile);
            var file = (await qvfiles.GetFiles(servers.Single(s => s.Name == "QV Europe"), Progress)).Files.Single(f => f.Name == "Testland");
            using var data = new FolderData(_folder);
            var qmp = Path.Combine(data.DownloadDir, "testland.qmp");
            using (var stream = File.Create(qmp))
                Assert.True(await HelperWeb.DownloadFile(file.Url, stream));

            var manager = new PackageManager(data, Progress);
            await manager.CheckPackageStatus(file);
            Assert.Equal(PackageManager.eNewPackageStatus.NEW, file.VersionInfo);
            await manager.OpenPackage(qmp);
            var table = manager.Info.MyDataMapTable;
            var (count, _) = await manager.UnpackFiles((path, maptable) => Task.FromResult(data.ImportMap(path, maptable)), file);
            manager.Dispose();

            Assert.Equal(2, count);
            await manager.CheckPackageStatus(file);
            Assert.Equal(PackageManager.eNewPackageStatus.INSTALLED, file.VersionInfo);
            var installed = await manager.GetInstalledMarkex(file.Url);
            Assert.Equal("Testland", installed.Single().Mark.Name);

            installed.ForEach(m => m.Viewmodel.DeleteItem(m.Mark));
            Assert.Null(manager.DeleteFiles(file.Url));
            Assert.Null(manager.GetInstalledFiles(file.Url));
        }

        /// <summary>
        /// The app's data folder in a temp folder with one database, as the platform head gives it.
        /// </summary>
        class FolderData : IAllDatatabases, IDisposable
        {
            readonly ViewModel _db;

            public FolderData(string folder)
            {
                DownloadDir = Directory.CreateDirectory(Path.Combine(folder, "Download")).FullName;
                RootFolderPackages = Directory.CreateDirectory(Path.Combine(folder, "Packages")).FullName;
                _db = StandardDb.Create(folder, DbType.MyData);
            }

            /// <summary>
            /// What the app does with an unpacked vector map: a map record in the database.
            /// </summary>
            public bool ImportMap(string file, string maptable)
            {
                if (!file.EndsWith(".qmv"))
                    return true;
                MapItem map;
                using (var vectormap = new VectorMap(new SQLiteConnectionEx(file, true)))
                {
                    vectormap.OpenForRead(null);
                    map = vectormap.Map;
                }
                map.Id = 0;
                map.IdCat = _db.GetOrCreateCategorieId(maptable, eDatatypes.Map);
                map.Url = file;
                _db.SaveMark(map);
                return true;
            }

            public void Dispose() => _db.Dispose();
            public List<ViewModel> AllDBs => new List<ViewModel> { _db };
            public string DownloadDir { get; }
            public string RootFolderPackages { get; }
            public ViewModel Import(string file) => null;
            // The rest of the data folder's surface; these tests do not reach it.
            public ViewModel ActiveDb { get => _db; set { } }
            public ViewModel SelectedDb { get; set; }
            public Categorie SelectedCat { get; set; }
            public ViewModel GpsOnlineLogs => null;
            public ViewModel SharedLocations => null;
            public ViewModel OnlineMapsAndPois => null;
            public List<string> AllDBsNames() => new List<string> { _db.Name };
            public ViewModel CreateStandardDb(string name, params eDatatypes[] tables) => null;
            public ViewModel RenameDb(ViewModel db, string newname) => null;
            public bool Delete(ViewModel db) => false;
            public void UpdateDBsInfo() { }
            public string RootFolder => Path.GetDirectoryName(DownloadDir);
            public string RootFolderDbs => RootFolder;
            public string RootFolderGpx => RootFolder;
            public string RootFolderMaps => RootFolder;
            public string RootFolderPic => RootFolder;
            public string RootFolderRouting => RootFolder;
            public string FilenameInData(string file) => File.Exists(file) ? file : null;
            public string CopyFile(string file, string destfolder, bool overwrite, bool create_folder) => null;
            public string CreateFileName(string name, string subfolder, bool create_folder) => Path.Combine(RootFolder, subfolder, name);
            public void BroadcastNewFile(string file) { }
            public long GetFileSize(string file) => File.Exists(file) ? new FileInfo(file).Length : -1;
            public ViewModel GetMapCache(string mapname) => null;
            public string GetMapCacheName(string mapname, out long size) { size = 0; return null; }
            public SQLiteConnectionEx OpenNewSqliteDb(string file, bool readOnly) => new SQLiteConnectionEx(file, readOnly);
            public bool GetDirExist(string folder, bool create_if_not_exist)
            {
                if (create_if_not_exist)
                    Directory.CreateDirectory(folder);
                return Directory.Exists(folder);
            }
            public bool DeleteFolder(string folder, bool recursive)
            {
                Directory.Delete(folder, recursive);
                return !Directory.Exists(folder);
            }
            public List<string> GetFiles(string folder, string pattern, bool recursive)
                => Directory.GetFiles(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
            public bool GetFileExists(string file) => File.Exists(file);
            public void DeleteFile(string file) => File.Delete(file);
            public void SetFileLastWriteTime(string file, DateTime time) => File.SetLastWriteTime(file, time);
            public Task<Stream> GetReadFileStream(string file) => Task.FromResult<Stream>(File.OpenRead(file));
            public Task<Stream> GetWriteFileStream(string file) => Task.FromResult<Stream>(File.Create(file));
        }
    }
}
