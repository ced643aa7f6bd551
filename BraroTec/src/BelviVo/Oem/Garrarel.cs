/*
 * Supplies the fixed settings for one branded app variant through IOemConfig: version objects,
 * shop article ids, links, database types, routing profiles and the map server. Creating an
 * instance has side effects, because the constructor registers API keys with NaviGraphhopper and
 * NaviBing. Most values are set once per instance, but TrialVersion and the routing profile
 * properties build new objects on every read. GetServer sets the caller's authentication on the
 * map server before returning it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using GarviVel.User.Oem;
using GarviVel.User.SpecificVersion;
using LanraVia.Navi.Profiles;
using LanraVia.Search;
using LanraVia.User;
using LanraVia.Packages;
using LanraVia.Db.DefaultDbs;
using LanraVia.Navi;
using LanraVia.Localization;
using LanraVia.Db;

namespace BelviVo.Oem
{
    class Garrarel : IOemConfig
    {
        public GarviVel.User.SpecificVersion.IVersion None { get; } = new GarrarelBasic();

        /// <summary>
        /// The basic version in None and the trial version are kept apart from this list.
        /// </summary>
        public List<IVersion> AllLanraviaVersions { get; } = new List<IVersion>() { new GarrarelPU(), new GarrarelStandard() };

        public string TrialKey { get; } = "garrarel20220130";

        public string[] ShopProductIds { get; } = new string[] { GarrarelStandard.ARTICLEID, GarrarelPU.ARTICLEID, GarrarelEmailSupport.ARTICLEID };

        public string WikiBase { get; } = "https://navigator.example/anleitungen/navigator-x/doku.php?id={0}:{1}";

        public string Homepage { get; } = "https://navigator.example";
        public bool AllowDemo { get; } = true;
        public bool ShowControlsNotAllowed { get; } = true;
        public bool FullAccountDialog { get; } = true;

        public string Icon { get; } = "Lanravia.ico";
        public string RootFolder { get; } = "LANRAVIA_Data";
        public string AppName { get; } = "Navigator X Mobile";
        public string ShopName { get; } = "Navi-Shop";
        public string ShopRenewalCoupon { get; } = "SUB25DIS2020-14543";

        /// <summary>
        /// Every DbType enum value is listed in declaration order, so a new enum member becomes a
        /// standard database here.
        /// </summary>
        public List<DbType> StandardDbs { get; } = new List<DbType>((DbType[])Enum.GetValues(typeof(DbType)));

        public int MaxCountDbs { get; } = 100000;
        public SearchParameter DefaultSearchParameter { get; } = new SearchParameter();


        public string GetTourenPortalUser { get; } = string.Empty;


        public Garrarel()
        {
            // These calls run on every construction of the config.
            NaviGraphhopper.SetApiKey(NaviGraphhopper.eApiKey.garrarel, false, "GARRAREL");
            NaviBing.SetApiKey("", false);
        }
        /// <summary>
        /// Each read creates a new trial version object, unlike None, which is created once.
        /// </summary>
        public IVersion TrialVersion => new GarrarelTrial();
        public QvFiles.Server GetServer(Authentification auth)
        {
            QvFiles.Server SERVER = ZallaViaCommercialMaps.GarrarelShopMapsServer;
            ZallaViaCommercialMaps.SetAuthentification64(SERVER, auth);
            return SERVER;
        }

        /// <summary>
        /// These three properties have no initializer or setter and are not assigned in the
        /// constructor, so they read as null.
        /// </summary>
        public string UpdateXml { get; }
        public string UpdateTxt { get; }
        public string Impressum { get; }

        /// <summary>
        /// A null or empty article number leads to the account page, whose path depends on whether
        /// the UI is German; any other value is passed as the shop query.
        /// </summary>
        public string ShopUrl(string articleno)
        {
            if (string.IsNullOrEmpty(articleno))
                return $"https://navigator.example/shop/{(LocalizedStrings.IsGerman ? "Mein-Konto" : "My-Account_1")}";
            return $"https://navigator.example/shop/navi.php?qs={articleno}";
        }
        /// <summary>
        /// The resource text is formatted with the current culture, with ShopName as its argument.
        /// </summary>
        public string ShopWelcome => string.Format(CultureInfo.CurrentCulture, AppResources.AccountWelcome, ShopName);

        public void CheckCreateContentMaps(ViewModel vm, bool didntexistbefore, out string addeditems)
        {
            OnlineMapsPoisQv.CheckCreateContent(vm, didntexistbefore, out addeditems);
        }
        public List<Profile> RoutingProfiles
        {
            get
            {
                return new List<Profile>() { new Profile(OptionFlags.Car), new Profile(OptionFlags.RouteTypeTruckFast) };
            }
        }

        /// <summary>
        /// The same profiles as RoutingProfiles, with moped routing added between car and truck.
        /// </summary>
        public List<Profile> RoutingProfilesNoSubscription
        {
            get
            {
                return new List<Profile>() { new Profile(OptionFlags.Car), new Profile(OptionFlags.Moped), new Profile(OptionFlags.RouteTypeTruckFast) };
            }
        }


        /// <summary>
        /// Combines the truck route type with the truck and fastest flags.
        /// </summary>
        public Profile DefaultRoutingProfile { get { return new Profile(OptionFlags.RouteTypeTruckFast | OptionFlags.Truck | OptionFlags.Fastest); } }



        public string InstallDownloadPath => "https://files.navigator.example/software/lanravia1/";
        /// <summary>
        /// The {0} placeholder in each installer name takes a value through string formatting.
        /// </summary>
        public string InstallerMac => "lanravia1_install_{0}.pkg";
        public string InstallerWin => "lanravia1_setup_{0}.exe";
        public string PrivacyLink => "https://navigator.example/shop/Privacy";
    }
}
