/*
 * Keeps the layers that draw marks and maps, creates the right layer type for each mark, and finds
 * the layer that holds a given mark. Data changes, visibility and updates are routed to that
 * layer, and changes are reported through OnLayerChanged, which is held back while paused and sent
 * once on Resume. MainLayer is chosen apart from the list: the first online tile map, else the
 * first Qmv layer, else an empty world. FindAt asks the visible layers from top to bottom.
 * MercatorTileLayer draws tiles read from .mbtiles or .qmz files.
 */
using LanraVia;
using LanraVia.Db;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using O = System.Object;
using System.IO;
using Brinorel.MapEngine.Skia;
using System.Numerics;
using LanraVia.Portal;
using LanraVia.Qmv;
using LanraVia.Pois;
using LanraVia.Geo;
using LanraVia.Tiles;

namespace Brinorel.MapEngine.Layer
{
	public class LayerManager : IDisposable
	{
		/// <summary>
		/// Waypoints do not get a layer each; all waypoints of one render group share one WpLayer
		/// in this list.
		/// </summary>
		ConcurrentList<ILayer> _layers;
		bool _isPaused;
		bool _needReportAfterResume;
		AppSettings _settings;
		IAllDatatabases _allmydata;

		// *** EVENT ***
		public event OnLayerChangedDelegate OnLayerChanged;

		/// <summary>
		/// Set when a layer for the active route is created, cleared when that layer is removed.
		/// </summary>
		public ILayer ActiveRoute { get; private set; }

		/// <summary>
		/// Subscribes to the static data-change event; Dispose unsubscribes again.
		/// </summary>
		public LayerManager(AppSettings settings, IAllDatatabases allmydata)
		{
			_settings = settings;
			_allmydata = allmydata;

			_layers = new ConcurrentList<ILayer>();
			MainLayer = new EmptyWorldLayer();

			DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
		}

		// *** CALLBACK ***
		private void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
		{
			var c = selection.Count;

			// Done carries no change to apply.
			if (whatchanged == WhatsChanging.Done)
				return;

			foreach (IMarkEx markex in selection)
			{
				// Marks that no layer holds are ignored.
				ILayer layer = FindLayer(markex);
				if (layer != null)
				{
					layer.Update(markex, whatchanged);
				}
			}
		}

		// *** Permanent Layer ***
		public ILayer MainLayer { get; private set; }

		// *** TEMP LAYER ***
		CancellationTokenSource _findCancelTokenSource;
		public async Task<Selection> FindAt(object parameter)
		{
			// A new search cancels the previous one, which then stops at its next layer check;
			// each call collects into its own Selection.
			if (_findCancelTokenSource != null)
				_findCancelTokenSource.Cancel();

			_findCancelTokenSource = new CancellationTokenSource();
			CancellationToken canceltoken = _findCancelTokenSource.Token;

			var hits = new Selection();
			await Task.Run(() =>
			{
				// Reversed so the topmost layers are asked first and their hits come first.
				foreach (ILayer l in VisibleReverseOrderedLayer())
				{
					if (canceltoken.CheckCancelRequested("LayerManager.FindAt"))
						break;

					l.FindAt(parameter, hits);
				}
			});

			return hits;
		}

		// *** Whole LayerManager ***

		public List<LayerRenderGroup> RenderGroups
				{ get { return _layers.Select(l => l.RenderGroup).Distinct().OrderBy(l => l).ToList(); } }

		public int MapLayerCount { get { return _layers.Count(l => l.MarkEx is MapEx); } }


		// Visible Layer: sorted by Group and drawOrder:

		public List<ILayer> VisibleOrderedLayer()
		{
			// Groups with a higher RenderGroup come first, then lower DrawOrder within a group.
			// MainLayer is put at the front when the list does not hold it, so it comes before
			// every other layer.
			var l = _layers.Where(l_ => l_.IsVisible)
				.OrderByDescending(l_ => l_.RenderGroup)
				.ThenBy(l_ => l_.DrawOrder)
				.ToList();

			if (MainLayer.IsVisible && !l.Contains(MainLayer))
				l.Insert(0, MainLayer);

			return l;
		}

		public List<ILayer> VisibleReverseOrderedLayer()
		{
			List<ILayer> l = VisibleOrderedLayer();
			l.Reverse();
			return l;
		}

