using System;

namespace LanraVia.Db
{
    /// <summary>
    /// What an external device or cloud account can take or deliver.
    /// </summary>
    [Flags]
    public enum Capabilities
    {
        UploadWP = 0x1,
        UploadRoutes = 0x2,
        UploadTracks = 0x4,
        UploadMaps = 0x8,
        UploadDatabases = 0x10,
        DownloadWP = 0x100,
        DownloadRoutes = 0x200,
        DownloadTracks = 0x400,
        DownloadTcx = 0x800,
        DownloadFit = 0x1000,
        DownloadPhotos = 0x2000,
        DownloadDatabases = 0x4000,
    }

    /// <summary>
    /// Login state of a cloud account.
    /// </summary>
    public enum ConnectionStatus
    {
        NotConnected,
        Connected,
    }

    /// <summary>
    /// A cloud account used as external data provider; it needs a login first.
    /// </summary>
    public interface ICloudServices
    {
        ConnectionStatus Status { get; }
        /// <summary>Logs in to the account.</summary>
        System.Threading.Tasks.Task<bool> Connect();
        /// <summary>Account name and free space, for the user.</summary>
        System.Threading.Tasks.Task<string> GetAccountInfo();
        /// <summary>Logs in and prepares the folder for an export; progress tells what happens.</summary>
        System.Threading.Tasks.Task<bool> Init(LanraVia.Live.Cloud.eExport export, ReportProgressDelegate progress);
        /// <summary>Uploads the file into the folder Init prepared.</summary>
        System.Threading.Tasks.Task<bool> Upload(string path);
    }
}
