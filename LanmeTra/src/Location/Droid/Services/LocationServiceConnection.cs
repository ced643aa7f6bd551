/*
 * Connects the app to the bound GPS service and starts its GPS once binding completes. When
 * Android reports the connection, the returned LocationServiceBinder replaces the one given to the
 * constructor and is flagged as bound. ServiceConnected subscribers are then raised, and only
 * after that is StartGpsAtLast called on the service the binder carries. Disconnection just clears
 * the bound flag on whichever binder is current.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Util;
using LanmeTra.Gps;

namespace Location.Droid.Services
{
    /// <summary>
    /// The app's connection to the GPS service. Once the service is bound, its GPS starts
    /// (StartGpsAtLast), which loads the UI.
    /// </summary>
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected;

        public LocationServiceConnection(LocationServiceBinder binder)
        {
            Binder = binder;
        }

        public LocationServiceBinder Binder { get; set; }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // A binder of any other type makes the method return early, so IsBound stays false, no
            // event fires and GPS is not started.
            var serviceBinder = service as LocationServiceBinder;
            if (serviceBinder == null)
                return;
            Binder = serviceBinder;
            Binder.IsBound = true;
            Log.Debug("ServiceConnection", "OnServiceConnected Called");
            ServiceConnected?.Invoke(this, new ServiceConnectedEventArgs { Binder = service });
            serviceBinder.Service.StartGpsAtLast();
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            if (Binder != null)
                Binder.IsBound = false;
            Log.Debug("ServiceConnection", "Service unbound");
        }
    }

    /// <summary>What a bound GPS service hands its client: the service itself.</summary>
    public class LocationServiceBinder : Binder
    {
        public LocationServiceBinder(GpsListenerAndroid8 service)
        {
            Service = service;
        }

        public GpsListenerAndroid8 Service { get; }

        public bool IsBound { get; set; }
    }

    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }
}
