/*
 * Runs as an Android service that feeds GPS fixes from the platform LocationManager into a shared
 * CurrentLocation object, and registers itself as App.GpsListener when created. The GpsActive
 * property is the switch. Turning it on gets the manager and registers for location updates
 * through UpdateIntervall. Turning it off removes the listeners and drops the manager, and its
 * getter only reports whether a manager is held. Platform callbacks then update MyLocation's
 * status and position, while the optional satellite and NMEA callbacks format or forward raw data
 * to delegates given by callers; simulated and mock positions write MyLocation directly without
 * the platform.
 */
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Runtime;

using LanraVia.Gps;
using LanraVia.Geo;
using BraroTec;
using System.Linq;
using System.Text;
using Android.Util;
using System.Threading.Tasks;
using Android;
using System;
using System.Diagnostics;

using Application = Android.App.Application;

namespace LanmeTra.Gps {
    // https://multidots.com/foreground-service-and-background-service-in-android-8-and-above/
    //https://codinghub.io/implement-a-service-in-xamarin-android-that-gets-the-users-location/
    //https://code.tutsplus.com/tutorials/GetActivity-running-for-android-sdk-beginners-gt--mobile-10099
    
    [Service]
    public class GpsListenerAndroid : Service, IGpsListener, ILocationListener, GpsStatus.IListener, GpsStatus.INmeaListener {

        /// <summary>
        /// Set exactly while GPS is active; the methods that call into the platform check it for
        /// null first.
        /// </summary>
        Android.Locations.LocationManager locMgr = null;
        string locationProvider;
        /// <summary>
        /// Together with MIN_TIME_BW_UPDATES_MS, holds the values last passed to
        /// RequestLocationUpdates; UpdateIntervall compares against them to decide whether to
        /// register again.
        /// </summary>
        public float MIN_DISTANCE_CHANGE_FOR_UPDATES;
        public long MIN_TIME_BW_UPDATES_MS = 0;// for status+speed. 0 = as often as possible
        private string tag = "GpsListener";

        public CurrentLocation MyLocation { get; set; }
        public string SatStatus { get; set; }


        /// <summary>
        /// MyLocation is created before GpsActive is assigned because the setter writes to it; with
        /// AllowLocation forced to true, GPS starts only if the saved GpsActive setting is on.
        /// </summary>
        public override void OnCreate() {
            base.OnCreate();
            App.GpsListener = this;
            MyLocation = new CurrentLocation(App.Settings);
            App.Settings.AllowLocation = true;
            GpsActive = App.Settings.GpsActive && App.Settings.AllowLocation;
        }

        public override void OnDestroy() {
            base.OnDestroy();
        }

        public override bool OnUnbind(Intent intent) {
            return base.OnUnbind(intent);
        }

        public override void OnRebind(Intent intent) {
            base.OnRebind(intent);
        }


        public bool IsSimulating { get; set; }
        /// <summary>
        /// Marks the source as simulated and stores the coordinate without changing status or
        /// touching the platform manager.
        /// </summary>
        public void SimulatorNewLocation(Coordinate location) {
            IsSimulating = true;
            MyLocation.Location = location;
        }

        public async Task SetGpsActive(bool active) {
            GpsActive = active;
        }

        // https://github.com/xamarin/monodroid-samples/blob/master/Location/WhereAmI/Service/LocationService.cs
        // https://www.c-sharpcorner.com/blogs/xamarin-tutorial-get-current-location

        public bool GpsActive {
            // The getter holds no flag of its own: GPS counts as active whenever a manager is
            // held.
            get { return locMgr != null; }
            set {
                // Activation resets the first-point flag and shows Connecting until
                // OnStatusChanged or an accurate fix sets Ok.
                if (value && locMgr == null) {  // --> becomes active
                    MyLocation.Viewmodel = App.AllMyData.GpsOnlineLogs;
                    MyLocation.IsFirstpoint = true;
                    MyLocation.Status = CurrentLocation.eStatus.Connecting;
                    locMgr = GetSystemService(LocationService) as Android.Locations.LocationManager;
                    locationProvider = LocationManager.GpsProvider;
                    if (locMgr.IsProviderEnabled(locationProvider)) {
                        UpdateIntervall(-1);
                    }
                    else {
                            HelperXF.Message(locationProvider + " is not available. Does the device have gps-services enabled?");
                        App.Settings.GpsActive = false;
                        // Re-entering the setter with locMgr already assigned takes the
                        // deactivation branch, which releases the manager and sets status
                        // Disabled, so the getter reports false afterwards.
                        GpsActive = false; 
                    }
                }
                else if (!value && locMgr != null) {      // --> becomes inactive
                    // The satellite listener is removed while locMgr is still set, because
                    // RequestSatStatus does nothing once it is null.
                    RequestSatStatus(false, null);
                    locMgr.RemoveUpdates(this);
                    locMgr = null;
                    MyLocation.Status = CurrentLocation.eStatus.Disabled;
                }
            }
        }

