/*
 * Keeps a static compass heading and passes each significant change to the shared location object.
 * The static constructor subscribes to compass readings once, on first use of the class. Activate
 * starts or stops monitoring.
 */
using Foundation;
using System;
using UIKit;
using Xamarin.Essentials;

namespace BraroTec.GPS
{
    public class CompassListener
    {
        static SensorSpeed speed = SensorSpeed.Normal;
        public static double Direction { get; private set; } = 0;

        static CompassListener() 
        {
            Compass.ReadingChanged += Compass_ReadingChanged;
        }

        private static void Compass_ReadingChanged(object sender, CompassChangedEventArgs e)
        {
            // The minimum change in degrees before Direction updates is 1 on Android and 0.1
            // elsewhere. For example, a move from 90 to 90.5 updates only on other platforms.
            double diffrotation = Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? 1 : 0.1;
            if (Math.Abs(Direction - e.Reading.HeadingMagneticNorth) > diffrotation)
            {
                Direction = e.Reading.HeadingMagneticNorth;
                App.GpsListener.MyLocation.SetHeadingMagneticNorth(e.Reading.HeadingMagneticNorth);
            }
        }

        public static void Activate(bool onoff)
        {
            try
            {                
                // Any exception from starting or stopping is swallowed, including unsupported
                // hardware, so Activate does not throw.
                if (!onoff && Compass.IsMonitoring) { Compass.Stop(); }
                else if (onoff && !Compass.IsMonitoring) {Compass.Start(speed, true); }
            }
            catch (FeatureNotSupportedException)
            {

            }
            catch (Exception)
            {

            }
        }
    }
}
