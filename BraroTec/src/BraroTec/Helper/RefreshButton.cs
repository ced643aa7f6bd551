/*
 * Builds a horizontal row with 5-unit spacing and creates an accent-styled message label, empty at
 * first, and an activity indicator.
 */
using Xamarin.Forms;
using LanraVia.Localization;

namespace BraroTec.Helper
{
    public class RefreshButton : StackLayout
    {
        private ActivityIndicator _busyIndicator;
        private Label lblMessage;

        public RefreshButton()
        {
            Orientation = StackOrientation.Horizontal;
            Spacing = 5d;
            lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = "" };
            _busyIndicator = new ActivityIndicator();
        }
    }
}
