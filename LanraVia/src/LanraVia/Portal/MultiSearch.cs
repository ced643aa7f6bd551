using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Portal.Geonames;
using LanraVia.Qmv;
using LanraVia.Search;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.Db.EnumsConsts;

namespace LanraVia.Portal
{
    /// <summary>
    /// Collects search jobs (online portals, databases, vector maps), runs them side by side and
    /// merges their results into one SearchResults.
    /// </summary>
    public class MultiSearch
    {
        enum eJobKind { Portal, Database, Vectormap }

        class Job
        {
            public eJobKind Kind;
            public SearchJob SearchJob;
            public eSearchDbFieldsFlags Fields;
            public override string ToString() => SearchJob.ToString();
        }

        readonly IAllDatatabases _allDatabases;
        readonly List<Job> _jobs = new List<Job>();
        readonly int _maxResults = 50;

        public MultiSearch()
        {
        }

        /// <summary>
        /// alldatabases is where a vector map search without a map looks for the vector maps.
        /// </summary>
        public MultiSearch(IAllDatatabases alldatabases)
        {
            _allDatabases = alldatabases;
        }

        /// <summary>
        /// maxresults: the most hits each portal job asks for (50 otherwise).
        /// </summary>
        public MultiSearch(int maxresults)
        {
            _maxResults = maxresults;
        }

        public int CountJobs => _jobs.Count;

        /// <summary>
        /// A search on an online portal; a radius of 0 means no spatial limit.
        /// </summary>
        public void AddPortalSearch(eSearchWhere where, string phrase, Coordinate center = null, int radiusmeter = 0, string key = null, string userid = null, string key2 = null)
        {
            var job = new SearchJob(where)
            {
                Phrase = phrase,
                Center = center,
                Radius_meter = radiusmeter,
                Key = key,
                Key2 = key2,
                UserId = userid,
                MaxResults = _maxResults,
            };
            _jobs.Add(new Job { Kind = eJobKind.Portal, SearchJob = job });
        }

        /// <summary>
        /// A portal search without spatial limit.
        /// </summary>
        public void AddSearch(eSearchWhere where, string phrase) => AddPortalSearch(where, phrase);

        /// <summary>
        /// A portal search around center; categorie and userid go to the portal as key and user.
        /// </summary>
        public void AddRadiusSearch(eSearchWhere where, string phrase, Coordinate center, int radiusmeter, string categorie, string userid) => AddPortalSearch(where, phrase, center, radiusmeter, categorie, userid);

        /// <summary>
        /// One job per database and kind of mark named in whichdbs. sqlwhere is an extra SQL
        /// condition; with eSearchDbFieldsFlags.SqlWhere the text itself is the condition.
        /// </summary>
        public void AddDatabaseSearch(List<ViewModel> dbs, string text, string sqlwhere, Coordinate center, eSearchInWhichDbs whichdbs, eSearchDbFieldsFlags fields, LocationArea area = null, int radiusmeter = 0)
        {
            if (dbs == null)
                return;
            foreach (var db in dbs.Where(d => d != null))
                foreach (var datatype in Datatypes(whichdbs))
                {
                    var job = new SearchJob
                    {
                        Viewmodel = db,
                        Datatype = datatype,
                        Phrase = text,
                        Where = sqlwhere,
                        Center = center,
                        PointsInArea = area,
                        Radius_meter = radiusmeter,
                        MaxResults = 0,
                    };
                    _jobs.Add(new Job { Kind = eJobKind.Database, SearchJob = job, Fields = fields });
                }
        }

