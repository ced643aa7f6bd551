using Brinorel.MapEngine.Layer;
using Brinorel.MapEngine.Skia;
using LanraVia;
using LanraVia.Db;
using LanraVia.Db.Style;
using LanraVia.Geo;
using LanraVia.Maps;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Brinorel.MapEngine
{
    /// <summary>
    /// The map control: keeps the marks in the layers of its LayerManager, lets the layers render
    /// for the current view, draws their results with the SkiaRenderer on an SKCanvasView and turns
    /// touches on it into clicks, pans, zooms and turns.
    /// </summary>
    public class MapControl : ITheNewMapControl
    {
        /// <summary>
        /// A finger that moves less than this many pixels taps.
        /// </summary>
        const float TapSlop = 10;
        const double MinZoom = 0, MaxZoom = 22;

        readonly RelativeLayout _layout;
        readonly SKCanvasView _canvas;
        readonly SkiaRenderer _renderer = new SkiaRenderer();
        readonly object _renderLock = new object();

        CurrentView _view;
        double _deviceScale = 1;
        bool _closed, _engineReady;

        RenderLoopFlags _pendingFlags;
        CancellationTokenSource _renderCancel;
        Task _renderTask = Task.CompletedTask;

        LocationArea _pendingDetail;
        IMarkEx _cursorMark, _myLocationMark;
        TrackEx _onlineTrack;

        // fingers on the canvas: id -> last location; the first press, for taps
        readonly Dictionary<long, SKPoint> _touches = new Dictionary<long, SKPoint>();
        SKPoint _pressLocation;
        bool _moved;

        public event MapHeadingChangedDelegate OnMapHeadingChanged;
        public event MapCenterChangedDelegate OnMapCenterChanged;
        public event MapClickedDelegate OnMapClicked;
        public event MarkClickedDelegate OnMarkClicked;
        public event MarksClickedDelegate OnMarksClicked;
        public event EventHandler OnMapEngineIsReady;
        public event EventHandler OnMapViewChangedByUser;

        public MapControl(AppSettings settings, IAllDatatabases allmydata)
        {
            Settings = settings;
            ReportProgress = ReportProgressHelper.NoProgress;
            if (SkiaHelper.StyleFactory == null)
                SkiaHelper.InitStyleFactory();

            LayerManager = new LayerManager(settings, allmydata);
            LayerManager.OnLayerChanged += () => Refresh(RenderLoopFlags.LayerDirty);

            _view = new CurrentView(new Coordinate(0, 0), 0, 0, 0);

            _canvas = new SKCanvasView { EnableTouchEvents = true };
            _canvas.PaintSurface += Canvas_PaintSurface;
            _canvas.Touch += Canvas_Touch;
            _canvas.SizeChanged += Canvas_SizeChanged;

            _layout = new RelativeLayout();
            _layout.Children.Add(_canvas, Constraint.Constant(0), Constraint.Constant(0),
                Constraint.RelativeToParent(p => p.Width), Constraint.RelativeToParent(p => p.Height));
        }

        // *** VIEW ***

        public View UIControl => _layout;
        public LayerManager LayerManager { get; }
        public AppSettings Settings { get; set; }
        public ReportProgressDelegate ReportProgress { get; set; }
        public bool UwpGesturesPaused { get; set; }

        /// <summary>
        /// The last position touched on the map.
        /// </summary>
        public Coordinate Mouse { get; set; }

        public CurrentView CurrentView
        {
            get { return _view; }
            set { SetView(value, false); }
        }

        public float Zoom
        {
            get { return (float)_view.Zoom; }
            set { SetView(_view.Center, value, _view.Rotation, false); }
        }

        public int Level
        {
            get { return _view.Level; }
            set { Zoom = value; }
        }

        public Coordinate Center
        {
            get { return _view.Center; }
            set { SetView(value, _view.Zoom, _view.Rotation, false); }
        }

        public void SetCenterAndLevel(Coordinate center, int level)
        {
            SetView(center, level, _view.Rotation, false);
        }

        /// <summary>
        /// Get: the area shown. Set: centers it and takes the largest zoom that shows all of it.
        /// </summary>
        public LocationArea CurrentVisibleMapDetail
        {
            get { return _view.CurrentAreaWgs; }
            set
            {
                // without a size yet, the area is shown once the size is known
                if (_view.Width <= 0 || _view.Height <= 0)
                {
                    _pendingDetail = value;
                    Center = value.Center;
                    return;
                }
                _pendingDetail = null;

                var unit = new CurrentView(value.Center, 0, 1, 1, 0, _deviceScale);
                unit.CoordinateToPixel(new Coordinate(value.North, value.West), out double x1, out double y1);
                unit.CoordinateToPixel(new Coordinate(value.South, value.East), out double x2, out double y2);
                // at zoom 0 the area is x2-x1 by y2-y1 pixels; each zoom step doubles that
                double fit = Math.Min(_view.Width / Math.Abs(x2 - x1), _view.Height / Math.Abs(y2 - y1));
                SetView(value.Center, Math.Log(fit, 2), _view.Rotation, false);
            }
        }

        public double ResolutionMeterPixel => _view.MeterPerPixel * Math.Cos(_view.Center.Latitude * Math.PI / 180);

        public void UpdateMapParams()
        {
            Refresh(RenderLoopFlags.FullRefresh);
        }

        void SetView(Coordinate center, double zoom, double rotation, bool byuser)
        {
            zoom = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
            rotation = ((rotation % 360) + 360) % 360;
            SetView(new CurrentView(center, zoom, _view.Width, _view.Height, rotation, _deviceScale), byuser);
        }

        void SetView(CurrentView view, bool byuser)
        {
            var old = _view;
            _view = view;
            _deviceScale = view.DeviceScale;
            Refresh(RenderLoopFlags.CamChanged);

            if (old.Center.Latitude != view.Center.Latitude || old.Center.Longitude != view.Center.Longitude || old.Zoom != view.Zoom)
                OnMapCenterChanged?.Invoke();
            if (old.Rotation != view.Rotation)
                OnMapHeadingChanged?.Invoke((360 - view.Rotation) % 360);
            if (byuser)
                OnMapViewChangedByUser?.Invoke(this, EventArgs.Empty);
        }

        private void Canvas_SizeChanged(object sender, EventArgs e)
        {
            SetSize((float)(_canvas.Width * _deviceScale), (float)(_canvas.Height * _deviceScale));
        }

        void SetSize(float width, float height)
        {
            if (width == _view.Width && height == _view.Height)
                return;
            _view = new CurrentView(_view.Center, _view.Zoom, width, height, _view.Rotation, _deviceScale);
            if (_pendingDetail != null)
                CurrentVisibleMapDetail = _pendingDetail;
            Refresh(RenderLoopFlags.Resize);
        }

        // *** RENDERING ***

        /// <summary>
        /// Lets the layers render for the current view, then draws. A new call cancels the pass
        /// still running, but a redraw alone lets it go on and draw when it is done; the flags stay
        /// pending until a pass has finished with them.
        /// </summary>
        public void Refresh(RenderLoopFlags mode)
        {
            lock (_renderLock)
            {
                _pendingFlags |= mode;
                if (_closed || LayerManager.IsPaused)
                    return;
                if (mode == RenderLoopFlags.Render && !_renderTask.IsCompleted)
                    return;

                _renderCancel?.Cancel();
                var cancel = _renderCancel = new CancellationTokenSource();
                var previous = _renderTask;
                _renderTask = Task.Run(async () =>
                {
                    // passes never overlap: a layer renders for one view at a time
                    try { await previous; } catch (Exception) { }
                    await RenderLayers(cancel.Token);
                });
            }
        }

        async Task RenderLayers(CancellationToken token)
        {
            RenderLoopFlags flags;
            lock (_renderLock)
                flags = _pendingFlags;

            var view = _view;
            if (flags != RenderLoopFlags.Render)
            {
                bool full = flags.HasFlag(RenderLoopFlags.FullRefresh);
                foreach (var layer in LayerManager.VisibleOrderedLayer())
                {
                    if (token.IsCancellationRequested)
                        return;
                    await layer.ViewHasChanged(this, view, full, token);
                }
            }
            if (token.IsCancellationRequested)
                return;

            lock (_renderLock)
                _pendingFlags &= ~flags;

            Device.BeginInvokeOnMainThread(_canvas.InvalidateSurface);

            if (!_engineReady && view.IsValid)
            {
                _engineReady = true;
                Device.BeginInvokeOnMainThread(() => OnMapEngineIsReady?.Invoke(this, EventArgs.Empty));
            }
        }

        private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            // the surface is in pixels, the view in device-independent units
            if (_canvas.Width > 0)
                _deviceScale = e.Info.Width / _canvas.Width;
            SetSize(e.Info.Width, e.Info.Height);

            var canvas = e.Surface.Canvas;
            var backcolor = LayerManager.MainLayer.BackColor;
            canvas.Clear(backcolor == 0 ? SKColors.White : new SKColor((uint)backcolor));

            var view = _view;
            if (!view.IsValid)
                return;
            foreach (var layer in LayerManager.VisibleOrderedLayer())
            {
                try
                {
                    _renderer.Draw(canvas, view, layer.RenderResult);
                }
                catch (Exception ex)
                {
                    ex.CreateExeptionMessage(true);
                }
            }
        }

        // *** TOUCH ***

        private void Canvas_Touch(object sender, SKTouchEventArgs e)
        {
            if (UwpGesturesPaused)
                return;
            e.Handled = true;

            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    _touches[e.Id] = e.Location;
                    if (_touches.Count == 1)
                    {
                        _pressLocation = e.Location;
                        _moved = false;
                    }
                    else
                        _moved = true;  // two fingers never tap
                    break;

                case SKTouchAction.Moved:
                    if (!_touches.ContainsKey(e.Id))
                        break;
                    if (_touches.Count == 1)
                    {
                        if (!_moved && SKPoint.Distance(_pressLocation, e.Location) < TapSlop)
                            break;
                        _moved = true;
                        Pan(_touches[e.Id], e.Location);
                    }
                    else
                        Pinch(e.Id, e.Location);
                    _touches[e.Id] = e.Location;
                    break;

                case SKTouchAction.Released:
                    if (_touches.Remove(e.Id) && _touches.Count == 0 && !_moved)
                        _ = Tap(e.Location);
                    break;

                case SKTouchAction.Cancelled:
                    _touches.Remove(e.Id);
                    break;
            }
        }

        /// <summary>
        /// Moves the map with the finger: what was under from comes under to.
        /// </summary>
        void Pan(SKPoint from, SKPoint to)
        {
            var center = _view.PixelToCoordinate(_view.Width / 2d - (to.X - from.X), _view.Height / 2d - (to.Y - from.Y));
            SetView(center, _view.Zoom, _view.Rotation, true);
        }

        /// <summary>
        /// Two fingers: their distance zooms, their angle turns the map and their middle pans it.
        /// </summary>
        void Pinch(long id, SKPoint location)
        {
            var other = _touches.First(t => t.Key != id).Value;
            var before = _touches[id];

            double zoom = _view.Zoom + Math.Log(SKPoint.Distance(location, other) / Math.Max(1, SKPoint.Distance(before, other)), 2);
            double turn = (Math.Atan2(location.Y - other.Y, location.X - other.X) - Math.Atan2(before.Y - other.Y, before.X - other.X)) * 180 / Math.PI;
            var center = _view.PixelToCoordinate(_view.Width / 2d - (location.X - before.X) / 2, _view.Height / 2d - (location.Y - before.Y) / 2);
            SetView(center, zoom, _view.Rotation + turn, true);
        }

        /// <summary>
        /// A tap on a mark clicks the topmost mark there, else the map at that position. The
        /// map's own cursor and location marks are not clicked.
        /// </summary>
        async Task Tap(SKPoint location)
        {
            try
            {
                var coo = _view.PixelToCoordinate(location.X, location.Y);
                Mouse = coo;

                // the layers must have seen the current view before they can be hit
                await _renderTask;
                var hits = (await LayerManager.FindAt(coo)).Where(m => !m.IsCursor() && !m.IsMyLocation()).ToList();

                // the handlers open dialogs, so they run on the main thread
                if (hits.Count == 0)
                {
                    Device.BeginInvokeOnMainThread(() => OnMapClicked?.Invoke(coo));
                    return;
                }

                var markex = hits[0];
                var hit = markex.MouseHit;
                int segment = hit == null ? -1 : markex is RouteEx ? hit.LineIdx : hit.PointIdx;
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnMarksClicked?.Invoke(hits, coo);
                    OnMarkClicked?.Invoke(markex, coo, segment, location.X, location.Y, new MarkDrag(this, markex));
                });
            }
            catch (Exception ex)
            {
                ex.CreateExeptionMessage(true);
            }
        }

        /// <summary>
        /// The marker handed with a mark click: StartDrag lets the user drag the mark to a new
        /// position and reports it (latitude, longitude, done).
        /// </summary>
        public class MarkDrag
        {
            readonly MapControl _map;
            readonly IMarkEx _markex;

            public MarkDrag(MapControl map, IMarkEx markex)
            {
                _map = map;
                _markex = markex;
            }

            public void StartDrag(Action<double, double, bool> moved)
            {
                var coo = (_markex.Mark as IMarkPoint).Coordinate;
                _map.InitDrag(_map._layout, coo, (c, status) =>
                {
                    moved(c.Latitude, c.Longitude, status == DragButton.DragButtonStatus.Finished);
                    _map.UpdateMark(_markex, WhatsChanging.Coordinate); // drawn where it is now
                });
            }
        }

        /// <summary>
        /// Puts a drag handle on the layout at coo; it reports the position under its center while
        /// dragged and when let go, then it is removed.
        /// </summary>
        public void InitDrag(RelativeLayout layout, Coordinate coo, Action<Coordinate, DragButton.DragButtonStatus> doneaction)
        {
            const double size = 48;
            var button = new DragButton(size);
            _view.CoordinateToPixel(coo, out double px, out double py);
            layout.Children.Add(button, Constraint.Constant(px / _deviceScale - size / 2), Constraint.Constant(py / _deviceScale - size / 2));

            button.Dragged += (center, status) =>
            {
                var c = _view.PixelToCoordinate(center.X * _deviceScale, center.Y * _deviceScale);
                doneaction(c, status);
                if (status == DragButton.DragButtonStatus.Finished)
                    layout.Children.Remove(button);
            };
        }

        // *** MARKS ***

        public Coordinate CursorLocation
        {
            get { return (_cursorMark?.Mark as IMarkPoint)?.Coordinate; }
            set { _cursorMark = SetInternalPoint(_cursorMark, value, iMark.EInternal.IsCursor, DefaultStyles.StyleTypes.CursorStyle); }
        }

        public Coordinate MyLocation
        {
            get { return (_myLocationMark?.Mark as IMarkPoint)?.Coordinate; }
            set { _myLocationMark = SetInternalPoint(_myLocationMark, value, iMark.EInternal.IsMyLocation, DefaultStyles.StyleTypes.MyLocationStyle); }
        }

        /// <summary>
        /// Shows, moves or (with null) removes one of the control's own points.
        /// </summary>
        IMarkEx SetInternalPoint(IMarkEx markex, Coordinate coo, int flag, DefaultStyles.StyleTypes style)
        {
            if (coo == null)
            {
                if (markex != null)
                    LayerManager.Remove(markex);
                return null;
            }

            if (markex == null)
            {
                var wp = new Waypoint { Coordinate = coo, Visible = true };
                DefaultStyles.ApplyDefaultStyle(style, wp);
                if (flag == iMark.EInternal.IsMyLocation && !string.IsNullOrEmpty(Settings?.NaviMyLocationSymbol))
                    wp.Symbol = Settings.NaviMyLocationSymbol; // the symbol chosen in the settings
                wp.Flags = iMark.EInternal.ID | flag;
                markex = new WaypointEx(wp);
                LayerManager.Add(markex);
            }
            else
            {
                ((Waypoint)markex.Mark).Coordinate = coo;
                LayerManager.UpdateMark(markex, WhatsChanging.Coordinate);
            }
            return markex;
        }

        public void AddWaypoint(WaypointEx wpex)
        {
            LayerManager.Add(wpex);
        }

        public object AddTrack(TrackEx trackex)
        {
            return LayerManager.Add(trackex);
        }

        /// <summary>
        /// Appends a point to the track recorded while the map is shown.
        /// </summary>
        public void AddOnlineTrackPoint(Coordinate newpoint)
        {
            if (_onlineTrack == null)
            {
                var track = new Track { Visible = true };
                DefaultStyles.ApplyDefaultStyle(DefaultStyles.StyleTypes.TracklogStyle, track);
                track.Flags = iMark.EInternal.ID;
                _onlineTrack = new TrackEx(track);
            }

            var layer = LayerManager.FindLayer(_onlineTrack) ?? LayerManager.Add(_onlineTrack);
            layer.Add(new TrackpointEx(new Trackpoint { Coordinate = newpoint }, _onlineTrack));
            Refresh(RenderLoopFlags.LayerDirty);
        }

        public void AddRoute(RouteEx routeex)
        {
            LayerManager.Add(routeex);
            if (routeex.NeedRecalc)
                _ = UpdateRouteOrTrack(routeex);
        }

        /// <summary>
        /// Shows the route and a handle at start_coo; where the handle is let go, a new route
        /// point is inserted at insert_at (9999: at the end).
        /// </summary>
        public void AddRouteWpDrag(RouteEx routeex, Coordinate start_coo, int insert_at, bool isvia)
        {
            if (!ContainsMark(routeex))
                LayerManager.Add(routeex);

            InitDrag(_layout, start_coo, (coo, status) =>
            {
                if (status != DragButton.DragButtonStatus.Finished)
                    return;
                var rwp = new RouteWaypoint { Coordinate = coo };
                if (isvia)
                    rwp.Flags |= (int)Waypoint.eFlags.IntermediatePoint;
                routeex.InsertRouteWp(rwp, insert_at);
                UpdateRoute(routeex);
            });
        }

        public void UpdateRoute(RouteEx routeex)
        {
            _ = UpdateRouteOrTrack(routeex);
        }

        /// <summary>
        /// Calculates a route that needs it, then draws the mark anew.
        /// </summary>
        public async Task UpdateRouteOrTrack(IMarkEx markex, ReportProgressDelegate progress = null)
        {
            try
            {
                if (markex is RouteEx routeex)
                {
                    // a change made while a calculation runs is calculated once that one is done
                    bool changedWhileBusy = routeex.IsBusyRecalc;
                    while (routeex.IsBusyRecalc) await Task.Delay(20);
                    if (changedWhileBusy) routeex.NeedRecalc = true;
                    if (routeex.NeedRecalc)
                        await routeex.CalculateAsync(progress ?? ReportProgress);
                }

                // a new layer takes the changed points and track
                LayerManager.Remove(markex);
                LayerManager.Add(markex);
            }
            catch (Exception ex)
            {
                ex.CreateExeptionMessage(true);
            }
        }

        public async Task AddMap(MapEx mapex)
        {
            // opening map files can take a while
            await Task.Run(() => LayerManager.Add(mapex));
        }

        public async Task AddMark(IMarkEx markex)
        {
            if (markex is MapEx mapex)
                await AddMap(mapex);
            else if (markex is RouteEx routeex)
                AddRoute(routeex);
            else
                LayerManager.Add(markex);
        }

        /// <summary>
        /// Draws a changed mark anew (e.g. while it is dragged).
        /// </summary>
        public void UpdateMark(IMarkEx markex, WhatsChanging whatschanging)
        {
            LayerManager.UpdateMark(markex, whatschanging);
            var layer = LayerManager.FindLayer(markex);
            if (layer != null)
            {
                layer.IsDirty = true;
                Refresh(RenderLoopFlags.LayerDirty);
            }
        }

        public void RemoveMark(IMarkEx markex)
        {
            LayerManager.Remove(markex);
        }

        public void HideMark(IMarkEx markex)
        {
            LayerManager.SetVisible(markex, false);
        }

        public bool ContainsMark(IMarkEx markex)
        {
            return LayerManager.FindLayer(markex) != null;
        }

        public IMarkEx FindMark(IMarkEx markex)
        {
            return LayerManager.GetLoadedMarks(markex.Datatype).FirstOrDefault(m => m.IsSame(markex));
        }

        public List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype)
        {
            return LayerManager.GetLoadedMarks(datatype);
        }

        /// <summary>
        /// The shown marks of the datatype, without the control's own; all_hidden tells that there
        /// are some, but all are hidden.
        /// </summary>
        public List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype, out bool all_hidden)
        {
            var loaded = LayerManager.GetLoadedMarks(datatype).Where(m => !m.IsInternal()).ToList();
            var shown = loaded.Where(m => !m.Hidden).ToList();
            all_hidden = loaded.Count > 0 && shown.Count == 0;
            return shown;
        }

        // *** LIFE ***

        public void Pause()
        {
            lock (_renderLock)
            {
                LayerManager.Pause();
                _renderCancel?.Cancel();
            }
        }

        public void Resume()
        {
            LayerManager.Resume();
            Refresh(RenderLoopFlags.FullRefresh);
        }

        public void Close()
        {
            lock (_renderLock)
            {
                _closed = true;
                _renderCancel?.Cancel();
            }
            _canvas.PaintSurface -= Canvas_PaintSurface;
            _canvas.Touch -= Canvas_Touch;
            _canvas.SizeChanged -= Canvas_SizeChanged;
            LayerManager.Dispose();
        }
    }
}
