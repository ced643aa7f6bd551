using System;
using System.Linq;
using LanraVia;
using LanraVia.Db;
using LanraVia.Maps.Projection;
using LanraVia.Portal;

namespace BelviVo.Oem
{
    /// <summary>
    /// The online content of the edition's maps and POIs database: the online tile maps, and the
    /// online layer of OpenStreetMap POIs.
    /// </summary>
    static class OnlineMapsPoisQv
    {
        /// <summary>
        /// Name, tile url ({0} zoom, {1} x, {2} y) and highest zoom level of the online maps.
        /// </summary>
        static readonly (string Name, string Url, int MaxZoom)[] TileMaps =
        {
            ("OpenStreetMap 'Deutscher Stil'", "https://tile.openstreetmap.de/{0}/{1}/{2}.png", 18),
            ("OpenTopoMap", "https://tile.opentopomap.org/{0}/{1}/{2}.png", 17),
        };

        /// <summary>
        /// Adds the tile maps that vm has under no name yet and the POI layer when no map of vm has
        /// its portal as its source yet, and names them in addeditems, one a line. In a database that didn't exist before they are shown at once.
        /// </summary>
        public static void CheckCreateContent(ViewModel vm, bool didntexistbefore, out string addeditems)
        {
            addeditems = string.Empty;
            var maps = vm.GetConenction().Table<MapItem>().ToList().Where(m => !m.Deleted).ToList();
            foreach (var tilemap in TileMaps)
            {
                if (maps.Any(m => m.Name == tilemap.Name))
                    continue;
                // loaded from the server and kept in the map's tile cache
                var map = new MapItem()
                {
                    Name = tilemap.Name,
                    Url = tilemap.Url,
                    Flags = (int)(MapItem.eFlags.UseServer | MapItem.eFlags.UseCache),
                    MaxZoomLevel = tilemap.MaxZoom,
                    Visible = didntexistbefore,
                    IdCat = vm.NewItemCategorieId(EnumsConsts.eDatatypes.Map),
                    Created = DateTime.Now,
                    Modified = DateTime.Now
                };
                map.SetArea(WebMercator.World);
                vm.SaveMap(map);
                HelperX.AddLine(ref addeditems, map.Name);
            }
            // the OpenStreetMap POI portal's own layer (name, render theme, categories shown)
            var layer = (MapItem)OsmPoisOverpass.Map.Clone;
            if (maps.Any(m => m.Source == layer.Source))
                return;
            layer.Visible = didntexistbefore;
            layer.IdCat = vm.NewItemCategorieId(EnumsConsts.eDatatypes.Map);
            layer.Created = layer.Modified = DateTime.Now;
            vm.SaveMap(layer);
            HelperX.AddLine(ref addeditems, layer.Name);
        }
    }
}
