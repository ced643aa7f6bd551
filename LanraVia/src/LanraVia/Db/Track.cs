/*
 * Track is a sqlite-net row for a recorded track. It has the same mark, style and link properties
 * as Route, plus totals such as length, duration, point count, ascent, descent, calories and
 * cadence. MarkStyleEx, Statistics and Links are typed views over their XML columns. Name, Info,
 * Visible, Selected and Summary raise PropertyChanged only when the value actually changes.
 */
using LanraVia.Navi;
using SQLite;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace LanraVia.Db
{
    public class Track : IMark, IMarkStyle, INotifyPropertyChanged, Statistic.IStatistic
    {
        MarkStyleEx _markstyleex;
        //
        // IMark
        //
        public int Color1 { get; set; }
        public int Color2 { get; set; }
        public int Size1 { get; set; }
        public int Size2 { get; set; }
        public string Symbol { get; set; }
        public int Flagstyle { get; set; }

        /// <summary>
        /// sqlite-net stores the XML column, not this property. The getter goes through
        /// DbHelper.GetFromDbXml with the cached field by ref, and the setter keeps the field and
        /// MarkStyleExXml in step.
        /// </summary>
        [Ignore]
        public MarkStyleEx MarkStyleEx { get { DbHelper.GetFromDbXml(MarkStyleExXml, ref _markstyleex); return _markstyleex; } set { _markstyleex = value; MarkStyleExXml = DbHelper.WriteToDbXml(_markstyleex); } }
        public string MarkStyleExXml { get; set; }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        string _name;
        [Indexed]
        public string Name {
            get { return _name; }
            set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } }
        }

        string _info;
        public string Info
        {
            get { return _info; }
            set { if (value != _info) { _info = value; NotifyPropertyChanged("Info"); } }
        }

        bool _visible;
        [Indexed]
        public bool Visible {
            get { return _visible; }
            set { if (value != _visible) { _visible = value; NotifyPropertyChanged("Visible"); } }
        }

        bool _selected;
        [Ignore]
        public bool Selected { get { return _selected; } set { if (value != _selected) { _selected = value; NotifyPropertyChanged("Selected"); } } }

        string _summary;
        public string Summary { get { return _summary; } set { if (value != _summary) { _summary = value; NotifyPropertyChanged("Summary"); } } }

        public string Source { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }

        public DateTime Datetime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        /// <summary>
        /// ToLocalTime treats a Datetime of unspecified kind as UTC and returns a Local-kind value
        /// unchanged, so the stored kind decides whether a shift is applied.
        /// </summary>
        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        [Ignore]
        public IMark Clone
        {
            get
            {
                // This is a shallow copy with Id and IdCat cleared so it can be stored as a new
                // row. The XML strings and the PropertyChanged subscribers are shared with the
                // original.
                var o = (IMark)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                return o;
            }
        }

        /// <summary>
        /// Each read builds a new Links object from LinksXml, so edits persist only when assigned
        /// back. Assigning null clears LinksXml.
        /// </summary>
        [Ignore]
        public LanraVia.Db.Links Links { get { return LanraVia.Db.Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // set by Tracks utils
        public double LengthMeters { get; set; }
        public double DurationSeconds { get; set; }
        public DateTime StartTime { get; set; }
        public int CountPoints { get; set; }

        /// <summary>
        /// _moreStats, declared below, is the cache that DbHelper.GetFromDbXml receives together
        /// with StatisticsXml; assigning rewrites StatisticsXml.
        /// </summary>
        [Ignore]
        public Statistic.Statistics Statistics { get { DbHelper.GetFromDbXml(StatisticsXml, ref _moreStats); return _moreStats; } set { _moreStats = value; StatisticsXml = DbHelper.WriteToDbXml(_moreStats); } }

        public string StatisticsXml { get; set; }

        Statistic.Statistics _moreStats;

        // ammount
        public int AscentMeters { get; set; }
        public int DescentMeters { get; set; }
        public int Calories { get; set; }
        public int AvgCadence { get; set; }

    }
}
