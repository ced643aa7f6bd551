// Stands in for SharpKml (SharpKml.Base.Color32): a KML colour, written as hex aabbggrr.
using System.Globalization;

namespace SharpKml.Base
{
    public struct Color32
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Alpha = alpha;
            Blue = blue;
            Green = green;
            Red = red;
        }

        public byte Alpha { get; }
        public byte Blue { get; }
        public byte Green { get; }
        public byte Red { get; }

        internal string ToKml()
        {
            return $"{Alpha:x2}{Blue:x2}{Green:x2}{Red:x2}";
        }

        /// <summary>
        /// Reads aabbggrr; null when the text is no such number.
        /// </summary>
        internal static Color32? FromKml(string text)
        {
            text = text?.Trim().TrimStart('#');
            if (string.IsNullOrEmpty(text) || text.Length > 8 || !uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint abgr)) return null;
            return new Color32((byte)(abgr >> 24), (byte)(abgr >> 16), (byte)(abgr >> 8), (byte)abgr);
        }
    }
}
