/*
 * Renders one vector map database as a map layer. The constructor opens the map for reading,
 * builds the render theme and POI source, and sets the layer's extent and draw order. On each view
 * change, ViewHasChanged gathers raster tiles, ways and POIs that intersect the view area into a
 * scene and stores it as RenderResult. Three AddToScene overloads turn each item's styles into
 * scene elements, keeping only styles whose zoom range contains the render zoom. Way geometry is
 * reduced to the current pixel resolution and cached by id until the zoom changes. FindAt relies
 * on the POI level and style ids that the last ViewHasChanged recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Pois;
using LanraVia.Portal;
using LanraVia.Qmv;
using Brinorel.MapEngine.Skia;
using SQLite;

namespace Brinorel.MapEngine.Layer
{
    /// <summary>
    /// Expects its mark extension to be a MapEx whose Mark is a MapItem, because the constructor
    /// reads and writes both through casts.
    /// </summary>
    public class QmvLayer : VectorLayer
    {
        /// <summary>
        /// Per instance, so each QmvLayer caches the reduced way geometry of its own map only. It is
        /// cleared whenever this layer sees a zoom change, because the reduction tolerance depends
        /// on the resolution at that zoom.
        /// </summary>
        private ObjectCache<long, Line> _wayCache = new ObjectCache<long, Line>();
        /// <summary>
        /// Built on this layer's own RenderThemeEx; ViewHasChanged reads its categories to decide
        /// which POI groups to draw.
        /// </summary>
        private IPoiSource _poiSource;
        /// <summary>
        /// Set from markex.Mark; supplies the database Url, the layer area and the VecmapSettings
        /// that every render reads.
        /// </summary>
        private MapItem og;
        private VectorMap _vectorMap;
        private RenderThemeEx _renderThemeEx;
        /// <summary>
        /// Starts at 0; holds the style id of the first land-polygons way met while this layer is
        /// an overlay, so later ways with that style are skipped by an integer compare.
        /// </summary>
        private int _idLandPolygons;
        /// <summary>
        /// Union of the POI style filters of every category drawn in the last render; FindAt passes
        /// it on so hit tests only return POIs of drawn styles.
        /// </summary>
        private HashSet<int> _allStyleIds;
        /// <summary>
        /// Zoom level used for POIs in the last render, 0 when none were drawn; FindAt returns no
        /// hits while it is 0.
        /// </summary>
        private int _poiLevel;
        /// <summary>
        /// Static, so it is shared by all QmvLayer instances; here it is only read, in the POI
        /// loop.
        /// </summary>
        private static HashSet<long> poiids = new HashSet<long>();
        /// <summary>
        /// Reset at the start of each render and summed in the way AddToScene: points before
        /// reduction, and the non-unique count that Reduce reports.
        /// </summary>
        private int _clp, _clpr;
        /// <summary>
        /// True when this layer is not first in the visible ordered layer list; overlay layers
        /// leave out filled areas and land polygons.
        /// </summary>
        private bool _isOverlay;

        public QmvLayer() { }

        /// <summary>
        /// Opens the database named by the MapItem's Url and stores the VectorMap on both the layer
        /// and the MapEx, so they share one connection. Any exception is reported through HelperX
        /// and rethrown, so the caller never gets a partly built layer.
        /// </summary>
        public QmvLayer(IMarkEx markex)
        {
            try
            {
                MarkEx = markex;
                og = markex.Mark as MapItem;
                SQLiteConnectionEx c = new SQLiteConnectionEx(og.Url, true, false);
                _vectorMap = new VectorMap(c);
                _vectorMap.OpenForRead(og, null);
                (MarkEx as MapEx).VectorMap = _vectorMap;
                IEnumerable<StyleTags> styles = _vectorMap.GetAllStyles();
                _renderThemeEx = new RenderThemeEx(styles);
                RenderTheme r = _vectorMap.GetAllRenderThemes().FirstOrDefault();
                _renderThemeEx.SetRenderTheme(r); // r is null if map created with Pocketplanner 3+

                // This source uses the layer's theme; the MapEx gets its own source below only
                // when it has none, built on RenderThemeForPois instead.
                _poiSource = PoiManager.Create(og, _renderThemeEx, _vectorMap.Connection.DatabasePath);

                MapEx mapEx = MarkEx as MapEx;
                if (mapEx.PoiSource == null)
                {
                    // PoiSource = null if PC saved it, happens if initial preferences in qvwp design are unchanged
                    mapEx.PoiSource = PoiManager.Create(og, mapEx.VectorMap.RenderThemeForPois, mapEx.VectorMap.Connection.DatabasePath);
                } 
                
                // Area(0) of the map item becomes the layer extent in WGS coordinates.
                LayerExtentsWgs = og.Area(0);
                SetDraworder();
                InitMercatorCalibration(); // resets the projection to SPHERICAL if it is mercator calibration
            }
            catch (Exception ex)
            {
                HelperX.CreateExeptionMessage(ex);
                throw;
            }
        }

        /// <summary>
        /// Derives the draw order from the mark's layer number, e.g. Layer 3 gives 103; Update
        /// calls it again because the mark's layer can change.
        /// </summary>
        private void SetDraworder()
        {
            // DrawOrder is used in SortLayers(), which is used in GetVisibleLayers()
            // and by MarkExs.Sort. It is used to:
            // Lower DrawOrder = higher overlay marks = start document at top
            // The top layer gets sorted first!
            // Notice DrawOrder cannot be used for (up and down row) sorting, because
            // DataRows that are once sorted will not be re-sorted in the db.
            DrawOrder = 100 + MarkEx.Mark.Layer; //  Dups okay; Same Draworder allowed
        }

        public override async Task FindAt(object parameter, List<IMarkEx> hits)
        {
            // FindAt is used to
            // 1 find waypoints and routes which to select
            // 2 to show the coordinates of POIs beloning to qvwpfiles
            if (parameter is Coordinate) // find mark
            {
                // _poiLevel comes from the last ViewHasChanged; with no POIs drawn there is
                // nothing to hit.
                if (_poiLevel == 0)
                    return;

                Coordinate c = (Coordinate)parameter;
                // The hit radius is 30 pixels expressed in degrees: at 0.0001 degrees per pixel it
                // is 0.003 degrees.
                double hitradius = _mapControl.CurrentView.ResolutionDegreePerPixel * 20*1.5;

                // Searches at the same POI level and style ids used for drawing, so only POIs of
                // drawn categories are returned, each wrapped as a waypoint MarkEx with no
                // viewmodel or parent.
                hits.AddRange((await _vectorMap.GetClosestPoisAsync(c.Latitude, c.Longitude, _poiLevel, hitradius, _allStyleIds))
                .Select(p => DbHelper.NewMarkEx(p.ToWP("", _renderThemeEx), null, null, null)));
            }
            else // hittest region
            {
                base.FindAt(parameter, hits); // Lets see what LayerEx knows about the topmost mark, often markex.Mark.Layer == 0
            }
        }

        /// QmzBox called by MapExs.FirstTrueChild->ContainerEx.Add->MapEx_PropertyChanged
        /// with PropertyChangedEventArgs.Clear. LayerLast.Update() is called for all layers
        public override void Update(IMarkEx markex, WhatsChanging whatschanging)
        {
            // Changes to marks this layer does not contain are ignored.
            if (!Contains(markex))
                return;
            // The topmost Layer.Update() was not called because this MarkExtension was not
            // in a relevant layer when the Containers were built. This layer may now be
            // relevant because the overlay was modified.
            SetDraworder();
            base.Update(markex, whatschanging);
        }

        /// <summary>
        /// Rebuilds the scene for the current view. Returns false when the base reports nothing to
        /// do or on cancellation; otherwise returns whether the layer is clean. The scene is
        /// published only if the token was not cancelled, so a cancelled pass leaves the previous
        /// result in place.
        /// </summary>
        public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            if (!await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken))
                return false;

            // A zoom change invalidates every cached way, because the reduction tolerance was the
            // resolution at the old zoom; with no previous result the comparison against null also
            // clears.
            if (_currentView.Zoom != RenderResult?.CurrentView?.Zoom)
            {
                _wayCache.Clear(); // infrequent, clear them all
            }

            // d, f and b count the tiles, lines and POIs visited in this pass.
            int c = 0, f = 0, d = 0, b = 0;
            _clp = 0; _clpr = 0;
            Status = string.Empty;
            // Index 0 is the base layer; any later index makes this layer an overlay.
            int lindex = mapcontrol.LayerManager.VisibleOrderedLayer().IndexOf(this);
            _isOverlay = lindex > 0;

            try
            {
                // The cloned view, not _currentView, supplies the query area and is stored with
                // the result, so the scene matches the area it was built for.
                CurrentView cview = _currentView.Clone(2);

                var scene = new SceneElementsCollection();

                LocationArea area = cview.CurrentAreaWgs;

                VecmapSettings vm = og.Vecmapsettings;

                int maxpoiways;
                int maxallways;
                // maxallways feeds GetOptimalZoomWays; maxpoiways is overwritten per category
                // further down.
                vm.GetMaxPoiWayCounts(out maxpoiways, out maxallways);

                // Switches the theme when the settings name a different one; if no theme has that
                // name, SetRenderTheme receives null.
                if (vm.RenderTheme != _renderThemeEx?.Name)
                {
                    RenderTheme rt = _vectorMap.GetAllRenderThemes().FirstOrDefault(r => r.Name == vm.RenderTheme);
                    _renderThemeEx.SetRenderTheme(rt);
                }

                // Reset before any early return, so FindAt never uses style ids or a POI level
                // left over from an earlier view.
                _allStyleIds = new HashSet<int>();
                _poiLevel = 0;

                if (HelperX.CheckCancelRequested(cancellationtoken, "qmv.addtoscene")) return false;

                if (vm.RenderTiles && _vectorMap.HasTiles)
                {
                    // View level plus zoom offset plus 2, capped at MaxLevel: view level 14 with
                    // offset 1 asks for 17, or 16 if MaxLevel is 16.
                    int level = cview.Level + vm.ZoomOffset + 2;
                    if (level > _vectorMap.MaxLevel)
                        level = _vectorMap.MaxLevel; // vector map can still return cached way/poi/adresses at a higher level
                    bool useIndex = false;

                    foreach (Tile tile in _vectorMap.GetTilesIntersectingArea(area.North, area.South, area.East, area.West, level, useIndex))
                    {
                        d++;

                        if (HelperX.CheckCancelRequested(cancellationtoken, "qmv.addtoscene tiles"))
                            return false;

                        AddToScene(tile, level, scene);
                    }
                }

                if (vm.RenderAreas || vm.RenderRoads)
                {
                    bool surfacestyle = vm.VisiblePoiCategories.Contains(PoiGroup.SURFACE.ToString());

                    // When a level of detail is set, the map chooses a way zoom that limits the
                    // count near maxallways; otherwise the zoom is the view level plus the offset.
                    // Either way it is then clamped to 1..32.
                    float renderzoom = vm.LevelOfDetail != default(eLevelOfDetail)
                        ? _vectorMap.GetOptimalZoomWays(area.North, area.South, area.East, area.West, cview.Level, maxallways)
                        : cview.Level + vm.ZoomOffset;

                    HelperX.Clip(ref renderzoom, 1f, 32f);

                    foreach (Line line in _vectorMap.GetLinesInArea(area.North, area.South, area.East, area.West, renderzoom, false, null, true))
                    {
                        f++;
                        AddToScene(line, renderzoom, scene, surfacestyle, vm.RenderAreas, vm.RenderRoads);

                        if (HelperX.CheckCancelRequested(cancellationtoken, "qmv.addtoscene line"))
                            return false;
                    }

                }

                if (vm.RenderPois)
                {
                    // A fresh list on each pass, filled by the POI AddToScene, so VisiblePois
                    // holds only POIs added in this view.
                    _vectorMap.VisiblePois = new ConcurrentList<Poi>();

                    if (_poiSource != null)
                    {
                        int poilayers = 0;
                        // Source categories that the settings mark visible; a source without
                        // categories yields an empty list.
                        List <Category> cats = _poiSource.PoiCategories?.Where(cat => vm.VisiblePoiCategories.Contains(cat.Key)).ToList();
                        if (cats == null)
                            cats = new List<LanraVia.Portal.Category>();

                        // onecategory refers to the same list as cats, so the reordering below
                        // changes cats too.
                        List<Category> onecategory = cats;

                        // The place category is moved to the front so it is processed first;
                        // Remove does nothing when it was not selected, so places are drawn either
                        // way.
                        var place = _poiSource?.PoiCategories?.Where(cat => cat.IsPlace).FirstOrDefault();
                        if (place != null)
                        {
                            onecategory.Remove(place);
                            onecategory.Insert(0, place);
                        }

                        // The QVWP category is appended after the selected ones even when it was
                        // not selected.
                        var qvwp = _poiSource?.PoiCategories?.Where(cat => cat.IsQVWP).FirstOrDefault();
                        if (qvwp != null)
                        {
                            onecategory.Add(qvwp);
                        }

                        // Always remove the surfaces
                        var surfaces = _poiSource?.PoiCategories?.Where(cat => cat.IsSurface).FirstOrDefault();
                        if (surfaces != null)
                        {
                            onecategory.Remove(surfaces);
                        }
                        

                        foreach (Category category0 in onecategory)
                        {

                            // Minimum view level for the category: places and QVWP from level 1,
                            // others from 13, 12, 11 or 3 by level of detail, and 12 when none
                            // matches. At level 11 with Medium detail an ordinary category is
                            // skipped while places still draw.
                            int poiNoOverlap = (category0.IsPlace || category0.IsQVWP) ?
                                1 :
                                vm.LevelOfDetail == eLevelOfDetail.Minimal ? 13 :
                                vm.LevelOfDetail == eLevelOfDetail.Medium ? 12 :
                                vm.LevelOfDetail == eLevelOfDetail.Maximal ? 11 :
                                vm.LevelOfDetail == eLevelOfDetail.Full ? 3 :
                                12;


                            if (cview.Level < poiNoOverlap)
                                continue;

                            PoiGroup category;
                            // Categories whose key is not a PoiGroup name are skipped.
                            bool ok = Enum.TryParse(category0.Key, out category);

                            if (!ok)
                                continue;

                            HashSet<int> stylefilter = _vectorMap.GetStylePoiFilter(category, _poiSource, PoiGroup.UNDEFINED);


                            // Each drawn category's styles join _allStyleIds for FindAt.
                            _allStyleIds.UnionWith(stylefilter);
                            int styleq = stylefilter.Count;

                            // PlacesPlus designates places (villages)
                            maxpoiways = vm.LevelOfDetail == eLevelOfDetail.Full ? 200 : category0.IsPlace ? 100 : (category0.IsQVWP  && cview.Level > 6) ? 150 : (cview.Level > 10) ? 150 : (cview.Level > 5) ? 50 : 0;

                            // Overwritten per category, so after the loop it holds the last
                            // processed category's level, which FindAt later uses together with
                            // the union of style ids.
                            _poiLevel = vm.LevelOfDetail != default(eLevelOfDetail) ? 
                                (int) _vectorMap.GetOptimalZoomPois(area.North, area.South, area.East, area.West, cview.Level, stylefilter, maxpoiways) : 
                                cview.Level + vm.ZoomOffsetPois;

                            _vectorMap.OptimalZoomPois = _poiLevel; // or it cannot be displayed in GLF

                            if (_poiLevel > 0)
                            {
                                // Counts categories drawn so far and is passed to AddToScene as
                                // the draw order offset of their POIs.
                                poilayers++;
                                foreach (Poi poi in _vectorMap.GetPoisInArea(area.North, area.South, area.East, area.West, _poiLevel, stylefilter))
                                {
                                    if (c == 0 || !poiids.Contains(poi.Id))
                                    {
                                        b++;
                                        AddToScene(poi, _poiLevel, scene, poilayers);

                                        if (HelperX.CheckCancelRequested(cancellationtoken, "qmv.addtoscene poi"))
                                            return false;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!HelperX.CheckCancelRequested(cancellationtoken, "set renderresult"))
                {
                    // The previous result is disposed before it is replaced.
                    RenderResult?.Dispose();
                    RenderResult = new RenderResult
                    {
                        Scene = scene,
                        CurrentView = cview,
                        VecmapSettings = vm,
                    };
                }
            }
            catch (Exception)
            {
            }

            // Reports the dirty flag as the base left it; this method never sets it.
            return !IsDirty;
        }

        /// <summary>
        /// Adds a raster tile as a bitmap element for each tile style whose zoom range contains z.
        /// Tiles are skipped when their style has no tile styles, when the style's projection tag
        /// is not EPSG:3857 (web mercator), or when the bitmap is under 1300 bytes.
        /// </summary>
        private void AddToScene(Tile tile, float z, SceneElementsCollection scene)
        {
            // Use cached styles if the db is readonly 
            Style s = _renderThemeEx.GetStyleRender(tile);

            if (!s.HasTileStyles)
            {
                return;
            }

            if (s.Tags.GetValue("projection") != "EPSG:3857")
            {
                return;
            }

            if (tile.Bitmap.Length < 1300) // a blank tile
            {
                return;
            }

            foreach (SingleStyle singlestyle in s.Styles)
            {
                if (!HelperX.IsBetween(z, singlestyle.MinZoom, singlestyle.MaxZoom))
                        continue;

                if (singlestyle.IsTile)
                {
                    (float left, float top) = LatLonsToProjected(tile.Top, tile.Left);
                    (float right, float bottom) = LatLonsToProjected(tile.Bottom, tile.Right);

                    // The element spans the tile's projected corners: left and top from its
                    // north-west corner, right and bottom from its south-east corner.
                    scene.AddElement(singlestyle.Draworder, left, top, bottom, right, tile.Bitmap, false);
                }
            }
        }
        
        /// <summary>
        /// Adds elements for every way style in zoom range, using the cached reduced geometry when
        /// present. Roads and areas are added only when enabled, but labels are added in any case.
        /// </summary>
        private void AddToScene(Line line, float z, SceneElementsCollection scene,
            bool surfacestyle, bool renderareas, bool renderroads)
        {
            {
                // On a cache miss the full way is loaded by id and reduced with a tolerance of one
                // pixel's size in degrees on both axes, so the detail kept follows the current
                // zoom.
                if (!_wayCache.ContainsKey(line.Id))
                {
                    line = _vectorMap?.GetLineById(line.Id);

                    // A way the map does not return is dropped from the scene.
                    if (line == null)
                        return;

                    float pixelperlatlon = 1;

                    int nonunique;
                    line.LatLons.Reduce(_currentView.ResolutionDegreePerPixel * pixelperlatlon, _currentView.ResolutionDegreePerPixel * pixelperlatlon, out nonunique);
                    _clp += line.LatLons.Count;
                    _clpr += nonunique;

                    // Only ids above 1 are cached; other ids are loaded again each time.
                    if (line.Id > 1)
                        _wayCache.AddItem(line.Id, line);
                }
                else
                {
                    line = _wayCache[line.Id];
                }
            }

            // Use cached styles if the db is readonly 
            Style s = _renderThemeEx.GetStyleRender(line);

            if (!s.HasWayStyles)
                return;
            
            // If at least one matching draworder within visible range.
            bool visible = false;
            // This first pass checks that some style is in zoom range, so the projection below
            // runs only for ways that draw something.
            foreach (var singlestyle in s.Styles)
            {
                if (HelperX.IsBetween(z, singlestyle.MinZoom, singlestyle.MaxZoom))
                {
                    visible = true;
                }
            }


            if (!visible)
                return;

            // Projected once and shared by every matching style.
            LatLonsToProjected(line.LatLons, out float[] lonsMoved, out float[] latsMoved);

            foreach (var singlestyle in s.Styles)
            {
                if (HelperX.IsBetween(z, singlestyle.MinZoom, singlestyle.MaxZoom))
                {
                    // Surface styles are drawn only when the SURFACE POI category is visible.
                    if (singlestyle.IsSurface && !surfacestyle)
                        continue;

                    if (singlestyle.Draworder == 100000)
                        continue; // cannot pollute cullarea 

                    // Overlays leave out filled areas and land polygons so lower layers show
                    // through; the land-polygon style id is learned from the tags once and matched
                    // by id afterwards.
                    if (_isOverlay)
                    {
                        if (singlestyle.IsFilledArea || line.StyleId == _idLandPolygons)
                            continue;

                        if (s.Tags.Contains("land-polygons")) // have tags on the way if in cache else GetValue in RenderThemeEx
                        {
                            _idLandPolygons = line.StyleId; // nothing but ugly, but fast
                            continue;
                        }
                    }


                    if (singlestyle.IsLine)
                    {
                        // Keeps the static DRAWORDER_ACTIVEROUTE at least 2 below every highway
                        // line style seen: with it at 500 and a highway style at 400, it becomes
                        // 398. RouteLayer reads this value when it builds an active route's layer.
                        if (singlestyle.K == "highway"
                            && singlestyle.Draworder < Style.DRAWORDER_ACTIVEROUTE - 2)
                        {
                            Style.DRAWORDER_ACTIVEROUTE = singlestyle.Draworder - 2;
                        }

                        // The active route order above is adjusted even when roads are not
                        // rendered.
                        if(renderroads)
                            scene.AddElement(singlestyle.Draworder, lonsMoved, latsMoved, singlestyle, null, line.LatLons.OuterInnerIdx, false, 0);
                    }
                    else if (singlestyle.IsArea)
                    {
                        if (renderareas)
                        {
                            // Unfilled area styles draw one step above filled ones with the same
                            // base order, e.g. 300 filled and 301 unfilled.
                            int draworderadd = singlestyle.IsFilledArea ? 0 : 1;

                            scene.AddElement(singlestyle.Draworder + draworderadd, lonsMoved, latsMoved, singlestyle, null, line.LatLons.OuterInnerIdx, false, 0);
                        }
                    }
                    else if (singlestyle.IsLabel || singlestyle.IsPolylineText)
                    {
                        // The label is the way's value for the style's K; without one, no label
                        // element is added.
                        string label = QmvHelper.GetLabelK(line, singlestyle.K);

                        if (!string.IsNullOrEmpty(label))
                        {
                            scene.AddElement( singlestyle.Draworder, lonsMoved, latsMoved, singlestyle, label, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds symbol and label elements for a POI's node styles in zoom range and records the POI
        /// in VisiblePois. Exceptions are swallowed, so a failure ends work on that POI only.
        /// </summary>
        private void AddToScene(Poi poi, float zz, SceneElementsCollection scene, int draworderoffset)
        {
            try
            {
                Style sc = _renderThemeEx.GetStyleRender(poi);

                if (!sc.HasNodeStyles)
                    return;  // does not happen

                (float lon, float lat) = LatLonsToProjected(poi.Lat, poi.Lon);

                draworderoffset -= sc.Population;

                bool iscircle = false;
                foreach (var s in sc.Styles)
                {
                    if (HelperX.IsBetween(zz, s.MinZoom, s.MaxZoom))
                    {
                        int draworder = s.Draworder + draworderoffset;

                        if (s.IsPoi)
                        {
                            scene.AddElement(s.Draworder, lon, lat, s, string.Empty, 0d);
                            iscircle = true;
                        }
                        else if (s.IsLabel)
                        {
                            string label = QmvHelper.GetLabelK(poi, s.K);

                            if (!string.IsNullOrEmpty(label))
                            {
                                // A label drawn with a symbol and no offset of its own gets a
                                // vertical offset of 20 device-scaled units, written onto the
                                // style object itself.
                                if (iscircle && s.Dy == 0)
                                    s.Dy = _currentView.WithDeviveScale(20);

                                scene.AddElement(s.Draworder, lon, lat, s, label, 0d);
                            }
                        }
                    }
                }

                // Recorded only after its elements have been added.
                _vectorMap.VisiblePois.Add(poi);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The theme's background colour, or 0 when there is no theme or it sets no colour.
        /// </summary>
        public override int BackColor
        {
            get
            {
                if (_renderThemeEx == null || !_renderThemeEx.BackColor.HasValue)
                    return 0;

                return _renderThemeEx.BackColor.Value;
            }
        }

        public override void Dispose()
        {
            // Disposes the VectorMap this layer opened, which the MapEx also references.
            _vectorMap.Dispose();
        }
    }
}
