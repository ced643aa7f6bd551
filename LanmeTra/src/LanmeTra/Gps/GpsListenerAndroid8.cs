/*
 * Runs an Android foreground service that owns the GPS LocationManager and feeds fixes into a
 * shared CurrentLocation. StartGpsAtLast registers the service globally and creates MyLocation,
 * and the GpsActive setter then acquires the manager and registers for updates through
 * UpdateIntervall. OnLocationChanged converts each Android fix into a Coordinate, and
 * OnStatusChanged maps provider availability onto MyLocation.Status. Satellite and NMEA callbacks
 * are optional streams that callers switch on with RequestSatStatus and RequestNmea while GPS is
 * active. The locMgr field is the shared on/off state: it is non-null exactly while updates are
 * registered.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using AndroidX.Core.App;
using Android.Util;



using Xamarin.Essentials;

using LanraVia;
using LanraVia.Geo;
using LanraVia.Gps;


namespace LanmeTra.Gps
{
    [Service]
    public class GpsListenerAndroid8 : Service, IGpsListener, ILocationListener, GpsStatus.IListener, GpsStatus.INmeaListener
    {
        private string tag = "GpsListener";
        private LocationManager locMgr;
        private string locationProvider;
        private IBinder binder;
        /// <summary>
        /// UpdateIntervall overwrites both thresholds with 2000 ms and 10 m whenever it
        /// re-registers, so values assigned from outside do not survive activation.
        /// </summary>
        public float MIN_DISTANCE_CHANGE_FOR_UPDATES; // meter
        public long MIN_TIME_BW_UPDATES_MS; // in milliseconds
        public CurrentLocation MyLocation { get; set; }
        public string SatStatus { get; set; }

        /// --------------------------------------------------
        public override void OnCreate()
        {
            base.OnCreate();
            Log.Debug(tag, "OnCreate called in the Location Service");
        }
        
        /// --------------------------------------------------
        [Obsolete("deprecated in base class")]
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            Log.Debug(tag, "LocationService started");

            // The builder and the channel use the same channel id, and the channel is created
            // before StartForeground posts the notification.
            Notification notification = new NotificationCompat.Builder(this, "com.drasaza-gps.garrarel")
                .SetContentTitle("qvm title")
                .SetContentText("qvm text")
                .SetOngoing(true)
                .Build();
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
            var channel = new NotificationChannel("com.drasaza-gps.garrarel", "On-going Notification", NotificationImportance.Min);
            notificationManager.CreateNotificationChannel(channel);
            // StartForeground shows this ongoing notification, and Sticky asks Android to recreate
            // the service if it is killed.
            StartForeground(123, notification);
            return StartCommandResult.Sticky;
        }

        /// --------------------------------------------------
        public bool IsSimulating { get; set; }
        /// <summary>
        /// Needs MyLocation, which StartGpsAtLast creates; calling this first throws a
        /// NullReferenceException.
        /// </summary>
        public void SimulatorNewLocation(Coordinate location)
        {
            IsSimulating = true;
            MyLocation.Location = location;
        }

        /// --------------------------------------------------
        public void StartGpsAtLast()
        {
            try
            {
                App.GpsListener = this;
                // MyLocation must exist before GpsActive is assigned, because the setter writes
                // its Viewmodel, IsFirstpoint and Status.
                MyLocation = new LanraVia.Geo.CurrentLocation(App.Settings);
                App.Settings.AllowLocation = true;
                GpsActive = App.Settings.GpsActive && App.Settings.AllowLocation;
            }
            catch (Java.Lang.SecurityException ex)
            {
                BraroTec.HelperXF.ShowExceptionMessage(ex, false, "Permission to use Location is required");
            }
            catch(Exception)
            {
                throw;
            }



        }

        /// --------------------------------------------------
        public override IBinder OnBind(Intent intent)
        {
            Log.Debug(tag, "Client now bound to service");
            // A new binder is created on every bind and kept in the field, replacing any earlier
            // one.
            binder = new Location.Droid.Services.LocationServiceBinder(this);
            return binder;
        }

        //##############################################################################
        // https://stackoverflow.com/questions/54108415/what-is-the-right-settings-for-locationmanagers-parameters-to-get-a-corresponden
        /// --------------------------------------------------
        public async Task SetGpsActive(bool active)
        {
            GpsActive = active;
        }
        /// --------------------------------------------------
        public bool GpsActive
        {
            // GPS counts as active exactly while a LocationManager is held, so the property
            // reflects registration and not the stored setting.
            get { return locMgr != null; }
            set
            {
                // Enabling while already active falls through to the else branch, which only tears
                // down when disabling, so the existing updates are kept and the service stays on.
                if (value == true && locMgr == null)
                {
                    MyLocation.Viewmodel = App.AllMyData.GpsOnlineLogs;
                    MyLocation.IsFirstpoint = true;
                    MyLocation.Status = CurrentLocation.eStatus.Connecting;
                    locMgr = GetSystemService(Context.LocationService) as LocationManager;
                    locationProvider = LocationManager.GpsProvider;
                    // If the provider is off, the setting is reset and the setter is re-entered
                    // with false; locMgr is already set at that point, so the disable branch
                    // removes the updates, clears locMgr and leaves the status Disabled.
                    if (locMgr.IsProviderEnabled(locationProvider))
                    {
                        UpdateIntervall();
                    }
                    else
                    {
                        BraroTec.HelperXF.Message(locationProvider + " is not available. Does the device have gps-services enabled?");
                        App.Settings.GpsActive = false;
                        GpsActive = false;
                    }
                }
                else
                {
                    if (value == false && locMgr != null)
                    {
                        // Runs before locMgr is cleared, because RequestSatStatus does nothing
                        // once the manager is gone.
                        RequestSatStatus(false, null);
                        locMgr.RemoveUpdates(this);
                        locMgr = null;

                        MyLocation.Status = CurrentLocation.eStatus.Disabled;
                    }

                }
            }
        }

        /// --------------------------------------------------
        private void UpdateIntervall(float speed = -1)
        {
            if (locMgr != null)
            {
                long ms = 2000;
                float dis = 10f;

                // With the default speed argument, the updates are always re-registered. Otherwise
                // they are re-registered only when the 2000 ms / 10 m constants differ from the
                // stored thresholds; on the first call the fields are still 0, so registration
                // happens.
                if (speed == -1 || ms != MIN_TIME_BW_UPDATES_MS || dis != MIN_DISTANCE_CHANGE_FOR_UPDATES)
                {
                    MIN_TIME_BW_UPDATES_MS = ms;
                    MIN_DISTANCE_CHANGE_FOR_UPDATES = dis;
                    // Removing first keeps this listener from being registered twice with the
                    // manager.
                    locMgr.RemoveUpdates(this);
                    locMgr.RequestLocationUpdates(locationProvider, MIN_TIME_BW_UPDATES_MS, MIN_DISTANCE_CHANGE_FOR_UPDATES, this);
                }
            }

        }

        /// --------------------------------------------------
        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras)
        {
            Debugger.Log(1, tag, provider + " availability has changed to " + status.ToString());
            // The status is written only for the three known availability values; anything else
            // leaves MyLocation.Status unchanged.
            switch (status)
            {
                case Availability.Available:
                    { MyLocation.Status = CurrentLocation.eStatus.Ok; break; }
                case Availability.OutOfService:
                    { MyLocation.Status = CurrentLocation.eStatus.Disabled; break; }
                // TemporarilyUnavailable is reported with the same Connecting status that is set
                // while waiting for the first fix.
                case Availability.TemporarilyUnavailable:
                    { MyLocation.Status = CurrentLocation.eStatus.Connecting; break; }
                default:
                    break;
            }
        }


        //##############################################################################
        private Action<string> sat_action;
        public void RequestSatStatus(bool request, Action<string> sat_action)
        {
            // The callback is cleared up front, so a stop request, or any call made while GPS is
            // inactive, leaves no satellite callback behind.
            this.sat_action = null;
            if (locMgr != null)
            {
                try
                {
                    if (request)
                    {
                        this.sat_action = sat_action;
                        locMgr.AddGpsStatusListener(this);
                    }
                    else
                    {
                        locMgr.RemoveGpsStatusListener(this);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// --------------------------------------------------
        public void OnGpsStatusChanged([GeneratedEnum] GpsEvent e)
        {
            // Events that arrive after GPS was disabled are ignored, since GetGpsStatus needs the
            // manager.
            if (locMgr == null) return;
            if (e == GpsEvent.SatelliteStatus)
            {
                GpsStatus gpsStatus = locMgr.GetGpsStatus(null);
                StringBuilder buf = new StringBuilder();
                buf.AppendLine("Prn     Azim     Elev    Snr");
                foreach (GpsSatellite s in gpsStatus.Satellites.ToEnumerable())
                {
                    // The bar length is Snr divided by 6 and truncated; for example, Snr 27.5
                    // gives 4.58, which becomes 4, so the bar is "====".
                    int snrValue = (int)(s.Snr / 6);
                    string snr = new string('=', snrValue);
                    // Prn is zero-padded to two digits; azimuth and elevation are rounded to three
                    // and two digits, so an azimuth of 45.6 prints as 046.
                    buf.AppendLine($"{s.Prn.ToString("00")}      {s.Azimuth.ToString("000")}        {s.Elevation.ToString("00")}       {snr}");
                }
                if (sat_action != null) sat_action(buf.ToString());
            }
        }

        /// --------------------------------------------------
        private Action<string> nmea_action;
        /// <summary>
        /// Unlike RequestSatStatus, this does nothing at all while GPS is inactive, so the stored
        /// callback is neither set nor cleared then.
        /// </summary>
        public void RequestNmea(bool request, Action<string> nmea_action)
        {
            if (locMgr != null)
            {
                if (request)
                {
                    this.nmea_action = nmea_action;
                    locMgr.AddNmeaListener(this);
                }
                else
                {
                    locMgr.RemoveNmeaListener(this);
                    this.nmea_action = null;
                }
            }
        }

        /// --------------------------------------------------
        public void OnNmeaReceived(long timestamp, string nmea)
        {
            Debugger.Log(1, "OnNmeaReceived", nmea);
            // The raw NMEA sentence is forwarded as received; the timestamp is not passed on.
            if (nmea_action != null) nmea_action(nmea);
        }

        //##############################################################################
        /// --------------------------------------------------
        public void SetMockLocation(Coordinate fakelocation)
        {
            MyLocation.Status = CurrentLocation.eStatus.Mock;
            // The caller's coordinate is stamped with the current UTC time before it becomes the
            // current location.
            fakelocation.Datetime = System.DateTime.UtcNow;
            MyLocation.Location = fakelocation;
        }

        /// --------------------------------------------------
        public void OnLocationChanged(Android.Locations.Location location)
        {
            if (location == null)
            {
                Debugger.Log(1, tag, "OnLocationChanged location is NULL");
                return;
            }
            Debugger.Log(1, tag, "OnLocationChanged  " + location.Latitude.ToString() + " " + location.Longitude.ToString());

            // The status is promoted to Ok only when the fix reports an accuracy under 100. For
            // example, accuracy 150 keeps the status Connecting and 20 sets it to Ok. Once the
            // status is Ok, this check is skipped.
            if (MyLocation.Status != CurrentLocation.eStatus.Ok)
                if (location.HasAccuracy && location.Accuracy < 100)
                    MyLocation.Status = CurrentLocation.eStatus.Ok;


            // Every non-null fix is stored, including inaccurate ones that did not promote the
            // status.
            MyLocation.Location = AppConverters.AndroidLocation2XCoordinate(location);

        }

        /// --------------------------------------------------
        public void OnProviderDisabled(string provider)
        {
            // The user switching the provider off is only logged; GpsActive, the stored setting
            // and MyLocation.Status are not changed here.
            Debugger.Log(1, tag, provider + " disabled by user");
        }

        /// --------------------------------------------------
        public void OnProviderEnabled(string provider)
        {
            Debugger.Log(1, tag, provider + " enabled by user");
        }


    }
}
