using System;
using WebServices;
using Xunit;

namespace LanraVia.Tests
{
    /// <summary>
    /// Starts the web services stand-in (stubs/WebServices) in this process on a free port of
    /// 127.0.0.1 and points the app's web access at it (LANRAVIA_WEBSERVICES). Test classes that
    /// go online join with [Collection("WebServices")].
    /// </summary>
    public sealed class WebServicesFixture : IDisposable
    {
        readonly WebServicesHost _host;

        public WebServicesFixture()
        {
            _host = WebServicesHost.Start("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable(WebDownloadManager.WebServicesSetting, _host.Url);
        }

        public string Url => _host.Url;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(WebDownloadManager.WebServicesSetting, null);
            _host.Dispose();
        }
    }

    [CollectionDefinition("WebServices")]
    public class WebServicesCollection : ICollectionFixture<WebServicesFixture>
    {
    }
}
