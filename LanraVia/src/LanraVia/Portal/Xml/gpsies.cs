/*
 * Gives XmlSerializer a shape for the track-search answer: a gpsies root holds a tracks element of
 * track elements, and each track is read into a gpsiesTrack by its child element names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanraVia.Portal.Xml
{
    /// <summary>
    /// XML answer of the GPSies track search (api.do); names match the elements.
    /// </summary>
    [XmlRoot("gpsies")]
    public class gpsies
    {
        /// <summary>
        /// The list starts empty, so an answer without a tracks element still yields an empty,
        /// non-null list.
        /// </summary>
        [XmlArray("tracks"), XmlArrayItem("track")]
        public List<gpsiesTrack> tracks { get; set; } = new List<gpsiesTrack>();
    }

    public class gpsiesTrack
    {
        public string fileId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string downloadLink { get; set; }
        public string externalLink { get; set; }
        public double trackLengthM { get; set; }
        public int countTrackpoints { get; set; }
        public string startPointCountry { get; set; }
        public string endPointCountry { get; set; }
        public double altitudeMinHeightM { get; set; }
        public double altitudeMaxHeightM { get; set; }
        public double altitudeDifferenceM { get; set; }
        public double totalAscentM { get; set; }
        public double totalDescentM { get; set; }
    }
}
