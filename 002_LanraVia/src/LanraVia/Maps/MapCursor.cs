namespace LanraVia.Maps
{
    using System.Threading.Tasks;
    using Db;
    using Geo;
    using Portal;

    /// <summary>
    /// The map cursor: a location and the address found there.
    /// </summary>
    public class MapCursor
    {
        public Coordinate Location { get; private set; }

        public Address Address { get; private set; }

        /// <summary>
        /// Looks up the address at location (reverse geocoding at zoomlevel); null when none is
        /// found.
        /// </summary>
        public async Task<Address> SearchAddress(Coordinate location, int zoomlevel)
        {
            Location = location;
            IOnlinePortal geocoder = new Nominatim(true);
            var job = new SearchJob(eSearchWhere.NominatimReverse) { Center = location, ZoomLevel = zoomlevel };
            var results = await geocoder.Search(job);
            Address = string.IsNullOrEmpty(results?.Address?.Default) ? null : results.Address;
            return Address;
        }

        /// <summary>
        /// A waypoint at the cursor, named by its address.
        /// </summary>
        public Waypoint ToWaypoint => new Waypoint { Coordinate = Location, Name = Address?.Default };
    }
}
