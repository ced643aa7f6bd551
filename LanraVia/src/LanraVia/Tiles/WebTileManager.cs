using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Downloads the tiles of an online map. The map's Url is a format string with {0} for zoom,
    /// {1} for x and {2} for y ({-2}: y counted from the bottom). With a cache, tiles are read
    /// from it first and downloaded tiles are written into it.
    /// </summary>
    public class WebTileManager
    {
        private readonly string _url;
        private readonly bool _invert;
        private readonly MapBoxTileManager _cache;
        private readonly ReportProgressDelegate _reportProgress;

        public string LastError { get; private set; }

        public WebTileManager(Db.MapItem map, MapBoxTileManager cache, ReportProgressDelegate reportprogress)
        {
            _cache = cache;
            _reportProgress = reportprogress;
            _url = map.Url;
            if (_url.Contains("{-2}"))
            {
                _invert = true;
                _url = _url.Replace("{-2}", "{2}");
            }
        }

        public async Task<byte[]> GetTile(int x, int y, int zoom)
        {
            if (_cache != null)
            {
                var cached = await _cache.GetTile(x, y, zoom, CancellationToken.None);
                if (cached != null)
                    return cached;
            }

            var url = string.Format(_url, zoom, x, _invert ? WebTile.InvertY(y, zoom) : y);
            try
            {
                using (var mem = new MemoryStream())
                {
                    if (!await HelperWeb.DownloadFile(url, mem))
                        return null;
                    var bytes = mem.ToArray();
                    _cache?.WriteTile(x, y, zoom, bytes, true);
                    return bytes;
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _reportProgress?.Invoke(ex.Message, eReportStatus.Error);
                return null;
            }
        }
    }
}
