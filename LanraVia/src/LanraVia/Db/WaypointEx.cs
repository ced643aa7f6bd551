/*
 * Wraps a single Waypoint mark so it can be used wherever marks with points are expected,
 * presenting its one coordinate as a one-point track and accepting point edits without changing
 * anything. Save writes the mark through the ViewModel, and for a shared location a full save also
 * appends the current position to a track named after the waypoint and the current day. The
 * shared-location members build labels from a live-location server, measure distance to an
 * optional destination and produce a two-point route to it. Hidden raises PropertyChanged so views
 * can redraw when it changes.
 */
using System;
using System.Threading.Tasks;
using LanraVia.Geo;
using LanraVia.Exif;
using LanraVia.Maps;
using System.Linq;
using Newtonsoft.Json;
using LanraVia.Qmv;
using System.ComponentModel;
using LanraVia.Live;
using SQLite;
using System.Collections.Generic;
namespace LanraVia.Db
{
    public class WaypointEx : IMarkWithPointsEx, IMarkEx, INotifyPropertyChanged
    {
        #region CONSTRUCTORS

        public WaypointEx()
        {

        }
        /// <summary>
        /// Chosen for two-argument calls, including Clone, because C# prefers an overload that
        /// needs no default arguments; an unsaved mark gets a random temporary ID.
        /// </summary>
        public WaypointEx(IMark wp, ViewModel viewmodel)
        {
            Viewmodel = viewmodel;
            Mark = wp;
            if (Mark.Id == 0) ID = DbExtensions.NewRandomID;
        }
        /// <summary>
        /// Keeps a given ID unchanged, as FromSerializedPoi does with the POI id; omitting it
        /// leaves ID at 0.
        /// </summary>
        public WaypointEx(IMark wp, ViewModel viewmodel = null, long originalid = 0)
        {
            Viewmodel = viewmodel;
            Mark = wp;
            ID = originalid;
        }
        #endregion
        #region IMARKWITHPOINTSEX IMPLEMENTATION

        public IMark Mark { get; set; }

        public EnumsConsts.eDatatypes Datatype { get { return EnumsConsts.eDatatypes.Waypoint; } }

        [JsonIgnore]
        public Segments Track { get { return new Segments(((Waypoint)Mark).Coordinate); } set { } }
        public double LengthMeter { get { return 0d; } }
        public LocationArea BoundingBox { get { return new LocationArea(Mark.Coordinate()); } }
        public Coordinate Startpoint { get { return Mark.Coordinate(); } }
        public bool Hidden
        {
            get { return _hidden; }
            set
            {
                if (value != _hidden)
                {
                    _hidden = value;
                    NotifyPropertyChanged("Hidden");
                }
            }
        }
        string _legendFile;
        public string LegendFile { get { return _legendFile; } set { _legendFile = value; } } // NOT USED in xxEx. In Library we save file only


        bool _hidden; // INotifyPropertyChanged, special drawing on hide
        public string Name2 { get; set; } // for the nearby poi browser


        /// <summary>
        /// Not used. Routeing handled in Route
        /// </summary>
        public bool NeedRecalc { get; set; }
        public long ID { get; set; }

        public override string ToString()
        {
            return Mark.Name + " " + ((IMarkStyle)Mark).Symbol;
        }
        #endregion
        #region IMARKEX IMPLEMENTATION

        public async Task Save(bool full_save)
        {
            if (Viewmodel == null || Mark.IdCat == 0) return;

            if (Mark.Flags.IsFlagSet(int.MinValue)) // detached?
            {
                // The flagged mark is saved through a clone with bit int.MinValue cleared and
                // IdCat copied over, so the stored record lacks that flag while the in-memory mark
                // keeps it.
                var wpdb = Mark.Clone;
                var f = wpdb.Flags;
                HelperX.FlagClear(ref f, int.MinValue);
                wpdb.Flags = f;
                wpdb.IdCat = Mark.IdCat;
                Viewmodel.SaveMark(wpdb);
            }
            else
            {
                Viewmodel.SaveMark(Mark);

                // The shared-location track grows only on full saves.
                if (full_save && IsSharedLocation)
                    SaveSharedLocationTrack();

                if (ExifFile.NeedSave(Mark)) ExifFile.TrySaveCoordinate(Mark); /// E X I F    SAVE
            }
        }

        public event PropertyChangedEventHandler PropertyChanged; // INotifyPropertyChanged, special drawing on hide
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public static IMarkEx FromSerializedPoi(Poi poi)
        {
            // No ViewModel is attached, so Save does nothing until one is assigned.
            return new WaypointEx(poi.ToWP(), null, poi.Id);
        }
        public Poi ToPoi()
        {
            return (Mark as Waypoint).ToPoi(ID);
        }

        public bool IsSharedLocation
        {
            get { return ((Waypoint)Mark).IsSharedLocation; }
        }

        [JsonIgnore]
        public TrackEx SharedLocationTrackEx { get; private set; }
        [JsonIgnore]
        public Track SharedLocationTrack { get; private set; }
        [JsonIgnore]
        public Coordinate SharedLocationDest { get; set; }

