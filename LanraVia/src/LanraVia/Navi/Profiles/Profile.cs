using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanraVia.Navi.Profiles
{
    /// <summary>
    /// A routing profile: engine, vehicle and options; stored as XML with a route.
    /// </summary>
    public class Profile
    {
        /// <summary>ToString names the engine too (set by the engine picker).</summary>
        public static bool IncludeEgineInToString { get; set; }

        public OptionFlags Flags { get; set; }
        public MoreOptionFlags MoreOptions { get; set; }
        /// <summary>offline routing file, for engines that route locally</summary>
        public string RouterDb { get; set; }
        /// <summary>blocked edges or points the engine shall avoid</summary>
        public List<double> Blocked { get; set; }

        /// <summary>calculate straight legs only (e.g. while dragging route points)</summary>
        [XmlIgnore]
        public bool QuickCalc { get; set; }
        /// <summary>course at the start, passed to engines that take a heading</summary>
        [XmlIgnore]
        public double CurrentCourse { get; set; }

        public Profile() { }

        public Profile(OptionFlags flags, string routerdb = null)
        {
            Flags = flags;
            RouterDb = routerdb;
        }

        public Profile(int flags, string routerdb = null) : this((OptionFlags)flags, routerdb) { }

        public static Profile CreateOffroadProfile => new Profile(OptionFlags.EngineOffroad | OptionFlags.VehicleShortest);

        [XmlIgnore]
        public OptionFlags Engine => Flags & OptionFlags.EngineMask;

        [XmlIgnore]
        public bool IsOffroad => HasFlag(OptionFlags.EngineOffroad);

        [XmlIgnore]
        public bool IsOnroad => !IsOffroad && Engine != OptionFlags.NoFlags && Engine != OptionFlags.EngineNone;

        [XmlIgnore]
        public bool IsWalking => HasFlag(OptionFlags.VehicleWalking) || HasFlag(OptionFlags.VehicleHiking);

        /// <summary>a roadbook route follows its track; it is not calculated by an engine</summary>
        [XmlIgnore]
        public bool IsRoadbook => HasOption(MoreOptionFlags.TempFollowTrack);

        /// <summary>an online engine is needed to recalculate the route</summary>
        [XmlIgnore]
        public bool NeedInternetForRecalc => IsOnroad && !HasFlag(OptionFlags.HopperLocal) && !HasFlag(OptionFlags.EngineOnroadQMR);

        public bool HasFlag(OptionFlags flag) => flag != 0 && (Flags & flag) == flag;

        public bool HasOption(MoreOptionFlags option) => option != 0 && (MoreOptions & option) == option;

        public bool EqualsFull(Profile other)
        {
            return other != null && other.Flags == Flags && other.MoreOptions == MoreOptions && other.RouterDb == RouterDb;
        }

        public override string ToString()
        {
            var vehicle = (Flags & OptionFlags.VehicleMask).ToString();
            return IncludeEgineInToString ? Engine + " " + vehicle : vehicle;
        }
    }
}
