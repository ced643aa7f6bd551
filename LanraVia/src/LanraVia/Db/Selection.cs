using LanraVia.Geo;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LanraVia.Db
{
    /// <summary>
    /// The marks chosen by the user (in a list, on the map, on the clipboard).
    /// </summary>
    public class Selection : List<IMarkEx>
    {
        public Selection() { }

        public Selection(IEnumerable<IMarkEx> marks) : base(marks) { }

        public Selection(IMarkEx markex)
        {
            if (markex != null) Add(markex);
        }

        /// <summary>
        /// The datatype shared by all marks; None when empty or mixed.
        /// </summary>
        public EnumsConsts.eDatatypes Datatype
        {
            get
            {
                if (Count == 0) return EnumsConsts.eDatatypes.None;
                var datatype = this[0].Datatype;
                return this.All(m => m.Datatype == datatype) ? datatype : EnumsConsts.eDatatypes.None;
            }
        }

        /// <summary>The first mark, null when the selection is empty.</summary>
        public IMarkEx MarkExFirstItem => Count > 0 ? this[0] : null;

        public IMark MarkFirstItem => MarkExFirstItem?.Mark;

        /// <summary>The UID of the first mark, Empty when the selection is empty.</summary>
        public UID UidFirstItem => MarkExFirstItem != null ? UID.Create(MarkExFirstItem) : UID.Empty;

        /// <summary>The marks the selected points belong to (route or track), each once.</summary>
        public Selection Parent => new Selection(this.Select(m => m.Parent()).Where(p => p != null).Distinct());

        /// <summary>Set once the selection was sent or shared successfully.</summary>
        public bool SentOk { get; set; }

        /// <summary>The database the selection is put into or exported from.</summary>
        public ViewModel DestViewmodel { get; set; }

        /// <summary>Waypoints, routes or tracks: marks kept in a database table (not files or maps).</summary>
        public bool IsBasicDatabaseMark => Datatype == EnumsConsts.eDatatypes.Waypoint || Datatype == EnumsConsts.eDatatypes.Route || Datatype == EnumsConsts.eDatatypes.Track;

        /// <summary>Marks of one datatype that can be exported or sent (not empty, not mixed).</summary>
        public bool CanExportSend => Datatype != EnumsConsts.eDatatypes.None;

        /// <summary>Saves every mark.</summary>
        public async System.Threading.Tasks.Task Save(bool full_save)
        {
            foreach (var markex in this)
                await markex.Save(full_save);
        }

        public bool IsRoutes => Datatype == EnumsConsts.eDatatypes.Route;

        public bool IsTracks => Datatype == EnumsConsts.eDatatypes.Track;

        /// <summary>
        /// Area around all marks that have one.
        /// </summary>
        public LocationArea BoundingBox
        {
            get
            {
                var area = new LocationArea();
                foreach (var markex in this)
                {
                    var box = markex.BoundingBox;
                    if (box != null) area.Join(box);
                }
                return area;
            }
        }

        /// <summary>
        /// The marks with their points as JSON: types named and only the writable properties, so
        /// it can be read back (computed ones such as Clone or Summary are left out).
        /// </summary>
        public string ToJson()
        {
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                Formatting = Formatting.Indented,
                ContractResolver = new WritableOnlyResolver()
            };
            return JsonConvert.SerializeObject(new List<IMarkEx>(this), settings);
        }

        class WritableOnlyResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (!property.Writable) property.ShouldSerialize = _ => false;
                return property;
            }
        }

        public override string ToString()
        {
            if (Count == 1) return this[0].Mark?.Name;
            return DbHelper.CountRecords(Datatype, Count);
        }
    }
}