        /// <summary>
        /// Searches the POIs of a vector map; with vectormap null, the vector maps listed in the
        /// databases given to the constructor. A search of the same map, text and place joins its
        /// fields to the earlier one, so an item that both find is listed once.
        /// </summary>
        public void AddVectormapSearch(VectorMap vectormap, string text, Coordinate center, int radiusmeter, LocationArea area, eSearchDbFieldsFlags fields)
        {
            var same = _jobs.FirstOrDefault(j => j.Kind == eJobKind.Vectormap && j.SearchJob.Vectormap == vectormap && j.SearchJob.Phrase == text
                && Equals(j.SearchJob.Center, center) && j.SearchJob.Radius_meter == radiusmeter && j.SearchJob.PointsInArea == area);
            if (same != null)
            {
                same.Fields |= fields;
                return;
            }
            var job = new SearchJob
            {
                Vectormap = vectormap,
                Phrase = text,
                Center = center,
                Radius_meter = radiusmeter,
                PointsInArea = area,
                Datatype = eDatatypes.Poi,
            };
            _jobs.Add(new Job { Kind = eJobKind.Vectormap, SearchJob = job, Fields = fields });
        }

        static IEnumerable<eDatatypes> Datatypes(eSearchInWhichDbs whichdbs)
        {
            // No kind named (All, Favourites): the marks shown on maps.
            if (((int)whichdbs & 0xFFC) == 0)
                whichdbs |= eSearchInWhichDbs.Waypoints | eSearchInWhichDbs.Routes | eSearchInWhichDbs.Tracks | eSearchInWhichDbs.Maps;
            if (whichdbs.HasFlag(eSearchInWhichDbs.Waypoints)) yield return eDatatypes.Waypoint;
            if (whichdbs.HasFlag(eSearchInWhichDbs.Routes)) yield return eDatatypes.Route;
            if (whichdbs.HasFlag(eSearchInWhichDbs.Tracks)) yield return eDatatypes.Track;
            if (whichdbs.HasFlag(eSearchInWhichDbs.Maps)) yield return eDatatypes.Map;
            if (whichdbs.HasFlag(eSearchInWhichDbs.Projects)) yield return eDatatypes.Project;
        }

        static Type RecordType(eDatatypes datatype)
        {
            switch (datatype)
            {
                case eDatatypes.Waypoint: return typeof(Waypoint);
                case eDatatypes.Route: return typeof(Route);
                case eDatatypes.Track: return typeof(Track);
                case eDatatypes.Map: return typeof(MapItem);
                case eDatatypes.Project: return typeof(Project);
            }
            return null;
        }

        /// <summary>
        /// The portal that answers the job's SearchWhere, null if there is none.
        /// </summary>
        public static IOnlinePortal CreateServer(SearchJob job)
        {
            switch (job.SearchWhere)
            {
                case eSearchWhere.Nominatim: return new Nominatim(false);
                case eSearchWhere.NominatimReverse:
                case eSearchWhere.Free:
                case eSearchWhere.Online_FirstHit: return new Nominatim(true);
                case eSearchWhere.GoogleGeocode: return new GoogleGeocode();
                case eSearchWhere.GooglePlaces: return new GooglePlaces();
                case eSearchWhere.GeoNamesOrg: return new GeoNamesOrg();
                case eSearchWhere.OsmOverpass: return new OsmPoisOverpass();
                case eSearchWhere.Wikidata: return new Wikidata();
                case eSearchWhere.GPSies: return new GPSies();
                case eSearchWhere.easyROUTES: return new EasyRoutes();
                case eSearchWhere.What3WordsForward: return new What3Words();
            }
            return null;
        }

        /// <summary>
        /// Runs one portal job. Never throws: failures come back as ErrorMessage. The job's Tag
        /// is copied to the result.
        /// </summary>
        public static async Task<SearchResults> AsyncSearchJob(SearchJob job, ReportProgressDelegate progress)
        {
            SearchResults result;
            try
            {
                var portal = CreateServer(job);
                if (portal == null)
                    result = new SearchResults { ErrorMessage = "No online portal for " + job.SearchWhere };
                else
                {
                    progress?.Invoke(portal.Description, eReportStatus.Busy, 0);
                    result = await portal.Search(job) ?? new SearchResults();
                }
            }
            catch (Exception ex)
            {
                result = new SearchResults { ErrorMessage = ex.Message };
            }
            result.Tag = job.Tag;
            return result;
        }

        public Task<SearchResults> AsyncSearchAllJobs()
        {
            return AsyncSearchAllJobs(null, null);
        }

