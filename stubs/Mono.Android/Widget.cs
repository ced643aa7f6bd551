// Stands in for Mono.Android's Android.Views.View with its touch events (MotionEvent) and Android.Widget.ImageView:
// a view has no screen here; it gets the touches the console's `pan` hands it and draws into a canvas when asked.
using System;
using Android.Content;
using Android.Graphics;

namespace Android.Views
{
    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2
    }

    /// <summary>One step of a finger on a view: where (in the view's pixels) and whether it goes down, moves or lifts.</summary>
    public class MotionEvent : Java.Lang.Object
    {
        float _x;
        float _y;

        public MotionEventActions Action { get; private set; }

        public float GetX() => _x;

        public float GetY() => _y;

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
            => new MotionEvent { Action = action, _x = x, _y = y };
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        /// <summary>A finger on the view; true when the view takes it.</summary>
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        /// <summary>Draws what the view shows into the canvas, at the canvas's size.</summary>
        public virtual void Draw(Canvas canvas)
        {
        }
    }
}

namespace Android.Widget
{
    /// <summary>Shows a bitmap, scaled to fit the view and centred.</summary>
    public class ImageView : Android.Views.View
    {
        Bitmap _bitmap;

        public ImageView(Context context) : base(context)
        {
        }

        public void SetImageBitmap(Bitmap bm) => _bitmap = bm;

        public override void Draw(Canvas canvas)
        {
            if (_bitmap == null)
                return;
            double scale = Math.Min((double)canvas.Width / _bitmap.Width, (double)canvas.Height / _bitmap.Height);
            int w = (int)(_bitmap.Width * scale), h = (int)(_bitmap.Height * scale);
            int left = (canvas.Width - w) / 2, top = (canvas.Height - h) / 2;
            canvas.DrawBitmap(_bitmap, null, new Rect(left, top, left + w, top + h), null);
        }
    }
}
