/*
 * Shows the current licence, a tappable list of store subscriptions and a shop login panel. On
 * appearing, the page refreshes the licence text and connects one shared ShopWrapper, which then
 * fills the product list. Tapping a product buys it through the wrapper and records it as a module
 * in AccountManager.PersonalData. The restore button clears the stored modules and rebuilds them
 * from the store's purchase list. Both paths then re-run the licence check and refresh the label.
 */
using Plugin.InAppBilling;
using BraroTec.Find;
using BraroTec.Helper;
using LanraVia;
using LanraVia.Localization;
using LanraviaApp = BraroTec.License.AccountManager;
using GarviVel.User;
using GarviVel.User.SpecificVersion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.License
{
    public class MyAccountDialogIOS : ContentPage
    {
        private Label lblCurrentLicense = new Label { Style = Styles.QvmTextLabelStyleBold };
        private BraroTec.Helper.ReportProgressControl _progress = new ReportProgressControl(Styles.QvmTextLabelStyle) { VerticalOptions = LayoutOptions.Center };
        /// <summary>
        /// Each row is drawn by AppstoreProductListviewItem, and the items are InAppBillingProduct
        /// objects.
        /// </summary>
        private ListView lstProducts = new ListView { ItemTemplate = new DataTemplate(typeof(AppstoreProductListviewItem)) };
        private ZallaViaControl _zallaVia;
        /// <summary>
        /// Static, so every instance of this page shares one store connection. Once ConnectToShop
        /// has assigned it, later appearances skip connecting and loading products again.
        /// </summary>
        private static ShopWrapper shop;

        public MyAccountDialogIOS()
        {
            Title = AppResources.AccountMyLicenses;
            lstProducts.ItemTapped += LstProducts_ItemTapped;
            lstProducts.HasUnevenRows = true;

            var restore = new LabelButtonEx() { Text = AppResources.RestorePurchase, HorizontalOptions = LayoutOptions.Center };
            restore.Clicked += BtnVerify_Clicked;

            var help = new LabelButtonEx() { Text = AppResources.HelpPageTitle };
            help.Clicked += async (s, e) =>
            {
                await HelperXF.Help(Title, null, "15_mainmenu:40_license");
            };

            var tos = new LabelButtonEx() { Text = AppResources.DataProtection };
            tos.Clicked += async (s, e) =>
            {
                await HelperXF.OpenUrl(LanraviaApp.OemConfig.PrivacyLink);
            };

            var tou = new LabelButtonEx() { Text = AppResources.TermsOfUse };
            tou.Clicked += async (s, e) =>
            {
                await HelperXF.OpenUrl("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/");
            };
            // The store terms-of-use link is shown only on iOS.
            tou.IsVisible = Device.RuntimePlatform == Device.iOS;

            var staketlinks = StandardLayouts.StackLayoutRow(
                tos,
                StandardLayouts.StackLayoutFiller(),
                tou,
                StandardLayouts.StackLayoutFiller(),
                help,
                new Thickness(6)
                );

            var stackiosproducts = StandardLayouts.StackLayoutColumn(
                new Label { Text = AppResources.TapToBuy, Style = Styles.QvmTextLabelStyle },
                lstProducts,
                _progress,
                restore,
                new Thickness(6));

            // The login control receives the product column so it can hide it while its login
            // panel is switched on.
            _zallaVia = new ZallaViaControl(_progress, stackiosproducts);

            var stak = StandardLayouts.StackLayoutColumn(
                    lblCurrentLicense,
                    stackiosproducts,
                    _zallaVia,
                    staketlinks,
                    new Thickness(6)
                );

            Content = stak;

            // Keeps the licence label current whenever AccountManager reports a version change,
            // including changes made by the login control.
            AccountManager.OnVersionChanged += (v) => { UpdateLicenseInfo(); };
        }

        /// <summary>
        /// Clears the list, fetches products off the UI thread, then assigns the result. When
        /// ShopWrapper returns null after an error, the list stays empty.
        /// </summary>
        private async Task GetProducts()
        {
            try
            {
                lstProducts.ItemsSource = null;
                List<InAppBillingProduct> products = null;
                await Task.Run(async () =>
                {
                    products = await shop.GetProducts();
                });
                lstProducts.ItemsSource = products;
            }
            catch (Exception ex)
            {
                _progress.ReportProgress(ex.Message, eReportStatus.error);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// This is an async void override. The licence text is refreshed before the potentially
        /// slow store connection starts.
        /// </summary>
        protected async override void OnAppearing()
        {
            base.OnAppearing();
            UpdateLicenseInfo();
            await ConnectToShop();
        }

        private async Task ConnectToShop()
        {
            if (shop == null)
            {
                try
                {
                    // The field is assigned before Connect runs, so a failed connection still
                    // leaves shop set. The error is shown through the progress control.
                    shop = new ShopWrapper(_progress.ReportProgress);
                    if (!await shop.Connect())
                    {
                        throw new Exception("Can't connect to AppStore");
                    }
                    await GetProducts();
                }
                catch (Exception ex)
                {
                    _progress.ReportProgress(ex.Message, eReportStatus.error);
                }
            }
        }

        private void UpdateLicenseInfo()
        {
            // Produces, for example, the localized heading, a newline, "- " plus the version text,
            // and a trailing newline.
            lblCurrentLicense.Text = AppResources.YourCurrentLic + Environment.NewLine + "- " + AccountManager.ActualVersion.ToString() + Environment.NewLine;
            // The email support module, when present, is appended with its expiry information on
            // the same "- " style line.
            var mySupport = AccountManager.PersonalData.Modules.Find(m => m.QvArticleNo == GarrarelEmailSupport.ARTICLEID);
            if (mySupport != null)
            {
                lblCurrentLicense.Text += "- " + mySupport.Name + " (" + mySupport.ExpireInfo + ")";
            }
        }

        /// <summary>
        /// Runs only after a shop exists. A completed purchase becomes a one-year module whose
        /// Serial joins the id, an empty field, the state and the token. For example, id "X", state
        /// Purchased and token "T" give "X,,Purchased,T".
        /// </summary>
        private async Task GotoShop(string articleno)
        {
            if (shop == null) return;
            try
            {
                var p = await shop.Buy(articleno);
                if (p != null)
                {
                    var data = AccountManager.PersonalData;
                    var module = new Module() { QvArticleNo = articleno, OrderStatus = "payes", Created = p.TransactionDateUtc, UsageDays = 365, Serial = p.Id + ",," + p.State.ToString() + "," + p.PurchaseToken, Activation = new GarviVel.User.Licenses.ActivationRecord() { Created = p.TransactionDateUtc } };
                    data.Modules.Add(module);
                    // PersonalData is reassigned, not just mutated, so the modified data goes back
                    // through the AccountManager property.
                    AccountManager.PersonalData = data;
                    await AccountManager.CheckMyGarrarelLicense();
                    UpdateLicenseInfo();
                }
            }
            catch (Exception ex)
            {
                _progress.ReportProgress(ex.Message, eReportStatus.error);
                return;
            }

        }

        /// <summary>
        /// Empties the module list before asking the store, so only the store's purchases, plus
        /// whatever CheckMyGarrarelLicense adds, remain afterwards.
        /// </summary>
        private async void BtnVerify_Clicked(object sender, EventArgs e)
        {
            try
            {
                var pdata = AccountManager.PersonalData;
                pdata.Modules = new List<GarviVel.User.Module>();
                AccountManager.PersonalData = pdata;
                await VerifyMeAtAppStores(_progress.ReportProgress);
                await AccountManager.CheckMyGarrarelLicense();
                UpdateLicenseInfo();
            }
            catch (Exception ex)
            {
                _progress.ReportProgress(ex.Message, eReportStatus.error);
            }
        }

        private async void LstProducts_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (shop == null) return;

            var product = (e.Item as InAppBillingProduct);
            // Asks for confirmation with the localized yearly price before buying.
            if (await HelperXF.AskYeyNo($"Do you want to subscribe to {product.Name} for {product.LocalizedPrice} / year ?", ""))
            {
                await GotoShop(product.ProductId);
            };

        }

        /// <summary>
        /// Keeps only purchases whose ProductId matches a module in Modules.AllModules with
        /// ImportStatus 3. Each one maps to a one-year Module, with "payed" for Purchased or
        /// Restored and the state name otherwise. Only modules that are not expired and whose order
        /// is OK are then appended.
        /// </summary>
        private async Task VerifyMeAtAppStores(ReportProgressDelegate progress)
        {
            if (shop == null) return;

            try
            {
                List<InAppBillingPurchase> myproducts = await shop.GetMyProducts();
                if (myproducts != null)
                {
                    var installed = Modules.AllModules
                        .Where(m => m.ImportStatus == 3)
                        .ToList();

                    var toadd = myproducts
                        .Where(f => installed.Find(c => c.QvArticleNo == f.ProductId) != null)
                        .ToList()
                        .Select(f => new GarviVel.User.Module()
                        { QvArticleNo = f.ProductId, OrderStatus = (f.State == PurchaseState.Purchased || f.State == PurchaseState.Restored) ? "payed" : f.State.ToString(), Created = f.TransactionDateUtc, UsageDays = 365, Serial = "APPSTORE_" + f.Id + "_" + f.PurchaseToken, Activation = new GarviVel.User.Licenses.ActivationRecord() { Created = f.TransactionDateUtc } })
                        .ToList()
                        .Where(m => !m.IsExpired && m.IsOrderOk)
                        .ToList();

                    if (toadd.Count > 0)
                    {
                        var data = AccountManager.PersonalData;
                        data.Modules.AddRange(toadd);
                        AccountManager.PersonalData = data;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors go to the supplied delegate, when there is one, and the method returns
                // normally, so the caller still runs the licence check.
                progress?.Invoke(ex.Message, eReportStatus.error);
                return;
            }
        }
    }
}
