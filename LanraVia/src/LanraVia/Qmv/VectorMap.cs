using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Pois;
using SQLite;

namespace LanraVia.Qmv
{
    /// <summary>
    /// A vector map (.qmv): an SQLite file of styles (tag sets), POIs, lines, raster tiles and
    /// render themes. Also serves as the cache file of online POI layers.
    /// </summary>
    public class VectorMap : IDisposable
    {
        #region Schema
        // All tables of a vector map. Zoom is the lowest zoom level at which an item is drawn;
        // Label holds the label tags (name, ref, ...), Info the other tags, both as "k=v" lines.
        // Lines.Points holds the points as little-endian float32 pairs (lat, lon); Lines.Rings
        // holds int32 ring start indices of polygons (0 ... point count), NULL for plain lines.
        // Raster tiles are drawn when their style's tags hold "projection=EPSG:3857".
        public const string TableMapInfo = "CREATE TABLE IF NOT EXISTS MapInfo (Id INTEGER PRIMARY KEY, Xml TEXT)";
        public const string TableStyles = "CREATE TABLE IF NOT EXISTS Styles (Id INTEGER PRIMARY KEY, Tags TEXT)";
        public const string TablePois = "CREATE TABLE IF NOT EXISTS Pois (Id INTEGER PRIMARY KEY, StyleId INTEGER, Zoom INTEGER, Lat REAL, Lon REAL, Label TEXT, Info TEXT)";
        public const string TableLines = "CREATE TABLE IF NOT EXISTS Lines (Id INTEGER PRIMARY KEY, StyleId INTEGER, Zoom INTEGER, North REAL, South REAL, East REAL, West REAL, Label TEXT, Info TEXT, Points BLOB, Rings BLOB)";
        public const string TableTiles = "CREATE TABLE IF NOT EXISTS Tiles (Id INTEGER PRIMARY KEY, StyleId INTEGER, Level INTEGER, \"Top\" REAL, \"Left\" REAL, \"Bottom\" REAL, \"Right\" REAL, Bitmap BLOB)";
        public const string TableRenderThemes = "CREATE TABLE IF NOT EXISTS RenderThemes (Name TEXT PRIMARY KEY, Xml TEXT, Icons BLOB)";
        public const string TablePoiCacheKeys = "CREATE TABLE IF NOT EXISTS PoiCacheKeys (Key TEXT PRIMARY KEY)";
        static readonly string[] Indexes =
        {
            "CREATE INDEX IF NOT EXISTS PoisLatLon ON Pois (Lat, Lon)",
            "CREATE INDEX IF NOT EXISTS LinesArea ON Lines (South, North, West, East)",
            "CREATE INDEX IF NOT EXISTS TilesLevel ON Tiles (Level)",
        };
        #endregion

        private class NameRow { public string Name { get; set; } }
        private class XmlRow { public string Xml { get; set; } }
        private class LevelRow { public int Level { get; set; } }

        public VectorMap(SQLiteConnectionEx connection)
        {
            Connection = connection;
        }

        public SQLiteConnectionEx Connection { get; private set; }

        public MapItem Map { get; private set; }

        public bool HasTiles { get; private set; }

        /// <summary>
        /// Highest zoom level of the raster tiles, else the map's highest zoom level.
        /// </summary>
        public int MaxLevel { get; private set; }

        /// <summary>
        /// POI zoom level of the last render, set by the map layer.
        /// </summary>
        public int OptimalZoomPois { get; set; }

        /// <summary>
        /// POIs drawn by the last render.
        /// </summary>
        public ConcurrentList<Poi> VisiblePois { get; set; } = new ConcurrentList<Poi>();

        RenderThemeEx _renderThemeForPois;
        /// <summary>
        /// The map's styles with its chosen render theme (else its first one), for POI icons.
        /// </summary>
        public RenderThemeEx RenderThemeForPois
        {
            get
            {
                if (_renderThemeForPois == null)
                {
                    var rt = new RenderThemeEx(GetAllStyles());
                    rt.SetRenderTheme(GetRenderTheme(Map?.Vecmapsettings?.RenderTheme, true));
                    _renderThemeForPois = rt;
                }
                return _renderThemeForPois;
            }
        }

