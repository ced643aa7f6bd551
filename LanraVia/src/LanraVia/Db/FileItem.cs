using LanraVia.Files;
using System;

namespace LanraVia.Db
{
    /// <summary>
    /// A database file as a mark (file browser, open databases). Source is the file path.
    /// </summary>
    public class FileItem : IMark
    {
        public int Id { get; set; }
        public int IdCat { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Source { get; set; }
        public string Summary { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }
        public bool Visible { get; set; }
        public bool Selected { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime DatetimeLocal { get { return Modified.ToLocalTime(); } }
        public Links Links { get; set; }

        public IMark Clone { get { return (IMark)MemberwiseClone(); } }

        public FileProperties Properties { get; set; }

        /// <summary>
        /// One of the app's own databases (not deletable or renamable by the user).
        /// </summary>
        public bool IsStandardDb { get; set; }

        /// <summary>
        /// Set when the file lives on a device or in a cloud.
        /// </summary>
        public IExternalDataProvider ExternalDataProvider { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A folder as a mark; Source is its path, Connection set for cloud/ftp folders.
    /// </summary>
    public class FolderItem : IMark
    {
        public int Id { get; set; }
        public int IdCat { get; set; }
        string _name;
        /// <summary>
        /// Without an own name, the last part of the path.
        /// </summary>
        public string Name { get { return _name ?? System.IO.Path.GetFileName(Source); } set { _name = value; } }
        public string Info { get; set; }
        public string Source { get; set; }
        public string Summary { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }
        public bool Visible { get; set; }
        public bool Selected { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime DatetimeLocal { get { return Modified.ToLocalTime(); } }
        public Links Links { get; set; }

        public IMark Clone { get { return (IMark)MemberwiseClone(); } }

        public Connection Connection { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A connected GPS device (or app folder) that marks are exchanged with.
    /// </summary>
    public class GpsDevice : IMark
    {
        public int Id { get; set; }
        public int IdCat { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
        public string Source { get; set; }
        public string Summary { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }
        public bool Visible { get; set; }
        public bool Selected { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public DateTime DatetimeLocal { get { return default(DateTime); } }
        public Links Links { get; set; }

        public IMark Clone { get { return (IMark)MemberwiseClone(); } }

        public IExternalDataProvider ExternalDataProvider { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
