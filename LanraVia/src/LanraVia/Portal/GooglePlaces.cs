/*
 * Runs a Google Places nearby search inside the search radius around the centre. The category key
 * selects a place type and the phrase becomes a keyword. The parsed results are sorted, cut to
 * MaxResults, and each mark whose style symbol is a web URL has its icon loaded before it is
 * returned.
 */
using LanraVia.Qmv;
using LanraVia.Geo;
using LanraVia.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.Db.Style.MarkStyleFactory<string>;
using static LanraVia.HelperWeb;
using static LanraVia.WebDownloadManager;

namespace LanraVia.Portal
{
    class GooglePlaces : IOnlinePortal
    {
        public string Description => "Online Google places, pois";

        /// <summary>
        /// These keys are mapped to place types by BuildKeyType.
        /// </summary>
        public List<Category> Categories
        {
            get
            {
                var list = new List<Category>();
                list.Add(new Category { Key = "100", Label = "Accommodation" });
                list.Add(new Category { Key = "110", Label = "Camping" });
                return list;
            }
        }
        #region not_in_use
        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;
        #endregion create
        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // A radius and a valid centre are both required; either one missing gives the same
            // error.
            if (thissearch.Radius_meter == 0)
                return new SearchResults() { ErrorMessage = AppResources.SarchErrorNoArea };
            if (!Coordinate.IsCoordinateOk(thissearch.Center))
                return new SearchResults() { ErrorMessage = AppResources.SarchErrorNoArea };

            // Slot {0} takes the fragment from BuildKeyType, which is empty or starts with '&', so
            // it follows the '?' directly.
            var url = "https://maps.googleapis.com/maps/api/place/nearbysearch/json?{0}&location={1},{2}&radius={3}&language={4}&key={5}";
            var key = BuildKeyType(thissearch.Key, thissearch.Phrase);

            // The whole URL is escaped once, and the radius is sent with no decimals, for example
            // 1500.4 as "1500".
            var download = await HelperWeb.DownloadAsyncResult(System.Uri.EscapeUriString(string.Format(url,
                                        key,
                                        thissearch.Center.Latitude.FormatDouble5US(),
                                        thissearch.Center.Longitude.FormatDouble5US(),
                                        thissearch.Radius_meter.ToString("0"),
                                        Localization.AppResources.ResourceLanguage,
                                        "YOUR_GOOGLE_API_KEY")),
                                        HelperWeb.eWhat.text);

            SearchResults results;
            if (download.IsOk)
                results = Portal.Google.Helper.ParseResult(download.ResultAsString, thissearch);
            else results = new SearchResults() { ErrorMessage = download.ErrorMessage };

            // The marks are sorted by Source in descending order before the cut to MaxResults.
            if (results.HasResult) // get image
            {
                var list = results.Marks.OrderByDescending(m => m.Mark.Source).Take(thissearch.MaxResults).ToList();
                results.Marks = list;

                foreach (var mark in results.Marks)
                {
                    // Icons are loaded one after another, each awaited before the next mark; AsIs
                    // is set only after the icon has been loaded.
                    var style = mark.Mark as Db.IMarkStyle;
                    if (style.Symbol.IsWebUrl())
                    {
                        await LoadWebIconAsBase64(style);
                        style.Flagstyle = (int)eFlagStyle.AsIs;
                    }
                }
            }
            results.Tag = thissearch.Tag;
            return results;
        }


        /// <summary>
        /// An unknown or empty key adds no type, and the phrase is trimmed before it is appended;
        /// for example, key "110" with phrase "lake" gives "&amp;type=campground&amp;keyword=lake".
        /// </summary>
        private string BuildKeyType(string key, string phrase)
        {
            var str = "";

            switch (key)
            {
                case "100":
                    str = "&type=lodging";
                    break;
                case "110":
                    str = "&type=campground";
                    break;
            }
            if (!string.IsNullOrEmpty(phrase))
                str += "&keyword=" + phrase.Trim();
            return str; ;
        }

    }

}