        private bool TableExists(string name)
        {
            return Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", name) > 0;
        }

        #region Open / create

        /// <summary>
        /// Opens the map for drawing. Without a map item, the one stored in the file is used (its
        /// Url set to the file).
        /// </summary>
        public void OpenForRead(MapItem map, ReportProgressDelegate reportprogress = null)
        {
            if (map == null)
            {
                map = ReadMapInfo(Connection) ?? new MapItem { Name = Path.GetFileNameWithoutExtension(Connection.DatabasePath) };
                if (string.IsNullOrEmpty(map.Url))
                    map.Url = Connection.DatabasePath;
            }
            Map = map;
            _renderThemeForPois = null;

            HasTiles = TableExists("Tiles") && Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Tiles") > 0;
            MaxLevel = HasTiles ? Connection.QueryVec<LevelRow>("SELECT MAX(Level) AS Level FROM Tiles").First().Level : map.MaxZoomLevel;
            reportprogress?.Invoke(map.Name, eReportStatus.Done);
        }

        /// <summary>
        /// With create, makes the tables of a new map and stores the map item in it; else only
        /// opens the existing file for that map.
        /// </summary>
        public void CreateNewWithMarkex(MapItem map, bool create)
        {
            if (create)
            {
                foreach (var sql in new[] { TableMapInfo, TableStyles, TablePois, TableLines, TableTiles, TableRenderThemes })
                    Connection.Execute(sql);
                WriteMapInfo(Connection, map);
            }
            OpenForRead(map);
        }

        /// <summary>
        /// Creates the indexes of a new map; with compact, also shrinks the file.
        /// </summary>
        public void FinalizeNewMapWithMarkex(ReportProgressDelegate reportprogress, bool compact)
        {
            foreach (var sql in Indexes)
                Connection.Execute(sql);
            if (compact)
                Connection.Execute("VACUUM");
            reportprogress?.Invoke("", eReportStatus.Done);
        }

        /// <summary>
        /// Keeps SQLite's temporary tables and indexes in memory.
        /// </summary>
        public void UseMemoryTempstore()
        {
            Connection.Execute("PRAGMA temp_store = MEMORY");
        }

        internal static MapItem ReadMapInfo(SQLiteConnection connection)
        {
            if (connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='MapInfo'") == 0)
                return null;
            var xml = connection.Query<XmlRow>("SELECT Xml FROM MapInfo WHERE Id=1").FirstOrDefault()?.Xml;
            if (string.IsNullOrEmpty(xml))
                return null;
            using (var reader = new StringReader(xml))
                return (MapItem)new XmlSerializer(typeof(MapItem)).Deserialize(reader);
        }

        internal static void WriteMapInfo(SQLiteConnection connection, MapItem map)
        {
            connection.Execute(TableMapInfo);
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(MapItem)).Serialize(writer, map);
                connection.Execute("INSERT OR REPLACE INTO MapInfo (Id, Xml) VALUES (1, ?)", writer.ToString());
            }
        }

        public void Dispose()
        {
            Connection?.Dispose();
            Connection = null;
        }

        #endregion

        #region Styles and render themes

        public IEnumerable<StyleTags> GetAllStyles()
        {
            if (!TableExists("Styles"))
                return new List<StyleTags>();
            return Connection.QueryVec<StyleTags>("SELECT Id, Tags FROM Styles");
        }

        /// <summary>
        /// The web link of an item (its website or url tag); empty when it has none.
        /// </summary>
        public string GetUrlItem(IVectorMapItem item)
        {
            return QmvHelper.GetLabelK(item, "website") ?? QmvHelper.GetLabelK(item, "url") ?? string.Empty;
        }

