using System;
using System.Collections.Generic;
using System.Linq;
using LanraVia.Db;

namespace LanraVia.Qmv
{
    /// <summary>
    /// Tag and label helpers of vector maps. Tags and POI infos are "k=v" pairs, one per line.
    /// </summary>
    public static class QmvHelper
    {
        /// <summary>
        /// Value of key k in a "k=v" list, or null.
        /// </summary>
        public static string GetLabelK(string info, string k)
        {
            if (string.IsNullOrEmpty(info) || string.IsNullOrEmpty(k))
                return null;
            foreach (var tag in SplitTags(info))
            {
                if (tag.Key == k)
                    return tag.Value;
            }
            return null;
        }

        /// <summary>
        /// Value of key k in the item's label tags, else in its other tags.
        /// </summary>
        public static string GetLabelK(IVectorMapItem item, string k)
        {
            return GetLabelK(item?.Label, k) ?? GetLabelK(item?.Info, k);
        }

        /// <summary>
        /// Value of key in a "k=v" list, or null.
        /// </summary>
        public static string GetValue(this string tags, string key)
        {
            return GetLabelK(tags, key);
        }

        /// <summary>
        /// The name of an item, else its ref, else defaultname.
        /// </summary>
        public static string BuildNameFromLabel(IVectorMapItem item, string defaultname)
        {
            var name = GetLabelK(item, "name");
            if (string.IsNullOrEmpty(name))
                name = GetLabelK(item, "ref");
            return string.IsNullOrEmpty(name) ? defaultname : name;
        }

        /// <summary>
        /// Splits "k=v" lines; a line without "=" is a key with an empty value.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> SplitTags(string tags)
        {
            if (string.IsNullOrEmpty(tags))
                yield break;
            foreach (var line in tags.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = line.IndexOf('=');
                yield return i < 0 ? new KeyValuePair<string, string>(line.Trim(), "") : new KeyValuePair<string, string>(line.Substring(0, i).Trim(), line.Substring(i + 1).Trim());
            }
        }

        /// <summary>
        /// A waypoint at the POI with its name and tags; url becomes the waypoint's source. With a
        /// render theme, the symbol is the first tag of the POI's style (as category icons are
        /// named, e.g. "amenity=fuel").
        /// </summary>
        public static IMark ToWP(this Poi poi, string url = "", RenderThemeEx rendertheme = null)
        {
            var wp = new Waypoint
            {
                Lat = poi.Lat,
                Lon = poi.Lon,
                Name = BuildNameFromLabel(poi, ""),
                Info = poi.Info,
                Source = url,
                Tag = poi,
            };
            var tags = rendertheme?.GetStyleRender(poi).Tags;
            if (!string.IsNullOrEmpty(tags))
                wp.Symbol = tags.Split('\n')[0].Trim();
            return wp;
        }

        /// <summary>
        /// A waypoint at the middle point of the line, with the line's tags and its style's tags.
        /// </summary>
        public static IMark ToWP(Line line, string tags, string url)
        {
            var mid = line.LatLons != null && line.LatLons.Count > 0 ? line.LatLons[line.LatLons.Count / 2] : new LatLon((line.North + line.South) / 2, (line.East + line.West) / 2);
            return new Waypoint
            {
                Lat = mid.Lat,
                Lon = mid.Lon,
                Name = BuildNameFromLabel(line, ""),
                Info = string.IsNullOrEmpty(tags) ? line.Info : line.Info + "\n" + tags,
                Source = url,
            };
        }
    }

    /// <summary>
    /// The "k=v" tags of a POI as a list.
    /// </summary>
    public class TagsList : List<KeyValuePair<string, string>>
    {
        public TagsList(string info)
        {
            AddRange(QmvHelper.SplitTags(info));
        }

        /// <summary>
        /// Value of key, or null.
        /// </summary>
        public string GetValueString(string key)
        {
            foreach (var tag in this)
            {
                if (tag.Key == key)
                    return tag.Value;
            }
            return null;
        }
    }

    /// <summary>
    /// Rules on which style tags are shown to the user.
    /// </summary>
    public static class TagMappingEx
    {
        /// <summary>
        /// True when the style tags say more than a name, e.g. "amenity=fuel".
        /// </summary>
        public static bool CheckTagShowInPopup(string tags)
        {
            return QmvHelper.SplitTags(tags).Any(t => t.Key != "name" && !string.IsNullOrEmpty(t.Value));
        }
    }
}
