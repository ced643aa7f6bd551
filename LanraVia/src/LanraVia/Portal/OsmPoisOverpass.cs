/*
 * Queries the public Overpass API for OpenStreetMap objects around a point or inside a bounding
 * box, and turns the returned XML into point marks. Search checks the job and sends the
 * "wayatpoiont" key to FindWayAtPoint. For other keys it builds a tag filter with BuildNodeQuery
 * and repeats it for ways, nodes and relations inside one union query. It then downloads the XML
 * and hands it to Parse. Parse walks the requested element types in that order, collects name,
 * plain-text info, links and symbol tags for each element, and adds each element that has a usable
 * coordinate to the results.
 */
using Newtonsoft.Json;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using static LanraVia.HelperWeb;

namespace LanraVia.Portal
{
    /// <summary>
    /// Portal implementation whose Categories keys come back as SearchJob.Key and are translated
    /// into Overpass filters by BuildNodeQuery.
    /// </summary>
    public class OsmPoisOverpass : IOnlinePortal
    {
        /// <summary>
        /// Every request appends "data=" and an escaped query to this endpoint, which is why it
        /// ends with "?".
        /// </summary>
        private const string UrlApi = "https://lz4.overpass-api.de/api/interpreter?";

        public string Description => "Online Osm-Overpass nach Pois durchsuchen";

        /// <summary>
        /// A new list is built on every read, so each caller gets its own copy. Every Key listed
        /// here has a matching case in BuildNodeQuery. Indented entries with numeric keys narrow
        /// the group above them, and keys 996 to 998 make the typed phrase part of the filter
        /// itself. Icon values use the same "key=value" form that Parse writes into PoiMark.Symbol.
        /// </summary>
        public List<Category> Categories => new List<Category>
        {
            // Key = wird als Parameter übergeben! Die erscheinen dann im Anfragetext. Daher kann man hier nach Key suchen etwa: https://taginfo.openstreetmap.org/
                    new Category(){Key="Accommodation",Label=AppResources.enum_PoiGroup_Accommodation, Icon="tourism=hotel", Hint="tourism~'guest_house|hostel|hotel|motel'"},
                      new Category(){ Key="103", Label="   Guesthouse"},
                      new Category(){ Key="104", Label="   Hostel"},
                      new Category(){ Key="105", Label="   Hotel"},
                      new Category(){ Key="106", Label="   Motel"},
                      new Category(){ Key="107", Label="   Information"},
                    new Category(){Key="Camping", Label=AppResources.enum_PoiGroup_Camping, Icon="tourism=camp_site", Hint="tourism~'camp_site|chalet'"},
                    new Category(){ Key="Caravan", Label="Caravan", Icon="tourism=caravan_site" , Hint="tourism~'caravan_site'"},
                      new Category(){ Key="101", Label="   Campsite"},
                      new Category(){ Key="102", Label="   Caravansite"},
                    new Category(){ Key="Restaurant", Label=AppResources.enum_PoiGroup_Eating_Drinking, Icon="amenity=restaurant", Hint= "amenity~'restaurant|fast_food|bar'" },
                      new Category(){ Key="201", Label="   Restaurant"},
                      new Category(){ Key="202", Label="   Fastfood"},
                      new Category(){ Key="203", Label="   Bar"},
                    new Category(){ Key="Supermarket", Label=AppResources.enum_PoiGroup_Shopping, Icon="shop=supermarket", Hint= "shop'" },
                      new Category(){ Key="301", Label="   Do it yourself"},
                      new Category(){ Key="302", Label="   Food"},
                   new Category(){ Key="Petrol", Label=AppResources.enum_PoiGroup_Petrol, Icon="amenity=fuel", Hint= "amenity~'fuel'"},
                   new Category(){ Key="E_Charging", Label=AppResources.enum_PoiGroup_E_Charging, Icon="amenity=charging_station", Hint= "amenity~'charging_station'", },
                   new Category(){ Key="Parking", Label=AppResources.enum_PoiGroup_Parking, Icon="amenity=parking", Hint= "amenity~'parking'"},
                    new Category(){ Key="Health", Label=AppResources.enum_PoiGroup_Health, Icon="amenity=hospital", Hint= "amenity~'doctors|dentist|hospital|pharmacy|clinic'"},
                       new Category(){ Key="501", Label="   Doctors"},
                      new Category(){ Key="502", Label="   Dentist"},
                      new Category(){ Key="503", Label="   Hospital"},
                      new Category(){ Key="504", Label="   Pharmacy"},
                      new Category(){ Key="505", Label="   Clinic"},
                    new Category(){ Key="Wikipedia", Label="Wikipedia", Icon="wikipedia", Hint=""},
                    new Category(){ Key="996", Label="Any Name", Hint="Searches only in Name-field, also substrings, not case-sensitiv"},
                    new Category(){ Key="997", Label="Any Value", Hint="Searches in values of all tags, eg. 'no' finds 'access=no', 'public=no'"},
                    new Category(){ Key="998", Label="Key or Key=Value", Hint=
                        // BEISPIELE JE MACAHEN UM NACH ITEMS ZU SUCHEN 
                        "Searches for keys or keys=value.\n"+
                        "'tourism' finds 'tourism=hotel\n"+
                        "tourism='guest_house' etc or "+
                        "'shop=doityourself' finds all diy-shops\n"+
                        "For all tags/values see https://taginfo.openstreetmap.org/"},
        };

