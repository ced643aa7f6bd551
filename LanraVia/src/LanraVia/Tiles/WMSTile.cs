using System;
using System.Globalization;
using System.Linq;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Tile requests to a WMS service: the map's GetMap url with the bounding box, width and height
    /// of each web tile. The box is given in degrees when the url asks for EPSG:4326, else in
    /// web-Mercator meters (EPSG:3857).
    /// </summary>
    public class WMSTile
    {
        private const double HALF_WORLD_METER = 20037508.342789244;
        private readonly string _baseUrl;
        private readonly bool _degrees;

        public WMSTile(string url)
        {
            // The parameters this class sets are taken out of the url.
            var parts = url.Split('&').Where(p =>
            {
                var name = p.Split('=')[0].ToUpperInvariant();
                return name != "BBOX" && name != "WIDTH" && name != "HEIGHT";
            });
            _baseUrl = string.Join("&", parts);
            _degrees = url.IndexOf("EPSG:4326", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public string GetUrl(WebTile tile)
        {
            double west = tile.West, south = tile.South, east = tile.East, north = tile.North;
            if (!_degrees)
            {
                west = LonToMeter(west); east = LonToMeter(east);
                south = LatToMeter(south); north = LatToMeter(north);
            }
            var bbox = string.Join(",", new[] { west, south, east, north }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
            return _baseUrl + "&BBOX=" + bbox + "&WIDTH=256&HEIGHT=256";
        }

        private static double LonToMeter(double lon) => lon * HALF_WORLD_METER / 180.0;

        private static double LatToMeter(double lat) =>
            Math.Log(Math.Tan((90 + lat) * Math.PI / 360.0)) / (Math.PI / 180.0) * HALF_WORLD_METER / 180.0;
    }
}
