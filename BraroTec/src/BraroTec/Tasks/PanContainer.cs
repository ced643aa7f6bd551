/*
 * Wraps a task view together with a grabber image and reports drag gestures to its owner. On each
 * size change it reads the map page orientation and rebuilds its stack only when that orientation
 * has changed. In portrait the grabber sits above the content in a vertical stack; in landscape it
 * sits beside the content in a horizontal stack. A pan moves the content along one axis, and on
 * release the offset is reported through OnPanCompleted before the content snaps back.
 */
using Xamarin.Forms;

namespace BraroTec.Tasks
{
    public class PanContainer : ContentView, Brinorel.MapEngine.IGestureBubbling
    {
        public bool IgnorePanning { get; set; }

        private View _contentTask;
        private Image _grabberHorizontal, _grabberVertical;
        StackLayout _stack;
        /// <summary>
        /// Null until the first size allocation; SetContent does nothing until then.
        /// </summary>
        bool? _isPortrait;
        bool? _previous;

        public event PanCompletedDelegate OnPanCompleted;

        public PanContainer()
        {
            var panGesture = new PanGestureRecognizer();
            panGesture.PanUpdated += OnPanUpdated;
            GestureRecognizers.Add(panGesture);
            BackgroundColor = Color.Transparent;

            Padding = 0;

            _grabberHorizontal = new Image() { Source = HelperXF.ImageSourceFromLanraviaResource("LanraVia.Icons.Standard.grabber_horizontal.png") };
            _grabberVertical = new Image() { Source = HelperXF.ImageSourceFromLanraviaResource("LanraVia.Icons.Standard.grabber_vertical.png") };

            _stack = new StackLayout() { Padding = new Thickness(0), Spacing = 0 };

            Content = _stack;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            _isPortrait = Maps.MapPage.IsPortrait;

            // On the first call _previous is null, so the comparison with a real value fails and
            // the layout is built.
            if (_previous == _isPortrait)
                return;

            _previous = _isPortrait;

            SetContent();
        }

        public View ContentTask
        {
            get { return _contentTask; }
            // Setting the task before the first size allocation only stores it, because SetContent
            // returns early; the view appears once the orientation is known.
            set
            {
                _contentTask = value;
                SetContent();
            }
        }

        void SetContent()
        {
            try
            {
                if (_isPortrait == null)
                    return;

                if (_contentTask == null)
                    return;

                _contentTask.BackgroundColor = HelperXF.AppthemeBackcolor;
                _stack.Children.Clear();

                if (_isPortrait.Value)
                {
                    _stack.Orientation = StackOrientation.Vertical;
                    _stack.Children.Add(_grabberHorizontal);
                }
                else
                {
                    _stack.Orientation = StackOrientation.Horizontal;

                    _stack.Children.Add(_grabberVertical);
                }

                _stack.Children.Add(_contentTask);
            }
            catch (System.Exception)
            {
            }
        }

        private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            if (IgnorePanning)
                return;
            var panG = e;
            switch (panG.StatusType)
            {

                case GestureStatus.Started:
                    Content.TranslationX = 0;
                    Content.TranslationY = 0;
                    break;
                case GestureStatus.Running:
                    // Orientation is read from the map page at this moment rather than from the
                    // cached field; portrait moves vertically and landscape moves horizontally.
                    if ((Maps.MapPage.IsPortrait))
                        Content.TranslationY = panG.TotalY;
                    else
                        Content.TranslationX = panG.TotalX;
                    break;
                case GestureStatus.Completed:
                    // Reports the offset at release, for example (0, 120) after dragging 120 units
                    // down in portrait, and then resets it to zero.
                    OnPanCompleted?.Invoke(Content.TranslationX, Content.TranslationY);
                    Content.TranslationX = 0;
                    Content.TranslationY = 0;
                    break;

            }
        }
    }
}
