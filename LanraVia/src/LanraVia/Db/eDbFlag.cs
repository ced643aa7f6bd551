namespace LanraVia.Db
{
    /// <summary>
    /// Flags of a database record (IMark.Flags) for the data's own handling.
    /// </summary>
    public enum eDbFlag
    {
        /// <summary>An ordinary record (e.g. a measurement saved as a route).</summary>
        none = 0,
    }
}
