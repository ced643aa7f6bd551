/*
 * Builds the JSON body of a GraphHopper route request that uses a custom model. The nested classes
 * mirror the request fields. GetJson fills them only when the profile has the prefer-unpaved
 * option and otherwise returns an empty string, so callers can tell whether a custom request
 * applies.
 */
using Newtonsoft.Json;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi.Profiles;
using System;
using System.Collections.Generic;

namespace LanraVia.Navi {

    public class GraphhopperCustom {

        public class Rootobject {
            public double[,] points { get; set; } //required if points_encoded == false  swap lon+lat!
            public string profile { get; set; }         //required fe "car"
            [JsonProperty("ch.disable")]
            public bool chdisable { get; set; }         //required  ch.disable=true
            public string[] point_hints { get; set; }   //optional
            public string[] snap_preventions { get; set; } //optional
            public string locale { get; set; }          //optional (results text)
            public bool? elevation { get; set; }         //optional
            public bool? points_encoded { get; set; }    //optional (default false) (no elevation support)
            public Custom_Model custom_model { get; set; }


            /// <summary>
            /// Surface details are requested by default on every request.
            /// </summary>
            public string[] details { get; set; } = new string[] { "surface" };
        }

        public class Custom_Model {
            public Speed[] speed { get; set; }
            public Priority[] priority { get; set; }
            public int distance_influence { get; set; }
        }

        public class Priority {
            [JsonProperty("if")]
            public string _if { get; set; }
            public string else_if { get; set; }
            public float multiply_by { get; set; }
            public int limit_to { get; set; }
        }

        public class Speed {
            [JsonProperty("if")]
            public string _if { get; set; }
            public float multiply_by { get; set; }
            public int limit_to { get; set; }
        }



        /// <summary>
        /// Points are written as lon, lat pairs in waypoint order. The car profile is used with CH
        /// disabled. Priority multipliers below 1 make big roads less attractive: motorway and
        /// trunk get 0.1, primary 0.2 and secondary 0.3, while gravel keeps 1.
        /// </summary>
        public static string GetJson(List<RouteWaypoint> rwps, Profile profile) {

            if(profile.HasOption(MoreOptionFlags.OptionPrefereUnpaved)) {
                var points = new double[rwps.Count, 2];
                for(var p = 0; p < rwps.Count; p++) {
                    points[p, 0] = rwps[p].Lon;
                    points[p, 1] = rwps[p].Lat;
                }

                var json = new GraphhopperCustom.Rootobject {
                    points = points,
                    points_encoded = false,
                    elevation = true,
                    profile = "car",    //speed calc by custom model, other profiles dont have  hurryness so far
                    chdisable = true,

                    custom_model = new Custom_Model {
                        priority = new Priority[]{
                            new Priority{_if="surface == GRAVEL", multiply_by=1f },
                            new Priority{_if="road_class == MOTORWAY || road_class == TRUNK", multiply_by=0.1f },// fe Autobahn, fast explizit rules
                            new Priority{_if="road_class == PRIMARY", multiply_by=0.2f },// fe Bundestraße,  fast explizit rules
                            new Priority{_if="road_class == SECONDARY", multiply_by=0.3f },// fe Landesstraße, fast explizit rules
                        }
                    }
                };

                // Ignore drops fields left at their default, such as the null speed list,
                // distance_influence 0 and limit_to 0. points_encoded false stays, since the
                // default of a nullable bool is null.
                return HelperX.SerialiseJsonString<GraphhopperCustom.Rootobject>(json, false, Formatting.Indented, DefaultValueHandling.Ignore);
            }

            return string.Empty;
        }
    }
}
