using LanraVia.Geo;
using LanraVia.Maps;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// A trackpoint of a TrackEx as a mark (point info, editing on the map).
    /// </summary>
    public class TrackpointEx : IMarkEx, IMarkPointEx
    {
        public TrackpointEx(Trackpoint trp, TrackEx parent)
        {
            Mark = trp;
            Parent = parent;
        }

        public IMark Mark { get; set; }

        public IMarkWithPointsEx Parent { get; set; }

        public EnumsConsts.eDatatypes Datatype => EnumsConsts.eDatatypes.Trackpoint;

        /// <summary>
        /// The viewmodel of the parent track.
        /// </summary>
        public ViewModel Viewmodel { get { return Parent?.Viewmodel; } set { if (Parent != null) Parent.Viewmodel = value; } }

        public bool IsReadOnly => Viewmodel?.IsReadOnly ?? false;

        public Segments Track { get { return new Segments(Mark.Coordinate()); } set { } }

        public LocationArea BoundingBox => new LocationArea(Mark.Coordinate());

        public Coordinate Startpoint => Mark.Coordinate();

        public bool Hidden { get; set; }
        public string Name2 { get; set; }

        /// <summary>
        /// Statistics are kept by the parent track.
        /// </summary>
        public bool NeedRecalc { get { return Parent?.NeedRecalc ?? false; } set { if (Parent != null) Parent.NeedRecalc = value; } }

        public long ID { get; set; }
        public LocationVector Vector { get; set; }
        public MouseHit MouseHit { get; set; }

        public IMarkEx Clone => new TrackpointEx((Trackpoint)Mark.Clone, Parent as TrackEx);

        public void SetVectorStart(Coordinate coo)
        {
            Vector = new LocationVector(coo, Mark.Coordinate());
        }

        /// <summary>
        /// Saves the point itself; nothing without a viewmodel or before the track is stored.
        /// </summary>
        public async Task Save(bool full_save)
        {
            if (Viewmodel == null || ((IMarkPoint)Mark).IdParent == 0) return;
            Viewmodel.SaveMark(Mark);
        }

        public override string ToString()
        {
            return Mark.ToString();
        }
    }
}