        /// <summary>
        /// This portal offers no second category list, so the second picker gets null and an empty
        /// label.
        /// </summary>
        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;


        /// <summary>
        /// Only "Petrol" by default; Map below passes this list to its vector map settings as the
        /// visible POI categories.
        /// </summary>
        public static List<string> DefaultCategories = new List<string> { "Petrol" };
        /// <summary>
        /// Static layer descriptor for this portal. Its Source is the OsmOverpass enum name, and
        /// its settings render POIs only, with roads, tiles and areas switched off.
        /// </summary>
        public static MapItem Map { get; } = new MapItem
        {
            Layer = 1000,
            Name = "OpenStreetMap Pois",
            Info = $"https://overpass-turbo.eu{Environment.NewLine}OSM-Pois, Tankstellen, Unterkunft, Essen, Medizinische Versorgung etc",
            Url = "https://overpass-turbo.eu",
            Source = eSearchWhere.OsmOverpass.ToString(),
            Flags = (int)(eMappageFlags.MapInfos | eMappageFlags.Area | eMappageFlags.Hidden | eMappageFlags.RenderAreas),
            Vecmapsettings = new VecmapSettings
            {
                VisiblePoiCategories = DefaultCategories,
                LevelOfDetail = eLevelOfDetail.Full,
                RenderTheme = "osmarender.xml",
                RenderAreas = false,
                RenderTiles = false,
                RenderRoads = false,
                RenderPois = true,
            }
        };



        async Task<SearchResults> IOnlinePortal.Search(SearchJob thissearch)
        {
            // A job is rejected only when center, radius and area are all missing. Below, a
            // positive radius uses Center; otherwise PointsInArea is used.
            if (thissearch.Center == null && thissearch.Radius_meter == 0 && thissearch.PointsInArea == null)
                return new SearchResults { ErrorMessage = AppResources.SarchErrorNoArea };

            // This special key skips the category filter and runs a highway-only query instead.
            if (thissearch.Key == "wayatpoiont")
                return await FindWayAtPoint(thissearch);

            var result = new SearchResults();
            // The same list drives both the union query and Parse, so marks come back grouped as
            // ways, then nodes, then relations.
            var osm_types = new List<string> { "way", "node", "relation" };

            // One filter string is shared by all three element types. For example, key "Petrol"
            // with phrase "Nord" gives "[amenity=fuel][name~'Nord',i]".
            var queryparams = BuildNodeQuery(thissearch.Key, thissearch.Phrase);

            string geoarea = "";
            // When a radius is set it takes priority over the area. The radius is printed without
            // decimals, so 500.7 becomes "501" in "way[amenity=fuel](around:501,lat,lon);". The
            // part is repeated for node and relation.
            if (thissearch.Radius_meter > 0 && thissearch.Center.IsOk)
                foreach (var osm_type in osm_types)
                    geoarea += $"{osm_type}{queryparams}(around:{thissearch.Radius_meter.ToString("0")},{Units.FormatDouble5US(thissearch.Center.Latitude)},{Units.FormatDouble5US(thissearch.Center.Longitude)});";
            else if (thissearch.PointsInArea != null)
                foreach (var osm_type in osm_types)
                    geoarea += $"{osm_type}{queryparams}({Units.FormatDouble5US(thissearch.PointsInArea.South)},{Units.FormatDouble5US(thissearch.PointsInArea.West)},{Units.FormatDouble5US(thissearch.PointsInArea.North)},{Units.FormatDouble5US(thissearch.PointsInArea.East)});";

            // out center; awith center coordinates for polylines
            var requestUri = UrlApi + "data=" + Uri.EscapeDataString($"({geoarea});out center{ (thissearch.MaxResults > 0 ? " "+thissearch.MaxResults.ToString() : "")};");
            var response = await HelperWeb.DownloadAsyncResult(requestUri, HelperWeb.eWhat.xml);
            // Parse writes into result; a failed download leaves only ErrorMessage set.
            Parse(response, result, osm_types);

            // The caller's Tag is handed back unchanged, so the result can be matched to its job.
            result.Tag = thissearch.Tag;
            return result;
        }


