using System;

namespace LanraVia.Db
{
    /// <summary>
    /// Enums shared by the database code; used as <c>using static LanraVia.Db.EnumsConsts;</c>.
    /// </summary>
    public static class EnumsConsts
    {
        /// <summary>
        /// Kind of record; stored in categories and UIDs, so the numbers must stay. 0 is none.
        /// </summary>
        public enum eDatatypes
        {
            None = 0,
            Waypoint = 1,
            Route = 2,
            Track = 3,
            Map = 4,
            Poi = 5,
            RouteWP = 6,
            Trackpoint = 7,
            Categorie = 8,
            Database = 9,
            Folder = 10,
            Project = 11,
            ProjectItem = 12,
            Drawing = 13,
            DrawingEntity = 14,
            Photo = 15,
            MapTile = 16,
            GpsDevice = 17,
            Connection = 18,
            ConnectionBrowser = 19,
            CloudFile = 20,

            // other names of the same types
            Waypoints = Waypoint,
            route = Route,
            Routepoint = RouteWP,
        }

        /// <summary>
        /// Flags of marks as queried in SQL and set by the routing engines.
        /// </summary>
        [Flags]
        public enum eFlags
        {
            /// <summary>A mark that was the destination of a navigation (RouteEx sets it when driven).</summary>
            IsDestiny = 0x800,
            /// <summary>Route point made by an engine (turn instruction): no station, not editable.</summary>
            ReadOnly = 0x40000,

            // Older names of the routing option bits (engine and profile), as the options dialog
            // uses them; their values are the bits of Navi.Profiles.OptionFlags.
            NAVIENGINE_OFFROAD = 0x20000,
            NAVIENGINE_GOOGLE = 0x80000,
            NAVIENGINE_BING = 0x100000,
            NAVIENGINE_ROUTINGFILE = 0x400000,
            /// <summary>"Fastest": highways allowed.</summary>
            HIGHWAYS = 0x2,
            PROFILE_FASTEST = 0x2,
            /// <summary>"Shortest", unpaved roads allowed.</summary>
            UNPAVED = 0x4,
            PROFILE_WALK = 0x8,
            /// <summary>"Curvy": no toll roads.</summary>
            TOLLROADS = 0x20,
            /// <summary>With TOLLROADS "Economical": the car without tolls and ferries.</summary>
            FERRIES = 0x1,
            /// <summary>Sporty (racing bike).</summary>
            PROFILE_SPORTY = 0x400,
        }

        /// <summary>
        /// Which statistics a track/route label shows.
        /// </summary>
        [Flags]
        public enum eStatisticFlags
        {
            None = 0,
        }
    }

    /// <summary>
    /// Holder of the flag bits of marks, grouped by use (values are int so they go with Flags).
    /// </summary>
    public static class iMark
    {
        public static class EFlags
        {
            /// <summary>The active (navigation) route.</summary>
            public const int DefaultRoute = 0x1000;
        }

        public static class EEdit
        {
            /// <summary>Measurement route (RouteEx sets it with the internal bit).</summary>
            public const int IsMeasurement = 0x80000;
        }

        public static class EInternal
        {
            /// <summary>Internal mark made by the app, not stored (sign bit: weather/traffic layers, measurements).</summary>
            public const int ID = int.MinValue;
            public const int IsCursor = 0x1000000;
            public const int IsMyLocation = 0x2000000;
        }
    }

    /// <summary>
    /// How child records are removed.
    /// </summary>
    public enum DeleteMode
    {
        /// <summary>Mark as deleted (recoverable).</summary>
        MarkDeleted,
        /// <summary>Remove the rows.</summary>
        Delete,
    }

    /// <summary>
    /// Load state of a tour from an online portal, kept in Flags.
    /// </summary>
    public enum EType : uint
    {
        /// <summary>Only the points were downloaded; the full data is at Source (as eFlagUse.TrackFullDataFromSource).</summary>
        OnlywithPoints = 0x100000,
    }
}
