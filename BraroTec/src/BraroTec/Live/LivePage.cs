namespace BraroTec.Live
{
    using LanraVia.Localization;

    using Xamarin.Forms;

    /// <summary>
    /// Live page: share my position (ShareControl) and follow the positions others share
    /// (SharedControl). It opens on the tab used last.
    /// </summary>
    public class LivePage : TabbedPage
    {
        /// <summary>
        /// Single shared page, created on first use and then reused, so the tabs keep their state.
        /// </summary>
        static Page _instance;

        public static Page Instance()
        {
            if (_instance == null)
                _instance = new LivePage();

            return _instance;
        }

        public LivePage()
        {
            Title = AppResources.LivePageTitle;
            Children.Add(new ShareControl(this));
            Children.Add(new SharedControl(this));

            CurrentPage = Children[App.Settings.LivePageLastPivot];
            (CurrentPage as ITabbedPageControl).InitView();

            CurrentPageChanged += (s, e) =>
            {
                (CurrentPage as ITabbedPageControl).InitView();
                App.Settings.LivePageLastPivot = Children.IndexOf(CurrentPage);
            };
        }

        /// <summary>
        /// Sharing and following need the ShareLocation function: without it the page is disabled.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (!await License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.ShareLocation, true))
                IsEnabled = false;
        }
    }
}