		public List<ILayer> VisibleOrderedLayer(LayerRenderGroup rendergroup)
		{
			var l = _layers.Where(l_ => l_.IsVisible && l_.RenderGroup == rendergroup)
				.OrderBy(l_ => l_.DrawOrder).ToList();

			if (MainLayer.IsVisible && MainLayer.RenderGroup == rendergroup && !l.Contains(MainLayer))
				l.Insert(0, MainLayer);

			return l;
		}

		// *** Create a Layer ***
		public ILayer Add(IMarkEx markex, bool reportlayerchanged = true)
		{
			// A mark that already has a layer returns that layer without creating one or reporting
			// a change.
			ILayer layer = FindLayer(markex);
			if (layer != null)
				return layer;

			// A mark without a style of its own is drawn with the default style of its type.
			if (markex.Mark is IMarkStyle)
				LanraVia.Db.Style.DefaultStyles.ApplyDefaultStyleIfMissing(markex);

			// Create returns null for mark kinds it does not handle or when creation throws.
			layer = Create(markex);
			if (layer == null)
				return null;

			// Needed because Create hands back a shared WpLayer that may already be in the list.
			if(_layers.Contains(layer) == false)
				_layers.Add(layer);

			// A new map may become the main layer.
			if (markex is MapEx)
				CheckMainLayer();

			if (reportlayerchanged)
				ReportLayerChanged();

			return layer;
		}

		public List<IMarkEx> GetLoadedMarks(LanraVia.Db.EnumsConsts.eDatatypes datatype)
		{
			var layer = _layers.Where(l => l.MarkEx.Datatype == datatype).ToList();
			var markex = new List<IMarkEx>();
			foreach (var l in layer)
				l.FindAt(null, markex);
			return markex;
		}

		ILayer Create(IMarkEx markex)
		{
			ILayer newlayer = null;
			try
			{
				// The checks run in order, so a map that is Qmv never reaches the internal, online
				// or tile-file checks.
				if (markex.Mark is MapItem) // map
				{
					MapItem mapitem = markex.Mark as MapItem;
					if (mapitem.IsQmv)
						newlayer = new QmvLayer(markex) { RenderGroup = LayerRenderGroup.Maps };

					else if (mapitem.IsInternalMap)
					{
						// Internal maps are matched by reference against the static marks of their
						// layers.
						if (markex == LatLonGridLayer.LatLonGridLayerMarkEx)
							newlayer = new LatLonGridLayer() { RenderGroup = LayerRenderGroup.Internal };
						else if (markex == DayNightTerminatorLayer.DayNightTerminatorMarkEx)
							newlayer = new DayNightTerminatorLayer() { RenderGroup = LayerRenderGroup.Internal };
						else if (markex == WeatherLayer.WeatherMapEx)
							newlayer = new WeatherLayer() { RenderGroup = LayerRenderGroup.Internal };
						else if (markex == StauLayer.StauMapEx)
							newlayer = new StauLayer() { RenderGroup = LayerRenderGroup.Internal };
					}

					else if (mapitem.IsOnlinePoiLayer)
						newlayer = new PoisLayer(markex) { RenderGroup = LayerRenderGroup.Internal };

					else if (mapitem.IsOnlineMap)
						newlayer = new WebTileLayer_mapsui(markex) { RenderGroup = LayerRenderGroup.Maps };
					
					else if(MercatorTileLayer.IsTileLayer(markex, _settings.QmzKey))
						newlayer = new MercatorTileLayer(markex, _settings.QmzKey) { RenderGroup = LayerRenderGroup.Maps };

					else if (mapitem.IsPredefined)
						newlayer = Predefined.CreateLayer(markex, _allmydata.DownloadDir);
				}

				// Routen
				else if (markex.Mark is LanraVia.Db.Route)
				{
					newlayer = new RouteLayer(markex);
					// The active route goes to the Navi group and is remembered as ActiveRoute;
					// other routes go to Routes.
					if (markex.IsActiveRoute())
					{
						newlayer.RenderGroup = LayerRenderGroup.Navi;
						ActiveRoute = newlayer;
					}
					else
					{
						newlayer.RenderGroup = LayerRenderGroup.Routes;
					}
				}

				// Tracks
				else if (markex.Mark is Track)
					newlayer = new TrackLayer(markex) { RenderGroup = LayerRenderGroup.Tracks };

				// Waypoints 
				else if (markex.Mark is Waypoint)
				{
					// Cursor first, then my location, then any other internal waypoint
					// (TrackRecord), else Waypoints.
					LayerRenderGroup rendergroup = markex.IsCursor() ?
							LayerRenderGroup.Cursor : markex.IsMyLocation() ? LayerRenderGroup.Location : markex.IsInternal() ? LayerRenderGroup.TrackRecord : LayerRenderGroup.Waypoints;

					newlayer = _layers.FirstOrDefault(l => l is WpLayer && l.RenderGroup == rendergroup);
					if (newlayer == null)
					{
						newlayer = new WpLayer(){RenderGroup = rendergroup};
						// Added here at once, so the Contains check in Add does not add it twice.
						_layers.Add(newlayer);
					}
					newlayer.Add(markex);
				}
			}
			
			catch(Exception ex)
			{
			}

			// A new layer starts dirty and visible so the next render pass draws it.
			if (newlayer != null)
			{
				newlayer.IsDirty = true;
				newlayer.IsVisible = true;
			}

			return newlayer;
		}

