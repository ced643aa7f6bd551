/*
 * A tabbed search page kept as one shared instance, with address, database and online search tabs
 * plus a packages tab. It reopens on the tab last shown, stored in settings, and calls InitView on
 * each tab when it becomes current.
 */
using BraroTec.Navi;
using LanraVia;
using System;
using Xamarin.Forms;

namespace BraroTec.Find
{
    class FindPage : TabbedPage
    {
        static Page _instance;

        /// <summary>
        /// Creates the page on the first call and returns the same page afterwards.
        /// </summary>
        internal static Page Instance()
        {
            if (_instance == null)
                _instance = new FindPage();

            return _instance;
        }

        public FindPage()
        {
            Title = LanraVia.Localization.AppResources.TextFind;
            // 1 Address
            Children.Add(new FindControl(FindControl.eSearchMode.Address, this));
            // 2 Database
            Children.Add(new FindControl(FindControl.eSearchMode.Database, this));
            // 3 Online
            Children.Add(new FindControl(FindControl.eSearchMode.Online, this));
            // 4 Packages
            Children.Add(new PackagesControl(this));

            // The stored index must lie within 0 to 3, the four tabs added above.
            CurrentPage = Children[App.Settings.FindPageLastPivot];
            (CurrentPage as ITabbedPageControl).InitView();

            CurrentPageChanged += new System.EventHandler(Page_CurrentPageChanged);
        }

        private void Page_CurrentPageChanged(object sender, System.EventArgs e)
        {
            (CurrentPage as ITabbedPageControl).InitView();
            // The hit toolbar acts on the tab that built it; the shown tab builds its own at a tap on a hit.
            ToolbarItems.Clear();
            App.Settings.FindPageLastPivot = Children.IndexOf(CurrentPage);
        }
    }
}
