// Stands in for Mono.Android's Android.Content: Context (the app's folders, its system services and the
// start and binding of its services), Intent, ContentResolver and the service connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.Util;

namespace Android.Content
{
    public partial class Context : Java.Lang.Object
    {
        public const string WifiService = "wifi";
        public const string LocationService = "location";
        public const string NotificationService = "notification";

        /// <summary>Environment variable naming the folder that holds all the app's data.</summary>
        public const string DataFolderVariable = "LANMETRA_DATA";

        static readonly Dictionary<Type, Service> _services = new Dictionary<Type, Service>();
        static readonly Dictionary<IServiceConnection, (Service service, Intent intent)> _connections = new Dictionary<IServiceConnection, (Service, Intent)>();
        static int _lastStartId;
        static Resources _resources;
        static ContentResolver _contentResolver;

        /// <summary>The app's data folder: $LANMETRA_DATA, else a folder under the temp folder.</summary>
        public static string DataFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable(DataFolderVariable);
                if (string.IsNullOrEmpty(folder))
                    folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "LanmeTra");
                return Directory.CreateDirectory(folder).FullName;
            }
        }

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public virtual string PackageName => "com.drasaza.garrarel";

        public virtual Resources Resources => _resources ??= new Resources(new Configuration(), new DisplayMetrics());

        public virtual ContentResolver ContentResolver => _contentResolver ??= new ContentResolver();

        public virtual Java.IO.File FilesDir => Folder("files");

        public virtual Java.IO.File NoBackupFilesDir => Folder("no_backup");

        /// <summary>The app's folder on the removable storage (here a folder beside the others).</summary>
        public virtual Java.IO.File GetExternalFilesDir(string type) => Folder(type == null ? "external" : System.IO.Path.Combine("external", type));

        static Java.IO.File Folder(string name) => new Java.IO.File(Directory.CreateDirectory(System.IO.Path.Combine(DataFolder, name)).FullName);

        public virtual Context CreateConfigurationContext(Configuration overrideConfiguration)
            => new ConfigurationContext(new Resources(overrideConfiguration, Resources.DisplayMetrics));

        public virtual object GetSystemService(string name)
        {
            switch (name)
            {
                case WifiService:
                    return Android.Net.Wifi.WifiManager.Device;
                case LocationService:
                    return Android.Locations.LocationManager.Device;
                case NotificationService:
                    return NotificationManager.Device;
            }
            // Any other name gives null here, including services Android provides.
            return null;
        }

        /// <summary>Hands the intent to the app that takes it (mail, viewer): here it is printed.</summary>
        public virtual void StartActivity(Intent intent)
        {
            Console.WriteLine("[start-activity] " + intent);
        }

        /// <summary>Creates the service when it does not run yet (OnCreate), then hands it the intent (OnStartCommand).</summary>
        public virtual ComponentName StartService(Intent service)
        {
            var running = GetService(service, true);
            running.IsStarted = true;
            // Start ids count up across all services here and never restart, whereas Android
            // numbers them per service.
            running.OnStartCommand(service, 0, ++_lastStartId);
            return new ComponentName(this, service.ComponentType);
        }

        public virtual ComponentName StartForegroundService(Intent service) => StartService(service);

        /// <summary>Ends a started service (OnDestroy) once no client is bound to it.</summary>
        public virtual bool StopService(Intent name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (!_services.TryGetValue(name.ComponentType, out var running) || !running.IsStarted)
                return false;
            running.IsStarted = false;
            DestroyIfUnused(running);
            return true;
        }

        /// <summary>Binds to the service (created with Bind.AutoCreate); the connection gets its binder from the main loop.</summary>
        public virtual bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            var running = GetService(service, flags.HasFlag(Bind.AutoCreate));
            if (running == null)
                return false;
            _connections[conn] = (running, service);
            // OnBind runs on every bind here, whereas Android calls it once per intent and hands
            // its binder to later clients.
            var binder = running.OnBind(service);
            var component = new ComponentName(this, service.ComponentType);
            Looper.Post(() => conn.OnServiceConnected(component, binder));
            return true;
        }

        public virtual void UnbindService(IServiceConnection conn)
        {
            if (!_connections.TryGetValue(conn, out var bound))
                throw new ArgumentException("Service not registered");
            _connections.Remove(conn);
            if (!_connections.Values.Any(c => c.service == bound.service))
            {
                bound.service.OnUnbind(bound.intent);
                DestroyIfUnused(bound.service);
            }
        }

        Service GetService(Intent intent, bool create)
        {
            if (intent.ComponentType == null)
                throw new ArgumentException("Service intent must be explicit");
            if (_services.TryGetValue(intent.ComponentType, out var running) || !create)
                return running;
            running = (Service)Activator.CreateInstance(intent.ComponentType);
            _services.Add(intent.ComponentType, running);
            running.OnCreate();
            return running;
        }

        static void DestroyIfUnused(Service service)
        {
            if (service.IsStarted || _connections.Values.Any(c => c.service == service))
                return;
            _services.Remove(service.GetType());
            service.OnDestroy();
        }

        class ConfigurationContext : Context
        {
            readonly Resources _own;

            public ConfigurationContext(Resources resources)
            {
                _own = resources;
            }

            public override Resources Resources => _own;
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }

        /// <summary>
        /// Nothing is forwarded to the base context here, whereas Android's ContextWrapper passes
        /// each Context call to it.
        /// </summary>
        public ContextWrapper(Context baseContext)
        {
            BaseContext = baseContext;
        }

        public Context BaseContext { get; protected set; }
    }

    [Flags]
    public enum Bind
    {
        None = 0,
        AutoCreate = 1
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Type cls)
        {
            PackageName = context?.PackageName;
            ClassName = cls?.FullName;
        }

        public string PackageName { get; }

        public string ClassName { get; }

        public override string ToString() => "ComponentInfo{" + PackageName + "/" + ClassName + "}";
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ExtraEmail = "android.intent.extra.EMAIL";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraStream = "android.intent.extra.STREAM";

        readonly Dictionary<string, string> _extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            // The context is ignored here, whereas Android takes the package from it.
            ComponentType = type;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        /// <summary>The class an explicit intent names.</summary>
        public Type ComponentType { get; }

        public string Type { get; private set; }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            _extras[name] = value;
            return this;
        }

        /// <summary>
        /// The array is stored as one joined string, so GetStringExtra returns it, whereas on
        /// Android it gives null for an array extra.
        /// </summary>
        public Intent PutExtra(string name, string[] value) => PutExtra(name, string.Join(", ", value));

        /// <summary>
        /// The address is kept as its text, so GetStringExtra returns it, whereas Android stores
        /// the Uri itself and GetStringExtra gives null.
        /// </summary>
        public Intent PutExtra(string name, Android.Net.Uri value) => PutExtra(name, value?.ToString());

        public string GetStringExtra(string name) => _extras.TryGetValue(name, out var value) ? value : null;

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null)
                parts.Add("act=" + Action);
            if (Data != null)
                parts.Add("dat=" + Data);
            if (Type != null)
                parts.Add("typ=" + Type);
            if (ComponentType != null)
                parts.Add("cmp=" + ComponentType.FullName);
            foreach (var extra in _extras)
                parts.Add(extra.Key.Substring(extra.Key.LastIndexOf('.') + 1) + "=" + extra.Value);
            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    /// <summary>Opens what content and file addresses point to; here files on this machine.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public string GetType(Android.Net.Uri url)
        {
            // The type is guessed from the file extension, else application/octet-stream, whereas
            // Android asks the content provider, which can give null.
            switch (System.IO.Path.GetExtension(url.Path).ToLowerInvariant())
            {
                case ".gpx":
                    return "application/gpx+xml";
                case ".kml":
                    return "application/vnd.google-earth.kml+xml";
                case ".kmz":
                    return "application/vnd.google-earth.kmz";
                case ".zip":
                    return "application/zip";
                case ".txt":
                    return "text/plain";
            }
            return "application/octet-stream";
        }

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public interface IDialogInterface
    {
        void Dismiss();
    }
}
