/*
 * Describes how points of interest from one POI database file are grouped, shown and queried,
 * using category names such as "Food & Drink" as group keys. The constructor gets the view model
 * for the file from PoiManager. The group keys and category list are built on first read and then
 * reused. GetQueryParams returns the table name, an optional WHERE clause and the base SELECT
 * without running anything. Icons come from RenderthemeEx, which must be set before GetListIcon is
 * called.
 */
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Portal;
using LanraVia.Qmv;

namespace LanraVia.Pois
{
    public class T4aPoiSource : IPoiSource
    {
        private MapItem _map;

        public T4aPoiSource(MapItem map, string file)
        {
            Viewmodel = PoiManager.GetOrCreatePoiDb(file);
            _map = map;
        }

        public RenderThemeEx RenderthemeEx { get; set; }

        Dictionary<PoiGroup, string> _poiGroupKeys;
        /// <summary>
        /// Each group maps to one category name rather than a keyword list. Keep the spellings as
        /// they are, including the lowercase "fuel", the trailing underscore in "Places_", "Money"
        /// for Bank and "Transportation" for PublicTransport. There is no AllOthers, All or None
        /// entry, so reading those groups through the indexer throws KeyNotFoundException.
        /// </summary>
        public Dictionary<PoiGroup, string> PoiGroupKeys
        {
            get
            {
                if (_poiGroupKeys == null)
                {
                    _poiGroupKeys = new Dictionary<PoiGroup, string>();
                    _poiGroupKeys.Add(PoiGroup.Activity, "Activity");
                    _poiGroupKeys.Add(PoiGroup.Attraction, "Attraction");
                    _poiGroupKeys.Add(PoiGroup.Petrol, "fuel");
                    _poiGroupKeys.Add(PoiGroup.AutoServices, "Auto Services");
                    _poiGroupKeys.Add(PoiGroup.Camping, "Camping");
                    _poiGroupKeys.Add(PoiGroup.CivilInfrastructure, "Civil Infrastructure");
                    _poiGroupKeys.Add(PoiGroup.CommercialIndustrial, "Commercial & Industrial");
                    _poiGroupKeys.Add(PoiGroup.EmergencyServices, "Emergency Services");
                    _poiGroupKeys.Add(PoiGroup.Entertainment, "Entertainment");
                    _poiGroupKeys.Add(PoiGroup.FoodDrink, "Food & Drink");
                    _poiGroupKeys.Add(PoiGroup.LandMark, "Land Mark");
                    _poiGroupKeys.Add(PoiGroup.Lodging, "Lodging");
                    _poiGroupKeys.Add(PoiGroup.LodgingInfrastructure, "Lodging Infrastructure");
                    _poiGroupKeys.Add(PoiGroup.Bank, "Money");
                    _poiGroupKeys.Add(PoiGroup.Places, "Places_");
                    _poiGroupKeys.Add(PoiGroup.ProtectedAreas, "Protected Areas");
                    _poiGroupKeys.Add(PoiGroup.RoadMarker, "Road Marker");
                    _poiGroupKeys.Add(PoiGroup.ScenicRoutes, "Scenic Routes");
                    _poiGroupKeys.Add(PoiGroup.Services, "Services");
                    _poiGroupKeys.Add(PoiGroup.Shopping, "Shopping");
                    _poiGroupKeys.Add(PoiGroup.SpecialistServices, "Specialist Services");
                    _poiGroupKeys.Add(PoiGroup.TouristInformation, "Tourist Information");
                    _poiGroupKeys.Add(PoiGroup.PublicTransport, "Transportation");
                }
                return _poiGroupKeys;
            }
        }

        List<Category> _cats;
        public List<Category> PoiCategories
        {
            get
            {
                // Holds one entry for each group in PoiGroupKeys, in the same order. Each entry
                // has a .png icon name, and every flag is true.
                if (_cats == null)
                {
                    _cats = new List<Category>();
                    _cats.Add(new Category(PoiGroup.Activity, "activet_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.Attraction, "attract_medium_4.png", true));
                    _cats.Add(new Category(PoiGroup.Petrol, "petrol_medium.png", true));
                    _cats.Add(new Category(PoiGroup.AutoServices, "auto_service_medium_1.png", true));
                    _cats.Add(new Category(PoiGroup.Camping, "camp_medium.png", true));
                    _cats.Add(new Category(PoiGroup.CivilInfrastructure, "govermbuild_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.CommercialIndustrial, "mine_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.EmergencyServices, "emergency_medium_1.png", true));
                    _cats.Add(new Category(PoiGroup.Entertainment, "entertain_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.FoodDrink, "food_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.LandMark, "landmark_med_1.png", true));
                    _cats.Add(new Category(PoiGroup.Lodging, "bed_medium_9.png", true));
                    _cats.Add(new Category(PoiGroup.LodgingInfrastructure, "ablution_medium.png", true));
                    _cats.Add(new Category(PoiGroup.Bank, "money_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.Places, "city_medium.png", true));
                    _cats.Add(new Category(PoiGroup.ProtectedAreas, "protect_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.RoadMarker, "road_marker_medium_1.png", true));
                    _cats.Add(new Category(PoiGroup.ScenicRoutes, "mount_pass_medium_3.png", true));
                    _cats.Add(new Category(PoiGroup.Services, "services_medium_1.png", true));
                    _cats.Add(new Category(PoiGroup.Shopping, "shop_medium_11.png", true));
                    _cats.Add(new Category(PoiGroup.SpecialistServices, "specservice_medium_3.png", true));
                    _cats.Add(new Category(PoiGroup.TouristInformation, "info_medium_2.png", true));
                    _cats.Add(new Category(PoiGroup.PublicTransport,  "transprt_medium_3.png", true));
                }
                return _cats;
            }
        }
        public object GetListIcon(string iconname)
        {

            // RenderthemeEx is dereferenced directly, so calling this before the property is set
            // throws NullReferenceException. The icon name is passed on unchanged.
            return RenderthemeEx.GetStyleIconPoi(iconname);
        }


        public ViewModel Viewmodel { get; private set; }

        /// <summary>
        /// Returns the same mark object; no conversion takes place.
        /// </summary>
        public IMark ToWp(IMark poimark)
        {
            return poimark;
        }

        /// <summary>
        /// For a non-empty filter, the WHERE clause matches label or info containing the filter
        /// anywhere, with each double quote doubled to stay inside the literal. % and _ act as LIKE
        /// wildcards. Example: filter ab gives ' WHERE label LIKE "%ab%" OR info LIKE "%ab%"'. A
        /// null or empty filter gives an empty string.
        /// </summary>
        public void GetQueryParams(string filter, out string tablename, out string where, out string sql)
        {
            tablename = "Pois";

            where = !string.IsNullOrEmpty(filter)
                ? $" WHERE label {"LIKE \"%" + filter.Replace("\"", "\"\"") + "%\""} OR info {"LIKE \"%" + filter.Replace("\"", "\"\"") + "%\""}"
                : "";

            // Does not include the WHERE clause. It joins each POI to its style row, renames label
            // to Name and does not depend on the filter.
            sql = $"SELECT label as Name, info, lat, lon, tags FROM {tablename} INNER JOIN styles ON styles.Id=pois.styleid";
        }
    }
}
