/*
 * Pairs an ImageCheckbox with a text button in a horizontal row, and tapping either one toggles
 * the box. Each change of the box's Checked is passed on through OnCheckedChanged as a plain bool.
 */
using System;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class ImageTextCheckbox : StackLayout
    {
        public delegate void CheckedChangedDelegate(bool value);
        public event CheckedChangedDelegate OnCheckedChanged;

        ImageCheckbox chk1;
        Button btn;

        public ImageTextCheckbox(string text, string imagefileprefix = "checked_")
        {
            Orientation = StackOrientation.Horizontal;
            // Negative spacing pulls the text button against the icon.
            Spacing = -7d;

            btn = new Button { Text = text, BackgroundColor = Color.Transparent };
            btn.Clicked += btn_Clicked;

            chk1 = new ImageCheckbox(imagefileprefix);
            chk1.PropertyChanged += chk1_PropertyChanged;

            Children.Add(chk1);
            Children.Add(btn);
        }

        /// <summary>
        /// Hides the inherited IsEnabled, so it applies only through an ImageTextCheckbox
        /// reference; it enables or disables both children together.
        /// </summary>
        public bool IsEnabled { get { return chk1.IsEnabled; } set { chk1.IsEnabled = value; btn.IsEnabled = value; } }


        void chk1_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if ( e.PropertyName == ImageCheckbox.CheckedProperty.PropertyName && OnCheckedChanged != null )
                OnCheckedChanged(chk1.Checked.Value);
        }

        void btn_Clicked(object sender, EventArgs e)
        {
            // A box never given a value counts as unchecked, since Checked starts as null.
            chk1.Checked = !(chk1.Checked ?? false);
        }

        /// <summary>
        /// Reading throws InvalidOperationException while the box has never been given a value.
        /// </summary>
        public bool Checked { get { return chk1.Checked.Value; } set { chk1.Checked = value; } }

    }
}
