/*
 * Renders vector map data from a VectorMap into tile bitmaps through an IRenderScene. Init opens
 * the map, builds a RenderThemeEx from its styles and applies the configured theme. GetBitmap
 * stores the tile's pixel size and projected bounds in fields. RecreateScene then clears the
 * scene, loads lines and POIs for the tile, matches each to its styles and projects its
 * coordinates to pixels. Finally the scene turns everything into the bitmap. Because this state
 * lives in shared instance fields, GetBitmap and RecreateScene lock on the scene. Lines already
 * simplified for the current pixel size are cached by id, and the cache is cleared when the zoom
 * changes or it grows past 10000 entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Geo;
using LanraVia.Maps.Scene;
using LanraVia.Qmv;
using LanraVia.Maps.Projection;
using LanraVia.Tiles;

using LanraVia.Db;
namespace LanraVia.Maps.Source
{
    public class QmvReader : IMapSource
    {
        private VectorMap _vecMap;
        private ReportProgressDelegate _reportProgress;
        private RenderThemeEx _renderTheme;
        private MapItem _map;
        private VecmapSettings _vmapSettings;
        private IRenderScene _scene;
        private LocationArea _tile;
        private LocationArea _clipBox;
        private int _sizeW, _sizeH;
        /// <summary>
        /// Projected left, top, width and height of the current tile; Project maps coordinates into
        /// pixels relative to these values.
        /// </summary>
        private double _tileL, _tileT, _tileW, _tileH;
        private bool _isOverlay;
        private float _currentZoom;
        /// <summary>
        /// Reset at the start of each RecreateScene and checked after each element so loading can
        /// stop early.
        /// </summary>
        private bool _cancel;
        /// <summary>
        /// Tile size in degrees divided by bitmap size. Used to simplify lines and to judge whether
        /// a line is long enough for a name label.
        /// </summary>
        private double _latPerPixel, _lonPerPixel;
        /// <summary>
        /// Style id of the land-polygons style, remembered the first time it is met in overlay mode
        /// so later lines with that style are skipped by id.
        /// </summary>
        private int _idLandPolygons;

        /// <summary>
        /// Lines stored here have already had their points reduced for the pixel size at which they
        /// were first loaded.
        /// </summary>
        private Dictionary<long, Line> _lineCache;
        private int _cacheHits, _cacheAdds;
        public MapItem Map { get { return _vecMap.Map; } }

        public VectorMap Vectormap { get { return _vecMap; } }
        public List<string> RenderthemeNames { get { return _vecMap.GetAllRenderThemeNames(); } }
        public bool RenderUnknown { get; set; }
        /// <summary>
        /// Web Mercator unless a caller replaces it; Project and GetBitmap both use this
        /// projection.
        /// </summary>
        public IMapProjection Projection { get; set; } = new WebMercator();

        public QmvReader(VectorMap vecmap, IRenderScene scene)
        {
            _vecMap = vecmap;
            _scene = scene;
        }

        public void Init(MapItem map, ReportProgressDelegate reportprogress)
        {
            _reportProgress = reportprogress;

            _vecMap.OpenForRead(map);

            _map = _vecMap.Map;
            _vmapSettings = _map.Vecmapsettings;

            var styles = _vecMap.GetAllStyles();
            _renderTheme = new RenderThemeEx(styles);

            SetRenderThemeByName(_vmapSettings.RenderTheme);
        }

        /// <summary>
        /// A font factor of 0 is treated as 1. The zoom factor becomes an integer zoom offset: 1.5
        /// gives (0.5 * 10) = 5 levels. _isOverlay is set before the theme is reapplied so the
        /// background choice uses the new mode.
        /// </summary>
        public void SetMapStyleQV7(float factorzoom, float factorlinewidh, float factorpoisize, float fontfactor, string renderthemename, bool isoverlay)
        {
            _isOverlay = isoverlay;
            if (fontfactor == 0)
            {
                fontfactor = 1;
            }

            _vmapSettings.FontFactor = fontfactor;
            _vmapSettings.IconFactor = factorpoisize;
            _vmapSettings.LineFactor = factorlinewidh;
            _vmapSettings.RenderTheme = renderthemename;

            int offset = (int)((factorzoom - 1) * 10f);
            _vmapSettings.ZoomOffset = offset;

            SetRenderThemeByName(_vmapSettings.RenderTheme);
        }


        /// <summary>
        /// The theme's background colour is applied only when the theme defines one and the reader
        /// is not an overlay; otherwise the background is set to 0.
        /// </summary>
        public void SetRenderThemeByName(string renderthemenmame)
        {
            var rt = _vecMap.GetRenderTheme(renderthemenmame, true);
            _renderTheme.SetRenderTheme(rt);
            if (_renderTheme.BackColor != null && !_isOverlay)
            {
                _scene.SetBackColor(_renderTheme.BackColor.Value);
            }
            else
            {
                _scene.SetBackColor(0);
            }
        }

        public string GetFilenameForEditingRenderTheme(string renderthemenmame)
        {
            return _vecMap.GetFilenameForEditingRenderTheme(renderthemenmame);
        }

        /// <summary>
        /// The VectorMap is disposed and dropped, while the scene is only cleared, since it was
        /// passed in by the caller.
        /// </summary>
        public void Dispose()
        {
            if (_vecMap != null)
            {
                _vecMap.Dispose();
                _vecMap = null;
            }
            if (_scene != null)
            {
                _scene.Clear();
            }
        }

        /// <summary>
        /// All work happens inside the lock with nothing awaited, so calls on the same scene run
        /// one at a time.
        /// </summary>
        public async Task<byte[]> GetBitmap(LocationArea tile, int bmpwidth, int bmpheight)
        {
            lock (_scene)
            {
                _sizeW = bmpwidth;
                _sizeH = bmpheight;

                _tile = tile;
                var projected = Tools.ProjectedArea(Projection, tile);
                _tileL = projected.West;
                _tileT = projected.North;
                _tileW = projected.WidthInDegrees;
                _tileH = projected.HeightInDegrees;

                RecreateScene();

                var bitmap = _scene.GetBitmap(_sizeW, _sizeH, _vmapSettings);
                return bitmap;
            }
        }

        public float CurrentZoom { get { return _currentZoom; } }

        /// <summary>
        /// Creates the cache on first use and clears it when it holds more than max entries.
        /// InitLineCache(0) therefore empties any non-empty cache.
        /// </summary>
        private void InitLineCache(int max)
        {
            if (_lineCache == null)
            {
                _lineCache = new Dictionary<long, Line>();
                _cacheHits = 0;
                _cacheAdds = 0;
            }
            else if (_lineCache.Count > max)
            {
                _lineCache.Clear();
                _cacheHits = 0;
                _cacheAdds = 0;
            }
        }

        private void RecreateScene()
        {
            lock (_scene)
            {
                InitLineCache(10000);

                _scene.Clear();
                _cancel = false;

                // Pixel sizes are taken from the unprojected tile in degrees because line
                // reduction and label sizing work in degrees.
                _latPerPixel = _tile.WidthInDegrees / _sizeW;
                _lonPerPixel = _tile.HeightInDegrees / _sizeH;
                _clipBox = _tile.Scale(5);

                // A change of effective zoom, meaning tile level plus offset, clears the cache,
                // because cached lines were reduced for the old pixel size. The first call also
                // takes this path, since _currentZoom starts at 0.
                if (_currentZoom != _tile.Level + _vmapSettings.ZoomOffset)
                {
                    _currentZoom = _tile.Level + _vmapSettings.ZoomOffset;
                    InitLineCache(0);
                }

                // Line width grows with zoom in steps; for example, zoom 12 falls in the below-13
                // band and gives 2 * 0.7 = 1.4. Zoom 17 and above share the factor 4.
                float linefsize = 2;
                if (_currentZoom < 7)
                {
                    _scene.LineSizeFactor = linefsize * 0.3f;
                }
                else if (_currentZoom < 10)
                {
                    _scene.LineSizeFactor = linefsize * 0.4f;
                }
                else if (_currentZoom < 11)
                {
                    _scene.LineSizeFactor = linefsize * 0.5f;
                }
                else if (_currentZoom < 12)
                {
                    _scene.LineSizeFactor = linefsize * 0.6f;
                }
                else if (_currentZoom < 13)
                {
                    _scene.LineSizeFactor = linefsize * 0.7f;
                }
                else if (_currentZoom < 14)
                {
                    _scene.LineSizeFactor = linefsize * 0.8f;
                }
                else if (_currentZoom < 15)
                {
                    _scene.LineSizeFactor = linefsize * 0.9f;
                }
                else if (_currentZoom < 16)
                {
                    _scene.LineSizeFactor = linefsize * 1.3f;
                }
                else if (_currentZoom < 17)
                {
                    _scene.LineSizeFactor = linefsize * 1.6f;
                }
                else if (_currentZoom < 18)
                {
                    _scene.LineSizeFactor = linefsize * 2.0f;
                }
                else
                {
                    _scene.LineSizeFactor = linefsize * 2.0f;
                }

                if (!_cancel)
                {
                    // The query uses _currentZoom, which already includes the zoom offset.
                    var lines = _vecMap.GetLinesInArea(_tile.North, _tile.South, _tile.East, _tile.West, _currentZoom, false, null, true);
                    if (lines != null)
                    {
                        foreach (Line l in lines)
                        {
                            AddToScene(l.Id, true);
                            if (_cancel)
                            {
                                break;
                            }

                        }
                    }
                }

                if (!_cancel)
                {
                    var filterpid = _renderTheme.GetStylePoiFilter((Style.PoiGroup)_vmapSettings.PoiGroupsVisible);
                    // POIs are queried over a wider area than lines, which use the unscaled tile.
                    LocationArea areaPoi = _tile.Scale(1.9);
                    float currentzoom = _currentZoom;
                    var pois = _vecMap.GetPoisInArea(areaPoi.North, areaPoi.South, areaPoi.East, areaPoi.West, currentzoom, filterpid);

                    foreach (Poi p in pois)
                    {
                        AddToScene(p);
                        if (_cancel)
                        {
                            // Returning here instead of breaking also leaves the lock, because it
                            // is the last step.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Skips POIs whose style has no node styles, and unknown styles unless RenderUnknown is
        /// set. The POI is projected once and added for each style whose zoom range contains the
        /// current zoom, either as a symbol or, when the label is not empty, as a text label.
        /// </summary>
        private void AddToScene(Poi poi)
        {
            Style renderstyle = _renderTheme.GetStyleRender(poi);

            if (!renderstyle.HasNodeStyles)
            {
                return;
            }

            if (renderstyle.Unknown && !RenderUnknown)
            {
                return;
            }

            // One-element arrays, because AddElement takes coordinate arrays for both points and
            // lines.
            float[] x = new float[1];
            float[] y = new float[1];

            Project(poi.Lat, poi.Lon, out x[0], out y[0]);

            foreach (SingleStyle st in renderstyle.Styles)
            {
                if (_currentZoom.IsBetween(st.MinZoom, st.MaxZoom))
                {
                    if (st.IsPoi)
                    {
                        _scene.AddElement(st.Draworder, x, y, st, null, null);
                    }
                    else if (st.IsLabel)
                    {
                        string label = poi.GetLabelK(st.K);
                        if (!string.IsNullOrEmpty(label))
                        {
                            _scene.AddElement(st.Draworder, x, y, st, label, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the line from the cache or the VectorMap. A newly loaded line has its points
        /// reduced in place before caching, so every later hit reuses the simplified geometry. It
        /// returns early for a missing line, fewer than two points, no way styles, an unknown style
        /// without RenderUnknown, or no style in the current zoom range.
        /// </summary>
        private void AddToScene(long id, bool reduce_points)
        {
            Line line;
            if (!_lineCache.ContainsKey(id))
            {
                line = _vecMap.GetLineById(id);
                if (line == null)
                {
                    return;
                }

                line.LatLons.Reduce(_latPerPixel, _lonPerPixel);

                _lineCache.Add(id, line);
                _cacheAdds++;
            }
            else
            {
                line = _lineCache[id];
                _cacheHits++;
            }

            int n = line.LatLons.Count;
            if (n < 2)
            {
                return;
            }

            Style renderstyle = _renderTheme.GetStyleRender(line);
            if (!renderstyle.HasWayStyles)
            {
                return;
            }
            if (renderstyle.Unknown && !RenderUnknown)
            {
                return;
            }

            bool rendered = false;
            foreach (SingleStyle st in renderstyle.Styles)
            {
                if (_currentZoom.IsBetween(st.MinZoom, st.MaxZoom))
                {
                    rendered = true;
                }
            }

            if (!rendered)
            {
                return;
            }

            // If any style fills the line as an area, labels and icons go at its centre instead of
            // at its middle vertex.
            bool isarea = false;
            foreach (SingleStyle st in renderstyle.Styles)
            {
                if (st.IsFilledArea)
                {
                    isarea = true;
                }
            }

            float midX, midY;
            float[] x = new float[n];
            float[] y = new float[n];

            for (int i = 0; i < n; i++)
            {
                Project(line.LatLons[i].Lat, line.LatLons[i].Lon, out x[i], out y[i]);
            }

            foreach (SingleStyle st in renderstyle.Styles)
            {
                if (_currentZoom.IsBetween(st.MinZoom, st.MaxZoom))
                {
                    // In overlay mode filled areas are dropped unless the theme enables them. The
                    // first line whose style tags include land-polygons is skipped and its style
                    // id stored, so later lines are rejected by id alone.
                    if (_isOverlay)
                    {
                        // only render landareas in on/off mode 
                        if ((st.IsFilledArea && !_renderTheme.OverlayRenderAreas) || (line.StyleId == _idLandPolygons))
                        {
                            continue;
                        }
                        else if (renderstyle.Tags.Contains("land-polygons"))
                        {
                            _idLandPolygons = line.StyleId; // remember style land-polygons:
                            continue;
                        }
                    }

                    if (st.IsLine || st.IsFilledArea || st.IsOutlinedArea)
                    {
                        // OuterInnerIdx is passed for line and area styles so the scene can
                        // separate outer and inner rings.
                        _scene.AddElement(st.Draworder, x, y, st, null, line.LatLons.OuterInnerIdx);
                    }
                    else if (st.IsLineText)
                    {
                        string label = line.GetLabelK(st.K);
                        if (!string.IsNullOrEmpty(label))
                        {
                            _scene.AddElement(st.Draworder, x, y, st, label, null);
                        }
                    }
                    else if (st.IsLabel)
                    {
                        string label = line.GetLabelK(st.K);
                        if (DoDrawLabel(line.LatLons, label, st.K, x.Length, isarea, out midX, out midY))
                        {
                            _scene.AddElement(st.Draworder, new float[] { midX }, new float[] { midY }, st, label, null);
                        }
                    }
                    else if (st.IsPoi)
                    {
                        // A fixed non-empty label with an empty key gets past DoDrawLabel's
                        // empty-label check and its name/ref length test, so any line with two or
                        // more points gets the icon.
                        if (DoDrawLabel(line.LatLons, "dummy", "", x.Length, isarea, out midX, out midY))
                        {
                            _scene.AddElement(st.Draworder, new float[] { midX }, new float[] { midY }, st, null, null);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Areas are labelled at their centre, and other lines at their middle point, count / 2.
        /// Name and ref labels on lines are drawn only when the bounding box size divided by the
        /// summed pixel sizes is over 150. Example: 0.3 / 0.001 = 300, so the label is drawn.
        /// </summary>
        private bool DoDrawLabel(ListLatLon latlons, string label, string k, int count, bool isarea, out float x, out float y)
        {
            x = y = 0;
            if (string.IsNullOrEmpty(label) || count < 2)
            {
                return false;
            }

            if (isarea)
            {
                LatLon cnt = latlons.Center;
                Project(cnt.Lat, cnt.Lon, out x, out y);
                return true;
            }
            else
            {
                Project(latlons[count / 2].Lat, latlons[count / 2].Lon, out x, out y);

                if (k.Equals("name", StringComparison.CurrentCultureIgnoreCase) ||
                    k.ContainsCaseInvariant("ref"))
                {
                    if (latlons.Boundingbox.Size / (_latPerPixel + _lonPerPixel) > 150)
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Maps a coordinate to a pixel by its offset from the tile's projected left/top as a
        /// fraction of the projected width/height. Example: a point halfway across a 256-pixel tile
        /// gives x = 128.
        /// </summary>
        private void Project(double lat, double lon, out float x, out float y)
        {
            double dx, dy;
            Projection.LatLon2XY(lat, lon, out dx, out dy);

            x = (float)((dx - _tileL) / _tileW * _sizeW);
            y = (float)((dy - _tileT) / _tileH * _sizeH);
        }

        #region IGlobeAreas
        private List<LocationArea> _globeTiles;

        /// <summary>
        /// Built once and cached. The map area is covered with square tiles whose side is the width
        /// in degrees of a web tile at the map's minimum zoom. The loops only place tiles that fit
        /// whole below East and North of the expanded area.
        /// </summary>
        public List<LocationArea> GetGlobeTileAreas()
        {
            if (_globeTiles == null)
            {
                _globeTiles = new List<LocationArea>();
                double size = WebTileLevel.GetLevel(Map.MinZoomLevel).WidthTileDegree;

                var maparea = Map.Area().Clone();
                maparea.ExpandTile(size, size);

                for (double lon = maparea.West; lon <= (maparea.East - size); lon = lon + size)
                {
                    for (double lat = maparea.South; lat <= (maparea.North - size); lat = lat + size)
                    {
                        LocationArea tile = new LocationArea(lat + size, lon, lat, lon + size);
                        tile.Name = tile.ToStringNWSize;
                        tile.Level = Map.MinZoomLevel;
                        _globeTiles.Add(tile);
                    }
                }
            }
            return _globeTiles;
        }

        /// <summary>
        /// Returns the four quadrants in the order north-east, north-west, south-east, south-west.
        /// </summary>
        public List<LocationArea> GetQuads(LocationArea globetile)
        {
            List<LocationArea> list = new List<LocationArea>();
            list.Add(globetile.QuadNorthEast);
            list.Add(globetile.QuadNorthWest);
            list.Add(globetile.QuadSouthEast);
            list.Add(globetile.QuadSouthWest);

            return list;
        }

        public MapItem Import(string path)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
