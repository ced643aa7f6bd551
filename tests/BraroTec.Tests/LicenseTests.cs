/*
 * Runs AccountManager's licence checks headlessly against the Garrarel edition, starting from no
 * licence. The tests cover which functions the basic version allows and how a refused one offers
 * the shop, how a refused trial leaves the version unchanged, and how the account page's store
 * list and purchases change the version. The constructor resets the static state each test reads
 * before each test: settings, OS helper, OEM configuration, personal data, current version, store
 * purchases and main page. Tests queue dialog answers in Headless.Answers before the call that
 * asks, then read back Headless.Dialogs and Headless.OpenedUrls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BindingFlags = System.Reflection.BindingFlags;
using System.Threading.Tasks;
using BraroTec.License;
using GarviVel.User;
using GarviVel.User.SpecificVersion;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Live.Cloud;
using LanraVia.Localization;
using Plugin.InAppBilling;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using LanraVia.Tests;
using Xunit;
using static BraroTec.Tests.Screen;

namespace BraroTec.Tests
{
    /// <summary>
    /// The licence checks with the Garrarel edition: no licence (basic), the trial refused by the
    /// licence server stand-in, and the store stand-in on the account page.
    /// </summary>
    [Collection("WebServices")]
    public class LicenseTests
    {

        /// <summary>An online device; the rest of the OS is not asked for.</summary>
        class OnlineOS : IHelperOS
        {
            public bool KeepScreenOn { get; set; }
            public bool StatusBarHidden { get; set; }
            public float DisplayDensity => 1;
            public string AlternateStorageRoot { get; set; } = "";
            public string StorageInfo => "";
            public string AssemblyVersions => "";
            /// <summary>
            /// Reports a connection whatever wifionly says.
            /// </summary>
            public bool IsConnectedInternet(bool wifionly) => true;
            /// <summary>
            /// A fixed device id, the same in every test.
            /// </summary>
            public string GetUniqueDeviceId() => "licence-test-device";
            public long GetFreeStorageSpaceMB(string path) => 0;
            public string[] GetFileList(string folder, bool directories, List<string> filter = null) => new string[0];
            public void Speak(string text, bool immediately) { }
            public void CreateEmail(string to, string subject, string body, string attachment, ReportProgressDelegate progress) { }
            public ICloudServices CreateCloudServices(Providers provider, string parameter) => null;
        }

        public LicenseTests()
        {
            Forms.Init();
            // The app's data folder, where it keeps its module catalogue.
            PlatformDependant.AppDataRootFolder ??= Directory.CreateTempSubdirectory("licensetests").FullName;
            App.Settings = new DictSettings();
            App.HelperOS = new OnlineOS();
            AccountManager.OemConfig = new BelviVo.Oem.Garrarel();
            AccountManager.PersonalData = new PersonalData { Modules = new List<Module>() };
            // Starts each test with no licence: the OEM configuration's None version.
            AccountManager.ActualVersion = AccountManager.OemConfig.None;
            // Called with no purchases, so the store holds none until the store test sets one.
            InAppBillingImplementation.SetTestPurchases();
            // Gives Application.Current a navigation page, which the store test pushes the account
            // page onto.
            new Application().MainPage = new NavigationPage(new ContentPage());
        }

        /// <summary>
        /// Depth-first search of the logical tree: returns element itself if it is a T, otherwise
        /// the first match among its logical children in order, or null when there is none.
        /// </summary>
        static T Find<T>(Element element) where T : Element
        {
            return element as T ?? ((IElementController)element).LogicalChildren.Select(Find<T>).FirstOrDefault(e => e != null);
        }

        /// <summary>
        /// Collects every Label in the logical tree, the element itself first and then each child's
        /// labels in order.
        /// </summary>
        static IEnumerable<Label> Labels(Element element)
        {
            return (element is Label label ? new[] { label } : new Label[0])
                .Concat(((IElementController)element).LogicalChildren.SelectMany(Labels));
        }

        [Fact]
        public Task NoLicence_BasicAllowsItsFunctions_RefusedFunctionOffersTheShopOncePerStart() => Headless.Run(async () =>
        {
            Assert.True(await AccountManager.IsAllowed(Function.Search));
            Assert.True(await AccountManager.IsAllowed(Function.Navi));

            // The queued Yes answers the offer dialog that the refused Tracklogs check opens; the
            // assertions below expect that dialog to name the cheapest version and the shop URL to
            // be opened.
            Headless.Answers.Enqueue(AppResources.DialogYes);
            Assert.False(await AccountManager.IsAllowed(Function.Tracklogs));
            var shop = Headless.Dialogs.Last(d => d.Message != null && d.Message.Contains(nameof(Function.Tracklogs)));
            // the cheapest version that allows it is named and its shop page opened
            Assert.Contains(GarrarelStandard.ARTICLENAME, shop.Message);
            Assert.Contains(Headless.OpenedUrls, u => u.EndsWith("qs=" + GarrarelStandard.ARTICLEID));

            // A second refusal in the same run opens no new offer, so exactly one dialog mentions
            // Tracklogs.
            Assert.False(await AccountManager.IsAllowed(Function.Tracklogs));
            Assert.Single(Headless.Dialogs, d => d.Message != null && d.Message.Contains(nameof(Function.Tracklogs)));
        });

        [Fact]
        public Task TrialActivation_RefusedByTheLicenceServer_VersionStaysBasic() => Headless.Run(async () =>
        {
            // Asks the licence server for a trial; the assertions expect a refusal whose HTTP
            // status 403 ends up in the crash report, no module added and the version left at
            // GarrarelBasic.
            await AccountManager.CheckMyGarrarelLicense();

            Assert.IsType<GarrarelBasic>(AccountManager.ActualVersion);
            Assert.Empty(AccountManager.PersonalData.Modules);
            Assert.Contains("403", GarviVel.Report.CrashReport.CrashMessage);
            Assert.False(await AccountManager.IsAllowed(Function.Tracklogs, false));
        });

        [Fact]
        public Task Store_ListsTheProducts_PurchaseFails_APurchaseTheStoreHoldsUnlocksStandard() => Headless.Run(async () =>
        {
            // the page connects to the store once per app start (static); start afresh
            typeof(MyAccountDialogIOS).GetField("shop", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            var page = new MyAccountDialogIOS();
            await Application.Current.MainPage.Navigation.PushAsync(page);
            var list = Find<ListView>(page);
            // Waits until the page has loaded the store's products into the list.
            await Until(() => list.ItemsSource != null);
            var products = ((IEnumerable<InAppBillingProduct>)list.ItemsSource).Select(p => p.ProductId).ToList();
            // The listed product ids must equal the OEM configuration's ids, in the same order.
            Assert.Equal(AccountManager.OemConfig.ShopProductIds, products);

            Headless.Answers.Enqueue(AppResources.DialogYes);
            // Tapping the first row with Yes queued tries to buy that product; the store holds no
            // purchase, so a label reports the failure and neither the version nor the modules
            // change.
            list.NotifyRowTapped(0, cell: null);
            await Until(() => Labels(page).Any(l => l.Text != null && l.Text.Contains("failed")));
            Assert.IsType<GarrarelBasic>(AccountManager.ActualVersion);
            Assert.Empty(AccountManager.PersonalData.Modules);

            // The store now holds a purchased Standard article, so the next tap on the same row
            // unlocks Standard.
            InAppBillingImplementation.SetTestPurchases(new InAppBillingPurchase
            {
                Id = "test-1", ProductId = GarrarelStandard.ARTICLEID, PurchaseToken = "token",
                State = PurchaseState.Purchased, TransactionDateUtc = DateTime.UtcNow
            });
            Headless.Answers.Enqueue(AppResources.DialogYes);
            list.NotifyRowTapped(0, cell: null);
            await Until(() => AccountManager.ActualVersion.GetType() == typeof(GarrarelStandard));
            // Standard allows Tracklogs but still refuses Trip.
            Assert.True(await AccountManager.IsAllowed(Function.Tracklogs, false));
            Assert.False(await AccountManager.IsAllowed(Function.Trip, false));
        });
    }
}
