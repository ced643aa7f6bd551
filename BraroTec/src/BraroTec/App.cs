/*
 * Sets up the application object. The constructor stores the platform-supplied databases,
 * settings, OS helper, GPS listener and navigation helper in static properties that other code
 * reads through App. It then applies style overrides, installs the OEM configuration and seeds
 * online map content, and only after that opens the main page inside a navigation stack. Sleep and
 * resume are passed on to the map page.
 */
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Gps;
using LanraVia.Navi;
using BraroTec.Helper;

namespace BraroTec
{
	public class App : Application
	{
		public static IAllDatatabases AllMyData { get; set; }
		public static IHelperOS HelperOS { get; set; }
		public static IGpsListener GpsListener { get; set; }
		public static AppSettings Settings { get; set; }
		public static ActiveNavi NaviHelper { get; set; }
		public static LanraVia.NetDrop.NetDropManager NetDropManager { get; set; }

		public static bool Animate { get; set; }

		/// <summary>
		/// Services are assigned before any page is constructed, so code reached from the new
		/// MainPage finds them already set.
		/// </summary>
		public App(IAllDatatabases allmydata, AppSettings settings, IHelperOS helperos, IGpsListener gpslistener, ActiveNavi navihelper)
		{
			AllMyData = allmydata;
			Settings = settings;
			HelperOS = helperos;
			GpsListener = gpslistener;
			NaviHelper = navihelper;
			// Route and mark styles: the user's overrides over the built-in defaults.
			LanraVia.Db.Style.DefaultStyles.InitDefaultStyles(settings.UserStyles);
			License.AccountManager.OemConfig = new BelviVo.Oem.Garrarel();
			// HelperXF.Help fills WikiBase as a format string with the resource language and a
			// chapter, so it has to be taken from the OEM config before help can open.
			PlatformDependant.WikiBase = License.AccountManager.OemConfig.WikiBase;
			// The edition's online maps and POI layers, shown at once in a database that had none yet.
			var onlinedb = allmydata.OnlineMapsAndPois;
			// The second argument is true only when the MapItem table is empty; the out result is
			// discarded.
			if (onlinedb != null)
				License.AccountManager.OemConfig.CheckCreateContentMaps(onlinedb, onlinedb.GetConenction().Table<MapItem>().Count() == 0, out _);

			// OnPlatform takes iOS, Android, WinPhone values in that order, so animation is on for
			// iOS only.
			Animate = Device.OnPlatform<bool>(true, false, false);
			MainPage = new NavigationPage(new MainPage());
		}

		/// <summary>
		/// The top of the navigation stack must be exactly this type; a subclass would not match.
		/// </summary>
		public static bool IsMainPageCurrent
		{
			get { return (HelperXF.CurrentPage.GetType() == typeof(MainPage)); }
		}

		public static bool IsMapPageCurrent
		{
			get { return (HelperXF.CurrentPage.GetType() == typeof(Maps.MapPage)); }
		}

		protected override void OnStart()
		{
		}

		protected override void OnSleep()
		{
			Maps.MapPage.Pause();
		}

		protected override void OnResume()
		{
			Maps.MapPage.Resume();
		}
	}
}
