/*
 * Runs one search from a SearchParameter. Run checks the input and turns its flags into jobs on a
 * MultiSearch: a what3words lookup, local databases, online portals and loaded offline vector
 * maps. It then runs all jobs together, stores the outcome in Results and reports progress through
 * _status. A plain coordinate input is the exception: it is handled at once, and Run returns
 * before any job runs. The constructor only captures the map control, the databases and the
 * current database and table context that Run reads.
 */
using LanraVia.Db;
using LanraVia.Portal;
using System;
using LanraVia.Geo;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Maps;
using LanraVia.Localization;



namespace LanraVia.Search
{
    public class Worker
    {
        private IMapControlQvm3 _mapControlQvm3;
        private ViewModel _currDb;
        /// <summary>
        /// Zero means no current table is selected; the status suffix and the idcat where clause
        /// both test for it.
        /// </summary>
        private int _currCatid;
        private string _currDbName;
        private string _currTableName;
        private Coordinate _myLocation;
        private IReportProgressControl _status;
        private List<ViewModel> _searchInDbs;
        /// <summary>
        /// When false, place, tour and POI searches add no portal jobs at all.
        /// </summary>
        private bool _allowExtendedSearch;

        public Worker(IMapControlQvm3 mapcontrolqvm3, IReportProgressControl status, List<ViewModel> searchindbs, ViewModel currdb, int currcatid, string currdbname, string currtablename, Coordinate mylocation, bool allowextendedsearch)
        {
            this._mapControlQvm3 = mapcontrolqvm3;
            this._status = status;
            this._searchInDbs = searchindbs;
            this._currDb = currdb;
            this._currCatid = currcatid;
            this._currDbName = currdbname;
            this._currTableName = currtablename;
            this._myLocation = mylocation;
            this._allowExtendedSearch = allowextendedsearch;
        }
        /// <summary>
        /// Run replaces this with an empty SearchResults on entry, so an early return leaves it
        /// empty or holding only the coordinate mark.
        /// </summary>
        public SearchResults Results { get; set; }

        public event SearchFinishedDelegate OnSearchFinished;

