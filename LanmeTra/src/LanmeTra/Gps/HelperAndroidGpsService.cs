/*
 * Starts and stops the GPS service from a Context, choosing the implementation by Android version.
 * On Android 8 (API 26) and later it starts GpsListenerAndroid8 as a foreground service and also
 * binds to it through a LocationServiceConnection. On older versions it starts GpsListenerAndroid
 * as a plain started service. The intent and the connection are kept in static fields so that Stop
 * can unbind and stop whatever Start created.
 */
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace LanmeTra.Gps {
    //https://stackoverflow.com/questions/41548372/xamarin-service-ondestroy-briefly-method
    // https://github.com/xamarin/monodroid-samples/blob/master/Location/WhereAmI/Service/LocationService.cs

    public  class HelperAndroidGpsService  {
        static Android.Content.Intent gpsservice;
        static Location.Droid.Services.LocationServiceConnection locationServiceConnection;

        public static void Start(Android.Content.Context context) {

if ((int)Build.VERSION.SdkInt >= (int)BuildVersionCodes.O) 
            {
             

                // Must run before BindService below, which is passed the connection object this
                // creates.
                StartLocationServiceConnection();

                gpsservice = new Intent(context, typeof(GpsListenerAndroid8));
                context.StartForegroundService(gpsservice);



                //Start the service and bind to it.

                var locationServiceIntent = new Intent(context, typeof(GpsListenerAndroid8));
        // AutoCreate creates the service for this binding if it is not already running.
        context.BindService(locationServiceIntent, locationServiceConnection, Bind.AutoCreate);

            }
            else
            {

                gpsservice = new Intent(context, typeof(GpsListenerAndroid));
                context.StartService(gpsservice);

            }

        }

        /// <summary>
        /// The connection is nulled after unbinding so a second Stop does not unbind again; the
        /// intent is kept, so StopService is called on every Stop after a Start.
        /// </summary>
        public static void Stop(Android.Content.Context context) {
            if (locationServiceConnection != null) {
                Android.Util.Log.Debug("App", "Unbinding from LocationService");
                context.UnbindService(locationServiceConnection);
                locationServiceConnection = null;
            }
            if (gpsservice != null) {
                context.StopService(gpsservice);
            }
        }


        static void StartLocationServiceConnection() {

            locationServiceConnection = new Location.Droid.Services.LocationServiceConnection(null);
            // The connected handler only logs; nothing else is done with the bound service here.
            locationServiceConnection.ServiceConnected += (object sender, Location.Droid.Services.ServiceConnectedEventArgs e) => {
                Android.Util.Log.Debug("HelperAndroidGpsService", "Service Connected");

            };
        }


    }
}
