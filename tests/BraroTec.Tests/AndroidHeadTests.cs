using System;
using System.IO;
using System.Linq;
using LanmeTra.Db;
using LanraVia;
using LanraVia.Db.DefaultDbs;
using Xunit;

namespace BraroTec.Tests
{
    /// <summary>
    /// The Android head's databases (AllMyData) over a temp data folder, as App.InitQVM opens them.
    /// </summary>
    public class AndroidHeadTests : IDisposable
    {
        readonly string _folder = Path.Combine(Path.GetTempPath(), "androidhead-" + Guid.NewGuid().ToString("N"));
        AllMyData _data;

        AllMyData Open(string active = "")
        {
            _data?.Dispose();
            return _data = new AllMyData(_folder, string.Empty, active);
        }

        public void Dispose()
        {
            _data?.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void FirstStartCreatesTheStandardDatabasesAndActivatesMyData()
        {
            var data = Open(StandardDb.FileName(DbType.GpsOnlineLogs));

            Assert.Equal(new[] { "gpsonlinelogs", "mydata", "onlinemapsandpois", "sharedlocations" }, data.AllDBsNames().OrderBy(n => n));
            Assert.Equal("MyData", data.ActiveDb.Name);
            Assert.Equal("GpsOnlineLogs", data.GpsOnlineLogs.Name);
            Assert.True(File.Exists(Path.Combine(data.RootFolderDbs, "SharedLocations" + StandardDb.Extension)));
        }

        [Fact]
        public void TheDatabaseActiveLastIsActiveAgainAtTheNextStart()
        {
            Open().CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));

            var data = Open("Trip" + StandardDb.Extension);

            Assert.Equal("Trip", data.ActiveDb.Name);
        }

        [Fact]
        public void RenameMovesTheFileAndKeepsTheActiveDatabase()
        {
            var data = Open();
            var renamed = data.RenameDb(data.ActiveDb, "Holidays");

            Assert.Same(renamed, data.ActiveDb);
            Assert.True(File.Exists(Path.Combine(data.RootFolderDbs, "Holidays" + StandardDb.Extension)));
            Assert.DoesNotContain("mydata", data.AllDBsNames());
            Assert.Null(data.RenameDb(renamed, "GpsOnlineLogs"));
        }

        [Fact]
        public void DeleteRemovesTheFileButNotTheActiveDatabase()
        {
            var data = Open();
            var trip = data.CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));

            Assert.True(data.Delete(trip));
            Assert.False(File.Exists(trip.Path));
            Assert.DoesNotContain("trip", data.AllDBsNames());
            Assert.False(data.Delete(data.ActiveDb));
        }

        [Fact]
        public void ImportOpensADatabaseFileAndRefusesOtherFiles()
        {
            var data = Open();
            var trip = data.CreateStandardDb("Trip", StandardDb.Tables(DbType.MyData));
            var file = Path.Combine(_folder, "Trip copy" + StandardDb.Extension);
            trip.Dispose();
            File.Copy(trip.Path, file);
            var text = Path.Combine(_folder, "notes" + StandardDb.Extension);
            File.WriteAllText(text, "no database");

            Assert.Equal("Trip copy", data.Import(data.CopyFile(file, data.RootFolderDbs, true, true)).Name);
            Assert.Null(data.Import(text));
            Assert.DoesNotContain("notes", data.AllDBsNames());
        }
    }
}
