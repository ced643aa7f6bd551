using LanraVia.Xml.Garmin.Tcx2;
using System.Xml.Serialization;

// XmlSerializer classes of the TCX v2 schema that TrainingCenterDatabase_t, Folders_t and History_t refer to.
namespace LanraVia.Xml.Garmin
{
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class ActivityList_t
    {
        [XmlElement("Activity")]
        public Activity_t[] Activity { get; set; }
    }

    /// <summary>
    /// Author of a file: the xsi:type names Application_t or Device_t.
    /// </summary>
    [XmlInclude(typeof(Application_t))]
    [XmlInclude(typeof(Device_t))]
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public abstract class AbstractSource_t
    {
        public string Name { get; set; }
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Application_t : AbstractSource_t
    {
    }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Device_t : AbstractSource_t
    {
    }

    // Parts of the file that are not read: their content is skipped.
    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Extensions_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class HistoryFolder_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class MultiSportFolder_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Workouts_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Workout_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Courses_t { }

    [XmlType(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Course_t { }
}
