using LanraVia.Geo;
using LanraVia.Maps.Projection;
using LanraVia.Portal;
using LanraVia.Qmv;
using SQLite;
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace LanraVia.Db
{
    /// <summary>
    /// Db record of a map: online tile source, offline map file (qmz, mbtiles, qmv, poi), online
    /// POI layer or an internal layer. Also written as webtileinfo.xml into qmz files.
    /// </summary>
    public class MapItem : IMark, INotifyPropertyChanged
    {
        /// <summary>
        /// Map flag bits (Flags column). The sign bit marks an internal map (weather, traffic, grid).
        /// </summary>
        [Flags]
        public enum eFlags
        {
            /// <summary>Tiles are single image files in a local folder (Url is a path template).</summary>
            regBinaryFlag = 0x1,
            UseServer = 0x2,
            UseCache = 0x4,
            /// <summary>Load from server and keep a cache that is emptied regularly.</summary>
            UseServerAuto = 0x8,
            /// <summary>A predefined layer (Source names it).</summary>
            Predefined = 0x10,
            Internal = int.MinValue,
        }

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed]
        public int IdCat { get; set; }

        [Indexed]
        public bool Deleted { get; set; }

        string _name;
        [Indexed]
        public string Name { get { return _name; } set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }

        public string Info { get; set; }
        public string Summary { get; set; }

        /// <summary>
        /// Online POI layers: the eSearchWhere name of the portal; predefined layers: their name.
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Tile url template, or the path of the map file.
        /// </summary>
        public string Url { get; set; }

        public int Flags { get; set; }
        public int Rating { get; set; }
        public int Layer { get; set; }

        bool _visible;
        [Indexed]
        public bool Visible { get { return _visible; } set { if (value != _visible) { _visible = value; NotifyPropertyChanged("Visible"); } } }

        [Ignore, XmlIgnore]
        public bool Selected { get; set; }

        public DateTime Datetime { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

        [Ignore, XmlIgnore]
        public DateTime DatetimeLocal { get { return Datetime.ToLocalTime(); } }

        /// <summary>
        /// Flags that live only while the app runs (e.g. weather/traffic options).
        /// </summary>
        [Ignore, XmlIgnore]
        public int TempFlags { get; set; }

        public int MinZoomLevel { get; set; }
        public int MaxZoomLevel { get; set; }
        public double Scale { get; set; }
        public string ImageExt { get; set; }

        public double AreaNorth { get; set; }
        public double AreaSouth { get; set; }
        public double AreaEast { get; set; }
        public double AreaWest { get; set; }

        // key data of crypted qmz maps
        public bool Crypted_1 { get; set; }
        public string ModuleId { get; set; }
        public string Params { get; set; }

        public string CalibrationXml { get; set; }
        CalibrationInfo _calibration;
        /// <summary>
        /// Read from CalibrationXml on first use; RefrehCaliXml writes changes back.
        /// </summary>
        [Ignore, XmlIgnore]
        public CalibrationInfo Calibration
        {
            get
            {
                if (_calibration == null)
                {
                    if (!string.IsNullOrEmpty(CalibrationXml))
                        _calibration = HelperX.DeserialiseXmlString<CalibrationInfo>(CalibrationXml, out var _);
                    if (_calibration == null) _calibration = new CalibrationInfo();
                }
                return _calibration;
            }
            set { _calibration = value; RefrehCaliXml(); }
        }

        public void RefrehCaliXml()
        {
            if (_calibration != null)
                CalibrationXml = HelperX.SerialiseXmlString(_calibration, out var _);
        }

        public string VecmapsettingsXml { get; set; }
        /// <summary>
        /// Each read gives a new object from VecmapsettingsXml (defaults when empty); assign it back
        /// to keep changes.
        /// </summary>
        [Ignore, XmlIgnore]
        public VecmapSettings Vecmapsettings
        {
            get
            {
                VecmapSettings settings = null;
                if (!string.IsNullOrEmpty(VecmapsettingsXml))
                    settings = HelperX.DeserialiseXmlString<VecmapSettings>(VecmapsettingsXml, out var _);
                return settings ?? new VecmapSettings();
            }
            set { VecmapsettingsXml = value == null ? null : HelperX.SerialiseXmlString(value, out var _); }
        }

        [Ignore, XmlIgnore]
        public Links Links { get { return Links.Create(LinksXml); } set { LinksXml = value?.ToXml(); } }
        public string LinksXml { get; set; }

        [Ignore, XmlIgnore]
        public IMark Clone
        {
            get
            {
                var o = (MapItem)MemberwiseClone();
                o.Id = 0;
                o.IdCat = 0;
                o._calibration = null;
                return o;
            }
        }

        //
        // kind of map
        //
        [Ignore, XmlIgnore]
        public bool IsInternalMap => (Flags & (int)eFlags.Internal) != 0;

        [Ignore, XmlIgnore]
        public bool IsPredefined => (Flags & (int)eFlags.Predefined) != 0;

        [Ignore, XmlIgnore]
        public bool IsOnlinePoiLayer => !string.IsNullOrEmpty(Source) && Enum.GetNames(typeof(eSearchWhere)).Contains(Source);

        bool IsWebUrl => Url != null && Url.StartsWith("http", StringComparison.OrdinalIgnoreCase);

        [Ignore, XmlIgnore]
        public bool IsOnlineMap => !IsInternalMap && !IsOnlinePoiLayer && IsWebUrl;

        [Ignore, XmlIgnore]
        public bool IsOfflineMap => !IsInternalMap && !IsOnlinePoiLayer && !string.IsNullOrEmpty(Url) && !IsWebUrl;

        [Ignore, XmlIgnore]
        public bool IsQmv => Url != null && Url.EndsWith(".qmv", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// POI database file (.poi).
        /// </summary>
        [Ignore, XmlIgnore]
        public bool IsT4a => Url != null && Url.EndsWith(".poi", StringComparison.OrdinalIgnoreCase);

        [Ignore, XmlIgnore]
        public bool IsOfflinePoiLayer => IsOfflineMap && IsT4a;

        [Ignore, XmlIgnore]
        public bool IsPoiLayer => IsOnlinePoiLayer || IsOfflinePoiLayer;

        [Ignore, XmlIgnore]
        public bool UseServer { get { return (Flags & (int)eFlags.UseServer) != 0; } set { SetFlag(eFlags.UseServer, value); } }

        [Ignore, XmlIgnore]
        public bool UseCache { get { return (Flags & (int)eFlags.UseCache) != 0; } set { SetFlag(eFlags.UseCache, value); } }

        [Ignore, XmlIgnore]
        public bool UseServerAuto { get { return (Flags & (int)eFlags.UseServerAuto) != 0; } set { SetFlag(eFlags.UseServerAuto, value); } }

        void SetFlag(eFlags flag, bool value)
        {
            if (value) Flags |= (int)flag;
            else Flags &= ~(int)flag;
        }

        /// <summary>
        /// The module id of a crypted map, which is its key.
        /// </summary>
        public string GetModuleId()
        {
            return ModuleId;
        }

        /// <summary>
        /// The map area; a margin in percent widens it.
        /// </summary>
        public LocationArea Area(int margin_percent = 0)
        {
            var area = new LocationArea { North = AreaNorth, South = AreaSouth, East = AreaEast, West = AreaWest };
            if (margin_percent != 0) area = area.Scale(1 + margin_percent / 100d);
            return area;
        }

        public void SetArea(LocationArea area)
        {
            AreaNorth = area.North;
            AreaSouth = area.South;
            AreaEast = area.East;
            AreaWest = area.West;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
