/*
 * A transparent button that flips a nullable Checked property on each click and shows the icon
 * named by the prefix plus "True" or "False", for example checked_True.
 */
using System;
using Xamarin.Forms;
using BraroTec.Helper;

namespace BraroTec.Helper
{
    public class ImageCheckbox : Button
    {
        string _imagefilePrefix = "checked_";

        public ImageCheckbox(string imagefileprefix = "checked_")
        {
            _imagefilePrefix = imagefileprefix;

            BackgroundColor = Color.Transparent;
            WidthRequest = HelperXF.ButtonSize;
            // Lifted negation keeps null as null, so a click on a box whose Checked was never set
            // leaves it null with no image.
            Clicked += (object sender, EventArgs e) => { Checked = !Checked; };
        }

        public int Tag { get; set; }

        public static readonly BindableProperty CheckedProperty=BindableProperty.Create<ImageCheckbox, bool?>(w => w.Checked, null, BindingMode.TwoWay);
        public bool? Checked { get { return (bool?)GetValue(CheckedProperty); } set { SetValue(CheckedProperty, value); } }

        void SetImage()
        {
            if (Checked.HasValue) 
                Image = HelperXF.IconFileName(_imagefilePrefix + Checked.Value.ToString());
        }
      
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // Runs for every change of Checked, whether it comes from a click, from code or from a
            // binding, so the icon follows the value.
            if (propertyName == CheckedProperty.PropertyName) 
                SetImage();
        }

    }
}
