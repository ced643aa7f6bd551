using Brinorel.MapEngine.Skia;
using LanraVia.Qmv;
using SkiaSharp;
using System;

namespace Brinorel.MapEngine
{
    /// <summary>
    /// What one render pass of a layer made: the scene for a view and, once SkiaRenderer has drawn
    /// it, the recorded picture and the viewport it was recorded in.
    /// </summary>
    public class RenderResult : IDisposable
    {
        public SceneElementsCollection Scene { get; set; }
        /// <summary>The view the scene was made for (often larger than the screen).</summary>
        public CurrentView CurrentView { get; set; }
        public VecmapSettings VecmapSettings { get; set; }
        /// <summary>Lines are clipped to CurrentView before drawing.</summary>
        public bool NeedClip { get; set; }
        /// <summary>Device scale the sizes of the scene are meant for; 0 = as the view's.</summary>
        public double Scale { get; set; }

        public SKPicture Recording { get; set; }
        public CurrentView ViewportAtRecording { get; set; }

        /// <summary>
        /// Draws the recording into a canvas showing the view: moved, scaled and turned from the
        /// viewport it was recorded in.
        /// </summary>
        public void DrawPicture(SKCanvas canvas, CurrentView view)
        {
            if (Recording == null)
                return;

            var from = ViewportAtRecording ?? view;
            // the recorded center as seen in the view, and the scale between the two resolutions
            from.ProjectedToPixelDouble(0, 0, out double fx, out double fy);
            view.ProjectedToPixelDouble(0, 0, out double vx, out double vy);
            float scale = (float)(from.MeterPerPixel / view.MeterPerPixel);
            float dx = (float)(vx + (from.Width / 2d - fx) * scale) - view.Width / 2;
            float dy = (float)(vy + (from.Height / 2d - fy) * scale) - view.Height / 2;

            var matrix = SKMatrix.CreateTranslation(-from.Width / 2, -from.Height / 2)
                .PostConcat(SKMatrix.CreateScale(scale, scale))
                .PostConcat(SKMatrix.CreateTranslation(dx, dy))
                .PostConcat(SKMatrix.CreateRotationDegrees((float)view.Rotation))
                .PostConcat(SKMatrix.CreateTranslation(view.Width / 2, view.Height / 2));
            canvas.DrawPicture(Recording, in matrix);
        }

        public void Dispose()
        {
            // layers dispose a result they replace on their render thread while the main thread
            // may draw it (SkiaRenderer.Draw locks it)
            lock (this)
            {
                Recording?.Dispose();
                Recording = null;
            }
        }
    }
}
