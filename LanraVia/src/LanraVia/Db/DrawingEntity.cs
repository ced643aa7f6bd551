/*
 * DrawingEntity is the database row for one shape of a drawing, and DrawingEx holds a drawing mark
 * with its list of these rows. Each row keeps its extra style as XML text in MarkStyleExXml and
 * its points as a byte blob in SegmentBlob, and both are read lazily through properties. DrawingEx
 * shows every entity's points as one Segments collection, one segment per entity, for bounds and
 * start point. Save writes the drawing first, so the new Id exists before each entity is stamped
 * with it.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// Kind of a drawing entity.
    /// </summary>
    public enum DrawingEntityType
    {
        /// <summary>
        /// Members take their numbers from their position, so inserting one before others shifts
        /// the numbers of every member after it.
        /// </summary>
        Polyline,
        Polygon,
        Rectangle,
        Circle,
        Ellipse,
        MarkY,
        Symbol,
        Text,
    }

    /// <summary>
    /// Db record of one entity of a sketch/drawing: its type, style, position and points.
    /// </summary>
    public class DrawingEntity : IMark, IMarkPoint, IMarkStyle
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Id of the drawing.
        /// </summary>
        [Indexed]
        public int IdParent { get; set; }

        [Indexed]
        public int Pos { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        public DrawingEntityType EntityType { get; set; }

        public string Name { get; set; }
        public string Info { get; set; }
        public int Flags { get; set; }
        public int Layer { get; set; }
        public bool Visible { get; set; }
        [Ignore] public bool Selected { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        // style
        public int Color1 { get; set; }
        public int Color2 { get; set; }
        public int Size1 { get; set; }
        public int Size2 { get; set; }
        public string Symbol { get; set; }
        public int Flagstyle { get; set; }
        MarkStyleEx _markstyleex;
        [Ignore]
        public MarkStyleEx MarkStyleEx { get { DbHelper.GetFromDbXml(MarkStyleExXml, ref _markstyleex); return _markstyleex; } set { _markstyleex = value; MarkStyleExXml = DbHelper.WriteToDbXml(_markstyleex); } }
        public string MarkStyleExXml { get; set; }

        // position (anchor) of the entity
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Alt { get; set; }
        public double Course { get; set; }
        public double Speed { get; set; }
        public DateTime Datetime { get; set; }
        [Ignore]
        public double TotalMeters { get; set; }
        [Ignore]
        public double TotalSeconds { get; set; }

        [Ignore]
        public Coordinate Coordinate { get { return new Coordinate(Lat, Lon, Alt, Course, Speed, Datetime, 0, 0, 0); } set { Lat = value.Latitude; Lon = value.Longitude; Alt = value.Altitude; Speed = value.Speed; Course = value.Course; Datetime = value.Datetime; } }

        /// <summary>
        /// The points of the entity, stored as blob.
        /// </summary>
        public byte[] SegmentBlob { get; set; }
        Segment _segment;
        [Ignore]
        public Segment Segment
        {
            get
            {
                // The blob is decoded on the first read only. Without a blob, an empty Segment is
                // created, so callers never get null here.
                if (_segment == null) _segment = SegmentBlob != null ? new Segment(SegmentBlob) : new Segment();
                return _segment;
            }
            // Setting null clears the blob, and the next read then gives a new empty Segment.
            // Points edited in place reach SegmentBlob only when the segment is assigned again.
            set { _segment = value; SegmentBlob = value?.ToBlob(); }
        }

        [Ignore]
        public int IdCat { get; set; }
        [Ignore]
        public string Source { get; set; }
        [Ignore]
        public string Summary { get; set; }
        [Ignore]
        public int Rating { get; set; }
        [Ignore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }
        [Ignore]
        public Links Links { get; set; }

        /// <summary>
        /// Copy with its own point list and no ids.
        /// </summary>
        [Ignore]
        public IMark Clone
        {
            get
            {
                // MemberwiseClone copies references, so the style object and the blob array are
                // shared with the original. Only the segment gets its own copy.
                var o = (DrawingEntity)MemberwiseClone();
                // Zeroed ids make a save insert the copy as a new row and let the next Save of a
                // drawing attach it.
                o.Id = 0;
                o.IdParent = 0;
                o._segment = _segment?.Clone;
                return o;
            }
        }
    }

    /// <summary>
    /// A drawing: the parent of its DrawingEntityEx items.
    /// </summary>
    public class DrawingEx : IMarkWithPointsEx
    {
        public DrawingEx(IMark drawing, ViewModel viewmodel, List<DrawingEntity> entities)
        {
            Mark = drawing;
            Viewmodel = viewmodel;
            // A null list becomes an empty one, so the members below can iterate DREs without a
            // null check.
            DREs = entities ?? new List<DrawingEntity>();
        }

        public List<DrawingEntity> DREs { get; set; }

        /// <summary>
        /// Puts the edited entity in place of the one with the same id (or the same object), or
        /// adds it.
        /// </summary>
        public void DREsReplace(IMark dre)
        {
            var entity = dre as DrawingEntity;
            if (entity == null) return;
            // A row with Id 0 is new and matches only by reference. Otherwise an edited copy with
            // the same nonzero Id, e.g. 5, replaces the stored row at its index, and the list
            // keeps its order.
            var idx = DREs.FindIndex(d => d == entity || (entity.Id != 0 && d.Id == entity.Id));
            if (idx >= 0) DREs[idx] = entity;
            else DREs.Add(entity);
        }

        public IMark Mark { get; set; }
        [JsonIgnore]
        public ViewModel Viewmodel { get; set; }
        public EnumsConsts.eDatatypes Datatype => EnumsConsts.eDatatypes.Drawing;
        public bool IsReadOnly => Viewmodel?.IsReadOnly ?? false;

        /// <summary>
        /// All points of all entities, one segment each.
        /// </summary>
        [JsonIgnore]
        public Segments Track
        {
            get
            {
                // A new collection is built on each read, and the setter discards its value.
                // BoundingBox and Startpoint therefore recompute from all entities on each call.
                var segments = new Segments();
                foreach (var dre in DREs) segments.Add(dre.Segment);
                return segments;
            }
            set { }
        }

        public LocationArea BoundingBox => Track.BoundingBox;
        public Coordinate Startpoint => Track.FirstPoint;
        public double LengthMeter => 0;
        public bool Hidden { get; set; }
        public string Name2 { get; set; }
        public bool NeedRecalc { get; set; }
        public long ID { get; set; }
        public LocationVector Vector { get; set; }
        public MouseHit MouseHit { get; set; }
        [JsonIgnore]
        public MoreData MoreData { get; set; }
        [JsonIgnore]
        public ITourPlanner TourPlanner { get; set; }

        public IMarkEx Clone => new DrawingEx(Mark.Clone, Viewmodel, DREs.Select(d => (DrawingEntity)d.Clone).ToList());

        public void SetVectorStart(Coordinate coo)
        {
            var start = Startpoint;
            // When Startpoint is null, Vector keeps its previous value.
            if (start != null) Vector = new LocationVector(coo, start);
        }

        /// <summary>
        /// Saves the drawing and each entity (entities get the drawing id and their position).
        /// </summary>
        public async Task Save(bool full_save)
        {
            // Without a database, or with IdCat 0, nothing is written.
            if (Viewmodel == null || Mark.IdCat == 0) return;
            Mark.Id = Viewmodel.SaveMark(Mark);
            // A partial save writes only the drawing row and leaves the entity rows as they are.
            if (!full_save) return;
            var pos = 0;
            foreach (var dre in DREs)
            {
                dre.IdParent = Mark.Id;
                // Positions are numbered from 1 in list order: three entities get Pos 1, 2 and 3.
                dre.Pos = ++pos;
                Viewmodel.SavePoint(dre);
            }
        }

        UndoEdit _undoEdit;
        /// <summary>
        /// The undo helper is created on first use and then kept for this drawing.
        /// </summary>
        public UndoEdit Undo => _undoEdit ?? (_undoEdit = new UndoEdit(this));

        public void UndoLast()
        {
            Undo.UndoLast();
        }

        /// <summary>
        /// A drawing holds entities, not single points: nothing is added.
        /// </summary>
        public bool AddPoint(IMarkPoint point, int insert_at)
        {
            return false;
        }

        public void RemovePoints(List<IMarkPoint> points)
        {
            // Removal goes by Contains on the given list, so only entities that list matches are
            // taken out.
            DREs.RemoveAll(d => points.Contains(d));
        }

        public void ClearPoints()
        {
            DREs.Clear();
        }

        public void ReloadAfterChange()
        {
        }

        public int CountPoints()
        {
            // This counts entities, not the points inside them.
            return DREs.Count;
        }

        public override string ToString()
        {
            return "DrawingEx: " + Mark?.Name;
        }
    }
}
