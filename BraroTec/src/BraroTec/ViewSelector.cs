/*
 * Declares a dirty-state callback that carries a save flag, and the identifiers of the app's
 * pages.
 */
using Xamarin.Forms;

namespace BraroTec
{
	public delegate void OnDirtyDelegate(bool save);

	public enum PageIds
	{
		None,
		MapPage,
		DbPage,
		GpsPage,
		LivePage,
		SettingdPage,
		DownloadPage,
		HelpPage,
		PurchasePage,
		ImportPage
	}
}
