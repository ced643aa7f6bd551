using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Log;
using System.Net.Http;
using LanraVia.Settings;
using LanraVia.Rdp;
using LanraVia.Device;
using LanraVia.Settings.ReadOnly;

namespace LanraVia.Navi {
    /// <summary>
    /// Holds the Google API key constant.
    /// </summary>
    public class GoogleApi {
        public const string KEY = "YOUR_GOOGLE_API_KEY";

    }
}
