using System;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Zoom levels of web tiles measured in metres.
    /// </summary>
    public static class TileLevel
    {
        /// <summary>
        /// Earth circumference at the equator in metres: the width of the zoom 0 tile.
        /// </summary>
        private const double EQUATOR_METER = 40075016.686;

        /// <summary>
        /// The zoom level whose tiles are meter wide at the equator, between 0 and 20.
        /// </summary>
        public static float GetTileLevelMeter(double meter)
        {
            if (meter <= 0)
                return 20;
            var level = (float)Math.Log(EQUATOR_METER / meter, 2);
            return Math.Max(0, Math.Min(20, level));
        }
    }
}
