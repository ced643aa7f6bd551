using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LanraVia.Files
{
    /// <summary>
    /// Kind of content of a map or data file.
    /// </summary>
    [Flags]
    public enum Subtype
    {
        Rastermap = 1,
        Vectormap = 2,
        Dem = 4,
        Poi = 8,
    }

    /// <summary>
    /// Tells file types by their extension.
    /// </summary>
    public static class Filetypes
    {
        static readonly Dictionary<Subtype, string[]> _contentExtensions = new Dictionary<Subtype, string[]>
        {
            { Subtype.Rastermap, new[] { "qmz", "mbtiles" } },
            { Subtype.Vectormap, new[] { "qmv", "map" } },
            { Subtype.Dem, new[] { "hgt" } },
            { Subtype.Poi, new[] { "poi" } },
        };

        /// <summary>True if the file holds content of one of the given subtypes (by its extension).</summary>
        public static bool MatchContent(string file, Subtype subtypes)
        {
            return _contentExtensions.Any(kv => subtypes.HasFlag(kv.Key) && file.MatchExtension(kv.Value));
        }

        /// <summary>True if the file has one of the extensions (given without dot, case-invariant).</summary>
        public static bool MatchExtension(this string file, params string[] extensions)
        {
            var ext = Path.GetExtension(file)?.TrimStart('.');
            return !string.IsNullOrEmpty(ext) && extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase));
        }
    }
}
