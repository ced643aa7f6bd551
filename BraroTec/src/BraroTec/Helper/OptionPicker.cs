/*
 * A horizontal row of an optional label and a Picker that maps the picker's index onto a list of
 * values of type T. Values fills the picker with ValueLabels when those are set, and otherwise
 * with each value's ToString. SelectedItem translates between index and value. Changes are
 * reported through OnNewValue: on iOS when the picker loses focus or SelectedItem is assigned, and
 * elsewhere when the selected index changes.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class OptionPicker<T> : StackLayout
    {
        public delegate void ValueChangedDelegate(T value);
        public event ValueChangedDelegate OnNewValue;

        Picker _picker;
        Label _label;
        List<T> _values;

        /// <summary>Free for the caller, e.g. the value before a change.</summary>
        public object Tag { get; set; }

        /// <summary>Changes the label's text; a picker made without a label has none.</summary>
        public void SetLabel(string text)
        {
            if (_label != null)
                _label.Text = text;
        }

        /// <summary>
        /// A width of 0 or less leaves that size unrequested; without a picker width, both the row
        /// and the picker fill and expand.
        /// </summary>
        public OptionPicker(string label, int width_label = 0, int width_picker = 0)
        {
            _values = new List<T>();

            Orientation = StackOrientation.Horizontal;
            VerticalOptions = LayoutOptions.Start;
            HorizontalOptions = LayoutOptions.Start;
            if (!string.IsNullOrEmpty(label))
            {
                Label lbl = _label = new Label { Style = Styles.QvmTextLabelStyle, Text = label, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.Start };

                if (width_label > 0)
                    lbl.WidthRequest = width_label;
                Children.Add(lbl);
            }

            _picker = new Picker
            {
                Title = label,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };

            // On iOS the value is passed on once the user leaves the picker, not on each index
            // change.
            if (Device.OS == TargetPlatform.iOS)
                _picker.Unfocused += _picker_Unfocused;
            else
                _picker.SelectedIndexChanged += _picker_SelectedIndexChanged;

            if (width_picker > 0)
                _picker.WidthRequest = width_picker;
            else
            {
                HorizontalOptions = LayoutOptions.FillAndExpand;
                _picker.HorizontalOptions = LayoutOptions.FillAndExpand;
            }
            Children.Add(_picker);

        }

        public bool Enabled { set { _picker.IsEnabled = value; } }


        void _picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (OnNewValue != null)
                OnNewValue(SelectedItem);
        }

        void _picker_Unfocused(object sender, FocusEventArgs e)
        {
            _picker_SelectedIndexChanged(sender, e);
        }

        /// <summary>
        /// Values must be assigned first because the SelectedItem setter searches it; selecteditem
        /// has to be a T or the cast throws.
        /// </summary>
        public void Init(List<T> items, object selecteditem)
        {
            Values = items;
            SelectedItem = (T)selecteditem;
        }

        /// <summary>
        /// Only read by the Values setter, so it must be set before Values; its i-th string labels
        /// Values[i].
        /// </summary>
        public List<string> ValueLabels { get; set; }

        public List<T> Values
        {
            get
            {
                return _values;
            }
            set
            {
                _values = value;
                _picker.Items.Clear();

                if (ValueLabels != null)
                {
                    foreach (string s in ValueLabels)
                        _picker.Items.Add(s);
                }
                else if (_values != null)
                {
                    foreach (T v in _values)
                        _picker.Items.Add(v.ToString());
                }
            }
        }

        public int SelectedIndex { get { return _picker.SelectedIndex; } }

        public T SelectedItem
        {
            get
            {
                // Nothing selected gives default(T), for example null or 0.
                if (_picker.SelectedIndex != -1)
                    return _values[_picker.SelectedIndex];
                else
                    return default(T);
            }
            set
            {
                // A value not in the list selects index 0: with values 5, 10 and 20, assigning 7
                // shows 5.
                int i = _values.FindIndex(x => x.Equals(value));
                if (i < 0)
                    i = 0;
                _picker.SelectedIndex = i;
                // On other platforms the SelectedIndexChanged handler reports the change, and only
                // when the index actually differs.
                if (Device.OS == TargetPlatform.iOS && OnNewValue != null)
                    OnNewValue(SelectedItem);
            }
        }
    }
}
