/*
 * Searches the GeoNames online service by place name and turns its XML answer into waypoints.
 * Search builds the request URL from the job's key, country, optional circular area and phrase,
 * then downloads it. ParseResult deserialises the reply into the geonames types and builds one
 * WaypointEx per entry. Download and parsing failures come back as ErrorMessage on the
 * SearchResults instead of being thrown, and the job's Tag is copied to the result either way.
 */
using LanraVia.Db;
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static LanraVia.HelperX;

namespace LanraVia.Portal.Geonames
{
    public class GeoNamesOrg : IOnlinePortal
    {
        const string UrlApi = "http://api.geonames.org/search?&style=full&username={0}&maxRows={1}&lang={2}";

        public string Description => "Online den GeoNames.Org-Server durchsuchen";

        /// <summary>
        /// A new list is built on each read. Search recognises the keys 'all' and 'allfuzzy', and
        /// any other key falls back to an exact name search.
        /// </summary>
        public List<Category> Categories => new List<Category>
        {
            new Category { Key = "all", Label = "All (start)" },
            new Category { Key = "allfuzzy", Label = "All (fuzzy)" },
        };

        /// <summary>
        /// Countries are sorted by label in German or English, headed by an All entry whose empty
        /// key makes Search add no country filter.
        /// </summary>
        public List<Category> Categories2
        {
            get
            {
                var isgermang = HelperX.IsGerman;
                var ret = LanraVia.Geo.Countries.AllCountries.Select(c => new Category(c.Iso, isgermang ? c.GermanName : c.EnglishName, "", false)).OrderBy(n => n.Label).ToList();
                ret.Insert(0, new Category("", Localization.AppResources.enum_PoiGroup_All, "", false));
                return ret;
            }
        }

        public string Label2 => Localization.AppResources.TextCountry;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // An empty user id is replaced by a fixed default, so the username parameter is never
            // empty. The job itself is changed in place.
            if (string.IsNullOrEmpty(thissearch.UserId))
            {
                thissearch.UserId = "example_user";
            }

            var userurl = string.Format(UrlApi, thissearch.UserId, thissearch.MaxResults.ToString(), Localization.AppResources.ResourceLanguage);
            var latlonfilter = "&north={0}&south={1}&west={2}&east={3}";
            var parampart = "";
            // For example, key 'allfuzzy', Key2 'DE' and phrase 'Bad Ems' end the URL with
            // '&name=Bad%20Ems&fuzzy=0.6&country=DE'.
            switch (thissearch.Key)
            {
                case "all":
                    {
                        parampart = "&name_startsWith={0}";
                        break;
                    }
                case "allfuzzy":
                    {
                        parampart = "&name={0}&fuzzy=0.6";
                        break;
                    }
                default:
                    parampart = "&name={0}";
                    break;
            }

            if (!string.IsNullOrEmpty(thissearch.Key2))
            {
                parampart += "&country=" + thissearch.Key2;
            }

            SearchResults ret;
            // The area filter is added only when a center is set and the radius is nonzero.
            // LocationArea derives the north, south, west and east bounds from the circle, and
            // FormatDouble5US writes them.
            if (thissearch.Center != null && thissearch.Radius_meter != 0)
            {
                var p = new LocationArea(thissearch.Center, thissearch.Radius_meter);
                userurl += string.Format(latlonfilter, LanraVia.Geo.Units.FormatDouble5US(p.North), LanraVia.Geo.Units.FormatDouble5US(p.South), LanraVia.Geo.Units.FormatDouble5US(p.West), LanraVia.Geo.Units.FormatDouble5US(p.East));
            }
            // The phrase goes into the URL as one escaped value.
            userurl += string.Format(parampart, Uri.EscapeDataString(thissearch.Phrase ?? ""));

            var result = await HelperWeb.DownloadAsyncResult(userurl);
            if (result.IsOk)
            {
                ret = ParseResult(result.ResultAsString, thissearch);
            }
            else
            {
                ret = new SearchResults { ErrorMessage = result.ErrorMessage };
            }
            // Tag is copied on both paths, so each result carries the tag of the job that produced
            // it.
            ret.Tag = thissearch.Tag;
            return ret;
        }

        SearchResults ParseResult(string xml, SearchJob thissearch)
        {
            var ret = new SearchResults();
            ret.Marks = new List<IMarkEx>();

            try
            {
                // The deserialiser reports failure through the out parameter. Rethrowing it lets
                // the catch below turn it into ErrorMessage.
                var root = DeserialiseXmlString<geonames>(xml, out Exception ex);
                if (ex != null)
                {
                    throw ex;
                }

                // With zero results, Marks stays an empty list and ErrorMessage stays unset.
                if (root.totalResultsCount > 0)
                {
                    foreach (var rt in root.geoname)
                    {
                        // Details collect one line for each non-empty field in turn: country,
                        // feature code, feature class, a toponym name that differs from name, a
                        // nonzero population, and alternate names.
                        var details = "";

                        if (!string.IsNullOrEmpty(rt.countryCode))
                        {
                            HelperX.AddToString(ref details, "\n", rt.countryCode + " " + rt.countryName);
                        }
                        if (!string.IsNullOrEmpty(rt.fcode))
                        {
                            HelperX.AddToString(ref details, "\n", rt.fcode + " " + rt.fcodeName);
                        }
                        if (!string.IsNullOrEmpty(rt.fcl))
                        {
                            HelperX.AddToString(ref details, "\n", rt.fcl + " " + rt.fclName);
                        }
                        if (!string.IsNullOrEmpty(rt.toponymName) && rt.toponymName != rt.name)
                        {
                            HelperX.AddToString(ref details, "\n", rt.toponymName);
                        }
                        if (!string.IsNullOrEmpty(rt.population) && rt.population != "0")
                        {
                            HelperX.AddToString(ref details, "\n", "population " + rt.population);
                        }
                        if (!string.IsNullOrEmpty(rt.alternateNames))
                        {
                            HelperX.AddToString(ref details, "\n", rt.alternateNames);
                        }

                        // The decimal lat and lng are cast to double for the waypoint.
                        var wp = new Waypoint()
                        {
                            Name = rt.name,
                            Info = details.ToString(),
                            Lat = (double)rt.lat,
                            Lon = (double)rt.lng,
                            Source = "@geonames",
                        };

                        // The first alternate name whose lang is 'link' supplies the text that
                        // becomes the waypoint's link.
                        var link = rt.alternateName?.FirstOrDefault(a => a.lang == "link")?.Value;
                        if (!string.IsNullOrEmpty(link))
                        {
                            wp.Links = Links.Create(wp.Name, link);
                        }
                        ret.Marks.Add(new WaypointEx(wp));
                    }
                }
            }
            catch (Exception ex)
            {
                ret.ErrorMessage = HelperX.CreateExeptionMessage(ex);
            }

            return ret;
        }
    }
}
