/*
 * A horizontal row of an optional label, a Stepper over the given range and increment, and a label
 * that echoes the stepper's value. Each value change, whether by the user or through the Value
 * setter, refreshes that label and is passed on through OnNewValue.
 */
using Xamarin.Forms;


namespace BraroTec.Helper
{
    public class StepperLabel : StackLayout
    {
        public delegate void ValueChangedDelegate(double value);
        public event ValueChangedDelegate OnNewValue;

        Stepper _stepper;
        Label _lblValue;

        public StepperLabel(double min, double max, double increment, string label, int width_label = 0)
        {
            Orientation = StackOrientation.Horizontal;
            VerticalOptions = LayoutOptions.Start;
            Spacing = 12d;

            if (!string.IsNullOrEmpty(label))
            {
                Label lbl = new Label { Style = Styles.QvmTextLabelStyle, Text = label, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };
                if (width_label > 0)
                    lbl.WidthRequest = width_label;
                Children.Add(lbl);
            }

            _stepper = new Stepper(min, max, 0d, increment)
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
            };
            _stepper.ValueChanged += _stepper_ValueChanged;

            Children.Add(_stepper);

            // Set here once, and afterwards only by the ValueChanged handler, using default double
            // formatting in the current culture, for example 0.5 or 12.
            _lblValue = new Label { Style = Styles.QvmTextLabelStyle, Text = _stepper.Value.ToString(), VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };
            Children.Add(_lblValue);
        }

        public double Value
        {
            get { return _stepper.Value; }
            set { _stepper.Value = value; }
        }

        void _stepper_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            _lblValue.Text = _stepper.Value.ToString();
            if (OnNewValue != null)
                OnNewValue(_stepper.Value);
        }

        /// <summary>
        /// Write-only, and it disables only the stepper; both labels stay as they are.
        /// </summary>
        public bool Enabled { set { _stepper.IsEnabled = value; } }
    }


}
