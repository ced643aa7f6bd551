using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LanraVia
{
    /// <summary>
    /// All web access of the app. A failed request gives a DownloadResult with IsOk false and an
    /// ErrorMessage; it does not throw.
    /// </summary>
    public static class HelperWeb
    {
        /// <summary>
        /// What the caller wants from the answer: text only, or text parsed as XML.
        /// </summary>
        public enum eWhat { text, xml }

        public class DownloadResult
        {
            public bool IsOk { get; set; }
            /// <summary>
            /// The answer's body; on an HTTP error the error page, never null.
            /// </summary>
            public string ResultAsString { get; set; } = "";
            /// <summary>
            /// Set for eWhat.xml when the answer is well-formed XML.
            /// </summary>
            public XElement ResultAsXml { get; set; }
            public string ErrorMessage { get; set; }
        }

        static Func<bool> _isConnected;

        /// <summary>
        /// The platform tells here how to see whether the device is online.
        /// </summary>
        public static void InitNetStuff(Func<bool> isconnected)
        {
            _isConnected = isconnected;
        }

        static bool IsConnected => _isConnected == null || _isConnected();

        public static Task<DownloadResult> DownloadAsyncResult(string url)
        {
            return DownloadAsyncResult(url, eWhat.text);
        }

        /// <summary>
        /// GET url; headers are extra request headers (e.g. an API token), may be null.
        /// </summary>
        public static async Task<DownloadResult> DownloadAsyncResult(string url, eWhat what, Dictionary<string, string> headers = null)
        {
            try
            {
                if (!IsConnected)
                    return new DownloadResult { ErrorMessage = Localization.AppResources.TextNoInternet };
                using (var request = WebDownloadManager.CreateRequest(HttpMethod.Get, url))
                {
                    if (headers != null)
                        foreach (var header in headers)
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    return await Send(request, what);
                }
            }
            catch (Exception ex)
            {
                return new DownloadResult { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// POSTs content with the given media type, e.g. "application/json".
        /// </summary>
        public static async Task<DownloadResult> DownloadAsyncPost(string url, string content, string mediatype)
        {
            try
            {
                if (!IsConnected)
                    return new DownloadResult { ErrorMessage = Localization.AppResources.TextNoInternet };
                using (var request = WebDownloadManager.CreateRequest(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(content ?? "", Encoding.UTF8, mediatype);
                    return await Send(request, eWhat.text);
                }
            }
            catch (Exception ex)
            {
                return new DownloadResult { ErrorMessage = ex.Message };
            }
        }

        static async Task<DownloadResult> Send(HttpRequestMessage request, eWhat what)
        {
            using (var response = await WebDownloadManager.SendAsync(request))
            {
                var result = new DownloadResult { ResultAsString = await response.Content.ReadAsStringAsync() ?? "" };
                if (!response.IsSuccessStatusCode)
                {
                    result.ErrorMessage = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                    return result;
                }
                result.IsOk = true;
                if (what == eWhat.xml)
                {
                    try
                    {
                        result.ResultAsXml = XElement.Parse(result.ResultAsString);
                    }
                    catch (Exception ex)
                    {
                        result.IsOk = false;
                        result.ErrorMessage = ex.Message;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Copies the answer into stream, reporting the progress. Returns false when progress asks
        /// to cancel; web errors throw.
        /// </summary>
        public static async Task<bool> DownloadFile(string url, Stream stream, ReportProgressDelegate progress = null)
        {
            if (!IsConnected)
                throw new Exception(Localization.AppResources.TextNoInternet);
            using (var request = WebDownloadManager.CreateRequest(HttpMethod.Get, url))
            using (var response = await WebDownloadManager.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long total = response.Content.Headers.ContentLength ?? 0;
                long done = 0;
                var buffer = new byte[81920];
                using (var source = await response.Content.ReadAsStreamAsync())
                {
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await stream.WriteAsync(buffer, 0, read);
                        done += read;
                        if (progress != null && !progress($"{done / 1024} kB", eReportStatus.Busy, total > 0 ? (int)(done * 100 / total) : 0))
                            return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Size of the file at url from the answer's headers; 0 when unknown or on failure.
        /// </summary>
        public static async Task<long> DownloadFileSize(string url)
        {
            try
            {
                if (!IsConnected)
                    return 0;
                using (var request = WebDownloadManager.CreateRequest(HttpMethod.Head, url))
                using (var response = await WebDownloadManager.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    return response.IsSuccessStatusCode ? response.Content.Headers.ContentLength ?? 0 : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
