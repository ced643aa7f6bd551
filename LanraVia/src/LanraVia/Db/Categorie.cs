/*
 * Describes a category record stored through SQLite-net. Properties without [Ignore] become table
 * columns, while the [Ignore]d ones exist only to satisfy IMark and stay in memory. Name is the
 * only property that raises PropertyChanged, and only when the new value differs, so bound views
 * refresh on renames. Links are persisted as XML text in LinksXml and rebuilt on every read of
 * Links, so changing a returned Links object changes nothing until it is assigned back. Clone
 * yields a new category carrying only Name, Info and Datatype.
 */
using System;
using Newtonsoft.Json;
using SQLite;
using System.ComponentModel;

namespace LanraVia.Db
{
    public class Categorie : IMark, INotifyPropertyChanged
    {
        string _name;

        [PrimaryKey, AutoIncrement]
        public int Id { set; get; }

        [Indexed]
        public bool Deleted { get; set; }

        [Indexed]
        public string Name
        {
            get { return _name; }
            set
            {
                // The equality check suppresses the event when the same name is assigned again,
                // including null over null.
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        [Indexed]
        public int Flags { get; set; }

        public DateTime Modified { get; set; }

        public DateTime Created { get; set; }

        [Ignore]
        public int IdCat { get; set; }

        public string Info { get; set; }

        [Ignore]
        public string Source { get; set; }

        [Ignore]
        public string Summary { get; set; }

        [Ignore]
        public bool Visible { get; set; }

        [Ignore]
        public int Rating { get; set; }

        [Ignore]
        public int Layer { get; set; }

        [Ignore]
        public DateTime Datetime { get; set; }

        [Ignore]
        public DateTime DatetimeLocal { get { return default(DateTime); } }

        [Ignore]
        public IMark Clone
        {
            // Id stays 0 and Deleted, Flags and LinksXml keep their defaults, so the copy is not
            // tied to this record's key or links.
            get { return new Categorie() { Name = this.Name, Info = this.Info, Datatype = Datatype }; }
        }

        /// <summary>
        /// Liefert die Gesamtes Linkobjekt dieses Objektes zurück
        /// </summary>
        [Ignore]
        public Links Links
        {
            // Parses LinksXml afresh on each get; assigning null stores null in LinksXml.
            get { return Links.Create(LinksXml); }
            set { LinksXml = value?.ToXml(); }
        }

        public string LinksXml { get; set; }



        [Ignore]
        public bool Selected { get; set; }

        public EnumsConsts.eDatatypes Datatype { get; set; }

        [Ignore]
        public int CountRecords { get; set; }


        [Ignore]
        public bool IsActive { get; set; }


        /// <summary>
        /// NotifyPropertyChanged 
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
