/*
 * Describes how points of interest from one POI database file are grouped, shown and queried,
 * using keyword lists as group keys. The constructor gets the view model for that file from
 * PoiManager. PoiGroupKeys and PoiCategories are built on first read and then reused.
 * GetQueryParams returns the table name, an optional WHERE clause and the base SELECT without
 * running anything. GetListIcon reads the current RenderthemeEx, so that property should be
 * assigned before icons are requested.
 */
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Portal;
using LanraVia.Qmv;

namespace LanraVia.Pois
{
    public class QmvPoiSource : IPoiSource
    {
        private MapItem _map;

        public QmvPoiSource(MapItem map, string file)
        {
            Viewmodel = PoiManager.GetOrCreatePoiDb(file);
            _map = map;
        }

        public object GetListIcon(string iconname)
        {
            // Passes the icon name, the current RenderthemeEx and the fixed argument 16 to the
            // helper, and returns its result typed as object.
            return PoiHelper.GetListIconAsByteArray(iconname, RenderthemeEx, 16);
        }

        public RenderThemeEx RenderthemeEx { get; set; }

        Dictionary<PoiGroup, string> _poiGroupKeys;
        /// <summary>
        /// Maps each group to a comma-separated keyword list. Some keywords appear under more than
        /// one group: emergency under Health and Police, and fast_food under Restaurant and
        /// Fastfood.
        /// </summary>
        public Dictionary<PoiGroup, string> PoiGroupKeys
        {
            get
            {
                if (_poiGroupKeys == null)
                {
                    _poiGroupKeys = new Dictionary<PoiGroup, string>
                    {
                        {PoiGroup.Road_Surface, "surface"},
                        {PoiGroup.Petrol, "fuel,petrol,diesel,gas"},
                        {PoiGroup.Camping, "camp,hut"},
                        {PoiGroup.Caravan, "caravan"},
                        {PoiGroup.Accommodation, "hotel,hostel,motel,lodge,ressort,resort,guest,chalet,bed,breakfast"},
                        {PoiGroup.Supermarket, "supermarket"},
                        {PoiGroup.Toilet, "ablutions,abattoir,wc,toilet"},
                        {PoiGroup.Health, "hospital,pharma,emergency,rescue,doctor,medical,clinic,dentist"},
                        {PoiGroup.ATM, "atm"},
                        {PoiGroup.Bank, "bank,bureau_de_change"},
                        {PoiGroup.Restaurant, "restaurant,bistro,food,cafe,coffee,amenity=bar,fast_food,drinking,biergarten,amenity=pub"},
                        {PoiGroup.Fastfood, "amenity=fast_food"},
                        {PoiGroup.PublicTransport, "railway,aerodrome,airport,bus_stop,bus_station,tram_stop,light_rail,tram,subway,ferry_terminal"},
                        {PoiGroup.Shopping, "shop"},
                        {PoiGroup.Laundry, "laundry,dry_cleaning"},
                        {PoiGroup.Parking, "parking"},
                        {PoiGroup.Police, "police,control,emergency,customs,immigration,border,security,ranger"},
                        {PoiGroup.E_Charging, "charging"},
                        {PoiGroup.Natural, "natural="},
                        {PoiGroup.Amenity, "amenity="},
                        {PoiGroup.Leisure, "leisure="},
                        {PoiGroup.Tourism, "tourism="},
                        {PoiGroup.Historic, "historic="},
                        {PoiGroup.Religion, "religion=,place_of_worship,cemetery"},
                        {PoiGroup.Military, "military="},
                        {PoiGroup.Places, "place="},
                        {PoiGroup.QVWP, "qvwp"}
                    };

                    // Joined after the specific groups are added but before AllOthers, All and
                    // None exist. The AllOthers string therefore holds every specific group's
                    // keywords, never contains itself and gets no empty pieces from the null
                    // entries below.
                    var allOthersTags = string.Join(",", _poiGroupKeys.Values);
                    _poiGroupKeys.Add(PoiGroup.AllOthers, allOthersTags);

                    // All and None get null instead of keywords, so code reading a group's value
                    // must allow null for these two.
                    _poiGroupKeys.Add(PoiGroup.All, null);
                    _poiGroupKeys.Add(PoiGroup.None, null);
                }
                return _poiGroupKeys;
            }
        }

