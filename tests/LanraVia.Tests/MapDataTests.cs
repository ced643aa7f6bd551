/*
 * Tests the map data formats the app reads and writes: zip tile packages with and without
 * encryption, MBTiles files, vector map databases with POIs, styles and render themes, the online
 * POI cache, package info patched into a map, render theme rules, the package file list and
 * package unpacking. Each test writes its input with the app's classes or with plain SQL, reads it
 * back through the reader under test and compares tiles, metadata or names. xUnit makes a new
 * instance for each test, so each one gets its own temporary folder, which Dispose deletes.
 */
using LanraVia.Db;
using LanraVia.Packages;
using LanraVia.Qmv;
using LanraVia.Tiles;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LanraVia.Tests
{
    public class MapDataTests : IDisposable
    {
        /// <summary>
        /// The Guid keeps separate runs and instances from sharing a folder.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), "maptests_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Arbitrary tile content. The tests here only compare these bytes and never decode them.
        /// </summary>
        static readonly byte[] TileBytes = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4, 5 };

        public MapDataTests() { Directory.CreateDirectory(_folder); }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Writes a package named after the map that holds one tile: x 550, y 335, zoom 11. The key
        /// goes to QmzManager, which encrypts the tile when the map is marked as crypted. The tile
        /// array is cloned so the shared TileBytes stay untouched whatever the writer does with its
        /// copy. The writer is disposed before the stream, which finishes the archive.
        /// </summary>
        string WriteQmz(MapItem map, string key)
        {
            var file = Path.Combine(_folder, map.Name + ".qmz");
            using (var stream = File.Create(file))
            using (var writer = new QmzManager(stream, key, map, null))
                writer.AddTile((byte[])TileBytes.Clone(), new WebTile(550, 335, 11));
            return file;
        }

        [Fact]
        public async Task Qmz_Package_ReturnsItsTiles_WithinItsZoomRange()
        {
            var file = WriteQmz(new MapItem { Name = "Testmap", MinZoomLevel = 10, MaxZoomLevel = 12 }, null);

            using (var reader = new QmzManager(File.OpenRead(file), null, (string)null))
            {
                Assert.Equal("Testmap", reader.MapInfo.Name);
                // The stored tile comes back, and the next column has none. Zoom 13 lies outside
                // the range 10 to 12, so even the child tile (1100, 670) returns null.
                Assert.Equal(TileBytes, await reader.GetTile(550, 335, 11, CancellationToken.None));
                Assert.Null(await reader.GetTile(551, 335, 11, CancellationToken.None));
                Assert.Null(await reader.GetTile(1100, 670, 13, CancellationToken.None));
            }
        }

        [Fact]
        public async Task Qmz_CryptedPackage_OpensOnlyWithItsSerial()
        {
            // Params holds the serial's checksum. A reader given another serial fails as soon as
            // it opens the package.
            var map = new MapItem { Name = "Crypted", MaxZoomLevel = 14, Crypted_1 = true, Params = TileSimpleCrypter.CheckSum("SERIAL-4711") };
            var file = WriteQmz(map, "SERIAL-4711");
            using (var zip = ZipFile.OpenRead(file))
            using (var stored = new MemoryStream())
            {
                // Inside the zip the tile is an entry named after its y, 335.png. Its raw bytes
                // must differ from the plain tile, which shows the tile is stored encrypted.
                zip.Entries.Single(e => e.Name == "335.png").Open().CopyTo(stored);
                Assert.NotEqual(TileBytes, stored.ToArray());
            }

            // With the same serial the tile decrypts to the original bytes.
            using (var reader = new QmzManager(File.OpenRead(file), null, "SERIAL-4711"))
                Assert.Equal(TileBytes, await reader.GetTile(550, 335, 11, CancellationToken.None));
            // A serial that differs only in its last digit is refused in the constructor, before
            // any tile is read.
            Assert.Throws<QmzKeyNoMatchException>(() => new QmzManager(File.OpenRead(file), null, "SERIAL-4712"));
        }

        [Fact]
        public async Task MbTiles_File_GivesMetadataAndTilesByTopDownRow()
        {
            var file = Path.Combine(_folder, "test.mbtiles");
            using (var db = new SQLiteConnection(file))
            {
                db.Execute(LanraVia.Tiles.MapBoxMeta.CreateTableCommand);
                db.Execute(LanraVia.Tiles.MapBoxTile.CreateTableCommand);
                db.Execute("INSERT INTO metadata (name, value) VALUES (?, ?)", "name", "Mbtest");
                // The bounds are west, south, east, north, so 10,50,11,51 gives west 10, south 50,
                // east 11 and north 51, as checked below.
                db.Execute("INSERT INTO metadata (name, value) VALUES (?, ?)", "bounds", "10,50,11,51");
                // MBTiles rows count from the bottom: row 4095 - 1343 is the tile y 1343 at zoom 12.
                db.Execute("INSERT INTO tiles (zoom_level, tile_column, tile_row, tile_data) VALUES (?, ?, ?, ?)", 12, 2200, 4095 - 1343, TileBytes);
            }

            var map = new MapItem();
            // This constructor reads the metadata into an empty MapItem. There is no zoom
            // metadata, and the only tiles are at zoom 12, so both min and max zoom come out as
            // 12.
            using (var mbtiles = new MapBoxTileManager(new SQLiteConnectionEx(file, true), null))
            {
                Assert.True(mbtiles.ReadMetas(map));
                Assert.Equal("Mbtest", map.Name);
                Assert.Equal(new[] { 51d, 50d, 10d, 11d }, new[] { map.AreaNorth, map.AreaSouth, map.AreaWest, map.AreaEast });
                Assert.Equal((12, 12), (map.MinZoomLevel, map.MaxZoomLevel));
            }
            using (var mbtiles = new MapBoxTileManager(map, new SQLiteConnectionEx(file, true)))
            {
                // GetTile takes the top-down y and flips it. Asking for 1343 finds the stored row
                // 2752; asking for 2752 looks up row 1343, where nothing is stored.
                Assert.Equal(TileBytes, await mbtiles.GetTile(2200, 1343, 12, CancellationToken.None));
                Assert.Null(await mbtiles.GetTile(2200, 4095 - 1343, 12, CancellationToken.None));
            }
        }

        [Fact]
        public async Task VectorMap_ClosestPois_InRadiusZoomAndStyles_NearestFirst()
        {
            var file = Path.Combine(_folder, "test.qmv");
            using (var db = new SQLiteConnection(file))
            {
                db.Execute(VectorMap.TableStyles);
                db.Execute(VectorMap.TablePois);
                db.Execute("INSERT INTO Styles (Id, Tags) VALUES (?, ?)", 1, "amenity=fuel");
                db.Execute("INSERT INTO Styles (Id, Tags) VALUES (?, ?)", 2, "amenity=cafe");
                // Each POI gets a name label and the same info text.
                void poi(int style, int zoom, double lat, double lon, string name) =>
                    db.Execute("INSERT INTO Pois (StyleId, Zoom, Lat, Lon, Label, Info) VALUES (?, ?, ?, ?, ?, ?)", style, zoom, lat, lon, "name=" + name, "addr:city=Testburg");
                // Offsets from the query point (50.0, 10.0): Near is 0.001° north and Far 0.003°.
                // OnlyAtZoom16 is 0.0001° north but needs zoom 16. Cafe is 0.0002° north with
                // style 2. OutsideRadius is 0.004° north and 0.004° east, about 0.0057° away.
                poi(1, 10, 50.003, 10.0, "Far");
                poi(1, 10, 50.001, 10.0, "Near");
                poi(1, 16, 50.0001, 10.0, "OnlyAtZoom16");
                poi(2, 10, 50.0002, 10.0, "Cafe");
                poi(1, 10, 50.004, 10.004, "OutsideRadius");
            }

            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file, true)))
            {
                vecmap.OpenForRead(new MapItem { Name = "Qmv", Url = file });
                // Zoom 14 leaves out the zoom-16 POI, the 0.005 radius leaves out the corner one,
                // and the style set {1} leaves out the cafe. The two that remain must come nearest
                // first.
                var pois = await vecmap.GetClosestPoisAsync(50.0, 10.0, 14, 0.005, new HashSet<int> { 1 });
                Assert.Equal(new[] { "Near", "Far" }, pois.Select(p => QmvHelper.BuildNameFromLabel(p, "")));
            }
        }

        [Fact]
        public void OnlinePoiCache_StoresWaypoints_DrawnWithTheirCategoryIcon()
        {
            var file = Path.Combine(_folder, "online_cache.qmv");
            // The render theme name is used on reading, to pick the stored theme of that name.
            var map = new MapItem { Name = "Online", Vecmapsettings = new VecmapSettings { RenderTheme = "osmarender.xml" } };
            var icon = new byte[] { 0x89, 0x50, 0x4E, 0x47, 9, 9 };
            // The build order: create the map, the key table and a rule tying the fuel tag to the
            // icon, finalize, then add the waypoint and its key.
            using (var cache = new VectorMap(new SQLiteConnectionEx(file, false, true)))
            {
                cache.CreateNewWithMarkex(map, true);
                cache.PoiCacheCreateKeyTable();
                cache.PoiCacheCreateRulePoi("amenity=fuel", icon);
                cache.FinalizeNewMapWithMarkex(null, false);
                // The waypoint's Symbol is the rule's tag, so on reading it resolves to the rule's
                // icon.
                cache.AddWaypoint(new Waypoint { Name = "Station", Lat = 50, Lon = 10, Symbol = "amenity=fuel" }, icon, 5);
                cache.PoiCacheAddKey("Petrol_N50E10");
                Assert.True(cache.PoiCacheHasKey("Petrol_N50E10"));
            }

            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file, true)))
            {
                vecmap.OpenForRead(map);
                var theme = new RenderThemeEx(vecmap.GetAllStyles());
                theme.SetRenderTheme(vecmap.GetAllRenderThemes().Single(t => t.Name == map.Vecmapsettings.RenderTheme));
                // The area is north 51, south 49, east 11 and west 9 around the waypoint at zoom
                // 14. At zoom 4 further down, the same area returns nothing.
                var poi = vecmap.GetPoisInArea(51, 49, 11, 9, 14, null).Single();
                var style = theme.GetStyleRender(poi);

                // The resolved style carries the stored icon and a label key that reads the
                // waypoint's name.
                Assert.Equal(icon, style.Styles.Single(s => s.IsPoi).Image);
                Assert.Equal("Station", poi.GetLabelK(style.Styles.Single(s => s.IsLabel).K));
                Assert.Empty(vecmap.GetPoisInArea(51, 49, 11, 9, 4, null));
            }
        }

        [Fact]
        public void InstalledVectorMap_IsPatchedWithPackageInfo_AndOpensWithoutMapItem()
        {
            var file = Path.Combine(_folder, "installed.qmv");
            // A compiled map with max zoom 15 and no package info, created through a writable
            // connection.
            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file)))
                vecmap.CreateNewWithMarkex(new MapItem { Name = "Compiled", MaxZoomLevel = 15 }, true);

            // Writes the package entry's name, info and module id into the map item kept inside
            // the file.
            UpgradeQmv.PatchInfo(file, new QvFiles.File { Name = "Testland", Info = "Package map", ModuleID = "TESTLAND01" });

            using (var vecmap = new VectorMap(new SQLiteConnectionEx(file, true)))
            {
                // With null, the map item is read from the file itself, and Url is set to the
                // file's path.
                vecmap.OpenForRead(null);
                Assert.Equal(new[] { "Testland", "Package map", "TESTLAND01", file }, new[] { vecmap.Map.Name, vecmap.Map.Info, vecmap.Map.ModuleId, vecmap.Map.Url });
                Assert.Equal(15, vecmap.MaxLevel);
                // The map was created without tiles.
                Assert.False(vecmap.HasTiles);
            }
        }

        [Fact]
        public void RenderTheme_Rules_MatchElementTagsAndZoom()
        {
            // Style 1 is a named primary road. Style 2 is water, which no rule below matches.
            var theme = new RenderThemeEx(new[] { new StyleTags { Id = 1, Tags = "highway=primary\nname=B1" }, new StyleTags { Id = 2, Tags = "natural=water" } });
            theme.SetRenderTheme(new RenderTheme
            {
                Name = "t.xml",
                Xml = "<rendertheme xmlns='http://mapsforge.org/renderTheme' map-background='#f8f8f8'>" +
                      "<rule e='way' k='highway' v='motorway|primary' zoom-min='8'><line stroke='#ff0000' stroke-width='1.5'/>" +
                      "<rule e='way' k='*' v='*' zoom-min='14'><pathText k='name' font-size='10'/></rule></rule>" +
                      "<rule e='node' k='highway' v='*'><symbol src='file:/x.png'/></rule></rendertheme>",
            });

            var road = theme.GetStyleRender(new Line { StyleId = 1 });
            var line = road.Styles.Single(s => s.IsLine);
            // The styles come in rule order, each with its rule's zoom-min: 8 for the line, 14 for
            // the nested path text.
            Assert.Equal(new[] { 8f, 14f }, road.Styles.Select(s => s.MinZoom));
            // #ff0000 turns into ARGB 0xFFFF0000 with an opaque alpha added, and the background
            // #f8f8f8 likewise into 0xFFF8F8F8.
            Assert.Equal(unchecked((int)0xFFFF0000), line.Color);
            // The stroke width is held as Size times Factor, so only their product is checked.
            Assert.Equal(1.5f, line.Size * line.Factor, 3);
            Assert.Equal("name", road.Styles.Single(s => s.IsLineText).K);
            Assert.Equal(unchecked((int)0xFFF8F8F8), theme.BackColor);
            // No rule matches water, so its render is marked Unknown.
            Assert.True(theme.GetStyleRender(new Line { StyleId = 2 }).Unknown);
            // The node rule adds nothing to a line's render.
            Assert.False(road.HasNodeStyles);
        }

        [Fact]
        public void PackageFileList_Parses_AndListsUpdateCategoryFirst()
        {
            // DeserialiseXmlString hands any failure back through ex instead of throwing, so null
            // means the sample list parsed.
            var list = QvFiles.GetTestXml().DeserialiseXmlString<QvFiles.FileList>(out var ex);
            Assert.Null(ex);
            // Marking the second file as an update must put an UPDATE category at index 1 of the
            // categories.
            list.Files[1].VersionInfo = PackageManager.eNewPackageStatus.UPDATE;

            var categories = list.GetCategories();

            Assert.Equal(new[] { "Map1", "Map2" }, list.Files.Select(f => f.Name));
            Assert.Equal("UPDATE", categories[1]);
            Assert.Contains("OSM", categories);
        }

        [Fact]
        public async Task Package_UnpacksFlat_AndStopsWhenCancelled()
        {
            var qmp = Path.Combine(_folder, "pack.qmp");
            using (var zip = ZipFile.Open(qmp, ZipArchiveMode.Create))
            {
                // A directory entry plus two files, each file holding its own entry name as text.
                zip.CreateEntry("maps/");
                foreach (var name in new[] { "maps/a.qmv", "pack.xml" })
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write(name);
            }
            var dest = Directory.CreateDirectory(Path.Combine(_folder, "out")).FullName;

            // The callback returns true to go on. The folder inside the archive is flattened, so
            // maps/a.qmv lands as a.qmv, and the two files are counted without the directory
            // entry.
            Assert.True(await PackageManager.UnpackAll(qmp, dest, (s, p, i) => true));
            Assert.Equal("maps/a.qmv", File.ReadAllText(Path.Combine(dest, "a.qmv")));
            Assert.Equal(2, PackageManager.FilesUnpacked.Count);

            // The callback returns false while a .qmv entry is busy. UnpackAll then throws an
            // Exception whose message is "cancelled", rather than returning false.
            var cancelled = await Assert.ThrowsAsync<Exception>(() => PackageManager.UnpackAll(qmp, dest, (s, p, i) => p != eReportStatus.Busy || !s.Contains("qmv")));
            Assert.Equal("cancelled", cancelled.Message);
        }
    }
}
