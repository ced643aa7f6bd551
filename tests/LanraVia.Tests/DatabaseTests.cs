/*
 * Runs tests against real database files. Each test instance makes its own temporary folder and
 * opens view models in it, and Dispose closes every registered model before deleting the folder.
 * The tests save, reload and delete waypoints, tracks, routes and map tiles through the view
 * model, then read them back with fresh queries. They also check that standard categories are
 * created once, that undo restores a route, and that a mark cloned from another database gets
 * inserted.
 */
using LanraVia.Db;
using LanraVia.Db.DefaultDbs;
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static LanraVia.Db.EnumsConsts;

namespace LanraVia.Tests
{
    // CopyPaste is one static clipboard: tests using it must not run at the same time
    [Collection("CopyPaste")]
    public class DatabaseTests : IDisposable
    {
        /// <summary>
        /// The Guid suffix gives every test instance its own folder, and xUnit builds a new
        /// instance for each test, so no test sees another test's files.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "dbtests_" + Guid.NewGuid().ToString("N"));
        readonly List<ViewModel> _open = new List<ViewModel>();

        public DatabaseTests() { Directory.CreateDirectory(_folder); }

        public void Dispose()
        {
            // Models are disposed before the folder is deleted, so their database files are closed
            // first.
            _open.ForEach(v => v.Dispose());
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Registers the model in _open so that Dispose closes it even when an assertion fails
        /// first.
        /// </summary>
        ViewModel NewDb(DbType dbtype = DbType.MyData)
        {
            var vm = StandardDb.Create(_folder, dbtype);
            _open.Add(vm);
            return vm;
        }

        /// <summary>
        /// Builds one route point per latitude, all on longitude 18; Points(47.0, 47.1) gives
        /// (47.0, 18) and (47.1, 18).
        /// </summary>
        static List<RouteWaypoint> Points(params double[] lats) =>
            lats.Select(lat => new RouteWaypoint { Lat = lat, Lon = 18 }).ToList();

        [Fact]
        public void NewDatabase_GetsItsStandardTables_OnceOnly()
        {
            var vm = NewDb();
            // A fresh MyData database is expected to hold exactly one category for each of these
            // four kinds.
            foreach (var datatype in new[] { eDatatypes.Waypoint, eDatatypes.Route, eDatatypes.Track, eDatatypes.Map })
                Assert.Single(vm.GetCategories(datatype));
            // The model is closed and removed from _open here so Dispose does not close it twice.
            // NewDb then reopens the same folder, and a single Track category shows that opening
            // again adds no duplicates.
            vm.Dispose();
            _open.Clear();

            var reopened = NewDb();
            Assert.Single(reopened.GetCategories(eDatatypes.Track));
            // A SharedLocations database in the same folder is expected to get no track category.
            Assert.Empty(NewDb(DbType.SharedLocations).GetCategories(eDatatypes.Track));
        }

        [Fact]
        public async Task Waypoint_SavesReloadsAndDeletes()
        {
            var vm = NewDb();
            var wp = new Waypoint { Name = "Hut", Lat = 47.1, Lon = 11.2 };
            vm.SetDefaultCategorieIfNull(wp);
            await new WaypointEx(wp, vm).Save(true);
            // Save is expected to assign the row id in place of the initial 0.
            Assert.NotEqual(0, wp.Id);

            var loaded = (Waypoint)vm.GetMark(wp.Id, eDatatypes.Waypoint);
            Assert.Equal("Hut", loaded.Name);
            Assert.Equal(47.1, loaded.Lat);
            Assert.Equal(wp.Id, vm.FindFirstMark("Hut", eDatatypes.Waypoint).Id);

            vm.DeleteItem(loaded);
            Assert.Null(vm.GetMark(wp.Id, eDatatypes.Waypoint));
        }

        [Fact]
        public async Task Track_PointsCarryTotals_AndGoWithTheTrack()
        {
            var vm = NewDb(DbType.GpsOnlineLogs);
            var track = vm.GetOrCreateTrack("log", true, 0, 0);
            var t0 = new DateTime(2024, 5, 1, 10, 0, 0);
            vm.AddTrackPoint(track, new Coordinate(47.0, 11.0, 0, 0, 0, t0, 0, 0, 0), true, true);
            vm.AddTrackPoint(track, new Coordinate(47.01, 11.0, 0, 0, 0, t0.AddMinutes(5), 0, 0, 0), false, true);
            var last = vm.AddTrackPoint(track, new Coordinate(47.02, 11.0, 0, 0, 0, t0.AddMinutes(10), 0, 0, 0), false, true);

            // The points are 0.01° of latitude and 5 minutes apart, so 0.02° is about 2224 m
            // (inside 2200–2250) and 10 minutes give 600 s. A Pos of 2 on the third point shows
            // that track positions count from 0.
            Assert.Equal(2, last.Pos);
            Assert.InRange(last.TotalMeters, 2200, 2250);
            Assert.Equal(600, last.TotalSeconds);
            var reloaded = vm.GetTrack(track.Id);
            Assert.Equal(3, reloaded.CountPoints);
            Assert.Equal(3, new TrackEx(reloaded, vm).Track.CountPoints);
            await new TrackEx(reloaded, vm).Save(true); // a full save of a track whose points are not loaded yet keeps them
            Assert.Equal(3, vm.GetTrackPoints(track).Count);

            vm.DeleteItem(reloaded);
            Assert.Null(vm.GetTrack(track.Id));
            // Deleting the track also removes its points.
            Assert.Empty(vm.GetTrackPoints(track));
        }

        [Fact]
        public async Task Route_SavesWithPoints_ReloadsAndDeletes()
        {
            var vm = NewDb();
            var routeex = new RouteEx(new Route { Name = "Tour", IdCat = vm.NewItemCategorieId(eDatatypes.Route) }, vm) { RWPs = Points(47.0, 47.1, 47.2) };
            await routeex.Save(true);

            var route = vm.GetRoute(routeex.Mark.Id);
            var rwps = vm.GetRouteWaypoints(route);
            Assert.Equal(new[] { 47.0, 47.1, 47.2 }, rwps.Select(r => r.Lat));
            // Route positions count from 1, unlike track points.
            Assert.Equal(new[] { 1, 2, 3 }, rwps.Select(r => r.Pos));

            vm.DeleteRoute(route.Id);
            Assert.Null(vm.GetRoute(route.Id));
            Assert.Empty(vm.GetRouteWaypoints(route));
        }

        [Fact]
        public async Task RouteEdit_IsUndone()
        {
            var vm = NewDb();
            var routeex = new RouteEx(new Route { Name = "Tour", IdCat = vm.NewItemCategorieId(eDatatypes.Route) }, vm) { RWPs = Points(47.0, 47.1, 47.2) };
            await routeex.Save(true);

            // The state is saved before the middle point is removed. After UndoLast the test saves
            // again before reading the database. With only one saved state, nothing is left to
            // undo.
            UndoEdit.SaveUndoState(routeex);
            routeex.RWPs.RemoveAt(1);
            await routeex.Save(true);
            Assert.Equal(2, vm.GetRouteWaypoints(routeex.Mark).Count);

            Assert.True(routeex.Undo.UndoLast());
            await routeex.Save(true);
            Assert.Equal(new[] { 47.0, 47.1, 47.2 }, vm.GetRouteWaypoints(routeex.Mark).Select(r => r.Lat));
            Assert.False(routeex.Undo.CanUndo);
        }

        [Fact]
        public void MarkWithIdOfOtherDatabase_IsInsertedOnSave()
        {
            var source = NewDb();
            var dest = NewDb(DbType.SharedLocations);
            var wp = new Waypoint { Name = "A", IdCat = source.NewItemCategorieId(eDatatypes.Waypoint) };
            source.SaveMark(wp);

            // The clone carries the Id it got in the source database, and dest's SaveMark is still
            // expected to store it so that GetMark finds it by that Id.
            var pasted = wp.FullClone();
            pasted.IdCat = dest.NewItemCategorieId(eDatatypes.Waypoint);
            dest.SaveMark(pasted);

            Assert.Equal("A", dest.GetMark(pasted.Id, eDatatypes.Waypoint).Name);
            // Giving the clone a new category leaves both the original object and its stored row
            // on the source category.
            Assert.Equal(source.GetMark(wp.Id, eDatatypes.Waypoint).IdCat, wp.IdCat);
        }

        [Fact]
        public void MapTileCache_KeepsOneTilePerPlace()
        {
            // The tile cache is built directly on an .mbtiles connection instead of through
            // StandardDb.
            var cache = new ViewModel(new SQLite.SQLiteConnectionEx(Path.Combine(_folder, "c.mbtiles")), "c", "c", eDatatypes.MapTile);
            _open.Add(cache);
            // A second save with the same three numbers replaces the first tile, so reading back
            // yields byte 2. The tile at another place stays until DeleteAllTiles clears
            // everything.
            cache.SaveMapTile(5, 1, 2, new byte[] { 1 });
            cache.SaveMapTile(5, 1, 2, new byte[] { 2 });
            cache.SaveMapTile(5, 1, 3, new byte[] { 3 });

            Assert.Equal(2, cache.GetMapTile(5, 1, 2).Tile[0]);
            cache.DeleteAllTiles();
            Assert.Null(cache.GetMapTile(5, 1, 3));
        }
    }
}
