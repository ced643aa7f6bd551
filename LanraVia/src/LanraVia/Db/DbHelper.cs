using LanraVia.Localization;
using SQLite;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace LanraVia.Db
{
    /// <summary>
    /// Static helpers of the database code: wrappers for records, type names, XML columns and the
    /// tile caches of the maps.
    /// </summary>
    public static class DbHelper
    {
        static readonly Dictionary<string, ViewModel> _mapCaches = new Dictionary<string, ViewModel>();

        /// <summary>
        /// Wraps a record in its IMarkEx. Points get their parent route, track or drawing when one
        /// is given; an unknown record gives null.
        /// </summary>
        public static IMarkEx NewMarkEx(IMark mark, ViewModel viewmodel = null, IDbOperations dboperations = null, IMarkEx parent = null)
        {
            switch (mark)
            {
                case PoiMark poi: return new PoiMarkEx(poi, viewmodel);
                case Waypoint wp: return new WaypointEx(wp, viewmodel);
                case Route route: return new RouteEx(route, viewmodel);
                case Track track: return new TrackEx(track, viewmodel);
                case RouteWaypoint rwp:
                    return parent is RouteEx parentroute ? new RouteWaypointEx(rwp, parentroute) : new RouteWaypointEx(rwp, viewmodel);
                case Trackpoint trp: return new TrackpointEx(trp, parent as TrackEx);
                case MapItem map: return new MapEx(map, viewmodel);
                case Project project: return new ProjectEx(project, viewmodel, dboperations);
                case ProjectItem projectitem: return new ProjectItemEx(projectitem, viewmodel, dboperations);
                case DrawingEntity dre:
                    return parent is DrawingEx drawing ? new DrawingEntityEx(dre, drawing) : new DrawingEntityEx(dre, viewmodel);
                case FileItem file: return new FileEx(file, viewmodel, dboperations);
                case FolderItem folder: return new FolderEx(folder, dboperations);
            }
            return null;
        }

        public static EnumsConsts.eDatatypes Datatype(object mark)
        {
            switch (mark)
            {
                case IMarkEx markex: return markex.Datatype;
                case PoiMark _: return EnumsConsts.eDatatypes.Poi;
                case Waypoint _: return EnumsConsts.eDatatypes.Waypoint;
                case Route _: return EnumsConsts.eDatatypes.Route;
                case Track _: return EnumsConsts.eDatatypes.Track;
                case RouteWaypoint _: return EnumsConsts.eDatatypes.RouteWP;
                case Trackpoint _: return EnumsConsts.eDatatypes.Trackpoint;
                case MapItem _: return EnumsConsts.eDatatypes.Map;
                case Categorie _: return EnumsConsts.eDatatypes.Categorie;
                case Project _: return EnumsConsts.eDatatypes.Project;
                case ProjectItem _: return EnumsConsts.eDatatypes.ProjectItem;
                case DrawingEntity _: return EnumsConsts.eDatatypes.DrawingEntity;
                case FileItem _: return EnumsConsts.eDatatypes.Database;
                case FolderItem _: return EnumsConsts.eDatatypes.Folder;
                case GpsDevice _: return EnumsConsts.eDatatypes.GpsDevice;
                case Connection _: return EnumsConsts.eDatatypes.Connection;
            }
            return EnumsConsts.eDatatypes.None;
        }

        /// <summary>
        /// Name of a table of this datatype, e.g. "Waypoints".
        /// </summary>
        public static string DatatypesToString(EnumsConsts.eDatatypes datatype)
        {
            switch (datatype)
            {
                case EnumsConsts.eDatatypes.Waypoint: return AppResources.TextDbWps;
                case EnumsConsts.eDatatypes.Route: return AppResources.TextDbRoutes;
                case EnumsConsts.eDatatypes.Track: return AppResources.TextDbTracks;
                case EnumsConsts.eDatatypes.Map: return AppResources.TextDbMaps;
                case EnumsConsts.eDatatypes.RouteWP: return AppResources.TextDbRouteWPs;
                case EnumsConsts.eDatatypes.Trackpoint: return AppResources.TextDbTrackpoints;
                case EnumsConsts.eDatatypes.Categorie: return AppResources.TextDbTables;
                case EnumsConsts.eDatatypes.None: return string.Empty;
            }
            return datatype.ToString();
        }

        /// <summary>
        /// Name of one record of this datatype, e.g. "Route".
        /// </summary>
        public static string DatatypeToString(EnumsConsts.eDatatypes datatype)
        {
            switch (datatype)
            {
                case EnumsConsts.eDatatypes.Route: return AppResources.TextDbRoute;
                case EnumsConsts.eDatatypes.Map: return AppResources.TextDbMap;
                case EnumsConsts.eDatatypes.RouteWP: return AppResources.TextDbRouteWP;
                case EnumsConsts.eDatatypes.None: return string.Empty;
            }
            return datatype.ToString();
        }

        /// <summary>
        /// Names a new waypoint by mode: 0 date and time, 1 the next number in format, otherwise its
        /// coordinate. Returns the next number to use.
        /// </summary>
        public static System.Threading.Tasks.Task<int> SetNewWpName(Waypoint wp, int mode, int nextnumber, string format)
        {
            if (mode == 0)
                wp.Name = HelperX.NowToString();
            else if (mode == 1)
                wp.Name = HelperX.NewWpName(nextnumber++, format);
            else
                wp.Name = Geo.Coordinatesystems.ToStringCoo(wp.Coordinate);
            return System.Threading.Tasks.Task.FromResult(nextnumber);
        }

        /// <summary>
        /// Text of the command that creates a record of the datatype, also the new record's name.
        /// </summary>
        public static string NewRecord(EnumsConsts.eDatatypes datatype)
        {
            return datatype == EnumsConsts.eDatatypes.Route ? AppResources.TextNewRoute : AppResources.TextNewWp;
        }

        /// <summary>
        /// "3 Waypoints"
        /// </summary>
        public static string CountRecords(EnumsConsts.eDatatypes datatype, int count)
        {
            return (count + " " + DatatypesToString(datatype)).Trim();
        }

        /// <summary>
        /// Reads an object kept as XML in a column; the object read is kept in cached, so it is
        /// read once per record.
        /// </summary>
        public static void GetFromDbXml<T>(string xml, ref T cached) where T : class
        {
            if (cached != null || string.IsNullOrEmpty(xml)) return;
            try
            {
                using (var reader = new StringReader(xml))
                    cached = (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
            catch (System.InvalidOperationException)
            {
                cached = null;
            }
        }

        public static string WriteToDbXml<T>(T value) where T : class
        {
            if (value == null) return null;
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static void SetIntermediatePoint(RouteWaypoint rwp)
        {
            rwp.IsIntermediatePoint = true;
        }

        /// <summary>
        /// Name of the database the mark belongs to; empty when it has none.
        /// </summary>
        public static string GetDatabaseName(IMarkEx markex)
        {
            return markex?.Viewmodel?.Name ?? string.Empty;
        }

        /// <summary>
        /// A file path as the databases keep it: relative to the app's root folder.
        /// </summary>
        public static string StripRoot(string file, IAllDatatabases alldata)
        {
            return Files.Rootfolder.ToQvmPath(file);
        }

        /// <summary>
        /// File of the tile cache of a map, in the Cache folder of the app data; size is 0 when it
        /// does not exist yet.
        /// </summary>
        public static string GetMapCacheName(string mapname, out long size, string suffix = "_cache.mbtiles")
        {
            var folder = Path.Combine(PlatformDependant.AppDataRootFolder ?? string.Empty, "Cache");
            var file = Path.Combine(folder, string.Concat(mapname.Split(Path.GetInvalidFileNameChars())) + suffix);
            size = File.Exists(file) ? new FileInfo(file).Length : 0;
            return file;
        }

        /// <summary>
        /// The tile cache of a map, created on first use; one open cache per map, opened again
        /// after its user has disposed it (e.g. a removed web tile layer).
        /// </summary>
        public static ViewModel GetMapCache(string mapname, EnumsConsts.eDatatypes datatype)
        {
            lock (_mapCaches)
            {
                var file = GetMapCacheName(mapname, out _);
                if (!_mapCaches.TryGetValue(file, out var cache) || cache.GetConenction().Handle == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    cache = new ViewModel(new SQLiteConnectionEx(file), file, mapname, datatype);
                    _mapCaches[file] = cache;
                }
                return cache;
            }
        }
    }
}
