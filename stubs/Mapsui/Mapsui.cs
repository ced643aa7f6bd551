// Stand-in for Mapsui (not served): rectangles, raster features, and the tile fetching and render strategies that the
// map engine's web tile layer calls: which tiles a view needs, their download into the cache, and the cached tiles of
// a view.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using BruTile;
using BruTile.Cache;

namespace Mapsui
{
    /// <summary>
    /// A rectangle in world coordinates (y north up).
    /// </summary>
    public class MRect
    {
        public MRect(double minX, double minY, double maxX, double maxY)
        {
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        public double MinX { get; }
        public double MinY { get; }
        public double MaxX { get; }
        public double MaxY { get; }

        internal Extent ToExtent() => new Extent(MinX, MinY, MaxX, MaxY);
    }

    /// <summary>
    /// An encoded image (e.g. PNG) and the world rectangle it covers.
    /// </summary>
    public class MRaster
    {
        public MRaster(byte[] data, MRect extent)
        {
            Data = data;
            Extent = extent;
        }

        public byte[] Data { get; }
        public MRect Extent { get; }
    }

    public interface IFeature
    {
        MRect Extent { get; }
    }
}

namespace Mapsui.Layers
{
    public class RasterFeature : IFeature
    {
        public RasterFeature(MRaster raster)
        {
            Raster = raster;
        }

        public MRaster Raster { get; }
        public MRect Extent => Raster.Extent;
    }
}

namespace Mapsui.Fetcher
{
    /// <summary>
    /// What a view asks for: its world rectangle and its resolution (world units per pixel).
    /// </summary>
    public class FetchInfo
    {
        public FetchInfo(MRect extent, double resolution)
        {
            Extent = extent;
            Resolution = resolution;
        }

        public MRect Extent { get; }
        public double Resolution { get; }
    }
}

namespace Mapsui.Tiling.Extensions
{
    public static class ExtentExtensions
    {
        public static MRect ToMRect(this Extent extent) => new MRect(extent.MinX, extent.MinY, extent.MaxX, extent.MaxY);
    }
}

namespace Mapsui.Tiling.Fetcher
{
    using Mapsui.Fetcher;

    /// <summary>
    /// The tiles to download for a view: those of the view's level, and of as many coarser levels
    /// as given.
    /// </summary>
    public class DataFetchStrategy
    {
        readonly int _levelsUp;

        public DataFetchStrategy(int levelsUp)
        {
            _levelsUp = levelsUp;
        }

        internal List<TileInfo> Get(ITileSchema schema, Extent extent, int level)
        {
            var tiles = new List<TileInfo>();
            for (int l = level; l >= Math.Max(0, level - _levelsUp); l--)
                tiles.AddRange(TileTransform.Tiles(extent, l, schema));
            return tiles;
        }
    }

    /// <summary>
    /// Downloads the tiles of the viewport that the cache lacks, a few at a time, and adds them to
    /// the cache. Busy is true from StartFetching until all tiles of that start are done; its
    /// change to false is raised once for each start that was not stopped.
    /// </summary>
    public class TileFetchDispatcher : INotifyPropertyChanged
    {
        const int Downloads = 4;

        readonly ITileCache<IFeature> _cache;
        readonly ITileSchema _schema;
        readonly Func<TileInfo, Task<IFeature>> _fetchTile;
        readonly DataFetchStrategy _strategy;
        readonly object _lock = new object();
        FetchInfo _fetchInfo;
        int _run;
        bool _busy;

        public TileFetchDispatcher(ITileCache<IFeature> cache, ITileSchema schema, Func<TileInfo, Task<IFeature>> fetchTile, DataFetchStrategy strategy)
        {
            _cache = cache;
            _schema = schema;
            _fetchTile = fetchTile;
            _strategy = strategy;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Busy
        {
            get { return _busy; }
            private set
            {
                if (_busy == value)
                    return;
                _busy = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Busy)));
            }
        }

        public void SetViewport(FetchInfo fetchInfo)
        {
            _fetchInfo = fetchInfo;
        }

        /// <summary>
        /// Tiles still being downloaded go into the cache, but the stopped start reports nothing.
        /// </summary>
        public void StopFetching()
        {
            lock (_lock)
                _run++;
        }

        public void StartFetching()
        {
            int run;
            lock (_lock)
                run = ++_run;
            var info = _fetchInfo;
            Busy = true;
            Task.Run(() => Fetch(run, info));
        }

        async Task Fetch(int run, FetchInfo info)
        {
            try
            {
                int level = TileTransform.NearestLevel(_schema, info.Resolution);
                var missing = new ConcurrentQueue<TileInfo>(_strategy.Get(_schema, info.Extent.ToExtent(), level).Where(t => _cache.Find(t.Index) == null));
                await Task.WhenAll(Enumerable.Range(0, Downloads).Select(async _ =>
                {
                    while (run == _run && missing.TryDequeue(out var tile))
                    {
                        try
                        {
                            _cache.Add(tile.Index, await _fetchTile(tile));
                        }
                        catch (Exception)
                        {
                            // a tile that fails stays missing
                        }
                    }
                }));
            }
            catch (Exception)
            {
            }
            lock (_lock)
                if (run == _run)
                    Busy = false;
        }
    }
}

namespace Mapsui.Tiling.Rendering
{
    /// <summary>
    /// The tiles of a view's level that are in the cache.
    /// </summary>
    public class RenderFetchStrategy
    {
        public IList<IFeature> Get(MRect extent, double resolution, ITileSchema schema, ITileCache<IFeature> cache)
        {
            int level = TileTransform.NearestLevel(schema, resolution);
            return TileTransform.Tiles(extent.ToExtent(), level, schema).Select(t => cache.Find(t.Index)).Where(f => f != null).ToList();
        }
    }
}
