using LanraVia.Portal;
using System;
using System.Collections.Generic;

namespace LanraVia.Search
{
    public delegate void SearchFinishedDelegate(object sender, SearchResults results);

    /// <summary>
    /// One search request for Worker.Run: what to look for, where, and which filters apply.
    /// </summary>
    public class SearchParameter
    {
        [Flags]
        public enum eWhat
        {
            Waypoints = 0x1,
            Routes = 0x2,
            Tracks = 0x4,
            Maps = 0x8,
            Tables = 0x10,
            Dbs = 0x20,
            Projects = 0x40,
            Drawings = 0x80,
            Photos = 0x100,
            /// <summary>A coordinate or what3words address in the text.</summary>
            Coordinates = 0x200,
            /// <summary>Address or place by the online geocoders.</summary>
            PlaceOrAddress = 0x400,
            PlacesSmart = 0x800,
            Pois = 0x1000,
            /// <summary>Tours of the online tour portals.</summary>
            Tours = 0x2000,
            /// <summary>What the online portals find.</summary>
            Online = PlaceOrAddress | Pois | Tours,
            All = Waypoints | Routes | Tracks | Maps | Coordinates | Online,
        }

        /// <summary>
        /// The local places (current table, current database, loaded vector maps) and online
        /// portals searched.
        /// </summary>
        [Flags]
        public enum eWhere
        {
            TableCurrent = 0x1,
            DbCurrent = 0x2,
            QmvCurrent = 0x4,
            /// <summary>All databases given to the Worker.</summary>
            Databases = 0x8,
            Nominatim = 0x100,
            GoogleGeocode = 0x200,
            GeoNamesOrg = 0x400,
            OsmOverpass = 0x800,
            Wikidata = 0x1000,
            easyROUTES = 0x2000,
            /// <summary>Licensed map data (modules S07005, S07010 with toll roads).</summary>
            Navteq = 0x4000,
            Navteq_TollRoads = 0x8000,
            /// <summary>The tours the user has marked or viewed on the tour portal.</summary>
            Favorites = 0x10000,
            /// <summary>The free online portals.</summary>
            Online = Nominatim | GoogleGeocode | GeoNamesOrg | OsmOverpass | Wikidata | easyROUTES,
            All = DbCurrent | Databases | QmvCurrent | Online,
        }

        [Flags]
        public enum eFilter
        {
            Name = 0x1,
            Info = 0x2,
            Ways = 0x4,
            NoOnlineMaps = 0x8,
            DeletedObjects = 0x10,
            /// <summary>Only around the map cursor.</summary>
            Cursor = 0x100,
            /// <summary>Only around my location.</summary>
            MyLocation = 0x200,
            /// <summary>Only in the visible map detail.</summary>
            MapDetail = 0x400,
            /// <summary>The text holds several addresses separated by commas.</summary>
            MultiAddressCommaSep = 0x800,
            /// <summary>Tour portal: leave out the tours near the center, the favourite tours, or take them too.</summary>
            NotNearTours = 0x1000,
            NotFav = 0x2000,
            Favorites = 0x4000,
        }

        public enum eSearchResult { Ok, NoResults, InsufficentParameter, Cancelled }

        public string TextToSearch { get; set; } = "";
        public eWhat What { get; set; }
        public eWhere Where { get; set; }
        public eFilter Filter { get; set; }
        public int RadiusMeter { get; set; }
        /// <summary>Center of a search around a place (my location or the map center).</summary>
        public Geo.Coordinate Center { get; set; }
        /// <summary>Portal category (SearchJob.Key) and second category (SearchJob.Key2).</summary>
        public Category Category { get; set; }
        public Category Category2 { get; set; }
        /// <summary>User of the tour portal, passed to easyROUTES.</summary>
        public string PortalUser { get; set; }

        /// <summary>
        /// True when the databases are searched (current table, current database or all).
        /// </summary>
        public bool IsLocalMarks => (Where & (eWhere.TableCurrent | eWhere.DbCurrent | eWhere.Databases)) != 0;

        static readonly (eWhere where, eSearchWhere portal)[] _portals =
        {
            (eWhere.Nominatim, eSearchWhere.Nominatim),
            (eWhere.GoogleGeocode, eSearchWhere.GoogleGeocode),
            (eWhere.GeoNamesOrg, eSearchWhere.GeoNamesOrg),
            (eWhere.OsmOverpass, eSearchWhere.OsmOverpass),
            (eWhere.Wikidata, eSearchWhere.Wikidata),
            (eWhere.easyROUTES, eSearchWhere.easyROUTES),
        };

        /// <summary>
        /// The online portals named in where, in a fixed order.
        /// </summary>
        public static List<eSearchWhere> GetSearchWhichPortal(eWhere where)
        {
            var ret = new List<eSearchWhere>();
            foreach (var (w, portal) in _portals)
                if (where.HasFlag(w))
                    ret.Add(portal);
            return ret;
        }
    }
}
