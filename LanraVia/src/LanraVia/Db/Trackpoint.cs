/*
 * Trackpoint is a sqlite-net row for one recorded point, holding position, time, running totals
 * and sensor readings. Besides the attribute mapping, it carries hand-written SQL: a column list
 * for selects and an INSERT statement whose placeholders are filled from SqlInsertIntoArgs. The
 * IMark members marked [Ignore], such as Source, Summary, IdCat and Visible, are not stored. Name
 * is derived from Pos, and its setter discards values.
 */
using LanraVia.Geo;
using SQLite;
using System;

namespace LanraVia.Db
{
    public class Trackpoint : IMarkPoint, IMark
    {
        /// <summary>
        /// This lower-case column list relies on SQLite column names being case-insensitive. It
        /// covers 17 columns and leaves out depth, temperature, pressure, surface and deleted.
        /// </summary>
        public static string SqlSelectAll => "id,idparent,pos,lat,lon,alt,fp,datetime,speed,course,flags,totalmeters,totalseconds,heartbeatsperminute,stepsperminute,info,linksxml";
        /// <summary>
        /// The 19 columns here must stay in the same order as the 19 values in SqlInsertIntoArgs
        /// and match the 19 placeholders. Id is left out so SQLite assigns it.
        /// </summary>
        public static string SqlInsertInto => "INSERT INTO Trackpoint (Pos,IdParent,Lat,Lon,Alt,Depth,Course,Speed,Datetime,Info,LinksXml,Flags,Fp,HeartBeatsPerMinute,StepsPerMinute,Temperature,Pressure,TotalMeters,TotalSeconds) VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)";
        public object[] SqlInsertIntoArgs => new object[] { Pos, IdParent, Lat, Lon, Alt, Depth, Course, Speed, Datetime, Info, LinksXml, Flags, Fp, HeartBeatsPerMinute, StepsPerMinute, Temperature, Pressure, TotalMeters, TotalSeconds };

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int Pos { get; set; }

        [Indexed]
        public int IdParent { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        [Indexed]
        public Double Lat { get; set; }

        [Indexed]
        public Double Lon { get; set; }

        public Double Alt { get; set; }
        public Double Depth { get; set; }

        public Double Course { get; set; }
        public Double Speed { get; set; }
        public DateTime Datetime { get; set; }
        public Double TotalMeters { get; set; }
        public Double TotalSeconds { get; set; }

        [Ignore]
        public Coordinate Coordinate { get { return new Coordinate(Lat, Lon, Alt, Course, Speed, Datetime, 0, 0, Depth); } set { Lat = value.Latitude; Lon = value.Longitude; Alt = value.Altitude; Speed = value.Speed; Course = value.Course; Datetime = value.Datetime; Depth = value.Depth; } }

        [Ignore]
        public string Name { get { return "#" + Pos.ToString(); } set { } }
        
        // Waypoint is more for waypoints, this is more for trackpoints.
        // Various Info which may grow. Xcross is "T/S/m{tag}" for some reason
        public string Info { get; set; }
        public int Flags { get; set; }

        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        [Ignore]
        public IMark Clone
        {
            get
            {
                // This is a shallow copy with Id and IdParent cleared so it can be inserted as a
                // new point. IdCat is not a column and is left as it is.
                var o = (Trackpoint)MemberwiseClone();
                o.Id = 0;
                o.IdParent = 0;
                return o;
            }
        }

        [Ignore]
        public LanraVia.Db.Links Links { get { return LanraVia.Db.Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        //
        // Routing stuff
        //
        public bool Fp { get; set; }

        //
        // sensor data
        //
        public ushort HeartBeatsPerMinute { get; set; }
        public ushort StepsPerMinute { get; set; }
        public float Temperature { get; set; }
        public float Pressure { get; set; }
        [Ignore]
        public bool Passed { get; set; }  // for the charting

        /// <summary>
        /// A leading "-" marks points with Fp set: Pos 12 with Fp true starts with "-12", otherwise
        /// with "12". ListInfo2 below is the same text without the coordinate.
        /// </summary>
        [Ignore]
        public string ListInfo => $"{((Fp ? "-" : "") + Pos)}  {DatetimeLocal.ToString()}  {Units.ToStringSpeed(Speed)} {Units.ToStringCourse(Course)} {Units.ToStringAlt(Alt)} {Coordinatesystems.ToStringCoo(Coordinate)}";

        [Ignore]
        public string ListInfo2 => $"{((Fp ? "-" : "") + Pos)}  {DatetimeLocal.ToString()}  {Units.ToStringSpeed(Speed)} {Units.ToStringCourse(Course)} {Units.ToStringAlt(Alt)}";

        // everything WP does not have

        public string Surface { get; set; } // tag %
        [Ignore]
        public string Source { get; set; }       // property of the parent track
        [Ignore]
        public string Summary { get; set; }


        [Ignore]
        public int IdCat { get; set; }

        [Ignore]
        public bool Visible { get; set; }
        [Ignore]
        public bool Selected { get; set; }

        [Ignore]
        public int Rating { get; set; }
        [Ignore]
        public int Layer { get; set; }

        [Ignore]
        public DateTime Modified { get; set; }
        [Ignore]
        public DateTime Created { get; set; }

        public override string ToString()
        {
            // Starts from "#Pos" and passes each further part to HelperX.AddToString with ", "
            // only when it carries information. The date is added only past year 1900, so a
            // default DateTime is skipped. Speed, altitude and totals are added only when above 0,
            // so an altitude at or below 0 is left out. For example, Pos 5 with only Alt 230 gives
            // "#5, " followed by the formatted altitude.
            var str = "#" + Pos.ToString();
            if (DatetimeLocal.Year > 1900)
                HelperX.AddToString(ref str, ", ", DatetimeLocal.ToString());
            if (Speed > 0) HelperX.AddToString(ref str, ", ", Units.ToStringSpeed(Speed));
            if (Alt > 0) HelperX.AddToString(ref str, ", ", Units.ToStringAlt(Alt));
            if (TotalMeters > 0) HelperX.AddToString(ref str, ", ", Units.ToStringDist(TotalMeters));
            if (TotalSeconds > 0) HelperX.AddToString(ref str, ", ", Units.ToStringDuration(TotalSeconds, true));
            return str;
        }
    }
}