		/// <summary>
		/// Set by Remove and by hiding; nothing here clears it.
		/// </summary>
		public bool SomeWasHiddenOrRemoved { get; set; }

		public void Remove(IMarkEx markex)
		{
			ILayer layer = FindLayer(markex);
			if (layer == null)
				return;

			// Only the mark leaves a shared WpLayer; the layer stays in the list.
			if (layer is WpLayer)
			{
				layer.Remove(markex);
			}

			else
			{
				if (layer is RouteLayer && layer.MarkEx.IsActiveRoute())
					ActiveRoute = null;
				_layers.Remove(layer);
				layer.Dispose();
			}

			// Picks a main layer again so the removed layer is no longer used as MainLayer.
			if (layer == MainLayer)
				CheckMainLayer();

			SomeWasHiddenOrRemoved = true;
			ReportLayerChanged();
		}

		void CheckMainLayer()
		{
			// Online tile maps take priority over Qmv maps; other layer types never become
			// MainLayer here.
			ILayer newmain = _layers.FirstOrDefault(l => l is WebTileLayer_mapsui);
			if (newmain == null)
				newmain = _layers.FirstOrDefault(l => l is QmvLayer);

			MainLayer = newmain ?? new EmptyWorldLayer();
		}

		void ReportLayerChanged()
		{
			// While paused only the need is remembered; Resume sends one report however many
			// changes came in.
			if (_isPaused)
			{
				_needReportAfterResume = true;
				return;
			}

			OnLayerChanged?.Invoke();
		}

		public void SetVisible(IMarkEx markex, bool isvisible)
		{
			ILayer layer = FindLayer(markex);
			if (layer == null)
				return;

			// this is a virtual layer
			if (layer is WpLayer)
			{
				// Hiding a waypoint sets the flag on the mark, since the shared layer shows other
				// marks as well.
				markex.Hidden = !isvisible;
				layer.Update(markex, WhatsChanging.HiddenShown);
			}

			// this is a true layer: simply notify the real layer
			else
				layer.IsVisible = isvisible;

			// A shown layer is marked dirty so it renders again; a hidden one sets
			// SomeWasHiddenOrRemoved.
			if (isvisible)
				layer.IsDirty = true;
			else
				SomeWasHiddenOrRemoved = true;
			ReportLayerChanged();
		}

		public void UpdateMark(IMarkEx markex, WhatsChanging whatschanging)
		{
			ILayer layer = FindLayer(markex);
			if (layer == null) 
			{
				// An unknown mark is added only when visible; a known mark that turned invisible
				// is removed instead of updated.
				if (markex.Mark.Visible)
				{
					Add(markex);
				}

				return;
			}

			if (markex.Mark.Visible == false)		// wenn zuvor Visible dann muss es wieder entfernt werden!
			{
				Remove(markex);
			}

			else
			layer.Update(markex, whatschanging);
		}

		public ILayer FindLayer(IMarkEx markex)
		{
			// MainLayer is matched by IsSame first; list layers are asked with Contains, the first
			// that holds the mark wins.
			if(MainLayer.MarkEx.IsSame(markex))
				return MainLayer;

			foreach (ILayer l in _layers)
			{
				if (l.Contains(markex))
					return l;
			}
			return null;
		}

		// *** IDISPOSBALE ***
		public void Dispose()
		{
			// Unsubscribes the static event so the notifier stops calling into this manager.
			DataChangedNotifier.OnDataChanged -= DataChangedNotifier_OnDataChanged;
			foreach (ILayer l in _layers)
			{
				l.Dispose();
			}
			// MainLayer is disposed too, since an EmptyWorldLayer is never in the list.
			MainLayer.Dispose();
			_layers.Clear();
		}

