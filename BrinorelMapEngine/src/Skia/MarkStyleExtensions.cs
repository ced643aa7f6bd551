using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Qmv;
using System;

namespace Brinorel.MapEngine.Skia
{
    /// <summary>
    /// The render styles (SingleStyle) of a mark's style: symbol and name of points, the lines of
    /// tracks and routes, with the extras of MarkStyleEx (font, arrows, dots).
    /// </summary>
    public static class MarkStyleExtensions
    {
        /// <summary>Flagstyle bit: the name is not shown.</summary>
        const int HideName = 2;
        const string ArrowSymbol = "g16a_arrow2";
        const string DotSymbol = "g16a_circle";

        /// <summary>
        /// The symbol of a point mark; null if it has none.
        /// </summary>
        public static SingleStyle ToIconStyleExtra(this IMark mark, int draworder, int factor)
        {
            var style = mark as IMarkStyle;
            if (style == null || string.IsNullOrEmpty(style.Symbol))
                return null;

            return new SingleStyle
            {
                Flagstyle = SingleStyle.FLAG_POI,
                Draworder = draworder,
                ImageSrc = style.Symbol,
                Color = style.Color1,
                Color2 = style.Color2,
                Size = (int)style.Size1.StyleSizeToSymbolPixel(),
                Factor = factor
            };
        }

        /// <summary>
        /// The name of a point mark in its font style (MarkStyleEx.FontStyle, else black on
        /// white); null if the name is hidden or empty.
        /// </summary>
        public static SingleStyle ToLabelStyleExtra(this IMark mark, int draworder, int factor)
        {
            var style = mark as IMarkStyle;
            if (string.IsNullOrEmpty(mark.Name) || (style != null && style.Flagstyle.IsFlagSet(HideName)))
                return null;

            var font = style?.MarkStyleEx?.FontStyle;
            IMarkStyle fontstyle = font != null && font.OverrideStyle ? font.MarkStyle : MarkStyle.Default;
            return new SingleStyle
            {
                Flagstyle = SingleStyle.FLAG_LABEL,
                Draworder = draworder,
                Color = fontstyle.Color1,
                Color2 = fontstyle.Color2,
                Size = Math.Max(1, fontstyle.Size1 / 10),
                Factor = factor,
                Dx = style?.MarkStyleEx?.LabelOffsetX ?? 0,
                Dy = style?.MarkStyleEx?.LabelOffsetY ?? 0
            };
        }

        /// <summary>
        /// The line of a track or route in Color1; null if that colour is hidden.
        /// </summary>
        public static SingleStyle ToInnerLineStyle(this IMark mark)
        {
            var style = mark as IMarkStyle;
            if (style == null || style.MarkStyleEx?.HideColor1 == true)
                return null;

            return LineStyle(style.Color1, LineWidth(style));
        }

        /// <summary>
        /// The outline around the line in Color2, one pixel to each side; null without Color2.
        /// </summary>
        public static SingleStyle ToOutlineLineStyle(this IMark mark)
        {
            var style = mark as IMarkStyle;
            if (style == null || style.Color2 == 0 || style.MarkStyleEx?.HideColor2 == true)
                return null;

            return LineStyle(style.Color2, LineWidth(style) + 2);
        }

        /// <summary>
        /// Whether the line gets an outline (ToOutlineLineStyle).
        /// </summary>
        public static bool RenderOuterColor(this IMark mark)
        {
            return mark.ToOutlineLineStyle() != null;
        }

        /// <summary>
        /// The name written along the line in Color1 with a white outline.
        /// </summary>
        public static SingleStyle ToLineLabelStyle(this IMark mark)
        {
            var style = mark as IMarkStyle;
            return new SingleStyle
            {
                Flagstyle = SingleStyle.FLAG_LINETEXT,
                Color = style?.Color1 ?? HelperX.ColorBlack,
                Color2 = HelperX.ColorWhite,
                Size = 10,
            };
        }

        /// <summary>
        /// Direction arrows along the line, if the mark's style has arrows.
        /// </summary>
        public static SingleStyle ToArrowLineStyle(this IMark mark)
        {
            var extra = ExtraStyle(mark, MarkStyleEx.WhichExtra.Arrows);
            if (extra == null)
                return null;

            var style = LineStyle(extra.Color1, (int)extra.Size1.StyleSizeToSymbolPixel() / 2);
            style.ImageSrc = ArrowSymbol;
            style.Color2 = extra.Color2;
            style.ImageOnLineMiddle = true;
            return style;
        }

        /// <summary>
        /// A dot on the points of the line, if the mark's style has dots.
        /// </summary>
        public static SingleStyle ToDotsLineStyle(this IMark mark)
        {
            var extra = ExtraStyle(mark, MarkStyleEx.WhichExtra.Dots);
            if (extra == null)
                return null;

            var style = LineStyle(extra.Color1, (int)extra.Size1.StyleSizeToSymbolPixel() / 2);
            style.ImageSrc = DotSymbol;
            style.Color2 = extra.Color2;
            style.ImageOnPoint = true;
            return style;
        }

        /// <summary>
        /// The style of an extra the mark has set up (its own or, if it does not override, the
        /// mark's); null if it has none.
        /// </summary>
        static IMarkStyle ExtraStyle(IMark mark, MarkStyleEx.WhichExtra which)
        {
            var style = mark as IMarkStyle;
            var ex = style?.MarkStyleEx;
            var extra = which == MarkStyleEx.WhichExtra.Arrows ? ex?.ArrowsStyle : ex?.DotsStyle;
            if (extra == null)
                return null;
            return ex.GetExtraStyle(style, which);
        }

        static int LineWidth(IMarkStyle style)
        {
            return Math.Max(1, (int)Math.Round(StyleExtensions.StyleSizeToLinePixel(style.Size1)));
        }

        static SingleStyle LineStyle(int color, int width)
        {
            return new SingleStyle
            {
                Flagstyle = SingleStyle.FLAG_LINE,
                Color = color,
                Size = width,
                Linecap = 1
            };
        }
    }
}