        /// <summary>
        /// Returns Ok, Cancelled, NoResults or InsufficentParameter. Any exception is reported
        /// through _status and ends as NoResults.
        /// </summary>
        public async Task<SearchParameter.eSearchResult> Run(SearchParameter parameter)
        {
            try
            {
                Results = new SearchResults();

                // The map control supplies the visible map detail, the cursor and the loaded maps,
                // so nothing can run without it.
                if (_mapControlQvm3 == null) { return SearchParameter.eSearchResult.InsufficentParameter; }
                // Empty text is rejected only for place and address searches; other kinds, such as
                // listing local objects, go on with empty text.
                if (string.IsNullOrEmpty(parameter.TextToSearch))
                { if (parameter.What.HasFlag(SearchParameter.eWhat.PlacesSmart) || parameter.What.HasFlag(SearchParameter.eWhat.PlaceOrAddress)) { _status.ReportProgress("Please enter a search text.", eReportStatus.Info); return SearchParameter.eSearchResult.InsufficentParameter; } }

                var multisearch = new MultiSearch();

                string shortkey;
                string currdbinfo = "";

                // The category key is passed only to portal jobs, as an empty string when there is
                // no category.
                shortkey = parameter.Category == null ? string.Empty : parameter.Category.Key;
                // Text in double quotes asks for whole words, so "Main" in quotes becomes Main.
                // The length check keeps a lone quote character from counting as quoted. The flag
                // also skips coordinate parsing below.
                bool searchfullwordflag = (parameter.TextToSearch.Length > 1 && parameter.TextToSearch.StartsWith("\"") && parameter.TextToSearch.EndsWith("\""));
                string texttomatchNoflags = searchfullwordflag ? parameter.TextToSearch.Substring(1, parameter.TextToSearch.Length - 2) : parameter.TextToSearch;

                // The visible map detail is scaled by 1.2 to give the search area; the area is
                // null unless MapDetail is set.
                LocationArea area = parameter.Filter.HasFlag(SearchParameter.eFilter.MapDetail) ? _mapControlQvm3.CurrentVisibleMapDetail.Scale(1.2, false) : null;
                // The anchor is chosen in order: my location, then the cursor, then the centre of
                // the map area. Null means no spatial anchor.
                Coordinate center = parameter.Filter.HasFlag(SearchParameter.eFilter.MyLocation) ? _myLocation : parameter.Filter.HasFlag(SearchParameter.eFilter.Cursor) ? _mapControlQvm3.CursorLocation : parameter.Filter.HasFlag(SearchParameter.eFilter.MapDetail) ? area.Center : null;
                // The map detail supplies its own radius; otherwise the requested radius applies
                // only when there is a centre. For example, Cursor with RadiusMeter 5000 gives
                // 5000, and no location filter gives 0.
                int radiusmeter = (int)(parameter.Filter.HasFlag(SearchParameter.eFilter.MapDetail) ? area.RadiusInMeter : (center != null) ? parameter.RadiusMeter : 0);

                // Text with neither Name nor Info selected defaults to a name search, so the field
                // flags below are never empty for a text search.
                if (!string.IsNullOrEmpty(parameter.TextToSearch) && !parameter.Filter.HasFlag(SearchParameter.eFilter.Name) && !parameter.Filter.HasFlag(SearchParameter.eFilter.Info))
                {
                    parameter.Filter |= SearchParameter.eFilter.Name;
                }

                // Maps filters to field bits: Name 0x1, Info 0x2, Ways 0x10, NoOnlineMaps 0x20.
                // Name plus Info gives 0x3.
                eSearchDbFieldsFlags searchDbFieldFilterFlags = (eSearchDbFieldsFlags)((parameter.Filter.HasFlag(SearchParameter.eFilter.Name) ? 0x1 : 0x0) | (parameter.Filter.HasFlag(SearchParameter.eFilter.Info) ? 0x2 : 0x0) | (parameter.Filter.HasFlag(SearchParameter.eFilter.Ways) ? 0x10 : 0x0) | (parameter.Filter.HasFlag(SearchParameter.eFilter.NoOnlineMaps) ? 0x20 : 0x0));

                if (parameter.What.HasFlag(SearchParameter.eWhat.Coordinates))
                {
                    Coordinate coo = null;

                    // Text containing a dot that passes the what3words check becomes a forward
                    // portal job, not a coordinate parse.
                    if (texttomatchNoflags.Contains(".") && What3Words.IsWhat3Word(texttomatchNoflags))
                    {
                        multisearch.AddPortalSearch(eSearchWhere.What3WordsForward, texttomatchNoflags, center, radiusmeter);
                    }
                    else
                    {
                        if (!searchfullwordflag)
                        {
                            if (Coordinatesystems.TryParse(texttomatchNoflags, out coo))
                            {
                                var cc = new MapCursor();
                                // If an address is found at the parsed point, it is added as a
                                // mark. Otherwise the map is centred there and the cursor moves to
                                // it. Either way Run returns Ok without running any job.
                                if (await cc.SearchAddress(coo, 15) != null)
                                {
                                    Results.Marks.Add(new WaypointEx(cc.ToWaypoint, null));
                                }
                                else
                                {
                                    _mapControlQvm3.Center = coo;
                                    _mapControlQvm3.CursorLocation = coo;
                                    _status.ReportProgress("Cursor set to " + Units.ToStringCoo(coo), eReportStatus.Info);
                                }
                                return SearchParameter.eSearchResult.Ok;
                            }
                            else
                            {
                                // A parse failure ends the search only when Coordinates is the
                                // sole kind requested; mixed requests go on to the other kinds.
                                if (parameter.What == SearchParameter.eWhat.Coordinates) { _status.ReportProgress("Coordinate parsing error, don't understand input", eReportStatus.Info); return SearchParameter.eSearchResult.InsufficentParameter; }
                            }
                        }
                    }
                }

                if (parameter.IsLocalMarks)
                {
                    // Builds the status suffix: the table name when a current table is selected,
                    // else the database name when a current database exists.
                    currdbinfo = parameter.Where.HasFlag(SearchParameter.eWhere.TableCurrent) && _currCatid != 0 ? " in " + _currTableName : parameter.Where.HasFlag(SearchParameter.eWhere.DbCurrent) && _currDb != null ? " in " + _currDbName : "";
                    var searchInDbs = _searchInDbs;

                    // Maps object kinds to database bits; for example, Waypoints plus Tracks gives
                    // 0x4 | 0x8 = 0xC.
                    var eSearchFlags = (eSearchInWhichDbs)((parameter.What.HasFlag(SearchParameter.eWhat.Maps) ? 0x20 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Waypoints) ? 0x4 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Tracks) ? 0x8 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Routes) ? 0x10 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Tables) ? 0x80 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Dbs) ? 0x200 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Drawings) ? 0x400 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Photos) ? 0x800 : 0x0) | (parameter.What.HasFlag(SearchParameter.eWhat.Projects) ? 0x100 : 0x0));
                    // The deleted-objects filter takes precedence over the table restriction.
                    // TableCurrent with _currCatid 7 gives "idcat=7".
                    var whereclause = parameter.Filter.HasFlag(SearchParameter.eFilter.DeletedObjects) ? "deleted=1" : parameter.Where.HasFlag(SearchParameter.eWhere.TableCurrent) && _currCatid != 0 ? "idcat=" + _currCatid.ToString() : "";
                    multisearch.AddDatabaseSearch(searchInDbs, texttomatchNoflags, whereclause, center, eSearchFlags, searchDbFieldFilterFlags, area, radiusmeter);
                }

                if (parameter.What.HasFlag(SearchParameter.eWhat.PlaceOrAddress) || parameter.What.HasFlag(SearchParameter.eWhat.Tours) || parameter.What.HasFlag(SearchParameter.eWhat.Pois))
                {
                    if (_allowExtendedSearch)
                    {
                        var multiaddress = parameter.Filter.HasFlag(SearchParameter.eFilter.MultiAddressCommaSep);
                        // With comma separation, "A,,B" yields A and B; empty pieces are dropped
                        // and each piece becomes its own job for every portal.
                        var multi = multiaddress ? texttomatchNoflags.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : null;

                        foreach (eSearchWhere eSearchWhere in SearchParameter.GetSearchWhichPortal(parameter.Where))
                        {
                            string searchuser = string.Empty;
                            // Only the easyROUTES portal receives the portal user; the other
                            // portals get an empty string.
                            if (eSearchWhere == eSearchWhere.easyROUTES) { searchuser = parameter.PortalUser; }


                            if (multiaddress)
                            { foreach (var item in multi) { multisearch.AddPortalSearch(eSearchWhere, item, center, radiusmeter, shortkey, searchuser, parameter.Category2?.Key); } }
                            else { multisearch.AddPortalSearch(eSearchWhere, texttomatchNoflags, center, radiusmeter, shortkey, searchuser, parameter.Category2?.Key); }
                        }
                    }
                }

                if (parameter.Where.HasFlag(SearchParameter.eWhere.QmvCurrent))
                {
                    bool foundone = false;
                    // Only visible maps that carry a vector map are searched offline.
                    foreach (MapEx currentmap in _mapControlQvm3.GetLoadedMarks(EnumsConsts.eDatatypes.Map))
                    {
                        if (currentmap.Hidden == false)
                            if (currentmap.VectorMap != null)
                            {
                                multisearch.AddVectormapSearch(currentmap.VectorMap, texttomatchNoflags, center, radiusmeter, null, searchDbFieldFilterFlags);
                                foundone = true;
                            }


                    }
                    // The missing-map message is shown only when no vector map was found and no
                    // other job is queued.
                    if (foundone == false && multisearch.CountJobs == 0) { _status.ReportProgress("Please load a offline map in mapwindow first.", eReportStatus.Done); return SearchParameter.eSearchResult.InsufficentParameter; }
                }

                // The status is restarted before the busy message so progress starts fresh for
                // this run.
                _status.Restart();
                _status.ReportProgress(AppResources.FindBusy + currdbinfo, eReportStatus.Busy);

                // All queued jobs run here; progress goes to the status control, and
                // OnSearchFinished is passed along to the multi-search.
                var sr = await multisearch.AsyncSearchAllJobs(_status.ReportProgress, OnSearchFinished);
                Results = sr;

                // Cancellation is checked before results, so a cancelled run returns Cancelled
                // even if partial results exist.
                if (Results.SearchWasCancelled) { return SearchParameter.eSearchResult.Cancelled; }

                if (Results.HasResult)
                {
                    // Results are ordered by distance only when a radius was in effect.
                    Results.OrderByDist = radiusmeter > 0;
                    Results.RadiusMeter = radiusmeter;
                    _status.ReportProgress(Results.Status + currdbinfo, eReportStatus.Done);
                    return SearchParameter.eSearchResult.Ok;
                }
                else
                {
                    // Zero jobs marks an unsupported mix of options, which is kept apart from a
                    // search that ran and found nothing.
                    if (multisearch.CountJobs == 0) { _status.ReportProgress("No jobs, this combination of search-options is not supported.", eReportStatus.Done); return SearchParameter.eSearchResult.InsufficentParameter; }
                    // Any suffix is trimmed and placed on its own line before the database suffix.
                    _status.ReportProgress(Results.Status + "" + (string.IsNullOrEmpty(Results.Suffix) ? "" : "\n" + Results.Suffix.Trim()) + currdbinfo, eReportStatus.Done);
                    return SearchParameter.eSearchResult.NoResults;
                }
            }
            catch (Exception ex) { _status?.ReportProgress("Search failed: " + ex.Message, eReportStatus.Done); }

            // Reached only after an exception has been caught and reported.
            return SearchParameter.eSearchResult.NoResults;
        }
    }
}
