/*
 * Wraps any object of type T as an IMarkEx so it can sit in the same lists as database marks. The
 * wrapped value lives in MarkObject, not in Mark, and gives the display text through ToString.
 * Datatype has no setter and keeps its default. Mark and most other members are plain storage, and
 * Save does nothing.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class ObjectEx<T> : IMarkEx
    {
        #region Properties

        public EnumsConsts.eDatatypes Datatype { get; }

        public IMark Mark { get; set; }

        public ViewModel Viewmodel { get; set; }

        public bool IsReadOnly { get; }

        public Segments Track { get; set; }

        public LocationArea BoundingBox { get; }

        public VectorMap VectorMap { get; set; }

        public bool Hidden { get; set; }

        public string Name2 { get; set; }

        public bool NeedRecalc { get; set; }

        public long ID { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets only MarkObject; Mark stays null unless it is assigned later.
        /// </summary>
        public ObjectEx(T markobject)
        {
            MarkObject = markobject;
        }
        #endregion

        #region Interface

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

        public T MarkObject { get; set; }

        public MouseHit MouseHit { get; set; }

        public void SetVectorStart(Coordinate coo)
        {
        }
        #endregion

        #region Object
        /// <summary>
        /// The display text comes from the wrapped object, so MarkObject must not be null.
        /// </summary>
        public override string ToString()
        {
            return MarkObject.ToString();
        }

        public int CompareTo(object obj)
        {
            return Mark.Name.CompareTo((obj as MapEx).Mark.Name);
        }

        public async Task Save(bool full_save)
        {
        }
        #endregion
    }
}
