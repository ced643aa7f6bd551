/*
 * Route is a sqlite-net row type for a planned route. Its plain properties become table columns,
 * while the [Ignore] properties hold either in-memory state or typed views over string columns.
 * MarkStyleEx, Statistics, Links and Profile are read through their XML column, and assigning them
 * rewrites that column. Links and Profile build a new object on every read, so edits to one
 * persist only when it is assigned back. Name, Info, Visible, Selected, Summary, Datetime and
 * DatetimeMode raise PropertyChanged only when the assigned value differs.
 */
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using SQLite;
using System;
using System.ComponentModel;

namespace LanraVia.Db
{
    public class Route : IMark, IMarkStyle, INotifyPropertyChanged, Statistic.IStatistic
    {
        MarkStyleEx _markstyleex;
        // IMark
        public int Color1 { get; set; }
        public int Color2 { get; set; }
        public int Size1 { get; set; }
        public int Size2 { get; set; }
        public string Symbol { get; set; }
        public int Flagstyle { get; set; }

        /// <summary>
        /// The getter passes MarkStyleExXml and the cached field by ref to DbHelper.GetFromDbXml
        /// and returns what the field holds afterwards. The setter updates both the field and
        /// MarkStyleExXml, and MarkStyleExXml is the value sqlite-net persists.
        /// </summary>
        [Ignore]
        public MarkStyleEx MarkStyleEx { get { DbHelper.GetFromDbXml(MarkStyleExXml, ref _markstyleex); return _markstyleex; } set { _markstyleex = value; MarkStyleExXml = DbHelper.WriteToDbXml(_markstyleex); } }
        public string MarkStyleExXml { get; set; }

        int _id;
        [PrimaryKey, AutoIncrement]
        public int Id { get { return _id; } set { _id = value; } }

        [Indexed]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        string _name;
        [Indexed]
        public string Name
        {
            get { return _name; }
            set
            {
                // Assigning the current name raises no event, so bindings are not refreshed for
                // no-op writes.
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        string _info;
        public string Info { get { return _info; } set { if (value != _info) { _info = value; NotifyPropertyChanged("Info"); } } }

        bool _visible;
        [Indexed]
        public bool Visible
        {
            get { return _visible; }
            set
            {
                if (value != _visible)
                {
                    _visible = value;
                    NotifyPropertyChanged("Visible");
                }
            }
        }

        bool _selected;
        [Ignore]
        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (value != _selected) { _selected = value; NotifyPropertyChanged("Selected"); }
            }
        }

        string _summary;
        public string Summary { get { return _summary; } set { if (value != _summary) { _summary = value; NotifyPropertyChanged("Summary"); } } }
        public string Source { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }

        DateTime _datetime;
        public DateTime Datetime { get { return _datetime; } set { if (_datetime != value) { _datetime = value; NotifyPropertyChanged("Datetime"); } } }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        [Ignore]
        public DateTime DatetimeLocal { get { return default(DateTime); } }

        [Ignore]
        public IMark Clone
        {
            get
            {
                // MemberwiseClone copies shallowly, so Navitrack, the XML strings and the
                // PropertyChanged subscribers are shared with the original. Id and IdCat are
                // cleared so the copy is not tied to the original's row or category.
                var o = (IMark)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                return o;
            }
        }

        [Ignore]
        public LanraVia.Db.Links Links { get { return LanraVia.Db.Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        // path
        public byte[] Navitrack { get; set; }

        /// <summary>
        /// Qmr is not persisted, so the Flags fallback in Profile can use it only while it has been
        /// set on this instance.
        /// </summary>
        [Ignore]
        public string Qmr { get; set; }  // waypoints as QMR style list

        public string ProfileInfoXml { get; set; }
        [Ignore]
        public Profile Profile
        {
            get
            {
                // The stored XML is tried first. If it is empty or yields null and Flags is
                // non-zero, a Profile is built from Flags and Qmr and written back to
                // ProfileInfoXml, so later reads take the XML path. With Flags 0 and no usable
                // XML, a default Profile is returned and nothing is written.
                Profile p = null;
                if (!string.IsNullOrEmpty(ProfileInfoXml))
                    p = HelperX.DeserialiseXmlString<Profile>(ProfileInfoXml, out var _);
                // backwards compat
                if (p == null && Flags != 0)
                {
                    p = new Profile(Flags, Qmr);
                    ProfileInfoXml = HelperX.SerialiseXmlString(p, out var _);
                }
                if (p == null)
                {
                    p = new Profile();
                }
                return p;
            }
            set
            {
                // The getter builds a fresh Profile on every read, so edits to it reach
                // ProfileInfoXml only through this setter.
                ProfileInfoXml = HelperX.SerialiseXmlString(value, out var _);
            }
        }

        int _datetimeMode;
        public int DatetimeMode { get { return _datetimeMode; } set { if (_datetimeMode != value) { _datetimeMode = value; NotifyPropertyChanged("DatetimeMode"); } } }

        public double LengthMeters { get; set; }
        public double DurationSeconds { get; set; }

        public DateTime StartTime { get; set; }

        public int CountPoints { get; set; }

        Statistic.Statistics _moreStats;
        /// <summary>
        /// This follows the same pattern as MarkStyleEx: _moreStats goes by ref with StatisticsXml
        /// to DbHelper.GetFromDbXml on read, and the setter rewrites StatisticsXml.
        /// </summary>
        [Ignore]
        public Statistic.Statistics Statistics { get { DbHelper.GetFromDbXml(StatisticsXml, ref _moreStats); return _moreStats; } set { _moreStats = value; StatisticsXml = DbHelper.WriteToDbXml(_moreStats); } }
        public string StatisticsXml { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Route()
        {
        }

        public override string ToString()
        {
            return Name;
        }
    }

}
