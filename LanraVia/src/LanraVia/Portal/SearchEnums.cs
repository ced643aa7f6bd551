using System;

namespace LanraVia.Portal
{
    /// <summary>
    /// The service a SearchJob goes to (MultiSearch.CreateServer). The names are also stored as
    /// MapItem.Source of online POI layers.
    /// </summary>
    public enum eSearchWhere
    {
        Nominatim,
        NominatimReverse,
        GoogleGeocode,
        GooglePlaces,
        GeoNamesOrg,
        OsmOverpass,
        Wikidata,
        GPSies,
        easyROUTES,
        What3WordsForward,
        /// <summary>A weather spot on the map (WeatherLayer).</summary>
        LocationMap,
        /// <summary>The free reverse geocoder (OSM Nominatim), e.g. for the map cursor address.</summary>
        Free,
        /// <summary>The first online hit at a position (reverse lookup).</summary>
        Online_FirstHit,
    }

    public enum eSortResult { None, Name, Distance, LastUsed, Rating, Scale, Dist = Distance }

    /// <summary>
    /// Which fields a database search looks at. With SqlWhere the search text is itself the SQL
    /// where clause.
    /// </summary>
    [Flags]
    public enum eSearchDbFieldsFlags
    {
        Name = 0x1,
        Info = 0x2,
        SqlWhere = 0x4,
        Ways = 0x10,
        NoOnlineMaps = 0x20,
    }

    /// <summary>
    /// Which kinds of marks a database search returns; All (0), and Favourites, which names no
    /// kind, mean waypoints, tracks, routes and maps. Destinations and Favourites get an extra
    /// filter from the caller; Qmvs searches the vector maps instead of the databases.
    /// </summary>
    [Flags]
    public enum eSearchInWhichDbs
    {
        All = 0,
        Waypoints = 0x4,
        Tracks = 0x8,
        Routes = 0x10,
        Maps = 0x20,
        Qmvs = 0x40,
        Tables = 0x80,
        Projects = 0x100,
        Dbs = 0x200,
        Drawings = 0x400,
        Photos = 0x800,
        Destinations = 0x1000 | Waypoints,
        Favourites = 0x2000,
    }

    [Flags]
    public enum eSearchInWhichDbsMappage
    {
        CurrentMap = 0x1,
        LocalDbs = 0x2,
        OnlinePortal = 0x4,
        All = CurrentMap | LocalDbs | OnlinePortal,
    }

    public enum eSearchRegion
    {
        Everywhere = 0,
        World = Everywhere,
        RadiusAroundMapCursor = 1,
        RadiusAroundMyLocation = 2,
        CurrentMapDetail = 3,
    }

    /// <summary>
    /// Values of IMarkStyle.Flagstyle for marks from portals.
    /// </summary>
    public enum eFlagStyle
    {
        /// <summary>The symbol is drawn as it is, not recoloured.</summary>
        AsIs = 3,
    }

    /// <summary>
    /// Values of Mark.Flags for marks from portals.
    /// </summary>
    public enum eFlagUse
    {
        /// <summary>Only the summary is loaded; the full track is at Mark.Source.</summary>
        TrackFullDataFromSource = 0x100000,
    }
}