		// Pausierung: um async-Renderung zu vermeiden:
		public bool IsPaused { get { return _isPaused; } }

		public void Pause()
		{
			if (_isPaused == false)
			{
				// A pause starts with no report owed.
				_needReportAfterResume = false;
				_isPaused = true;
			}
		}

		public void Resume()
		{
			if (_isPaused == true)
			{
				_isPaused = false;
				if (_needReportAfterResume)
				{
					_needReportAfterResume = false;
					ReportLayerChanged();
				}
			}
		}
	}

	// *****************************************************************
	// qmz-overlay or qmz-base map, or mbtiles as online-map
	public class MercatorTileLayer : VectorLayer
	{
		protected ITileLoader _tileLoader;
		protected LanraVia.Db.MapItem _map;
		protected int _flags;

		/// <summary>
		/// True when the file extension (case ignored) is .mbtiles or .qmz and a loader can be
		/// made; the test loader is disposed at once.
		/// </summary>
		public static bool IsTileLayer(IMarkEx markex, string qmzkey)
		{
			using (var tileloader = CreateTileLoader(markex, qmzkey))
			{
				return tileloader != null;
			}
		}

		private static ITileLoader CreateTileLoader(IMarkEx markex, string qmzkey)
		{
			var mapitem = markex.Mark as MapItem;
			if (mapitem == null)
				return null;

			// The extension alone decides the loader; any other extension gives null.
			var ext = Path.GetExtension(mapitem.Url);
			if (ext.EqualCaseInvariant(".mbtiles"))
			{
				var conn = new SQLite.SQLiteConnectionEx(mapitem.Url, true);
				return new MapBoxTileManager(mapitem, conn);
			}
			if (ext.EqualCaseInvariant(".qmz"))
			{
				return new QmzManager(File.OpenRead(mapitem.Url), null, qmzkey);
			}
			return null;
		}

		// constructor
		public MercatorTileLayer(IMarkEx markex, string qmzkey)
		{
			try
			{
				// Errors are reported through CreateExeptionMessage instead of thrown, so the
				// layer is still built.
				MarkEx = markex;
				_map = markex.Mark as  LanraVia.Db.MapItem;
				_flags = _map.Flags;
				_tileLoader = CreateTileLoader(markex, qmzkey);
				LayerExtentsWgs = LanraVia.Maps.Projection.WebMercator.World;
				// The draw order comes from the map's Layer value.
				DrawOrder = _map.Layer;

				InitMercatorCalibration();
			}


			catch (Exception ex)
			{
				ex.CreateExeptionMessage(true);
			}
		}

		public override void Dispose()
		{
			_tileLoader?.Dispose();
		}

		// *** OVERRIDES ***
		public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view0, bool wantfullrefresh, CancellationToken cancellationtoken)
		{
			if (await base.ViewHasChanged(mapcontrol, view0, wantfullrefresh, cancellationtoken) == false)
				return false;

			try
			{
				// Tiles are loaded for 1.5 times the view and at two levels above the view's
				// level.
				var view = _currentView.Clone(1.5);

				var scene = new SceneElementsCollection();
				var level = view.Level + 2;

				var tilelist = WebTiles.TileListArea(view.CurrentAreaWgs, level);

				foreach (var t in tilelist)
				{
					// A cancelled pass returns false before the result is replaced, so the
					// previous scene stays.
					if (cancellationtoken.CheckCancelRequested("mercator.gettile tiles"))
						return false;

					var image = await _tileLoader.GetTile(t.X, t.Y, t.Z, cancellationtoken);

					// Tiles the loader has no image for are left out.
					if (image != null)
					{
						// 20037508.342789244 is the Web Mercator half-extent in metres. The
						// corners are moved by it into the layers' plane, which starts at the top
						// left.
						t.GeoCornersMeter(out double l, out double r, out double t_, out double b_);
						// drehung! Start ist links UNTEN
						scene.AddElement(1, (float)(l + 20037508.342789244), (float)(20037508.342789244 - t_), (float)(20037508.342789244 - b_), (float)(r + 20037508.342789244), image);
					}
				}

				RenderResult?.Dispose();
				RenderResult = new RenderResult { Scene = scene, CurrentView = view };

				IsDirty = false;
				return true;
			}

			catch (Exception ex)
			{
			}
			// After an exception the previous RenderResult stays, and the result is true only when
			// IsDirty is false.
			return !IsDirty;
		}
	}
}
