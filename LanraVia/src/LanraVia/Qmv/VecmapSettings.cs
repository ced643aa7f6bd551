using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace LanraVia.Qmv
{
    /// <summary>
    /// Render settings of a vector map, stored with its MapItem.
    /// </summary>
    public class VecmapSettings
    {
        public string RenderTheme { get; set; }
        public eLevelOfDetail LevelOfDetail { get; set; }
        public int ZoomOffset { get; set; }
        public int ZoomOffsetPois { get; set; }
        public float LineFactor { get; set; } = 1;
        public float FontFactor { get; set; } = 1;
        public float IconFactor { get; set; } = 1;
        public bool RenderTiles { get; set; } = true;
        public bool RenderAreas { get; set; } = true;
        public bool RenderRoads { get; set; } = true;
        public bool RenderPois { get; set; } = true;
        /// <summary>Transparency of areas, 0 (opaque) to 1.</summary>
        public float AreaTransparency { get; set; }
        /// <summary>
        /// A Style.PoiGroup value.
        /// </summary>
        public int PoiGroupsVisible { get; set; }
        /// <summary>
        /// Keys (PoiGroup names) of the POI categories shown; null until a POI source sets the
        /// defaults.
        /// </summary>
        [XmlIgnore]
        public List<string> VisiblePoiCategories { get; set; }
        /// <summary>
        /// VisiblePoiCategories as stored: unlike a list, an array stays null when the XML has none.
        /// </summary>
        [XmlArray("VisiblePoiCategories")]
        public string[] VisiblePoiCategoriesXml
        {
            get { return VisiblePoiCategories?.ToArray(); }
            set { VisiblePoiCategories = value?.ToList(); }
        }
        /// <summary>
        /// Resource folder of the POI category icons of online POI maps.
        /// </summary>
        public string IconsResourcePath { get; set; }

        /// <summary>
        /// Most POIs of one category and most ways drawn in a view at this level of detail.
        /// </summary>
        public void GetMaxPoiWayCounts(out int maxpois, out int maxways)
        {
            switch (LevelOfDetail)
            {
                case eLevelOfDetail.Minimal:
                    maxpois = 50; maxways = 1000;
                    break;
                case eLevelOfDetail.Medium:
                    maxpois = 100; maxways = 3000;
                    break;
                case eLevelOfDetail.Maximal:
                    maxpois = 200; maxways = 8000;
                    break;
                case eLevelOfDetail.Full:
                    maxpois = int.MaxValue; maxways = int.MaxValue;
                    break;
                default:
                    maxpois = 0; maxways = 0;
                    break;
            }
        }
    }
}
