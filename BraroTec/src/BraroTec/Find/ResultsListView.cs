/*
 * Shows search hits as a list and reacts to taps on them. A tapped hit either gets downloaded if
 * needed, made visible, saved and zoomed to on the map, or just gets the map cursor placed on its
 * start point, depending on LoadMarkOnTap. Each row is a HitsListviewItemMenu. It binds to the
 * whole IMarkEx and feeds it to two converters for its two text lines. It also hands the hit to a
 * visibility checkbox and a context-menu button through their CommandParameter bindings.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using xf = Xamarin.Forms;
using BraroTec.Db;
using LanraVia.Db;
using MopsX = LanraVia;

namespace BraroTec.Find
{
    /// <summary>
    /// Listview mit Suchergebnissen in der Markenliste
    /// </summary>
    class ResultsListView : ListviewMarkEx
    {
        /// <summary>
        /// The selected item as IMarkEx, or null.
        /// </summary>
        IMarkEx SelectedMark => SelectedItem as IMarkEx;

        /// <summary>
        /// Rows are created from HitsListviewItemMenu, and FillAndExpand lets the list take the
        /// remaining height of its parent.
        /// </summary>
        public ResultsListView() : base(typeof(HitsListviewItemMenu), false, null)
        {
            VerticalOptions = xf.LayoutOptions.FillAndExpand;
            ItemTapped += lstHits_ItemTapped;
        }
        
        /// <summary>
        /// Durch das Zeigen einer Adresse soll ein Mark angelegt werden
        /// </summary>
        public bool LoadMarkOnTap { get; set; }

        public LanraVia.ReportProgressDelegate Progress { get; set; }

        /// <summary>
        /// Hits whose Mark is a MapItem are ignored entirely. The other hits are either loaded and
        /// shown on the map or only mark the cursor position.
        /// </summary>
        private async void lstHits_ItemTapped(object sender, xf.ItemTappedEventArgs e)
        {
            // SelectedMark is re-read from SelectedItem at every use, so each step after an await
            // acts on whatever item is selected at that moment.
            if (SelectedMark != null && !(SelectedMark.Mark is MapItem))
            {
                if (LoadMarkOnTap)
                {
                    // Download wenn nötig, erst einmal genau testen, weil man x mal auf 
                    // den Eintrag tappen kann. async Aufrufe sind daher problematisch.
                    await SelectedMark.MakeSureTourIsDownloaded(Progress);
                    // Hat der Hit Type MapItem nur die Hüllkurve, nicht von os-osm. Ist der
                    // Eintrag nicht schon vorhanden, soll die Methode MapPage.UpdateMark weiter unten 
                    // einen Abbruch machen.
                    if (!SelectedMark.Mark.Visible)
                    {
                        SelectedMark.Mark.Visible = true;  // visible muss vorher gesetzt werden.
                        await SelectedMark.Save(false); // visible is not a 'bigchange'
                        // The map is refreshed only after the save, and only when the mark was
                        // hidden before the tap.
                        await Maps.MapPage.UpdateMark(SelectedMark, WhatsChanging.VisibilityChanged);
                    }
                    // Zooming runs on every tap in this mode, also when the mark was already
                    // visible.
                    Maps.MapPage.ZoomMarks(new List<IMarkEx>() { SelectedMark });
                }
                else
                {
                    // Sets the cursor to the hit's start point with centerOnMap false, so nothing
                    // is downloaded or saved in this mode.
                    Maps.MapPage.SetCursorAndCenter(SelectedMark.Startpoint, centerOnMap: false);
                }
            }
        }
    }

    /// <summary>
    /// Item einer Listview mit der Anzeige einer Tour / Wegpkt mit Menu
    /// </summary>
    class HitsListviewItemMenu : ViewCell
    {
        /// <summary>
        /// Builds one row: icon, name and hit text stacked vertically, a spacer, the visibility
        /// checkbox and the more button, left to right.
        /// </summary>
        public HitsListviewItemMenu()
        {
            var lblName = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = Styles.QvmTextNormalStyle
            };
            // The binding path "." passes the whole IMarkEx, not a property, to the converter.
            lblName.SetBinding(Label.TextProperty, new Binding(".", converter: new NameRatingValueConverter()));
            var lblHit = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = Styles.QvmTextLabelStyle
            };
            lblHit.SetBinding(Label.TextProperty, new Binding(".", converter: new DistOrSummaryValueConverter()));

            var imgIcon = new Image
            {
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 25,
                HeightRequest = 25
            };
            // Here the path "Mark" hands the inner mark rather than the wrapper to the icon
            // converter.
            imgIcon.SetBinding(Image.SourceProperty, new Binding("Mark", converter: new Helper.MarkstyleIconValueConverter()));
            var stlIconText = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = 3,
                Children =
                {
                    lblName,
                    lblHit
                },
                Padding = 0
            };
            var butMore = new Button
            {
                ImageSource = HelperXF.ImageSourceFromResource("more"),
                WidthRequest = HelperXF.ButtonListSize,
                BackgroundColor = Color.Transparent
            };
            // Binding the row item as CommandParameter lets the shared click handler know which
            // hit it belongs to.
            butMore.SetBinding(Button.CommandParameterProperty, new Binding("."));
            butMore.Clicked += async (object sender, System.EventArgs e) =>
            {
                await Commands.OpenContextMenu((sender as Button).CommandParameter as IMarkEx, Commands.eFrom.search);
            };
            // Checked follows Mark.Visible. The click handler does not change Visible itself; it
            // works with the value the mark holds when clicked.
            var chkVisus = new Helper.ImageCheckbox("visible_");
            chkVisus.SetBinding(Helper.ImageCheckbox.CheckedProperty, "Mark.Visible");
            chkVisus.SetBinding(Helper.ImageCheckbox.CommandParameterProperty, new Binding("."));
            // Download from qvmnet:
            // Mark.Visible is not a 'bigchange'.
            chkVisus.Clicked += async (object sender, System.EventArgs e) =>
            {
                // The hit is read back from the checkbox's CommandParameter, then downloaded if
                // needed, saved with false and redrawn with VisibilityChanged, in that order.
                var markex = (chkVisus as xf.Button).CommandParameter as IMarkEx;
                await markex.MakeSureTourIsDownloaded();
                await markex.Save(false);
                await Maps.MapPage.UpdateMark(markex, WhatsChanging.VisibilityChanged);
            };
            // Problem: sichtbar machen holt die track points von Qvmnet nach. 
            chkVisus.IsVisible = !LanraVia.PlatformDependant.IsERX;

            // The empty FillAndExpand label takes the spare width and pushes the checkbox and more
            // button to the right edge.
            View = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 3,
                Children =
                {
                    imgIcon,
                    stlIconText,
                    new Label ()
                    { 
                        HorizontalOptions = LayoutOptions.FillAndExpand
                    },
                    chkVisus,
                    butMore
                },
                Padding = 0
            };
        }

        /// <summary>
        /// Erstelle das Label vom Namen der Tour
        /// </summary>
        internal class NameRatingValueConverter : xf.IValueConverter
        {
            /// <summary>
            /// A rating above zero is put in front of the name, e.g. rating 3 and name "Ridge" give
            /// RatingToString(3) + " Ridge". Null or non-IMarkEx input and any exception give an
            /// empty string.
            /// </summary>
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                IMarkEx m = value as IMarkEx;
                if (m == null) return string.Empty;
                try
                {
                   return (m.Mark.Rating > 0 ? LanraVia.Db.Ratings.RatingToString(m.Mark.Rating) + " " : "")
                        + m.Mark.Name;
                }
                catch (System.Exception ) { return string.Empty; }
            }

            /// <summary>
            /// Only one-way bindings are supported.
            /// </summary>
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }

        }

        /// <summary>
        /// Erstelle das Label vom Hit. Bei Autorouten ist es der Tour
        /// Trekking / Radtour Summary.
        /// </summary>
        internal class DistOrSummaryValueConverter : xf.IValueConverter
        {
            /// <summary>
            /// Routes and tracks show Vector.Info joined with Mark.Summary through AddToString and
            /// ", ". Waypoints show the info followed by the default address. Any other kind shows
            /// "-", and any exception shows an empty string.
            /// </summary>
            public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                IMarkEx m = value as IMarkEx;
                if (m == null) return string.Empty;
                try
                {
                    if (m is RouteEx || m is TrackEx)
                    {
                        string s = m.Vector?.Info;
                        LanraVia.HelperX.AddToString(ref s, ", " , m.Mark?.Summary);
                        return s;
                    }
                    if (m is WaypointEx)
                    {
                        // A null Info or address concatenates as empty and Trim removes the spare
                        // space, so Info null and address "Main St" yield "Main St". A Mark that
                        // is not a Waypoint makes the cast null, and the resulting exception leads
                        // to an empty string.
                        return (m.Vector?.Info + " " + (m.Mark as LanraVia.Db.Waypoint).Coordinate.More.Address?.Default).Trim();
                    }
                    return "-";
                }
                catch (System.Exception ) { return string.Empty; }
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }

        }
}
}
