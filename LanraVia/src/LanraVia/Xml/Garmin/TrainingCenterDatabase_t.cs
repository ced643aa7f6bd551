using System.Xml.Serialization;

namespace LanraVia.Xml.Garmin
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    [System.Xml.Serialization.XmlRootAttribute("TrainingCenterDatabase", Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2", IsNullable = false)]
    public class TrainingCenterDatabase_t
    {
        private Folders_t foldersField;

        private ActivityList_t activitiesField;

        private Workout_t[] workoutsField;

        private Course_t[] coursesField;

        private AbstractSource_t authorField;

        private Extensions_t extensionsField;

        public Folders_t Folders
        {
            get
            {
                return this.foldersField;
            }
            set
            {
                this.foldersField = value;
            }
        }

        public ActivityList_t Activities
        {
            get
            {
                return this.activitiesField;
            }
            set
            {
                this.activitiesField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Workout", IsNullable = false)]
        public Workout_t[] Workouts
        {
            get
            {
                return this.workoutsField;
            }
            set
            {
                this.workoutsField = value;
            }
        }

        [System.Xml.Serialization.XmlArrayItemAttribute("Course", IsNullable = false)]
        public Course_t[] Courses
        {
            get
            {
                return this.coursesField;
            }
            set
            {
                this.coursesField = value;
            }
        }

        public AbstractSource_t Author
        {
            get
            {
                return this.authorField;
            }
            set
            {
                this.authorField = value;
            }
        }

        public Extensions_t Extensions
        {
            get
            {
                return this.extensionsField;
            }
            set
            {
                this.extensionsField = value;
            }
        }

    }
}
