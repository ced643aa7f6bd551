using System.Xml.Serialization;

namespace LanraVia.Xml.Garmin
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.garmin.com/xmlschemas/TrainingCenterDatabase/v2")]
    public class History_t {
        
        private HistoryFolder_t runningField;
        
        private HistoryFolder_t bikingField;
        
        private HistoryFolder_t otherField;
        
        private MultiSportFolder_t multiSportField;
        
        private Extensions_t extensionsField;
        
        public HistoryFolder_t Running {
            get {
                return this.runningField;
            }
            set {
                this.runningField = value;
            }
        }
        
        public HistoryFolder_t Biking {
            get {
                return this.bikingField;
            }
            set {
                this.bikingField = value;
            }
        }
        
        public HistoryFolder_t Other {
            get {
                return this.otherField;
            }
            set {
                this.otherField = value;
            }
        }
        
        public MultiSportFolder_t MultiSport {
            get {
                return this.multiSportField;
            }
            set {
                this.multiSportField = value;
            }
        }
        
        public Extensions_t Extensions {
            get {
                return this.extensionsField;
            }
            set {
                this.extensionsField = value;
            }
        }
    }
}
