/*
 * Serves map tiles through a WebTileManager created in Init, which must run before GetBitmap or
 * GetGlobeTileAreas. GetBitmap takes the first web tile covering the requested area at its level
 * and awaits the manager for that tile's bytes. GetGlobeTileAreas and GetQuads turn web tiles into
 * LocationArea objects, at the map's minimum zoom and one level deeper. Projection, Import and
 * Dispose throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Tiles;
using LanraVia.Geo;
using LanraVia.Db;
using LanraVia.Maps.Projection;

namespace LanraVia.Maps.Source
{
    public class WebTileReader : IMapSource
    {
        private WebTileManager _manager;
        private MapItem _map;
        private List<LocationArea> _globeTiles;

        public MapItem Map { get { return _map; } }

        public void Init(MapItem map, ReportProgressDelegate reportprogress)
        {
            _map = map;
            _manager = new WebTileManager(map, null, reportprogress);
        }

        public async Task<byte[]> GetBitmap(LocationArea tile, int bmpwidth, int bmpheight)
        {
            var tileList = WebTiles.TileListArea(tile, tile.Level, 0);

            // Only the first tile is fetched, and its row number is passed to the manager
            // unchanged.
            var tilebmp = await _manager.GetTile(tileList[0].X, tileList[0].Y, tile.Level);
            return tilebmp;
        }

        #region IMapSource

        public List<LocationArea> GetGlobeTileAreas()
        {
            // The list is built on the first call and reused, so later changes to the map area are
            // not reflected.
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
                // Each quad is one level below the tile it splits.
                area.Level = globetile.Level + 1;

                quadlist.Add(area);
            }

            return quadlist;
        }

        public IMapProjection Projection { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public MapItem Import(string path)
        {
            throw new NotImplementedException();
        }

        #endregion

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
