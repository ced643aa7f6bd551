/*
 * Turns a Google place or geocode JSON reply into search results. ParseResult deserialises the
 * reply into the nested classes below. It builds one waypoint per result with an info text, an
 * icon symbol and a rating-tagged Source, and GetName supplies the display name through a fallback
 * chain. Every status other than OK and ZERO_RESULTS becomes an error message, and any exception
 * is caught and reported the same way.
 */
using Newtonsoft.Json;
using LanraVia.Db;
using LanraVia.Geo;
using System;
using System.Collections.Generic;
using System.Linq;
using static LanraVia.HelperX;

namespace LanraVia.Portal.Google
{
    class Helper
    {
        internal static SearchResults ParseResult(string json, SearchJob thissearch)
        {
            var ret = new SearchResults();
            ret.Marks = new List<IMarkEx>();

            try
            {
                var root = DeserialiseJsonString<Rootobject>(json);
                // A null root leaves an empty result with no error message.
                if (root != null)
                {
                    if (root.status == "OK")
                    {
                        foreach (var rt in root.results)
                        {
                            var info = "";
                            // Info collects the address, vicinity, a positive rating, the type
                            // list, a closure flag and the icon through AddLine. A zero rating,
                            // missing types and open places pass an empty string.
                            HelperX.AddLine(ref info, rt.formatted_address);
                            HelperX.AddLine(ref info, rt.vicinity);
                            HelperX.AddLine(ref info, rt.rating > 0 ? "Rating " + rt.rating.ToString() : "");
                            HelperX.AddLine(ref info, rt.types != null ? string.Join(", ", rt.types) : "");
                            HelperX.AddLine(ref info, rt.permanently_closed ? "permanently_closed" : "");
                            HelperX.AddLine(ref info, rt.icon);
                            // Source encodes the rating times ten in two digits, so 4.3 gives
                            // '@google/43' and no rating gives '@google/00'. Symbol falls back to
                            // 'google' when the result has no icon.
                            var wp = new Waypoint
                            {
                                Name = GetName(rt, thissearch.Phrase),
                                Lat = rt.geometry.location.lat,
                                Lon = rt.geometry.location.lng,
                                Symbol = string.IsNullOrEmpty(rt.icon) ? "google" : rt.icon,
                                Source = "@google/" + (rt.rating * 10).ToString("00"),
                                Info = info,
                            };

                            // override McDonalds icon
                            if (wp.Name.ContainsCaseInvariant("McDonald"))
                            {
                                // For names containing the brand in any case, an embedded image as
                                // base64 text replaces the symbol set above, and Flagstyle becomes
                                // 3.
                                byte[] bytes = HelperX.ReadImageFromResource("LanraVia.Icons.Pois.Misc.mcd64.png");
                                wp.Symbol = bytes.ArrayToBase64String();
                                wp.Flagstyle = 3;
                            }

                            // Coordinate is read, given the formatted address and assigned back,
                            // so the change reaches the waypoint even if the getter returns a
                            // copy.
                            var coo = wp.Coordinate;
                            coo.More.Address = new Address { Default = rt.formatted_address, };
                            wp.Coordinate = coo;
                            
                            ret.Marks.Add(new WaypointEx(wp));
                        }
                    }
                    else if (root.status == "ZERO_RESULTS")
                    {
                        // ZERO_RESULTS leaves ErrorMessage empty rather than null, with no marks.
                        ret.ErrorMessage = "";
                    }
                    else
                    {
                        ret.ErrorMessage = "Error: Google geocode returns: " + root.status + ", " + root.error_message;
                    }
                }
            }
            catch (Exception ex)
            {
                ret.ErrorMessage = HelperX.CreateExeptionMessage(ex);
            }
            return ret;
        }

        /// <summary>
        /// The fallback order is name, then route and locality joined by ', ', then the formatted
        /// address, then vicinity, then the search phrase. Route 'Main St' with locality
        /// 'Springfield' gives 'Main St, Springfield', and if only one of them is present, just
        /// that one is returned.
        /// </summary>
        private static string GetName(Result rt, string phrase)
        {
            if (!string.IsNullOrEmpty(rt.name))
            {
                return rt.name;
            }

            var address_compo = rt.address_components?.FirstOrDefault(c => c.types.Contains("route"));
            var locality = rt.address_components?.FirstOrDefault(c => c.types.Contains("locality"));
            if (locality != null || address_compo != null)
            {
                var ret = "";
                HelperX.AddToString(ref ret, ", ", address_compo?.long_name);
                HelperX.AddToString(ref ret, ", ", locality?.long_name);
                return ret;
            }
            if (!string.IsNullOrEmpty(rt.formatted_address))
            {
                return rt.formatted_address;
            }
            if (!string.IsNullOrEmpty(rt.vicinity))
            {
                return rt.vicinity;
            }
            return phrase;
        }

        /// <summary>
        /// Property names match the JSON keys for Newtonsoft deserialization. Missing keys leave
        /// defaults, so for example rating is 0 and permanently_closed is false.
        /// </summary>
        public class Rootobject
        {
            public Result[] results { get; set; }
            public string status { get; set; }
            public string error_message { get; set; }
        }

        public class Result
        {
            public Address_Components[] address_components { get; set; }
            public string formatted_address { get; set; }
            public Geometry geometry { get; set; }
            public string name { get; set; }
            public string place_id { get; set; }
            public string icon { get; set; }
            public string vicinity { get; set; }
            public bool permanently_closed { get; set; }
            public float rating { get; set; }
            public int user_ratings_total { get; set; }
            public string[] types { get; set; }
        }

        public class Address_Components
        {
            public string long_name { get; set; }
            public string short_name { get; set; }
            public string[] types { get; set; }
        }

        public class Geometry
        {
            public Location location { get; set; }
            public string location_type { get; set; }
        }

        /// <summary>
        /// Float coordinates, assigned to the waypoint's Lat and Lon.
        /// </summary>
        public class Location
        {
            public float lat { get; set; }
            public float lng { get; set; }
        }


    }
}