        public StyleTags GetStyle(int id)
        {
            return Connection.QueryVec<StyleTags>("SELECT Id, Tags FROM Styles WHERE Id=?", id).FirstOrDefault();
        }

        private int GetOrCreateStyleId(string tags)
        {
            var st = Connection.QueryVec<StyleTags>("SELECT Id, Tags FROM Styles WHERE Tags=?", tags).FirstOrDefault();
            if (st != null)
                return st.Id;
            Connection.Execute("INSERT INTO Styles (Tags) VALUES (?)", tags);
            return (int)SQLite3.LastInsertRowid(Connection.Handle);
        }

        public List<RenderTheme> GetAllRenderThemes()
        {
            if (!TableExists("RenderThemes"))
                return new List<RenderTheme>();
            return Connection.QueryVec<RenderTheme>("SELECT Name, Xml, Icons FROM RenderThemes");
        }

        public List<string> GetAllRenderThemeNames()
        {
            if (!TableExists("RenderThemes"))
                return new List<string>();
            return Connection.QueryVec<NameRow>("SELECT Name FROM RenderThemes ORDER BY Name").Select(n => n.Name).ToList();
        }

        /// <summary>
        /// The theme of that name; when it is missing and firstifmissing is set, the first theme.
        /// </summary>
        public RenderTheme GetRenderTheme(string name, bool firstifmissing)
        {
            var all = GetAllRenderThemes();
            return all.FirstOrDefault(r => r.Name == name) ?? (firstifmissing ? all.FirstOrDefault() : null);
        }

        /// <summary>
        /// Writes the theme's XML next to the map file (if not there yet) and returns that path.
        /// </summary>
        public string GetFilenameForEditingRenderTheme(string name)
        {
            var theme = GetRenderTheme(name, false);
            if (theme == null)
                return null;
            var file = Path.Combine(Path.GetDirectoryName(Connection.DatabasePath), Path.GetFileName(theme.Name));
            if (!File.Exists(file))
                File.WriteAllText(file, theme.Xml);
            return file;
        }

