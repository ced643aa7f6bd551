/*
 * Builds a scrollable column of link buttons for the help page. Each button opens a web page, the
 * online manual or a support email. The homepage link comes from the OEM configuration, and the
 * rest are fixed. On ERX builds the email, forum and social buttons are hidden and a separate
 * support button is shown instead. The email button is gated by a module licence check and then a
 * confirmation prompt.
 */
using BraroTec.Helper;
using LanraVia;
using LanraVia.Localization;
using System;
using Xamarin.Forms;

namespace BraroTec.License
{
    public class HelpPage : ContentPage
    {
        public HelpPage()
        {
            Title = AppResources.HelpPageTitle;

            var homepage = new LabelButtonEx()
            {
                Text = "Homepage",
                HorizontalOptions = LayoutOptions.Center,
            };

            homepage.Clicked += async (s, e) =>
            {
                // The target is read from AccountManager.OemConfig when clicked, not when the page
                // is built, so a later change to the config is picked up.
                await HelperXF.OpenUrl(AccountManager.OemConfig.Homepage);
            };

            var email = new LabelButtonEx()
            {
                Text = "Email Support",
                HorizontalOptions = LayoutOptions.Center,
            };

            email.Clicked += BtnEmail_Clicked;

            var forum = new LabelButtonEx()
            {
                Text = "DrasaZa Mobile Forum",
                HorizontalOptions = LayoutOptions.Center,
            };

            forum.Clicked += async (s, e) =>
            {
                await HelperXF.OpenUrl("https://forum.example/index.php?board/246-mobile-ios-android/");
            };

            var facebook = new LabelButtonEx()
            {
                Text = "DrasaZa Facebook",
                HorizontalOptions = LayoutOptions.Center,
            };

            facebook.Clicked += async (s, e) =>
            {
                await HelperXF.OpenUrl("https://www.facebook.com/examplemaps");
            };

            var manual = new LabelButtonEx()
            {
                Text = AppResources.OnlineManual,
                HorizontalOptions = LayoutOptions.Center,
            };

            manual.Clicked += async (s, e) =>
            {
                // Passing null and "start" opens the manual at its start topic under the help page
                // title.
                await HelperXF.Help(AppResources.HelpPageTitle, null, "start");
            };

            // Hidden by default. It becomes visible only through the ERX branch below, where it
            // replaces the other contact options.
            var support = new LabelButtonEx()
            {
                Text = "Support",
                HorizontalOptions = LayoutOptions.Center,
                IsVisible = false
            };

            support.Clicked += async (s, e) =>
            {
                await HelperXF.OpenUrl("https://support.example");
            };

            // Visibility is set after all the buttons exist, so the column below always holds all
            // six buttons. Only the visible ones take up space.
            if (PlatformDependant.IsERX)
            {
                email.IsVisible = false;
                forum.IsVisible = false;
                facebook.IsVisible = false;
                support.IsVisible = true;
            }

            var stakHelpPage = StandardLayouts.StackLayoutColumn(
                    homepage,
                    manual,
                    facebook,
                    forum,
                    email,
                    support,
                    20
                );

            Content = new ScrollView { Content = stakHelpPage };
        }

        /// <summary>
        /// This is an async void event handler. It returns silently when the user is not licensed
        /// for the email support module. Otherwise it asks for confirmation first and opens a mail
        /// draft only on a yes answer.
        /// </summary>
        private async void BtnEmail_Clicked(object sender, EventArgs e)
        {
            if (!AccountManager.CanWeUseThisModule(GarviVel.User.SpecificVersion.GarrarelEmailSupport.ARTICLEID, "Email support")) return;
            if (await HelperXF.AskYeyNo(AppResources.SupportEmailHint, "Personal support"))
            {
                HelperXF.CreateEmail("Personal support", "");
            };
        }
    }
}
