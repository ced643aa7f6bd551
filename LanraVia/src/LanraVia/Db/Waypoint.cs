using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Qmv;
using SQLite;
using System;
using System.ComponentModel;

namespace LanraVia.Db
{
    /// <summary>
    /// Db record of a waypoint; base of PoiMark.
    /// </summary>
    public class Waypoint : IMark, IMarkPoint, IMarkStyle, INotifyPropertyChanged
    {
        /// <summary>
        /// Flag bits of waypoints and route waypoints (Flags column).
        /// </summary>
        [Flags]
        public enum eFlags
        {
            /// <summary>Shaping point of a route (GPX trp:ShapingPoint).</summary>
            IntermediatePoint = 0x10000,
            /// <summary>Start point of a roundtrip route.</summary>
            StartpointRoundtrip = 0x20000,
            /// <summary>Not a station: an instruction or track-following point of a route.</summary>
            WpNoRelevance = 0x40000,
            /// <summary>Via point drawn with a picture (roadbook) symbol.</summary>
            Bmp = 0x80000,
            /// <summary>Point of a flight route whose name is not shown in the route list.</summary>
            FlightpointName = 0x100000,
            /// <summary>Location shared by a live-location server (Source names the server and key).</summary>
            SharedLocation = 0x4000000,
        }

        //
        // IMarkStyle
        //
        public int Color1 { get; set; }
        public int Color2 { get; set; }
        public int Size1 { get; set; }
        public int Size2 { get; set; }
        public string Symbol { get; set; }
        public int Flagstyle { get; set; }

        MarkStyleEx _markstyleex;
        [Ignore]
        public MarkStyleEx MarkStyleEx { get { DbHelper.GetFromDbXml(MarkStyleExXml, ref _markstyleex); return _markstyleex; } set { _markstyleex = value; MarkStyleExXml = DbHelper.WriteToDbXml(_markstyleex); } }
        public string MarkStyleExXml { get; set; }

        //
        // IMark
        //
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        string _name;
        [Indexed]
        public virtual string Name { get { return _name; } set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }

        string _info;
        public string Info { get { return _info; } set { if (value != _info) { _info = value; NotifyPropertyChanged("Info"); } } }

        public string Summary { get; set; }
        public string Source { get; set; }
        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }

        bool _visible;
        [Indexed]
        public bool Visible { get { return _visible; } set { if (value != _visible) { _visible = value; NotifyPropertyChanged("Visible"); } } }

        [Ignore]
        public bool Selected { get; set; }

        /// <summary>
        /// The name was taken from the MOB counter (AppSettings.MobNameNextNumber), which moves on
        /// when the waypoint is saved.
        /// </summary>
        [Ignore]
        public bool MobSaveAutoIncrement { get; set; }

        public DateTime Datetime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        /// <summary>
        /// Shallow copy with Id and IdCat cleared, so it saves as a new waypoint.
        /// </summary>
        [Ignore]
        public IMark Clone
        {
            get
            {
                var o = (Waypoint)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                return o;
            }
        }

        [Ignore]
        public Links Links { get { return Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        public byte[] Sketch { get; set; }

        //
        // IMarkPoint
        //
        [Indexed]
        public double Lat { get; set; }
        [Indexed]
        public double Lon { get; set; }
        public double Alt { get; set; }
        public double Depth { get; set; }
        public double Course { get; set; }
        public double Speed { get; set; }

        /// <summary>
        /// A waypoint stands alone: no parent, no position, no totals.
        /// </summary>
        [Ignore]
        public int IdParent { get; set; }
        [Ignore]
        public int Pos { get; set; }
        [Ignore]
        public double TotalMeters { get; set; }
        [Ignore]
        public double TotalSeconds { get; set; }

        [Ignore]
        public Coordinate Coordinate { get { return new Coordinate(Lat, Lon, Alt, Course, Speed, Datetime, 0, 0, Depth); } set { Lat = value.Latitude; Lon = value.Longitude; Alt = value.Altitude; Speed = value.Speed; Course = value.Course; Datetime = value.Datetime; Depth = value.Depth; } }

        //
        // own
        //

        /// <summary>
        /// The vector-map POI this waypoint was made from, if any.
        /// </summary>
        [Ignore]
        public Poi Tag { get; set; }

        [Ignore]
        public bool IsSharedLocation => Flags.IsFlagSet((int)eFlags.SharedLocation);

        /// <summary>
        /// New route waypoint at this place with name, info, links and style (no id, no flags).
        /// </summary>
        [Ignore]
        public RouteWaypoint ToRwp
        {
            get
            {
                var rwp = new RouteWaypoint { Name = Name, Coordinate = Coordinate, Info = Info, Links = Links };
                this.CopyStyleToStyle(rwp);
                return rwp;
            }
        }

        /// <summary>
        /// The POI this waypoint came from, or a new one at its place with its info.
        /// </summary>
        public Poi ToPoi(long id)
        {
            if (Tag != null) return Tag;
            return new Poi { Id = id, Lat = Lat, Lon = Lon, Info = Info };
        }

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
}
