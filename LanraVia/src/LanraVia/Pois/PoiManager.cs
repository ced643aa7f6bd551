/*
 * Creates and caches the POI sources and POI databases for maps. Create chooses a source type from
 * the map's layer flags and, on first use, fills the map's visible POI categories with defaults.
 * MakeSurePoiSource applies Create to every map that lacks a source. GetOrCreatePoiDb keeps one
 * read-only view model per file string for the life of the process.
 */
using LanraVia.Db;
using LanraVia.Qmv;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace LanraVia.Pois
{
    public class PoiManager
    {
        /// <summary>
        /// Keyed by the file string exactly as given, so two spellings of one path open two
        /// connections.
        /// </summary>
        static Dictionary<string, ViewModel> _allPoiDbs = new Dictionary<string, ViewModel>();
        public static ViewModel GetOrCreatePoiDb(string file)
        {
            if (!_allPoiDbs.ContainsKey(file))
            {
                var conn = new SQLiteConnectionEx(file, readonly1: true, invalidatePages: false) { AutoClose = true };
                var model = new ViewModel(conn, conn.DatabasePath, Path.GetFileNameWithoutExtension(file), EnumsConsts.eDatatypes.Poi);
                _allPoiDbs.Add(file, model);
            }
            return _allPoiDbs[file];
        }

        public static void MakeSurePoiSource(List<MapEx> maps)
        {
            foreach (var map in maps)
            {
                if (map.PoiSource == null)
                {
                    // Mark must be a MapItem, since the cast through object throws for any other
                    // non-null type.
                    map.PoiSource = Create((MapItem)(object)map.Mark);
                }
            }
        }
        public static IPoiSource Create(MapItem map, RenderThemeEx rendertheme = null, string realpath = null)
        {
            IPoiSource ret = null;
            if (map.IsOnlinePoiLayer)
            {
                ret = new OnlinePoisPoiSource(map) { RenderthemeEx = rendertheme };
            }
            else if (map.IsOfflineMap)
            {
                // An explicit realpath wins over resolving the map's Url. An offline map that
                // cannot be resolved yields null before any defaults are written.
                var realname = string.IsNullOrEmpty(realpath) ? Files.Rootfolder.ToRealPath(map.Url) : realpath;
                if (string.IsNullOrEmpty(realname))
                {
                    return null;
                }
                // Offline maps that are neither T4a nor Qmv leave ret null, so no defaults are set
                // for them.
                if (map.IsT4a)
                {
                    ret = new T4aPoiSource(map, realname) { RenderthemeEx = rendertheme };
                }
                else if (map.IsQmv)
                {
                    ret = new QmvPoiSource(map, realname) { RenderthemeEx = rendertheme };
                }
            }
            if (ret != null && map.Vecmapsettings.VisiblePoiCategories == null)
            {
                // The defaults are the keys flagged DefaultVsisible. If none are flagged, the
                // first category's key is used, or a list holding a single null when there are no
                // categories.
                var vcat = ret.PoiCategories.Where(c => c.DefaultVsisible).Select(c => c.Key).ToList();
                if (vcat.Count() == 0)
                {
                    vcat = new List<string> { ret.PoiCategories.FirstOrDefault()?.Key };
                }
                // Vecmapsettings is read, changed and assigned back, so the update reaches the map
                // even if the getter hands out a copy.
                var x = map.Vecmapsettings;
                x.VisiblePoiCategories = vcat;
                map.Vecmapsettings = x;
            }
            return ret;
        }

        public static bool IsPoi(IMark mark)
        {
            return mark is MapItem && (mark as MapItem).IsOfflinePoiLayer;
        }
        public static bool IsPoi(string filename)
        {
            return Files.Filetypes.MatchContent(filename, Files.Subtype.Poi);
        }
    }
}
