/*
 * Builds a vertical panel for a group of maps that share one POI category list, taken from the
 * first map, and shows each category with a checkbox. The constructor creates the first map's POI
 * source if it is missing and removes certain categories. It binds the remaining categories to a
 * ListView whose rows are PoiListviewItem cells. Each checkbox starts from the first map's visible
 * categories through PoiSelectedConverter. A click applies the new state to every map in the group
 * and asks the map page to refresh each one.
 */
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Portal;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;


namespace BraroTec.Main_functions.TaskSlider
{
    class PoiSelectControl : StackLayout
    {
        public PoiSelectControl(List<MapEx> poimapsgroup)
        {
            var poimapFirst = poimapsgroup.FirstOrDefault();
            // Only the first map's POI source is created and read here; the other maps in the
            // group are touched only later, through SetCatVisible.
            if (poimapFirst.PoiSource == null)
                poimapFirst.PoiSource = LanraVia.Pois.PoiManager.Create(poimapFirst.Mark as MapItem, null, null);

            // If no source can be created, the control stays empty, with no label and no list.
            if (poimapFirst.PoiSource == null) return;

            Orientation = StackOrientation.Vertical;

            var names = string.Join(", ", poimapsgroup.Select(p => p.Mark.Name));

            Children.Add(new Label { Text = names, Style = Styles.QvmTextNormalStyle });

            var listofitems = poimapFirst.PoiSource.PoiCategories;

            // Find returns only the first match, so each of these three kinds of category loses at
            // most one entry.
            var removechoice = listofitems.Find(c => c.Key == "ChoiceRoot");
            if (removechoice != null) listofitems.Remove(removechoice);
            var removePlace = listofitems.Find(c => c.IsPlace);
            if (removePlace != null) listofitems.Remove(removePlace);
            var removeQvwp = listofitems.Find(c => c.IsQVWP);
            if (removeQvwp != null) listofitems.Remove(removeQvwp);

            var listView = new ListView() { VerticalOptions = LayoutOptions.Fill };
            listView.ItemTemplate = new DataTemplate(() => { return new PoiListviewItem(poimapsgroup); } );
            listView.ItemsSource = listofitems;
            listView.MinimumHeightRequest = 0;

            this.Children.Add(listView);
        }

        internal class PoiListviewItem : ViewCell
        {
            public PoiListviewItem(List<MapEx> poimapsgroup)
            {
                var label = new Label {
                          HorizontalOptions = LayoutOptions.StartAndExpand,
                          VerticalOptions = LayoutOptions.Center,
                          LineBreakMode = LineBreakMode.TailTruncation,
                          Style = Styles.QvmTextNormalStyle
                    };
                label.SetBinding(Label.TextProperty, "Label");


                var check = new ImageCheckbox("checked_");
                // The binding source is the row's category, and the first map is the converter
                // parameter, so the initial tick reflects only that map's visibility.
                check.SetBinding(ImageCheckbox.CheckedProperty, new Binding(".", BindingMode.Default, new PoiSelectedConverter(), poimapsgroup.FirstOrDefault()));
                check.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
                check.Clicked += async (sender, e) =>
                {
                    var ch = (ImageCheckbox)sender;
                    // CommandParameter is bound to the row's category, which gives the click
                    // handler the category the user tapped.
                    var poicat = (LanraVia.Portal.Category)ch.CommandParameter;
                    if (poicat == null) return;
                    // Road-surface categories need a license check; if it is refused, the tick is
                    // undone and no map is changed.
                    if (poicat.IsSurface && !await BraroTec.License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.RoadSurface, true))
                    {
                        ch.Checked = false;
                        return;
                    }
                    // The maps are updated one after another, and each refresh is awaited before
                    // the next map starts.
                    foreach (var map in poimapsgroup)
                    {
                        map.SetCatVisible(poicat, ch.Checked.Value);
                        await BraroTec.Maps.MapPage.UpdateMark(map, WhatsChanging.PoiFilter);
                    }
                };

                View = StandardLayouts.StackLayoutRow(check, label);
            }

            class PoiSelectedConverter : IValueConverter
            {
                public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
                {
                    var cat = value as LanraVia.Portal.Category;
                    if (cat == null) return false;

                    var map = parameter as MapEx;
                    if (map == null) return false;
                    // Categories are matched by Key rather than by object reference.
                    if (map.VisiblePoiCategories.Find(p => p.Key == cat?.Key) != null) return true;
                    return false;
                }

                public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                {
                    // The checkbox binding is used only one way, so there is no conversion back.
                    throw new NotSupportedException();
                }
            }

        }
    }
}