        /// <summary>
        /// Style ids of the POIs of a category, by the category's tag keys of the POI source (a
        /// style belongs when its tags contain one of the comma-separated keys). All gives every
        /// style, None and categories without keys none. Styles of excludegroup are left out.
        /// </summary>
        public HashSet<int> GetStylePoiFilter(PoiGroup category, IPoiSource poisource, PoiGroup excludegroup)
        {
            var styles = GetAllStyles().ToList();
            var keys = poisource?.PoiGroupKeys;
            bool matches(StyleTags st, PoiGroup group)
            {
                if (keys == null || !keys.TryGetValue(group, out var k) || string.IsNullOrEmpty(k))
                    return false;
                return k.Split(',').Any(key => key.Length > 0 && (st.Tags ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            var result = new HashSet<int>();
            foreach (var st in styles)
            {
                if ((category == PoiGroup.All || matches(st, category)) && !matches(st, excludegroup))
                    result.Add(st.Id);
            }
            return result;
        }

        #endregion

        #region Queries

        private static string StyleCondition(HashSet<int> styles, List<object> args)
        {
            if (styles == null)
                return "";
            args.AddRange(styles.Cast<object>());
            return " AND StyleId IN (" + string.Join(",", styles.Select(_ => "?")) + ")";
        }

        public List<Poi> GetPoisInArea(double north, double south, double east, double west, float zoom, HashSet<int> styles)
        {
            if (styles != null && styles.Count == 0)
                return new List<Poi>();
            var args = new List<object> { south, north, west, east, zoom };
            var sql = "SELECT * FROM Pois WHERE Lat BETWEEN ? AND ? AND Lon BETWEEN ? AND ? AND Zoom <= ?" + StyleCondition(styles, args);
            return Connection.QueryVec<Poi>(sql, args.ToArray());
        }

        private int CountPois(double north, double south, double east, double west, float zoom, HashSet<int> styles)
        {
            if (styles != null && styles.Count == 0)
                return 0;
            var args = new List<object> { south, north, west, east, zoom };
            var sql = "SELECT COUNT(*) FROM Pois WHERE Lat BETWEEN ? AND ? AND Lon BETWEEN ? AND ? AND Zoom <= ?" + StyleCondition(styles, args);
            return Connection.ExecuteScalar<int>(sql, args.ToArray());
        }

        /// <summary>
        /// Lines whose box meets the area; with withpoints their points too (else only ids and
        /// styles, for GetLineById); with orderbystyle sorted by style.
        /// </summary>
        public List<Line> GetLinesInArea(double north, double south, double east, double west, float zoom, bool withpoints, HashSet<int> styles, bool orderbystyle)
        {
            if (!TableExists("Lines") || (styles != null && styles.Count == 0))
                return new List<Line>();
            var args = new List<object> { south, north, west, east, zoom };
            var sql = (withpoints ? "SELECT * FROM Lines" : "SELECT Id, StyleId, Zoom FROM Lines") +
                " WHERE North >= ? AND South <= ? AND East >= ? AND West <= ? AND Zoom <= ?" + StyleCondition(styles, args) +
                (orderbystyle ? " ORDER BY StyleId" : "");
            var lines = Connection.QueryVec<Line>(sql, args.ToArray());
            if (withpoints)
                lines.ForEach(DecodePoints);
            return lines;
        }

        private int CountLines(double north, double south, double east, double west, float zoom)
        {
            if (!TableExists("Lines"))
                return 0;
            return Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Lines WHERE North >= ? AND South <= ? AND East >= ? AND West <= ? AND Zoom <= ?", south, north, west, east, zoom);
        }

        public Line GetLineById(long id)
        {
            var line = Connection.QueryVec<Line>("SELECT * FROM Lines WHERE Id=?", id).FirstOrDefault();
            if (line != null)
                DecodePoints(line);
            return line;
        }

        private static void DecodePoints(Line line)
        {
            var points = new ListLatLon();
            var b = line.Points ?? new byte[0];
            for (int i = 0; i + 8 <= b.Length; i += 8)
                points.Add(new LatLon(BitConverter.ToSingle(b, i), BitConverter.ToSingle(b, i + 4)));
            if (line.Rings != null)
            {
                points.OuterInnerIdx = new int[line.Rings.Length / 4];
                for (int i = 0; i < points.OuterInnerIdx.Length; i++)
                    points.OuterInnerIdx[i] = BitConverter.ToInt32(line.Rings, i * 4);
            }
            line.LatLons = points;
        }

        /// <summary>
        /// Raster tiles of a level that meet the area; with indexonly without their images.
        /// </summary>
        public List<Tile> GetTilesIntersectingArea(double north, double south, double east, double west, int level, bool indexonly)
        {
            if (!HasTiles)
                return new List<Tile>();
            var sql = (indexonly ? "SELECT Id, StyleId, Level, \"Top\", \"Left\", \"Bottom\", \"Right\" FROM Tiles" : "SELECT * FROM Tiles") +
                " WHERE Level=? AND \"Top\" >= ? AND \"Bottom\" <= ? AND \"Right\" >= ? AND \"Left\" <= ?";
            return Connection.QueryVec<Tile>(sql, level, south, north, west, east);
        }

        /// <summary>
        /// POIs within radius (degrees) of the point, closest first.
        /// </summary>
        public Task<List<Poi>> GetClosestPoisAsync(double lat, double lon, float zoom, double radius, HashSet<int> styles = null)
        {
            return Task.Run(() =>
                GetPoisInArea(lat + radius, lat - radius, lon + radius, lon - radius, zoom, styles)
                    .Select(p => new { p, d = Distance(lat, lon, p.Lat, p.Lon) })
                    .Where(x => x.d <= radius)
                    .OrderBy(x => x.d)
                    .Select(x => x.p)
                    .ToList());
        }

        /// <summary>
        /// The line passing closest to the point within radius (degrees), or null.
        /// </summary>
        public Task<IVectorMapItem> GetClosestLineAsync(double lat, double lon, float zoom, double radius, HashSet<int> styles)
        {
            return Task.Run(() =>
            {
                Line best = null;
                double bestd = radius;
                foreach (var line in GetLinesInArea(lat + radius, lat - radius, lon + radius, lon - radius, zoom, true, styles, false))
                {
                    var p = line.LatLons;
                    for (int i = 0; i + 1 < p.Count; i++)
                    {
                        var d = SegmentDistance(lat, lon, p[i], p[i + 1]);
                        if (d <= bestd)
                        {
                            bestd = d;
                            best = line;
                        }
                    }
                }
                return (IVectorMapItem)best;
            });
        }

        private static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            return Math.Sqrt((lat1 - lat2) * (lat1 - lat2) + (lon1 - lon2) * (lon1 - lon2));
        }

        private static double SegmentDistance(double lat, double lon, LatLon a, LatLon b)
        {
            double dx = b.Lon - a.Lon, dy = b.Lat - a.Lat;
            double len2 = dx * dx + dy * dy;
            double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((lon - a.Lon) * dx + (lat - a.Lat) * dy) / len2));
            return Distance(lat, lon, a.Lat + t * dy, a.Lon + t * dx);
        }

