/*
 * Wraps a stored Connection as an IMarkEx so it can be listed and handled like other marks,
 * together with the provider that reaches it. It has no geometry: bounding box and start point are
 * null, and SetVectorStart and Save do nothing. Clone wraps the same Connection and provider
 * again, and ToString shows the connection's name.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// A cloud or ftp connection as a mark, with the provider that reaches it.
    /// </summary>
    public class ConnectionEx : IMarkEx
    {
        public ConnectionEx(Connection connection, IExternalDataProvider provider)
        {
            Mark = connection;
            ExternalDataProvider = provider;
        }

        public IExternalDataProvider ExternalDataProvider { get; set; }

        public IMark Mark { get; set; }
        public ViewModel Viewmodel { get; set; }
        public EnumsConsts.eDatatypes Datatype => EnumsConsts.eDatatypes.Connection;
        public bool IsReadOnly => false;
        public Segments Track { get; set; }
        public LocationArea BoundingBox => null;
        public Coordinate Startpoint => null;
        public bool Hidden { get; set; }
        public string Name2 { get; set; }
        public bool NeedRecalc { get; set; }
        public long ID { get; set; }
        public LocationVector Vector { get; set; }
        public MouseHit MouseHit { get; set; }

        /// <summary>
        /// Casts Mark back to Connection, so Mark must still hold one; Viewmodel, ID and the other
        /// settable properties are not carried into the clone.
        /// </summary>
        public IMarkEx Clone => new ConnectionEx((Connection)Mark, ExternalDataProvider);

        public void SetVectorStart(Coordinate coo)
        {
        }

        /// <summary>
        /// Connections are kept in the settings, not in a database.
        /// </summary>
        public async Task Save(bool full_save)
        {
        }

        public override string ToString()
        {
            return Mark.Name;
        }
    }
}
