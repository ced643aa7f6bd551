/*
 * Queries the GeoNames search web service for place names and turns the XML reply into waypoint
 * marks. Search builds the request URL from a SearchJob and downloads it as text through
 * HelperWeb. The URL carries the user name, the row limit, the UI language, an optional bounding
 * box from a centre and radius, and a name parameter chosen by the job's Key. A successful body
 * goes to ParseResult, which deserialises it into the geonames class tree declared below and maps
 * each returned geoname to a Waypoint wrapped in a WaypointEx. A failed download or parse is
 * reported as a SearchResults carrying an ErrorMessage instead of an exception.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

/* API
 * http://api.geonames.org/search?name_startsWith=Vacha&maxRows=100&lang=de&style=LONG&username={username}
 * also with &fuzzy=0.8
 * http://download.geonames.org/export/dump/
 */
namespace LanraVia.Portal
{
    /// <summary>
    /// Search provider for GeoNames; besides the URL constant it has no fields, so nothing carries
    /// over from one search to the next.
    /// </summary>
    public class GeoNamesOrg : IOnlinePortal
    {
        /// <summary>
        /// Base query with three format slots: {0} user name, {1} maximum rows, {2} language.
        /// Search appends the optional bounding box and then the name parameter, so these fixed
        /// parameters always come first.
        /// </summary>
        private const string UrlApi = "http://api.geonames.org/search?&style=LONG&username={0}&maxRows={1}&lang={2}";

        /// <summary>
        /// A new list is built on every get, so a caller that changes it does not affect later
        /// calls. These two keys are exactly the ones Search tests; any other Key falls through to
        /// a plain name search.
        /// </summary>
        public List<Category> Categories
        {
            get
            {
                return new List<Category>()
                {
                    new Category() { Key = "all", Label = "All (start)" },
                    new Category() { Key = "allfuzzy", Label = "All (fuzzy)" }
                };
            }
        }
        /// <summary>
        /// Builds and sends one request for the job; a failed download yields a SearchResults with
        /// ErrorMessage set rather than an exception.
        /// </summary>
        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // A null or empty UserId is replaced by a fixed default user name, and the replacement
            // is written into the job itself, so the caller sees the changed UserId afterwards.
            if (string.IsNullOrEmpty(thissearch.UserId)) thissearch.UserId = "YOUR_GEONAMES_USERNAME";

            //Build URL
            string apiurl = string.Format(UrlApi, thissearch.UserId, thissearch.MaxResults.ToString(), AppResources.ResourceLanguage);

            //Locationarea
            string urlbbox = "&north={0}&south={1}&west={2}&east={3}";

            //Select type by $key
            string phrase;
            // Key "all" matches names by prefix, "allfuzzy" sends name together with fuzzy=0.8,
            // and anything else sends a plain name query. Example: Key "all" and Phrase "Vacha"
            // append "&name_startsWith=Vacha".
            if (thissearch.Key == "all") phrase = "&name_startsWith={0}";
            else if (thissearch.Key == "allfuzzy") phrase = "&name={0}&fuzzy=0.8";
            else phrase = "&name={0}";

            //Calc search-parameter
            if (thissearch.Center != null && thissearch.Radius_meter != 0)
            {
                // The box is only added when a centre exists and the radius is not zero; otherwise
                // the search is not limited by area. LocationArea derives North, South, West and
                // East from centre and radius, and each bound passes through Units.FormatDouble5US
                // before it goes into the query.
                LocationArea larea = new LocationArea(thissearch.Center, thissearch.Radius_meter);
                apiurl += string.Format(urlbbox, Units.FormatDouble5US(larea.North), Units.FormatDouble5US(larea.South), Units.FormatDouble5US(larea.West), Units.FormatDouble5US(larea.East));
            }
            // The phrase is inserted as is and comes last. Uri.EscapeUriString then encodes the
            // whole URL in the download call; it escapes spaces and non-ASCII letters but keeps
            // reserved characters such as & and = unchanged. Example: Key "all", MaxResults 100,
            // no box gives the base string with username, maxRows=100 and the resource language,
            // followed by "&name_startsWith=Vacha".
            apiurl += string.Format(phrase, thissearch.Phrase);

            //Get from Provider
            HelperWeb.DownloadResult result = await HelperWeb.DownloadAsyncResult(Uri.EscapeUriString(apiurl), HelperWeb.eWhat.text);

