using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LanraVia
{
    /// <summary>
    /// Sends the web requests of HelperWeb. With the setting LANRAVIA_WEBSERVICES (environment
    /// variable, e.g. "http://127.0.0.1:5099") every request goes to that local web services
    /// stand-in instead: scheme, host and port are replaced by the setting, path and query stay,
    /// and the host meant is passed in the header X-Original-Host.
    /// </summary>
    public static class WebDownloadManager
    {
        public const string WebServicesSetting = "LANRAVIA_WEBSERVICES";
        public const string OriginalHostHeader = "X-Original-Host";

        public static HttpRequestMessage CreateRequest(HttpMethod method, string url)
        {
            var uri = new Uri(url);
            var standin = Environment.GetEnvironmentVariable(WebServicesSetting);
            HttpRequestMessage request;
            if (string.IsNullOrWhiteSpace(standin))
                request = new HttpRequestMessage(method, uri);
            else
            {
                request = new HttpRequestMessage(method, new Uri(standin.Trim().TrimEnd('/') + uri.PathAndQuery));
                request.Headers.Add(OriginalHostHeader, uri.Host);
            }
            // Services such as Nominatim and api.met.no refuse requests without a user agent.
            request.Headers.TryAddWithoutValidation("User-Agent", "LanraVia");
            return request;
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, CancellationToken cancellationtoken = default(CancellationToken))
        {
            return MyHttpClient.Get(true).SendAsync(request, completion, cancellationtoken);
        }
    }
}
