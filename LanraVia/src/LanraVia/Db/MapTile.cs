using SQLite;

namespace LanraVia.Db
{
    /// <summary>
    /// One cached tile of an online map, kept by level, column and row.
    /// </summary>
    public class MapTile
    {
        [Indexed(Name = "TileIndex", Order = 1, Unique = true)]
        public int Level { get; set; }

        [Indexed(Name = "TileIndex", Order = 2, Unique = true)]
        public int Col { get; set; }

        [Indexed(Name = "TileIndex", Order = 3, Unique = true)]
        public int Row { get; set; }

        public byte[] Tile { get; set; }
    }
}
