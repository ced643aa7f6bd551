/*
 * Resolves POI icon bytes from a render theme, and replaces the icon of POIs whose info names one
 * brand with an embedded image. Both lookups use static caches shared by all callers.
 */
using LanraVia;
using LanraVia.Qmv;
using System;

using static LanraVia.HelperX;

namespace LanraVia.Pois
{

    public class PoiHelper
    {
        /// <summary>
        /// Keyed by icon name, theme name and size. Only images that were found are cached, so a
        /// miss is looked up again on every call.
        /// </summary>
        static ObjectCache<string, byte[]> _listIconCache = new ObjectCache<string, byte[]>();


        public static byte[] GetListIconAsByteArray(string iconname, LanraVia.Qmv.RenderThemeEx rendertheme, int size = 16)
        {
            if (rendertheme == null)
            {
                return null;
            }
            // For example, icon 'fuel', theme 'Day' and size 16 give 'fuel_Day_16'. The size only
            // affects this key.
            var rkey = iconname + "_" + rendertheme.Name + "_" + size.ToString();
            if (_listIconCache.TryGetValue(rkey, out byte[] bytes))
            {
                return bytes;
            }
            var style = rendertheme.MapsforgeGetStyle(iconname, "node");
            if (style == null || !style.HasNodeStyles)
            {
                return null;
            }
            // The first node style marked IsPoi supplies the image and is cached.
            foreach (var singlestyle in style.Styles) // possible node styles
            {
                if (singlestyle.IsPoi)
                {
                    _listIconCache.AddItem(rkey, singlestyle.Image);
                    return singlestyle.Image;
                }
            }
            return null;
        }

        static ObjectCache<string, byte[]> _overrideIconCache = new ObjectCache<string, byte[]>();
        public static byte[] OverrideIcon(string poiinfo, SingleStyle style, ref int draworder)
        {
            try
            {
                // When poiinfo contains the brand name (case-sensitive), the embedded image is
                // loaded once into the cache, draworder is raised by one, and that image is
                // returned. Otherwise, or if the lookup throws, the style's own image is used.
                if (poiinfo.Contains("McDonald"))
                {
                    var mcikey = "LanraVia.Icons.Pois.Misc.mcd20.png";
                    if (!_overrideIconCache.ContainsKey(mcikey))
                    {
                        _overrideIconCache.TryAdd(mcikey, ReadImageFromResource(mcikey));
                    }
                    ++draworder;
                    return _overrideIconCache.GetItem(mcikey);
                }
            }
            catch (Exception)
            {
            }
            return style.Image;
        }
    }
}
