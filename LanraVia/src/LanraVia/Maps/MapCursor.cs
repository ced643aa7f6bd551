namespace LanraVia.Maps
{
    using System;
    using System.Threading.Tasks;
    using Db;
    using Geo;
    using Portal;

    /// <summary>
    /// Raised when the map cursor moved or its address text changed.
    /// </summary>
    public delegate void CursorChangedDelegate(Coordinate location, double cursor_width_degree);

    /// <summary>
    /// The map cursor: a location and the address found there.
    /// </summary>
    public class MapCursor
    {
        /// <summary>
        /// Static, so panels that do not hold the map's cursor (diagrams, tides) follow it too.
        /// </summary>
        public static event CursorChangedDelegate OnCursorChanged;

        Coordinate _location;

        /// <summary>
        /// Setting it raises OnCursorChanged and, with RequestCursorAddress, starts the address
        /// lookup, which raises the event again once an address is found.
        /// </summary>
        public Coordinate Location
        {
            get { return _location; }
            set
            {
                _location = value;
                Address = null;
                OnCursorChanged?.Invoke(_location, WidthDegree);
                if (RequestCursorAddress && _location != null && _location.IsOk)
                {
                    LookupAddress(_location);
                }
            }
        }

        public Address Address { get; private set; }

        /// <summary>
        /// Width of the cursor symbol on the map in degrees, passed on with OnCursorChanged.
        /// </summary>
        public double WidthDegree { get; set; }

        /// <summary>
        /// Look up the address of each new cursor location.
        /// </summary>
        public bool RequestCursorAddress { get; set; }

        /// <summary>
        /// The reverse geocoder asked for the cursor address.
        /// </summary>
        public eSearchWhere RequestCursorAddressSearchEngine { get; set; } = eSearchWhere.NominatimReverse;

        /// <summary>
        /// The cursor coordinate in the current coordinate system, the address on a second line
        /// once known.
        /// </summary>
        public string LocationText
        {
            get
            {
                if (_location == null)
                {
                    return string.Empty;
                }
                var text = Coordinatesystems.ToStringCoo(_location);
                if (!string.IsNullOrEmpty(Address?.Default))
                {
                    text += Environment.NewLine + Address.Default;
                }
                return text;
            }
        }

        async void LookupAddress(Coordinate location)
        {
            try
            {
                var address = await FindAddress(RequestCursorAddressSearchEngine, location, 17);
                // A later move makes this answer stale.
                if (address != null && ReferenceEquals(location, _location))
                {
                    Address = address;
                    OnCursorChanged?.Invoke(_location, WidthDegree);
                }
            }
            catch (Exception)
            {
                // no address: the text keeps the coordinate only
            }
        }

        /// <summary>
        /// Looks up the address at location (reverse geocoding at zoomlevel); null when none is
        /// found.
        /// </summary>
        public async Task<Address> SearchAddress(Coordinate location, int zoomlevel)
        {
            _location = location;
            Address = await FindAddress(eSearchWhere.NominatimReverse, location, zoomlevel);
            return Address;
        }

        static async Task<Address> FindAddress(eSearchWhere engine, Coordinate location, int zoomlevel)
        {
            var job = new SearchJob(engine) { Center = location, ZoomLevel = zoomlevel };
            IOnlinePortal geocoder = MultiSearch.CreateServer(job);
            var results = await geocoder.Search(job);
            return string.IsNullOrEmpty(results?.Address?.Default) ? null : results.Address;
        }

        /// <summary>
        /// A waypoint at the cursor, named by its address.
        /// </summary>
        public Waypoint ToWaypoint => new Waypoint { Coordinate = Location, Name = Address?.Default };
    }
}
