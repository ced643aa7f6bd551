namespace LanraVia.Maps.Source
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Geo;
    using Db;
    using LanraVia.Maps.Projection;

    /// <summary>
    /// Describes a MapSource.
    /// </summary>
    public interface IMapSource
    {
        /// <summary>
        /// Initialize MapSource.
        /// </summary>
        /// <param name="map">used map.</param>
        /// <param name="reportprogress">reportprogress callback.</param>
        void Init(MapItem map, ReportProgressDelegate reportprogress);

        /// <summary>
        /// Get Loaded Map as Bitmap.
        /// </summary>
        /// <param name="tile">Tile to be loaded.</param>
        /// <param name="bmpwidth">Width.</param>
        /// <param name="bmpheight">Height.</param>
        /// <returns>Array with drawn bitmap.</returns>
        Task<byte[]> GetBitmap(LocationArea tile, int bmpwidth, int bmpheight);

        /// <summary>
        /// Gets or sets Projection class.
        /// </summary>
        IMapProjection Projection { get; set; }

        /// <summary>
        /// Gets assigned Map.
        /// </summary>
        MapItem Map { get; }

        /// <summary>
        /// Gets a List of Tiles from view.
        /// </summary>
        /// <returns>Tiles.</returns>
        List<LocationArea> GetGlobeTileAreas();

        /// <summary>
        /// Gets quads for a tile.
        /// </summary>
        /// <param name="tile">target tile.</param>
        /// <returns>All other tiles overlapping the target tile.</returns>
        List<LocationArea> GetQuads(LocationArea tile);

        /// <summary>
        /// Imports a file to create this MapSource (Creates a MapSource Object).
        /// </summary>
        /// <param name="path">maps path.</param>
        /// <returns>returns the generated map entry if successfull, else null.</returns>
        MapItem Import(string path);
        
        /// <summary>
        /// destruct this object.
        /// </summary>
        void Dispose();
    }
}
