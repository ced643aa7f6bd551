namespace BraroTec.Live
{
    using System.Linq;

    using LanraVia.Db;
    using LanraVia.Geo;
    using LanraVia.Live;

    using Xamarin.Forms;

    /// <summary>
    /// Row of the shared positions: name and time as the position's server labels them, the
    /// category in the shared-locations database, the message and the distance from me.
    /// </summary>
    public class SharedListviewItem : ViewCell
    {
        /// <summary>
        /// The database the listed waypoints belong to; set before the items are.
        /// </summary>
        public static ViewModel Viewmodel { get; set; }

        readonly Label lblName, lblInfo;

        public SharedListviewItem()
        {
            lblName = new Label { Style = Styles.QvmTextNormalStyleBold };
            lblInfo = new Label { Style = Styles.QvmTextLabelStyle, LineBreakMode = LineBreakMode.WordWrap };
            View = new StackLayout { Padding = new Thickness(0, 4), Spacing = 0, Children = { lblName, lblInfo } };
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (!(BindingContext is Waypoint wp))
                return;
            lblName.Text = LiveLocation.GetServer(wp.Source).GetLabel(wp);
            var category = Viewmodel.GetCategorie(wp.IdCat)?.Name;
            var distance = App.GpsListener.MyLocation.Distance(wp.Coordinate);
            lblInfo.Text = string.Join("  ", new[] { category, wp.Info, distance < 0 ? null : Units.ToStringDist(distance) }.Where(t => !string.IsNullOrEmpty(t)));
        }
    }
}
