// Stands in for the online services the app calls: the program that serves them on 127.0.0.1.
using System;
using System.Threading;

namespace WebServices
{
    internal static class Program
    {
        /// <summary>
        /// Usage: WebServices [port | url]; else env WEBSERVICES_URL, else http://127.0.0.1:5099.
        /// </summary>
        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("WEBSERVICES_URL");
            if (string.IsNullOrWhiteSpace(url))
                url = "http://127.0.0.1:5099";
            else if (int.TryParse(url, out var port))
                url = "http://127.0.0.1:" + port;
            using (var host = WebServicesHost.Start(url, Console.Out))
            {
                Console.WriteLine("Web services stand-in listening on " + host.Url);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
        }
    }
}
