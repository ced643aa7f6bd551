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
        Box,
        GoogleDrive,
    }

    /// <summary>
    /// What an export to a cloud goes to: the provider and the app's database folder there.
    /// </summary>
    public enum eExport
    {
        dropbox_qvd,
        googledrive_qvd,
    }
}
