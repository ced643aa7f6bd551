using Xamarin.Forms;

namespace BraroTec.GPS
{
    /// <summary>
    /// The GPS page with the tabs GPS, Tracklogs, Weather, Astro and Tides. It opens on the tab used
    /// last; each tab is built when it is first chosen, and shown (Show) while on screen.
    /// </summary>
    public class GpsPage : TabbedPage
    {
        static Page _instance;

        /// <summary>
        /// The page the start page opens: made on first use and then reused, so the tabs keep
        /// their state and follow the map cursor once only.
        /// </summary>
        public static Page Create()
        {
            if (_instance == null)
                _instance = new GpsPage();
            return _instance;
        }

        Page _shown;

        public GpsPage()
        {
            Title = "GPS";
            Children.Add(new GpsControl());
            Children.Add(new TracklogControl());
            Children.Add(new WeatherControl());
            Children.Add(new AstroControl());
            Children.Add(new TidesMareaControl());

            CurrentPage = _shown = Children[App.Settings.GpsPageLastPivot];
            (CurrentPage as ITabbedPageControl).InitView();

            CurrentPageChanged += (s, e) =>
            {
                ShowTab();
                App.Settings.GpsPageLastPivot = Children.IndexOf(CurrentPage);
            };
        }

        /// <summary>
        /// Closes the tab shown before (the GPS tab stops its satellite and NMEA requests) and
        /// shows the current one.
        /// </summary>
        async void ShowTab()
        {
            var before = _shown as ITabbedPageControl;
            _shown = CurrentPage;
            if (before != null && before != CurrentPage)
                await before.DoCommand(eTabbedPageCommand.Close);
            var tab = CurrentPage as ITabbedPageControl;
            tab.InitView();
            tab.Show();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            (CurrentPage as ITabbedPageControl).Show();
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            await (CurrentPage as ITabbedPageControl).DoCommand(eTabbedPageCommand.Close);
        }
    }
}
