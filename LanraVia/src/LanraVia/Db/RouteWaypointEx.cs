using System.Threading.Tasks;
using LanraVia.Geo;
using LanraVia.Exif;

namespace LanraVia.Db
{
    public class RouteWaypointEx : IMarkEx, IMarkPointEx
    {
        public RouteWaypointEx(RouteWaypoint rwp, ViewModel viewmodel )
        {
            Mark = rwp;
            // Without a parent route, a new empty Route is wrapped. Its Id is never set here, so
            // saving through that parent depends on the viewmodel assigning one.
            Parent = new RouteEx(new Route(), viewmodel);
        }
        public RouteWaypointEx(RouteWaypoint rwp, RouteEx parent_route)
        {
            Mark = rwp;
            Parent = parent_route;
        }

        #region IMARKPOINT IMPLEMENTATION

        /// <summary>
        /// The Track which must be available to show Waypoint Properties
        /// </summary>
        public Segments Track { get { return new Segments(); } set {} }

        public LocationArea BoundingBox { get { return new LocationArea(Mark.Coordinate()); }  }

        public Coordinate Startpoint { get { return Mark.Coordinate(); } }
        public bool Hidden { get; set; }
        public string Name2 { get; set; } // for the nearby poi browser
        /// <summary>
        /// Routing is handled by the Parent Route
        /// </summary>
        public bool NeedRecalc { get { return Parent.NeedRecalc; } set { Parent.NeedRecalc = value; } }
        public long ID { get; set; }
        #endregion

        #region IMARKEX IMPLEMENTATION

        public IMark Mark { get; set; }
        #endregion

        #region Extended stuff

        public EnumsConsts.eDatatypes Datatype { get { return EnumsConsts.eDatatypes.RouteWP; } }

        public IMarkWithPointsEx Parent { get; set; }

        public RouteEx ParentRoute => Parent as RouteEx;

        /// <summary>
        /// The viewmodel lives on the parent, so setting it here changes it for every point of that
        /// route.
        /// </summary>
        public ViewModel Viewmodel { get { return Parent.Viewmodel; } set { Parent.Viewmodel = value; } }
        public bool IsReadOnly
        {
            get
            {
                if (Viewmodel == null) return false;
                return Viewmodel.IsReadOnly;
            }
        }

        /// <summary>
        /// Saves this RouteWaypoint to database.
        /// </summary>
        public async Task Save(bool full_save)
        {
            // after deleting the parent, a save should not be possible
            if (Viewmodel == null || ((IMarkPoint)Mark).IdParent == 0) return;
            Viewmodel.SaveMark(Mark);
            // The coordinate is also written back to the image file when ExifFile reports that the
            // mark needs it.
            if (ExifFile.NeedSave(Mark)) ExifFile.TrySaveCoordinate(Mark); /// E X I F    SAVE
        }
        
        public LocationVector Vector { get; set; }
        public void SetVectorStart(Coordinate coo)
        {
            Vector = new LocationVector(coo, Mark.Coordinate()); 
        }
        /// <summary>
        /// Data is not deep copied
        /// </summary>
        public IMarkEx Clone
        {
            // Passes the viewmodel, not Parent, so the copy gets a new empty parent route instead
            // of this one.
            get { return new RouteWaypointEx((RouteWaypoint)Mark.Clone, Viewmodel); } 
        }
        public Maps.MouseHit MouseHit { get; set; }
        #endregion
    }
}
