/*
 * Maps the waypoints, routes and tracks of a GPX 1.0 document onto plain classes that
 * XmlSerializer fills. The root gpx holds them as arrays. A route's rtept has the same fields as a
 * waypoint, while the points of all of a track's trkseg elements end up in one flat array through
 * the trkseg setter. Each optional numeric or time element has a paired Specified flag, so readers
 * can tell a missing value from zero.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

// XmlSerializer classes for GPX 1.0 (http://www.topografix.com/GPX/1/0), the parts that are read.
namespace LanraVia.Xml.Gpx.v1_0
{
    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    [XmlRoot(Namespace = GpxDocument.Namespace1_0, IsNullable = false)]
    public class gpx
    {
        [XmlElement("wpt")]
        public gpxWpt[] wpt;
        [XmlElement("rte")]
        public gpxRte[] rte;
        [XmlElement("trk")]
        public gpxTrk[] trk;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    public class gpxWpt
    {
        public decimal ele;
        /// <summary>
        /// XmlSerializer sets this flag only when ele was present, so check it before using ele,
        /// which otherwise stays 0.
        /// </summary>
        [XmlIgnore]
        public bool eleSpecified;
        public DateTime time;
        [XmlIgnore]
        public bool timeSpecified;
        public string name;
        public string cmt;
        public string desc;
        public string src;
        [XmlElement(DataType = "anyURI")]
        public string url;
        public string urlname;
        public string sym;
        public string type;
        [XmlAttribute]
        public decimal lat;
        [XmlAttribute]
        public decimal lon;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    public class gpxRte
    {
        public string name;
        public string cmt;
        public string desc;
        public string src;
        [XmlElement(DataType = "anyURI")]
        public string url;
        public string urlname;
        /// <summary>
        /// XmlSerializer maps nonNegativeInteger to string, so the value is kept as text and never
        /// parsed here.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public string number;
        [XmlElement("rtept")]
        public gpxRteRtept[] rtept;
    }

    /// <summary>
    /// Adds no fields, so a route point carries exactly a waypoint's data.
    /// </summary>
    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    public class gpxRteRtept : gpxWpt
    {
    }

    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    public class gpxTrk
    {
        public string name;
        public string cmt;
        public string desc;
        public string src;
        [XmlElement(DataType = "anyURI")]
        public string url;
        public string urlname;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string number;
        gpxTrkTrksegTrkpt[] trksegField;

        /// <summary>
        /// The trkpt of all the track's trkseg elements in one list: each trkseg read is appended.
        /// </summary>
        [XmlArray("trkseg")]
        [XmlArrayItem("trkpt", IsNullable = false)]
        public gpxTrkTrksegTrkpt[] trkseg
        {
            get { return trksegField; }
            // If the field already holds points and a new array arrives, the two are joined:
            // segments of 3 and then 2 points leave 5. Assigning null clears the list, so the next
            // assignment starts fresh.
            set { trksegField = (trksegField == null || value == null) ? value : trksegField.Concat(value).ToArray(); }
        }
    }

    [XmlType(Namespace = GpxDocument.Namespace1_0)]
    public class gpxTrkTrksegTrkpt
    {
        public decimal ele;
        [XmlIgnore]
        public bool eleSpecified;
        public DateTime time;
        [XmlIgnore]
        public bool timeSpecified;
        /// <summary>
        /// Only track points carry course and speed; neither has a unit conversion here.
        /// </summary>
        public decimal course;
        [XmlIgnore]
        public bool courseSpecified;
        public decimal speed;
        [XmlIgnore]
        public bool speedSpecified;
        [XmlAttribute]
        public decimal lat;
        [XmlAttribute]
        public decimal lon;
    }
}
