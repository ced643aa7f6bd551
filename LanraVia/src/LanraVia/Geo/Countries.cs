/*
 * Holds a fixed table of country entries, built once when the class is first used and read through
 * AllCountries. Each entry is a Country whose three text values are set only by its constructor
 * and cannot be changed afterwards. Nothing else in this file acts on the entries.
 */
using System.Collections.Generic;

namespace LanraVia.Geo
{
    /// <summary>
    /// Countries offered as search filter (ISO 3166-1 alpha-2 code, German and English name).
    /// </summary>
    public static class Countries
    {
        /// <summary>
        /// Plain value holder with get-only properties, so an instance keeps the code and names it
        /// was built with.
        /// </summary>
        public class Country
        {
            /// <summary>
            /// In the list below this is always two uppercase letters, and no code appears twice,
            /// so it can serve as a lookup key.
            /// </summary>
            public string Iso { get; }
            public string GermanName { get; }
            public string EnglishName { get; }

            /// <summary>
            /// Stores the arguments as given, with no checks, so null or any other text ends up
            /// unchanged in the properties.
            /// </summary>
            public Country(string iso, string germanname, string englishname)
            {
                Iso = iso;
                GermanName = germanname;
                EnglishName = englishname;
            }
        }

        /// <summary>
        /// The 46 entries are sorted by ISO code, not by either name; for example "Österreich"
        /// stays third under AT. The getter returns the same list instance every time, so an entry
        /// added or removed by one caller is seen by all others.
        /// </summary>
        public static List<Country> AllCountries { get; } = new List<Country>
        {
            new Country("AD", "Andorra", "Andorra"),
            new Country("AR", "Argentinien", "Argentina"),
            new Country("AT", "Österreich", "Austria"),
            new Country("AU", "Australien", "Australia"),
            new Country("BE", "Belgien", "Belgium"),
            new Country("BG", "Bulgarien", "Bulgaria"),
            new Country("BR", "Brasilien", "Brazil"),
            new Country("CA", "Kanada", "Canada"),
            new Country("CH", "Schweiz", "Switzerland"),
            new Country("CN", "China", "China"),
            new Country("CZ", "Tschechien", "Czechia"),
            new Country("DE", "Deutschland", "Germany"),
            new Country("DK", "Dänemark", "Denmark"),
            new Country("EE", "Estland", "Estonia"),
            new Country("EG", "Ägypten", "Egypt"),
            new Country("ES", "Spanien", "Spain"),
            new Country("FI", "Finnland", "Finland"),
            new Country("FR", "Frankreich", "France"),
            new Country("GB", "Vereinigtes Königreich", "United Kingdom"),
            new Country("GR", "Griechenland", "Greece"),
            new Country("HR", "Kroatien", "Croatia"),
            new Country("HU", "Ungarn", "Hungary"),
            new Country("IE", "Irland", "Ireland"),
            new Country("IN", "Indien", "India"),
            new Country("IS", "Island", "Iceland"),
            new Country("IT", "Italien", "Italy"),
            new Country("JP", "Japan", "Japan"),
            new Country("LI", "Liechtenstein", "Liechtenstein"),
            new Country("LT", "Litauen", "Lithuania"),
            new Country("LU", "Luxemburg", "Luxembourg"),
            new Country("LV", "Lettland", "Latvia"),
            new Country("MA", "Marokko", "Morocco"),
            new Country("MX", "Mexiko", "Mexico"),
            new Country("NL", "Niederlande", "Netherlands"),
            new Country("NO", "Norwegen", "Norway"),
            new Country("NZ", "Neuseeland", "New Zealand"),
            new Country("PL", "Polen", "Poland"),
            new Country("PT", "Portugal", "Portugal"),
            new Country("RO", "Rumänien", "Romania"),
            new Country("RS", "Serbien", "Serbia"),
            new Country("SE", "Schweden", "Sweden"),
            new Country("SI", "Slowenien", "Slovenia"),
            new Country("SK", "Slowakei", "Slovakia"),
            new Country("TR", "Türkei", "Türkiye"),
            new Country("US", "Vereinigte Staaten", "United States"),
            new Country("ZA", "Südafrika", "South Africa"),
        };
    }
}
