namespace LanraVia.Maps
{
    using System.Collections.Generic;
    using Db;
    using Geo;

    /// <summary>
    /// Map control of the map engine, as the search uses it.
    /// </summary>
    public interface IMapControlQvm3 : IMapControl
    {
        /// <summary>
        /// Gets or sets location of cursor.
        /// </summary>
        new Coordinate CursorLocation { get; set; }

        /// <summary>
        /// Gets all loaded marks of a datatype.
        /// </summary>
        List<IMarkEx> GetLoadedMarks(EnumsConsts.eDatatypes datatype);
    }
}
