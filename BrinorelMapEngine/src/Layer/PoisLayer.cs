/*
 * Loads points of interest for the visible area from a search service and caches them in a local
 * QMV vector database, which a wrapped QmvLayer draws. PoisLayerCache opens or creates the cache
 * file, writes one icon rule per category when the file is new, and records which category/tile
 * keys are loaded. PoisLayer.ViewHasChanged splits the view into query tiles and loads each
 * missing key through LoadPois. It stores the results and keys, then lets the inner QmvLayer
 * render and takes over its RenderResult. A DataInvalid update clears the cache so later passes
 * load again.
 */
using LanraVia;
using System;
using System.Threading;
using System.Threading.Tasks;
using LanraVia.Tiles;
using System.Collections.Concurrent;
using System.Collections.Generic;
using LanraVia.Maps.Projection;
using System.Linq;
using System.IO;
using LanraVia.Geo;
using LanraVia.Db;
using LanraVia.Qmv;
using LanraVia.Pois;
using LanraVia.Portal;
using SQLite;
using Brinorel.MapEngine.Skia;

namespace Brinorel.MapEngine.Layer
{
	public class PoisLayerCache : IDisposable
	{
		VectorMap _vectorMap;
		internal QmvLayer QmvLayer { get; set; }
		IPoiSource _poiSource;
		SQLiteConnectionEx _connection;
		/// <summary>
		/// A reported size of zero means a fresh cache: it gets a schema, a key table and one icon
		/// rule per poi category before being finalized; otherwise the existing file is reopened
		/// without rebuilding.
		/// </summary>
		public PoisLayerCache(IMarkEx markex)
		{
			var cachefilename = LanraVia.Db.DbHelper.GetMapCacheName(markex.Mark.Name, out var size, "_cache.qmv");
			_connection = new SQLiteConnectionEx(cachefilename, false, true);
			_vectorMap = new LanraVia.Qmv.VectorMap(_connection);
			_vectorMap.UseMemoryTempstore();
			
			MapItem map = markex.Mark as MapItem;
			var theme = Create(map.Vecmapsettings.RenderTheme);

			_poiSource = PoiManager.Create(map, theme);

			if (size == 0)
			{
				_vectorMap.CreateNewWithMarkex(map, true);
				_vectorMap.PoiCacheCreateKeyTable();
				foreach (var cat in _poiSource.PoiCategories)
				{
					var icon = _poiSource.GetCatImage(cat.Icon);
					_vectorMap.PoiCacheCreateRulePoi(cat.Icon, icon);
				}

				_vectorMap.FinalizeNewMapWithMarkex(null, false);
			}
			else
			{
				_vectorMap.CreateNewWithMarkex(map, false);
			}

			// The inner QmvLayer gets a clone whose Url is the cache file, so it renders the
			// cached pois rather than reading the map's own source.
			var markex2 = markex.FullClone();
			(markex2.Mark as MapItem).Url = cachefilename; 

			QmvLayer = new QmvLayer(markex2);
			QmvLayer.IsVisible = true;
		}

		/// <summary>
		/// Keys have the form category key, underscore, tile text, as built in ViewHasChanged; a
		/// stored key marks that category/tile pair as already loaded.
		/// </summary>
		public bool HasKey(string key)
		{
			return _vectorMap.PoiCacheHasKey(key);
		}

		public void AddKey(string key)
		{
			_vectorMap.PoiCacheAddKey(key);
		}

		public void ClearCache()
		{
			_vectorMap.ClearCache();
		}

		/// <summary>
		/// All waypoints of one batch are written inside a single transaction, each first given the
		/// category icon name as its Symbol and then stored with the category image.
		/// </summary>
		public void AddPois(List<IMarkEx> pois, Category cat)
		{
			var icon = _poiSource.GetCatImage(cat.Icon);
			_connection.RunInTransaction(() =>
			{
				try
				{
					foreach (IMarkEx markex in pois)
					{
						var poi = (Waypoint)markex.Mark;
						poi.Symbol = cat.Icon;
						_vectorMap.AddWaypoint(poi, icon, 5);
					}
				}
				catch (Exception ex)
				{
				}
			});
		}

		public void Dispose()
		{
			_vectorMap?.Dispose();
		}

		/// <summary>
		/// Returns null for an empty theme name. Symbol names in the theme XML are looked up in the
		/// theme's resource directory: png and jpg bytes are returned as read, svg is rendered to
		/// bitmap bytes at size 40 and scale 1.0, and any other or missing file gives null.
		/// </summary>
		private RenderThemeEx Create(string renderthemexmlname)
		{
			if (string.IsNullOrEmpty(renderthemexmlname))
				return null;

			var xmlfilename = HelperX.FindResourceName(renderthemexmlname);

			// names of the layout symbols: in the same directory
			var rootdir = xmlfilename.ReplaceCaseInvariant(renderthemexmlname, "");

			Func<string, byte[]> func = (symbolfromxml) =>
			{
				var resourcename = HelperX.FindResourceName(rootdir + symbolfromxml);
				if (!string.IsNullOrEmpty(resourcename))
				{
					if (LanraVia.Files.Filetypes.MatchExtension(resourcename, "png", "jpg"))
					{
						var bytes1 = HelperX.ReadImageFromResource(resourcename, null);
						return bytes1;
					}
					else if (LanraVia.Files.Filetypes.MatchExtension(resourcename, "svg"))
					{
						var bytes1 = HelperX.ReadImageFromResource(resourcename, null);
						var bytes = SkiaConversions.SvgToBytes(bytes1, 40, 1.0f);
						 return bytes;
					}
				}
				return null;
			};

			var xml = HelperX.ReadTextFromResource(HelperX.FindResourceName(xmlfilename), null);
			var theme1 = new RenderTheme { Xml = xml, Name = xmlfilename, Icons = null };
			RenderThemeEx rte = new RenderThemeEx(new List<StyleTags>());

			rte.SetRenderTheme(theme1, func);
			return rte;
		}
	}

