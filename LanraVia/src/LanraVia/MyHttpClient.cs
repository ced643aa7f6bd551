using System.Net;
using System.Net.Http;

namespace LanraVia
{
    /// <summary>
    /// Hands out the HttpClient all web access uses. The platform may supply its own (native
    /// handler) through InitNative; otherwise a managed one is made.
    /// </summary>
    public class MyHttpClient
    {
        public delegate HttpClient CreateHttpClientDelegate(bool autodecompress);

        static CreateHttpClientDelegate _createNative;
        static HttpClient _client;
        static HttpClient _clientDecompress;
        static readonly object _lock = new object();

        public static void InitNative(CreateHttpClientDelegate createnative)
        {
            lock (_lock)
            {
                _createNative = createnative;
                _client = null;
                _clientDecompress = null;
            }
        }

        /// <summary>
        /// One shared client per decompression mode, made on first use.
        /// </summary>
        public static HttpClient Get(bool autodecompress)
        {
            lock (_lock)
            {
                if (autodecompress)
                    return _clientDecompress ?? (_clientDecompress = Create(true));
                return _client ?? (_client = Create(false));
            }
        }

        static HttpClient Create(bool autodecompress)
        {
            if (_createNative != null)
                return _createNative(autodecompress);
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = autodecompress ? DecompressionMethods.GZip | DecompressionMethods.Deflate : DecompressionMethods.None
            };
            return new HttpClient(handler);
        }
    }
}
