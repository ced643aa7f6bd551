/*
 * RouteWaypoint is a sqlite-net row for one point of a route, stored with indexed IdParent and Pos
 * columns. IdCat is kept in memory only. Bits in Flags mark intermediate points, round-trip start
 * points and points of no relevance. Maneuver packs a maneuver type and a roundabout exit into one
 * integer column. Summary and Coordinate are computed from stored fields, and Info, TotalMeters
 * and PauseSeconds raise PropertyChanged when they change.
 */
using Newtonsoft.Json;
using LanraVia.Geo;
using LanraVia.Navi;
using SQLite;
using static LanraVia.Db.Waypoint;
using System;
using System.ComponentModel;

namespace LanraVia.Db
{
    /// <summary>
    /// <para>Specialized but also super-flexible waypoint for use in RouteMarks only.</para>
    /// <para>Does not stand alone, does not show on its own, does not show as a normal waypoint.
    /// The list in its route may be per-bike just like for the route's track. No Satnav. No Qmi.</para>
    /// </summary>
    public class RouteWaypoint : IMark, IMarkPoint, IMarkStyle, INotifyPropertyChanged
    {
        //
        // IMark
        //
        public Int32 Color1 { get; set; }
        public Int32 Color2 { get; set; }
        public Int32 Size1 { get; set; }
        public Int32 Size2 { get; set; }
        private string _sym;
        public string Symbol { get { return _sym; } set { _sym = value; } }
        public int Flagstyle { get; set; }
        MarkStyleEx _markstyleex;
        [Ignore]
        public MarkStyleEx MarkStyleEx { get { DbHelper.GetFromDbXml(MarkStyleExXml, ref _markstyleex); return _markstyleex; } set { _markstyleex = value; MarkStyleExXml = DbHelper.WriteToDbXml(_markstyleex); } }
        public string MarkStyleExXml { get; set; }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Ignore]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        [Indexed]
        public string Name { get; set; }

        string _info;
        public string Info { get { return _info; } set { if (value != _info) { _info = value; NotifyPropertyChanged("Info"); } } }

        /// <summary>
        /// Summary is computed on every read and never stored. With both totals at 0 it is the
        /// literal "0"; otherwise it is the formatted distance and duration joined by a space.
        /// Assigned values are discarded.
        /// </summary>
        [Ignore]
        public string Summary { get { return (TotalMeters != 0 || TotalSeconds != 0) ? $"{Units.ToStringDist(TotalMeters)} {Units.ToStringDuration(TotalSeconds, true)}" : "0"; } set { } }

        public string Source { get; set; }

        public bool Visible { get; set; }

        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        [Ignore]
        public IMark Clone
        {
            get
            {
                // This is a shallow copy with Id, IdCat and IdParent cleared, so it can be
                // inserted as a new row with parent 0. The RbImage, RbData and Sketch arrays and
                // the PropertyChanged subscribers stay shared with the original.
                var o = (RouteWaypoint)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                o.IdParent = 0;
                return o;
            }
        }

        [Ignore]
        public bool Selected { get; set; }

        //
        // own 
        //

        [Indexed]
        public int Pos { get; set; }

        [Indexed]
        public int IdParent { get; set; }

        [Indexed]
        public Double Lat { get; set; }

        [Indexed]
        public Double Lon { get; set; }

        public Double Alt { get; set; }
        public Double Depth { get; set; }

        public Double Course { get; set; }
        public Double Speed { get; set; }
        public DateTime Datetime { get; set; }

        double _totalMeters;
        /// <summary>
        /// Changes of 0.1 m or less are ignored and raise no event. Starting from 100.0, assigning
        /// 100.05 keeps 100.0, while assigning 100.2 is stored and notified.
        /// </summary>
        public Double TotalMeters { get { return _totalMeters; } set { if (Math.Abs(value - _totalMeters) > 0.1) { _totalMeters = value; NotifyPropertyChanged("TotalMeters"); } } }
        public Double TotalSeconds { get; set; }

