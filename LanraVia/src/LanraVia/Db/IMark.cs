using System;

namespace LanraVia.Db
{
    /// <summary>
    /// A stored record (waypoint, route, track, map, category, ...) as the lists and the map see it.
    /// </summary>
    public interface IMark
    {
        int Id { get; set; }
        int IdCat { get; set; }
        string Name { get; set; }
        string Info { get; set; }
        string Source { get; set; }
        string Summary { get; set; }
        int Flags { get; set; }
        int Rating { get; set; }
        int Layer { get; set; }
        bool Visible { get; set; }
        /// <summary>
        /// Flag of a list row chosen for a command; not stored.
        /// </summary>
        bool Selected { get; set; }
        DateTime Created { get; set; }
        DateTime Modified { get; set; }
        DateTime DatetimeLocal { get; }
        /// <summary>
        /// Copy that saves as a new record (ids cleared where the record says so).
        /// </summary>
        IMark Clone { get; }
        Links Links { get; set; }
    }

    /// <summary>
    /// A mark with a position: waypoint, route point, track point.
    /// </summary>
    public interface IMarkPoint
    {
        double Lat { get; set; }
        double Lon { get; set; }
        double Alt { get; set; }
        double Course { get; set; }
        double Speed { get; set; }
        DateTime Datetime { get; set; }
        Geo.Coordinate Coordinate { get; set; }
        int IdParent { get; set; }
        int Pos { get; set; }
        double TotalMeters { get; set; }
        double TotalSeconds { get; set; }
    }

    /// <summary>
    /// Style data of a mark: colours, sizes, symbol and style flags.
    /// </summary>
    public interface IMarkStyle
    {
        int Color1 { get; set; }
        int Color2 { get; set; }
        int Size1 { get; set; }
        int Size2 { get; set; }
        string Symbol { get; set; }
        int Flagstyle { get; set; }
        MarkStyleEx MarkStyleEx { get; set; }
    }
}
