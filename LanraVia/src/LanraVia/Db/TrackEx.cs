/*
 * Wraps a Track mark with its trackpoints, loading the points lazily from the ViewModel and
 * writing changes back through it. Points live in a Segments object that is fetched on first
 * access to Track when the track has a database id, and point edits are applied to that object.
 * Statistics are kept in Mark.Summary: an empty summary over a loaded, non-empty track is what
 * NeedRecalc reports, so edits that skip the costly recalculation just clear it. Save stores the
 * mark first to obtain its id and, on a full save, deletes and rewrites every trackpoint so their
 * numbering follows the in-memory order.
 */
using Newtonsoft.Json;
using LanraVia.Db.Statistic;
using LanraVia.Geo;
using LanraVia.Maps;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    public class TrackEx : IMarkWithPointsEx, IMarkEx
    {
        /// <summary>
        /// Raised for the span in which stored trackpoints are deleted and rewritten, and lowered
        /// once they are saved again.
        /// </summary>
        bool _busySavingTrps = false;

        #region CONSTRUCTORS
        public TrackEx(Track track, ViewModel viewmodel = null)
        {
            Viewmodel = viewmodel;
            Mark = track;
            // A track not yet in the database gets a random temporary ID; Save resets it to 0
            // after storing.
            if (Mark?.Id == 0)
                ID = DbExtensions.NewRandomID;
        }
        #endregion

        #region IMARKWITHPOINTSEX IMPLEMENTATION

        /// <summary>
        /// The Track which must be available to show Track Properties
        /// </summary>
        private Segments _track;

        /// <summary>
        /// only for json export kind of big
        /// </summary>
        public List<Segment> _trackOnlyForJson { get { return Track; } set { Track = (Segments)value; } }
        /// <summary>
        /// Length and duration come from the running totals kept on the last trackpoint, e.g. a
        /// last point with TotalMeters 4200 gives 4200; with no points the result is 0. Reading
        /// either loads the points if they are not loaded yet.
        /// </summary>
        public double LengthMeter { get { return Track?.LastMarkPoint != null ? ((Trackpoint)Track.LastMarkPoint).TotalMeters : 0d; } }
        public double DurationSeconds { get { return Track?.LastMarkPoint != null ? ((Trackpoint)Track.LastMarkPoint).TotalSeconds : 0d; } }

        [JsonIgnore]
        public Segments Track
        {
            get
            {
                // Loaded once and cached: with a ViewModel and a saved mark (Id > 0) the stored
                // segments are read, otherwise an empty Segments is used.
                if (_track == null)
                {
                    if (Viewmodel != null)
                    {
                        if (Mark?.Id > 0)
                            _track = Viewmodel.GetSegments(Mark);
                        else _track = new Segments();
                    }
                    else _track = new Segments();
                }
                return _track;
            }
            set { _track = value; }
        }

        public LocationArea BoundingBox { get { return Track.BoundingBox; } }

        public Coordinate Startpoint { get { return Track.FirstPoint; } }

        public void UpdaeStatistik()
        {
            StatsManager.UpdateTrackStatistic(Mark, Track);
        }

        /// <summary>
        /// Appends a new point to this track
        /// </summary>
        /// <param name="point"></param>
        /// <param name="fp"></param>
        /// <returns></returns>
        public TrackpointEx AppendPoint(Coordinate point, bool fp, int tracklogresolution, bool recalcstatistic=false, Trackpoint copyinfolinksfrom = null)
        {
            // Returns null without touching the track when the resolution check rejects the
            // position, so callers must handle a null result.
            if (!Calculations.TracklogResolutionNewPosition(point, tracklogresolution)) return null;

            Trackpoint trp;
            // Without a ViewModel the point is built in memory only; otherwise the ViewModel
            // creates it for this track, receiving the negation of recalcstatistic as its last
            // argument.
            if (Viewmodel == null)
            {
                trp = new Trackpoint();
                trp.Coordinate = point;
                trp.Fp = fp;
            }
            else trp = Viewmodel.AddTrackPoint(Mark as Track, point, fp, !recalcstatistic);
            
            // Copies Info, Links and Flags from a template point, as AddPoint does when converting
            // other point types.
            if (copyinfolinksfrom != null)
            {
                trp.Info = copyinfolinksfrom.Info;
                trp.Links = copyinfolinksfrom.Links;
                trp.Flags = copyinfolinksfrom.Flags;
            }
            Track.AddPoint(trp);
            // With recalcstatistic the statistic is updated for the new point and the mark saved
            // without rewriting points; the Save task is not awaited here.
            if (recalcstatistic)
            {
                StatsManager.UpdateTrackStatisticAddNewPoint(this);
                Save(false);
            }
            // else if no expensive recalc needed: just delete the old summary. Nothing more todo
            else if (!String.IsNullOrEmpty(Mark.Summary))
            {
                Mark.Summary = null;
                Save(false);
            }
            return new TrackpointEx(trp, this); 
        }

        public TrackpointEx InsertPoint(Trackpoint trp, int insert_at)
        {
            // The given point is cloned so the caller's object is not placed into this track, and
            // the clone is reparented to this track's id.
            var new_inserted_point = trp.Clone as Trackpoint;
            new_inserted_point.IdParent = Mark.Id;
            Track.InsertPoint(new_inserted_point, insert_at);
            // Setting NeedRecalc clears the summary and marks the track dirty.
            NeedRecalc = true;
            return new TrackpointEx(new_inserted_point, this); 
        }
        #endregion

        #region IMARKEX IMPLEMENTATION

        public LocationVector Vector { get; set; }
        public void SetVectorStart(Coordinate coo)
        {
            // Without a ViewModel the vector keeps its previous value.
            if (Viewmodel != null)
                Vector = new LocationVector(coo, Track.FirstPoint);
        }

        public IMark Mark { get; set; }

        public IMarkEx Clone
        {
            get 
            { 
                // Track is assigned after construction, so the clone uses the cloned segments and
                // never loads its own from the ViewModel.
                return new TrackEx((Track)Mark.Clone, Viewmodel) { Track = this.Track.Clone, TourPlanner = this.TourPlanner }; 
            }
        }

        #endregion

        #region EXTENDED STUFF

        /// <summary>
        /// Get Viewmodel where this Track was loaded from.
        /// </summary>
        [JsonIgnore]
        public ViewModel Viewmodel { get; set; }

        public EnumsConsts.eDatatypes Datatype { get { return EnumsConsts.eDatatypes.Track; } }

        public bool Hidden { get; set; }

        public string Name2 { get; set; }

        public object Tag { get; set; }

        public long ID { get; set; }

        [JsonIgnore]
        public MouseHit MouseHit { get; set; }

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

        /// <summary>
        /// Saves this track with its points to database.
        /// </summary>
        public async Task Save(bool full_save) //async, added on any change
        {
            // A track with no ViewModel or no category (IdCat 0) is not saved.
            if (Viewmodel == null || Mark.IdCat == 0) return;

            // SaveMark returns the database id, which a new track receives here and which the
            // rewritten points then need as their parent id.
            Mark.Id = Viewmodel.SaveMark(Mark);

            // after a mark has been saved, we have the database id.
            // update all the trackpoints.
            if (full_save && Mark.Id != 0) await SaveAndRenumberPoints();

            // Clears the temporary ID given to an unsaved track once it has been stored.
            if (ID != 0) ID = 0;
        }

        private async Task SaveAndRenumberPoints()
        {
            if (Mark.Id != 0)
            {
                _busySavingTrps = true;

                // All stored points are deleted and then rewritten, renumbered in their current
                // order, so order changes from inserts and removals survive. Points not loaded
                // yet are read before they are deleted.
                var tps = Track.GetRenumberedList(Mark.Id);
                Viewmodel.DeleteTrackpoints(Mark.Id, DeleteMode.Delete);

                Viewmodel.SavePointsAdd<Trackpoint>(tps);

                _busySavingTrps = false;
            }
        }
        private void SaveAndRenumberPoints_0()
        {
            if (Mark.Id != 0)
            {
                Task.Run(() =>
                {
                    _busySavingTrps = true;

                    Viewmodel.DeleteTrackpoints(Mark.Id, DeleteMode.Delete);

                    var tps = Track.GetRenumberedList(Mark.Id);
                    Viewmodel.SavePointsAdd<Trackpoint>(tps);

                    _busySavingTrps = false;
                }
        );
            }
        }

        public string Summary { get { return Viewmodel.GetSummary(Mark); } }
        public int PointsCount
        {
            get
            {
                // Counts only points already loaded and returns 0 instead of triggering a load,
                // unlike CountPoints, which goes through Track.
                if (_track == null) return 0;
                return _track.CountPoints;
            }
        }
        /// <summary>
        /// usef by Database view (betat)
        /// </summary>
        [JsonIgnore]
        public bool NeedRecalc
        {
            // True only when points are loaded, there is at least one segment and the summary is
            // empty. Any assignment, true or false, clears the summary and marks loaded segments
            // dirty.
            get { return _track?.Count > 0 && String.IsNullOrEmpty(Mark.Summary); }
            set { Mark.Summary = null; _track?.SetDirty(); }
        }
        #endregion //members

        public override string ToString()
        {
            return "TrackEx: " + Mark?.Name;
        }

        #region NOT IMPLEMENTED - to provide IMARKPOINT interface

        public UndoEdit Undo
        {
            get
            {
                // Created on first use and kept for the life of this wrapper, so the undo history
                // belongs to this TrackEx instance.
                if (_undoEdit == null)
                    _undoEdit = new UndoEdit(this);
                return _undoEdit;
            }
        }

        public void AddPoint(IMarkPoint point)
        {
            // int.MaxValue lies past any index, so the point is appended.
            AddPoint(point, int.MaxValue);
        }

        /// <summary>
        /// </summary>
        /// <param name="point"></param>
        /// <param name="insert_at"></param>
        /// <returns></returns>
        public bool AddPoint(IMarkPoint point, int insert_at)
        {
            if (point != null)
            {
                // Example: with 10 points, insert_at 3 inserts a clone at index 3, while insert_at
                // 10 or int.MaxValue appends, directly for a Trackpoint or through AppendPoint for
                // other types, where the position check may drop it.
                var trp = point.ToTrp();
                // Trackpoints are added as they are. Other point types are converted and appended
                // with their Info, Links and Flags, and a resolution of 0 goes to the position
                // check.
                // A position inside the track inserts the point there.
                if (insert_at >= 0 && insert_at < Track.CountPoints)
                    InsertPoint(trp, insert_at);
                else if (point is Trackpoint)
                    Track.AddPoint(trp);
                else AppendPoint(point.Coordinate, false, 0, false, copyinfolinksfrom:trp); 
            }
            return false;
        }

        public void RemovePoints(List<IMarkPoint> points)
        {
            // Null or empty lists return before Track is touched, so no load is triggered.
            if (points == null || points.Count == 0) return;
            Track.RemovePoints(points);
        }
        public void ClearPoints()
        {
            Track.Clear();
        }
        
        public void ReloadAfterChange() //called from touchmanager
        {
        }

        public int CountPoints()
        {
            if (Track!=null) return Track.CountPoints;
            return 0;
        }
        UndoEdit _undoEdit;

        /// <summary>
        /// After a successful undo the summary is cleared and a full save rewrites all points; as
        /// async void, callers cannot await it or catch its exceptions.
        /// </summary>
        public async void UndoLast()
        {
            if (Undo.UndoLast())
            {
                NeedRecalc = true;
                await Save(true);
            }
        }
        #endregion
    }
}
