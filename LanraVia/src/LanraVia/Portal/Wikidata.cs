/*
 * Searches Wikidata for places with coordinates inside a box around the search center that belong
 * to the class named in the query and have a Wikipedia article. Search validates the area, fills
 * the SPARQL template, downloads the JSON result and hands it to ParseData. ParseData makes one
 * PoiMark per distinct item, preferring an article in a supported app language, and puts the
 * description and links in its info as HTML.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    public class Wikidata : IOnlinePortal
    {
        public string Description => "Wikibase Online Datenbank";

        public List<Category> Categories => new List<Category>() {
            new Category() { Key="wikidatalocations", Label="Wikidata locations", Icon= "wikidata" }
        };

        public static List<string> DefaultCategories = new List<string>() { "wikidatalocations" };
        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;

        async Task<SearchResults> IOnlinePortal.Search(SearchJob thissearch)
        {

            // Placeholders are filled with string.Replace because the template's own braces would
            // break string.Format. {0} to {3} take the box corners, {4} the app language and {5}
            // an optional name filter.
            string queryString = @"SELECT DISTINCT ?place ?placeLabel ?placeDescription ?location ?article WHERE
{
  SERVICE wikibase:box
  {
     ?place wdt:P625 ?location.
     bd:serviceParam wikibase:cornerWest 'Point({0} {1})'^^geo:wktLiteral.
     bd:serviceParam wikibase:cornerEast 'Point({2} {3})'^^ geo:wktLiteral.
  }
  SERVICE wikibase:label
  { 
      bd:serviceParam wikibase:language '[AUTO_LANGUAGE],en,fr,es,{4}'. 
      ?place schema:description ?placeDescription ; rdfs:label ?placeLabel. 
  }
  ?place(wdt:P31/wdt:P279*) wd:Q618123.
  ?article schema:about ?place.
  FILTER REGEX(STR(?article), '.wikipedia.org/wiki/').
  {5}
}";
            // A zero radius or a bad center ends the search with an error; so does a radius above
            // 100000 m, while exactly 100 km is allowed.
            if (thissearch.Radius_meter == 0 || !Coordinate.IsCoordinateOk(thissearch.Center)) { return new SearchResults() { ErrorMessage = AppResources.SarchErrorNoArea }; }

            if (thissearch.Radius_meter > 100000) { return new SearchResults() { ErrorMessage = "Area is limited to less then 100km" }; }

            var area = new LocationArea(thissearch.Center, thissearch.Radius_meter);

            // Corners are written as WKT points, longitude first: the west corner gets West and
            // South, the east corner East and North.
            string query = queryString.Replace("{0}", Units.FormatDouble5US(area.West));
            query = query.Replace("{1}", Units.FormatDouble5US(area.South));
            query = query.Replace("{2}", Units.FormatDouble5US(area.East));
            query = query.Replace("{3}", Units.FormatDouble5US(area.North));
            query = query.Replace("{4}", AppResources.ResourceLanguage);

            if (!string.IsNullOrEmpty(thissearch.Phrase))
            {
                // Backslashes are doubled before quotes are escaped, so the added backslashes are
                // not doubled again; O'Brien becomes o\'brien inside the quoted literal. Applying
                // lcase to the label makes the match case-insensitive.
                string phrase = thissearch.Phrase.ToLower().Replace("\\", "\\\\").Replace("'", "\\'");
                query = query.Replace("{5}", $"FILTER CONTAINS(lcase(?placeLabel), '{phrase}').");
            }
            else { query = query.Replace("{5}", ""); }

            // The job's MaxResults is set to 1000 here and appended as the LIMIT.
            thissearch.MaxResults = 1000;
            query = query + " LIMIT " + thissearch.MaxResults.ToString();

            // The whole query is data-escaped for the URL, and the address is kept on the job.
            string address = "https://query.wikidata.org/sparql?format=json&query=" + Uri.EscapeDataString(query);
            thissearch.Url = address;

            HelperWeb.DownloadResult result = await HelperWeb.DownloadAsyncResult(thissearch.Url, HelperWeb.eWhat.text);
            SearchResults searchresult;
            if (!result.IsOk)
            {
                // A body mentioning TimeoutException gets a hint to narrow the query; other
                // failures pass the download error on.
                searchresult = new SearchResults()
                {
                    ErrorMessage = result.ResultAsString.Contains("TimeoutException") ? "Timeout, please simplify query to get less results" : result.ErrorMessage
                };
            }
            else
            {
                searchresult = ParseData(result.ResultAsString, thissearch.Phrase);
            }

            searchresult.Tag = thissearch.Tag;
            return searchresult;


        }

        /// <summary>
        /// Rows come one per matching article, so an item with articles in several languages
        /// appears several times. Each distinct item URI becomes one mark built from a single row.
        /// </summary>
        private SearchResults ParseData(string json, string filter)
        {
            SearchResults searchresult = new SearchResults();
            searchresult.Marks = new List<IMarkEx>();
            try
            {

                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<Rootobject>(
                 json,
                 new Newtonsoft.Json.JsonSerializerSettings
                 {
                     TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None,
                     NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                 }).results.bindings;

                // Distinct keeps the first-seen order of the items.
                foreach (var qurl in response.Select(b => b.place.value).Distinct().ToList())
                {

                    Binding binding = null;

                    // Cultures are tried in list order, and the first article URL containing "/" +
                    // culture + "." wins; "de", for example, matches an article address containing
                    // /de. When nothing matches, the item's first row is used and lang stays null,
                    // leaving Source as "@wikidata/".
                    string lang = null;
                    //cycle thru all supported languages, take one that has local wikipedia link
                    foreach (var l in LocalizedStrings.AllSupportedCultures)
                    {
                        binding = response.FirstOrDefault(b => b.place.value == qurl && b.article.value.Contains($"/{l}."));
                        if (binding != null)
                        {
                            lang = l;
                            break;
                        }


                    }
                    if (binding == null)
                    {
                        binding = response.FirstOrDefault(b => b.place.value == qurl);
                    }


                    PoiMark wpt = new PoiMark()
                    {
                        Coordinate = ParseLocation(binding.location.value),
                        Name = binding.placeLabel.value,
                        Symbol = "wikidata",
                        Source = "@wikidata/"+lang,
                        Info = string.IsNullOrEmpty(binding.placeDescription?.value) ? "" : binding.placeDescription.value
                    };

                    var url = binding.article?.value;
                    var links = new List<string>();
                    //just one lang now
                    if (!string.IsNullOrEmpty(url))
                    {
                        links.Add(HelperX.HtmlLink(url, "Wikipedia"));
                    }
                    //add general link for all
                    links.Add(HelperX.HtmlLink(qurl, "Wkidata"));

                    if (links.Count > 0)
                    {
                        string h = string.Join("<p>", links.ToArray());
                        string format = "<html>{0}<p>{1}</html>";
                        // Description newlines become <br>, and the links are joined with <p> and
                        // wrapped in <html>, so Info ends with the Wikipedia link, when present,
                        // followed by the Wikidata link.
                        wpt.Info = string.Format(format, wpt.Info.Replace("\n", "<br>"), h);
                    }

                    var wp = new WaypointEx(wpt);
                    searchresult.Marks.Add(wp);

                }



            }
            catch (Exception e)
            {
                // Any exception, such as a response without results, is reported in ErrorMessage;
                // marks added before it remain.
                searchresult.ErrorMessage = HelperX.CreateExeptionMessage(e);
            }
            return searchresult;
        }

        /// <summary>
        /// "Point(8.5 47.3)" gives longitude 8.5 and latitude 47.3; any text that does not split
        /// into exactly two parts leaves a default Coordinate.
        /// </summary>
        private Coordinate ParseLocation(string location)
        {
            Coordinate coordinate = new Coordinate();
            string[] tt = location.Replace("Point(", "").Replace(")", "").Split(' ');
            if (tt.Length == 2)
            {
                coordinate.Longitude = Units.StringToDouble(tt[0]);
                coordinate.Latitude = Units.StringToDouble(tt[1]);
            }
            return coordinate;
        }

        /// <summary>
        /// These types mirror the SPARQL JSON result layout: head.vars names the variables, and
        /// each binding maps a variable to an object with its type and value.
        /// </summary>
        public class Rootobject
        {
            public Head head { get; set; }
            public Results results { get; set; }
        }

        public class Head
        {
            public string[] vars { get; set; }
        }

        public class Results
        {
            public Binding[] bindings { get; set; }
        }

        public class Binding
        {
            public Place place { get; set; }
            public Location location { get; set; }
            public Article article { get; set; }
            public Placelabel placeLabel { get; set; }
            public Placedescription placeDescription { get; set; }
        }

        public class Place
        {
            public string type { get; set; }
            public string value { get; set; }
        }

        public class Article
        {
            public string type { get; set; }
            public string value { get; set; }
        }

        public class Location
        {
            public string datatype { get; set; }
            public string type { get; set; }
            public string value { get; set; }
        }

        public class Placelabel
        {
            public string xmllang { get; set; }
            public string type { get; set; }
            public string value { get; set; }
        }

        public class Placedescription
        {
            public string xmllang { get; set; }
            public string type { get; set; }
            public string value { get; set; }
        }
    }
}
