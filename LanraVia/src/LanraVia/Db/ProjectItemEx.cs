/*
 * Wraps a single ProjectItem so project entries can be listed, saved and followed to the mark they
 * refer to. GetOriginalItem resolves the item's relative UID through IDbOperations. It returns
 * either the found mark or a renamed copy of the item marked as not found. Save stores the item
 * through the view model when one is set.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class ProjectItemEx : IMarkEx, IComparable
    {
        #region Properties

        IDbOperations _dbOperations;
        #endregion

        #region Constructor
        public ProjectItemEx(ProjectItem projectitem, ViewModel viewmodel, IDbOperations dboperations)
        {
            Mark = projectitem;
            Viewmodel = viewmodel;
            _dbOperations = dboperations;
        }
        #endregion

        #region Interface

        public EnumsConsts.eDatatypes Datatype
        {
            get { return EnumsConsts.eDatatypes.ProjectItem; }
        }

        /// <summary>
        /// Does nothing without a view model.
        /// </summary>
        public async Task Save(bool full_save)
        {
            if (Viewmodel == null)
            {
                return;
            }

            Viewmodel.SaveMark(Mark);
        }

        /// <summary>
        /// When the UID resolves, the returned mark's Source is overwritten with the relative UID
        /// string. Otherwise a clone of the item, named with " not found" added, is wrapped with no
        /// view model or database operations, so it reports writable and its Save does nothing.
        /// </summary>
        public IMarkEx GetOriginalItem()
        {
            var pi = Mark as ProjectItem;
            var uid = UID.Create(pi.RelativeUid, _dbOperations);

            IMarkEx origitem;
            string errr;
            origitem = _dbOperations.CreateFromUid(uid, out errr);
            if (origitem != null)
            {
                origitem.Mark.Source = pi.RelativeUid;
                return origitem;
            }
            var clone = pi.Clone as ProjectItem;
            clone.Name = clone.Name + " not found";
            return new ProjectItemEx(clone, null, null);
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

        public Segments Track { get; set; }

        public LocationArea BoundingBox { get; }

        public Coordinate Startpoint { get; }

        public VectorMap VectorMap { get; set; }

        public bool Hidden { get; set; }

        public string Name2 { get; set; }

        public bool NeedRecalc { get; set; }

        public long ID { get; set; }

        public LocationVector Vector { get; set; }

        public IMarkEx Clone { get; }

        public MouseHit MouseHit
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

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
