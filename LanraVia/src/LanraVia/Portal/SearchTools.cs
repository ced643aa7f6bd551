/*
 * Turns search requests from the UI into MultiSearch jobs, runs them and sorts the combined
 * results. Each Seach method checks its inputs and returns an error-only SearchResults when text
 * or a required location is missing. It picks a center and radius from the region filter, adds
 * portal, database or vector map jobs, awaits AsyncSearchAllJobs, and then calls SortResult with
 * the order it chose. SortResult delegates to the nested comparers, and SearchJob describes one
 * job as portals such as OsmPoisOverpass read it.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.Db.EnumsConsts;

namespace LanraVia.Portal
{
    public class SearchTools
    {
        /// <summary>
        /// Online address lookup. Everywhere searches without a location and sorts by name; the two
        /// radius filters need a valid cursor or GPS position and sort by distance. Any other
        /// region filter adds no job.
        /// </summary>
        public static async Task<SearchResults> SeachAddressOnline(string searchtext, eSearchRegion regionfilter, int radiusmeter, Coordinate cursorlocation, Coordinate mylocation, eSearchWhere use_this_server = eSearchWhere.GoogleGeocode)
        { 
            // Eingabefeld ist leer 
            if (string.IsNullOrWhiteSpace(searchtext))
                return new SearchResults { ErrorMessage = AppResources.FindSpecFilter };

            var multijobsearch = new MultiSearch();
            var sort = eSortResult.None;

            // Suche in Umgebend eines Mapshowitems "Gesamt Suche", alle Grinzen sind erlaubt
            if (regionfilter == eSearchRegion.Everywhere)
            {
                sort = eSortResult.Name;
                multijobsearch.AddPortalSearch(use_this_server, searchtext);
            }
            // Suche im Kartenmittelpunkt Umkreis
            else if(regionfilter == eSearchRegion.RadiusAroundMapCursor)
            {
                if(cursorlocation.IsOk)
                {
                    sort = eSortResult.Distance;
                    multijobsearch.AddPortalSearch(use_this_server, searchtext, cursorlocation, radiusmeter);
                }
                else
                    return new SearchResults { ErrorMessage = AppResources.MessageSetCursor };
            }
            // ..in Umgebend der eignenen akutellen Position
            else if (regionfilter == eSearchRegion.RadiusAroundMyLocation)
            {
                if (mylocation.IsOk)
                {
                    sort = eSortResult.Distance;
                    multijobsearch.AddPortalSearch(use_this_server, searchtext, mylocation, radiusmeter);
                }
                else
                    return new SearchResults { ErrorMessage = AppResources.TextNoGpsPosition };
            }
            
            var result = await multijobsearch.AsyncSearchAllJobs();
            SortResult(result, sort);
            return result;
        }

        public static async Task<SearchResults> SeachDatabasesLocal(string searchtext, eSearchRegion regionfilter, int radiusmeter, Coordinate cursorlocation, Coordinate mylocation, eSearchDbFieldsFlags searchdbflags, eSearchInWhichDbs whichdbs, IAllDatatabases allmydata)
        {
            var multijobsearch = new MultiSearch();
            var sort = eSortResult.None;
            string filter = "";
            // Eingabefeld ist leer und kein Umkreis ist gewählt, dann werden alle Datensätze ermittelt
            if (whichdbs == default(eSearchInWhichDbs) && regionfilter == eSearchRegion.Everywhere && string.IsNullOrEmpty(searchtext))
                return new SearchResults { ErrorMessage = AppResources.FindSpecFilter };

            if (whichdbs == eSearchInWhichDbs.Destinations)
            {
                // Keeps rows whose flags contain the IsDestiny bit, written as "([flags]&N)=N"
                // with N being that bit. Such rows are sorted by last use.
                filter = $" ([flags]&{(int)eFlags.IsDestiny})={(int)eFlags.IsDestiny} ";
                sort = eSortResult.LastUsed;
            } 

            // Nur Favoriten mit Rating suchen....
            else if (whichdbs == eSearchInWhichDbs.Favourites)
            {
                // Keeps favourites rated above zero, to be sorted by rating, highest first.
                filter += " [rating]>0 ";
                sort = eSortResult.Rating;
            }
            


            LocationArea loarea = null;
            Coordinate center = null;

            // Suche im Kartenmittelpunkt Umkreis
            if (regionfilter == eSearchRegion.RadiusAroundMapCursor)
            {
                if (cursorlocation.IsOk)
                {
                    loarea = new LocationArea(cursorlocation, radiusmeter);
                    center = loarea.Center;
                    sort = eSortResult.Distance;
                }
                else
                    return new SearchResults { ErrorMessage = AppResources.MessageSetCursor };
            }
            // ..in Umgebend der eignenen akutellen Position
            else if (regionfilter == eSearchRegion.RadiusAroundMyLocation)
            {
                if (mylocation.IsOk)
                {
                    loarea = new LocationArea(mylocation, radiusmeter);
                    sort = eSortResult.Distance;
                    center = loarea.Center;
                }
                else
                    return new SearchResults { ErrorMessage = AppResources.TextNoGpsPosition };
            }
            // Suche in Umgebend eines Mapshowitems "Gesamt Suche", alle Grenzen sind erlaubt
            // (destinations and favourites keep their own order)
            else if (sort == eSortResult.None)
            {
                sort = eSortResult.Name;
            }

            // Replaces the earlier MultiSearch with one bound to the caller's databases, which the
            // jobs below search.
            multijobsearch = new MultiSearch(allmydata);
            // Qmvs searches the vector map with no specific map passed. All other choices search
            // every database with the filter, center and area built above.
            if (whichdbs == eSearchInWhichDbs.Qmvs)
                multijobsearch.AddVectormapSearch(null, searchtext, center, radiusmeter, null, searchdbflags);
            else
                multijobsearch.AddDatabaseSearch(allmydata.AllDBs.ToList(), searchtext, filter, center, whichdbs, searchdbflags, loarea, radiusmeter);

            var result = await multijobsearch.AsyncSearchAllJobs();
            SortResult(result, sort);
            return result;
        }




        /// <summary>
        /// Search from the map page. The center is always the visible map center, and results are
        /// sorted by distance. Everywhere removes the radius, while CurrentMapDetail uses half the
        /// visible width, so a map 2000 m wide searches 1000 m. mylocation only chooses the suffix
        /// text.
        /// </summary>
        public static async Task<SearchResults> SeachMap( string searchtext, eSearchRegion regionfilter, int radiusmeter, Coordinate cursorlocation, Coordinate mylocation, eSearchInWhichDbsMappage whichdbsmap, eSearchDbFieldsFlags searchdbflags, eSearchInWhichDbs whichdbs, LocationArea visarea, List<ViewModel> searchindbs, List<IMarkEx> loadedqmvs )
        {
            // Keine Text => keine Suche
            if (string.IsNullOrEmpty(searchtext))
                return new SearchResults { ErrorMessage = AppResources.FindAddressHint1 };

            var multijobsearch = new MultiSearch();
            var sort = eSortResult.Distance;

            if (regionfilter == eSearchRegion.Everywhere)
                radiusmeter = 0;
            else if (regionfilter == eSearchRegion.CurrentMapDetail)
                radiusmeter = visarea.WidthInMeter / 2;


            // Falls Punt im Text und dieser passt auf ein what3words, dann eine what3worte-Suche einleiten
            if (searchtext.Contains(".") && What3Words.IsWhat3Word(searchtext))
                multijobsearch.AddPortalSearch(eSearchWhere.What3WordsForward, searchtext, visarea.Center, radiusmeter);
            else
            {
                // Suche im VectorMap Kern
                // Es wird die Kartenmitte zum Sortieren herangezogen.
                if (whichdbsmap.HasFlag(eSearchInWhichDbsMappage.CurrentMap))
                    foreach (MapEx map in loadedqmvs)
                        if (!map.Hidden && map.VectorMap != null )
                            multijobsearch.AddVectormapSearch(map.VectorMap, searchtext, visarea.Center, radiusmeter, null, searchdbflags);

                // Datenbanken der Projektmappe
                if (whichdbsmap.HasFlag(eSearchInWhichDbsMappage.LocalDbs))
                    multijobsearch.AddDatabaseSearch(searchindbs, searchtext, "", visarea.Center, whichdbs, searchdbflags, null, 0);

                // Online-Suche mit Google und Koordinaten als Begrenzung
                if (whichdbsmap.HasFlag(eSearchInWhichDbsMappage.OnlinePortal))
                    multijobsearch.AddPortalSearch(eSearchWhere.GoogleGeocode, searchtext, visarea.Center, radiusmeter);
            }

            // Alle Such-Jobs ausführen
            var result = await multijobsearch.AsyncSearchAllJobs();
            SortResult(result, sort);

            // The suffix says the results are near the user's own location only when the GPS
            // position is known and close to the map center.
            if (mylocation!=null && mylocation.IsOk && Coordinate.IsCoordinatesClose(mylocation,visarea.Center))
                result.Suffix = " " + AppResources.FindAreaLocation;
            else
                result.Suffix = " " + AppResources.AroundMapCenter;

            return result;
        }


        /// <summary>
        /// Searches a chosen portal with a category and user id. Everywhere and CurrentMapDetail
        /// both search around the map cursor with the given radius, and RadiusAroundMyLocation uses
        /// the GPS position. Any other filter adds no job.
        /// </summary>
        public static async Task<SearchResults> SeachPortalOnline(string searchtext, eSearchRegion regionfilter, int radiusmeter,Coordinate cursorlocation, Coordinate mylocation, string portaluserid, string portalcategorie, eSearchWhere portalwhere)
        {
            var multijobsearch = new MultiSearch();
            var sort = eSortResult.Distance;

            if( regionfilter==eSearchRegion.Everywhere || regionfilter == eSearchRegion.CurrentMapDetail)
            {
                if(cursorlocation.IsOk)
                    multijobsearch.AddPortalSearch(portalwhere, searchtext, cursorlocation, radiusmeter, portalcategorie, portaluserid);
                else
                    return new SearchResults { ErrorMessage = AppResources.MessageSetCursor };
            }
            else if (regionfilter == eSearchRegion.RadiusAroundMyLocation)
            {
                if (mylocation.IsOk)
                    multijobsearch.AddPortalSearch(portalwhere, searchtext, mylocation, radiusmeter, portalcategorie, portaluserid);
                else
                    return new SearchResults { ErrorMessage = AppResources.TextNoGpsPosition };
            }


                // Alle Such-Jobs ausführen
                var result = await multijobsearch.AsyncSearchAllJobs();
            SortResult(result, sort);
            return result;
        }

        /// <summary>
        /// Results with no marks are left alone, and None or any other value keeps the order the
        /// jobs produced. List.Sort does not keep the order of equal items.
        /// </summary>
        public static void SortResult(SearchResults result, eSortResult sort)
        {
            if (!result.HasResult)
                return;

            if (sort == eSortResult.Distance)
                result.Marks.Sort(new SortDist());
            else if (sort == eSortResult.LastUsed)
                result.Marks.Sort(new SortLastUsed());
            else if (sort == eSortResult.Rating)
                result.Marks.Sort(new SortRating());
            else if (sort == eSortResult.Name)
                result.Marks.Sort(new SortName());
            else if (sort == eSortResult.Scale)
                result.Marks.Sort(new SortScale());
        }

        /// <summary>
        /// Sorts by ascending distance. A mark without a Vector compares equal to every other mark.
        /// </summary>
        class SortDist : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                if (x.Vector != null && y.Vector != null)
                    return x.Vector.Distance.CompareTo(y.Vector.Distance);
                return 0;
            }
        }

        /// <summary>
        /// Newest modification first. Math.Sign reduces the long tick difference to -1, 0 or 1, so
        /// no int overflow can occur.
        /// </summary>
        class SortLastUsed : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                return Math.Sign((y.Mark.Modified.Ticks - x.Mark.Modified.Ticks));
            }
        }

        /// <summary>
        /// Newest creation time first.
        /// </summary>
        class SortCreated : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                return y.Mark.Created.CompareTo(x.Mark.Created);
            }
        }

        class SortRating : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                // abnehmendes Rating nach oben....
                return y.Mark.Rating.CompareTo(x.Mark.Rating);
            }
        }

        /// <summary>
        /// Sorts by ascending MapItem.Scale; both marks must be MapItem instances.
        /// </summary>
        class SortScale : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                var xx = x.Mark as MapItem;
                var yy = y.Mark as MapItem;
                return xx.Scale.CompareTo(yy.Scale);
            }
        }

        /// <summary>
        /// Uses culture-sensitive String.Compare, where a null name sorts before any text.
        /// </summary>
        class SortName : Comparer<IMarkEx>
        {
            public override int Compare(IMarkEx x, IMarkEx y)
            {
                return String.Compare(x.Mark.Name, y.Mark.Name);
            }
        }
    }

    /// <summary>
    /// Describes one search job. Portals read Key, Phrase, Center, Radius_meter, PointsInArea and
    /// MaxResults, and copy Tag into their results.
    /// </summary>
    public class SearchJob
    {
        public string Phrase;
        public string Key;
        public string UserId;
        public string Where;
        public string Key2;

        public Coordinate Center;
        /// <summary>
        /// Zero means no radius. OsmPoisOverpass then falls back to PointsInArea and reads Center
        /// only when this is positive.
        /// </summary>
        public double Radius_meter;
        public LocationArea PointsInArea;


        /// <summary>
        /// OsmPoisOverpass appends a positive value as the output limit; zero or less removes the
        /// limit.
        /// </summary>
        public int MaxResults = 50;


        // Um in ViewModels zu suchen
        public ViewModel Viewmodel;
        public eDatatypes Datatype;

        // Um in VectorMap zu suchen
        public VectorMap Vectormap;
        public int ZoomLevel;


        // Intern
        internal string Url;
        internal eSearchWhere SearchWhere;

        // Benutzerdaten (nur in Suchergebnis hineingelegt, sonst nicht verwendet
        public object Tag;

        public SearchJob()
        {
        }

        public SearchJob(eSearchWhere searchwhere)
        {
            SearchWhere = searchwhere;
        }

        /// <summary>
        /// Joins SearchWhere, Phrase and Datatype with spaces, followed by two empty slots.
        /// </summary>
        public override string ToString()
        {
            return string.Format($"{SearchWhere.ToString()} {Phrase} {Datatype} {""} {""} ");
        }
    }
}
