// Stands in for the online services the app calls: the places, POIs and packages the stand-in ships.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WebServices
{
    internal class Place
    {
        public string name { get; set; }
        public double lat { get; set; }
        public double lon { get; set; }
        public string country { get; set; }
        public string type { get; set; }
        public long population { get; set; }
        public string wikidata { get; set; }
    }

    internal class Poi
    {
        public string name { get; set; }
        public double lat { get; set; }
        public double lon { get; set; }
        public Dictionary<string, string> tags { get; set; }
        public string Tag(string k) => tags != null && tags.TryGetValue(k, out var v) ? v : null;
    }

    internal static class Data
    {
        static readonly System.Reflection.Assembly Asm = typeof(Data).Assembly;

        /// <summary>
        /// The data files start with a // comment line.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };

        public static readonly List<Place> Places = Load<List<Place>>("data/places.json");
        public static readonly List<Poi> Pois = Load<List<Poi>>("data/pois.json");

        public static T Load<T>(string name) => JsonSerializer.Deserialize<T>(Read(name), JsonOptions);

        public static byte[] Read(string name)
        {
            using (var s = Asm.GetManifestResourceStream(name))
            {
                if (s == null)
                    return null;
                var m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>
        /// The shipped files under data/prefix (resource names).
        /// </summary>
        public static IEnumerable<string> Files(string prefix) => Asm.GetManifestResourceNames().Where(n => n.StartsWith("data/" + prefix, StringComparison.Ordinal));

        public static bool Matches(string name, string phrase, bool startswith = false)
        {
            if (string.IsNullOrWhiteSpace(phrase))
                return true;
            phrase = phrase.Trim();
            return startswith ? name.StartsWith(phrase, StringComparison.OrdinalIgnoreCase) : name.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static Place Nearest(double lat, double lon)
            => Places.OrderBy(p => Geo.Distance(lat, lon, p.lat, p.lon)).First();

        public static readonly Dictionary<string, string> CountryNames = new Dictionary<string, string>
        {
            ["DE"] = "Germany", ["AT"] = "Austria", ["CH"] = "Switzerland", ["FR"] = "France", ["NL"] = "Netherlands",
            ["CZ"] = "Czechia", ["IT"] = "Italy", ["ES"] = "Spain", ["GB"] = "United Kingdom",
        };

        public static string CountryName(string code) => CountryNames.TryGetValue(code ?? "", out var n) ? n : code;
    }
}
