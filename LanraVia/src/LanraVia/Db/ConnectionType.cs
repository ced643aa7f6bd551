namespace LanraVia.Db
{
    /// <summary>
    /// Kind of a stored Connection, kept in its Flags.
    /// </summary>
    public enum ConnectionType
    {
        None = 0,
        DropBox = 1,
        OneDrive = 2,
        Ftp = 3,
    }
}