	public class PoisLayer : VectorLayer
	{
		PoisLayerCache _poiCache;
		MapItem _map;
		/// <summary>
		/// Holds keys whose load is in progress, so an overlapping view pass does not start the
		/// same request a second time.
		/// </summary>
		ConcurrentList<string> _busyKeys = new ConcurrentList<string>();
		double _querySizeDegree;
		public PoisLayer(IMarkEx markex)
		{
			try
			{
				MarkEx = markex;
				_poiCache = new PoisLayerCache(markex);
				_map = markex.Mark as MapItem;
				// Query tiles are 45 degrees wide when the map Url contains this text and 1 degree
				// otherwise; ViewHasChanged passes this size to GetTilesAtSize.
				_querySizeDegree = _map.Url.ContainsCaseInvariant("tourenfahrer") ? 45 : 1;

				LayerExtentsWgs = LocationArea.World;

				DrawOrder = 20000;
				InitMercatorCalibration();
			}

			catch (Exception ex)
			{
				ex.CreateExeptionMessage(true);
			}
		}

		public override void Dispose()
		{
			base.Dispose();
			_poiCache?.Dispose();
		}

		public override async Task FindAt(object parameter, List<IMarkEx> hits)
		{
			await _poiCache.QmvLayer.FindAt(parameter, hits);
		}

		public override void Update(IMarkEx markex, WhatsChanging whatschanging)
		{
			// Clears the cached pois, marks the layer dirty and asks the map control for a
			// layer-dirty render, so the next pass fetches from the search again; other changes go
			// to the base VectorLayer.
			if (whatschanging == WhatsChanging.DataInvalid)
			{
				_poiCache.ClearCache();
				IsDirty = true;
				_mapControl?.Refresh(RenderLoopFlags.LayerDirty);
			}

			else
				base.Update(markex, whatschanging);
		}

		public override async Task<bool> ViewHasChanged(ITheNewMapControl mapcontrol, CurrentView view, bool wantfullrefresh, CancellationToken cancellationtoken)
		{
			if (await base.ViewHasChanged(mapcontrol, view, wantfullrefresh, cancellationtoken) == false)
				return false;

			try
			{
				// total area portal-data wish to have
				LocationArea area = view.CurrentAreaWgs;

				// divide that into portal-sized areas to query
				// !!!!!! aktuell 45 Degree Größe für tourenfahrer
				var tile1 = area.GetTilesAtSize(_querySizeDegree);

				// that are many requests: pois available at lowest zoomlevel only
				if (tile1.Count > 10)
					return false;

				// for each category: chain the areas to load till cache is full
				foreach (var cat in (_poiCache.QmvLayer.MarkEx as MapEx).VisiblePoiCategories)
				{
					foreach (var tile in tile1)
					{
						var tilekey = cat.Key + "_" + tile.ToStringNWS;

						bool completelyHandled = _poiCache.HasKey(tilekey);
						if (cancellationtoken.CheckCancelRequested("PoisLayer.ViewHasChanged " + tilekey))
							return false;

						// A pair loads only if it is neither cached nor in flight. Its key joins
						// _busyKeys before the await and leaves once LoadPois returns. The key and
						// pois are stored only when the search reports no error; an error ends the
						// pass with false, leaving the pair unmarked for a later pass.
						if (!completelyHandled && !_busyKeys.Contains(tilekey))
						{
							_busyKeys.Add(tilekey);
							_mapControl.ReportProgress("loading pois ", eReportStatus.Start, 0);
							var searchresults = await LoadPois(tile, tilekey, cat);
							_mapControl.ReportProgress("", eReportStatus.End, 0);
							_busyKeys.Remove(tilekey);
							
							if (!searchresults.HasError)
							{
								_poiCache.AddKey(tilekey);
								_poiCache.AddPois(searchresults.Marks, cat);
							}
							else
							{
								return false;
							}
						}
					}
				}

				// The inner layer is asked for a full refresh when this layer is dirty or one was
				// requested. Its RenderResult is copied and IsDirty cleared only when it succeeds
				// and no cancel is pending.
				if (await _poiCache.QmvLayer.ViewHasChanged(mapcontrol, view, this.IsDirty || wantfullrefresh, cancellationtoken))
				{
					if(!cancellationtoken.CheckCancelRequested("set renderresult"))
					{
						RenderResult = _poiCache.QmvLayer.RenderResult;
						IsDirty = false;
					}
				}
			}

			catch (Exception ex)
			{
			}

			return !IsDirty;
		}

		/// <summary>
		/// If _map.Source does not parse as an eSearchWhere name, ee holds the enum's default
		/// value. Every result gets Flagstyle 2, and the job's tag tuple of tile key and icon is
		/// copied onto the results.
		/// </summary>
		async Task<SearchResults> LoadPois(LocationArea tile1, string tilekey, Category cat)
		{
			Enum.TryParse(_map.Source, out eSearchWhere ee);
			var job = new SearchJob(ee)
			{
				PointsInArea = tile1,
				MaxResults = 0,
				Key = cat.Key,
				Tag = Tuple.Create(tilekey, cat.Icon)
			};

			var searchresults1 = await MultiSearch.AsyncSearchJob(job, null);

			foreach (var markex in searchresults1.Marks)
			{
				(markex.Mark as IMarkStyle).Flagstyle = 2;
			} 

			searchresults1.Tag = job.Tag;
			return searchresults1;
		}
	}
}
