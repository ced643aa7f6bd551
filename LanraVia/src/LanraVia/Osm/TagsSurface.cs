/*
 * Translates road surface tag text to and from a compact byte index, and gives a display color for
 * it. A private enum fixes the byte numbers. A static table pairs each text value with its enum
 * index and a 32-bit color. Each public lookup scans that table linearly and returns a default
 * when nothing matches. The table is filled once by the static initializer and never changed
 * afterwards.
 */
using System.Collections.Generic;

namespace LanraVia.Osm
{
    public class TagsSurface
    {
        /// <summary>
        /// One table row: the tag text, its byte index and its color, all set only by the
        /// constructor.
        /// </summary>
        class SurfaceProps
        {
            public string Name { get; private set; }

            public byte Index { get; private set; }

            public uint Color { get; private set; }

            public SurfaceProps(string name, byte index, uint color)
            {
                this.Name = name;
                this.Index = index;
                this.Color = color;
            }
        }

        /// <summary>
        /// Gives the byte numbers stored as Index. Members cover 0 to 12, 14 to 30 and 32 to 37, so
        /// no member has the value 13 or 31. unspecified is 0, the same value GetIndex returns when
        /// nothing matches.
        /// </summary>
        enum Surfaces
        {
            unspecified = 0,
            paved = 1,
            asphalt,
            concrete,
            concrete_lanes,
            concrete_plates,
            paving_stones,
            sett,
            unhewn_cobblestone,
            cobblestone,
            cobblestone_flatten,
            metal,
            wood,
            unpaved = 14,
            compacted,
            fine_gravel,
            gravel,
            pebblestone,
            dirt,
            earth,
            grass,
            grass_paver,
            gravel_turf,
            ground,
            mud,
            sand,
            woodchips,
            snow,
            ice,
            salt,
            clay = 32,
            tartan,
            artificial_turf,
            decoturf,
            metal_grid,
            carpet,
        }

        
        /// <summary>
        /// Every lookup searches this table. Names must match the incoming text exactly. Several
        /// use a colon where the enum uses an underscore ("concrete:lanes" for concrete_lanes),
        /// while fine_gravel, grass_paver and gravel_turf keep the underscore. clay through carpet
        /// have no row, so no lookup here can reach them.
        /// </summary>
        static List<SurfaceProps> _allSurfaces = new List<SurfaceProps>
        {
            new SurfaceProps("paved", (byte)Surfaces.paved, 0xFF333333),
            new SurfaceProps("asphalt", (byte)Surfaces.asphalt, 0xFF333333),
            new SurfaceProps("concrete", (byte)Surfaces.concrete, 0xFF444444),
            new SurfaceProps("concrete:lanes", (byte)Surfaces.concrete_lanes, 0xFF444444),
            new SurfaceProps("concrete:plates", (byte)Surfaces.concrete_plates, 0xFF444444),
            new SurfaceProps("paving:stones", (byte)Surfaces.paving_stones, 0xFF555555),
            new SurfaceProps("sett", (byte)Surfaces.sett, 0xFF555555),
            new SurfaceProps("unhewn:cobblestone", (byte)Surfaces.unhewn_cobblestone, 0xFF555555),
            new SurfaceProps("cobblestone", (byte)Surfaces.cobblestone, 0xFF555555),
            new SurfaceProps("cobblestone:flatten", (byte)Surfaces.cobblestone_flatten, 0xFF555555),
            new SurfaceProps("metal", (byte)Surfaces.metal, 0xFF9A8C99),
            new SurfaceProps("wood", (byte)Surfaces.wood, 0xFFC38862),
            new SurfaceProps("unpaved", (byte)Surfaces.unpaved, 0xFFC1A697),
            new SurfaceProps("compacted", (byte)Surfaces.compacted, 0xFFC1A697),
            new SurfaceProps("fine_gravel", (byte)Surfaces.fine_gravel, 0xFFD1CAB5),
            new SurfaceProps("gravel", (byte)Surfaces.gravel, 0xFF979492),
            new SurfaceProps("pebblestone", (byte)Surfaces.pebblestone, 0xFFBBB1BC),
            new SurfaceProps("dirt", (byte)Surfaces.dirt, 0xFFC1A8A1),
            new SurfaceProps("earth", (byte)Surfaces.earth, 0xFF938173),
            new SurfaceProps("grass", (byte)Surfaces.grass, 0xFF7E823A),
            new SurfaceProps("grass_paver", (byte)Surfaces.grass_paver, 0xFF3F4030),
            new SurfaceProps("gravel_turf", (byte)Surfaces.gravel_turf, 0xFFC1A697),
            new SurfaceProps("ground", (byte)Surfaces.ground, 0xFFAE9C72),
            new SurfaceProps("mud", (byte)Surfaces.mud, 0xFF9E8A62),
            new SurfaceProps("sand", (byte)Surfaces.sand, 0xFFD5AF98),
            new SurfaceProps("woodchips", (byte)Surfaces.woodchips, 0xFF8D7C6A),
            new SurfaceProps("snow", (byte)Surfaces.snow, 0xFFB2BBD9),
            new SurfaceProps("ice", (byte)Surfaces.ice, 0xFFB2BBD9),
            new SurfaceProps("salt", (byte)Surfaces.salt, 0xFF9DA0A7)
        };


        /// <summary>
        /// Takes the first row whose Index equals the argument. Any index without a row, including
        /// 0, gives an empty string. Example: 2 gives "asphalt" and 33 gives "".
        /// </summary>
        public static string GetName(byte index)
        {
            var sp = _allSurfaces.Find((s) => s.Index == index);
            if (sp != null)
                return sp.Name;

            return "";
        }

        /// <summary>
        /// Matches exact, case-sensitive text and returns 0 for null, empty or unknown text.
        /// Example: "concrete:lanes" gives 4, but "concrete_lanes" gives 0.
        /// </summary>
        public static byte GetIndex(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var sp = _allSurfaces.Find((s) => s.Name == name);
                if (sp != null)
                    return sp.Index;
            }
            return 0;
        }

        /// <summary>
        /// Finds the row the same way as GetIndex but returns its color. Null, empty or unknown
        /// text gives 0xFFEEEEEE. Example: "gravel" gives 0xFF979492.
        /// </summary>
        public static uint GetColor(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                var sp = _allSurfaces.Find((s) => s.Name == name);
                if (sp != null)
                {
                    return sp.Color;
                }
            }
            return 0xFFEEEEEE;
        }
    }
}
