using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Qmv
{
    /// <summary>
    /// Render style of one StyleTags entry: the render-theme instructions that match its tags.
    /// </summary>
    public class Style
    {
        /// <summary>
        /// Same values, in the same order, as LanraVia.Qmv.PoiGroup.
        /// </summary>
        public enum PoiGroup
        {
            All,
            None,
            UNDEFINED,
            AllOthers,
            Accommodation,
            Activity,
            Amenity,
            ATM,
            Attraction,
            AutoServices,
            Bank,
            Camping,
            Caravan,
            CivilInfrastructure,
            CommercialIndustrial,
            E_Charging,
            EmergencyServices,
            Entertainment,
            Fastfood,
            FoodDrink,
            Health,
            Historic,
            LandMark,
            Laundry,
            Leisure,
            Lodging,
            LodgingInfrastructure,
            Military,
            Natural,
            Parking,
            Petrol,
            Places,
            Police,
            ProtectedAreas,
            PublicTransport,
            QVWP,
            Religion,
            Restaurant,
            Road_Surface,
            RoadMarker,
            ScenicRoutes,
            Services,
            Shopping,
            SpecialistServices,
            Supermarket,
            SURFACE,
            Toilet,
            Tourism,
            TouristInformation,
        }

        /// <summary>
        /// Draw order of the active route; lowered below the highways of a vector map once they
        /// are drawn.
        /// </summary>
        public static int DRAWORDER_ACTIVEROUTE = 50000;

        public string Tags { get; set; } = "";

        public List<SingleStyle> Styles { get; set; } = new List<SingleStyle>();

        /// <summary>
        /// True when no rule of the render theme matched the tags.
        /// </summary>
        public bool Unknown { get; set; }

        /// <summary>
        /// Population of a place (tag "population"); 0 when not given.
        /// </summary>
        public int Population { get; set; }

        public bool HasNodeStyles => Styles.Any(s => s.IsPoi || s.IsLabel);

        public bool HasWayStyles => Styles.Any(s => s.IsLine || s.IsArea || s.IsLineText || s.IsLabel || s.IsPoi);

        public bool HasTileStyles => Styles.Any(s => s.IsTile);
    }

    /// <summary>
    /// One render instruction: line, area, symbol, caption, path text or raster tile.
    /// </summary>
    public class SingleStyle
    {
        public const int FLAG_LINE = 0;
        public const int FLAG_FILLEDAREA = 1;
        public const int FLAG_OUTLINEDAREA = 2;
        public const int FLAG_POI = 3;
        public const int FLAG_LINETEXT = 4;
        public const int FLAG_LABEL = 5;
        public const int FLAG_TILE = 6;

        /// <summary>
        /// Kind of instruction, one of the FLAG_ values.
        /// </summary>
        public int Flagstyle { get; set; }

        public int Draworder { get; set; }
        public float MinZoom { get; set; }
        public float MaxZoom { get; set; } = 32;

        /// <summary>
        /// ARGB colour: stroke or fill, text colour of labels, symbol colour.
        /// </summary>
        public int Color { get; set; }
        /// <summary>
        /// Second ARGB colour: outline of labels, symbol border.
        /// </summary>
        public int? Color2 { get; set; }

        /// <summary>
        /// Line width, text or symbol size; the drawn size is Size * Factor.
        /// </summary>
        public int Size { get; set; }
        public float Factor { get; set; } = 1;

        public float[] Dashes { get; set; }
        /// <summary>
        /// 0 butt, 1 round, 2 square (SKStrokeCap order).
        /// </summary>
        public int Linecap { get; set; }
        public bool Cubic { get; set; }

        /// <summary>
        /// Key of the tag a label shows (e.g. "name"), or of the rule that matched a line.
        /// </summary>
        public string K { get; set; }
        public bool Bold { get; set; }
        public float Dx { get; set; }
        public float Dy { get; set; }
        public float DyIcon { get; set; }
        /// <summary>
        /// 0 centre, 1 left, 2 right.
        /// </summary>
        public int TextAlign { get; set; }
        public bool AllowMultipleLabelCopies { get; set; }

        public string ImageSrc { get; set; }
        public byte[] Image { get; set; }
        /// <summary>
        /// The decoded image, kept by a renderer.
        /// </summary>
        public object ImageData { get; set; }
        public bool ImageOnPoint { get; set; }
        public bool ImageOnLineMiddle { get; set; }

        string _key;
        /// <summary>
        /// Cache key of paints and bitmaps; made from the drawing values when not set.
        /// </summary>
        public string Key
        {
            get { return _key ?? $"{Flagstyle}_{Color}_{Color2}_{Size}_{Factor}_{Bold}_{Linecap}_{ImageSrc}_{Image?.Length}_{(Dashes == null ? "" : string.Join(",", Dashes))}"; }
            set { _key = value; }
        }

        public bool IsLine => Flagstyle == FLAG_LINE;
        public bool IsFilledArea => Flagstyle == FLAG_FILLEDAREA;
        public bool IsOutlinedArea => Flagstyle == FLAG_OUTLINEDAREA;
        public bool IsArea => IsFilledArea || IsOutlinedArea;
        public bool IsPoi => Flagstyle == FLAG_POI;
        public bool IsLineText => Flagstyle == FLAG_LINETEXT;
        public bool IsPolylineText => Flagstyle == FLAG_LINETEXT;
        public bool IsLabel => Flagstyle == FLAG_LABEL;
        public bool IsTile => Flagstyle == FLAG_TILE;
        /// <summary>
        /// A line drawn for the road surface (rule key "surface").
        /// </summary>
        public bool IsSurface => IsLine && K == "surface";
        public bool IsDashed => Dashes != null && Dashes.Length > 0;

        /// <summary>
        /// Dash lengths scaled by factor.
        /// </summary>
        public float[] DashesFloat(float factor)
        {
            return Dashes?.Select(d => d * factor).ToArray();
        }
    }
}
