/*
 * Wraps a DrawingEntity mark so it can be handled through the IMarkEx family of interfaces, mostly
 * by forwarding to its owning DrawingEx. The entity is kept in Mark and read back typed through
 * _dre. The view model and the recalculation flag are both read through Parent, so Parent must be
 * set before either is used. Saving first hands the mark back to the parent drawing and then
 * stores it as a point through the view model. Geometry is reduced to the mark's one coordinate,
 * from which the bounding box and start point are built.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class DrawingEntityEx : IMarkWithPointsEx, IMarkEx, IMarkPointEx
    {
        #region Properties

        public IMark Mark { get; set; }
        /// <summary>
        /// Typed view of Mark. It is null when Mark holds anything other than a DrawingEntity, and
        /// the point methods below depend on it.
        /// </summary>
        DrawingEntity _dre
        {
            get
            {
                return Mark as DrawingEntity;
            }
        }

        public EnumsConsts.eDatatypes Datatype
        {
            get { return EnumsConsts.eDatatypes.DrawingEntity; }
        }
        public LanraVia.Geo.Segments Track
        {
            get
            {
                return new Segments();
            }
            set
            {
            }
        }

        public double LengthMeter
        {
            get
            {
                return 0;
            }
        }
        /// <summary>
        /// Built from the mark's single coordinate; Startpoint returns that same coordinate.
        /// </summary>
        public LocationArea BoundingBox
        {
            get
            {
                return new LocationArea(Mark.Coordinate());
            }
        }
        public Coordinate Startpoint
        {
            get
            {
                return Mark.Coordinate();
            }
        }

        public bool Hidden { get; set; }
        public string Name2 { get; set; }
        /// <summary>
        /// Goes straight through to Parent.NeedRecalc in both directions, so flagging one entity
        /// flags its whole parent drawing.
        /// </summary>
        public bool NeedRecalc
        {
            get
            {
                return Parent.NeedRecalc;
            }
            set
            {
                Parent.NeedRecalc = value;
            }
        }
        public long ID { get; set; }
        public IMarkWithPointsEx Parent { get; set; }
        #endregion

        #region Constructor

        public DrawingEntityEx(DrawingEntity dre, ViewModel viewmodel)
        {
            Mark = dre;
            Viewmodel = viewmodel;
        }

        /// <summary>
        /// Constructor for entities owned by a drawing. It sets Parent, which Viewmodel, NeedRecalc
        /// and Save all read through.
        /// </summary>
        public DrawingEntityEx(DrawingEntity dre, DrawingEx parent)
        {
            Mark = dre;
            Parent = parent;
            Viewmodel = parent.Viewmodel;
        }

        #endregion

        #region Interface

        public ViewModel Viewmodel
        {
            get
            {
                return Parent.Viewmodel;
            }
            set
            {
            }
        }

        /// <summary>
        /// Reports writable when the view model is null.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if (Viewmodel == null)
                    return false;
                return Viewmodel.IsReadOnly;
            }
        }

        /// <summary>
        /// Replaces the entity in the parent drawing first, then saves it as a point. The first
        /// step is skipped when Parent is not a DrawingEx, and the second when the view model is
        /// null. full_save is not used.
        /// </summary>
        public async Task Save(bool full_save)
        {
            (Parent as DrawingEx)?.DREsReplace(Mark);

            Viewmodel?.SavePoint(Mark as IMarkPoint);
        }

        public LocationVector Vector { get; set; }

        public void SetVectorStart(Coordinate coo)
        {
        }

        /// <summary>
        /// The copy wraps a clone of the underlying entity but keeps the same Parent, so saving it
        /// goes into the same drawing.
        /// </summary>
        public IMarkEx Clone
        {
            get
            {
                return new DrawingEntityEx(Mark.Clone as DrawingEntity, Viewmodel) { Parent = Parent };
            }
        }

        public MouseHit MouseHit { get; set; }

        #endregion

        #region MarkWithPoints


        [JsonIgnore]
        public MoreData MoreData { get; set; }


        [JsonIgnore]
        public ITourPlanner TourPlanner { get; set; }


        public UndoEdit Undo
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Appends the point to the entity's segment whatever insert_at is; a null point is
        /// ignored.
        /// </summary>
        public bool AddPoint(IMarkPoint point, int insert_at = int.MaxValue)
        {
            if (point == null)
                return false;

            _dre.Segment.Add(point);

            return false;
        }

        public void RemovePoints(System.Collections.Generic.List<IMarkPoint> points)
        {
            throw new NotImplementedException();
        }

        public void ClearPoints()
        {
            throw new NotImplementedException();
        }

        public void ReloadAfterChange()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the number of points in the entity's segment, or 0 when the segment is null.
        /// </summary>
        public int CountPoints()
        {
            return _dre.Segment?.Count ?? 0;
        }

        public void UndoLast()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
