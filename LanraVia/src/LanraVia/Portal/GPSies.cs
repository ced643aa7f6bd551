/*
 * Searches the GPSies track API around a centre point and turns the XML answer into TrackEx marks
 * that carry only summary text and a download link. Search builds the request URL, downloads it
 * and hands the text to ParseResult. Each parsed track gets the TrackFullDataFromSource flag and
 * its download link as Source, which tells OnlinePortal.DownloadFullData to fetch the points
 * later. FullDataDownloaded then parses that download into one segment and clears the flag and the
 * Source.
 */
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Portal.Geonames;
using LanraVia.Portal.Xml;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace LanraVia.Portal
{
    public class GPSies : IOnlinePortal
    {
        /// <summary>
        /// The track's fileId is appended to this to form the browser link shown in the track info.
        /// </summary>
        private const string UrlMap = "http://www.gpsies.com/map.do?fileId=";
        private const string ApiKey = "YOUR_GPSIES_API_KEY";
        /// <summary>
        /// Search appends its query parameters to this base, which already carries the key.
        /// </summary>
        private const string UrlApi = "http://www.gpsies.com/api.do?key=" + ApiKey;


        public string Description => "Online den GPSies-Server nach Tracks durchsuchen";
        /// <summary>
        /// A new list is built on each get. The first entry has a null Key, so Search adds no
        /// trackTypes filter for it; every other key is sent in lower case.
        /// </summary>
        public List<Category> Categories

        {
            get
            {
                return new List<Category>()
                {
                    new Category(){Key=null,Label="All"},
                    new Category(){Key="Trekking"},
                    new Category(){Key="Walking"},
                    new Category(){Key="Jogging"},
                    new Category(){Key="Skating"},
                    new Category(){Key="Crossskating"},
                    new Category(){Key="Biking"},
                    new Category(){Key="Racingbike"},
                    new Category(){Key="Mountainbiking"},
                    new Category(){Key="Motorbiking"},
                    new Category(){Key="Car"},
                    new Category(){Key="Riding"},
                    new Category(){Key="Canoeing"},
                    new Category(){Key="Boating"},
                    new Category(){Key="Climbing"},
                    new Category(){Key="Flying"},
                    new Category(){Key="Train"},
                    new Category(){Key="SkiingAlpine"},
                    new Category(){Key="SkiingNordic"},
                    new Category(){Key="Wintersports"},
                    new Category(){Key="Geocaching"},
                    new Category(){Key="Miscellaneous"},
                };
            }
        }


        #region not used
        public List<Category> Categories2 => null;

        public string Label2 => string.Empty;
        #endregion not used

        /// <summary>
        /// Explicit interface implementation, so it can only be called through IOnlinePortal.
        /// </summary>
        async Task<SearchResults> IOnlinePortal.Search(SearchJob thissearch)
        {
            var urltemplate = "&lat={0}&lon={1}&perimeter={2}&limit={3}&filetype=kompass";
            // Converts metres to kilometres for the perimeter parameter; for example, 5000 m gives
            // 5.
            var perimeterkm = thissearch.Radius_meter / 1000;
            var url = UrlApi + string.Format(urltemplate,
                thissearch.Center.Latitude.FormatDouble5US(),
                thissearch.Center.Longitude.FormatDouble5US(),
                perimeterkm.FormatDouble5US(),
                thissearch.MaxResults);
            // Key and Phrase are appended without escaping; the whole URL is escaped once
            // afterwards.
            if (!string.IsNullOrEmpty(thissearch.Key))
                url += "&trackTypes=" + thissearch.Key.ToLower();
            if (!string.IsNullOrEmpty(thissearch.Phrase))
                url += "&searchText=" + thissearch.Phrase;
            thissearch.Url = Uri.EscapeUriString(url);

            var download = await HelperWeb.DownloadAsyncResult(thissearch.Url, HelperWeb.eWhat.text);
            SearchResults results;
            // A failed download gives a result that holds only the error message; the Tag is
            // copied in both cases so the caller can match the answer to its request.
            if (download.IsOk)
                results = ParseResult(download.ResultAsString, thissearch);
            else results = new SearchResults() { ErrorMessage = download.ErrorMessage };
            results.Tag = thissearch.Tag;

            return results;
        }

        /// <summary>
        /// Marks starts as an empty list, so even a failed parse returns a non-null list. Any
        /// exception, including a deserialisation error that is re-thrown, becomes ErrorMessage,
        /// and the tracks parsed before it remain in Marks.
        /// </summary>
        private SearchResults ParseResult(string xml, SearchJob thissearch)
        {
            var res = new SearchResults();
            res.Marks = new List<IMarkEx>();
            try
            {
                var data = HelperX.DeserialiseXmlString<Portal.Xml.gpsies>(xml, out Exception exception);
                if (exception != null)
                    throw exception;

                foreach (var t in data.tracks)
                {
                    var hstring = Geo.Units.ToStringDist(t.trackLengthM);

                    var track = new Db.Track { Name = t.title };
                    // The flag together with Source marks the track as incomplete;
                    // DownloadFullData later loads its points from Source.
                    track.Flags = (int)eFlagUse.TrackFullDataFromSource;
                    track.Source = t.downloadLink;

                    var info = "TrackLength: " + hstring + " / #" + t.countTrackpoints + "\n" +
                        "Description: " + t.description + "\n" +
                        "Country: " + t.startPointCountry + (t.startPointCountry != t.endPointCountry ? "-" + t.endPointCountry : "") + "\n" +
                        "Alt min/max/diff: " + t.altitudeMinHeightM + "m / " + t.altitudeMaxHeightM + "m / " + t.altitudeDifferenceM + "m" + "\n" +
                        "Ascent/decent: " + t.totalAscentM + "m / " + t.totalDescentM + "m" + "\n" +
                        "GPSies Info: " + (UrlMap + t.fileId).HtmlLink();
                    if (!string.IsNullOrEmpty(t.externalLink))
                        info += "\nExternal Info: " + t.externalLink.HtmlLink();
                    track.Info = info.ToHtml();

                    track.Summary = hstring;
                    res.Marks.Add(new TrackEx(track));
                }
            }
            catch (Exception e)
            {
                res.ErrorMessage = HelperX.CreateExeptionMessage(e, true);
            }
            return res;
        }
        /// <summary>
        /// Expects one point per line as "lat,lon,alt", and any line without exactly three
        /// comma-separated fields is skipped; for example, "48.1,11.5,520" gives Lat 48.1, Lon
        /// 11.5, Alt 520. Returns null on success or an error message on failure, which is how
        /// OnlinePortal.FullDataDownloaded decides the outcome.
        /// </summary>
        internal static string FullDataDownloaded(IMarkEx markex, string data)
        {
            try
            {
                var seg = new Segment();
                foreach (var datarow in data.Split('\n')) // lines
                {
                    var items = datarow.Split(',');
                    if (items != null && items.Length == 3)
                    {
                        var p = new Db.Trackpoint { Lat = Geo.Units.StringToDouble(items[0]), Lon = Geo.Units.StringToDouble(items[1]), Alt = Geo.Units.StringToDouble(items[2]) };
                        seg.Add(p);
                    }
                }
                // The existing track is replaced by a single segment, and clearing Flags and
                // Source marks the data as complete so it is not downloaded again.
                markex.Track = new Segments { seg };
                markex.Mark.Flags = 0;
                markex.Mark.Source = null;
                markex.NeedRecalc = true;
                return null;
            }
            catch (Exception e)
            {
                return HelperX.CreateExeptionMessage(e, false);
            }
        }
    }
}
