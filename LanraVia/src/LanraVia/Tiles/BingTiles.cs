using System;
using System.Text;

namespace LanraVia.Tiles
{
	public class BingTiles
	{
		/// <summary>
		/// Converts tile XY coordinates into a QuadKey at a specified level of detail.
		/// </summary>
		/// <param name="tileX">Tile X coordinate.</param>
		/// <param name="tileY">Tile Y coordinate.</param>
		/// <param name="levelOfDetail">Level of detail, from 1 (lowest detail) to 23 (highest detail). (zoom)</param>
		public static string TileXYToQuadKey(int tileX, int tileY, int levelOfDetail)
		{
			var quadKey = new StringBuilder();
			// One digit per level, from the highest bit down. Example: x=3, y=5, level 3 gives
			// "213".
			for (int i = levelOfDetail; i > 0; i--)
			{
				char digit = '0';
				int mask = 1 << (i - 1);
				if ((tileX & mask) != 0)
				{
					digit++;
				}
				// A Y bit adds 2, so a digit is 0 to 3 and equals x bit plus twice the y bit.
				if ((tileY & mask) != 0)
				{
					digit++;
					digit++;
				}
				quadKey.Append(digit);
			}

			return quadKey.ToString();
		}

		/// <summary>
		/// Converts a QuadKey into tile XY coordinates. (zoom level)
		/// </summary>
		/// <param name="quadKey">QuadKey of the tile.</param>
		/// <param name="tileX">Output parameter receiving the tile X coordinate.</param>
		/// <param name="tileY">Output parameter receiving the tile Y coordinate.</param>
		/// <param name="levelOfDetail">Output parameter receiving the level of detail.(zoom)</param>
		public static void QuadKeyToTileXY(string quadKey, out int tileX, out int tileY, out int levelOfDetail)
		{
			tileX = tileY = 0;
			// The key length is the zoom level, so an empty key gives 0,0 at level 0.
			levelOfDetail = quadKey.Length;
			for (int i = levelOfDetail; i > 0; i--)
			{
				int mask = 1 << (i - 1);
				switch (quadKey[levelOfDetail - i])
				{
					case '0':
						break;

					case '1':
						tileX |= mask;
						break;

					case '2':
						tileY |= mask;
						break;

					case '3':
						tileX |= mask;
						tileY |= mask;
						break;

					default:
						// Only the digits 0 to 3 are valid; any other character throws.
						throw new ArgumentException("Invalid QuadKey digit sequence.");
				}
			}
		}
	}
}
