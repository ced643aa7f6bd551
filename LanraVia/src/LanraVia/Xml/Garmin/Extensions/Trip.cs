using System.Xml.Serialization;

// Garmin TripExtensions v1: markers on GPX route points.
namespace LanraVia.Xml.Garmin.Extensions.Trip
{
    /// <summary>
    /// Route point the route passes through without stopping there.
    /// </summary>
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TripExtensions/v1")]
    [XmlRoot("ShapingPoint", Namespace = "http://www.garmin.com/xmlschemas/TripExtensions/v1", IsNullable = false)]
    public class ShapingPointExtension_t
    {
    }

    /// <summary>
    /// Route point that is a stop of the trip.
    /// </summary>
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TripExtensions/v1")]
    [XmlRoot("ViaPoint", Namespace = "http://www.garmin.com/xmlschemas/TripExtensions/v1", IsNullable = false)]
    public class ViaPointExtension_t
    {
    }
}
