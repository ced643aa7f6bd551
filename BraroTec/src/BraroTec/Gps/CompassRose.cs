/*
 * Draws a compass overlay from two stacked images. On every compass reading the rose turns against
 * the magnetic heading and the pointer turns to MapViewDirection. The constructor starts compass
 * monitoring only if it is not already running and subscribes to readings. Any exception there is
 * swallowed, which leaves Control null. Dispose only unsubscribes and leaves monitoring running.
 */
using System;
using xf = Xamarin.Forms;

namespace BraroTec.GPS
{
    public class CompassRose : IDisposable
    {
        public bool MapSettingHeadingUp { get; set; }
        public double MapViewDirection { get; set; }

        xf.Image imgRose;
        xf.Image imgPointer;

        public xf.View Control { get; }

        public CompassRose()
        {
            try
            {
                MapSettingHeadingUp = App.Settings.MapSettingHeadingUp;
                if (!Xamarin.Essentials.Compass.IsMonitoring)
                {
                    // The second argument enables the low-pass filter of Xamarin.Essentials,
                    // smoothing the heading.
                    Xamarin.Essentials.Compass.Start(Xamarin.Essentials.SensorSpeed.UI, true);
                }
                Xamarin.Essentials.Compass.ReadingChanged += Compass_ReadingChanged;
                // InputTransparent lets touches pass through the overlay to the view beneath.
                var grid = new xf.Grid
                {
                    InputTransparent = true
                };
                imgPointer = new xf.Image()
                {
                    Source = HelperXF.ImageSourceFromLanraviaResource("LanraVia.Icons.Standard.kompass_qvm_nadel_map.png")
                };
                grid.Children.Add(imgPointer, 0, 0);
                imgRose = new xf.Image()
                {
                    Source = HelperXF.ImageSourceFromLanraviaResource("LanraVia.Icons.Standard.kompass_qvm_scale_01.png")
                };
                // Both images share cell 0,0; the rose is added last and so is drawn above the
                // pointer.
                grid.Children.Add(imgRose, 0, 0);
                Control = grid;
            }
            // Not supported on device
            catch (Xamarin.Essentials.FeatureNotSupportedException) { }
            // Some other exception has occurred
            catch (Exception) { }
        }

        private void Compass_ReadingChanged(object sender, Xamarin.Essentials.CompassChangedEventArgs e)
        {
            var heading = e.Reading.HeadingMagneticNorth;
            imgPointer.Rotation = MapViewDirection;
            // Heading 90 gives a rose rotation of 270, turning the rose's north back toward real
            // north.
            imgRose.Rotation = 360 - heading;
        }

        public void Dispose()
        {
            Xamarin.Essentials.Compass.ReadingChanged -= Compass_ReadingChanged;
        }
    }
}