            //and Parse
            SearchResults sresults;
            // Only a successful download is parsed; IsOk and the error text come from HelperWeb's
            // result object.
            if (result.IsOk)
            {
                // ParseResult catches its own errors, so a malformed reply also ends up as
                // ErrorMessage instead of an exception.
                sresults = ParseResult(result.ResultAsString, thissearch);
            }
            else
            {
                // Marks is not assigned on this path, unlike in ParseResult, so callers should
                // look at ErrorMessage before using Marks.
                sresults = new SearchResults() { ErrorMessage = result.ErrorMessage };
            }
            return sresults;
        }

        /// <summary>
        /// Deserialises the reply and maps each geoname to a waypoint. Marks is set to an empty
        /// list before the try, so even on error the result has a non-null list, holding any
        /// waypoints added before the failure.
        /// </summary>
        private SearchResults ParseResult(string xml, SearchJob thissearch)
        {
            SearchResults sresults = new SearchResults();
            sresults.Marks = new List<IMarkEx>();

            try
            {
                Exception e = null;
                // DeserialiseXmlString reports failure through its out parameter instead of
                // throwing; rethrowing here sends that error into the catch below, so both kinds
                // of failure are reported the same way.
                geonames geonames = HelperX.DeserialiseXmlString<geonames>(xml, out e); ;
                if (e != null) throw e;

                // With a count of zero nothing is added and the result is an empty list with no
                // error; otherwise the loop walks the deserialised geoname array, not the reported
                // count.
                if (geonames.totalResultsCount > 0)
                {
                    foreach (geonamesGeoname geoname in geonames.geoname)
                    {
                        // Info is built from up to three lines in this order: feature code with
                        // its name, the toponym name, and country code with country name, joined
                        // by "\n" through HelperX.AddToString. The toponym line is skipped when it
                        // equals name, so the waypoint's Name is not repeated in Info.
                        string wpCmt = "";
                        if (!string.IsNullOrEmpty(geoname.fcode)) HelperX.AddToString(ref wpCmt, "\n", geoname.fcode + " " + geoname.fcodeName);
                        if (!string.IsNullOrEmpty(geoname.toponymName) && geoname.toponymName != geoname.name) HelperX.AddToString(ref wpCmt, "\n", geoname.toponymName);
                        if (!string.IsNullOrEmpty(geoname.countryCode)) HelperX.AddToString(ref wpCmt, "\n", geoname.countryCode + " " + geoname.countryName);

                        // lat and lng arrive as decimal from the XML and are cast to double; Alt
                        // and Datetime are not set from the reply.
                        Waypoint wp = new Waypoint()
                        {
                            Name = geoname.name,
                            Info = wpCmt.ToString(),
                            Lat = (double)geoname.lat,
                            Lon = (double)geoname.lng
                        };

                        // Each waypoint is wrapped in a WaypointEx with null as its second
                        // argument before it is added to Marks.
                        sresults.Marks.Add(new WaypointEx(wp, null));
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including the rethrown deserialisation error, becomes the
                // result's ErrorMessage through HelperX.CreateExeptionMessage.
                sresults.ErrorMessage = HelperX.CreateExeptionMessage(e, true, null);
            }

            return sresults;
        }
    }

    #region XmlGeoName - generated by VS2015 > Paste Special
    /// <summary>
    /// Root of the search reply; XmlRoot with an empty namespace matches a geonames element that
    /// has no namespace. XmlSerializer fills these classes by element and attribute name, so
    /// property names must keep the exact spelling and case used in the XML.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class geonames
    {

        /// <summary>
        /// Parsed from the totalResultsCount element; ParseResult maps results only when it is
        /// above zero.
        /// </summary>
        private int totalResultsCountField;

        /// <summary>
        /// XmlElement("geoname") on the property makes each repeated geoname child an array item,
        /// with no wrapping element around them.
        /// </summary>
        private geonamesGeoname[] geonameField;

        /// <summary>
        /// Read from the style attribute of the root element; ParseResult does not use it.
        /// </summary>
        private string styleField;

        /// <remarks/>
        public int totalResultsCount
        {
            get
            {
                return this.totalResultsCountField;
            }
            set
            {
                this.totalResultsCountField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("geoname")]
        public geonamesGeoname[] geoname
        {
            get
            {
                return this.geonameField;
            }
            set
            {
                this.geonameField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string style
        {
            get
            {
                return this.styleField;
            }
            set
            {
                this.styleField = value;
            }
        }
    }
    /// <summary>
    /// One search hit. ParseResult reads only name, toponymName, lat, lng, fcode, fcodeName,
    /// countryCode and countryName; the other members are filled when present but nothing in this
    /// file reads them.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeoname
    {

        private string toponymNameField;

        private string nameField;

        /// <summary>
        /// lat and lng are decimal, so an element whose text is not a number makes the whole
        /// deserialisation fail, and ParseResult returns that as ErrorMessage.
        /// </summary>
        private decimal latField;

        private decimal lngField;

        /// <summary>
        /// Unsigned, so a negative or non-numeric id also fails deserialisation of the whole reply.
        /// </summary>
        private uint geonameIdField;

        private string countryCodeField;

        private string countryNameField;

        private string fclField;

        private string fcodeField;

        private string fclNameField;

        private string fcodeNameField;

        /// <summary>
        /// Kept as string, so an empty population element is accepted where a numeric type would
        /// make deserialisation fail.
        /// </summary>
        private string populationField;

        private string asciiNameField;

        private string alternateNamesField;

        /// <summary>
        /// String for the same reason as population: empty or missing elevation text does not break
        /// parsing.
        /// </summary>
        private string elevationField;

        private string continentCodeField;

        /// <summary>
        /// Holds the text code together with its ISO3166-2 attribute; see
        /// geonamesGeonameAdminCode1.
        /// </summary>
        private geonamesGeonameAdminCode1 adminCode1Field;

        private string adminName1Field;

        /// <summary>
        /// Typed object, so XmlSerializer does not convert this content to a specific type;
        /// adminName2 below is declared the same way.
        /// </summary>
        private object adminCode2Field;

        private object adminName2Field;

        /// <summary>
        /// Repeated alternateName elements become items of this array, each with its lang attribute
        /// and its text.
        /// </summary>
        private geonamesGeonameAlternateName[] alternateNameField;

        /// <summary>
        /// Time zone element with offset attributes and text; see geonamesGeonameTimezone.
        /// </summary>
        private geonamesGeonameTimezone timezoneField;

        private geonamesGeonameBbox bboxField;

        /// <summary>
        /// Parsed as decimal; ParseResult does not use it for ordering or filtering.
        /// </summary>
        private decimal scoreField;

        /// <remarks/>
        public string toponymName
        {
            get
            {
                return this.toponymNameField;
            }
            set
            {
                this.toponymNameField = value;
            }
        }

        /// <remarks/>
        public string name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        /// <remarks/>
        public decimal lat
        {
            get
            {
                return this.latField;
            }
            set
            {
                this.latField = value;
            }
        }

        /// <remarks/>
        public decimal lng
        {
            get
            {
                return this.lngField;
            }
            set
            {
                this.lngField = value;
            }
        }

        /// <remarks/>
        public uint geonameId
        {
            get
            {
                return this.geonameIdField;
            }
            set
            {
                this.geonameIdField = value;
            }
        }

        /// <remarks/>
        public string countryCode
        {
            get
            {
                return this.countryCodeField;
            }
            set
            {
                this.countryCodeField = value;
            }
        }

        /// <remarks/>
        public string countryName
        {
            get
            {
                return this.countryNameField;
            }
            set
            {
                this.countryNameField = value;
            }
        }

        /// <remarks/>
        public string fcl
        {
            get
            {
                return this.fclField;
            }
            set
            {
                this.fclField = value;
            }
        }

        /// <remarks/>
        public string fcode
        {
            get
            {
                return this.fcodeField;
            }
            set
            {
                this.fcodeField = value;
            }
        }

        /// <remarks/>
        public string fclName
        {
            get
            {
                return this.fclNameField;
            }
            set
            {
                this.fclNameField = value;
            }
        }

        /// <remarks/>
        public string fcodeName
        {
            get
            {
                return this.fcodeNameField;
            }
            set
            {
                this.fcodeNameField = value;
            }
        }

        /// <remarks/>
        public string population
        {
            get
            {
                return this.populationField;
            }
            set
            {
                this.populationField = value;
            }
        }

        /// <remarks/>
        public string asciiName
        {
            get
            {
                return this.asciiNameField;
            }
            set
            {
                this.asciiNameField = value;
            }
        }

        /// <remarks/>
        public string alternateNames
        {
            get
            {
                return this.alternateNamesField;
            }
            set
            {
                this.alternateNamesField = value;
            }
        }

        /// <remarks/>
        public string elevation
        {
            get
            {
                return this.elevationField;
            }
            set
            {
                this.elevationField = value;
            }
        }

        /// <remarks/>
        public string continentCode
        {
            get
            {
                return this.continentCodeField;
            }
            set
            {
                this.continentCodeField = value;
            }
        }

        /// <remarks/>
        public geonamesGeonameAdminCode1 adminCode1
        {
            get
            {
                return this.adminCode1Field;
            }
            set
            {
                this.adminCode1Field = value;
            }
        }

        /// <remarks/>
        public string adminName1
        {
            get
            {
                return this.adminName1Field;
            }
            set
            {
                this.adminName1Field = value;
            }
        }

        /// <remarks/>
        public object adminCode2
        {
            get
            {
                return this.adminCode2Field;
            }
            set
            {
                this.adminCode2Field = value;
            }
        }

        /// <remarks/>
        public object adminName2
        {
            get
            {
                return this.adminName2Field;
            }
            set
            {
                this.adminName2Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("alternateName")]
        public geonamesGeonameAlternateName[] alternateName
        {
            get
            {
                return this.alternateNameField;
            }
            set
            {
                this.alternateNameField = value;
            }
        }

        /// <remarks/>
        public geonamesGeonameTimezone timezone
        {
            get
            {
                return this.timezoneField;
            }
            set
            {
                this.timezoneField = value;
            }
        }

        /// <remarks/>
        public geonamesGeonameBbox bbox
        {
            get
            {
                return this.bboxField;
            }
            set
            {
                this.bboxField = value;
            }
        }

        /// <remarks/>
        public decimal score
        {
            get
            {
                return this.scoreField;
            }
            set
            {
                this.scoreField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameAdminCode1
    {

        /// <summary>
        /// Mapped to the attribute spelled ISO3166-2; the hyphen cannot appear in a C# name, so the
        /// attribute name is given explicitly.
        /// </summary>
        private string iSO31662Field;

        /// <summary>
        /// XmlText puts the element's own text, the code itself, into Value.
        /// </summary>
        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute("ISO3166-2")]
        public string ISO31662
        {
            get
            {
                return this.iSO31662Field;
            }
            set
            {
                this.iSO31662Field = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameAlternateName
    {
        /// <summary>
        /// From the lang attribute; the alternate name itself is the element text held in Value.
        /// </summary>
        private string langField;
        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string lang
        {
            get
            {
                return this.langField;
            }
            set
            {
                this.langField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameTimezone
    {

        /// <summary>
        /// dstOffset and gmtOffset are attributes of the timezone element, parsed as decimal; the
        /// element text goes to Value.
        /// </summary>
        private decimal dstOffsetField;

        private decimal gmtOffsetField;

        private string valueField;

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal dstOffset
        {
            get
            {
                return this.dstOffsetField;
            }
            set
            {
                this.dstOffsetField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public decimal gmtOffset
        {
            get
            {
                return this.gmtOffsetField;
            }
            set
            {
                this.gmtOffsetField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <remarks/>
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class geonamesGeonameBbox
    {

        /// <summary>
        /// Four edges read from the child elements west, north, east and south; ParseResult does
        /// not use them.
        /// </summary>
        private decimal westField;

        private decimal northField;

        private decimal eastField;

        private decimal southField;

        /// <remarks/>
        public decimal west
        {
            get
            {
                return this.westField;
            }
            set
            {
                this.westField = value;
            }
        }

        /// <remarks/>
        public decimal north
        {
            get
            {
                return this.northField;
            }
            set
            {
                this.northField = value;
            }
        }

        /// <remarks/>
        public decimal east
        {
            get
            {
                return this.eastField;
            }
            set
            {
                this.eastField = value;
            }
        }

        /// <remarks/>
        public decimal south
        {
            get
            {
                return this.southField;
            }
            set
            {
                this.southField = value;
            }
        }
    }    
    #endregion
}