        /// <summary>
        /// A speed of -1 forces registration. Any other value registers again only if the stored
        /// fields differ from 2000 ms and 10 m, and after the first forced call they match unless
        /// changed from outside. The speed is not used otherwise.
        /// </summary>
        private void UpdateIntervall(float speed) {
            if(locMgr != null) {
                long updatesMS = 2000;// with 1000 there are sometimes problems in lostmarkers from sat to wait status
                float minDistance = 10;

                if (speed == -1|| 
                    updatesMS != MIN_TIME_BW_UPDATES_MS ||
                    minDistance != MIN_DISTANCE_CHANGE_FOR_UPDATES) {
                    MIN_TIME_BW_UPDATES_MS = updatesMS;
                    MIN_DISTANCE_CHANGE_FOR_UPDATES = minDistance;

                    // The current registration is dropped before registering with the stored
                    // interval and distance.
                    locMgr.RemoveUpdates(this);
                    locMgr.RequestLocationUpdates(locationProvider, MIN_TIME_BW_UPDATES_MS, MIN_DISTANCE_CHANGE_FOR_UPDATES, this);
                }
            }
        }
        /// <summary>
        /// Maps provider availability to MyLocation status; any other value leaves the status
        /// unchanged.
        /// </summary>
        public void OnStatusChanged(string provider, [GeneratedEnum] Availability status, Bundle extras) {
            Debugger.Log(1, tag, provider + " availability has changed to " + status.ToString());

            //  https://codinghub.io/implement-a-service-in-xamarin-android-that-gets-the-users-location/
            switch (status) {
                case Availability.TemporarilyUnavailable:
                    MyLocation.Status = CurrentLocation.eStatus.Connecting;

                    break;
                case Availability.OutOfService:
                    MyLocation.Status = CurrentLocation.eStatus.Disabled;
                    break;
                case Availability.Available:
                    MyLocation.Status = CurrentLocation.eStatus.Ok;
                    break;
            }
        }

        public void RequestSatStatus(bool request, Action<string> sat_action) {
            // The delegate is cleared first, so a call with request false, or made while there is
            // no manager, leaves no callback behind.
            this.sat_action = null;
            if (locMgr != null) {
                if (request) {
                    this.sat_action = sat_action;
                    locMgr.AddGpsStatusListener(this);
                }
                else {
                    locMgr.RemoveGpsStatusListener(this);
                }
            }
        }
        
        public void OnGpsStatusChanged([GeneratedEnum] GpsEvent e) {
            if (locMgr == null) return;
            if (e == GpsEvent.SatelliteStatus) {
                GpsStatus gps_status = locMgr.GetGpsStatus(null);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Prn     Azim     Elev    Snr");// different lines for multine if StatusText is long
                foreach (GpsSatellite sat in gps_status.Satellites.ToEnumerable()) {
                    // Each '=' stands for 6 units of SNR, truncated; for example an SNR of 40
                    // gives 6 marks.
                    var snr_as3_char = (int)(sat.Snr / 6);
                    var snr = new string('=', snr_as3_char);
                    // Argument indices put azimuth before elevation, so the columns read Prn,
                    // azimuth, elevation and bar, matching the header line.
                    sb.AppendLine(
                        string.Format("{0}      {2}        {1}       {3}",
                            sat.Prn.ToString("00"),
                            sat.Elevation.ToString("00"),
                            sat.Azimuth.ToString("000"),
                            snr
                            )
                        );
                }
                if (sat_action != null) {
                    sat_action(sb.ToString()); 
                }
            }
        }
        Action<string> sat_action;


        Action<string> nmea_action;

        /// <summary>
        /// With no manager neither branch runs, so any earlier delegate is kept.
        /// </summary>
        public void RequestNmea(bool request, Action<string> nmea_action) {
            if (locMgr != null) {
                if (request) {
                    this.nmea_action = nmea_action;
                    locMgr.AddNmeaListener(this);
                }
                else {
                    locMgr.RemoveNmeaListener(this);
                    this.nmea_action = null;
                }
            }
        }
        public void OnNmeaReceived(long timestamp, string nmea) {
            Debugger.Log(1, "OnNmeaReceived", nmea);
            if (nmea_action != null) {
                nmea_action(nmea);
            }

        }

        /// <summary>
        /// Overwrites the passed coordinate's Datetime with the current UTC time before storing it,
        /// and sets status Mock.
        /// </summary>
        public void SetMockLocation(Coordinate fakelocation) {
            MyLocation.Status = CurrentLocation.eStatus.Mock;
            fakelocation.Datetime = DateTime.UtcNow;
            MyLocation.Location = fakelocation;

        }

        public void OnLocationChanged(Android.Locations.Location location) {
            if (location == null) {
                Debugger.Log(1, tag, "OnLocationChanged location is NULL");
                return;
            }
            Debugger.Log(1, tag, "OnLocationChanged  " + location.Latitude.ToString() + " " + location.Longitude.ToString());
            // A fix raises status to Ok only when it reports an accuracy under 100 m. For example,
            // 35 m sets Ok while 150 m leaves the status as is, but the position is stored either
            // way.
            if (MyLocation.Status != CurrentLocation.eStatus.Ok
                && location.HasAccuracy
                && location.Accuracy < 100
                ) {
                MyLocation.Status = CurrentLocation.eStatus.Ok;
            }
            MyLocation.Location = AppConverters.AndroidLocation2XCoordinate(location);
        }

        public void OnProviderDisabled(string provider) {
            Debugger.Log(1, tag, provider + " disabled by user");
        }

        public void OnProviderEnabled(string provider) {
            Debugger.Log(1, tag, provider + " enabled by user");
        }

        /// <summary>
        /// Returning null means clients cannot bind to this service; it only runs as a started
        /// service.
        /// </summary>
        public override Android.OS.IBinder OnBind(Android.Content.Intent intent) {
            return null;
        }
    }// class


    public class CompassChangedEventArgs : EventArgs //could include other info such as magnetic vs. true heading
    {
        public CompassChangedEventArgs(double heading) {
            Heading = heading;
        }
        public double Heading { get; }
    }
}
