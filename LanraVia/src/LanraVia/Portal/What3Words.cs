/*
 * Recognises what3words addresses in text and resolves one into a single waypoint through the
 * what3words convert-to-coordinates API. IsWhat3Word is only a pattern check; Search does not call
 * it and sends whatever phrase it gets, after trimming spaces and leading slashes.
 */
using LanraVia.Db;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanraVia.Portal
{
    /// <summary>
    /// what3words addresses ("///index.home.raft" or "index.home.raft"): recognition, and the
    /// coordinate of an address from the what3words service.
    /// </summary>
    public class What3Words : IOnlinePortal
    {
        const string UrlApi = "https://api.what3words.com/v3/convert-to-coordinates?key={0}&words={1}";
        const string ApiKey = "YOUR_WHAT3WORDS_API_KEY";

        /// <summary>
        /// \p{L} accepts letters of any script, so digits, spaces or a fourth word make the match
        /// fail; the anchors require the whole trimmed text to fit.
        /// </summary>
        static readonly Regex _regex = new Regex(@"^(///)?\p{L}+\.\p{L}+\.\p{L}+$");

        /// <summary>
        /// Three words joined by dots, with an optional leading "///".
        /// </summary>
        public static bool IsWhat3Word(string text)
        {
            return !string.IsNullOrEmpty(text) && _regex.IsMatch(text.Trim());
        }

        public string Description => "what3words";
        public List<Category> Categories { get; } = new List<Category>();
        public List<Category> Categories2 => null;
        public string Label2 => string.Empty;

        public async Task<SearchResults> Search(SearchJob thissearch)
        {
            // Trimming first lets TrimStart remove the slashes of "///index.home.raft" even when
            // spaces come before them; the words are then URL-escaped for the query.
            var words = (thissearch.Phrase ?? "").Trim().TrimStart('/');
            var download = await HelperWeb.DownloadAsyncResult(string.Format(UrlApi, ApiKey, Uri.EscapeDataString(words)), HelperWeb.eWhat.text);
            var results = new SearchResults();
            if (!download.IsOk)
                results.ErrorMessage = download.ErrorMessage;
            else
            {
                try
                {
                    var answer = HelperX.DeserialiseJsonString<Answer>(download.ResultAsString);
                    // Only an answer with coordinates gives a mark, named with the returned words
                    // behind "///" and carrying the nearest place as info; otherwise the service's
                    // error message is reported, or a fixed text if there is none.
                    if (answer?.coordinates != null)
                        results.Marks.Add(new WaypointEx(new Waypoint
                        {
                            Name = "///" + answer.words,
                            Info = answer.nearestPlace,
                            Lat = answer.coordinates.lat,
                            Lon = answer.coordinates.lng,
                            Source = "@what3words",
                        }, null));
                    else
                        results.ErrorMessage = answer?.error?.message ?? "what3words: no answer";
                }
                catch (Exception ex)
                {
                    results.ErrorMessage = HelperX.CreateExeptionMessage(ex);
                }
            }
            // The job's Tag is copied back in every outcome, error or not.
            results.Tag = thissearch.Tag;
            return results;
        }

        class Answer
        {
            public string words { get; set; }
            public string nearestPlace { get; set; }
            public LatLng coordinates { get; set; }
            public Error error { get; set; }
        }

        class LatLng
        {
            public double lat { get; set; }
            public double lng { get; set; }
        }

        class Error
        {
            public string code { get; set; }
            public string message { get; set; }
        }
    }
}
