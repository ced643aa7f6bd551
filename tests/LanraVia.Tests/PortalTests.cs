/*
 * Checks that a Nominatim search job sent to an address where nothing listens comes back with an
 * error flag and its tag, rather than throwing. The web services setting is pointed at a closed
 * local port for the test and restored in finally, so other tests keep their address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LanraVia.Portal;
using Xunit;

namespace LanraVia.Tests
{
    [Collection("WebServices")]
    public class PortalTests
    {
        /// <summary>
        /// A port on 127.0.0.1 that nothing listens on.
        /// </summary>
        static int ClosedPort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener then leaves that port
            // with no listener.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task PortalSearchAgainstUnreachableServiceReportsErrorInsteadOfThrowing()
        {
            // The previous value is kept so it can be restored, including null when it was unset.
            var old = Environment.GetEnvironmentVariable(WebDownloadManager.WebServicesSetting);
            Environment.SetEnvironmentVariable(WebDownloadManager.WebServicesSetting, $"http://127.0.0.1:{ClosedPort()}");
            try
            {
                var job = new SearchJob(eSearchWhere.Nominatim) { Phrase = "Berlin", Tag = "job1" };
                var result = await MultiSearch.AsyncSearchJob(job, null);

                Assert.True(result.HasError);
                Assert.False(result.HasResult);
                // The job's Tag is carried over to the result even on error.
                Assert.Equal("job1", result.Tag);
            }
            finally
            {
                Environment.SetEnvironmentVariable(WebDownloadManager.WebServicesSetting, old);
            }
        }
    }
}
