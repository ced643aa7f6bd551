// Stands in for Mono.Android's Android.App: Application, Activity and Service with their lifecycle calls,
// the [Activity]/[Service] attributes, notifications and the alert dialog.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        static Application _context;

        /// <summary>The app's own context, alive as long as the program.</summary>
        public static Android.Content.Context Context => _context ??= new Application();

        public override Android.Content.Context ApplicationContext => this;
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public class Activity : ContextWrapper
    {
        public Activity() : base(Application.Context)
        {
        }

        /// <summary>The intent the activity was started with.</summary>
        public Intent Intent { get; set; }

        public IWindowManager WindowManager { get; } = new Manager();

        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        /// <summary>Starts another app for an answer (camera, picker); the answer comes back through OnActivityResult (PerformActivityResult).</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            if (Android.Provider.CameraApp.Device.Start(this, intent, requestCode))
                return;
            // Android would start the activity the intent names; here any intent other than the
            // camera's is only printed, so no OnActivityResult ever follows.
            Console.WriteLine($"[start-activity-for-result {requestCode}] {intent}");
        }

        /// <summary>
        /// Android finishes the activity here and then calls OnPause, OnStop and OnDestroy; this
        /// stub does nothing, and those calls come only when the host runs PerformFinish.
        /// </summary>
        public virtual void Finish()
        {
        }

        /// <summary>What Android does to a new activity (the host plays it): create, start, resume.</summary>
        public void PerformStart(Intent intent, Bundle savedInstanceState)
        {
            Intent = intent;
            OnCreate(savedInstanceState);
            OnStart();
            OnResume();
        }

        /// <summary>What Android does when the activity goes: pause, stop, destroy.</summary>
        public void PerformFinish()
        {
            OnPause();
            OnStop();
            OnDestroy();
        }

        /// <summary>A further intent for the running activity (a file opened with the app).</summary>
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        public void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        class Manager : IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
        RedeliverIntent = 3
    }

    [Flags]
    public enum StartCommandFlags
    {
        None = 0,
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() : base(Application.Context)
        {
        }

        /// <summary>Started by StartService and not yet stopped.</summary>
        internal bool IsStarted { get; set; }

        /// <summary>The notification shown while the service runs in the foreground.</summary>
        public Notification ForegroundNotification { get; private set; }

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual bool OnUnbind(Intent intent) => false;

        public virtual void OnRebind(Intent intent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotification = notification;
            NotificationManager.Device.Notify(id, notification);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Theme { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; internal set; }
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public bool Ongoing { get; internal set; }
    }

    public enum NotificationImportance
    {
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
    }

    /// <summary>The status bar's notifications: printed when one is posted.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        internal static NotificationManager Device { get; } = new NotificationManager();

        readonly System.Collections.Generic.Dictionary<string, NotificationChannel> _channels = new System.Collections.Generic.Dictionary<string, NotificationChannel>();

        NotificationManager()
        {
        }

        public void CreateNotificationChannel(NotificationChannel channel) => _channels[channel.Id] = channel;

        public void Notify(int id, Notification notification)
        {
            // Android shows a notification only on a channel the app created.
            if (notification.ChannelId != null && !_channels.ContainsKey(notification.ChannelId))
                return;
            // A notification with no channel id is still printed here, whereas Android 8 and later
            // do not show a notification that has no channel.
            Console.WriteLine($"[notification {id}] {notification.Title}: {notification.Text}");
        }
    }

    /// <summary>A message box: printed, and its button pressed (the only answer it offers).</summary>
    public class AlertDialog : Java.Lang.Object, IDialogInterface
    {
        string _title;
        string _message;
        string _buttonText;
        EventHandler<DialogClickEventArgs> _handler;

        public void Show()
        {
            Console.WriteLine($"[{_title}] {_message}");
            if (_buttonText != null)
                Console.WriteLine($"[{_buttonText}]");
            // Android shows the dialog and waits for the user, but this stub presses the positive
            // button as soon as the dialog is shown, passing -1, which is Android's value for that
            // button.
            _handler?.Invoke(this, new DialogClickEventArgs(-1));
        }

        public void Dismiss()
        {
        }

        public class Builder
        {
            readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Android.Content.Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _dialog._title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog._message = message;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog._buttonText = text;
                _dialog._handler = handler;
                return this;
            }

            public AlertDialog Create() => _dialog;

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }
}
