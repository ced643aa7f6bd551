/*
 * Activity data nests as Activity_t, its Lap array, each lap's Track array and each track's
 * Trackpoint array, all in the TCX v2 namespace. Several optional numeric values are paired with
 * an ...Specified flag, so a missing element can be told apart from a real zero.
 */
using System;
using System.Xml.Serialization;

// XmlSerializer classes of a TCX v2 activity, the parts that are read.
namespace LanraVia.Xml.Garmin.Tcx2
{
    /// <summary>
    /// The serializer maps each member to attribute text of the same name; an attribute value other
    /// than these three names fails deserialization.
    /// </summary>
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public enum Sport_t
    {
        Running,
        Biking,
        Other
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Activity_t
    {
        /// <summary>
        /// Read from the Id element as an xs:dateTime value.
        /// </summary>
        public DateTime Id { get; set; }
        /// <summary>
        /// Each Lap element directly under Activity becomes one entry, with no wrapper element; the
        /// array is null when there are none.
        /// </summary>
        [XmlElement("Lap")]
        public ActivityLap_t[] Lap { get; set; }
        public string Notes { get; set; }
        [XmlAttribute]
        public Sport_t Sport { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class ActivityLap_t
    {
        public double MaximumSpeed { get; set; }
        /// <summary>
        /// XmlSerializer sets this flag when the element was present, and writes the element only
        /// while it is true; without the flag an absent value would read as 0.
        /// </summary>
        [XmlIgnore]
        public bool MaximumSpeedSpecified { get; set; }
        /// <summary>
        /// Has no Specified flag, so a missing element reads as 0 and is always written.
        /// </summary>
        public ushort Calories { get; set; }
        /// <summary>
        /// Null when the element is absent; the number itself is in the Value child.
        /// </summary>
        public HeartRateInBeatsPerMinute_t MaximumHeartRateBpm { get; set; }
        [XmlElement("Track")]
        public Track_t[] Track { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Track_t
    {
        [XmlElement("Trackpoint")]
        public Trackpoint_t[] Trackpoint { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Trackpoint_t
    {
        public DateTime Time { get; set; }
        /// <summary>
        /// Null when the trackpoint has no Position element.
        /// </summary>
        public Position_t Position { get; set; }
        public double AltitudeMeters { get; set; }
        /// <summary>
        /// Same pairing as MaximumSpeedSpecified: false means no altitude in the file, not 0
        /// meters.
        /// </summary>
        [XmlIgnore]
        public bool AltitudeMetersSpecified { get; set; }
        public double DistanceMeters { get; set; }
        [XmlIgnore]
        public bool DistanceMetersSpecified { get; set; }
        public HeartRateInBeatsPerMinute_t HeartRateBpm { get; set; }
        public byte Cadence { get; set; }
        [XmlIgnore]
        public bool CadenceSpecified { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Position_t
    {
        public double LatitudeDegrees { get; set; }
        public double LongitudeDegrees { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class HeartRateInBeatsPerMinute_t
    {
        public byte Value { get; set; }
    }
}
