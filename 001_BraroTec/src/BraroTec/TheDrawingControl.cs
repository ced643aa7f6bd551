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
                var view = new CurrentView(new Coordinate(0, 0), 0, width, height, 0, density);
                using (var result = new RenderResult { Scene = scene, CurrentView = view })
                    _renderer.Draw(canvas, view, result);
                canvas.Flush();
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                    png = data.ToArray();
            }
            _image.Source = ImageSource.FromStream(() => new MemoryStream(png));
        }
    }
}
