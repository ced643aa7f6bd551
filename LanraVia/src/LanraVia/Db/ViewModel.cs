using LanraVia.Db.Statistic;
using LanraVia.Geo;
using LanraVia.Localization;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Db
{
    /// <summary>
    /// One open database file: its tables (categories) with waypoints, routes, tracks, maps,
    /// projects and drawings, or the tiles of a map cache.
    /// </summary>
    public class ViewModel : IDisposable
    {
        readonly SQLiteConnectionEx _conn;
        Track _onlineTrack;
        bool _newOnlineTrackNeeded;

        /// <param name="datatype">Database for a database of marks, MapTile for a tile cache, Poi for a POI file (read only)</param>
        public ViewModel(SQLiteConnectionEx conn, string path, string name, EnumsConsts.eDatatypes datatype)
        {
            _conn = conn;
            Path = path;
            Name = name;
            Datatype = datatype;
            if (!conn.IsReadOnly) CreateTables();
        }

        public string Path { get; }
        public string Name { get; }
        public EnumsConsts.eDatatypes Datatype { get; }
        public bool IsReadOnly => _conn.IsReadOnly;

        public SQLiteConnectionEx GetConenction() => _conn;

        public void Dispose()
        {
            _conn.Dispose();
        }

        void CreateTables()
        {
            if (Datatype == EnumsConsts.eDatatypes.MapTile)
            {
                _conn.CreateTable<MapTile>();
                return;
            }
            if (Datatype == EnumsConsts.eDatatypes.Poi) return;
            _conn.CreateTable<Categorie>();
            _conn.CreateTable<Waypoint>();
            _conn.CreateTable<Track>();
            _conn.CreateTable<Trackpoint>();
            _conn.CreateTable<Route>();
            _conn.CreateTable<RouteWaypoint>();
            _conn.CreateTable<MapItem>();
            _conn.CreateTable<Project>();
            _conn.CreateTable<ProjectItem>();
            _conn.CreateTable<DrawingEntity>();
        }

        #region categories

        /// <summary>
        /// Gives the database one table for each datatype that has none yet.
        /// </summary>
        public void CreateStandardTables(IEnumerable<EnumsConsts.eDatatypes> datatypes)
        {
            foreach (var datatype in datatypes)
                if (Categories(datatype).Count == 0)
                    SaveMark(new Categorie { Name = DbHelper.DatatypesToString(datatype), Datatype = datatype });
        }

        public Categorie GetCategorie(int id) => _conn.Find<Categorie>(id);

        /// <summary>
        /// The tables of a datatype, without their record counts (for lookups that need none).
        /// </summary>
        List<Categorie> Categories(EnumsConsts.eDatatypes datatype) =>
            _conn.Table<Categorie>().Where(c => c.Datatype == datatype && !c.Deleted).OrderBy(c => c.Id).ToList();

        /// <summary>
        /// The tables of a datatype with their record counts, as the table list shows them.
        /// </summary>
        public List<Categorie> GetCategories(EnumsConsts.eDatatypes datatype)
        {
            var cats = Categories(datatype);
            var type = TableType(datatype);
            if (type != null)
            {
                var map = _conn.GetMapping(type);
                var query = HelperSql.InjectDeletedCondition($"SELECT COUNT(*) FROM [{map.TableName}] WHERE IdCat=?", false, map.TableName);
                foreach (var cat in cats)
                    cat.CountRecords = _conn.ExecuteScalar<int>(query, cat.Id);
            }
            return cats;
        }

        public int GetOrCreateCategorieId(string name, EnumsConsts.eDatatypes datatype)
        {
            var cat = Categories(datatype).FirstOrDefault(c => c.Name == name);
            if (cat != null) return cat.Id;
            return SaveMark(new Categorie { Name = name, Datatype = datatype });
        }

        /// <summary>
        /// Table new marks of this datatype go to: the first one, created when there is none.
        /// </summary>
        public int NewItemCategorieId(EnumsConsts.eDatatypes datatype)
        {
            var cat = Categories(datatype).FirstOrDefault();
            if (cat != null) return cat.Id;
            return SaveMark(new Categorie { Name = DbHelper.DatatypesToString(datatype), Datatype = datatype });
        }

        public int ActiveRoutesCategorieId => NewItemCategorieId(EnumsConsts.eDatatypes.Route);

        public void SetDefaultCategorieIfNull(IMark mark)
        {
            if (mark.IdCat == 0) mark.IdCat = NewItemCategorieId(DbHelper.Datatype(mark));
        }

        public List<string> GetCategoriesNames(EnumsConsts.eDatatypes datatype) => Categories(datatype).Select(c => c.Name.ToLower()).ToList();

        /// <summary>
        /// Inserts or updates a table; returns its id.
        /// </summary>
        public int SaveCategorie(Categorie cat) => SaveMark(cat);

        /// <summary>
        /// Removes a table with its records.
        /// </summary>
        public void DeleteCategorie(int id)
        {
            var cat = GetCategorie(id);
            if (cat == null) return;
            _conn.RunInTransaction(() =>
            {
                foreach (var mark in GetCategorieRecords(cat.Datatype, id))
                    DeleteItem(mark);
                _conn.Delete<Categorie>(id);
            });
        }

        /// <summary>
        /// The records of one table; orderby is an SQL ORDER BY clause.
        /// </summary>
        public List<IMark> GetCategorieRecords(EnumsConsts.eDatatypes datatype, int idcat, string orderby = null)
        {
            var type = TableType(datatype);
            if (type == null) return new List<IMark>();
            var map = _conn.GetMapping(type);
            var query = HelperSql.InjectDeletedCondition($"SELECT * FROM [{map.TableName}] WHERE IdCat=?", false, map.TableName);
            return _conn.Query(map, query + " " + orderby, idcat).Cast<IMark>().ToList();
        }

        /// <summary>
        /// The records of one table marked Visible (not deleted): what the map shows. Empty when
        /// the database has no such table.
        /// </summary>
        List<T> VisibleRecords<T>() where T : new()
        {
            var map = _conn.GetMapping(typeof(T));
            if (_conn.GetTableInfo(map.TableName).Count == 0) return new List<T>();
            var query = HelperSql.InjectDeletedCondition($"SELECT * FROM [{map.TableName}] WHERE Visible=?", false, map.TableName);
            return _conn.Query<T>(query, true);
        }

        /// <summary>All maps of the database (not deleted); empty when it has no map table.</summary>
        public List<MapItem> GetMaps()
        {
            var map = _conn.GetMapping(typeof(MapItem));
            if (_conn.GetTableInfo(map.TableName).Count == 0) return new List<MapItem>();
            return _conn.Query<MapItem>(HelperSql.InjectDeletedCondition($"SELECT * FROM [{map.TableName}]", false, map.TableName));
        }

        /// <summary>
        /// All waypoints of the database (not deleted): in the shared-locations database, the
        /// positions others share.
        /// </summary>
        public List<Waypoint> SharedWaypoints()
        {
            var map = _conn.GetMapping(typeof(Waypoint));
            if (_conn.GetTableInfo(map.TableName).Count == 0) return new List<Waypoint>();
            return _conn.Query<Waypoint>(HelperSql.InjectDeletedCondition($"SELECT * FROM [{map.TableName}]", false, map.TableName));
        }

        public int SaveWaypoint(Waypoint wp) => SaveMark(wp);

        public List<MapItem> VisibleMaps() => VisibleRecords<MapItem>();
        public List<Track> VisibleTracks() => VisibleRecords<Track>();
        public List<Route> VisibleRoutes() => VisibleRecords<Route>();
        public List<Waypoint> VisibleWaypoints() => VisibleRecords<Waypoint>();

        // The database holds a datatype when it has a table of it.
        public bool HasWps => Categories(EnumsConsts.eDatatypes.Waypoint).Count > 0;
        public bool HasRoutes => Categories(EnumsConsts.eDatatypes.Route).Count > 0;
        public bool HasTracks => Categories(EnumsConsts.eDatatypes.Track).Count > 0;
        public bool HasMaps => Categories(EnumsConsts.eDatatypes.Map).Count > 0;

        #endregion

        #region marks

        static Type TableType(EnumsConsts.eDatatypes datatype)
        {
            switch (datatype)
            {
                case EnumsConsts.eDatatypes.Waypoint:
                case EnumsConsts.eDatatypes.Poi: return typeof(Waypoint);
                case EnumsConsts.eDatatypes.Route: return typeof(Route);
                case EnumsConsts.eDatatypes.Track: return typeof(Track);
                case EnumsConsts.eDatatypes.RouteWP: return typeof(RouteWaypoint);
                case EnumsConsts.eDatatypes.Trackpoint: return typeof(Trackpoint);
                case EnumsConsts.eDatatypes.Map: return typeof(MapItem);
                case EnumsConsts.eDatatypes.Categorie: return typeof(Categorie);
                case EnumsConsts.eDatatypes.Project: return typeof(Project);
                case EnumsConsts.eDatatypes.ProjectItem: return typeof(ProjectItem);
                case EnumsConsts.eDatatypes.DrawingEntity: return typeof(DrawingEntity);
            }
            return null;
        }

        // a PoiMark is kept in the waypoint table
        static Type TableType(object record) => record is Waypoint ? typeof(Waypoint) : record.GetType();

        /// <summary>
        /// The record of this datatype with this id; null when there is none.
        /// </summary>
        public IMark GetMark(int id, EnumsConsts.eDatatypes datatype)
        {
            var type = TableType(datatype);
            if (type == null) return null;
            return _conn.Find(id, _conn.GetMapping(type)) as IMark;
        }

        public Route GetRoute(int id) => _conn.Find<Route>(id);

        public Track GetTrack(int id) => _conn.Find<Track>(id);

        /// <summary>
        /// The first record of this datatype with this name (not deleted); null when there is none.
        /// </summary>
        public IMark FindFirstMark(string name, EnumsConsts.eDatatypes datatype)
        {
            var type = TableType(datatype);
            if (type == null) return null;
            var map = _conn.GetMapping(type);
            var query = HelperSql.InjectDeletedCondition($"SELECT * FROM [{map.TableName}] WHERE Name=? LIMIT 1", false, map.TableName);
            return _conn.Query(map, query, name).FirstOrDefault() as IMark;
        }

        /// <summary>
        /// Inserts a new mark (Id 0, or an id this database does not hold) or updates it; stamps
        /// Created and Modified. Returns the Id.
        /// </summary>
        public int SaveMark(IMark mark)
        {
            var now = DateTime.Now;
            if (mark.Created == default(DateTime)) mark.Created = now;
            mark.Modified = now;
            var type = TableType(mark);
            if (mark.Id == 0 || _conn.Update(mark, type) == 0)
                _conn.Insert(mark, type);
            return mark.Id;
        }

        /// <summary>
        /// Saves one point record (route point, track point, project item, drawing entity): insert
        /// when it has no id yet, else update.
        /// </summary>
        public void SavePoint(object point)
        {
            var type = TableType(point);
            var map = _conn.GetMapping(type);
            if (Convert.ToInt64(map.PK.GetValue(point)) == 0 || _conn.Update(point, type) == 0)
                _conn.Insert(point, type);
        }

        /// <summary>
        /// Inserts all points in one transaction.
        /// </summary>
        public void SavePointsAdd<T>(List<T> points)
        {
            if (points == null || points.Count == 0) return;
            _conn.InsertAll(points, typeof(T));
        }

        /// <summary>
        /// Removes a route with its points.
        /// </summary>
        public void DeleteRoute(int id)
        {
            _conn.RunInTransaction(() =>
            {
                DeleteRouteWaypoints(id, DeleteMode.Delete);
                _conn.Delete<Route>(id);
            });
        }

        /// <summary>
        /// Removes a record; a route, track or project goes with its points or items.
        /// </summary>
        public void DeleteItem(IMark mark)
        {
            _conn.RunInTransaction(() =>
            {
                if (mark is Route) DeleteRouteWaypoints(mark.Id, DeleteMode.Delete);
                else if (mark is Track) DeleteTrackpoints(mark.Id, DeleteMode.Delete);
                else if (mark is Project) DeleteProjectItems(mark.Id, DeleteMode.Delete);
                _conn.Delete(mark.Id, _conn.GetMapping(TableType(mark)));
            });
        }

        /// <summary>
        /// Saves a map record, in the default map table when it has none.
        /// </summary>
        public int SaveMap(MapItem map)
        {
            SetDefaultCategorieIfNull(map);
            return SaveMark(map);
        }

        public void SetAllMarksVisible(bool visible)
        {
            foreach (var table in new[] { "Waypoint", "Route", "Track" })
                _conn.Execute($"UPDATE [{table}] SET Visible=?", visible);
        }

        public void SetAllMapsVisible(bool visible) => _conn.Execute("UPDATE [MapItem] SET Visible=?", visible);

        public void DeleteRouteWaypoints(int idroute, DeleteMode mode) => DeleteChildren("RouteWaypoint", idroute, mode);

        public void DeleteTrackpoint(int id) => _conn.Delete<Trackpoint>(id);

        public void DeleteTrackpoints(int idtrack, DeleteMode mode) => DeleteChildren("Trackpoint", idtrack, mode);

        public void DeleteProjectItems(int idproject, DeleteMode mode) => DeleteChildren("ProjectItem", idproject, mode);

        void DeleteChildren(string table, int idparent, DeleteMode mode)
        {
            if (mode == DeleteMode.Delete)
                _conn.Execute($"DELETE FROM [{table}] WHERE IdParent=?", idparent);
            else
                _conn.Execute($"UPDATE [{table}] SET Deleted=1 WHERE IdParent=?", idparent);
        }

        #endregion

        #region points

        /// <summary>
        /// The points of a route, by Pos unless an ORDER BY is given; where is an extra SQL
        /// condition.
        /// </summary>
        public List<RouteWaypoint> GetRouteWaypoints(IMark route, string orderby = null, string where = null)
        {
            return _conn.Query<RouteWaypoint>(PointsQuery("*", "RouteWaypoint", orderby, where), route.Id);
        }

        public List<Trackpoint> GetTrackPoints(IMark track, string orderby = null, string where = null)
        {
            return _conn.Query<Trackpoint>(PointsQuery(Trackpoint.SqlSelectAll, "Trackpoint", orderby, where), track.Id);
        }

        static string PointsQuery(string columns, string table, string orderby, string where)
        {
            var condition = HelperSql.CombineWhere("IdParent=?", where);
            var query = $"SELECT {columns} FROM {table} WHERE {condition} {(string.IsNullOrEmpty(orderby) ? "ORDER BY Pos" : orderby)}";
            return HelperSql.InjectDeletedCondition(query, false, table);
        }

        /// <summary>
        /// The points of a track split into its segments (a point with Fp starts one), or all in
        /// one segment.
        /// </summary>
        public Segments GetSegments(IMark track, bool splitsegments = true)
        {
            var points = GetTrackPoints(track);
            if (splitsegments) return new Segments(points);
            var segment = new Segment();
            segment.AddRange(points);
            return new Segments { segment };
        }

        public List<ProjectItem> GetProjectItems(Project project)
        {
            var query = HelperSql.InjectDeletedCondition("SELECT * FROM ProjectItem WHERE IdParent=? ORDER BY Pos", false, "ProjectItem");
            return _conn.Query<ProjectItem>(query, project.Id);
        }

        /// <summary>
        /// Stores a new point at the end of a track. With calctotals the running distance and time
        /// are carried on from the last point (read from the database when not given) and the
        /// track's length, duration and count follow.
        /// </summary>
        public Trackpoint AddTrackPoint(Track track, Coordinate coo, bool fp, bool calctotals, Trackpoint lastpoint = null)
        {
            if (lastpoint == null)
            {
                var query = "SELECT " + Trackpoint.SqlSelectAll + " FROM Trackpoint WHERE IdParent=? ORDER BY Pos DESC LIMIT 1";
                lastpoint = _conn.Query<Trackpoint>(query, track.Id).FirstOrDefault();
            }
            var trp = new Trackpoint { Coordinate = coo, Fp = fp, IdParent = track.Id, Pos = lastpoint == null ? 0 : lastpoint.Pos + 1 };
            if (calctotals && lastpoint != null)
            {
                trp.TotalMeters = lastpoint.TotalMeters + (fp ? 0 : Calculations.CalcDistanceMeter(lastpoint.Coordinate, coo));
                trp.TotalSeconds = lastpoint.TotalSeconds + (fp ? 0 : Math.Max(0, (trp.Datetime - lastpoint.Datetime).TotalSeconds));
            }
            _conn.Insert(trp);
            if (calctotals)
            {
                if (trp.Pos == 0) track.StartTime = trp.Datetime;
                track.CountPoints = trp.Pos + 1;
                track.LengthMeters = trp.TotalMeters;
                track.DurationSeconds = trp.TotalSeconds;
                SaveMark(track);
            }
            return trp;
        }

        #endregion

        /// <summary>
        /// Drops the stored summary, so the next GetSummary computes it again.
        /// </summary>
        public void NeedRecalcSummary(IMark mark)
        {
            mark.Summary = null;
            if (!IsReadOnly && mark.Id != 0) SaveMark(mark);
        }

        /// <summary>
        /// The summary line of a mark. A track without one gets it from its statistics, and it is
        /// stored with the track.
        /// </summary>
        public string GetSummary(IMark mark)
        {
            if (!string.IsNullOrEmpty(mark.Summary)) return mark.Summary;
            if (mark is Track track)
            {
                var segments = GetSegments(track);
                StatsManager.UpdateTrackStatistic(track, segments);
                track.Summary = new StatsManager(segments).Summary;
                if (!IsReadOnly && track.Id != 0) SaveMark(track);
                return track.Summary;
            }
            if (mark is Route route)
            {
                return string.Format(AppResources.TextRouteSummary, Units.ToStringDist(route.LengthMeters),
                    Units.ToStringDuration(TimeSpan.FromSeconds(route.DurationSeconds)), GetRouteWaypoints(route).Count);
            }
            return mark.Summary;
        }

        #region GPS tracklog

        /// <summary>
        /// True when the tracklog needs a new track: there is none yet, or (eachday) the last one
        /// is from an earlier day. GetOnlineTrack then starts it.
        /// </summary>
        public bool NeedNewOnlineTrack(bool eachday)
        {
            var last = _onlineTrack ?? LastTrack();
            _newOnlineTrackNeeded = last == null || (eachday && last.Datetime.Date != DateTime.Now.Date);
            return _newOnlineTrackNeeded;
        }

        /// <summary>
        /// The track the GPS positions go to: the newest track, or a new one named by the date and
        /// carrying the share id as source.
        /// </summary>
        public Track GetOnlineTrack(string shareid, bool create)
        {
            if (_onlineTrack == null && !_newOnlineTrackNeeded) _onlineTrack = LastTrack();
            if ((_onlineTrack == null || _newOnlineTrackNeeded) && create)
            {
                var now = DateTime.Now;
                _onlineTrack = new Track { Name = now.ToString("yyyy-MM-dd HH:mm"), Datetime = now, StartTime = now, Source = shareid, Visible = true };
                _onlineTrack.IdCat = NewItemCategorieId(EnumsConsts.eDatatypes.Track);
                SaveMark(_onlineTrack);
                _newOnlineTrackNeeded = false;
            }
            return _onlineTrack;
        }

        /// <summary>
        /// The track the GPS positions go to, as a mark of this database; null when there is none.
        /// </summary>
        public TrackEx OnlineTrackEx
        {
            get
            {
                var track = GetOnlineTrack(null, false);
                return track == null ? null : new TrackEx(track, this);
            }
        }

        Track LastTrack()
        {
            return _conn.Query<Track>("SELECT * FROM Track WHERE (Deleted=0 OR Deleted IS NULL) ORDER BY Id DESC LIMIT 1").FirstOrDefault();
        }

        /// <summary>
        /// The track of this name in the first track table, created with these colours when
        /// missing.
        /// </summary>
        public Track GetOrCreateTrack(string name, bool visible, int color1, int color2)
        {
            var track = FindFirstMark(name, EnumsConsts.eDatatypes.Track) as Track;
            if (track == null)
            {
                var now = DateTime.Now;
                track = new Track { Name = name, Visible = visible, Color1 = color1, Color2 = color2, Datetime = now, StartTime = now };
                track.IdCat = NewItemCategorieId(EnumsConsts.eDatatypes.Track);
                SaveMark(track);
            }
            return track;
        }

        #endregion

        #region map tiles

        public MapTile GetMapTile(int level, int col, int row)
        {
            return _conn.Table<MapTile>().Where(t => t.Level == level && t.Col == col && t.Row == row).FirstOrDefault();
        }

        public void SaveMapTile(int level, int col, int row, byte[] tile)
        {
            _conn.InsertOrReplace(new MapTile { Level = level, Col = col, Row = row, Tile = tile });
        }

        public void DeleteAllTiles()
        {
            _conn.DeleteAll<MapTile>();
        }

        public int CountTiles => _conn.Table<MapTile>().Count();

        #endregion
    }
}
