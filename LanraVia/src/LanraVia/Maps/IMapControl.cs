namespace LanraVia.Maps
{
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using Db;
    using Geo;

    /// <summary>
    /// Exposes Methods to control a map.
    /// </summary>
    public interface IMapControl
    {
        /// <summary>
        /// Occurs when map orientation in degrees [0-360] changed.
        /// </summary>
        event MapHeadingChangedDelegate OnMapHeadingChanged;

        /// <summary>
        /// Occurs when map center changed.
        /// </summary>
        event MapCenterChangedDelegate OnMapCenterChanged;

        /// <summary>
        /// Occurs on click on map.
        /// </summary>
        event MapClickedDelegate OnMapClicked;

        /// <summary>
        /// Occurs on clicked on a import mark shape.
        /// </summary>
        event MarkClickedDelegate OnMarkClicked;

        /// <summary>
        /// Gets or sets the zoom level of the control.
        /// </summary>
        float Zoom { get; set; }

        /// <summary>
        /// Gets or sets Map center Coordinate.
        /// </summary>
        Coordinate Center { get; set; }

        /// <summary>
        /// Gets all loaded marks.
        /// </summary>
        /// <param name="datatype">Datatype to get loaded marks for.</param>
        /// <param name="all_hidden">True if all are hidden.</param>
        /// <returns>List of non-selected marks.</returns>
        List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype, out bool all_hidden);

        /// <summary>
        /// Gets or sets location of user.
        /// </summary>
        Coordinate MyLocation { set; }

        /// <summary>
        /// Gets or sets location of cursor.
        /// </summary>
        Coordinate CursorLocation { set; }

        /// <summary>
        /// Add waypoint.
        /// </summary>
        /// <param name="wpex">Waypoint extension for visual representation.</param>
        void AddWaypoint(WaypointEx wpex);

        /// <summary>
        /// Add track to map.
        /// </summary>
        /// <param name="trackex">TrackEx to add.</param>
        /// <returns>drawn shape object.</returns>
        object AddTrack(TrackEx trackex);

        /// <summary>
        /// Add newpoint to an online track.
        /// </summary>
        /// <param name="newpoint">point to add.</param>
        void AddOnlineTrackPoint(Coordinate newpoint);

        /// <summary>
        /// Add route to map.
        /// </summary>
        /// <param name="routeex">to add.</param>
        void AddRoute(RouteEx routeex);

        /// <summary>
        /// Add route to map with wp drag of previous wp.
        /// </summary>
        /// <param name="routeex">routeex.</param>
        /// <param name="start_coo">start coo.</param>
        /// <param name="insert_at">insert at num.</param>
        /// <param name="isvia">isvia.</param>
        void AddRouteWpDrag(RouteEx routeex, Coordinate start_coo, int insert_at, bool isvia);

        /// <summary>
        /// Adjust route on mapcontrol.
        /// </summary>
        /// <param name="routeex">routeex.</param>
        void UpdateRoute(RouteEx routeex);

        /// <summary>
        /// Add map to MapControl.
        /// </summary>
        /// <param name="mapex">mapitem to add.</param>
        /// <returns>void.</returns>
        Task AddMap(MapEx mapex);

        /// <summary>
        /// Add mark to MapControl.
        /// </summary>
        /// <param name="markex">markex.</param>
        Task AddMark(IMarkEx markex);

        /// <summary>
        /// remove mark from MapControl.
        /// </summary>
        /// <param name="markex">markex.</param>
        void RemoveMark(IMarkEx markex);

        /// <summary>
        /// Hide mark from MapControl.
        /// </summary>
        /// <param name="markex">markex.</param>
        void HideMark(IMarkEx markex);
        
        /// <summary>
        /// Check if Mark is already added to MapControl.
        /// </summary>
        /// <param name="markex">markex.</param>
        /// <returns>true, if contained.</returns>
        bool ContainsMark(IMarkEx markex);

        /// <summary>
        /// Gets or sets get the mapdetail for currently visible map.
        /// </summary>
        LocationArea CurrentVisibleMapDetail { get; set; }

        /// <summary>
        /// Gets Resolution in meter per pixel.
        /// </summary>
        double ResolutionMeterPixel { get; }

        /// <summary>
        /// Update map params used by MapSources.
        /// </summary>
        void UpdateMapParams();

        /// <summary>
        /// Must be called when app is suspended. See https://msdn.microsoft.com/en-us/library/windows/apps/hh994929.aspx#Suspend_the_app .
        /// </summary>
        void Pause();

        /// <summary>
        /// Must be called when app is resumed. See https://msdn.microsoft.com/en-us/library/windows/apps/hh994929.aspx#Resume_the_app .
        /// </summary>
        void Resume();

        /// <summary>
        /// Desctruct this object.
        /// </summary>
        void Close();
    }
}