        /// <summary>
        /// R E T R I E V E      L O C A T I O N
        /// Saves the sharedlocation as a Track in Hist Cat
        /// </summary>
        private void SaveSharedLocationTrack()
        {
            // While flag 4 is set, the track is looked up or created once per wrapper and each
            // call appends the current coordinate with statistics recalculated, which also saves
            // that track. Clearing the flag drops both references, so a later call fetches or
            // creates it again.
            if (Mark.Flags.IsFlagSet(4))
            {
                if (SharedLocationTrack == null)
                {
                    SharedLocationTrack = Viewmodel.GetOrCreateTrack(Mark.Name + "_" + HelperX.TodayToString(), true, HelperX.Argb2Color(255, 255, 0, 0), HelperX.Argb2Color(255, 255, 255, 255));
                    SharedLocationTrackEx = new TrackEx(SharedLocationTrack, Viewmodel);
                    Style.DefaultStyles.ApplyDefaultStyle(Style.DefaultStyles.StyleTypes.SharedTracklogStyle, SharedLocationTrack);
                }
                SharedLocationTrackEx?.AppendPoint(Mark.Coordinate(), false, 0, true);
            }
            else
            {
                SharedLocationTrack = null;
                SharedLocationTrackEx = null;
            }
        }

        [JsonIgnore]
        public object SharedDestRouteLayer { get; set; }
        public RouteEx SharedDestRoute
        {
            get
            {
                if (SharedLocationDest != null)
                {
                    // A new RouteEx is built on every read, running from the waypoint to
                    // SharedLocationDest; with no destination the result is null.
                    return new RouteEx() { Mark = { Flags = 8388624, Visible = true, Name = "Dest " + Mark.Name },
                        RWPs = new List<RouteWaypoint>() { (Mark as Waypoint).ToRwp, new Waypoint(){ Coordinate =  SharedLocationDest}.ToRwp } };
                }
                return null;
            }
        }
        public string GetSharedLabel(ILiveLocation server=null)
        {
            var wp = Mark as Waypoint;
            // Without a given server, one is looked up from the waypoint's Source.
            if (server == null)
                server = LiveLocation.GetServer(wp.Source);
            var label = server.GetLabel(wp);
            // Speed is appended only when flag 524288 is set and the speed exceeds 1, and distance
            // only when a destination exists; e.g. a 1500 m destination adds a comma and the
            // formatted distance after the server label.
            if (wp.Flags.IsFlagSet(524288) && wp.Speed > 1)
            {
                label += " " + wp.Speed.ToStringSpeed();
            }
            if (SharedLocationDest != null)
            {
                double dist = Calculations.CalcDistanceMeter(wp.Coordinate, SharedLocationDest);
                label += ", " + dist.ToStringDist();
            }
            // The result is also kept in SharedLabel for later reads.
            return SharedLabel = label;
        }

        [JsonIgnore]
        public string SharedLabel { get; set; }

        #endregion
        #region VECTORS AND UNDO

        [JsonIgnore] public LocationVector Vector { get; set; }
        public void SetVectorStart(Coordinate coo)
        {
            Vector = new LocationVector(coo, this.Mark.Coordinate());
        }
        UndoEdit _undoEdit;
        public UndoEdit Undo
        {
            get
            {
                // The undo history lives as long as this wrapper.
                if (_undoEdit == null)
                    _undoEdit = new UndoEdit(this);
                return _undoEdit;
            }
        }
        public void UndoLast()
        {
            if (Undo.UndoLast())
            {
                // Saves without a full save and without awaiting, so a shared-location track gets
                // no new point here.
                Save(false);
            }
        }
        #endregion
        #region EXTENDED STUFF
        /// <summary>
        /// Returns a copy of this Waypoint.
        /// </summary>
        public IMarkEx Clone
        {
            get { return new WaypointEx((Waypoint)Mark.Clone, Viewmodel); }
        }
        /// <summary>
        /// Mouse down hit. Used for isopen
        /// </summary>
        [JsonIgnore]
        public MouseHit MouseHit { get; set; }

        /// <summary>
        /// Get Viewmodel where this Waypoiunt was loaded from.
        /// </summary>
        [JsonIgnore]
        public ViewModel Viewmodel { get; set; }

        [JsonIgnore]
        public MoreData MoreData { get; set; }

        [JsonIgnore]
        public ITourPlanner TourPlanner { get; set; }
        public bool IsReadOnly
        {
            get
            {
                if (Viewmodel == null) return false;
                return Viewmodel.IsReadOnly;
            }
        }
        #endregion

        #region NOT IMPLEMENTED - to provide IMARKPOINT interface
        /// <summary>
        /// A waypoint keeps only its own coordinate, so these members leave it unchanged and
        /// CountPoints always reports 1.
        /// </summary>
        public bool AddPoint(IMarkPoint point, int insert_at = int.MaxValue)
        {
            return true;
        }

        public void RemovePoints(List<IMarkPoint> points)
        {
        }

        public void ClearPoints()
        {
        }
        public void ReloadAfterChange() //called from touchmanager
        {
        }
        public int CountPoints()
        {
            return 1;
        }
        #endregion
    }
}