        /// <summary>
        /// The highest zoom, starting at level, at which the area holds at most maxcount POIs of
        /// the styles; 0 when even zoom 1 holds more.
        /// </summary>
        public float GetOptimalZoomPois(double north, double south, double east, double west, float level, HashSet<int> styles, int maxcount)
        {
            return OptimalZoom(level, z => CountPois(north, south, east, west, z, styles), maxcount);
        }

        /// <summary>
        /// As GetOptimalZoomPois, for the lines.
        /// </summary>
        public float GetOptimalZoomWays(double north, double south, double east, double west, float level, int maxcount)
        {
            return OptimalZoom(level, z => CountLines(north, south, east, west, z), maxcount);
        }

        private float OptimalZoom(float level, Func<float, int> count, int maxcount)
        {
            int z = Math.Max(1, (int)level);
            if (count(z) > maxcount)
            {
                while (z > 1 && count(z) > maxcount)
                    z--;
                return count(z) > maxcount ? 0 : z;
            }
            int top = Math.Max(z, Math.Max(MaxLevel, Map?.MaxZoomLevel ?? 0));
            while (z < top && count(z + 1) <= maxcount)
                z++;
            return z;
        }

        /// <summary>
        /// Text search: where "ways" searches line names, "pois_info" all POI tags, anything else
        /// POI names; only items within radius (degrees) of the point when radius is above 0.
        /// </summary>
        public Task<List<IVectorMapItem>> SearchAsync(string text, double lat, double lon, double radius, string where)
        {
            return Task.Run(() =>
            {
                var like = "%" + text + "%";
                bool namematches(IVectorMapItem i) => (QmvHelper.GetLabelK(i, "name") ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                List<IVectorMapItem> list;
                if (where == "ways")
                {
                    var lines = TableExists("Lines") ? Connection.QueryVec<Line>("SELECT * FROM Lines WHERE Label LIKE ?", like) : new List<Line>();
                    lines.ForEach(DecodePoints);
                    list = lines.Where(namematches).Cast<IVectorMapItem>().ToList();
                }
                else if (where == "pois_info")
                    list = Connection.QueryVec<Poi>("SELECT * FROM Pois WHERE Info LIKE ? OR Label LIKE ?", like, like).Cast<IVectorMapItem>().ToList();
                else
                    list = Connection.QueryVec<Poi>("SELECT * FROM Pois WHERE Label LIKE ?", like).Where(namematches).Cast<IVectorMapItem>().ToList();
                if (radius > 0)
                    list = list.Where(i => i is Poi p ? Distance(lat, lon, p.Lat, p.Lon) <= radius : ((Line)i).LatLons.Any(q => Distance(lat, lon, q.Lat, q.Lon) <= radius)).ToList();
                return list;
            });
        }

        #endregion

        #region POI cache of online POI layers

        public void PoiCacheCreateKeyTable()
        {
            Connection.Execute(TablePoiCacheKeys);
        }

        public void PoiCacheAddKey(string key)
        {
            Connection.Execute("INSERT OR IGNORE INTO PoiCacheKeys (Key) VALUES (?)", key);
        }

        public bool PoiCacheHasKey(string key)
        {
            return Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM PoiCacheKeys WHERE Key=?", key) > 0;
        }

        /// <summary>
        /// Forgets all cached POIs and loaded areas.
        /// </summary>
        public void ClearCache()
        {
            Connection.Execute("DELETE FROM Pois");
            if (TableExists("PoiCacheKeys"))
                Connection.Execute("DELETE FROM PoiCacheKeys");
        }

        /// <summary>
        /// Adds a style "symbol=icon" and a rule drawing it with image (PNG bytes), and its name from
        /// zoom 14 on, to the map's render theme (named as the map's chosen theme).
        /// </summary>
        public void PoiCacheCreateRulePoi(string icon, object image)
        {
            GetOrCreateStyleId("symbol=" + icon);

            var name = Map?.Vecmapsettings?.RenderTheme ?? "poicache.xml";
            var theme = GetRenderTheme(name, false) ?? new RenderTheme { Name = name, Xml = "<rendertheme version=\"4\"/>" };
            var root = XElement.Parse(theme.Xml);
            var src = "icon" + root.Elements("rule").Count() + ".png";
            root.Add(new XElement("rule", new XAttribute("e", "node"), new XAttribute("k", "symbol"), new XAttribute("v", icon),
                new XElement("symbol", new XAttribute("src", src)),
                new XElement("rule", new XAttribute("k", "*"), new XAttribute("v", "*"), new XAttribute("zoom-min", "14"),
                    new XElement("caption", new XAttribute("k", "name"), new XAttribute("dy", "14"), new XAttribute("font-size", "12"),
                        new XAttribute("fill", "#000000"), new XAttribute("stroke", "#ffffff")))));
            theme.Xml = root.ToString();

            if (image is byte[] bytes)
            {
                using (var mem = new MemoryStream())
                {
                    if (theme.Icons != null)
                        mem.Write(theme.Icons, 0, theme.Icons.Length);
                    using (var zip = new ZipArchive(mem, theme.Icons == null ? ZipArchiveMode.Create : ZipArchiveMode.Update, true))
                    using (var s = zip.CreateEntry(src).Open())
                        s.Write(bytes, 0, bytes.Length);
                    theme.Icons = mem.ToArray();
                }
            }
            Connection.Execute(TableRenderThemes);
            Connection.Execute("INSERT OR REPLACE INTO RenderThemes (Name, Xml, Icons) VALUES (?, ?, ?)", theme.Name, theme.Xml, theme.Icons);
            _renderThemeForPois = null;
        }

        /// <summary>
        /// Stores a waypoint as POI of style "symbol=" its symbol, drawn from zoom on. A symbol
        /// without a rule yet gets one with icon.
        /// </summary>
        public void AddWaypoint(Waypoint wp, object icon, int zoom)
        {
            var tags = "symbol=" + wp.Symbol;
            if (Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM Styles WHERE Tags=?", tags) == 0)
                PoiCacheCreateRulePoi(wp.Symbol, icon);
            var styleid = GetOrCreateStyleId(tags);

            var info = string.IsNullOrEmpty(wp.Info) ? "" : "description=" + wp.Info.Replace("\r", " ").Replace("\n", " ");
            Connection.Execute("INSERT INTO Pois (StyleId, Zoom, Lat, Lon, Label, Info) VALUES (?, ?, ?, ?, ?, ?)", styleid, zoom, wp.Lat, wp.Lon, "name=" + wp.Name, info);
        }

        #endregion
    }
}
