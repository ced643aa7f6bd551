// Stands in for Mono.Android's Android.Locations. LocationManager is the GPS device of this machine: it has
// no receiver, and delivers a fix to the registered listeners when told one (DeliverFix, the console's
// `gps LAT LON [ALT [SATS]]`), with the satellite status of the satellites used in it.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;

namespace Android.Locations
{
    public class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public bool HasAltitude { get; set; }
        public float Accuracy { get; set; }
        public bool HasAccuracy { get; set; }
        public float Speed { get; set; }
        public bool HasSpeed { get; set; }
        public float Bearing { get; set; }
        public bool HasBearing { get; set; }
        /// <summary>UTC time of the fix in milliseconds since 1970.</summary>
        public long Time { get; set; }
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public enum GpsEvent
    {
        Started = 1,
        Stopped = 2,
        FirstFix = 3,
        SatelliteStatus = 4
    }

    public class GpsSatellite : Java.Lang.Object
    {
        public int Prn { get; internal set; }
        public float Azimuth { get; internal set; }
        public float Elevation { get; internal set; }
        public float Snr { get; internal set; }
    }

    public class GpsStatus : Java.Lang.Object
    {
        readonly List<GpsSatellite> _satellites;

        internal GpsStatus(IEnumerable<GpsSatellite> satellites)
        {
            _satellites = satellites.ToList();
        }

        public IIterable Satellites => new SatelliteList(_satellites);

        public interface IListener
        {
            void OnGpsStatusChanged(GpsEvent e);
        }

        public interface INmeaListener
        {
            void OnNmeaReceived(long timestamp, string nmea);
        }

        public interface IIterable
        {
            IEnumerable<GpsSatellite> ToEnumerable();
        }

        class SatelliteList : IIterable
        {
            readonly List<GpsSatellite> _list;

            public SatelliteList(List<GpsSatellite> list)
            {
                _list = list;
            }

            public IEnumerable<GpsSatellite> ToEnumerable() => _list;
        }
    }

    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        /// <summary>The device's one location manager.</summary>
        public static LocationManager Device { get; } = new LocationManager();

        readonly List<ILocationListener> _listeners = new List<ILocationListener>();
        readonly List<GpsStatus.IListener> _statusListeners = new List<GpsStatus.IListener>();
        readonly List<GpsStatus.INmeaListener> _nmeaListeners = new List<GpsStatus.INmeaListener>();
        List<GpsSatellite> _satellites = new List<GpsSatellite>();

        LocationManager()
        {
        }

        /// <summary>
        /// Only "gps" counts as enabled, whatever the settings. On Android the answer follows the
        /// device's location settings, and other providers such as network can be enabled too.
        /// </summary>
        public bool IsProviderEnabled(string provider) => provider == GpsProvider;

        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            // provider, minTimeMs and minDistanceM are ignored, and no permission is checked:
            // every fix reaches every listener on the thread that calls DeliverFix. Android
            // throttles by time and distance, throws SecurityException without location permission
            // and calls back on a Looper.
            lock (_listeners)
                if (!_listeners.Contains(listener))
                    _listeners.Add(listener);
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (_listeners)
                _listeners.Remove(listener);
        }

        public bool AddGpsStatusListener(GpsStatus.IListener listener)
        {
            lock (_statusListeners)
                if (!_statusListeners.Contains(listener))
                    _statusListeners.Add(listener);
            return true;
        }

        public void RemoveGpsStatusListener(GpsStatus.IListener listener)
        {
            lock (_statusListeners)
                _statusListeners.Remove(listener);
        }

        public bool AddNmeaListener(GpsStatus.INmeaListener listener)
        {
            lock (_nmeaListeners)
                if (!_nmeaListeners.Contains(listener))
                    _nmeaListeners.Add(listener);
            return true;
        }

        public void RemoveNmeaListener(GpsStatus.INmeaListener listener)
        {
            lock (_nmeaListeners)
                _nmeaListeners.Remove(listener);
        }

        /// <summary>The satellites used in the last fix.</summary>
        public GpsStatus GetGpsStatus(GpsStatus status) => new GpsStatus(_satellites);

        /// <summary>
        /// A fix from the GPS receiver: handed to every listener registered for updates, then its satellite
        /// status (the satellites used, 8 unless told, numbered from 1, spread round the sky) to the status listeners.
        /// </summary>
        public void DeliverFix(double latitude, double longitude, double? altitude = null, int? used = null)
        {
            int satellites = used ?? 8;
            _satellites = Enumerable.Range(0, satellites).Select(i => new GpsSatellite
            {
                Prn = i + 1,
                Azimuth = 360f * i / satellites,
                Elevation = 15 + 60 * (i % 3) / 2,
                Snr = 25 + 5 * (i % 4)
            }).ToList();
            var now = DateTimeOffset.UtcNow;
            var location = new Location(GpsProvider)
            {
                Latitude = latitude,
                Longitude = longitude,
                Altitude = altitude ?? 0,
                HasAltitude = altitude.HasValue,
                Accuracy = 5,
                HasAccuracy = true,
                Time = now.ToUnixTimeMilliseconds()
            };
            ILocationListener[] listeners;
            lock (_listeners)
                listeners = _listeners.ToArray();
            foreach (var listener in listeners)
                listener.OnLocationChanged(location);

            GpsStatus.INmeaListener[] nmeaListeners;
            lock (_nmeaListeners)
                nmeaListeners = _nmeaListeners.ToArray();
            if (nmeaListeners.Length > 0)
            {
                var gga = Gga(now, latitude, longitude, altitude ?? 0, satellites);
                foreach (var listener in nmeaListeners)
                    listener.OnNmeaReceived(location.Time, gga);
            }

            GpsStatus.IListener[] statusListeners;
            lock (_statusListeners)
                statusListeners = _statusListeners.ToArray();
            foreach (var listener in statusListeners)
                listener.OnGpsStatusChanged(GpsEvent.SatelliteStatus);
        }

        /// <summary>The NMEA GGA sentence a receiver sends for the fix.</summary>
        static string Gga(DateTimeOffset time, double latitude, double longitude, double altitude, int satellites)
        {
            string Angle(double value, string format)
            {
                value = Math.Abs(value);
                var degrees = Math.Floor(value);
                return degrees.ToString(format, System.Globalization.CultureInfo.InvariantCulture)
                    + ((value - degrees) * 60).ToString("00.0000", System.Globalization.CultureInfo.InvariantCulture);
            }
            var body = string.Format(System.Globalization.CultureInfo.InvariantCulture, "GPGGA,{0:HHmmss.ff},{1},{2},{3},{4},1,{6:00},1.0,{5:0.0},M,0.0,M,,",
                time.UtcDateTime, Angle(latitude, "00"), latitude < 0 ? "S" : "N", Angle(longitude, "000"), longitude < 0 ? "W" : "E", altitude, satellites);
            var checksum = body.Aggregate(0, (sum, c) => sum ^ c);
            return "$" + body + "*" + checksum.ToString("X2");
        }
    }
}
