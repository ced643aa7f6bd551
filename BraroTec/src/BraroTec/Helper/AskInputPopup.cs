/*
 * Shows a modal popup that asks for a name and returns the entered text on OK or null on Cancel.
 * The entry's change handler checks every edit: a name whose lowercase form is in not_allowed
 * shows the file-exists message and disables OK. Otherwise OK is enabled only for a non-empty name
 * that differs from current.
 */
using BraroTec.Helper;
using LanraVia.Localization;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class AskInputPopup
    {
        /// <summary>
        /// not_allowed is compared with the lowercased input, so its entries must be lowercase to
        /// match; when current is given, the list is changed in place.
        /// </summary>
        public static async Task<string> EnterName(string title, string message, string current, List<string> not_allowed)
        {
            // Light dismiss is off, so tapping outside does not close the popup; only the two
            // buttons end it with a result.
            Popup popup = new Popup
            {
                IsLightDismissEnabled = false,
                Size = new Size(300, 250),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            EntryEx txtInput = new EntryEx();
            Label lblTitle = new Label { Text = title, Style = Styles.QvmTextTitleStyle };
            Label lblMessage = new Label { Text = message, Style = Styles.QvmTextLabelStyle };

            Button btnOk = new Button { Text = AppResources.DialogOk, WidthRequest = 120, IsEnabled = false, HorizontalOptions = LayoutOptions.End };
            btnOk.Clicked += (s, e) =>
            {
                popup.Dismiss(txtInput.Text);
            };

            Button btnCancel = new Button { Text = AppResources.DialogCancel, WidthRequest = 120, HorizontalOptions = LayoutOptions.Start };
            btnCancel.Clicked += (s, e) =>
            {
                popup.Dismiss(null);
            };

            txtInput.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                string name = e.NewTextValue;
                if (not_allowed != null && not_allowed.Contains(name.ToLower()))
                {
                    lblMessage.Text = AppResources.MessageFileExists;
                    btnOk.IsEnabled = false;
                }
                else
                {
                    lblMessage.Text = message;
                    // This comparison with current is case-sensitive, while the not_allowed check
                    // is not; for example, with current "Track", typing "track" enables OK.
                    btnOk.IsEnabled = !string.IsNullOrEmpty(name) && name != current;
                }
            };

            // current is removed from the caller's list so that the unchanged name is not reported
            // as existing; the check against current still keeps OK disabled for it.
            if (not_allowed != null && !string.IsNullOrEmpty(current))
                not_allowed.Remove(current.ToLower());

            // Set after the handler is attached, so a non-empty current runs the check once and
            // the popup opens with OK disabled.
            txtInput.Text = current;
            txtInput.Focus();

            StackLayout buttons = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = { btnCancel, btnOk }
            };


            popup.Content = new StackLayout
            {
                Padding = new Thickness(16, 40, 16, 16),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children = { lblTitle, lblMessage, txtInput, buttons }
            };

            // Waits until the popup is dismissed; the result is the value passed to Dismiss,
            // either the text or null.
            return (string)await Application.Current.MainPage.Navigation.ShowPopupAsync(popup);
        }
    }
}
