/*
 * Represents a file-system folder as an IMarkEx wrapping a FolderItem whose Source is the folder
 * path. Instances come from Create, which wraps one path in a Selection, or from ParentFolder,
 * which steps one directory up. CopyMoveFiles copies or moves files from a selection into this
 * folder through the injected IDbOperations. Save reacts to a changed Name by recomputing Source.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class FolderEx : IMarkEx, IComparable
    {
        #region Properties
        IDbOperations _dbOperations;
        #endregion

        #region Constructor

        public static Selection Create(string path, IDbOperations dboperations)
        {
            return new Selection { new FolderEx(new FolderItem { Source = path }, dboperations) };
        }

        public FolderEx(FolderItem folder, IDbOperations dboperations)
        {
            _dbOperations = dboperations;
            Mark = folder;
        }

        #endregion

        #region Interface

        /// <summary>
        /// Virtual, so derived types can report another datatype.
        /// </summary>
        public virtual EnumsConsts.eDatatypes Datatype
        {
            get
            {
                return EnumsConsts.eDatatypes.Folder;
            }
        }

        /// <summary>
        /// At a root directory Path.GetDirectoryName returns null, which gives a FolderItem with a
        /// null Source.
        /// </summary>
        public IMarkEx ParentFolder
        {
            get
            {
                return new FolderEx(new FolderItem { Source = Path.GetDirectoryName(Mark.Source) }, _dbOperations);
            }
        }

        /// <summary>
        /// Each source keeps its file name and extension in this folder. With duplicate set, the
        /// localized duplicate text is added before the extension, so trip.db becomes "trip " plus
        /// that text plus ".db". The loop stops at the first source without a path, and later items
        /// are not processed.
        /// </summary>
        public async Task CopyMoveFiles(Selection source_selection, bool movefile, bool duplicate)
        {
            var destination = Mark.Source;
            foreach (var source in source_selection)
            {
                var sourcefile = source.Mark.Source;
                if (string.IsNullOrEmpty(sourcefile))
                    return;
                var filename = Path.GetFileNameWithoutExtension(sourcefile);
                var ext = Path.GetExtension(sourcefile);

                if(duplicate)
                {
                    filename += " "+Localization.AppResources.TextDuplicate;
                }

                var sourcepath = Path.Combine(destination, filename + ext);

                _dbOperations.CopyDb(sourcefile, sourcepath, movefile);
            }
        }

        /// <summary>
        /// Builds the path the folder would have under its current Name in the same parent
        /// directory. If that matches Source ignoring case, nothing happens; otherwise only Source
        /// is set to it.
        /// </summary>
        public async Task Save(bool full_save)
        {
            // Did Name change?
            var newpath = Path.Combine(Path.GetDirectoryName(Mark.Source), Mark.Name);
            if(Extensions.EqualCaseInvariant(newpath ,Mark.Source))
            {
                return;         // No
            }
            try
            {
                Mark.Source = newpath;
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Folders always report writable.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }


        public IMark Mark { get; set; }

        public ViewModel Viewmodel { get; set; }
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
