using LanraVia.Geo;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Tile size in degrees for a zoom level
    /// </summary>
    public class WebTileLevel
    {
        #region Properties
        /// <summary>
        /// Width of a tile in degrees
        /// </summary>
        public double WidthTileDegree { get; private set; }
        /// <summary>
        /// Height of a tile in degrees
        /// </summary>
        public double HeightTileDegree { get; private set; }
        /// <summary>
        /// 0..max_level
        /// </summary>
        public int Level { get; private set; }

        /// <summary>
        /// Each level halves both spans. For example, level 0 gives 360 by 180 degrees, level 1
        /// gives 180 by 90, and level 3 gives 45 by 22.5. A negative level skips the loop and keeps
        /// the level 0 size.
        /// </summary>
        public static WebTileLevel GetLevel(int level)
        {
            WebTileLevel result = new WebTileLevel();
            result.Level = level;
            result.WidthTileDegree = MultHalf(360.0, level);
            result.HeightTileDegree = MultHalf(180.0, level);
            return result;
        }

        /// <summary>
        /// Divides value by 2, count times. This is exact in double for any count that is likely in
        /// practice, so results match the power-of-two spans.
        /// </summary>
        private static double MultHalf(double value, int count)
        {
            for (int i = 0; i < count; i++) value /= 2.0;
            return value;
        }

        /// <summary>
        /// Builds levels 0 to 18 and discards them.
        /// </summary>
        public static void DebugPrintAll()
        {
            for (int level = 0; level < 19; level++)
            {
                GetLevel(level);
            }
        }
        #endregion
    }
}
