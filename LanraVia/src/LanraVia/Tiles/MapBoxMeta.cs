/*
 * One name/value row of the metadata table, with SQL creating that table and a unique index on
 * name.
 */
using SQLite;

namespace LanraVia.Tiles
{
	public class MapBoxMeta
	{
		public string name { get; set; }
		public string value { get; set; }

		public static string CreateTableCommand => @"CREATE TABLE IF NOT EXISTS metadata (name text, value text);";

		public static string CreateIndexCommand => @"CREATE UNIQUE INDEX IF NOT EXISTS name on metadata (name);";
	}
}
