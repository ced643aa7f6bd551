// Stands in for SkiaSharp.Views.Forms' SKCanvasView: there is no screen, so the view keeps its picture in a raster
// bitmap of its laid-out size, painted by PaintSurface whenever it is invalidated. The console display reads it
// with Snapshot() and delivers touches with SendTouch().
using System;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
	public class SKCanvasView : View
	{
		readonly object _lock = new object();
		SKBitmap _screen;

		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

		public event EventHandler<SKTouchEventArgs> Touch;

		public bool EnableTouchEvents { get; set; }

		/// <summary>
		/// Paints the view again at its current size; without a size there is nothing to paint.
		/// </summary>
		public void InvalidateSurface()
		{
			int w = (int)Math.Round(Width), h = (int)Math.Round(Height);
			if (w <= 0 || h <= 0)
				return;

			lock (_lock)
			{
				var info = new SKImageInfo(w, h, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
				if (_screen == null || _screen.Width != w || _screen.Height != h)
				{
					_screen?.Dispose();
					_screen = new SKBitmap(info);
				}

				using (var surface = SKSurface.Create(info, _screen.GetPixels(), _screen.RowBytes))
				{
					OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
					surface.Canvas.Flush();
				}
			}
		}

		/// <summary>
		/// A copy of what the view shows, painted first if it has not been painted at its size yet;
		/// null while the view has no size.
		/// </summary>
		public SKBitmap Snapshot()
		{
			lock (_lock)
			{
				if (_screen == null || _screen.Width != (int)Math.Round(Width) || _screen.Height != (int)Math.Round(Height))
					InvalidateSurface();
				return _screen?.Copy();
			}
		}

		/// <summary>
		/// A finger on the canvas, location in pixels; only delivered while touch events are enabled.
		/// </summary>
		public void SendTouch(SKTouchEventArgs e)
		{
			if (EnableTouchEvents)
				OnTouch(e);
		}

		protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			PaintSurface?.Invoke(this, e);
		}

		protected virtual void OnTouch(SKTouchEventArgs e)
		{
			Touch?.Invoke(this, e);
		}
	}
}
