/*
 * Describes everything one build configuration must supply. This covers the version list and trial
 * settings, the app name, links and installer paths, shop data, standard databases and their
 * limit, routing profiles with and without a subscription, the default search parameters, and
 * server selection.
 */
using LanraVia;
using LanraVia.Db.DefaultDbs;
using LanraVia.Db;
using LanraVia.Navi.Profiles;
using LanraVia.Search;
using System.Collections.Generic;
using GarviVel.User.SpecificVersion;
using static LanraVia.Packages.QvFiles;
using LanraVia.Navi;
using LanraVia.User;


namespace GarviVel.User.Oem
{
	public interface IOemConfig
	{
		IVersion None { get; }
		List<IVersion> AllLanraviaVersions { get; }
		IVersion TrialVersion { get; }
		string TrialKey { get; }
		bool AllowDemo { get; }
		bool ShowControlsNotAllowed { get; }
		bool FullAccountDialog { get; }
		string Icon { get; }
		string Impressum { get; }
		string AppName { get; }
		string WikiBase { get; }
		string Homepage { get; }
		string RootFolder { get; }
		string UpdateXml { get; }
		string UpdateTxt { get; }
		string ShopName { get; }
		/// <summary>
		/// Returns the shop URL string for the given article number.
		/// </summary>
		string ShopUrl(string articleno);
		string ShopWelcome { get; }
		string ShopRenewalCoupon { get; }

		List<DbType> StandardDbs { get; }
		int MaxCountDbs { get; }
		/// <summary>
		/// Every implementation must assign addeditems before returning, as C# requires for out
		/// parameters.
		/// </summary>
		void CheckCreateContentMaps(ViewModel vm, bool didntexistbefore, out string addeditems);
		List<Profile> RoutingProfiles { get; }
		List<Profile> RoutingProfilesNoSubscription { get; }
		Profile DefaultRoutingProfile { get; }
		string GetTourenPortalUser { get; }

		SearchParameter DefaultSearchParameter { get; }
		string InstallDownloadPath { get; }
		string InstallerMac { get; }
		string InstallerWin { get; }
		string PrivacyLink { get; }
		string[] ShopProductIds { get; }

		/// <summary>
		/// Picks the Server for the given Authentification.
		/// </summary>
		Server GetServer(Authentification auth);
	}
}
