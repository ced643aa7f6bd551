/*
 * Wraps a point of interest as an IMarkEx, in one of two forms. One is a database Waypoint; the
 * other is a Poi carried in the Tag of a new PoiMark. Only the Waypoint constructor sets the view
 * model, which Save needs in order to store the mark. The mark's name drives display and sorting.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class PoiMarkEx : IMarkEx, IComparable
    {
        #region Constructor
        /// <summary>
        /// Sets no view model, so Save has nothing to store through.
        /// </summary>
        public PoiMarkEx(Poi poi)
        {
            Mark = new PoiMark
            {
                Tag = poi
            };
        }


        /// <summary>
        /// When the waypoint has no database Id yet (0), the wrapper gets a random ID, and the
        /// mark's own Id stays 0.
        /// </summary>
        public PoiMarkEx(Waypoint poi, ViewModel viewmodel) 
        {
            Viewmodel = viewmodel;
            Mark = poi;
            if (Mark.Id == 0)
                ID = DbExtensions.NewRandomID;
        }

        #endregion

        #region Properties

        public EnumsConsts.eDatatypes Datatype
        {
            get { return EnumsConsts.eDatatypes.Poi; }
        }
        #endregion

        #region Interface
        /// <summary>
        /// Stores the mark through the view model, which must not be null; full_save is not used.
        /// </summary>
        public async Task Save(bool full_save)
        {
            Viewmodel.SaveMark(Mark);
        }

        public IMark Mark { get; set; }

        public ViewModel Viewmodel { get; set; }

        public bool IsReadOnly
        {
            get
            {
                if (Viewmodel == null)
                    return false;
                return Viewmodel.IsReadOnly;
            }
        }

        public LanraVia.Geo.Segments Track { get; set; }

        public LocationArea BoundingBox { get; }

        public VectorMap VectorMap { get; set; }

        public bool Hidden { get; set; }

        public string Name2 { get; set; }

        public bool NeedRecalc { get; set; }
        
        public long ID { get; set; }

        public LocationVector Vector { get; set; }

        public IMarkEx Clone
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public Coordinate Startpoint
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public MouseHit MouseHit { get; set; }

        public void SetVectorStart(Coordinate coo)
        {
        }
        #endregion

        #region Object
        public override string ToString()
        {
            return Mark.Name;
        }

        public int CompareTo(object obj)
        {
            return Mark.Name.CompareTo((obj as IMarkEx)?.Mark?.Name);
        }
        #endregion
    }
}
