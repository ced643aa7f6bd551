using LanraVia.Geo;
using LanraVia.Maps;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// Wrapper of a mark with the view model it was loaded from and what the map and lists need.
    /// </summary>
    public interface IMarkEx
    {
        EnumsConsts.eDatatypes Datatype { get; }
        IMark Mark { get; set; }
        ViewModel Viewmodel { get; set; }
        bool IsReadOnly { get; }
        Segments Track { get; set; }
        LocationArea BoundingBox { get; }
        Coordinate Startpoint { get; }
        bool Hidden { get; set; }
        string Name2 { get; set; }
        bool NeedRecalc { get; set; }
        /// <summary>
        /// In-memory id of a mark not stored yet (0 once saved).
        /// </summary>
        long ID { get; set; }
        LocationVector Vector { get; set; }
        IMarkEx Clone { get; }
        MouseHit MouseHit { get; set; }
        void SetVectorStart(Coordinate coo);
        Task Save(bool full_save);
    }

    /// <summary>
    /// A point inside a mark with points (route point, track point, drawing entity).
    /// </summary>
    public interface IMarkPointEx
    {
        IMarkWithPointsEx Parent { get; set; }
    }

    /// <summary>
    /// A mark owning a list of points (route, track, waypoint, drawing) with undo.
    /// </summary>
    public interface IMarkWithPointsEx : IMarkEx
    {
        double LengthMeter { get; }
        MoreData MoreData { get; set; }
        ITourPlanner TourPlanner { get; set; }
        UndoEdit Undo { get; }
        void UndoLast();
        bool AddPoint(IMarkPoint point, int insert_at);
        void RemovePoints(List<IMarkPoint> points);
        void ClearPoints();
        void ReloadAfterChange();
        int CountPoints();
    }

    /// <summary>
    /// Tour planner attached to a route or track.
    /// </summary>
    public interface ITourPlanner
    {
    }

    /// <summary>
    /// A device or cloud account that marks can be uploaded to or downloaded from.
    /// </summary>
    public interface IExternalDataProvider
    {
        Capabilities Capabilities { get; }
        /// <summary>The provider's state or last error, for the user.</summary>
        string StatusText { get; }
        string Name { get; }
        /// <summary>A control with the options of sending the selection to this provider.</summary>
        object SendParameterControl(Selection selection, ReportProgressDelegate progress);
        System.Threading.Tasks.Task Send(Selection selection);
    }
}
