using LanraVia.Qmv;
using LanraVia.Db.Style;
using SQLite;

namespace LanraVia.Db
{
    public class PoiMark : Waypoint   
    // only for the Db to allow special formatting of the name in a Waypoint. Also if to persist the original OSM id. 
    // If ever persist non-osm-Pois, add a PoiCat to know from where 
    {

        public static string SqlSelectAllPoi { get { return "Lat,Lon,Alt,Info,Name,Symbol"; } }
#pragma warning disable CS0472
        /// <summary>
        /// OriginalId is unique, so inserting an already stored POI is skipped silently instead of
        /// failing.
        /// </summary>
        public static string SqlInsertIntoPoi { get { return "INSERT OR IGNORE INTO PoiMark (IdCat,OriginalId,TileKey,Lat,Lon,Alt,Info,Name,Symbol)   VALUES (?,?, ?,?,?,?,?,?,?)"; } }
#pragma warning restore CS0472
        /// <summary>
        /// Values must stay in the column order of SqlInsertIntoPoi.
        /// </summary>
        public object[] SqlInsertIntoArgsPoi { get { return new object[] { IdCat, OriginalId, TileKey, Lat, Lon, Alt, Info, Name, Symbol }; } }
        [Unique]
        public long OriginalId { get; set; }
        [Indexed]
        public string TileKey { get; set; }

        [Ignore]
        public int StyleId { get; set; }

        [Ignore]
        public string Tags { get; set; } // property 'source' if for PoiCat

        string _name;
        [Indexed]
        public override string Name
        {
            get
            {
                // The name is cached on first read. It is taken from the "name" label in Info and
                // cut to 40 characters, with "-" when none is found. A null Info throws here.
                if (_name == null)
                {
                    if (Info.Contains("name")) _name = QmvHelper.GetLabelK(Info, "name").Ellipse(40, false, true);
                    if (string.IsNullOrEmpty(_name)) _name = "-";
                }
                return _name;
            }
            set
            {
                // value is mostly either "/Name" or "Name" for some Waypoints created by hand
                if (value != null && value.Contains("name")) _name = QmvHelper.GetLabelK(value, "name").Ellipse(40, false, true);
                else _name = value;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        string _poicat;
        [Ignore]
        public string PoiCategory
        {
            get
            {
                if (_poicat == null)
                {
                    // Source in the form "a/b" holds two language variants. The index is chosen by
                    // HelperX.IsGerman and cached on first read.
                    if (!string.IsNullOrEmpty(Source) && Source.Contains("/"))
                    {
                        var sa = Source.Split('/');
                        _poicat = HelperX.IsGerman ? sa[1] : sa[0];
                    }
                    else _poicat = Source;
                }
                return _poicat;
            }
        }

        // Waypoint is not const any more

        [Ignore]
        public string LinksXml { get; set; }
        [Ignore]
        public byte[] Sketch { get; set; }

        public Waypoint ToWp
        {
            get
            {
                // The clone keeps Id, so saving it may overwrite the source row. LinksXml and
                // Sketch are left out and are not columns here.
                var o = new Waypoint
                {
                    Id = Id,
                    IdCat = IdCat,
                    Name = Name,
                    Info = Info,
                    Coordinate = Coordinate.Clone(),
                    Flags = Flags,
                    Source = Source
                };
                this.CopyStyleToStyle(o);
                return o;
            }
        }

        /// <summary>
        /// Unlike the other records, the clone keeps Id and IdCat.
        /// </summary>
        public IMark Clone => MemberwiseClone() as Waypoint;
    }
}
