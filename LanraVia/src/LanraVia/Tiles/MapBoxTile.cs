/*
 * One row of the tiles table, with SQL creating it and a unique index over zoom, column and row,
 * so each position holds one tile.
 */
namespace LanraVia.Tiles
{
	public class MapBoxTile
	{
		public int zoom_level { get; set; }
		public int tile_column { get; set; }
		public int tile_row { get; set; }
		public byte[] tile_data { get; set; }

		public static string CreateTableCommand => @"CREATE TABLE IF NOT EXISTS tiles (zoom_level integer, tile_column integer, tile_row integer, tile_data blob);";

		public static string CreateIndexCommand => @"CREATE UNIQUE INDEX IF NOT EXISTS tile_index on tiles (zoom_level, tile_column, tile_row);";
	}
}
