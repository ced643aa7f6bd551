using System;

namespace LanraVia.Live.Ftp
{
    /// <summary>
    /// An FTP server on the device that gives the local network access to the app's data folder;
    /// the platform provides it.
    /// </summary>
    public interface IFtpServer
    {
        /// <summary>Status texts for the user.</summary>
        event Action<string> OnMessage;
        /// <summary>A client uploaded this file.</summary>
        event Action<string> OnFileAdded;
        /// <summary>A client deleted this file.</summary>
        event Action<string> OnFileDeleted;

        void Start(int port, string rootfolder);
        void Stop();
    }
}
