/*
 * Treats a cloud account as a local folder per provider under the app's external files. Init picks
 * the provider from the export kind and calls Connect, which creates the account folder and marks
 * the account connected. Init then creates the export folder inside the account folder. Upload
 * works only after a successful Init, because it needs that folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Live.Cloud;

[assembly: Xamarin.Forms.Dependency(typeof(LanmeTra.Cloud.CloudServices))]

namespace LanmeTra.Cloud
{
    /// <summary>
    /// A cloud account as the device holds it: the folder its app keeps in sync, under the app's
    /// external storage (Cloud/PROVIDER). An export goes to the app's database folder there.
    /// </summary>
    public class CloudServices : ICloudServices
    {
        /// <summary>
        /// Set by the constructor or by Init; while it is None, Connect returns false.
        /// </summary>
        Providers _provider;
        /// <summary>
        /// Null until Init succeeds, and while it is null Upload returns false.
        /// </summary>
        string _exportFolder;

        /// <summary>The account the export picks in Init (DependencyService).</summary>
        public CloudServices() : this(Providers.None)
        {
        }

        public CloudServices(Providers provider)
        {
            _provider = provider;
        }

        public ConnectionStatus Status { get; private set; }

        /// <summary>
        /// For example, the provider DropBox gives a folder named DropBox under the app's external
        /// Cloud folder.
        /// </summary>
        string AccountFolder => Path.Combine(Android.App.Application.Context.GetExternalFilesDir("Cloud").AbsolutePath, _provider.ToString());

        public Task<bool> Connect()
        {
            if (_provider == Providers.None)
                return Task.FromResult(false);
            Directory.CreateDirectory(AccountFolder);
            // Status is set only here, so once Connected it stays Connected.
            Status = ConnectionStatus.Connected;
            return Task.FromResult(true);
        }

        public Task<string> GetAccountInfo()
        {
            if (Status != ConnectionStatus.Connected)
                return Task.FromResult(string.Empty);
            var drive = new DriveInfo(Path.GetPathRoot(AccountFolder));
            // The free space is the drive's available bytes divided by 1048576, giving whole
            // megabytes.
            return Task.FromResult($"{_provider}: {AccountFolder}, {drive.AvailableFreeSpace / 1048576} MB free");
        }

        public async Task<bool> Init(eExport export, ReportProgressDelegate progress)
        {
            // Every export kind other than dropbox_qvd goes to GoogleDrive.
            _provider = export == eExport.dropbox_qvd ? Providers.DropBox : Providers.GoogleDrive;
            if (!await Connect())
            {
                progress?.Invoke(_provider + ": no account", eReportStatus.Error);
                return false;
            }
            // CreateDirectory also returns a folder that already exists; its full path is kept for
            // Upload.
            _exportFolder = Directory.CreateDirectory(Path.Combine(AccountFolder, PlatformDependant.AppNameShort ?? "Databases")).FullName;
            progress?.Invoke(_provider + ": " + _exportFolder, eReportStatus.Info);
            return true;
        }

        public Task<bool> Upload(string path)
        {
            if (_exportFolder == null || !File.Exists(path))
                return Task.FromResult(false);
            // A file of the same name in the export folder is overwritten.
            File.Copy(path, Path.Combine(_exportFolder, Path.GetFileName(path)), true);
            return Task.FromResult(true);
        }
    }
}
