/*
 * Reads and writes tiles and metadata in an SQLite tile database through a connection supplied by
 * the caller. WriteMetas creates the tables and merges new bounds and zoom range with any stored
 * ones. ReadMetas fills a MapItem from the metadata rows and from tile counts per zoom level, and
 * MapInfo runs it on first access. Rows are stored with y passed through WebTile.InvertY, and
 * WriteTile, TileExist and GetTile all convert the same way. ReadMetas, GetTile and Dispose share
 * one per-instance lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using SQLite;

namespace LanraVia.Tiles
{
	public class MapBoxTileManager : ITileLoader, IDisposable
	{
		private LanraVia.Db.MapItem _map;
		private ReportProgressDelegate _reportProgress;

		public ReportProgressDelegate ReportProgress => _reportProgress;

		public string LastError { get; private set; } = null;

		public string LastTileInfo { get; private set; } = null;

		private object _locker = new object();

		public MapBoxTileManager(SQLite.SQLiteConnectionEx connection, ReportProgressDelegate reportprogress)
		{
			_reportProgress = reportprogress;

			_connection = connection;
		}

		public MapBoxTileManager(Db.MapItem map, SQLite.SQLiteConnectionEx connection, ReportProgressDelegate reportprogress = null)
		{
			_reportProgress = reportprogress;

			_connection = connection;
			_map = map;
		}

		public void SetReportProgress(ReportProgressDelegate reportprogress)
		{
			_reportProgress = reportprogress;
		}

		public Db.MapItem MapInfo
		{
			get
			{ 
				// With no map given to the constructor, the first access builds one from the
				// database metadata.
				if (_map == null)
				{
					_map = new Db.MapItem();
					ReadMetas(_map);
				}
				return _map;
			}
		}

		private SQLiteConnectionEx _connection;

		public void WriteMetas(Db.MapItem map)
		{
			_connection.Execute(MapBoxMeta.CreateTableCommand);
			_connection.Execute(MapBoxMeta.CreateIndexCommand);

			_connection.Execute(MapBoxTile.CreateTableCommand);
			_connection.Execute(MapBoxTile.CreateIndexCommand);

			//adjust metadata to added new meta endtiles
			var oldmap = new Db.MapItem();
			// Stored metadata is replaced, not appended: old rows are deleted and the new map is
			// widened to cover both, e.g. zooms 5–10 merged with stored 3–8 give 3–10.
			if (ReadMetas(oldmap))
			{
				_connection.Execute(@"DELETE FROM metadata");

				map.MinZoomLevel = Math.Min(map.MinZoomLevel, oldmap.MinZoomLevel);
				map.MaxZoomLevel = Math.Max(map.MaxZoomLevel, oldmap.MaxZoomLevel);
				map.AreaNorth = Math.Max(map.AreaNorth, oldmap.AreaNorth);
				map.AreaEast = Math.Max(map.AreaEast, oldmap.AreaEast);
				map.AreaSouth = Math.Min(map.AreaSouth, oldmap.AreaSouth);
				map.AreaWest = Math.Min(map.AreaWest, oldmap.AreaWest);
			}


			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "version", "1.1");
			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "type", "baselayer");
			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "name", map.Name);
			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "description", map.Info);
			// ReadMetas parses this value back as west, south, east, north.
			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "bounds", map.Area(0).ToStringOpenLayersBounds);
			_connection.Execute(@"INSERT INTO ""metadata"" (""name"",""value"") VALUES (?,?)", "format", map.ImageExt);

			_map = map;
		}

		public bool ReadMetas(Db.MapItem map)
		{
			bool found = false;

			// Returns false without reading when the lock is held elsewhere, as well as when the
			// metadata table has no rows.
			if (Monitor.TryEnter(_locker))
			{
				try
				{
				var sql = @"SELECT * FROM metadata";

				foreach (var data in _connection.QueryVec<MapBoxMeta>(sql))
				{
					found = true;
					// Every row is appended to Info as "name:\t value"; only bounds and name are
					// also copied into fields.
					map.Info += string.Format("{0}:\t {1}\n", data.name, data.value);

					if (data.name == "bounds")
					{
						var bounding = data.value.Split(',');

						if (bounding.Length == 4)
						{
							map.AreaWest = Geo.Units.StringToDouble(bounding[0]);
							map.AreaSouth = Geo.Units.StringToDouble(bounding[1]);

							map.AreaEast = Geo.Units.StringToDouble(bounding[2]);
							map.AreaNorth = Geo.Units.StringToDouble(bounding[3]);
						}
					}
					else if (data.name == "name")
					{
						map.Name = data.value;
					}
				}

				if (found)
				{
					//detect zoom range
					bool minset = false;
					// Scans zoom levels 0 to 19; the first level with tiles becomes MinZoomLevel
					// and the last becomes MaxZoomLevel, so gaps between them are not reported.
					for (int i = 0; i < 20; i++)
					{
						var sq = string.Format("SELECT COUNT(*) FROM tiles WHERE zoom_level={0}", i);
						var z = _connection.ExecuteScalar<long>(sq);
						if (z > 0 && !minset)
						{ map.MinZoomLevel = i; minset = true; }
						if (z > 0)
							map.MaxZoomLevel = i;
					}
					map.Info += string.Format("{0}:\t {1}\n", "MinZoomLevel", map.MinZoomLevel.ToString());
					map.Info += string.Format("{0}:\t {1}\n", "MaxZoomLevel", map.MaxZoomLevel.ToString());

					map.Layer = 10; //default order file-maps higher than web-tile maps
				}
				_map = map;
				}
				finally
				{
				Monitor.Exit(_locker);
				}
			}
			return found;
		}

		// dispose of anything used like sqlitedatabse
		public void Dispose()
		{
			// The connection is disposed only if the lock is free at that moment; otherwise it
			// stays open.
			if (Monitor.TryEnter(_locker))
			{
				if (_connection != null)
					_connection.Dispose();
				_connection = null;
				Monitor.Exit(_locker);
			}
		}

		public bool WriteTile(int x, int y, int zoom, byte[] tile, bool replace_existing)
		{
			try
			{
				var exist = TileExist(x, y, zoom);
				// Returns false for an existing tile when replacing is not allowed and when any
				// step throws; success means exactly one row changed.
				if (exist && !replace_existing)
					return false;

				string sql = "";

				object[] param = null;

				var invY = WebTile.InvertY(y, zoom); //tms stuff

				if (exist)
				{
					param = new object[] { tile };

					// An update rewrites only tile_data and keeps the position columns.
					sql = string.Format(@"UPDATE ""tiles"" SET tile_data=? WHERE zoom_level={0} AND tile_column={1} AND tile_row={2}", zoom, x, invY);
				}
				else
				{
					param = new object[] { zoom, x, invY, tile };

					sql = @"INSERT INTO ""tiles""(""zoom_level"",""tile_column"",""tile_row"",""tile_data"") VALUES (?,?,?,?)";
				}

				return _connection.Execute(sql, param) == 1;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private bool TileExist(int x, int y, int zoom)
		{
			var invY = WebTile.InvertY(y, zoom); //tms stuff
			var sql = string.Format("SELECT COUNT(*) FROM tiles WHERE zoom_level={0} AND tile_column={1} AND tile_row={2}", zoom, x, invY);
			return _connection.ExecuteScalar<int>(sql) > 0;
		}

		/// <summary>
		/// inverted y-param for tms
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="zoom"></param>
		/// <returns></returns>
		public async Task<byte[]> GetTile(int x, int y, int zoom, CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			// A concurrent caller waits for the lock.
			if (Monitor.TryEnter(_locker, Timeout.Infinite))
			{
				// Errors in the lookup are swallowed, so a failed query and a missing tile both
				// return null.
				try
				{
					var invertedY = WebTile.InvertY(y, zoom); //tms stuff
					// Records the stored row number, not the y passed in.
					LastTileInfo = $"z{zoom} c{x} r{invertedY} ";

					var sql = $"SELECT * FROM tiles WHERE zoom_level={zoom} AND tile_column={x} AND tile_row={invertedY}";
					var tile = _connection.QueryVec<MapBoxTile>(sql).FirstOrDefault();

					if (tile != null)
					{
						return tile.tile_data;
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					Monitor.Exit(_locker);
				}
			}
			return null;
		}

		public int InvertY(int y, int zoom)
		{
			// Example: zoom 3 has 2^3 = 8 rows, so y 2 maps to 8 - 2 - 1 = 5; applying it twice
			// gives y back.
			return (int)Math.Floor(Math.Pow(2, zoom)) - y - 1;
		}

		public IEnumerable<MapBoxTile> GetAllTiles()
		{
			return _connection.QueryVec<MapBoxTile>("SELECT * FROM tiles");
		}

		public IEnumerable<MapBoxTile> GetAllTilesJustXYZ()
		{
			// Leaves tile_data unset, so positions can be listed without loading image bytes.
			return _connection.QueryVec<MapBoxTile>("SELECT zoom_level,tile_column,tile_row FROM tiles");
		}

		public int GetTilesCount()
		{
			return _connection.ExecuteScalar<int>("SELECT COUNT(*) FROM tiles");
		}

		public byte[] GetTileBlocking(int x, int y, int zoom, System.Threading.CancellationToken cancellationtoken, bool fillcachemode = false)
		{
			throw new NotImplementedException();
		}
	}
}
