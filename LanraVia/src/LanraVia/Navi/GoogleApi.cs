/*
 * Exposes a single public constant holding a Google API key string.
 */
using LanraVia.Db;
using LanraVia.Geo;
using System.Net.Http;

namespace LanraVia.Navi {
    public class GoogleApi {
        public const string KEY = "YOUR_GOOGLE_API_KEY";

    }
}
