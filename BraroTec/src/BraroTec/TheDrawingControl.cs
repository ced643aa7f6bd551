using System;
using System.IO;
using Brinorel.MapEngine;
using Brinorel.MapEngine.Skia;
using LanraVia.Geo;
using SkiaSharp;
using Xamarin.Forms;

namespace BraroTec
{
    /// <summary>
    /// Surface of the XY diagram: Draw renders a scene (in device pixels) with the map engine's
    /// SkiaRenderer into a picture of the control's size, shown by UIControl.
    /// </summary>
    public class TheDrawingControl
    {
        readonly Image _image;
        readonly SkiaRenderer _renderer = new SkiaRenderer();

        /// <summary>
        /// While a finger pans over the diagram, the container's own panning is switched off.
        /// </summary>
        public TheDrawingControl(IGestureBubbling container)
        {
            _image = new Image { Aspect = Aspect.Fill, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand };
            var pan = new PanGestureRecognizer();
            pan.PanUpdated += (s, e) =>
            {
                if (container != null)
                    container.IgnorePanning = e.StatusType == GestureStatus.Started || e.StatusType == GestureStatus.Running;
            };
            _image.GestureRecognizers.Add(pan);
        }

        public View UIControl => _image;

        public void Draw(SceneElementsCollection scene)
        {
            double density = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
            int width = (int)(_image.Width * density), height = (int)(_image.Height * density);
            if (width <= 0 || height <= 0)
                return;
            byte[] png;
            using (var bitmap = new SKBitmap(width, height))
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                var view = PixelView(width, height);
                using (var result = new RenderResult { Scene = scene, CurrentView = view, Scale = density })
                    _renderer.Draw(canvas, view, result);
                canvas.Flush();
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    png = data.ToArray();
            }
            _image.Source = ImageSource.FromStream(() => new MemoryStream(png));
        }

        /// <summary>
        /// The renderer places scenes through a map view (web Mercator meters, 0/0 at the north-west
        /// corner of the world). A view of one meter per pixel centered at (width/2, height/2) there
        /// maps the scene's pixel coordinates onto the canvas unchanged.
        /// </summary>
        static CurrentView PixelView(int width, int height)
        {
            double world = LanraVia.Maps.Projection.WebMercator.WorldProjected.Width;
            double lon = width / 2d / world * 360 - 180;
            double lat = (2 * Math.Atan(Math.Exp(Math.PI * (1 - height / world))) - Math.PI / 2) * 180 / Math.PI;
            return new CurrentView(new Coordinate(lat, lon), Math.Log2(world / 256), width, height);
        }
    }
}
