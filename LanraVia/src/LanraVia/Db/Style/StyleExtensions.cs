namespace LanraVia.Db.Style
{
    /// <summary>
    /// Copying and comparing mark styles, and the scale between style sizes (100 = normal) and
    /// pixels.
    /// </summary>
    public static class StyleExtensions
    {
        /// <summary>
        /// Symbol size in pixels at style size 100.
        /// </summary>
        public const int SYMBOL100 = 32;

        /// <summary>
        /// Line width in pixels at style size 100.
        /// </summary>
        public const float LINE100 = 4f;

        public static int SymbolPixelToStyleSize(float pixel)
        {
            return (int)(pixel * 100f / SYMBOL100);
        }

        public static float StyleSizeToSymbolPixel(this int stylesize)
        {
            return stylesize * SYMBOL100 / 100f;
        }

        public static float StyleSizeToLinePixel(int stylesize)
        {
            return stylesize * LINE100 / 100f;
        }

        public static int LinePixelToStyleSize(float pixel)
        {
            return (int)(pixel * 100f / LINE100);
        }

        /// <summary>
        /// Gives the style to the mark, if it has one (colours, sizes, symbol, flags, extras).
        /// </summary>
        public static void CopyStyleToMark(this IMarkStyle style, IMark mark)
        {
            if (style == null) return;
            style.CopyStyleToStyle(mark as IMarkStyle);
        }

        public static void CopyStyleToStyle(this IMarkStyle source, IMarkStyle dest)
        {
            if (source == null || dest == null) return;
            dest.Color1 = source.Color1;
            dest.Color2 = source.Color2;
            dest.Size1 = source.Size1;
            dest.Size2 = source.Size2;
            dest.Symbol = source.Symbol;
            dest.Flagstyle = source.Flagstyle;
            dest.MarkStyleEx = source.MarkStyleEx?.Clone;
        }

        /// <summary>
        /// A style counts as set up once it has a size; new records have 0.
        /// </summary>
        public static bool IsProperInit(this IMarkStyle style)
        {
            return style.Size1 != 0;
        }

        /// <summary>
        /// Gives the style the default of its mark type; unless forced, only when not set up yet.
        /// </summary>
        public static void SetDefaultStyle(this IMarkStyle style, bool force)
        {
            if (!force && style.IsProperInit()) return;
            if (style is IMark mark) DefaultStyles.ApplyDefaultStyle(mark);
        }

        public static bool HasNoSymbol(this IMarkStyle style)
        {
            return string.IsNullOrEmpty(style.Symbol);
        }

        /// <summary>
        /// Same colours, sizes, symbol and style flags.
        /// </summary>
        public static bool IsSame(this IMarkStyle style, IMarkStyle other)
        {
            if (style == null || other == null) return false;
            return style.Color1 == other.Color1 && style.Color2 == other.Color2
                && style.Size1 == other.Size1 && style.Size2 == other.Size2
                && style.Flagstyle == other.Flagstyle && (style.Symbol ?? "") == (other.Symbol ?? "");
        }
    }
}
