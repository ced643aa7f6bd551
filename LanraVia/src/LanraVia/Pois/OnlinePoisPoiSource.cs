/*
 * Supplies POI grouping keywords, categories and icons for a map whose POIs come from an online
 * search portal. PoiGroupKeys and PoiCategories are each built on their first read and then cached
 * on the instance, so a later change to the map's Source does not refresh the categories. Icons
 * come either from embedded resources named by the map's vector settings or from the RenderthemeEx
 * that callers assign after construction. While that theme is unset, list icons are null.
 */
using LanraVia.Db;
using LanraVia.Portal;
using LanraVia.Qmv;
using System.Collections.Generic;
using System.Linq;

namespace LanraVia.Pois
{

    public partial class OnlinePoisPoiSource : IPoiSource
    {
        /// <summary>
        /// The map this source serves: its Source selects the portal that supplies categories, and
        /// its Vecmapsettings select the icon resources.
        /// </summary>
        MapItem _map;

        public OnlinePoisPoiSource(MapItem map)
        {
            _map = map;
        }

        public RenderThemeEx RenderthemeEx { get; set; }

        /// <summary>
        /// Each group maps to a comma-separated keyword list, and a keyword may appear in several
        /// groups. For example, 'emergency' is under both Health and Police, and 'fast_food' is
        /// under both Restaurant and Fastfood.
        /// </summary>
        Dictionary<PoiGroup, string> _poiGroupKeys;
        public Dictionary<PoiGroup, string> PoiGroupKeys
        {
            get
            {
                if (_poiGroupKeys == null)
                {
                    _poiGroupKeys = new Dictionary<PoiGroup, string>
                    {
                        {  PoiGroup.Petrol , "fuel,petrol,diesel,gas" },
                        {  PoiGroup.Camping , "camp,hut" },
                        {  PoiGroup.Accommodation , "hotel,hostel,motel,lodge,ressort,resort,guest,chalet,bed,breakfast" },
                        {  PoiGroup.Supermarket , "supermarket" },
                        {  PoiGroup.Toilet , "ablutions,abattoir,wc,toilet" },
                        {  PoiGroup.Health , "hospital,pharma,emergency,rescue,doctor,medical,clinic,dentist" },
                        {  PoiGroup.ATM , "atm" },
                        {  PoiGroup.Bank , "bank,bureau_de_change" },
                        {  PoiGroup.Restaurant , "restaurant,bistro,food,cafe,coffee,amenity=bar,drinking,biergarten,amenity=pub,fast_food" },
                        {  PoiGroup.Fastfood , "amenity=fast_food" },
                        {  PoiGroup.PublicTransport , "railway,aerodrome,airport,bus_stop,bus_station,tram_stop,light_rail,tram,subway,ferry_terminal" },
                        {  PoiGroup.Shopping , "shop=" },
                        {  PoiGroup.Laundry , "laundry,dry_cleaning" },
                        {  PoiGroup.Parking , "parking" },
                        {  PoiGroup.Police , "police,control,emergency,customs,immigration,border,security,ranger" },
                        {  PoiGroup.E_Charging , "charging" },
                        {  PoiGroup.Natural , "natural=" },
                        {  PoiGroup.Amenity , "amenity=" },
                        {  PoiGroup.Leisure , "leisure=" },
                        {  PoiGroup.Tourism , "tourism=" },
                        {  PoiGroup.Historic , "historic=" },
                        {  PoiGroup.Religion , "religion=,place_of_worship,cemetery" },
                        {  PoiGroup.Military , "military=" },
                        {  PoiGroup.Places , "place=" },
                    };
                    // The join runs before AllOthers, All and None are added. So AllOthers
                    // receives every keyword of the groups above, in insertion order, and no null
                    // value enters the join.
                    var katchall = string.Join(",", _poiGroupKeys.Values);
                    _poiGroupKeys.Add(PoiGroup.AllOthers, katchall);
                    // All and None carry null instead of a keyword list.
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
                    // Source must name an eSearchWhere member, otherwise the source has no
                    // categories. That empty list is cached like any other result.
                    if (System.Enum.TryParse(_map.Source, out eSearchWhere searchwhere))
                    {
                        var portal = MultiSearch.CreateServer(new SearchJob(searchwhere));
                        // Categories without an Icon are dropped.
                        _cats = portal.Categories.Where(c => !string.IsNullOrEmpty(c.Icon)).ToList();
                    }
                    else
                    {
                        _cats = new List<Category>();
                    }
                }
                return _cats;
            }
        }

        public object GetListIcon(string iconname)
        {
            // Uses PoiHelper's default size of 16 and returns null while RenderthemeEx is unset.
            return PoiHelper.GetListIconAsByteArray(iconname, RenderthemeEx);
        }

        public byte[] GetCatImage(string iconname)
        {
            byte[] bytes = null;
            // A configured resource path takes precedence. When it is set, the render theme is
            // never asked, even if no resource matches.
            if (!string.IsNullOrEmpty(_map.Vecmapsettings.IconsResourcePath))
            {
                // The name searched is the path, a dot and the icon name, so path 'A.B' with icon
                // 'fuel' gives 'A.B.fuel'. An empty lookup result leaves bytes null.
                var resname = HelperX.FindResourceName(_map.Vecmapsettings.IconsResourcePath + "." + iconname);
                if (!string.IsNullOrEmpty(resname))
                {
                    bytes = HelperX.ReadImageFromResource(resname);
                }
            }
            else if (RenderthemeEx != null)
            {
                bytes = RenderthemeEx.MapsforgeLoadImage(iconname);
            }
            // Null when neither the resources nor the render theme yields an image.
            return bytes;
        }

        public ViewModel Viewmodel { get; }
    }
}
