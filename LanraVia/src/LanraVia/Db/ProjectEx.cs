/*
 * Wraps a Project mark together with its ProjectItem entries. Each entry refers to another mark by
 * a relative UID and records its map window and whether it is the main map, the cursor or a normal
 * mark. Items are added from a selection, grouped by map window, and turned back into real marks
 * through IDbOperations.CreateFromUid, with failures collected in LoadError. Save writes the
 * project and then rewrites every item under it, so the in-memory ProjectItems list decides what
 * gets stored.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class ProjectEx : IMarkEx, IComparable
    {
        #region Properties

        IDbOperations _dbOperations;

        /// <summary>
        /// Entries that refer to other marks; null when the wrapper is built without a view model.
        /// </summary>
        public List<ProjectItem> ProjectItems { get; set; }

        /// <summary>
        /// Empty after GetMarks when every item resolves. Otherwise it holds a localized heading
        /// followed by one line per item that failed with an error text.
        /// </summary>
        public string LoadError { get; private set; }

        #endregion

        #region Constructor
        /// <summary>
        /// Takes an item list ready-made, as Clone does; a project with Id 0 gets a random wrapper
        /// ID.
        /// </summary>
        public ProjectEx(Project project, ViewModel viewmodel, List<ProjectItem> items, IDbOperations dboperations)
        {
            Mark = project;
            Viewmodel = viewmodel;
            ProjectItems = items;
            _dbOperations = dboperations;
            if (Mark.Id == 0)
                ID = DbExtensions.NewRandomID;
        }

        /// <summary>
        /// Loads the items from the view model. With a null view model, neither the items nor the
        /// database operations are set.
        /// </summary>
        public ProjectEx(Project project, ViewModel viewmodel, IDbOperations dboperations)
        {

            Mark = project;
            if (viewmodel != null)
            {
                Viewmodel = viewmodel;
                _dbOperations = dboperations;
                ProjectItems = Viewmodel.GetProjectItems(project).ToList();
            }
        }
        #endregion

        #region Methodes
        /// <summary>
        /// Appends one item per selected mark, holding its UID as a path relative to the database
        /// operations; the other item fields keep their defaults.
        /// </summary>
        public void Add(Selection selection)
        {
            foreach (var item in selection)
            {
                var uid = UID.Create(item);
                var pi = new ProjectItem { RelativeUid = uid.ToStringRelativePath(_dbOperations) };
                ProjectItems.Add(pi);
            }
        }

        /// <summary>
        /// Distinct map window indexes in order of first appearance, so items in windows 0, 1, 0
        /// give [0, 1].
        /// </summary>
        public List<int> GetMapwindows()
        {
            return ProjectItems.Select(p => p.MapwindowIndex).Distinct().ToList();
        }

        public ProjectItem GetMainMap(int mapwindowidx)
        {
            return ProjectItems.FirstOrDefault(p => p.IsMainmap && p.MapwindowIndex == mapwindowidx);
        }

        public ProjectItem GetCursor(int mapwindowidx)
        {
            return ProjectItems.FirstOrDefault(p => p.IsCursor && p.MapwindowIndex == mapwindowidx);
        }

        /// <summary>
        /// Resets LoadError, then resolves each normal mark of the window. Resolved marks get Layer
        /// 1, 2, 3 in list order, and unresolved ones are skipped without using a number, so items
        /// A, missing B and C give A=1 and C=2.
        /// </summary>
        public Selection GetMarks(int mapwindowidx)
        {
            LoadError = string.Empty;
            var idx=0;
            var selection = new Selection();
            foreach (var projectitem in ProjectItems.Where(p => p.IsNormalMark && p.MapwindowIndex == mapwindowidx))
            {
                var item = GetOriginalItem(projectitem);
                if (item != null)
                {
                    item.Mark.Layer = ++idx;
                    selection.Add(item);
                }
            }
            return selection;
        }

        /// <summary>
        /// Rebuilds the UID from its relative form and asks the database operations for the mark;
        /// Hidden mirrors the item's Visible flag. On failure with an error text, the heading is
        /// added only once, the item's line is appended, and null is returned.
        /// </summary>
        public IMarkEx GetOriginalItem(ProjectItem projectitem)
        {
            var uid = UID.Create(projectitem.RelativeUid, _dbOperations);

            IMarkEx origitem;
            string errr;
            origitem = _dbOperations.CreateFromUid(uid, out errr);

            if (origitem != null)
            {
                origitem.Hidden = !projectitem.Visible;
                return origitem;
            }

            if (!string.IsNullOrEmpty(errr))
            {
                if (string.IsNullOrEmpty(LoadError))
                    LoadError = string.Format(AppResources.ProjectLoadError, Mark.Name) + "\n";
                LoadError += "\n- " + projectitem.RelativeUid + ": " + errr;
            }
            return null;
        }
        #endregion


        #region Interface
        public EnumsConsts.eDatatypes Datatype
        {
            get { return EnumsConsts.eDatatypes.Project; }
        }

        /// <summary>
        /// Returns early without a view model or for IdCat 0. The project is saved first to get its
        /// id, and its stored items are deleted. Every item is then numbered again from 1, its Id
        /// set to 0 so it is written as new, and it is attached to that id.
        /// </summary>
        public async Task Save(bool full_save)
        {
            if (Viewmodel == null || Mark.IdCat == 0)
            {
                return;
            }

            var projectid = Viewmodel.SaveMark(Mark);

            if (Mark.Id != 0)
                Viewmodel.DeleteProjectItems(Mark.Id, DeleteMode.Delete);

            var idx = 0;
            foreach (var pitem in ProjectItems)
            {
                pitem.Pos = ++idx;
                pitem.Id = 0;
                pitem.IdParent = projectid;
                Viewmodel.SavePoint(pitem);
            }
        }

        public static ProjectEx CreateNewProject(Selection source_selection, Selection dest_selection)
        {
            var sourcepath = source_selection.Select(s => s.Mark.Source).Distinct().Where(s => !string.IsNullOrEmpty(s)).FirstOrDefault();
            if (sourcepath == null)
                source_selection.ToString();

            return null;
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

        /// <summary>
        /// Builds a new list from each item's Clone, so the copy's list is separate from this one;
        /// view model and database operations are shared.
        /// </summary>
        public IMarkEx Clone
        {
            get
            {
                var itemclones = new List<ProjectItem>();
                foreach (var item in ProjectItems)
                {
                    itemclones.Add(item.Clone as ProjectItem);
                }
                return new ProjectEx(Mark.Clone as Project, Viewmodel, itemclones, _dbOperations);
            }
        }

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

        /// <summary>
        /// Orders by mark name, as in the other wrappers.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Mark.Name.CompareTo((obj as IMarkEx)?.Mark?.Name);
        }
        #endregion
    }
}
