/*
 * A horizontal row with a caption label and a switch, passing each toggle of the switch on as a
 * bool through the OnNewValue event.
 */
using Xamarin.Forms;

namespace BraroTec.Helper
{
    /// <summary>
    /// A switch with its caption; OnNewValue reports each change of the switch.
    /// </summary>
    public class SwitchLabel : StackLayout
    {
        public delegate void NewValueDelegate(bool value);

        public event NewValueDelegate OnNewValue;

        readonly Switch _switch;

        public SwitchLabel(string text)
        {
            Orientation = StackOrientation.Horizontal;
            Padding = 0;
            _switch = new Switch { VerticalOptions = LayoutOptions.Center };
            // With no subscribers, the null-conditional call does nothing.
            _switch.Toggled += (s, e) => OnNewValue?.Invoke(e.Value);
            Children.Add(new Label { Text = text, Style = Styles.QvmTextLabelStyle });
            // The label is added first, so the caption sits to the left of the switch.
            Children.Add(_switch);
        }
    }
}
