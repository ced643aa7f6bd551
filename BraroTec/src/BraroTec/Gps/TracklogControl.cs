using System.Linq;
using System.Threading.Tasks;
using BraroTec.Db;
using LanraVia.Db;
using LanraVia.Localization;
using Xamarin.Forms;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.GPS
{
    /// <summary>
    /// Tracklog tab: switches the tracklog on and off (the GPS positions then go into the log
    /// track of the GPS logs database) and lists the log tracks, newest first; tapping one opens
    /// it in the mark editor.
    /// </summary>
    public class TracklogControl : ContentPage, ITabbedPageControl
    {
        Switch swTracklog, swEachDay;
        ListView lstTracks;

        public string IconName { get; } = "tracks";

        public TracklogControl()
        {
            Title = "Tracklogs";
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        public void InitView()
        {
            if (Content != null)
                return;

            var grid = new Grid { Padding = new Thickness(10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            swTracklog = new Switch { IsToggled = App.Settings.TracklogActive };
            // CurrentLocation keeps the setting and writes the point where the log pauses or goes on.
            swTracklog.Toggled += (s, e) =>
            {
                if (e.Value == App.Settings.TracklogActive)
                    return;
                App.GpsListener.MyLocation.TracklogActive = e.Value;
                FillList();
            };
            grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = "Tracklog", VerticalOptions = LayoutOptions.Center }, 0, 0);
            grid.Children.Add(swTracklog, 1, 0);

            swEachDay = new Switch { IsToggled = App.Settings.GpsNewTracklogEachDay };
            swEachDay.Toggled += (s, e) => App.Settings.GpsNewTracklogEachDay = e.Value;
            grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = "New tracklog each day", VerticalOptions = LayoutOptions.Center }, 0, 1);
            grid.Children.Add(swEachDay, 1, 1);

            lstTracks = new ListView { HasUnevenRows = true, VerticalOptions = LayoutOptions.FillAndExpand };
            lstTracks.ItemTemplate = new DataTemplate(typeof(TextCell));
            lstTracks.ItemTemplate.SetBinding(TextCell.TextProperty, nameof(Track.Name));
            lstTracks.ItemTemplate.SetBinding(TextCell.DetailProperty, nameof(Track.Summary));
            lstTracks.ItemTapped += lstTracks_ItemTapped;

            Content = new StackLayout
            {
                Children =
                {
                    grid,
                    new Label { Style = Styles.QvmTextLabelStyleBold, Text = AppResources.TextDbTracks, Margin = new Thickness(10, 0) },
                    lstTracks
                }
            };
            FillList();
        }

        async void lstTracks_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            lstTracks.SelectedItem = null;
            if (e.Item is Track track && await MarkInfo.EditMark(track, App.AllMyData.GpsOnlineLogs) != eMarkInfoResult.Unchanged)
                FillList();
        }

        /// <summary>
        /// The tracks of the GPS logs database, newest first, each with its summary.
        /// </summary>
        void FillList()
        {
            var logs = App.AllMyData.GpsOnlineLogs;
            var tracks = logs.GetCategories(eDatatypes.Track)
                .SelectMany(c => logs.GetCategorieRecords(eDatatypes.Track, c.Id))
                .OfType<Track>()
                .OrderByDescending(t => t.Datetime)
                .ToList();
            foreach (var track in tracks)
                logs.GetSummary(track);
            lstTracks.ItemsSource = tracks;
        }

        /// <summary>
        /// Called when the tab comes on screen: the switches and the list as they are now.
        /// </summary>
        public void Show()
        {
            if (Content == null)
                return;
            swTracklog.IsToggled = App.Settings.TracklogActive;
            FillList();
        }

        public void Help()
        {
        }

        public IMarkEx Markex { get; set; }

        public bool Save()
        {
            return true;
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }
    }
}