        /// <summary>
        /// Runs all jobs at once and merges the marks; errors are joined line by line. progress
        /// hears of each finished job and may cancel (false): then the results so far are
        /// returned with SearchWasCancelled. finished is called with the merged results.
        /// </summary>
        public async Task<SearchResults> AsyncSearchAllJobs(ReportProgressDelegate progress, SearchFinishedDelegate finished)
        {
            var results = new SearchResults();
            var running = _jobs.ToDictionary(j => Task.Run(() => RunJob(j)), j => j);
            int done = 0;
            while (running.Count > 0)
            {
                var task = await Task.WhenAny(running.Keys);
                var job = running[task];
                running.Remove(task);
                done++;
                var result = await task;
                if (result.HasResult)
                    results.Marks.AddRange(result.Marks);
                if (result.HasError)
                    results.ErrorMessage = string.IsNullOrEmpty(results.ErrorMessage) ? result.ErrorMessage : results.ErrorMessage + "\n" + result.ErrorMessage;
                if (progress != null && !progress($"{job} ({done}/{_jobs.Count})", eReportStatus.Busy, done * 100 / _jobs.Count))
                {
                    results.SearchWasCancelled = true;
                    break;
                }
            }
            finished?.Invoke(this, results);
            return results;
        }

        async Task<SearchResults> RunJob(Job job)
        {
            if (job.Kind == eJobKind.Portal)
            {
                var found = await AsyncSearchJob(job.SearchJob, null);
                // Hits of a search around a center carry their distance from it (sorting, list).
                if (job.SearchJob.Center != null && found.HasResult)
                    foreach (var m in found.Marks)
                        m.SetVectorStart(job.SearchJob.Center);
                return found;
            }
            try
            {
                var result = new SearchResults();
                if (job.Kind == eJobKind.Database)
                    result.Marks = SearchDatabase(job.SearchJob, job.Fields);
                else
                    result.Marks = await SearchVectormaps(job.SearchJob, job.Fields);
                return result;
            }
            catch (Exception ex)
            {
                return new SearchResults { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// name/info LIKE %phrase% (or the phrase as SQL condition), the job's Where, not deleted.
        /// </summary>
        static List<IMarkEx> SearchDatabase(SearchJob job, eSearchDbFieldsFlags fields)
        {
            var vm = job.Viewmodel;
            SQLiteConnection conn = vm.GetConenction();
            var mapping = conn.GetMapping(RecordType(job.Datatype));
            var args = new List<object>();
            string textcondition = null;
            if (fields.HasFlag(eSearchDbFieldsFlags.SqlWhere))
                textcondition = job.Phrase;
            else if (!string.IsNullOrEmpty(job.Phrase))
                textcondition = TextCondition(job.Phrase, fields, args);

            var where = HelperSql.CombineWhere(textcondition, string.IsNullOrWhiteSpace(job.Where) ? null : "(" + job.Where + ")");
            var query = $"SELECT * FROM [{mapping.TableName}]" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where);
            query = HelperSql.InjectDeletedCondition(query, false, mapping.TableName);

            // Jobs run side by side, several of them on the same connection.
            List<object> rows;
            lock (conn)
                rows = conn.Query(mapping, query, args.ToArray());
            var marks = rows.Cast<IMark>();
            if (job.Datatype == eDatatypes.Map && fields.HasFlag(eSearchDbFieldsFlags.NoOnlineMaps))
                marks = marks.Where(m => ((MapItem)m).IsOfflineMap);

            var list = marks.Select(m => DbHelper.NewMarkEx(m, vm)).Where(m => m != null).ToList();
            // Projects have no position of their own.
            return job.Datatype == eDatatypes.Project ? list : FilterArea(list, job);
        }

        static string TextCondition(string phrase, eSearchDbFieldsFlags fields, List<object> args)
        {
            var like = "%" + phrase + "%";
            var ors = new List<string>();
            if (fields.HasFlag(eSearchDbFieldsFlags.Name) || !fields.HasFlag(eSearchDbFieldsFlags.Info))
            {
                ors.Add("[name] LIKE ?");
                args.Add(like);
            }
            if (fields.HasFlag(eSearchDbFieldsFlags.Info))
            {
                ors.Add("[info] LIKE ?");
                args.Add(like);
            }
            return "(" + string.Join(" OR ", ors) + ")";
        }

        /// <summary>
        /// Keeps the marks inside the job's area and radius around its center.
        /// </summary>
        static List<IMarkEx> FilterArea(List<IMarkEx> marks, SearchJob job)
        {
            var area = job.PointsInArea;
            if (area != null)
                marks = marks.Where(m => m.Startpoint != null && IsIn(area, m.Startpoint.Latitude, m.Startpoint.Longitude)).ToList();
            if (job.Center != null && job.Radius_meter > 0)
            {
                foreach (var m in marks)
                    m.SetVectorStart(job.Center);
                marks = marks.Where(m => m.Vector != null && m.Vector.Distance <= job.Radius_meter).ToList();
            }
            return marks;
        }

        static bool IsIn(LocationArea area, double lat, double lon)
        {
            return lat >= area.South && lat <= area.North && lon >= area.West && lon <= area.East;
        }

        /// <summary>
        /// Searches the job's vector map, or every vector map listed in the databases when the
        /// job has none.
        /// </summary>
        async Task<List<IMarkEx>> SearchVectormaps(SearchJob job, eSearchDbFieldsFlags fields)
        {
            var found = new List<IMarkEx>();
            if (job.Vectormap != null)
            {
                found.AddRange(await SearchVectormap(job.Vectormap, job, fields));
                return found;
            }
            if (_allDatabases == null)
                throw new Exception("No vector map to search");
            foreach (var db in _allDatabases.AllDBs.ToList())
            {
                SQLiteConnection conn = db.GetConenction();
                var mapping = conn.GetMapping(typeof(MapItem));
                var query = HelperSql.InjectDeletedCondition($"SELECT * FROM [{mapping.TableName}]", false, mapping.TableName);
                List<object> maps;
                lock (conn)
                    maps = conn.Query(mapping, query);
                foreach (MapItem map in maps.Cast<MapItem>().Where(m => m.IsQmv))
                {
                    var file = Files.Rootfolder.ToRealPath(map.Url);
                    if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                        continue;
                    using (var vectormap = new VectorMap(new SQLiteConnectionEx(file, true, false)))
                        found.AddRange(await SearchVectormap(vectormap, job, fields));
                }
            }
            return found;
        }

        /// <summary>
        /// POI names (Name), all POI tags (Info) and line names (Ways), within the job's radius
        /// and area.
        /// </summary>
        static async Task<List<IMarkEx>> SearchVectormap(VectorMap vectormap, SearchJob job, eSearchDbFieldsFlags fields)
        {
            var kinds = new List<string>();
            if (fields.HasFlag(eSearchDbFieldsFlags.Name) || !fields.HasFlag(eSearchDbFieldsFlags.Info) && !fields.HasFlag(eSearchDbFieldsFlags.Ways))
                kinds.Add("pois_name");
            if (fields.HasFlag(eSearchDbFieldsFlags.Info))
                kinds.Add("pois_info");
            if (fields.HasFlag(eSearchDbFieldsFlags.Ways))
                kinds.Add("ways");

            // SearchAsync takes the radius in degrees; about 111 km per degree.
            bool hascenter = job.Center != null && job.Radius_meter > 0;
            double radiusdegree = hascenter ? job.Radius_meter / 111000d : 0;
            var items = new Dictionary<string, IMarkEx>();
            foreach (var kind in kinds)
                foreach (var item in await vectormap.SearchAsync(job.Phrase ?? "", hascenter ? job.Center.Latitude : 0, hascenter ? job.Center.Longitude : 0, radiusdegree, kind))
                {
                    var key = (item is Line ? "l" : "p") + item.Id;
                    if (items.ContainsKey(key))
                        continue;
                    items[key] = item is Poi poi ? WaypointEx.FromSerializedPoi(poi) : new WaypointEx(QmvHelper.ToWP((Line)item, null, ""), null);
                }
            return FilterArea(items.Values.ToList(), job);
        }
    }
}
