/// AskInputPage.cs
///
/// Xamarin.Forms to ask for an input, e.g. a text
////
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

using LanraVia;
using LanraVia.Localization;

using BraroTec.Db;

namespace BraroTec.Helper
{
// -----------------------------------------------------------------------------
    public class AskInputPage : ContentPage
    {
        /// <summary>
        /// Builds a modal name-entry page on the fly and returns a task that completes only when a
        /// button is tapped: OK yields the typed text and Cancel yields null. Callers await this
        /// task rather than the page, because the page is pushed without being awaited.
        /// </summary>
        public static Task<string> EnterName (string title, string message, string current, List<string> not_allowed)
        {
            INavigation navigation = HelperXF.CurrentPage.Navigation;
            var tcs = new TaskCompletionSource<string>();
            string result = null;

            var lbl = new Label { Text = title, Style = Styles.QvmTextTitleStyle };
            var lblMessage = new Label { Text = message, Style = Styles.QvmTextLabelStyle };
            var btnOk  = new Button
            {
                Text = AppResources.DialogOk,
                WidthRequest = 120,
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.End
            };
            // The modal is popped before the result is set, so code awaiting the task resumes only
            // after the page is gone.
            btnOk.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (result);
            };
            var btnCancel = new Button
            {
                Text = AppResources.DialogCancel,
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.Start
            };
            btnCancel.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (null);
            };
            var txt = new Entry();
            // Keeps result in step with the entry and decides whether OK may be pressed. The same
            // handler also runs once when the initial text is assigned further down.
            txt.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                result = e.NewTextValue;
                // Only the lower-cased text is looked up, so the list is matched
                // case-insensitively only if its entries are lower case. A hit swaps the message
                // for the file-exists text and blocks OK.
                if (not_allowed != null && not_allowed.Contains(result.ToLower()))
                {
                    lblMessage.Text = AppResources.MessageFileExists;
                    btnOk.IsEnabled = false;
                }
                else
                {
                    lblMessage.Text = message;
                    // OK needs a non-empty name that differs from current, and this check is
                    // case-sensitive. Example: with current "Alpha" and list ["alpha","beta"],
                    // "Beta" is rejected as existing, "Alpha" leaves OK disabled as unchanged, and
                    // "alpha" enables OK.
                    btnOk.IsEnabled = (!string.IsNullOrEmpty(result)) && (result != current);
                }
            };
            // The current name is taken out of the caller's own list, so keeping the unchanged
            // name is not reported as an existing file. This must come before txt.Text is
            // assigned, because that assignment fires TextChanged.
            if (not_allowed != null && !string.IsNullOrEmpty(current))
            {
                not_allowed.Remove(current.ToLower());
            }
            // Assigning after the handler is attached sets result to current. Because it equals
            // current, OK stays disabled until the user edits.
            txt.Text = current;

            var stackBtns = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    btnCancel, btnOk
                }
            };
            var stack = new StackLayout {
                Padding = new Thickness (0, 40, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lbl, lblMessage, txt, stackBtns
                }
            };
            var content = new ContentPage
            {
                Content = new ScrollView { Content = stack }
            };
            // The push is not awaited; focus is requested at once and the pending task is handed
            // back.
            navigation.PushModalAsync(content);
            txt.Focus();
            return tcs.Task;
        }

        /// <summary>
        /// Same modal pattern for a number: OK yields the parsed value and Cancel yields current
        /// unchanged.
        /// </summary>
        public static Task<double> EnterValue (string title, string message, double current)
        {
            INavigation navigation = HelperXF.CurrentPage.Navigation;
            var tcs = new TaskCompletionSource<double>();
            // Starts at current so it holds a usable value. TryParse overwrites it on every edit
            // and sets it to 0 when parsing fails, but OK is disabled in that case.
            double result = current;

            var lbl = new Label
            {
                Text = title,
                Style = Styles.QvmTextTitleStyle
            };
            var lblMessage = new Label
            {
                Text = message,
                Style = Styles.QvmTextLabelStyle
            };
            var btnOk  = new Button
            {
                Text = AppResources.DialogOk,
                WidthRequest = 120,
                IsEnabled = false,
                HorizontalOptions = LayoutOptions.End
            };
            btnOk.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (result);
            };
            var btnCancel = new Button
            {
                Text = AppResources.DialogCancel,
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.Start
            };
            btnCancel.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (current);
            };
            // Text is set in the initializer, before TextChanged is hooked, so no event fires and
            // OK stays disabled until the first edit. ToString and TryParse both use the current
            // culture, so the shown value parses back.
            var txt = new Entry
            {
                Keyboard = Keyboard.Numeric,
                Text = current.ToString()
            };
            txt.TextChanged += (object sender, TextChangedEventArgs e) =>
            {
                btnOk.IsEnabled = double.TryParse(e.NewTextValue, out result);
            };

            var stackBtns = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    btnCancel, btnOk
                }
            };
            var stack = new StackLayout {
                Padding = new Thickness (0, 40, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lbl, lblMessage, txt, stackBtns
                }
            };
            var content = new ContentPage
            {
                Content = new ScrollView { Content = stack }
            };
            navigation.PushModalAsync(content);
            txt.Focus();
            return tcs.Task;
        }

        /// <summary>
        /// Asks for a user name and password packed into one string as user, a tab, then password.
        /// OK returns that packed string and Cancel returns null.
        /// </summary>
        public static Task<string> EnterUserPassword (string title, string message, string current)
        {
            INavigation navigation = HelperXF.CurrentPage.Navigation;
            var tcs = new TaskCompletionSource<string>();
            string result = null;

            var lbl = new Label
            {
                Text = title,
                Style = Styles.QvmTextNormalStyle,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center
            };
            var lblMessage = new Label
            {
                Text = message,
                Style = Styles.QvmTextLabelStyle
            };
            var txtUser = new Entry
            {
                WidthRequest = 200
            };
            var txtPass = new Entry
            {
                WidthRequest = 200
            };

            // The fields are prefilled only when current splits into exactly two parts. A value
            // without a tab, or with more than one tab, leaves both fields empty.
            if (!string.IsNullOrEmpty(current))
            {
                string[] up = current.Split(new char[] {'\t'});
                if (up.Length == 2)
                {
                    txtUser.Text = up[0];
                    txtPass.Text = up[1];
                }
            }

            var btnOk  = new Button
            {
                Text = AppResources.DialogOk,
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.End
            };
            // OK is never disabled, so empty fields are accepted. A null or empty field joins as
            // an empty part: user "bob" with no password gives "bob" followed by a tab.
            btnOk.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                // The result is packed after the pop, in the same format that the split above
                // reads back.
                result = txtUser.Text + "\t" + txtPass.Text;
                tcs.SetResult (result);
            };
            var btnCancel  = new Button
            {
                Text = AppResources.DialogCancel ,
                WidthRequest = 120,
                HorizontalOptions = LayoutOptions.Start
            };
            btnCancel.Clicked += async (object sender, EventArgs e) =>
            {
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (null);
            };

            var stackUser = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children = {
                    new Label { Text = AppResources.TextLoginUsername, WidthRequest = 110, Style = Styles.QvmTextLabelStyle },
                    txtUser
                }
            };
            var stackPass = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Start,
                Children = {
                    new Label { Text = AppResources.TextLoginPassword, WidthRequest = 110, Style = Styles.QvmTextLabelStyle },
                    txtPass
                }
            };
            var stackBtns = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    btnCancel, btnOk
                }
            };
            var stack = new StackLayout {
                Padding = new Thickness (6, 40, 6, 6),
                VerticalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lbl, lblMessage, stackUser, stackPass, stackBtns
                }
            };
            var content = new ContentPage
            {
                Content = new ScrollView { Content = stack }
            };
            navigation.PushModalAsync(content);
            txtUser.Focus();
            return tcs.Task;
        }
    }
}
