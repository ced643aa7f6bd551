/*
 * Serves stored tile images from an SQLite database. GetBitmap takes the first web tile covering
 * the requested area at its level, flips the row number, and reads tile_data from the tiles table.
 * GetGlobeTileAreas and GetQuads turn web tiles into LocationArea objects, at the map's minimum
 * zoom and one level deeper. Init must run first because it stores the map these methods read.
 * Projection, Import and Dispose throw NotImplementedException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanraVia.Db;
using LanraVia.Db.New.SQLite;
using LanraVia.Geo;
using LanraVia.Maps.Projection;
using LanraVia.Tiles;

namespace LanraVia.Maps.Source
{
    /// <summary>
    /// Row type for the metadata table; the property names match the column names so Query can fill
    /// them.
    /// </summary>
    public class MapBoxMeta
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Row type for the tiles table; zoom_level, tile_column and tile_row are the lookup key and
    /// tile_data is the stored image bytes.
    /// </summary>
    public class MapBoxTile
    {
        public int zoom_level { get; set; }
        public int tile_column { get; set; }
        public int tile_row { get; set; }
        public byte[] tile_data { get; set; }
    }

    public class MapBoxReader : IMapSource
    {
        private SQLiteConnectionBase _connection;
        private MapItem _map;
        private List<LocationArea> _globeTiles;

        public MapItem Map { get { return _map; } }


        public MapBoxReader(SQLiteConnectionBase connection)
        {
            _connection = connection;
        }

        public void Init(MapItem map, ReportProgressDelegate reportprogress)
        {
            _map = map;
            if (_connection != null)
            {
                var q = "SELECT * FROM metadata";
                foreach (var m in _connection.Query<MapBoxMeta>(q))
                {
                }
            }
        }

        /// <summary>
        /// Returns null when no row matches the level, column and flipped row.
        /// </summary>
        public async Task<byte[]> GetBitmap(LocationArea tile, int bmpwidth, int bmpheight)
        {
            var tileList = WebTiles.TileListArea(tile, tile.Level, 0);

            // Only the first tile of the list is looked up, so an area spanning several tiles at
            // this level yields one tile's image.
            var tile0 = tileList[0];

            int yinv = InvertY(tile0.Y, tile.Level);

            var q = $"SELECT * FROM tiles WHERE zoom_level={tile.Level} AND tile_column={tile0.X} AND tile_row={yinv}";

            var mpstile = _connection.Query<MapBoxTile>(q).FirstOrDefault();

            if (mpstile != null)
            {
                return mpstile.tile_data;
            }
            return null;
        }

        /// <summary>
        /// Converts between a top-origin row and a bottom-origin row at the given zoom. Example: at
        /// zoom 3 the rows run 0..7, so row 2 becomes 5.
        /// </summary>
        private int InvertY(int y, int zoom)
        {
           int y_max = (int)System.Math.Floor(System.Math.Pow(2, zoom)) - 1;
           return y_max - y;
        }

        public IMapProjection Projection
        {
            get
            {
                throw new System.NotImplementedException();
            }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// The list is built on the first call from the map's minimum zoom level and then reused,
        /// so later changes to the map area are not picked up.
        /// </summary>
        public List<LocationArea> GetGlobeTileAreas()
        {
            if (_globeTiles == null)
            {
                int level = _map.MinZoomLevel;
                var list = WebTiles.TileListArea(_map.Area(), level, 0);

                _globeTiles = new List<LocationArea>();

                foreach (var t in list)
                {
                    t.RecalcBounds();

                    LocationArea area = new LocationArea(t.North, t.West, t.South, t.East);
                    area.Name = t.ToString();
                    area.Level = level;

                    _globeTiles.Add(area);
                }
            }
            // TrimExcess runs on every call, including cached ones.
            _globeTiles.TrimExcess();
            return _globeTiles;
        }

        public List<LocationArea> GetQuads(LocationArea globetile)
        {
            var list = WebTiles.QuadTile(globetile);

            var quadlist = new List<LocationArea>();

            foreach (var t in list)
            {
                t.RecalcBounds();

                LocationArea area = new LocationArea(t.North, t.West, t.South, t.East);
                area.Name = t.ToString();
                // Quads are one level below the tile they split.
                area.Level = globetile.Level + 1;

                quadlist.Add(area);
            }
            return quadlist;
        }

        public MapItem Import(string path)
        {
            throw new System.NotImplementedException();
        }

        public void Dispose()
        {
            throw new System.NotImplementedException();
        }
    }
}
