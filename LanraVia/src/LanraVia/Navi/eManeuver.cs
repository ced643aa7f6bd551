/*
 * Maneuver kinds of a route point as a byte-backed enum whose members take consecutive values from
 * 0.
 */
namespace LanraVia.Navi
{
    /// <summary>
    /// Maneuver type of a route point. Stored in one byte of RouteWaypoint.Maneuver, so values stay below 256.
    /// </summary>
    public enum eManeuver : byte
    {
        error = 0,
        /// <summary>
        /// Each member counts up by one from the one before, so Straight is 1 and Start is 3;
        /// inserting or reordering a member shifts the stored value of every later member.
        /// </summary>
        Straight, ViaPoint, Start, Destination, IntermidiateDest,
        Left, SharpLeft, HalfLeft, KeepLeft, ForkLeft, RampLeft, SplitLeft, UTurnLeft,
        Right, SharpRight, HalfRight, KeepRight, ForkRight, RampRight, SplitRight, UTurnRight,
        u_turn, Merge, Ferry, FerryTrain,
        RoundAbout,
        RoundAboutRight1, RoundAboutRight2, RoundAboutRight3, RoundAboutRight4, RoundAboutRight5,
        RoundAboutLeft1, RoundAboutLeft2, RoundAboutLeft3, RoundAboutLeft4, RoundAboutLeft5,
        RoundAboutRight0130, RoundAboutRight0300, RoundAboutRight0430, RoundAboutRight0730, RoundAboutRight0900, RoundAboutRight1030, RoundAboutRight1200,
        RoundAboutLeft0130, RoundAboutLeft0300, RoundAboutLeft0430, RoundAboutLeft0730, RoundAboutLeft0900, RoundAboutLeft1030, RoundAboutLeft1200,
        CompassGrey, CompassGreen, CompassYellow, CompassRed,
    }
}
