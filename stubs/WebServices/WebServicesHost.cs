// Stands in for the online services the app calls: the HTTP listener, request/reply and shared helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WebServices
{
    /// <summary>
    /// One request as the app sent it: the host meant (header X-Original-Host, else the Host
    /// header), path and decoded query.
    /// </summary>
    internal class Request
    {
        public string Method;
        public string Host;
        public string Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// All query pairs in order, for repeated keys such as GraphHopper's point=.
        /// </summary>
        public List<KeyValuePair<string, string>> QueryList = new List<KeyValuePair<string, string>>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string BodyText => Encoding.UTF8.GetString(Body);
        public string this[string key] => Query.TryGetValue(key, out var v) ? v : null;

        public double Num(string key, double def = double.NaN)
            => double.TryParse(this[key], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : def;

        public bool HostIs(params string[] hosts) => hosts.Any(h => Host.Equals(h, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Splits "a=1&b=x%20y" into decoded pairs; only the first '=' separates key and value.
        /// </summary>
        public static Dictionary<string, string> ParseQuery(string query, Dictionary<string, string> into = null, List<KeyValuePair<string, string>> list = null)
        {
            into = into ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (query ?? "").TrimStart('?').Split('&'))
            {
                if (part.Length == 0)
                    continue;
                int i = part.IndexOf('=');
                var key = Uri.UnescapeDataString(i < 0 ? part : part.Substring(0, i));
                into[key] = i < 0 ? "" : Uri.UnescapeDataString(part.Substring(i + 1));
                list?.Add(new KeyValuePair<string, string>(key, into[key]));
            }
            return into;
        }
    }

    internal class Reply
    {
        public int Status = 200;
        public string ContentType = "text/plain; charset=utf-8";
        public byte[] Body = new byte[0];

        public static Reply Text(string text, int status = 200, string type = "text/plain")
            => new Reply { Status = status, ContentType = type + "; charset=utf-8", Body = Encoding.UTF8.GetBytes(text) };
        public static Reply Xml(string xml) => Text(xml, 200, "text/xml");
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public static Reply Json(object value, int status = 200) => Text(JsonSerializer.Serialize(value, JsonOptions), status, "application/json");
        public static Reply Bytes(byte[] data, string type) => new Reply { ContentType = type, Body = data };
        public static Reply NotFound(string what) => Text("404 not found: " + what, 404);
    }

    /// <summary>
    /// Serves all service families on one local URL until disposed.
    /// </summary>
    public sealed class WebServicesHost : IDisposable
    {
        static readonly Func<Request, Reply>[] Services = { Portals.Handle, Weather.Handle, Maps.Handle, Navi.Handle };

        readonly HttpListener _listener = new HttpListener();
        readonly TextWriter _log;
        public string Url { get; }

        WebServicesHost(string url, TextWriter log)
        {
            Url = url.TrimEnd('/');
            _log = log;
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        /// <summary>
        /// Starts listening at url (e.g. http://127.0.0.1:5099); port 0 takes a free port.
        /// </summary>
        public static WebServicesHost Start(string url, TextWriter log = null)
        {
            var uri = new Uri(url);
            var port = uri.Port;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            return new WebServicesHost($"http://{uri.Host}:{port}", log);
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        }

        void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var raw = req.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            // One local listener answers for every service family. The host that was meant comes
            // from X-Original-Host when that header is present, else from the URL this listener
            // was reached on. The real services each answer on their own host.
            var request = new Request
            {
                Method = req.HttpMethod,
                Host = req.Headers["X-Original-Host"] ?? req.Url.Host,
                Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)),
            };
            Request.ParseQuery(q < 0 ? "" : raw.Substring(q + 1), request.Query, request.QueryList);
            foreach (string key in req.Headers.AllKeys)
                request.Headers[key] = req.Headers[key];
            using (var body = new MemoryStream())
            {
                req.InputStream.CopyTo(body);
                request.Body = body.ToArray();
            }
            Reply reply;
            try
            {
                // No key or rate limit is checked here beyond what each handler tests itself. A
                // handler that throws gives a plain-text 500 carrying the exception's message.
                reply = Services.Select(s => s(request)).FirstOrDefault(r => r != null) ?? Reply.NotFound(request.Host + request.Path);
            }
            catch (Exception ex)
            {
                reply = Reply.Text("500 " + ex.Message, 500);
            }
            lock (this)
                _log?.WriteLine($"{request.Method} {request.Host}{raw} -> {reply.Status}");
            var resp = ctx.Response;
            try
            {
                resp.StatusCode = reply.Status;
                resp.ContentType = reply.ContentType;
                resp.ContentLength64 = reply.Body.Length;
                if (request.Method != "HEAD")
                    resp.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                resp.Close();
            }
            catch (Exception)
            {
                resp.Abort();
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Geometry and number formats shared by the services.
    /// </summary>
    internal static class Geo
    {
        public static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            const double r = 6371000;
            double dlat = (lat2 - lat1) * Math.PI / 180, dlon = (lon2 - lon1) * Math.PI / 180;
            double a = Math.Sin(dlat / 2) * Math.Sin(dlat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dlon / 2) * Math.Sin(dlon / 2);
            return 2 * r * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        public static double Bearing(double lat1, double lon1, double lat2, double lon2)
        {
            double p1 = lat1 * Math.PI / 180, p2 = lat2 * Math.PI / 180, dl = (lon2 - lon1) * Math.PI / 180;
            var b = Math.Atan2(Math.Sin(dl) * Math.Cos(p2), Math.Cos(p1) * Math.Sin(p2) - Math.Sin(p1) * Math.Cos(p2) * Math.Cos(dl));
            return (b * 180 / Math.PI + 360) % 360;
        }

        public static string F(double d, string format = "0.#####") => d.ToString(format, CultureInfo.InvariantCulture);

        public static double[] Numbers(string text)
            => (text ?? "").Split(new[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();

        public static string Esc(string s) => System.Security.SecurityElement.Escape(s ?? "");
    }
}
