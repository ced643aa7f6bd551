using System;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;
using BraroTec.Helper;
using LanmeTra.Helper;
using LanraVia.Sketch;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SketchImage), typeof(SketchImageRenderer))]

namespace LanmeTra.Helper
{
    /// <summary>
    /// The Android renderer of the sketch image: shows the background photo, fitted into the view, with the
    /// strokes drawn over it, reports the finger's pan (points and strokes are in the view's units, so they stay
    /// where they were drawn when a photo comes in), and gives the picture back as PNG bytes at the photo's size.
    /// </summary>
    public class SketchImageRenderer : ViewRenderer<SketchImage, ImageView>, ISketchRenderer
    {
        SKBitmap _background;
        byte[] _backgroundBytes;

        public SketchImageRenderer(Context context) : base(context)
        {
        }

        public event PannedDelegate OnPanned;

        public Sketch Sketch { get; set; } = new Sketch();

        /// <summary>
        /// Get: the photo with the strokes drawn in (the photo's bytes as they are while there is no stroke).
        /// Set: the photo behind the strokes; null for none.
        /// </summary>
        public byte[] BackgroundImage
        {
            get
            {
                if (Sketch.Count == 0)
                    return _backgroundBytes;
                using (var picture = Picture())
                using (var data = picture.Encode(SKEncodedImageFormat.Png, 100))
                    return data.ToArray();
            }
            set
            {
                _background?.Dispose();
                _background = value == null ? null : SKBitmap.Decode(value);
                _backgroundBytes = _background == null ? null : value;
                Refresh();
            }
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SketchImage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
                e.OldElement.Renderer = null;
            if (e.NewElement != null)
            {
                if (Control == null)
                    SetNativeControl(new ImageView(Context));
                e.NewElement.Renderer = this;
            }
        }

        public void Refresh()
        {
            using (var picture = Picture())
            {
                var pixels = picture.Pixels.Select(c => (int)(uint)c).ToArray();
                Control.SetImageBitmap(Android.Graphics.Bitmap.CreateBitmap(pixels, picture.Width, picture.Height, Android.Graphics.Bitmap.Config.Argb8888));
            }
        }

        public void Clear()
        {
            Sketch.Clear();
            Refresh();
        }

        /// <summary>The finger's way over the picture goes to OnPanned, begin at the first touch.</summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (!Element.NeedPan)
                return false;
            if (e.Action != MotionEventActions.Up)
                OnPanned?.Invoke(e.GetX(), e.GetY(), e.Action == MotionEventActions.Down);
            return true;
        }

        /// <summary>The picture's size: the photo's, else the view's.</summary>
        SKSizeI Size => _background != null ? new SKSizeI(_background.Width, _background.Height)
            : new SKSizeI(Math.Max(1, (int)Math.Round(Element.Width)), Math.Max(1, (int)Math.Round(Element.Height)));

        /// <summary>How the picture fits into the view, centred: its scale and its left top corner.</summary>
        (double scale, double left, double top) Fit()
        {
            var size = Size;
            double scale = Math.Min(Element.Width / size.Width, Element.Height / size.Height);
            return (scale, (Element.Width - size.Width * scale) / 2, (Element.Height - size.Height * scale) / 2);
        }

        /// <summary>The fill colour, the photo over it and the strokes over both, where they are in the view.</summary>
        SKBitmap Picture()
        {
            var size = Size;
            var bitmap = new SKBitmap(size.Width, size.Height);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(new SKColor((uint)Element.Fillcolor));
                if (_background != null)
                    canvas.DrawBitmap(_background, 0, 0);
                var (scale, left, top) = Fit();
                canvas.Scale((float)(1 / scale));
                canvas.Translate((float)-left, (float)-top);
                foreach (var element in Sketch.Where(s => s.Points.Count > 0))
                {
                    using (var paint = new SKPaint { Color = new SKColor((uint)element.Color), StrokeWidth = element.Size, IsAntialias = true,
                        Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round })
                    using (var path = new SKPath())
                    {
                        path.MoveTo((float)element.Points[0].X, (float)element.Points[0].Y);
                        foreach (var point in element.Points)
                            path.LineTo((float)point.X, (float)point.Y);
                        canvas.DrawPath(path, paint);
                    }
                }
            }
            return bitmap;
        }
    }
}