        /// <summary>
        /// Each read builds a new Coordinate from the columns, so changing the returned object has
        /// no effect until it is assigned back. The setter copies latitude, longitude, altitude,
        /// speed, course, datetime and depth.
        /// </summary>
        [Ignore]
        public Coordinate Coordinate { get { return new Coordinate(Lat, Lon, Alt, Course, Speed, Datetime, 0, 0, Depth); } set { Lat = value.Latitude; Lon = value.Longitude; Alt = value.Altitude; Speed = value.Speed; Course = value.Course; Datetime = value.Datetime; Depth = value.Depth; } }

        // some images returnd from various find pubic transport routing
        public byte[] RbImage { get; set; }
        public byte[] RbData { get; set; }

        public byte[] Sketch { get; set; }

        /// <summary>
        /// These are byte positions inside Maneuver. BitConverter uses the machine's byte order,
        /// and on little-endian platforms index 0 is the low byte.
        /// </summary>
        readonly int IndexManeuver = 0;
        readonly int IndexRoundaboutExit = 1;

        /// <summary>
        /// The setter rewrites one byte and keeps the others. With Maneuver 0x0305 on
        /// little-endian, ManeuverType reads 5 and ManeuverRoundaboutExit reads 3, and setting the
        /// exit to 2 gives 0x0205.
        /// </summary>
        [Ignore]
        public eManeuver ManeuverType
        {
            get { return (eManeuver)BitConverter.GetBytes(Maneuver)[IndexManeuver]; }
            set { var valarr = BitConverter.GetBytes(Maneuver); valarr[IndexManeuver] = (byte)value; Maneuver = BitConverter.ToInt32(valarr, 0); }
        }

        /// <summary>
        /// The value is cast to byte, so only 0 to 255 survive unchanged; assigning 258 stores 2.
        /// </summary>
        [Ignore]
        public int ManeuverRoundaboutExit
        {
            get { return BitConverter.GetBytes(Maneuver)[IndexRoundaboutExit]; }
            set { var valarr = BitConverter.GetBytes(Maneuver); valarr[IndexRoundaboutExit] = (byte)value; Maneuver = BitConverter.ToInt32(valarr, 0); }
        }

        public int Maneuver { get; set; }

        // not a station: normal relevant point or timing crosser
        public bool IsRelevant => Flags.IsFlagNotSet((int)Waypoint.eFlags.WpNoRelevance);

        /// <summary>
        /// The bit is changed on a local copy, and the copy is written back to Flags in one
        /// assignment.
        /// </summary>
        [Ignore]
        public bool IsIntermediatePoint { get => Flags.IsFlagSet((int)eFlags.IntermediatePoint); set { var flags = Flags; flags.FlagSet((int)eFlags.IntermediatePoint, value); Flags = flags; } }

        [Ignore]
        public bool IsStartpointRoundtrip
        {
            get => Flags.IsFlagSet((int)eFlags.StartpointRoundtrip);
            set
            {
                var flags = Flags; flags.FlagSet((int)eFlags.StartpointRoundtrip, value); Flags = flags;
                // Clearing the round-trip start also resets TotalMeters and Course to 0.
                // TotalMeters goes through its own setter, so a previous value within 0.1 m of 0
                // stays as it was.
                if (!value)
                {
                    TotalMeters = 0;
                    Course = 0;
                }
            }
        }

        /// <summary>
        /// Clears the intermediate-point and no-relevance bits together with one write to Flags, so
        /// the point counts as relevant afterwards.
        /// </summary>
        public void MakeStation()
        {
            var flags = Flags;
            flags.FlagClear((int)eFlags.IntermediatePoint);
            flags.FlagClear((int)Waypoint.eFlags.WpNoRelevance);
            Flags = flags;
        }

        int _pause;
        /// <summary>
        /// pause ammount in seconds: pos * delta seconds per second.
        /// </summary>
        public int PauseSeconds { get { return _pause; } set { if (_pause != value) { _pause = value; NotifyPropertyChanged("PauseSeconds"); } } }

        [Ignore]
        public Links Links { get { return LanraVia.Db.Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        public override string ToString()
        {
            // Unlike Summary, this always includes distance and duration, even when both are 0.
            return Name + " " + Units.ToStringDist(TotalMeters) + " " + Units.ToStringDuration(TotalSeconds, true) + " " + Info;
        }
    }
}
