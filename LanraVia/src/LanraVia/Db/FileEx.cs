/*
 * Represents a database file, or a file with an external data provider, as an IMarkEx wrapping a
 * FileItem whose Source is the file path. The static Create methods build a one-element Selection.
 * One opens the database from a path through IDbOperations; the other uses a view model that is
 * already open. Renaming, copying and read-only changes all go through the injected IDbOperations,
 * which Create(ViewModel) leaves null. ReadFileAsBytes fills Data and Filename from the local
 * file, and WriteBytesToFile writes those two back out into another folder.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using LanraVia.Qmv;
using System;
using System.IO;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class FileEx : IMarkEx, IComparable
    {
        #region Properties
        /// <summary>
        /// Supplies open, copy/move and read-only operations for database files; null for instances
        /// built from a view model.
        /// </summary>
        IDbOperations _dbOperations;
        public IMark Mark { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Opens the database at the given path through dboperations and wraps the returned view
        /// model with a FileItem whose Source is that path.
        /// </summary>
        public static Selection Create(string file, IDbOperations dboperations)
        {
            var fileEx = new FileEx(new FileItem { Source = file }, dboperations.OpenDatabase(file, false), dboperations);
            return new Selection { fileEx };
        }

        /// <summary>
        /// Takes path and name from the view model and reads file properties from the path; no
        /// IDbOperations is attached.
        /// </summary>
        public static Selection Create(ViewModel viewmodel)
        {
            var fileEx = new FileEx(new FileItem { Source = viewmodel.Path, Name=viewmodel.Name, Properties = new Files.FileProperties(viewmodel.Path) }, viewmodel,null);
            return new Selection { fileEx };
        }

        public FileEx(FileItem file, ViewModel viewmodel, IDbOperations dboperations)
        {
            Mark = file;
            Viewmodel = viewmodel;
            _dbOperations = dboperations;
        }

        #endregion

        #region Interface

        /// <summary>
        /// An external data provider on the FileItem makes it a cloud file; otherwise it counts as
        /// a local database.
        /// </summary>
        public EnumsConsts.eDatatypes Datatype
        {
            get
            {
                if ((Mark as FileItem).ExternalDataProvider != null)
                    return EnumsConsts.eDatatypes.CloudFile;
                return EnumsConsts.eDatatypes.Database;
            }
        }

        /// <summary>
        /// A new FolderEx for the directory that contains the file, sharing the same IDbOperations.
        /// </summary>
        public IMarkEx ParentFolder
        {
            get
            {
                return new FolderEx(new FolderItem { Source = Path.GetDirectoryName(Mark.Source) }, _dbOperations);
            }
        }

        public void CopyMoveFile(string newpathname, bool movefile)
        {
            _dbOperations.CopyDb(Mark.Source, newpathname, movefile);
        }

        /// <summary>
        /// Applies a rename. The target keeps the folder and extension of Source but takes
        /// Mark.Name as the file name, so /data/old.db with Name trip gives /data/trip.db. The file
        /// is moved through CopyDb with the move flag, and Source changes only when that call
        /// reports success. The comparison is case-sensitive, so a change of letter case alone also
        /// triggers a move.
        /// </summary>
        public async Task Save(bool full_save)
        {
            var newfolder = Path.GetDirectoryName(Mark.Source);
            var ext = Path.GetExtension(Mark.Source);
            var newpath = Path.Combine(newfolder, Mark.Name + ext);

            if (Mark.Source != newpath)
            {
                if (_dbOperations.CopyDb(Mark.Source, newpath, true))
                {
                    Mark.Source = newpath;
                }
            }
        }

        /// <summary>
        /// Updates the in-memory properties first, then the file itself through IDbOperations.
        /// </summary>
        public void SetReadonly(bool read_only)
        {
            (Mark as FileItem).Properties.ReadOnly = read_only;
            _dbOperations.SetReadonly(Mark.Source, read_only);
        }

        public bool IsReadOnly
        {
            get
            {
                // Missing properties count as read-only.
                return (Mark as FileItem).Properties == null || (Mark as FileItem).Properties.ReadOnly;
            }
        }
        public byte[] Data { get; set; }
        public string Filename { get; set; }
        /// <summary>
        /// Loads the local file into Data and Filename only when it exists; otherwise both keep
        /// their previous values. The view model's connection is disposed before the bytes are
        /// read.
        /// </summary>
        public void ReadFileAsBytes()
        {
            try
            {
                var path = (Mark as FileItem).Properties?.LocalPathFile;
                if (File.Exists(path))
                {
                    Viewmodel.GetConenction().Dispose();
                    Filename = Path.GetFileName(path);
                    Data = File.ReadAllBytes(path);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Writes Data into infolder under the file name part of Filename and returns the full
        /// path. If a file of that name already exists, it throws with a localized message and
        /// writes nothing.
        /// </summary>
        public string WriteBytesToFile(string infolder)
        {
            try
            {
                var name = Path.GetFileName(Filename);
                var file = Path.Combine(infolder, name);
                if (File.Exists(file))
                {
                    throw new Exception(AppResources.MessageFileExists + "\n" + name);
                }

                File.WriteAllBytes(file, Data);
                return file;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// JsonIgnore keeps the view model and the runtime-only members below out of
        /// Newtonsoft.Json serialization.
        /// </summary>
        [JsonIgnore]
        public ViewModel Viewmodel { get; set; }
        [JsonIgnore]
        public LanraVia.Geo.Segments Track { get; set; }
        [JsonIgnore]
        public LocationArea BoundingBox { get; }

        [JsonIgnore]
        public VectorMap VectorMap { get; set; }

        [JsonIgnore]
        public bool Hidden { get; set; }
        [JsonIgnore]
        public string Name2 { get; set; }
        [JsonIgnore]
        public bool NeedRecalc { get; set; }
        [JsonIgnore]
        public long ID { get; set; }
        [JsonIgnore]
        public LocationVector Vector { get; set; }
        [JsonIgnore]
        public MouseHit MouseHit { get; set; }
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
                return null;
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
        /// Orders by mark name. When obj has no mark name, string.CompareTo treats null as smaller,
        /// so this instance sorts after it.
        /// </summary>
        public int CompareTo(object obj)
        {
            return Mark.Name.CompareTo((obj as IMarkEx)?.Mark?.Name);
        }
        #endregion

    }
}
