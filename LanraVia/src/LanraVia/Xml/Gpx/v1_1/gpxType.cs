/*
 * Plain public fields carry GPX 1.1 data: a gpxType root with waypoints, routes and tracks, whose
 * points all use wptType. extensionsType keeps foreign elements so they survive reading and
 * writing. The serializer writes child elements in field declaration order, so that order is the
 * element order in the output.
 */
using System;
using System.Xml.Linq;
using System.Xml.Serialization;

// XmlSerializer classes for GPX 1.1 (http://www.topografix.com/GPX/1/1), the parts that are read and written.
namespace LanraVia.Xml.Gpx.v1_1
{
    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    [XmlRoot("gpx", Namespace = GpxDocument.Namespace1_1, IsNullable = false)]
    public class gpxType
    {
        /// <summary>
        /// Repeated wpt elements sit directly under gpx, with no wrapper; the array is null when
        /// there are none. The same holds for rte and trk.
        /// </summary>
        [XmlElement("wpt")]
        public wptType[] wpt;
        [XmlElement("rte")]
        public rteType[] rte;
        [XmlElement("trk")]
        public trkType[] trk;
        /// <summary>
        /// A new object writes 1.1; reading replaces it with the file's attribute value.
        /// </summary>
        [XmlAttribute]
        public string version = "1.1";
        [XmlAttribute]
        public string creator;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    public class wptType
    {
        public decimal ele;
        /// <summary>
        /// eleSpecified and timeSpecified record whether the element was in the file, and decide
        /// whether it is written.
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
        public string sym;
        public string type;
        public extensionsType extensions;
        /// <summary>
        /// lat and lon are attributes of the point; decimal keeps the digits as written in the
        /// text, without binary floating-point rounding.
        /// </summary>
        [XmlAttribute]
        public decimal lat;
        [XmlAttribute]
        public decimal lon;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    public class rteType
    {
        public string name;
        public string cmt;
        public string desc;
        public string src;
        /// <summary>
        /// Kept as a string typed nonNegativeInteger, so the number's text is passed through as it
        /// is.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public string number;
        [XmlElement("rtept")]
        public wptType[] rtept;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    public class trkType
    {
        public string name;
        public string cmt;
        public string desc;
        public string src;
        [XmlElement(DataType = "nonNegativeInteger")]
        public string number;
        public extensionsType extensions;
        [XmlElement("trkseg")]
        public trksegType[] trkseg;
    }

    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    public class trksegType
    {
        [XmlElement("trkpt")]
        public wptType[] trkpt;
    }

    /// <summary>
    /// Elements of other schemas (Garmin extensions and the like), kept as they are.
    /// </summary>
    [XmlType(Namespace = GpxDocument.Namespace1_1)]
    public class extensionsType
    {
        /// <summary>
        /// Each child element of extensions is collected as an XElement and written back unchanged.
        /// </summary>
        [XmlAnyElement]
        public XElement[] Any;
    }
}
