// Stand-in for BruTile (not served): tile indexes and ranges, the Web Mercator tile schema, the transform between
// tiles and world coordinates, the tile cache interface and the HTTP tile source, as the map engine's web tile layer
// calls them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace BruTile
{
    /// <summary>
    /// One tile: column and row counted from the schema's origin (top left), and the zoom level.
    /// </summary>
    public readonly record struct TileIndex(int Col, int Row, int Level);

    /// <summary>
    /// A block of tiles of one level.
    /// </summary>
    public readonly struct TileRange
    {
        public TileRange(int col, int row, int colCount = 1, int rowCount = 1)
        {
            FirstCol = col;
            FirstRow = row;
            ColCount = colCount;
            RowCount = rowCount;
        }

        public int FirstCol { get; }
        public int FirstRow { get; }
        public int ColCount { get; }
        public int RowCount { get; }
    }

    /// <summary>
    /// A rectangle in world coordinates (y north up).
    /// </summary>
    public readonly record struct Extent(double MinX, double MinY, double MaxX, double MaxY)
    {
        public double Width => MaxX - MinX;
    }

    public class TileInfo
    {
        public TileIndex Index { get; set; }
        public Extent Extent { get; set; }
    }

    public interface ITileSchema
    {
        /// <summary>The world; tiles start at its top left corner.</summary>
        Extent Extent { get; }
        int TileWidth { get; }
        /// <summary>World units per pixel, by level.</summary>
        IReadOnlyList<double> Resolutions { get; }
    }

    /// <summary>
    /// Web Mercator tiling of a square world: level 0 is one tile, each level doubles the tiles in
    /// both directions, rows counted from the top.
    /// </summary>
    public class TileSchema : ITileSchema
    {
        public TileSchema(Extent world, int tileWidth, int maxLevel)
        {
            Extent = world;
            TileWidth = tileWidth;
            var resolutions = new List<double>();
            for (int level = 0; level <= maxLevel; level++)
                resolutions.Add(world.Width / tileWidth / Math.Pow(2, level));
            Resolutions = resolutions;
        }

        public Extent Extent { get; }
        public int TileWidth { get; }
        public IReadOnlyList<double> Resolutions { get; }
    }

    public static class TileTransform
    {
        static double TileSize(int level, ITileSchema schema) => schema.Resolutions[level] * schema.TileWidth;

        public static Extent TileToWorld(TileRange range, int level, ITileSchema schema)
        {
            double size = TileSize(level, schema);
            return new Extent(schema.Extent.MinX + range.FirstCol * size, schema.Extent.MaxY - (range.FirstRow + range.RowCount) * size,
                schema.Extent.MinX + (range.FirstCol + range.ColCount) * size, schema.Extent.MaxY - range.FirstRow * size);
        }

        /// <summary>
        /// The tiles of the level that cover the extent, cut to the world.
        /// </summary>
        internal static TileRange WorldToTile(Extent extent, int level, ITileSchema schema)
        {
            double size = TileSize(level, schema);
            int last = (int)Math.Round(schema.Extent.Width / size) - 1;
            int col0 = Clamp(Math.Floor((extent.MinX - schema.Extent.MinX) / size), last);
            int col1 = Clamp(Math.Ceiling((extent.MaxX - schema.Extent.MinX) / size) - 1, last);
            int row0 = Clamp(Math.Floor((schema.Extent.MaxY - extent.MaxY) / size), last);
            int row1 = Clamp(Math.Ceiling((schema.Extent.MaxY - extent.MinY) / size) - 1, last);
            return new TileRange(col0, row0, Math.Max(0, col1 - col0 + 1), Math.Max(0, row1 - row0 + 1));
        }

        static int Clamp(double value, int last) => (int)Math.Max(0, Math.Min(last, value));

        /// <summary>
        /// The level whose resolution is nearest to the given one.
        /// </summary>
        internal static int NearestLevel(ITileSchema schema, double resolution)
        {
            int best = 0;
            for (int level = 1; level < schema.Resolutions.Count; level++)
                if (Math.Abs(Math.Log(schema.Resolutions[level] / resolution)) < Math.Abs(Math.Log(schema.Resolutions[best] / resolution)))
                    best = level;
            return best;
        }

        /// <summary>
        /// Every tile of the level that covers the extent.
        /// </summary>
        internal static IEnumerable<TileInfo> Tiles(Extent extent, int level, ITileSchema schema)
        {
            var range = WorldToTile(extent, level, schema);
            for (int row = range.FirstRow; row < range.FirstRow + range.RowCount; row++)
                for (int col = range.FirstCol; col < range.FirstCol + range.ColCount; col++)
                    yield return new TileInfo { Index = new TileIndex(col, row, level), Extent = TileToWorld(new TileRange(col, row), level, schema) };
        }
    }
}

namespace BruTile.Cache
{
    public interface ITileCache<T>
    {
        void Add(TileIndex index, T tile);
        void Remove(TileIndex index);
        /// <summary>Null when the tile is not in the cache.</summary>
        T Find(TileIndex index);
    }
}

namespace BruTile.Web
{
    /// <summary>
    /// Tiles of a web tile server: the URL template holds {z}, {x} and {y}; the download is handed
    /// to the given fetcher.
    /// </summary>
    public class HttpTileSource
    {
        readonly string _urlFormatter;
        readonly Func<Uri, Task<byte[]>> _tileFetcher;

        public HttpTileSource(ITileSchema schema, string urlFormatter, Func<Uri, Task<byte[]>> tileFetcher)
        {
            Schema = schema;
            _urlFormatter = urlFormatter;
            _tileFetcher = tileFetcher;
        }

        public ITileSchema Schema { get; }

        public Uri GetUri(TileInfo info)
        {
            return new Uri(_urlFormatter.Replace("{z}", info.Index.Level.ToString(CultureInfo.InvariantCulture))
                .Replace("{x}", info.Index.Col.ToString(CultureInfo.InvariantCulture))
                .Replace("{y}", info.Index.Row.ToString(CultureInfo.InvariantCulture)));
        }

        public Task<byte[]> GetTileAsync(TileInfo info)
        {
            return _tileFetcher(GetUri(info));
        }
    }
}
