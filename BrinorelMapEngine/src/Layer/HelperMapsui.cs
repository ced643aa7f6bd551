using BruTile;
using BruTile.Web;
using LanraVia;
using LanraVia.Db;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// Builds the Mapsui/BruTile parts of an online tile map.
    /// </summary>
    public static class HelperMapsui
    {
        const double OriginShift = 20037508.342789244;

        /// <summary>
        /// The tile source of the map's Url ({0} zoom, {1} x, {2} y), downloading through HelperWeb.
        /// Its schema is Web Mercator in the layers' plane: x from the west edge of the world, y
        /// north up, as WebTileLayer_mapsui asks for tiles.
        /// </summary>
        public static HttpTileSource CreateHttpTileSource(IMarkEx markex)
        {
            var map = (MapItem)markex.Mark;
            var schema = new TileSchema(new Extent(0, -OriginShift, 2 * OriginShift, OriginShift), 256, map.MaxZoomLevel > 0 ? map.MaxZoomLevel : 19);
            var url = map.Url.Replace("{0}", "{z}").Replace("{1}", "{x}").Replace("{2}", "{y}");
            return new HttpTileSource(schema, url, Download);
        }

        /// <summary>
        /// The tile's bytes; null when the server has none.
        /// </summary>
        static async Task<byte[]> Download(Uri uri)
        {
            using (var mem = new MemoryStream())
                return await HelperWeb.DownloadFile(uri.ToString(), mem) && mem.Length > 0 ? mem.ToArray() : null;
        }
    }
}
