/*
 * Builds Google Maps search links for POIs and stores them as a link named "GoogleMaps" on
 * waypoints. GetMapsUrl prefers a text query made of the POI's name and address tags, falls back
 * to a Nominatim reverse lookup when only a name is known, and uses plain coordinates when there
 * is not enough text.
 */
using LanraVia.Qmv;
using System.Threading.Tasks;
using LanraVia.Db;
using static LanraVia.Db.Links;

namespace LanraVia.Portal
{
	public class GoogleMaps
	{

		/// <summary>
		/// Looks for a link named exactly "GoogleMaps"; a mark whose Links is null also gives false
		/// and a null link.
		/// </summary>
		public static bool HasGooglemapLink(IMark mark, out string googlemapslink)
		{
			var glmaps = "GoogleMaps";
			var link = mark.Links?.Find(l => l.Name == glmaps);
			if (link != null)
			{
				googlemapslink = link.Address;
				return true;
			}
			else
			{
				googlemapslink = null;
				return false;
			}
		}
		/// <summary>
		/// Runs on the thread pool and returns at once, so the link is attached to the waypoint
		/// only later, after the lookup finishes.
		/// </summary>
		public static void AddGooglemapsLink(Db.Waypoint wp, Poi poi)
        {
			Task.Run(async () =>
			{
				var taglist = new Qmv.TagsList(poi.Info);
				var link = await GetMapsUrl(poi, taglist);
				AddOrCreate(wp, "GoogleMaps", link);
			});
		}
		/// <summary>
		/// Build maps url 
		/// IMPORTANT: THE URL SHOULD BE ENCODED!!!! 
		/// e.g https://www.google.com/maps/search/?api=1&query=Hamburg+Innenstadt
		/// https://www.google.com/maps/search/?api=1&query=50.0%2C10.0
		/// </summary>
		public static async Task<string> GetMapsUrl(Poi poi, Qmv.TagsList taglist)
        {
			var query = new System.Collections.Generic.List<string>();
			// first name
			var name = QmvHelper.BuildNameFromLabel(poi, "No Name");
			if (!string.IsNullOrEmpty(name))
				query.Add(name);
            // Adds each non-empty tag value in the order postcode, city, suburb, country.
            void add(string key)
            {
                var val = taglist.GetValueString(key);
                if (!string.IsNullOrEmpty(val))
                	query.Add(val);
            }
           	add("addr:postcode");
			add("addr:city");
			add("addr:suburb");
			add("addr:country");

			// A single entry means only the name was found, so the address comes from a reverse
			// lookup at zoom 16. With no name and no tags the count is 0, no lookup is made and
			// the coordinate link is used.
			if (query.Count==1) // name=only no more address= must do reverse loc
            {
				IOnlinePortal glcoder = new Nominatim(true); // true=forgeo
				var searchjob = new SearchJob(eSearchWhere.NominatimReverse);
				searchjob.Center = new Geo.Coordinate(poi.Lat, poi.Lon);
				searchjob.ZoomLevel = 16;
                var results = await glcoder.Search(searchjob);

                if (results?.Address!=null)
                {
					query.Add(results.Address.Default);
                }
            }

			// For example, ["Cafe Rose", "20095", "Hamburg"] joins to "Cafe Rose+20095+Hamburg"
			// before filtering, and the spaces that remain then become '+'.
			if (query.Count > 1) // google adds office before search query
			{
				var str = "https://www.google.com/maps/search/?api=1&query={0}";
					var result = string.Join("+", query);
					result = result.Filter_09azAZ(true, true);
					result = result.Replace(" ", "+");
					result = result.FilterDoublettes("+");
					var txt = string.Format(str, result);
					return txt;
				}
			else
				return GetMapsUrlFromPoint( new Geo.Coordinate(poi.Lat, poi.Lon));
        }


        /// <summary>
        /// The latitude and longitude are separated by %2C, the URL-encoded comma.
        /// </summary>
        public static string GetMapsUrlFromPoint(Geo.Coordinate point)
        {
			var str = "https://www.google.com/maps/search/?api=1&query={0}%2C{1}";
			var lat = point.Latitude.FormatDouble5US();
            var lon = point.Longitude.FormatDouble5US();
			var txt = string.Format(str, lat, lon);
			return txt;

		}
	}
}
