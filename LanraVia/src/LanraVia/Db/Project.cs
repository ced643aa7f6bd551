using SQLite;
using System;
using System.ComponentModel;

namespace LanraVia.Db
{
    /// <summary>
    /// Db record of a project: a saved set of map windows with their marks (ProjectItem rows).
    /// </summary>
    public class Project : IMark, INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        string _name;
        [Indexed]
        public string Name { get { return _name; } set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }

        public string Info { get; set; }
        public string Source { get; set; }
        public string Summary { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }
        public bool Visible { get; set; }

        [Ignore]
        public bool Selected { get; set; }

        public DateTime Datetime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        [Ignore]
        public IMark Clone
        {
            get
            {
                var o = (Project)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                return o;
            }
        }

        [Ignore]
        public Links Links { get { return Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Db record of one entry of a project: the mark it stands for (RelativeUid), the map window it
    /// belongs to and whether it is that window's main map or cursor.
    /// </summary>
    public class ProjectItem : IMark
    {
        const int FlagMainmap = 0x1;
        const int FlagCursor = 0x2;

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Id of the project.
        /// </summary>
        [Indexed]
        public int IdParent { get; set; }

        [Indexed]
        public int Pos { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        public string Name { get; set; }
        public string Info { get; set; }

        /// <summary>
        /// UID string of the mark with its path relative to the app folder.
        /// </summary>
        public string RelativeUid { get; set; }

        public int MapwindowIndex { get; set; }
        public bool Visible { get; set; }
        [Ignore] public bool Selected { get; set; }
        public int Flags { get; set; }
        public int Layer { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        [Ignore]
        public bool IsMainmap { get { return (Flags & FlagMainmap) != 0; } set { Flags = value ? Flags | FlagMainmap : Flags & ~FlagMainmap; } }

        [Ignore]
        public bool IsCursor { get { return (Flags & FlagCursor) != 0; } set { Flags = value ? Flags | FlagCursor : Flags & ~FlagCursor; } }

        /// <summary>
        /// Neither the main map nor the cursor.
        /// </summary>
        [Ignore]
        public bool IsNormalMark => !IsMainmap && !IsCursor;

        [Ignore]
        public int IdCat { get; set; }
        [Ignore]
        public string Source { get; set; }
        [Ignore]
        public string Summary { get; set; }
        [Ignore]
        public int Rating { get; set; }
        [Ignore]
        public DateTime DatetimeLocal { get { return default(DateTime); } }
        [Ignore]
        public Links Links { get; set; }

        /// <summary>
        /// Copy with Id and IdParent cleared, to be saved under a project.
        /// </summary>
        [Ignore]
        public IMark Clone
        {
            get
            {
                var o = (ProjectItem)MemberwiseClone();
                o.Id = 0;
                o.IdParent = 0;
                return o;
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
