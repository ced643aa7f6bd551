/*
 * Declares a tile cache type that has no members or state.
 */
namespace LanraVia.Tiles
{
	public class TileCache
	{
	}
}
