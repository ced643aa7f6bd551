/*
 * Geocodes the search phrase through the Google geocoding JSON API and parses the answer with
 * Google.Helper.ParseResult. When the search has a radius and a valid centre, a bounding box
 * around that centre is added to bias the results. It offers no categories, so the phrase is the
 * only input besides the area.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LanraVia.Geo;
using static LanraVia.HelperWeb;

namespace LanraVia.Portal
{
    class GoogleGeocode : IOnlinePortal
    {
        public string Description => "Online Google geocoding";
        #region create
        public List<Category> Categories { get; } = new List<Category>();

        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;
        #endregion create

        public async Task<SearchResults> Search(SearchJob search)
        {

            // The phrase is escaped as a data value, and a null phrase is sent as an empty one;
            // the language comes from the app's resources.
            var url = string.Format("https://maps.google.com/maps/api/geocode/json?address={0}&language={1}&key={2}",
                                        System.Uri.EscapeDataString(search.Phrase ?? ""),
                                        Localization.AppResources.ResourceLanguage,
                                        "YOUR_GOOGLE_API_KEY");

			// The bounds are sent as south|west|north|east, that is, the south-west corner
			// followed by the north-east corner of the area around the centre.
			if (search.Radius_meter > 0 && Coordinate.IsCoordinateOk(search.Center)) // add radius if set
			{
				var area = new LocationArea(search.Center, search.Radius_meter);
				url += string.Format("&bounds={0}|{1}|{2}|{3}", 
                            area.South.FormatDouble5US(), area.West.FormatDouble5US(), area.North.FormatDouble5US(), area.East.FormatDouble5US());
			}


			var download = await DownloadAsyncResult(url, HelperWeb.eWhat.text);

			SearchResults results;
			if (download.IsOk)
				results = Google.Helper.ParseResult(download.ResultAsString, search);
			else results = new SearchResults() { ErrorMessage = download.ErrorMessage};
			// The Tag is copied whether or not the download succeeded, so the caller can match the
			// answer to its request.
			results.Tag = search.Tag;
			return results;
        }

    }

}
