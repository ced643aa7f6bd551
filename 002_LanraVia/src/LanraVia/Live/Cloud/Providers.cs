namespace LanraVia.Live.Cloud
{
    /// <summary>
    /// Cloud storage providers a Connection can point at.
    /// </summary>
    public enum Providers
    {
        None,
        DropBox,
        OneDrive,
        Ftp,
    }
}
