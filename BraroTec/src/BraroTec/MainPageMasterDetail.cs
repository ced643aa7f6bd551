using BraroTec.Db;
using BraroTec.Find;
using BraroTec.License;
using BraroTec.Maps;
using LanraVia.Db;
using LanraVia.Qmv;
using System.Collections.Generic;
using System.Reflection;
using Xamarin.Forms;


#if !NoGPS
using BraroTec.GPS;
#endif
#if !NoLiveGPS
using BraroTec.Live;
#endif


namespace BraroTec
{
    public class MainPageMasterDetail : FlyoutPage
    {
        public static MainPageMasterDetail Instance { get; private set; }
        Dictionary<PageIds, Xamarin.Forms.NavigationPage> _pageCache = new Dictionary<PageIds, NavigationPage>();

        public MainPageMasterDetail()
        {
            Instance = this;
            FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover;
            Flyout = new MenuPage();
            NavigateToPage(PageIds.MapPage);
        }



        public bool AndroidBackButtonPressed()
        {
            if (this.Detail != _pageCache[PageIds.MapPage])
            {
                NavigateToPage(PageIds.MapPage);
                return true;
            }
            if (this.IsPresented)
            {
                this.IsPresented = false;
                return true;
            }
            if (MapPage.TaskSlider.AndroidBackButtonPressed()) return true;
            return false;
        }



        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }


        public void NavigateToPage(Page page)
        {
            this.CurrentPageId = PageIds.None;
            this.Detail = new NavigationPage(page);
            this.IsPresented = false;
        }


        public PageIds CurrentPageId { get; private set; }

        public void NavigateToPage(PageIds id)
        {
            if (id == PageIds.None) return;
            if (CurrentPageId == id) return;
            if (!_pageCache.ContainsKey(id))
            {
                switch (id)
                {
                    case PageIds.MapPage:
                        _pageCache.Add(id, new NavigationPage(new MapPage()));
                        break;
                    case PageIds.DbPage:
                        _pageCache.Add(id, new NavigationPage(DatabasePage.Instance()));
                        break;
                    case PageIds.GpsPage:
#if !NoGPS
                        _pageCache.Add(id, new NavigationPage(new GpsPage()));
#endif
                        break;
                    case PageIds.LivePage:
#if !NoLiveGPS
                        _pageCache.Add(id, new NavigationPage(new LivePage()));
#endif
                        break;
                    case PageIds.DownloadPage:
                        _pageCache.Add(id, new NavigationPage(DownloadMapsPage.Instance()));
                        break;
                    case PageIds.SettingdPage:
                        _pageCache.Add(id, new NavigationPage(new MainSettingsPage()));
                        break;
                    case PageIds.HelpPage:
                        _pageCache.Add(id, new NavigationPage(new License.HelpPage()));
                        break;
                    case PageIds.ImportPage:
                        _pageCache.Add(id, new NavigationPage(new Db.NewImportPage()));
                        break;
                    case PageIds.PurchasePage:
                        _pageCache.Add(id, new NavigationPage(new License.MyAccountDialogIOS()));
                        break;
                }
            }
            try
            {
                CurrentPageId = id;
                Detail = _pageCache[id];
                IsPresented = false;
            }
            catch (System.Exception)
            {
            }
        }
    }


    internal class MenuPage : ContentPage
    {
        public MenuPage()
        {
            Title = "<";
            HelperXF.NewIphonesUseSafeArea(this, true);


            var buttonMapPage = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.MapPageTitle,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("maps"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonMapPage.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.MapPage);

            var buttonDatabasePage = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.DatabaseText,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("db"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonDatabasePage.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.DbPage);

            var buttonDownload = new BraroTec.Helper.LabelButtonEx
            {
                Text = "Download",
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("download"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonDownload.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.DownloadPage);

            var buttonSettings = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.MainSettingsPageTitle,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("settings"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonSettings.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.SettingdPage);

            var buttonHelp = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.HelpPageTitle,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("help"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonHelp.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.HelpPage);

            var buttonImport = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.Import,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("importfiles"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonImport.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.ImportPage);


            var buttonLicense = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.License,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("purchase"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonLicense.Clicked += (s, e) => MainPageMasterDetail.Instance.NavigateToPage(PageIds.PurchasePage);

            var buttonInfo = new BraroTec.Helper.LabelButtonEx
            {
                Text = "App " + LanraVia.Localization.AppResources.Info,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("info"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonInfo.Clicked += (s, e) =>
            {
                var assembly = typeof(MenuPage).GetTypeInfo().Assembly;
                var about = LanraVia.HelperX.ReadTextFromResource("BraroTec." + LanraVia.PlatformDependant.Readme, assembly);
                string devid = App.HelperOS.GetUniqueDeviceId();
                string lic = AccountManager.ActualVersion.ToString();
                    string versions = App.HelperOS.AssemblyVersions + "  " + LanraVia.Localization.AppResources.Culture?.ToString();
                LanraVia.HelperX.AddLine(ref versions, "License: " + lic);
                LanraVia.HelperX.AddLine(ref versions, "Device id: " + devid);

                LanraVia.HelperX.AddLine(ref versions, App.HelperOS.StorageInfo);
                LanraVia.HelperX.AddToString(ref versions, System.Environment.NewLine + System.Environment.NewLine, LanraVia.HelperX.TruncMaxLines(about, 30));
                LanraVia.HelperX.AddToString(ref versions, System.Environment.NewLine, "...");
                LanraVia.HelperX.AddLine(ref versions, AccountManager.OemConfig.Impressum);
                HelperXF.Message(string.Format(versions, LanraVia.PlatformDependant.ApplicationTitle), LanraVia.Localization.AppResources.Info);
            };

            var buttonDataProtection = new BraroTec.Helper.LabelButtonEx
            {
                Text = LanraVia.Localization.AppResources.DataProtection,
                ImageSource = HelperXF.ImageSourceFromGarrarelResource("info"),
                BackgroundColor = Color.Transparent,
                HorizontalOptions = LayoutOptions.StartAndExpand,
            };
            buttonDataProtection.Clicked += async (s, e) => await HelperXF.OpenUrl(AccountManager.OemConfig.PrivacyLink);

            if (LanraVia.PlatformDependant.IsERX)
            {
                buttonDatabasePage.IsVisible = false;
                buttonDownload.IsVisible = false;
            }


            var stack = new StackLayout
            {
                Children = {
                    buttonMapPage,
                    buttonDatabasePage,
                    buttonDownload,
                    buttonSettings,
                    buttonLicense,
                    buttonImport,
                    buttonHelp,
                    buttonInfo,
                    buttonDataProtection
                },
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start
            };

            Content = stack;
        }
    }
}
