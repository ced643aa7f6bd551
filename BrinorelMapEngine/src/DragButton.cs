using System;
using Xamarin.Forms;

namespace Brinorel.MapEngine
{
    /// <summary>
    /// A round handle the user drags over the map (ITheNewMapControl.InitDrag puts it on the map's
    /// layout). While it moves, and once when it is let go, it reports its center in layout units.
    /// </summary>
    public class DragButton : ContentView
    {
        public enum DragButtonStatus
        {
            OnDrag,
            Finished
        }

        /// <summary>
        /// The center of the button in the layout and the state of the drag.
        /// </summary>
        public event Action<Point, DragButtonStatus> Dragged;

        double _startX, _startY;

        public DragButton(double size)
        {
            WidthRequest = size;
            HeightRequest = size;
            Content = new BoxView { Color = Color.FromRgba(255, 0, 0, 128), CornerRadius = size / 2 };

            var pan = new PanGestureRecognizer();
            pan.PanUpdated += Pan_PanUpdated;
            GestureRecognizers.Add(pan);
        }

        public Point Center => new Point(X + TranslationX + Width / 2, Y + TranslationY + Height / 2);

        private void Pan_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    _startX = TranslationX;
                    _startY = TranslationY;
                    break;
                case GestureStatus.Running:
                    TranslationX = _startX + e.TotalX;
                    TranslationY = _startY + e.TotalY;
                    Dragged?.Invoke(Center, DragButtonStatus.OnDrag);
                    break;
                case GestureStatus.Completed:
                case GestureStatus.Canceled:
                    Dragged?.Invoke(Center, DragButtonStatus.Finished);
                    break;
            }
        }
    }
}
