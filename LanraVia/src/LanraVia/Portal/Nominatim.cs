/*
 * Queries the OpenStreetMap Nominatim service and turns its JSON answer into SearchResults. The
 * constructor fixes the mode: reverse builds a reverse URL from SearchJob.Center, otherwise a
 * search URL from SearchJob.Phrase with an optional limit and bounding box. Search downloads the
 * answer as text and hands it to ParseSearch, which reads an array of places, or to ParseReverse,
 * which reads one place. Both turn each place into a waypoint mark through Place.ToWaypoint. Every
 * result, error or not, carries the job's Tag.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    /// <summary>
    /// OpenStreetMap's geocoder: places and addresses by name, or (reverse) the address at
    /// SearchJob.Center, given in SearchResults.Address.
    /// </summary>
    public class Nominatim : IOnlinePortal
    {
        const string UrlApi = "https://nominatim.openstreetmap.org/";
        /// <summary>
        /// Set once in the constructor; it decides both the URL built in Search and which parser
        /// reads the answer.
        /// </summary>
        readonly bool _reverse;

        /// <param name="reverse">true: address at a coordinate instead of places by name</param>
        public Nominatim(bool reverse)
        {
            _reverse = reverse;
        }

        public string Description => "Online OpenStreetMap Nominatim geocoding";
        public List<Category> Categories { get; } = new List<Category>();
        public List<Category> Categories2 => null;
        public string Label2 => string.Empty;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            string url;
            if (_reverse)
            {
                // Reverse lookup needs a valid center; without one no request is made, and the
                // result carries only the no-area error.
                if (!Coordinate.IsCoordinateOk(thissearch.Center))
                    return new SearchResults { ErrorMessage = AppResources.SarchErrorNoArea, Tag = thissearch.Tag };
                // Coordinates go through Units.FormatDouble5US; a ZoomLevel of 0 or less asks for
                // zoom 18, and any positive value is passed on unchanged.
                url = UrlApi + $"reverse?format=json&addressdetails=1&lat={Units.FormatDouble5US(thissearch.Center.Latitude)}&lon={Units.FormatDouble5US(thissearch.Center.Longitude)}" +
                    $"&zoom={(thissearch.ZoomLevel > 0 ? thissearch.ZoomLevel : 18)}&accept-language={AppResources.ResourceLanguage}";
            }
            else
            {
                // A null Phrase is sent as an empty q; the phrase is percent-escaped, so "Bad
                // Tölz" becomes "Bad%20T%C3%B6lz".
                url = UrlApi + $"search?format=json&addressdetails=1&q={Uri.EscapeDataString(thissearch.Phrase ?? "")}&accept-language={AppResources.ResourceLanguage}";
                // Without a positive MaxResults no limit is sent, and the service decides the
                // count.
                if (thissearch.MaxResults > 0)
                    url += "&limit=" + thissearch.MaxResults;
                // viewbox is left,top,right,bottom
                if (thissearch.Radius_meter > 0 && Coordinate.IsCoordinateOk(thissearch.Center))
                {
                    // Only with both a positive radius and a valid center is the search bounded=1,
                    // restricted to the box around the center; otherwise it runs worldwide.
                    var area = new LocationArea(thissearch.Center, thissearch.Radius_meter);
                    url += $"&bounded=1&viewbox={Units.FormatDouble5US(area.West)},{Units.FormatDouble5US(area.North)},{Units.FormatDouble5US(area.East)},{Units.FormatDouble5US(area.South)}";
                }
            }

            var download = await HelperWeb.DownloadAsyncResult(url, HelperWeb.eWhat.text);
            SearchResults results;
            if (!download.IsOk)
                results = new SearchResults { ErrorMessage = download.ErrorMessage };
            else
                results = _reverse ? ParseReverse(download.ResultAsString) : ParseSearch(download.ResultAsString);
            results.Tag = thissearch.Tag;
            return results;
        }

        SearchResults ParseSearch(string json)
        {
            var results = new SearchResults();
            try
            {
                // Invalid JSON, or an answer that deserialises to null, throws inside the try and
                // ends up as ErrorMessage instead of leaving Search.
                foreach (var place in JsonConvert.DeserializeObject<List<Place>>(json))
                    results.Marks.Add(new WaypointEx(place.ToWaypoint(), null));
            }
            catch (Exception ex)
            {
                results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
            }
            return results;
        }

        SearchResults ParseReverse(string json)
        {
            var results = new SearchResults();
            try
            {
                var place = JsonConvert.DeserializeObject<Place>(json);
                // The reverse answer is one object; when it has an error key, that text becomes
                // the result's error, and neither a mark nor Address is set.
                if (!string.IsNullOrEmpty(place.error))
                    results.ErrorMessage = place.error;
                else
                {
                    results.Address = new Address { Default = place.display_name };
                    results.Marks.Add(new WaypointEx(place.ToWaypoint(), null));
                }
            }
            catch (Exception ex)
            {
                results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
            }
            return results;
        }

        /// <summary>
        /// One place of the JSON answer; names match its keys.
        /// </summary>
        class Place
        {
            public string lat { get; set; }
            public string lon { get; set; }
            public string display_name { get; set; }
            public string type { get; set; }
            public string error { get; set; }

            /// <summary>
            /// The name is the first part of display_name, the whole of it goes into Info.
            /// </summary>
            public Waypoint ToWaypoint()
            {
                var name = display_name ?? "";
                // With display_name "Marienplatz, Altstadt, München" and type "square", Name is
                // "Marienplatz" and Info is the full name plus "\nsquare"; without a comma, or
                // with one at index 0, Name is the whole string.
                var comma = name.IndexOf(',');
                return new Waypoint
                {
                    Name = comma > 0 ? name.Substring(0, comma) : name,
                    Info = string.IsNullOrEmpty(type) ? name : name + "\n" + type,
                    Lat = Units.StringToDouble(lat),
                    Lon = Units.StringToDouble(lon),
                    Source = "@nominatim",
                };
            }
        }
    }
}
