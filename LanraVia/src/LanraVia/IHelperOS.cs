using System;
using System.Collections.Generic;
using LanraVia.Db;
using LanraVia.Live.Cloud;

namespace LanraVia
{
    /// <summary>
    /// Services of the operating system the shared code needs; the platform head implements them.
    /// </summary>
    public interface IHelperOS
    {
        /// <summary>Keeps the display from switching off while set.</summary>
        bool KeepScreenOn { get; set; }
        bool StatusBarHidden { get; set; }
        /// <summary>Pixels per device-independent unit.</summary>
        float DisplayDensity { get; }
        /// <summary>Root of the removable storage, or empty when there is none.</summary>
        string AlternateStorageRoot { get; set; }
        /// <summary>Free and total space of the storages, for the info page.</summary>
        string StorageInfo { get; }
        string AssemblyVersions { get; }

        /// <summary>With wifionly, only a WiFi connection counts.</summary>
        bool IsConnectedInternet(bool wifionly);
        string GetUniqueDeviceId();
        long GetFreeStorageSpaceMB(string path);
        /// <summary>The folders (directories true) or the files in folder; filter lists the file extensions to take (".gpx").</summary>
        string[] GetFileList(string folder, bool directories, List<string> filter = null);
        void Speak(string text, bool immediately);
        /// <summary>Opens the mail app with the file attached; problems are reported through progress.</summary>
        void CreateEmail(string to, string subject, string body, string attachment, ReportProgressDelegate progress);
        ICloudServices CreateCloudServices(Providers provider, string parameter);
    }
}
