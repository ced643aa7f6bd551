/*
 * Provides a collapsible login panel for the shop account. A switch toggles between the login
 * fields and a supplied list view. On verification, the trimmed credentials are encoded into
 * AccountManager.PersonalData, checked remotely and followed by a licence check. Afterwards the
 * control updates the download button and shows the resulting version. UpdateList counts the
 * licensed map modules on construction and on every version change, and uses that count to enable
 * and label the download button.
 */
using BraroTec.Find;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Localization;
using LanraVia.User;
using GarviVel.User;
using GarviVel.User.SpecificVersion;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.License
{
    public class ZallaViaControl : ContentView
    {
        private ReportProgressControl _progress;
        private Button _btnGotoDownload;
        private EntryEx txtUser;
        private EntryEx txtPass;

        public ZallaViaControl(ReportProgressControl progress, View listcontrol)
        {
            _progress = progress;

            var lblMessage = new Label() { Text = string.Format(AppResources.UseZallaViaMaps, AppResources.AccountVerify, AppResources.DownloadAndInstall), IsVisible = false, Style = Styles.QvmTextLabelStyle };

            // Pre-fills the fields by decoding the stored Auth64 credentials.
            var user = new Authentification() { UserPassword64 = AccountManager.PersonalData.Auth64 };

            txtUser = new EntryEx() { Text = user.Username, WidthRequest = 200, Keyboard = Keyboard.Email};
            txtPass = new EntryEx() { Text = user.Password, WidthRequest = 200, IsPassword = true };

            var stakloginuser = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start };
            stakloginuser.Children.Add(new Label() { Text = AppResources.TextLoginEmail, WidthRequest = 110, Style = Styles.QvmTextLabelStyle });
            stakloginuser.Children.Add(txtUser);

            var stakloginpasswd = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Start };
            stakloginpasswd.Children.Add(new Label() { Text = AppResources.TextLoginPassword, WidthRequest = 110, Style = Styles.QvmTextLabelStyle });
            stakloginpasswd.Children.Add(txtPass);

            var stacklogin = StandardLayouts.StackLayoutColumn(lblMessage, stakloginuser, stakloginpasswd);

            var btnVerify = new LabelButtonEx()
            {
                Text = PlatformDependant.IsERX ? AppResources.TextLogin : AppResources.AccountVerify,
                HorizontalOptions = LayoutOptions.Center,
            };

            btnVerify.Clicked += async (s, e) =>
            {
                await VerifyClicked();
            };

            _btnGotoDownload = new LabelButtonEx()
            {
                Text = AppResources.DownloadAndInstall,
                HorizontalOptions = LayoutOptions.Start,
            };

            _btnGotoDownload.Clicked += (s, e) =>
            {
                // The static flag is set before navigating, so the download page can read it when
                // it opens.
                PackagesControl.ShowShopPage = true;
                MainPageMasterDetail.Instance.NavigateToPage(PageIds.DownloadPage);
            };

            var sl = new SwitchLabel(
                PlatformDependant.IsERX ? "PARTNER-Shop Login" : "DrasaZa-Shop Login"
                );

            // Switching on shows the login fields and verify button and hides the product list.
            // The hint and download button stay hidden on ERX builds. Switching off reverses this.
            sl.OnNewValue += (v) =>
            {
                lblMessage.IsVisible = v && !PlatformDependant.IsERX;
                stacklogin.IsVisible = v;
                _btnGotoDownload.IsVisible = v && !PlatformDependant.IsERX;
                btnVerify.IsVisible = v;
                listcontrol.IsVisible = !v;
            };

            // The initial state matches the switch being off: only the switch itself is visible.
            sl.IsVisible = true;
            stacklogin.IsVisible = false;
            _btnGotoDownload.IsVisible = false;
            lblMessage.IsVisible = false;
            btnVerify.IsVisible = false;

            var pagebuyOnline = StandardLayouts.StackLayoutRow(
                btnVerify,
                StandardLayouts.StackLayoutFiller(),
                _btnGotoDownload
                );

            var stack = StandardLayouts.StackLayoutColumn(
                sl,                
                stacklogin,                
                pagebuyOnline,
                new Thickness(6)
                );

            Content = stack;

            AccountManager.OnVersionChanged += (v) =>
            {
                UpdateList();
            };

            UpdateList();
        }

        /// <summary>
        /// Credentials are written back to PersonalData before the remote verification. The licence
        /// check, list update and version message follow only when every step succeeds. A null
        /// field makes Trim throw, and the catch reports that as an error.
        /// </summary>
        public async Task VerifyClicked()
        {
            try
            {
                var pdata = AccountManager.PersonalData;
                Authentification user = new Authentification() { Username = txtUser.Text.Trim(), Password = txtPass.Text.Trim() };
                pdata.Auth64 = user.UserPassword64;

                AccountManager.PersonalData = pdata;
                await AccountManager.VerifyMeAtZallaVia(_progress.ReportProgress);
                await AccountManager.CheckMyGarrarelLicense();
                UpdateList();
                HelperXF.Message(AppResources.AccountMyLicenses + ":\n" + AccountManager.ActualVersion.ToString());
                // Clears the progress display after a successful run.
                _progress.ReportProgress("", eReportStatus.notConnected);
            }
            catch (Exception ex)
            {
                _progress.ReportProgress(ex.Message, eReportStatus.error);
            }
        }

        private void UpdateList()
        {
            // Modules whose article number starts with "S" are not counted as maps. For example,
            // "S1", "M4" and "M9" give 2, which enables the button and prefixes its text with the
            // record count. A count of 0 disables the button and shows the plain text.
            int countmaps = AccountManager.PersonalData.Modules.Count(m => !m.QvArticleNo.StartsWith("S"));
            _btnGotoDownload.IsEnabled = countmaps > 0;
            _btnGotoDownload.Text = countmaps == 0 ? AppResources.DownloadAndInstall : DbHelper.CountRecords(eDatatypes.Map, countmaps) + " - " + AppResources.DownloadAndInstall;
        }
    }
}
