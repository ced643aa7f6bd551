using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanraVia.Tiles
{
    /// <summary>
    /// Source of map tiles by x, y and zoom (y counted from the top).
    /// </summary>
    public interface ITileLoader : IDisposable
    {
        /// <summary>
        /// The tile's image bytes, or null when the source has none.
        /// </summary>
        Task<byte[]> GetTile(int x, int y, int zoom, CancellationToken cancellationtoken, bool fillcachemode = false);
    }
}
