/*
 * Loads raster map tiles over HTTP with Mapsui's TileFetchDispatcher and keeps them in a per-map
 * SQLite store. ViewHasChanged builds a viewport from the current view, stops any running fetch
 * and starts a new one. The dispatcher gets SqliteCache as its tile store and ToFeatureAsync as
 * its download function. Once the dispatcher is no longer busy, the tiles for that viewport are
 * put into _result, which replaces RenderResult, and a render refresh is requested. SimpleCache is
 * an in-memory store keyed by tile index.
 */
using Mapsui;
using Mapsui.Fetcher;
using Mapsui.Layers;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Rendering;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using Brinorel.MapEngine.Skia;
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static SkiaSharp.SKPaint;
using Extensions = Mapsui.Tiling.Extensions;


/// <summary>
/// Kümmert sich um Kartentiles die aus dem Internet geladen und zwischengespeichert werden.
/// Die werden mit Mapsui geholt, und enspricht im wesentlichen dem, was Mapsui.TileLayer(source) auch macht.
/// Der alte Vorgang wird vorher abgebrochen, bevor der neue beginnt. Das geschieht mit _tileFetchDispatcher.StopFetching();
/// </summary>
namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// Dictionary store with no eviction; Add ignores null tiles and Find returns null for an
    /// unknown index.
    /// </summary>
    public class SimpleCache : BruTile.Cache.ITileCache<IFeature>
    {
        private System.Collections.Generic.Dictionary<BruTile.TileIndex, IFeature >_cache=new System.Collections.Generic.Dictionary<BruTile.TileIndex, IFeature>();

        public void Add(BruTile.TileIndex index, IFeature tile)
        {
            if (tile != null)
                _cache[index] = tile;
        }

        public IFeature Find(BruTile.TileIndex index)
        {
            if (_cache.TryGetValue(index, out IFeature image))
                return image;
            else
                return null;
        }

        public void Remove(BruTile.TileIndex index)
        {
            _cache.Remove(index);
        }
    }

    public class SqliteCache : BruTile.Cache.ITileCache<IFeature>,IDisposable
    {
        /// <summary>
        /// Set by WebTileLayer_mapsui before each fetch; Find reports DownloadStart through it for
        /// tiles that have to come from the server.
        /// </summary>
        internal ReportProgressDelegate _progress;

        BruTile.ITileSchema _schema;
        ViewModel _sqlitecache;
        /// <summary>
        /// These three flags decide whether Find reads the database, whether Add writes it, and
        /// whether a missing tile is left for download; UpdateParams sets them.
        /// </summary>
        bool _loadfromserver;
        bool _readfromsql;
        bool _writetosql;
        string _name;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Serializes database access between Add, Find, Dispose and the clearing timer, whose
        /// callback runs on a thread-pool thread.
        /// </summary>
        object _lock = new object();
            
            public SqliteCache(IMarkEx markex, BruTile.ITileSchema schema)
            {
            var map = markex.Mark as MapItem;
            _schema = schema;
            _name = map.Name;
            _sqlitecache = DbHelper.GetMapCache(map.Name, EnumsConsts.eDatatypes.MapTile);
                UpdateParams(map);
            }

        public void UpdateParams(MapItem map)
        {
            // Disposing the previous timer here means a map that no longer has UseServerAuto stops
            // being cleared.
            _timer?.Dispose(); //Wird immer neu initialisiert, da evtl geändert.
            _loadfromserver = map.UseServer;
            if (_sqlitecache == null)
            {
                _readfromsql = false;//zum Sonderfall. Beim Weathermap wird hier null zurückgegeben. Aus unerfindlichen Gründen.
                _writetosql = false;
            }
            else
            {
                _readfromsql = map.UseCache;
                _writetosql = map.UseCache;
            }

            // UseServerAuto overrides UseCache and turns reading and writing on even without a
            // store; Add and Find still return early when _sqlitecache is null.
            if (map.UseServerAuto)
            {//Der Offline Cache veraltet, wird regelmäßig geleert
                _readfromsql = true;
                _writetosql = true;
                int interval = 10 * 60 * 1000; // Reschedule every 10 minutes
                // The first clear comes after 10 minutes, and then again every 10 minutes.
                _timer = new System.Threading.Timer(TimerProcClearCache, null, interval, interval);

            }
        }

        private void TimerProcClearCache(object status)
        {
            try
            {
                lock (_lock)
                {
                    // Exceptions are swallowed, so a failing clear does not propagate out of the
                    // timer callback.
                    _sqlitecache?.DeleteAllTiles();
                }
            }
            catch (Exception ex)
            {

            }
        }

            public void Add(BruTile.TileIndex index, IFeature tile)
            {
                try
                {
                    // Without a tile or a store there is nothing to write.
                    if (tile == null ||   _sqlitecache == null)
                        return;


                    if (_writetosql)
                    {
                        lock (_lock)
                        {
                            // The tile is cast to RasterFeature and its raw bytes are stored under
                            // level, column and row.
                            _sqlitecache.SaveMapTile(index.Level, index.Col, index.Row, ((RasterFeature)tile).Raster.Data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw;
               }
            }

            public void Dispose()
            {
            lock (_lock)
            {
                _sqlitecache?.Dispose();
                _sqlitecache = null;
            }
            }

            public IFeature Find(BruTile.TileIndex index)
            {

            try {
                if (_sqlitecache == null)
                    return null;


                // A stored tile gets its extent computed from the tile schema, so it is placed
                // exactly like a downloaded one.
                if (_readfromsql)
                    lock (_lock)
                    {
                        var tile = _sqlitecache.GetMapTile(index.Level, index.Col, index.Row);
                        if (tile != null)
                        {
                            var ext = BruTile.TileTransform.TileToWorld(new BruTile.TileRange(index.Col, index.Row), index.Level, _schema);
                            return new RasterFeature(new MRaster(tile.Tile, Extensions.ExtentExtensions.ToMRect(ext)));
                        }

                    }
                // Offline, Find returns a feature with null data instead of null, so the tile
                // counts as present and is not downloaded; the renderer skips it because its data
                // is null.
                if (!_loadfromserver)
                {
                    var ext = BruTile.TileTransform.TileToWorld(new BruTile.TileRange(index.Col, index.Row), index.Level, _schema);
                    return new RasterFeature(new MRaster(null, Extensions.ExtentExtensions.ToMRect(ext)));
                }

                else
                    _progress?.Invoke(_name, eReportStatus.DownloadStart, 0);

                 // Online, null marks the tile as missing, after DownloadStart has been reported.
                 return null;
            
            }
            catch (Exception ex)
            {
                throw;
            }


            }

            public void Remove(BruTile.TileIndex index)
            {
                // Level -1 works as the signal to delete every stored tile; a request to remove
                // one tile does nothing.
                if (index.Level == -1)
                    _sqlitecache?.DeleteAllTiles();
            }
        }

    public class WebTileLayer_mapsui : VectorLayer
    {
        /// <summary>
        /// Projected Y values are mirrored as OriginShift - y, both for the fetch rectangle and for
        /// placing tiles.
        /// </summary>
        const double OriginShift = 20037508.342789244;

        BruTile.Web.HttpTileSource _tileSource;
        TileFetchDispatcher _tileFetchDispatcher;
        RenderResult _result;

        RenderFetchStrategy _renderFetchStrategy;
        SqliteCache _cache;
        FetchInfo _fetchInfo;
        bool _removeGreen;
        /// <summary>
        /// Flags last seen on the mark; Update compares against them to detect changed cache
        /// settings.
        /// </summary>
        int _flags;
        public WebTileLayer_mapsui(IMarkEx markex)
        {
            try
            {
              

                _tileSource= HelperMapsui.CreateHttpTileSource(markex);
                _cache = new SqliteCache(markex, _tileSource.Schema);

                _removeGreen = markex.Mark.Name.ContainsCaseInvariant("bing traffic") || markex.Mark.Name.ContainsCaseInvariant("bing verkehr");
                _flags = markex.Mark.Flags;
                _renderFetchStrategy = new RenderFetchStrategy();

                var dataFetchStrategy = new DataFetchStrategy(0);
                // The dispatcher uses the SqliteCache as its tile store and ToFeatureAsync to
                // download. Its PropertyChanged event is how a finished fetch reaches this layer.
                _tileFetchDispatcher = new TileFetchDispatcher(_cache, _tileSource.Schema, ToFeatureAsync, dataFetchStrategy);
                _tileFetchDispatcher.PropertyChanged += TileFetchDispatcherOnPropertyChanged;

                MarkEx = markex;
                LayerExtentsWgs = markex.BoundingBox;
                InitMercatorCalibration();
                DrawOrder = MarkEx.Mark.Layer;
            }
            catch (Exception ex)
            {
                HelperX.CreateExeptionMessage(ex);
            }
        }


        private void TileFetchDispatcherOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Acts only once the dispatcher is idle. The render strategy then picks the tiles for
            // the last viewport from the cache, and they are added to _result, whose view matches
            // that viewport.
            if (!_tileFetchDispatcher.Busy)
            {
                foreach (RasterFeature feature in _renderFetchStrategy.Get(_fetchInfo.Extent, _fetchInfo.Resolution, _tileSource.Schema, _cache))
                {
                    var data = feature.Raster.Data;
                    if (data != null)
                    {
                        // Bounds are passed as MinX, mirrored MaxY, mirrored MinY and MaxX, using
                        // the same mirroring as the fetch rectangle.
                        _result.Scene.AddElement(DrawOrder
                          , (float)(feature.Extent.MinX), (float)(OriginShift - feature.Extent.MaxY),
                          (float)(OriginShift - feature.Extent.MinY), (float)(feature.Extent.MaxX),
                           data, _removeGreen);
                    }
                }
                RenderResult?.Dispose();

                // The old result has been disposed before _result takes its place.
                RenderResult = _result;
                _mapControl.ReportProgress("", eReportStatus.DownloadFinish, 0);
                _mapControl.Refresh(RenderLoopFlags.Render);
            }
        }

        private async Task<IFeature> ToFeatureAsync(BruTile.TileInfo tileinfo)
        {
            try
            {
                var uri = _tileSource.GetUri(tileinfo);

                
                byte[] data = await _tileSource.GetTileAsync(tileinfo);
                if (data != null)
                {
                    var raster = new MRaster(data, Extensions.ExtentExtensions.ToMRect(tileinfo.Extent));
                    return new RasterFeature(raster);
                }
            }
            catch (ObjectDisposedException oex)
            {//Passiert wenn ein Layer im Hintergrund noch eine Downloadmethode aktiv hat, beim Wechsel kommt dann ein neuer, der wirft ggf. ein z.Z. nicht benötigtes Image weg.

            }
            catch (Exception ex)
            {

            }
            // Returns null when the download fails or no bytes arrive.
            return null;
        }
      
        public override void Update(IMarkEx markex, WhatsChanging whatschanging)
        {
            // DeleteTiles wipes the store through the level -1 index that SqliteCache.Remove
            // understands, then redraws the layer.
            if (whatschanging == WhatsChanging.DeleteTiles)
            {
                _cache.Remove(new BruTile.TileIndex(0, 0, -1));
                IsDirty = true;
                this._mapControl?.Refresh(RenderLoopFlags.LayerDirty);
            }
            else if (_flags != markex.Mark.Flags)
            {
                // A change of Flags makes the cache read its settings again from the MapItem, and
                // the layer is redrawn.
                _flags = markex.Mark.Flags;
                _cache.UpdateParams(markex.Mark as MapItem);
                IsDirty = true;
                this._mapControl?.Refresh(RenderLoopFlags.LayerDirty);
            }
            else
                base.Update(markex, whatschanging);
        }

        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            bool anychanges = await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken);
            if (!anychanges)
                return false;

            try
            {

               
                IsDirty = false;
                var cv = view0.Clone();


                // Fetch rectangle in projected coordinates with South and North mirrored against
                // OriginShift; for example, a South of 0 becomes OriginShift.
                var mrect = new MRect((float)cv.CurrentAreaProjected.West, (float)(OriginShift - cv.CurrentAreaProjected.South), (float)cv.CurrentAreaProjected.East, (float)(OriginShift - cv.CurrentAreaProjected.North));


                // _result starts empty and is filled by TileFetchDispatcherOnPropertyChanged when
                // fetching ends. It keeps the cloned view, so the tiles are drawn for the view
                // they were fetched for.
                _result = new RenderResult()
                {
                    Scene = new SceneElementsCollection(),
                    CurrentView = cv
                };

                _cache._progress = _mapControl.ReportProgress;

                _fetchInfo = new FetchInfo(mrect, cv.ResolutionMeterPerPixel);
                   // Stopping first keeps the previous viewport's fetch from running alongside the
                   // new one.
                   _tileFetchDispatcher.StopFetching();
                _tileFetchDispatcher.SetViewport(_fetchInfo);
                _tileFetchDispatcher.StartFetching();
            }

            catch (Exception ex)
            {

            }


            // IsDirty was cleared above, so a normal pass returns true; the tiles arrive later
            // through the dispatcher event.
            return !IsDirty;
        }



        public override void Dispose()
        {
            // Once the cache is disposed, its store is null, and later Add or Find calls on it
            // return early.
            _cache.Dispose();
            base.Dispose();
        }
    }
}
