/*
 * Maps a maneuver type to the name of the symbol drawn for it. Several types share one symbol:
 * sharp turns use the plain turn, keep and fork use the half turn, and a via point uses straight.
 * Start, destination and intermediate destination take the symbol of the matching default waypoint
 * style, so they follow the style settings rather than a fixed name. Any type without a case falls
 * back to the grey compass symbol.
 */
using LanraVia.Db;
using LanraVia.Db.Style;

namespace LanraVia.Navi {
    public class ManeuverSymbols {

        /// <summary>
        /// Holds no state, so the same maneuver always yields the same name unless the default
        /// styles change. Fixed names are returned as literals, and only the three waypoint cases
        /// consult DefaultStyles.
        /// </summary>
        public static string GetSymbol(eManeuver maneuver) {
            switch(maneuver) {
                case eManeuver.Straight:                return "navdir_straight";
                case eManeuver.ViaPoint:                return "navdir_straight";
                case eManeuver.Start:                   return DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteStartWpStyle).Symbol;
                case eManeuver.Destination:             return DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteDestinationWpStyle).Symbol;
                case eManeuver.IntermidiateDest:        return DefaultStyles.GetDefaultStyle(DefaultStyles.StyleTypes.RouteWpStyle).Symbol;
                case eManeuver.Left:                    return "navdir_left";
                case eManeuver.SharpLeft:               return "navdir_left";
                case eManeuver.HalfLeft:                return "navdir_halfleft";
                case eManeuver.KeepLeft:                return "navdir_halfleft";
                case eManeuver.ForkLeft:                return "navdir_halfleft";
                case eManeuver.Right:                   return "navdir_right";
                case eManeuver.SharpRight:              return "navdir_right";
                case eManeuver.HalfRight:               return "navdir_halfright";
                case eManeuver.KeepRight:               return "navdir_halfright";
                case eManeuver.ForkRight:               return "navdir_halfright";
                case eManeuver.UTurnRight:              return "navdir_uturn_r";
                case eManeuver.UTurnLeft:               return "navdir_uturn_l";
                // The plain roundabout has its own symbol. The numbered variants 1 to 5 map to
                // names with the same digit and an _l or _r suffix.
                case eManeuver.RoundAbout:              return "navdir_round";
                case eManeuver.RoundAboutLeft1:         return "navdir_round1_l";
                case eManeuver.RoundAboutLeft2:         return "navdir_round2_l";
                case eManeuver.RoundAboutLeft3:         return "navdir_round3_l";
                case eManeuver.RoundAboutLeft4:         return "navdir_round4_l";
                case eManeuver.RoundAboutLeft5:         return "navdir_round5_l";
                case eManeuver.RoundAboutRight1:        return "navdir_round1_r";
                case eManeuver.RoundAboutRight2:        return "navdir_round2_r";
                case eManeuver.RoundAboutRight3:        return "navdir_round3_r";
                case eManeuver.RoundAboutRight4:        return "navdir_round4_r";
                case eManeuver.RoundAboutRight5:        return "navdir_round5_r";
                // In the clock-position variants, the time in the enum name maps to the same
                // digits in the symbol name, so RoundAboutRight0130 gives rb_r_0130.
                case eManeuver.RoundAboutRight0130:     return "rb_r_0130";
                case eManeuver.RoundAboutRight0300:     return "rb_r_0300";
                case eManeuver.RoundAboutRight0430:     return "rb_r_0430";
                case eManeuver.RoundAboutRight0730:     return "rb_r_0730";
                case eManeuver.RoundAboutRight0900:     return "rb_r_0900";
                case eManeuver.RoundAboutRight1030:     return "rb_r_1030";
                case eManeuver.RoundAboutRight1200:     return "rb_r_1200";
                case eManeuver.RoundAboutLeft0130:      return "rb_l_0130";
                case eManeuver.RoundAboutLeft0300:      return "rb_l_0300";
                case eManeuver.RoundAboutLeft0430:      return "rb_l_0430";
                case eManeuver.RoundAboutLeft0730:      return "rb_l_0730";
                case eManeuver.RoundAboutLeft0900:      return "rb_l_0900";
                case eManeuver.RoundAboutLeft1030:      return "rb_l_1030";
                case eManeuver.RoundAboutLeft1200:      return "rb_l_1200";
                // Ramps and splits use separate exit and split symbols for each side.
                case eManeuver.RampLeft:                return "navdir_exit_l";
                case eManeuver.RampRight:               return "navdir_exit_r";
                case eManeuver.SplitLeft:               return "navdir_split_l";
                case eManeuver.SplitRight:              return "navdir_split_r";
                // Compass colours map one to one onto their own symbols.
                case eManeuver.CompassGrey:             return "navdir_grey";
                case eManeuver.CompassRed:              return "navdir_red";
                case eManeuver.CompassYellow:           return "navdir_yellow";
                case eManeuver.CompassGreen:            return "navdir_green";
            }

            // Reached for any value without a case, including enum members added later.
            return "navdir_grey";
        }
    }
}
