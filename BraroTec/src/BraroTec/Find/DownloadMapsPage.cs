/*
 * Lazily builds one shared map-download page, setting its title and calling InitView only on
 * creation; later calls return that same page.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using BraroTec.Db;
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;

namespace BraroTec.Find
{
    /// <summary>
    /// Download fremde Karten
    /// </summary>
    class DownloadMapsPage
    {
        static Page _instance = null;
        static internal Page Instance()
        {
            if (_instance == null)
            {
                _instance = new PackagesControl(null);
                _instance.Title = "Download " + AppResources.TextDbMaps;
                (_instance as ITabbedPageControl).InitView();
            }
            return _instance;
        }

        /// <summary>
        /// Drops the cached page, so the next Instance call creates, titles and initializes a new
        /// one.
        /// </summary>
        static internal void ClearInstance()
        {
            _instance = null;
        }
    }
}
