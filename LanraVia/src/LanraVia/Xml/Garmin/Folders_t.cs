using System.Xml.Serialization;

namespace LanraVia.Xml.Garmin
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class Folders_t {
        
        private History_t historyField;
        
        private Workouts_t workoutsField;
        
        private Courses_t coursesField;
        
        public History_t History {
            get {
                return this.historyField;
            }
            set {
                this.historyField = value;
            }
        }
        
        public Workouts_t Workouts {
            get {
                return this.workoutsField;
            }
            set {
                this.workoutsField = value;
            }
        }
        
        public Courses_t Courses {
            get {
                return this.coursesField;
            }
            set {
                this.coursesField = value;
            }
        }
    }
}