        /// <summary>
        /// Searches for ways with any highway tag within Radius_meter of Center. "out center tags"
        /// returns center and tags but no node list, with a fixed limit of 99. Here the whole URL
        /// is escaped, not just the query. Parse runs in highway mode, and any results are then
        /// sorted by distance from Center.
        /// </summary>
        public async Task<SearchResults> FindWayAtPoint(SearchJob thissearch)
        {
            // out maxcount;
            var query = $"data=(way[highway](around:{thissearch.Radius_meter},{Units.FormatDouble5US(thissearch.Center.Latitude)},{Units.FormatDouble5US(thissearch.Center.Longitude)}););out center tags {99};";
            var response = await HelperWeb.DownloadAsyncResult(Uri.EscapeUriString(UrlApi + query), HelperWeb.eWhat.xml);
            var result = new SearchResults();
            Parse(response, result, new List<string> { "way" }, highwaysearch: true);
            if (result.HasResult)
                result.SortDistance(thissearch.Center);
            result.Tag = thissearch.Tag;
            return result;
        }

        public async Task<SearchResults> FindEverythingInArea(SearchJob thissearch)
        {
            return null;

        }


        /// <summary>
        /// Turns the Overpass XML into WaypointEx marks in results. For each element of each
        /// requested type, its tags are read in document order into name, plain-text info, links,
        /// symbol and road description. Coordinates come from the element or its center child.
        /// Links and info are then merged into HTML, and only marks with a valid coordinate are
        /// added.
        /// </summary>
        private void Parse(DownloadResult response, SearchResults results, List<string> osm_types, bool highwaysearch = false)
        {
            // A missing XML document is treated as failure, and the download's error message is
            // passed on to the caller.
            if (response.ResultAsXml == null)
            {
                results.ErrorMessage = response.ErrorMessage;
                return;
            }

            var xmlresult = response.ResultAsXml;
            foreach (var osm_type in osm_types)
            {
                // Elements() reads only the direct children of the root, one type at a time, which
                // fixes the output order.
                foreach (var osm_item in xmlresult.Elements(osm_type))
                {
                    var mark = new PoiMark();

                    mark.Source = "@osmoverpass";
                    mark.Info = "";
                    var extinfos = new List<string>();
                    string tags = "";
                    // Tags with these keys are collected into the symbol string; the description
                    // keys below feed the road text used only in highway mode.
                    var tagsLookUp = new List<string> { "amenity", "tourism", "shop", };
                    string description = "";
                    var descriptionTags = new List<string> { "highway", "tracktype", "surface", "smoothness" };

                    foreach (var tag in osm_item.Elements("tag"))
                    {
                        var k = (string)tag.Attribute("k");
                        var v = (string)tag.Attribute("v");

                        // Both name and ref overwrite Name, so whichever tag comes later in the
                        // element wins.
                        if (k == "name" || k == "ref")
                            mark.Name = v;
                        else if (k == "amenity")
                            mark.Info += v + "\n";
                        else if (k == "wikipedia")
                        {
                            // A value such as "de:Kreuzberg_(Eifel)" splits into language and
                            // article. Spaces in the article become underscores in the link. A
                            // value with no colon, or with more than one, falls back to plain
                            // text.
                            var wp = v.Split(':');  // de:Kreuzberg_(Eifel)
                            if (wp.Length == 2)
                                extinfos.Add(HelperX.HtmlLink($"https://{wp[0]}.wikipedia.org/wiki/{wp[1].Replace(" ", "_")}", $"{k}={v}", false));
                            else
                                mark.Info += k + "=" + v + "\n";
                        }
                        else if (k == "wikidata")
                            extinfos.Add(HelperX.HtmlLink($"https://www.wikidata.org/wiki/{v}", $"{k}={v}", false));
                        else
                        {
                            // The single-argument HtmlLink gives null for values it does not turn
                            // into a link; those values go into the info text as "key=value" lines
                            // instead.
                            var html = HelperX.HtmlLink(v);
                            if (html != null)
                                extinfos.Add(html);
                            else
                                mark.Info += k + "=" + v + "\n";

                        }

                        // This runs for every tag, whatever branch handled it above. For example,
                        // amenity=fuel followed by shop=kiosk gives the symbol
                        // "amenity=fuel,shop=kiosk".
                        if (tagsLookUp.Contains(k))
                            HelperX.AddToString(ref tags, ",", k + "=" + v);

                        if (descriptionTags.Contains(k))
                        {
                            // Description values are proper-cased and joined with ", " in tag
                            // order.
                            HelperX.AddToString(ref description, ", ", v.ToProperCase());
                        }
                    }
                    mark.Symbol = tags;



                    // Nodes carry lat and lon themselves. Ways and relations take them from the
                    // center child that "out center" or "out center tags" asks for.
                    if (osm_type == "node")
                    {
                        mark.Lon = HelperXml.XeAttributeDouble(osm_item, "lon");
                        mark.Lat = HelperXml.XeAttributeDouble(osm_item, "lat");
                    }
                    else
                    {
                        var cc = osm_item.Element("center");
                        mark.Lon = HelperXml.XeAttributeDouble(cc, "lon");
                        mark.Lat = HelperXml.XeAttributeDouble(cc, "lat");
                    }

                    // Link
                    var id = HelperXml.XeAttribute(osm_item, "id");
                    long lid = 0;
                    if (!string.IsNullOrEmpty(id))
                    {
                        extinfos.Add(HelperX.HtmlLink($"https://www.openstreetmap.org/{osm_type}/" + id, null, false));
                        long.TryParse(id, out lid);
                        mark.OriginalId = lid;
                    }


                    // With at least one link, Info becomes HTML: the HTML-encoded plain text with
                    // newlines turned into <br>, then the links separated by <p>. Without links,
                    // Info stays plain text separated by newlines.
                    if (extinfos.Count > 0)
                    {
                        var infosesc = string.Join("<p>", extinfos.ToArray());
                        var htmlformat = @"<html>{0}<p>{1}</html>";
                        mark.Info = string.Format(htmlformat, WebUtility.HtmlEncode(mark.Info).Replace("\n", "<br>"), infosesc);
                    }

                    // Elements without a name or ref are named by type and id, for example
                    // "node123".
                    if (string.IsNullOrEmpty(mark.Name))
                        mark.Name = osm_type + id;


                    // Elements without a usable coordinate are dropped without any message.
                    if (mark.Coordinate.IsOk)
                        results.Marks.Add(new WaypointEx(mark, originalid: lid));

                    // In highway mode, names shorter than two characters are blanked, and Info is
                    // replaced by the road description, for example "Track, Grade2, Gravel".
                    if (highwaysearch)
                    {
                        if (mark.Name.Length < 2)
                            mark.Name = "";
                        mark.Info = description;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a category key to an Overpass tag filter in square brackets. Keys 996 to 998 return
        /// directly, with the phrase as the filter. Every other key, including unknown ones, falls
        /// through, and a non-empty phrase then adds a case-insensitive name regex. An unknown key
        /// with no phrase returns an empty filter, which puts no tag condition on the area query.
        /// </summary>
        string BuildNodeQuery(string key, string phrase)
        {
            var query = "";
            switch (key)
            {
                // Art Übernachtung
                case "Accommodation":
                    query = "[tourism~'guest_house|hostel|hotel|motel']"; break;
                case "Camping":
                    query = "[tourism~'camp_site|chalet']"; break;
                case "Caravan":
                    query = "[tourism='caravan_site']"; break;

                case "103":
                    query = "[tourism='guest_house']"; break;
                case "104":
                    query = "[tourism=hostel]"; break;
                case "105":
                    query = "[tourism=hotel]"; break;
                case "106":
                    query = "[tourism=motel]"; break;
                case "107":
                    query = "[tourism=information]"; break;
                case "101":
                    query = "[tourism~'camp_site|chalet']"; break;
                case "102":
                    query = "[tourism='caravan_site']"; break;

                // Art Essen/Trinken
                case "Restaurant":
                    query = "[amenity~'restaurant|fast_food|bar']"; break;
                case "201":
                    query = "[amenity=restaurant]"; break;
                case "202":
                    query = "[amenity='fast_food']"; break;
                case "203":
                    query = "[amenity=bar]"; break;

                // Key 400 is not offered in Categories; it covers fuel, parking and charging
                // stations together.
                case "400":
                    query = "[amenity~'fuel|parking|charging_station']"; break;

                case "Petrol":  //Alle Tankstellen...
                    query = "[amenity=fuel]"; break;
                case "E_Charging":  // Alle Stromtankstellen...
                    query = "[amenity=charging_station]"; break;
                case "Parking":  //Alle Parkplätze...
                    query = "[amenity=parking]"; break;

                // Alle Supermärkte (ohne WertEinschränkung)
                case "Supermarket":
                    // Any element with a shop key matches, whatever its value.
                    query = "[shop]"; break;
                case "301":
                    query = "[shop=doityourself]"; break;
                case "302":
                    query = "[shop=food]"; break;

                // Art 'oeffentliche Sicherheit/Gesundheit'

                case "Health":
                    query = "[amenity~'doctors|dentist|hospital|pharmacy|clinic']"; break;
                case "501":
                    query = "[amenity=doctors]"; break;
                case "502":
                    query = "[amenity=dentist]"; break;
                case "503":
                    query = "[amenity=hospital]"; break;
                case "504":
                    query = "[amenity=pharmacy]"; break;
                case "505":
                    query = "[amenity=clinic]"; break;

                case "Wikipedia":
                    // Matches any element that has a wikipedia tag, whatever its language.
                    query = "[wikipedia]"; break;
                case "601":
                    query = "[wikipedia~'de:.']"; break;


                // Sonderfall Freie Eingabe....


                // Suche auf Name eingeschränken....
                case "996":
                    // Name-only search: a case-insensitive regex on name, so the phrase also
                    // matches substrings.
                    query = "[name~'" + phrase + "',i]";
                    return query;

                // Suche in ALLEN TAGS
                case "997":
                    // Matches elements where any key has a value matching the phrase as a regex.
                    // An empty phrase gives an empty filter.
                    if (!string.IsNullOrWhiteSpace(phrase))
                        query = "[~'.'~'" + phrase + "']";
                    phrase = "";
                    return query;

                // Freie Wahl
                // Sonderfall: nur Suche nach Tags: [tourism=guest_house|hostel|hotel|motel] - SUCHT: alle Hotels 
                // Suche mit Name: [tourism=guest_house|hostel|hotel|motel]"Hotel Am Markt"
                case "998":
                    // With no phrase, any element that has at least one tag matches. Otherwise the
                    // phrase is quoted as a key, so "tourism" becomes ["tourism"].
                    if (string.IsNullOrWhiteSpace(phrase))
                    {
                        query = "[~'.'~'.']";
                    }
                    else
                        query = "[\"" + phrase + "\"]";

                    return query;

            }
            // Category keys are narrowed by name only when a phrase was typed.
            if (!string.IsNullOrWhiteSpace(phrase))
                query += $"[name~'{phrase}',i]";
            return query;
        }
    }


}
