/*
 * An icon button stacked over a small caption. Clicks on the inner ImageButton are raised again as
 * this control's Clicked. The caption only takes room when it has text. Selected tints the
 * background so a tab strip can mark the current tab.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    /// <summary>
    /// An icon button with an optional caption below it; tab strips mark the chosen one with Selected.
    /// </summary>
    public class ImageButtonEx : StackLayout
    {
        readonly ImageButton _image;
        readonly Label _label;
        bool _selected;

        public event EventHandler Clicked;

        /// <summary>
        /// No icon, no caption, a 40 x 40 image and not selected.
        /// </summary>
        public ImageButtonEx() : this(null, null, 40, false)
        {
        }

        public ImageButtonEx(string icon, string text, int size, bool selected)
        {
            Orientation = StackOrientation.Vertical;
            Spacing = 0;
            Padding = 2;
            _image = new ImageButton { BackgroundColor = Color.Transparent, Padding = 0 };
            // Handlers get this control as sender, not the inner ImageButton.
            _image.Clicked += (s, e) => Clicked?.Invoke(this, EventArgs.Empty);
            _label = new Label { FontSize = 10, HorizontalTextAlignment = TextAlignment.Center, IsVisible = false };
            Children.Add(_image);
            Children.Add(_label);
            // These go through the properties, so the caption's visibility and the background
            // follow the values from the start.
            Text = text;
            Selected = selected;
            SetIcon(icon, size);
        }

        public string Text
        {
            get => _label.Text;
            set
            {
                _label.Text = value;
                // Null or empty text hides the label, so a button without a caption is no taller
                // than its icon.
                _label.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                // A translucent grey (alpha 0.35) marks the selected button; unselected it is
                // transparent.
                BackgroundColor = value ? Color.FromRgba(0.5, 0.5, 0.5, 0.35) : Color.Transparent;
            }
        }

        /// <summary>
        /// Shows the icon (a resource name as HelperXF.ImageSourceFromResource takes it) at size x size.
        /// </summary>
        public Task LoadImage(string icon, int size)
        {
            // The image is set at once, so the returned task is already complete.
            SetIcon(icon, size);
            return Task.CompletedTask;
        }

        void SetIcon(string icon, int size)
        {
            _image.WidthRequest = size;
            _image.HeightRequest = size;
            // A null or empty icon clears the image but still applies the size.
            _image.Source = string.IsNullOrEmpty(icon) ? null : HelperXF.ImageSourceFromResource(icon);
        }
    }
}
