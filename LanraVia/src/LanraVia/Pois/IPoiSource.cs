using LanraVia.Portal;
using LanraVia.Qmv;
using System.Collections.Generic;

namespace LanraVia.Pois
{
    /// <summary>
    /// Where the POIs of a map come from (vector map, T4a POI file, online portal): the
    /// categories offered and how each POI group is recognised.
    /// </summary>
    public interface IPoiSource
    {
        List<Category> PoiCategories { get; }
        /// <summary>
        /// Per POI group the comma-separated keywords (or "key=" prefixes) matched against the tags.
        /// </summary>
        Dictionary<PoiGroup, string> PoiGroupKeys { get; }
        object GetListIcon(string iconname);

        /// <summary>
        /// Image of a category icon; by default the list icon.
        /// </summary>
        byte[] GetCatImage(string iconname) => GetListIcon(iconname) as byte[];
    }
}
