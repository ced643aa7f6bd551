/*
 * Hosts the Xamarin.Forms app as the Android launcher activity and owns the process-wide services
 * it uses. OnCreate initializes Essentials and Forms, waits for permission requests, hooks the
 * crash handler and runs InitQVM, which fills the static Settings, HelperOS, AllMyData and
 * NaviHelper properties and starts the GPS service. The Forms application is not loaded there: it
 * is built and loaded in GoOnWithInit, which runs when something assigns the GpsListener property.
 * Resume and pause hold and release a Wi-Fi multicast lock. Destroy, an unhandled exception and a
 * confirmed back press all tear down through UnInitQVM, which the static IsInit flag guards.
 */
using System;
using System.IO;
using System.Net.Http;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.OS;
using Android.Net.Wifi;
using Android.Util;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using LanraVia.Db;
using LanraVia;
using BraroTec;
using LanmeTra.Db;
using LanraVia.Navi;
using Android.Views;
using MR.Gestures.Android;


namespace LanmeTra
{
    /// <summary>
    /// Handling orientation and screen-size changes in the activity keeps Android from recreating
    /// it, and with it the static services, on rotation. AdjustResize shrinks the window when the
    /// soft keyboard opens.
    /// </summary>
    [Activity(Theme = "@style/GARRAREL2", Label = "QuoVadis X Mobile", Icon = "@drawable/qvxmicon", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class App : FormsAppCompatActivity
    {
        /// <summary>
        /// Lazily built Resources with a default configuration; see the Resources override below.
        /// </summary>
        private Android.Content.Res.Resources _res;
        /// <summary>
        /// The order matters: Essentials and Forms must be initialized before permissions are
        /// requested, and InitQVM runs only after all permission requests have completed.
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            System.Console.WriteLine("---- OnCreate ");
            base.OnCreate(bundle);
            Xamarin.Essentials.Platform.Init(this, bundle);
            Xamarin.Forms.Forms.Init(this, bundle);

            
            MR.Gestures.Android.Settings.LicenseKey = "YOUR-MRGESTURES-LICENSE-KEY";

            // Permissions:
            await CheckPermissions();
                     
            // From here on an unhandled exception records a crash message and runs UnInitQVM.
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;

            // Init QVM:
            InitQVM();
            


        }
        /// <summary>
        /// Pins the font scale to 1 so that the system font-size setting does not enlarge text. For
        /// example, with a density of 2.75 the scaled density becomes 1 × 2.75 = 2.75. API 30 and
        /// later read the metrics from Resources; older versions read them from the default
        /// display.
        /// </summary>
        void InitFontScale()
        {
            var config = Resources.Configuration;
            config.FontScale = 1;
            DisplayMetrics metrics;
            if ((int)Build.VERSION.SdkInt >= 30)
            {
                metrics = this.Resources.DisplayMetrics; ;
            }
            else
            {
                metrics = new DisplayMetrics();
                this.WindowManager.DefaultDisplay.GetMetrics(metrics);
            }
#pragma warning disable 0618
            metrics.ScaledDensity = config.FontScale * metrics.Density;
#pragma warning restore 0618
            BaseContext.ApplicationContext.CreateConfigurationContext(config);
            BaseContext.Resources.DisplayMetrics.SetTo(metrics);
        }
        /// <summary>
        /// Forwarding the result to Essentials is what lets the awaited RequestAsync calls in
        /// CheckPermissions complete.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
        /// <summary>
        /// Checks three permissions in turn and requests each one that is not already granted. The
        /// result of a request is not checked, so a denial does not stop the next check. Any
        /// exception shows the message and kills the process when the box is dismissed.
        /// </summary>
        async System.Threading.Tasks.Task CheckPermissions()
        {
            try
            {
                var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                if (status != Xamarin.Essentials.PermissionStatus.Granted)
                {
                    await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationAlways>();
                }

                var status2 = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageRead>();
                if (status2 != Xamarin.Essentials.PermissionStatus.Granted)
                {
                    await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageRead>();
                }

                var status3 = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                if (status3 != Xamarin.Essentials.PermissionStatus.Granted)
                {
                    await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.StorageWrite>();
                }
            }
            catch (Exception ex)
            {
                HelperAndroid.MessageBoxOk(ex.Message, this, (s, e) => // GARRAREL Still running
                {
                    Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                });
            }
        }

        protected override void OnStart()
        {
            System.Console.WriteLine("---- OnStart");
            base.OnStart();
        }
        protected override void OnResume()
        {
            System.Console.WriteLine("---- OnResume ");
            base.OnResume();
            // Paired with PauseMulticast in OnPause, so the multicast lock is held only while the
            // activity is in the foreground.
            ResumeMulticast();
        }
        protected override void OnPause()
        {
            System.Console.WriteLine("---- OnPause");
            base.OnPause();
            PauseMulticast();
        }
        protected override void OnDestroy()
        {
            System.Console.WriteLine("---- OnDestroy");
            base.OnDestroy();
            UnInitQVM();
        }
        /// <summary>
        /// Resets the configuration to system defaults, so every resource lookup through this
        /// activity ignores user-level settings such as font scale.
        /// </summary>
        public override Android.Content.Res.Resources Resources
        {
            get
            {
                // Built once. Later configuration changes, which this activity handles itself, do
                // not rebuild it.
                if (_res == null)
                {
                    var config = base.Resources.Configuration;
                    config.SetToDefaults();
#pragma warning disable 0618
                    // Need to still support <API 25
                    if ((int)Android.OS.Build.VERSION.SdkInt > 24)
                        _res = this.CreateConfigurationContext(config).Resources;
                    else
                    {
                        var r = base.Resources;
                        r.UpdateConfiguration(config, r.DisplayMetrics);
                        _res = r;
                    }
#pragma warning restore 0618
                }
                return _res;
            }
        }
        protected override void OnNewIntent(Intent intent)
        {
            CheckIntent(intent);
        }
        /// <summary>
        /// Reads only ActionView intents. It opens the data URI through the ContentResolver and
        /// logs the stream length, or -1 when the stream cannot seek, followed by the whole text.
        /// </summary>
        void CheckIntent(Intent intent) 
        {
            System.Console.WriteLine("---- OnNewIntent " + intent.ToString());
            base.OnNewIntent(intent);
            if (intent != null && intent.Action == Intent.ActionView)
            {
                var receivedUri = intent.Data;
                var resolver = this.ContentResolver.GetType(receivedUri);
                using var stream = this.ContentResolver.OpenInputStream(receivedUri);
                System.Console.WriteLine(stream.CanSeek ? stream.Length : -1);
                using var reader = new StreamReader(stream);
                System.Console.WriteLine(reader.ReadToEnd());

            }
        }
        /// <summary>
        /// Reads the full content behind the intent's data URI as text. The using declarations
        /// dispose the reader and stream when the method returns.
        /// </summary>
        string GetFileContent(Intent Intent)
        {
            var receivedUri = Intent.Data;
            var resolver = this.ContentResolver;
            using var stream = resolver.OpenInputStream(receivedUri);
            using var reader = new StreamReader(stream);
            var str = reader.ReadToEnd();
            return str;
        }

        /// <summary>
        /// Static services that InitQVM creates; GoOnWithInit hands them to BraroTec.App.
        /// </summary>
        public static LanraVia.Db.IAllDatatabases AllMyData { get; set; }
        public static LanraVia.IHelperOS HelperOS { get; set; }
        public static AppSettings Settings { get; set; }
        public static LanraVia.Navi.ActiveNavi NaviHelper { get; set; }
        /// <summary>
        /// Set at the start of InitQVM. The GpsListener setter needs it to reach GoOnWithInit.
        /// </summary>
        public static App Instance { get; private set; }
        /// <summary>
        /// This is the application context, not the activity.
        /// </summary>
        public static Android.Content.Context Context
        {
            get { return Android.App.Application.Context; }
        }
        static LanraVia.Gps.IGpsListener _gpsListener;
        /// <summary>
        /// Assigning the listener also sets BraroTec.App.GpsListener and calls GoOnWithInit, so
        /// every assignment loads the Forms application again. It requires that InitQVM has already
        /// set Instance.
        /// </summary>
        public static LanraVia.Gps.IGpsListener GpsListener
        {
            set
            {
                _gpsListener = value;
                BraroTec.App.GpsListener = _gpsListener;

                Instance.GoOnWithInit();
            }
        }

        /// <summary>
        /// Runs after InitQVM, so all the static services passed in already exist. The launch
        /// intent is checked only after the application has loaded.
        /// </summary>
        void GoOnWithInit()
        {
            
            var a = new BraroTec.App(AllMyData, Settings, HelperOS, _gpsListener, NaviHelper);

            LoadApplication(a);
            CheckIntent(Intent);
            
        }


        /// <summary>
        /// Becomes true only when every step of InitQVM succeeds. UnInitQVM tests it, so a second
        /// teardown, for example OnDestroy after the crash handler, does nothing.
        /// </summary>
        static bool IsInit;
        /// <summary>
        /// Static platform values and services are set before the database is opened. The GPS
        /// service and the navigation helper come after it.
        /// </summary>
        void InitQVM()
        {
            Instance = this;
            try
            {
                HelperOS = new HelperAndroid();
                Settings = new AppSettings(Context);

                LanraVia.Localization.LocalizedStrings.SetLanguage(Settings.UILanguage);

                LanraVia.PlatformDependant.ApplicationTitle = "QuoVadis X Mobile";
                LanraVia.PlatformDependant.FileSuffix = "garrarel";
                LanraVia.PlatformDependant.BackcolorHex = "888E82";
#pragma warning disable
                // With FileSuffix "garrarel" this gives "readme_garrarel_a3.txt".
                LanraVia.PlatformDependant.Readme = string.Format($"readme_{LanraVia.PlatformDependant.FileSuffix}_a3.txt");
#pragma warning restore
                LanraVia.PlatformDependant.OS_Platform = LanraVia.PlatformDependant.OS.Androind;
                LanraVia.PlatformDependant.AppNameShort = "GARRAREL-A";
                LanraVia.PlatformDependant.IsQVM = true;
                LanraVia.PlatformDependant.CreateQmrNavi = (route, rwps, qmrfile) => new QmrRouting.NaviQmr(route, rwps, qmrfile);


                // The factory CreateNative ignores the autodecompress flag and returns a plain
                // HttpClient.
                LanraVia.MyHttpClient.InitNative(new MyHttpClient.CreateHttpClientDelegate(CreateNative));

                string MyNonBackupableStorage;
                string MyDeletableStorage;
                // Returns two storage paths: the first becomes the app data root and the database
                // location, the second the alternate storage root.
                AppLocalStorage.Init(out MyNonBackupableStorage, out MyDeletableStorage);
                LanraVia.PlatformDependant.AppDataRootFolder = MyNonBackupableStorage;
                
                // open PG-database
                AllMyData = new AllMyData(MyNonBackupableStorage, MyDeletableStorage, Settings.ActiveDatabaseName);

                // With no deletable storage, external downloads are switched off. The user is
                // warned first only if the option had been on.
                if (string.IsNullOrEmpty(MyDeletableStorage))
                {
                    if (Settings.AndroidUseExternalForDownloads)
                    {
                        HelperAndroid.MessageBoxOk(LanraVia.Localization.AppResources.MessageSdcardMissing, this);
                    }
                    Settings.AndroidUseExternalForDownloads = false;
                }
                HelperOS.AlternateStorageRoot = MyDeletableStorage;

                LanmeTra.Gps.HelperAndroidGpsService.Start(Context);

                // Call before App() because we use UserDb during init!!!
                NaviHelper = new LanraVia.Navi.ActiveNavi(Settings, AllMyData.GpsOnlineLogs);
                LanraVia.Geo.Units.Init(Settings.Units);
                LanraVia.Geo.Coordinatesystems.Init(Settings.Coordinatesystem);

                // The lambda is stored and asks HelperOS for connectivity each time it is invoked.
                LanraVia.HelperWeb.InitNetStuff(() => { return HelperOS.IsConnectedInternet(false); });

                // If any earlier step throws, this is skipped, IsInit stays false, and UnInitQVM
                // will not try to dispose half-built services.
                IsInit = true;
            }
            catch (Exception ex)
            {
                // Uses the application context because the failure may happen before the activity
                // is usable.
                HelperAndroid.MessageBoxOk("Error in App.InitQVM\n\n" + ex.Message, Context, (s, e) => // GARRAREL Still running
                {
                    Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                });
            }
        }
        private HttpClient CreateNative(bool autodecompress)
        {
            var o = new HttpClient();
            return o;
        }

        /// <summary>
        /// Teardown order: stop GPS on the listener, stop the service, then dispose the database.
        /// An exception propagates and leaves IsInit true.
        /// </summary>
        void UnInitQVM()
        {
            if (IsInit)
            {
                try
                {
                    BraroTec.App.GpsListener.GpsActive = false;
                    LanmeTra.Gps.HelperAndroidGpsService.Stop(Context);
                    AllMyData.Dispose();
                }
                catch (Exception)
                {
                    throw;
                }

                IsInit = false;
            }
        }


        /// <summary>
        /// Created lazily on the first resume and reused afterwards.
        /// </summary>
        Android.Net.Wifi.WifiManager.MulticastLock multicastLock;
        Android.Net.Wifi.WifiManager wm;
        /// <summary>
        /// The lock is reference-counted, so each Acquire needs a matching Release. The IsHeld
        /// check keeps repeated resumes from adding counts that a single release in PauseMulticast
        /// would not clear.
        /// </summary>
        void ResumeMulticast()
        {
            if (wm == null)
                wm = (Android.Net.Wifi.WifiManager)GetSystemService(Context.WifiService);
            if (multicastLock == null) 
            {
                multicastLock = wm.CreateMulticastLock("stackoverflow for the win");
                multicastLock.SetReferenceCounted(true);
            }
            if ((multicastLock != null) && !multicastLock.IsHeld)
                multicastLock.Acquire();
        }
        void PauseMulticast()
        {
            if (multicastLock != null && multicastLock.IsHeld) 
            {
                multicastLock.Release();
            }
        }

        /// <summary>
        /// If the exception object is an Exception, HelperX formats the crash message; otherwise
        /// the event args' text is stored. Services are then torn down.
        /// </summary>
        protected void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var ex = (Exception)args.ExceptionObject;
            if (ex != null)
            {
                GarviVel.Report.CrashReport.CrashMessage = HelperX.CreateExeptionMessage(ex);
            }
            else
            {
                GarviVel.Report.CrashReport.CrashMessage = args.ToString();
            }

            UnInitQVM();
        }

        /// <summary>
        /// The main page gets the first chance to handle Back. If it returns true, or exists and
        /// handles it, nothing else happens. Otherwise the user is asked to confirm, and a yes
        /// tears down and kills the process.
        /// </summary>
        public override async void OnBackPressed()
        {
            var m = BraroTec.MainPageMasterDetail.Instance;
            if (m != null)
            {
                bool ok = m.AndroidBackButtonPressed();
                if (ok) 
                {
                    return;
                }
            }
            bool doClose = await HelperXF.AskYeyNo(
                LanraVia.Localization.AppResources.MessageCloseQvm, "");
            if (doClose)
            {
                UnInitQVM();
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
            }
        }

        /// <summary>
        /// Only request code 1234 is handled; its result goes to the camera helper. Other codes are
        /// ignored.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if (requestCode == 1234)
            {
                LanmeTra.Helper.CameraTakePic.ProcessActivityResult(resultCode);
            }
        }
    }
}
