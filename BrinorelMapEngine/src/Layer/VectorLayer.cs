/*
 * Base class for the vector overlay layers. ViewHasChanged binds a layer to its map control and
 * decides whether it needs re-rendering. Derived layers call it first and build a RenderResult
 * only when it returns true. The projection helpers route all coordinates through the main layer's
 * projection, so every overlay shares one projected space. GetTrackScene turns styled track
 * segments into scene elements. _currentView reads through _mapControl, so anything that uses it
 * before the first ViewHasChanged throws NullReferenceException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps;
using LanraVia.Maps.Projection;
using LanraVia.Qmv;

namespace Brinorel.MapEngine.Layer
{
    public class VectorLayer : ILayer, IDisposable
    {
        protected CurrentView _currentView => _mapControl.CurrentView;
        protected ReportProgressDelegate _reportProgress;
        protected MapItem _mapItem;
        protected bool _dontFindMe;
        protected double _degPerPixel;


        private ObjectCache<int, SceneElementsCollection> _sceneCache = new ObjectCache<int, SceneElementsCollection>();

        protected ILayer _firstLayer;
        protected LocationArea _mapExtentsProjected;
        protected ITheNewMapControl _mapControl;
        protected void Init()
        {
        }

        public virtual bool IsDirty { get; set; }

        public LayerRenderGroup RenderGroup { get; set; }
        public IMapProjection ProjectionMap { get; set; }
        public LocationArea LayerExtentsWgs { get; set; }
        public bool IsVisible { get; set; }
        public bool VisibleInCurrentView { get; set; }

        /// <summary>
        /// Layers with higher draw order will be painted at the end.
        /// </summary>
        public int DrawOrder { get; set; }
        public virtual int BackColor => 0;
        public string Status { get; protected set; }
        public IMarkEx MarkEx { get; set; }
        public virtual RenderResult RenderResult { get; set; }

        public virtual  void Dispose()
        {
        }

        /// <summary>
        /// The default hit test only handles a null parameter, which counts as a hit on the whole
        /// mark; a layer with _dontFindMe set adds nothing.
        /// </summary>
        public virtual async Task FindAt(object parameter, List<IMarkEx> hits)
        {
            if (_dontFindMe) return;

            if (parameter == null)
            {
                hits.Add(MarkEx);
                return;
            }

            return;
        }

        /// <summary>
        /// The view argument is ignored; the view is always read from mapcontrol. A refresh is
        /// needed when one is requested, when the layer is dirty, or when the current view no
        /// longer fits the view of the last render, which is null before the first one. Hidden
        /// layers, invalid views, skip flags, cancellation and exceptions all return false.
        /// </summary>
        public virtual async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view_not_used, bool wantfullrefresh, CancellationToken cancellationtoken)
        {
            try
            {
                _mapControl = mapcontrol;
                _firstLayer = _mapControl.LayerManager.MainLayer;

                var refresh = wantfullrefresh || IsDirty || !_currentView.StillOk(RenderResult?.CurrentView);

                // This is set before the visibility checks, so it stays current even for hidden
                // layers.
                VisibleInCurrentView = LayerExtentsWgs.IsIntersecting(_currentView.CurrentAreaWgs);

                if (cancellationtoken.CheckCancelRequested("ViewHasChanged")) return false;
                if (!_currentView.IsValid) return false;

                if (!IsVisible) return false;
                if (_currentView.SkipViewHasChanged || _currentView.Testing_SkipViewHasChanged) 
                    return false;

                return refresh;

            }
            catch (Exception)
            {
                return false;
            }
        }

        public virtual void Remove(Coordinate coordinate)
        {
        }

        public virtual void Add(IMarkEx markex)
        {
        }

        public virtual void Remove(IMarkEx markex)
        {
        }
        /// <summary>
        /// Marks not contained in this layer are ignored. Only style, geometry and deletion changes
        /// trigger new extents and a redraw.
        /// </summary>
        public virtual void Update(IMarkEx markex, WhatsChanging whatschanging)
        {
            if (!Contains(markex))
                return;

            // The stored mark is replaced only when the data types match.
            if (MarkEx.Datatype == markex.Datatype)
                MarkEx = markex;
            if (whatschanging == WhatsChanging.Style ||
                whatschanging == WhatsChanging.Geometry ||
                whatschanging == WhatsChanging.Deleted)
            {
                LayerExtentsWgs = MarkEx.BoundingBox;
                IsDirty = true;
                _mapControl?.Refresh(RenderLoopFlags.LayerDirty);
            }
        }

        public virtual bool Contains(IMarkEx markex)
        {
            return MarkEx.IsSame(markex);
        }

        /// <summary>
        /// Sets up spherical Web Mercator with both radii 6378137 m; 20037508.342789244 is π ×
        /// 6378137, half the projected world width in metres.
        /// </summary>
        protected void InitMercatorCalibration()
        {
            var calibration = new CalibrationInfo
            {
                CalMode = CalMode.ScaleFactor1,
                ProjParams = "+proj=merc +a=6378137 +b=6378137"
            };
            calibration.CalibrationPoints = CalibrationInfo.Create4(WebMercator.World, (int)WebMercator.WorldProjected.Width, (int)WebMercator.WorldProjected.Height);
            calibration.CalPointsAreLatLon = true;

            ProjectionMap = new Proj4(calibration, 20037508.342789244);
            ProjectionMap.ValidGeoArea = WebMercator.World;
        }

        /// <summary>
        /// Because the cache is cleared first, the build below runs on every call and only the
        /// current level's scene is kept. Returns null if cancelled part-way.
        /// </summary>
        protected SceneElementsCollection GetTrackScene(Segments track, CancellationToken cancellationtoken)
        {
            var level = _currentView.Level;

            _sceneCache.Clear();
            if (!_sceneCache.ContainsKey(level))
            {
                var scene = new SceneElementsCollection();

                var innerStyle = MarkEx.Mark.ToInnerLineStyle();
                var outlineStyle = MarkEx.Mark.ToOutlineLineStyle();
                var arrowStyle = MarkEx.Mark.ToArrowLineStyle();
                var dotsStyle = MarkEx.Mark.ToDotsLineStyle();

                foreach (var segment in track)
                {
                    if (cancellationtoken.CheckCancelRequested("VectorLayer.GetScene")) return null;
                    var lll = new ListLatLon();
                    foreach (var p in segment)
                        lll.Add(new LatLon() { Lat = (float)p.Lat, Lon = (float)p.Lon });

                    // Each segment is projected separately, so segments stay unconnected in the
                    // scene.
                    LatLonsToProjected(lll, out var x, out var y);

                    // Outline, inner line and decorations use DrawOrder, +1 and +2; with DrawOrder
                    // 11000 these are 11000, 11001 and 11002, so the outline lies beneath the
                    // inner line.
                    if (outlineStyle != null)
                        scene.AddElement(DrawOrder, x, y, outlineStyle, MarkEx.Mark.Name);
                    if (innerStyle != null)
                        scene.AddElement(DrawOrder + 1, x, y, innerStyle, MarkEx.Mark.Name);
                    if (arrowStyle != null)
                        scene.AddElement(DrawOrder + 2, x, y, arrowStyle, MarkEx.Mark.Name);
                    if (dotsStyle != null)
                        scene.AddElement(DrawOrder + 2, x, y, dotsStyle, MarkEx.Mark.Name);
                }

                _sceneCache[level] = scene;
            }

            return _sceneCache[level];
        }



        /// <summary>
        /// Adds the outline of area as a thin green line at draw order 10000, below a track drawn
        /// at 11000.
        /// </summary>
        protected void AddGreenBox(LocationArea area, SceneElementsCollection scene)
        {
            var sstyle = new SingleStyle()
            {
                Draworder = 10000,
                Color = HelperX.ColorGreen,
                Size = 1,
                Flagstyle = 0
            };

            LatLonsToProjected(area.ToListLatLon(), out var x, out var y);
            scene.AddElement(sstyle.Draworder, x, y, sstyle, null);
        }


        /// <summary>
        /// Precision is reduced to float for each point, both in the input and in the output
        /// arrays.
        /// </summary>
        protected void LatLonsToProjected(ListLatLon lll, out float[] x, out float[] y)
        {
            int cnt = lll.Count;
            x = new float[cnt];
            y = new float[cnt];
            for (var i = 0; i < cnt; i++)
            {
                _firstLayer.ProjectionMap.LatLon2XY(lll[i].Lat, lll[i].Lon, out double tmpx, out double tmpy);
                x[i] = (float)tmpx;
                y[i] = (float)tmpy;
            }
        }

        protected void LatLonsToProjected(Coordinate point, out float x, out float y)
        {
            (x, y) = LatLonsToProjected(point.Latitude, point.Longitude);
        }
        protected (float x, float y) LatLonsToProjected(double lat, double lon)
        {
            _firstLayer.ProjectionMap.LatLon2XY(lat, lon, out var x, out var y);
            return ((float)x, (float)y);
        }

        /// <summary>
        /// Projects to map coordinates first and then to screen pixels of the current view.
        /// </summary>
        protected (float x, float y) LatLonsToPixel(double lat, double lon)
        {
            _firstLayer.ProjectionMap.LatLon2XY(lat, lon, out var x, out var y);

            _currentView.ProjectedToPixelDouble(x, y, out var x2, out var y2);
            return ((float)x2, (float)y2);
        }

        /// <summary>
        /// Straight-line screen distance; points projected to pixels (0,0) and (3,4) are 5 pixels
        /// apart.
        /// </summary>
        protected double DistancePixel(Coordinate coo1, Coordinate coo2)
        {
            var (x1, y1) = LatLonsToPixel(coo1.Latitude, coo1.Longitude);
            var (x2, y2) = LatLonsToPixel(coo2.Latitude, coo2.Longitude);

            var dx= x1-x2;
            var dy = y1 - y2;
            return Math.Sqrt(dx * dx+ dy * dy);

        }

    }
}
