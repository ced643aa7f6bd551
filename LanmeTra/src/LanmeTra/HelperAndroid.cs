using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Android.Content;
using Android.Views;
using LanraVia;
using LanraVia.Db;
using LanraVia.Live.Cloud;
using SkiaSharp;

namespace LanmeTra
{
    /// <summary>
    /// The services of Android the shared code asks for: device, storage, files, screen, speech,
    /// e-mail and the cloud accounts.
    /// </summary>
    public class HelperAndroid : IHelperOS
    {
        CancellationTokenSource _speaking;

        /// <summary>Android's window flag KEEP_SCREEN_ON.</summary>
        public bool KeepScreenOn { get => IsSet(WindowManagerFlags.KeepScreenOn); set => SetFlag(WindowManagerFlags.KeepScreenOn, value); }
        /// <summary>The window flag FULLSCREEN hides the status bar.</summary>
        public bool StatusBarHidden { get => IsSet(WindowManagerFlags.Fullscreen); set => SetFlag(WindowManagerFlags.Fullscreen, value); }

        static bool IsSet(WindowManagerFlags flag) => App.Instance != null && App.Instance.Window.Attributes.Flags.HasFlag(flag);

        static void SetFlag(WindowManagerFlags flag, bool on)
        {
            if (on)
                App.Instance?.Window.AddFlags(flag);
            else
                App.Instance?.Window.ClearFlags(flag);
        }

        public float DisplayDensity => Android.App.Application.Context.Resources.DisplayMetrics.Density;

        public string AlternateStorageRoot { get; set; }

        public string StorageInfo
        {
            get
            {
                var info = StorageLine("Internal", Android.App.Application.Context.FilesDir.AbsolutePath);
                if (!string.IsNullOrEmpty(AlternateStorageRoot))
                    info += "\n" + StorageLine("SD", AlternateStorageRoot);
                return info;
            }
        }

        static string StorageLine(string name, string path)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            return $"{name}: {drive.AvailableFreeSpace / 1048576} MB free of {drive.TotalSize / 1048576} MB";
        }

        public string AssemblyVersions
        {
            get
            {
                var parts = new[] { typeof(App), typeof(BraroTec.App), typeof(IHelperOS) }
                    .Select(t => t.Assembly.GetName())
                    .Select(n => n.Name + " " + n.Version);
                return string.Join(", ", parts) + " (Android " + Android.OS.Build.VERSION.Release + ")";
            }
        }

        /// <summary>
        /// Any network interface that is up counts; wifionly takes WiFi or a wired line, no mobile
        /// data. The web services stand-in, when set, is the internet.
        /// </summary>
        public bool IsConnectedInternet(bool wifionly)
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(WebDownloadManager.WebServicesSetting)))
                return true;
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && (!wifionly || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || n.NetworkInterfaceType == NetworkInterfaceType.Ethernet));
        }

        /// <summary>Made once per installation and kept in the app's storage (as ANDROID_ID is per app).</summary>
        public string GetUniqueDeviceId()
        {
            var file = Path.Combine(Android.App.Application.Context.NoBackupFilesDir.AbsolutePath, "device_id");
            if (!File.Exists(file))
                File.WriteAllText(file, Guid.NewGuid().ToString("N").Substring(0, 16));
            return File.ReadAllText(file).Trim();
        }

        public long GetFreeStorageSpaceMB(string path)
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace / 1048576;
        }

        public string[] GetFileList(string folder, bool directories, List<string> filter = null)
        {
            if (!Directory.Exists(folder))
                return new string[0];
            if (directories)
            {
                var dirs = Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase);
                // Below the root the file browser goes to the root by "/" and one folder up by "..".
                return Path.GetDirectoryName(folder) == null ? dirs.ToArray() : new[] { "/", ".." }.Concat(dirs).ToArray();
            }
            return Directory.GetFiles(folder)
                .Where(f => filter == null || filter.Count == 0 || filter.Any(ext => f.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>Immediately interrupts what is being said; otherwise the text is queued after it.</summary>
        public void Speak(string text, bool immediately)
        {
            if (immediately)
                _speaking?.Cancel();
            _speaking = new CancellationTokenSource();
            Xamarin.Essentials.TextToSpeech.SpeakAsync(text, _speaking.Token);
        }

        /// <summary>Hands the mail to the mail app (a send intent with the file attached).</summary>
        public void CreateEmail(string to, string subject, string body, string attachment, ReportProgressDelegate progress)
        {
            try
            {
                var intent = new Intent(Intent.ActionSend);
                intent.SetType("message/rfc822");
                intent.PutExtra(Intent.ExtraEmail, new[] { to ?? string.Empty });
                intent.PutExtra(Intent.ExtraSubject, subject);
                intent.PutExtra(Intent.ExtraText, body);
                if (!string.IsNullOrEmpty(attachment))
                {
                    if (!File.Exists(attachment))
                    {
                        progress?.Invoke(attachment + " not found", eReportStatus.Error);
                        return;
                    }
                    intent.PutExtra(Intent.ExtraStream, Android.Net.Uri.FromFile(new Java.IO.File(attachment)));
                }
                App.Instance.StartActivity(intent);
            }
            catch (Exception ex)
            {
                progress?.Invoke(ex.Message, eReportStatus.Error);
            }
        }

        public ICloudServices CreateCloudServices(Providers provider, string parameter)
        {
            return new Cloud.CloudServices(provider);
        }

        /// <summary>A message with an OK button; the handler runs when it is pressed.</summary>
        public static void MessageBoxOk(string message, Context context, EventHandler<DialogClickEventArgs> handler = null)
        {
            new Android.App.AlertDialog.Builder(context)
                .SetTitle(LanraVia.PlatformDependant.ApplicationTitle)
                .SetMessage(message)
                .SetPositiveButton("OK", handler)
                .Show();
        }

        /// <summary>The drawable resource of that name (Resources/drawable/NAME.png beside the program); null when there is none.</summary>
        public static Android.Graphics.Bitmap BitmapFromDrawable(string name)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", "drawable", name + ".png");
            if (!File.Exists(file))
                return null;
            using (var decoded = SKBitmap.Decode(file))
            {
                if (decoded == null)
                    return null;
                var pixels = decoded.Pixels.Select(c => (int)(uint)c).ToArray();
                return Android.Graphics.Bitmap.CreateBitmap(pixels, decoded.Width, decoded.Height, Android.Graphics.Bitmap.Config.Argb8888);
            }
        }
    }
}