        List<Category> _cats;
        public List<Category> PoiCategories
        {
            get
            {
                if (_cats == null)
                {
                    // Pairs each group with an icon name and a flag. Most icon names are tag text
                    // such as "amenity=fuel" or the generic "osm16_poi". The flag is true only for
                    // Places, Petrol, Accommodation, Camping, Caravan and Supermarket. None has no
                    // entry.
                    _cats = new List<Category>
                    {
                        new Category(PoiGroup.All, "osm16_poi", false),
                        new Category(PoiGroup.Places, "place=town", true),
                        new Category(PoiGroup.Road_Surface, "osm16_surface", false),
                        new Category(PoiGroup.Petrol, "amenity=fuel", true),
                        new Category(PoiGroup.Accommodation, "tourism=hotel", true),
                        new Category(PoiGroup.Camping, "tourism=camp_site", true),
                        new Category(PoiGroup.Caravan, "tourism=caravan_site", true),
                        new Category(PoiGroup.Supermarket, "shop=supermarket", true),
                        new Category(PoiGroup.Restaurant, "amenity=restaurant", false),
                        new Category(PoiGroup.ATM, "amenity=atm", false),
                        new Category(PoiGroup.Shopping, "shop", false),
                        new Category(PoiGroup.Fastfood, "amenity=fast_food", false),
                        new Category(PoiGroup.Laundry, "shop=laundry", false),
                        new Category(PoiGroup.Tourism, "tourism=information", false),
                        new Category(PoiGroup.Bank, "amenity=bank", false),
                        new Category(PoiGroup.Health, "amenity=hospital", false),
                        new Category(PoiGroup.Toilet, "amenity=toilets", false),
                        new Category(PoiGroup.Religion, "amenity=place_of_worship,religion=christian", false),
                        new Category(PoiGroup.E_Charging, "amenity=charging_station", false),
                        new Category(PoiGroup.PublicTransport, "amenity=bus_station", false),
                        new Category(PoiGroup.Parking, "amenity=parking", false),
                        new Category(PoiGroup.Police, "amenity=police", false),
                        new Category(PoiGroup.Natural, "natural=peak", false),
                        new Category(PoiGroup.Amenity, "osm16_poi", false),
                        new Category(PoiGroup.Leisure, "leisure=playground", false),
                        new Category(PoiGroup.Historic, "historic=memorial", false),
                        new Category(PoiGroup.Military, "military=bunker", false),
                        new Category(PoiGroup.AllOthers, "osm16_poi", false),
                        new Category(PoiGroup.QVWP, "osm16_poi", false),
                    };
                }
                return _cats;
            }
        }

        public ViewModel Viewmodel { get; private set; }

        public IMark ToWp(IMark poimark)
        {
            // Returns the same mark object; no conversion takes place.
            return poimark;
        }

        /// <summary>
        /// For a non-empty filter, the WHERE clause matches rows whose label or info contains the
        /// filter anywhere. Each double quote is doubled so it stays inside the double-quoted
        /// literal. % and _ pass through unchanged and act as LIKE wildcards. Example: filter Joe"s
        /// gives ' WHERE label LIKE "%Joe""s%" OR info LIKE "%Joe""s%"', with a leading space. A
        /// null or empty filter gives an empty string.
        /// </summary>
        public void GetQueryParams(string filter, out string tablename, out string where, out string sql)
        {
            tablename = "Pois";

            where = !string.IsNullOrEmpty(filter)
                ? $" WHERE label {"LIKE \"%" + filter.Replace("\"", "\"\"") + "%\""} OR info {"LIKE \"%" + filter.Replace("\"", "\"\"") + "%\""}"
                : "";

            // The WHERE clause is kept separate and is not part of this text. The SELECT joins
            // each POI to its style row, renames label to Name and is the same for every filter.
            sql = $"SELECT label as Name, info, lat, lon, tags FROM {tablename} INNER JOIN styles ON styles.Id=pois.styleid";
        }
    }
}
