/*
 * Builds each row as a five-column grid holding a name-and-rating label, a Name2 label, a menu
 * button, a show/hide checkbox and a remove button. Each control binds to the row's mark object
 * through Path ".", either directly or through a converter. Visibility and remove actions go
 * through the static MapContentButtonProc, which is shared by every row and must be set before any
 * button is tapped. The menu button awaits Commands.OpenContextMenu directly.
 */
using System;
using System.Globalization;

namespace BraroTec.Maps
{
    /// <summary>
    /// One row in the map contents list, bound to a LanraVia.Db.IMarkEx; its buttons report through
    /// MapContentButtonProc or open the context menu.
    /// </summary>
    class PMListviewItem : Xamarin.Forms.ViewCell
    {
        /// <summary>
        /// A single static delegate for all rows; the handlers call it without a null check.
        /// </summary>
        public static MapContentButtonDelegate MapContentButtonProc;
        public PMListviewItem()
        {
            var menu = new Xamarin.Forms.Label()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Start,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                LineBreakMode = Xamarin.Forms.LineBreakMode.TailTruncation,
                Style = Styles.QvmTextNormalStyle,
            };
            // The text comes from a converter that belongs to the search hits list item, so this
            // row formats names the same way as that list.
            menu.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding()
            {
                Path = ".",
                Converter = new Find.HitsListviewItemMenu.NameRatingValueConverter()
            });

            var label1 = new Xamarin.Forms.Label()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.Start,
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center,
                LineBreakMode = Xamarin.Forms.LineBreakMode.TailTruncation,
                Style = Styles.QvmTextNormalStyle,
            };
            label1.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding()
            {
                Path = "Name2",
            });


            var imageShow = new Helper.ImageCheckbox("checked_");
            // The checkbox shows checked when the mark is not hidden. Its CommandParameter holds
            // the same mark, so the click handler can reach it.
            imageShow.SetBinding(Helper.ImageCheckbox.CheckedProperty, new Xamarin.Forms.Binding(".", converter: new VisibleConverter()));
            imageShow.SetBinding(Xamarin.Forms.ImageButton.CommandParameterProperty, new Xamarin.Forms.Binding("."));
            imageShow.Clicked += (sender, e) =>
            {
                var image = sender as Helper.ImageCheckbox;
                var mark = image.CommandParameter as LanraVia.Db.IMarkEx;
                // Hidden is set from the checkbox's Checked value at click time and then reported
                // with the "hidden" action. Reading .Value assumes Checked is not null.
                mark.Hidden = !image.Checked.Value;
                MapContentButtonProc(mark, "hidden");
            };


            double buttonsize = HelperXF.ButtonListSize;
            var imageremove = new Xamarin.Forms.Button()
            {
                ImageSource = HelperXF.ImageSourceFromResource("remove"),
                WidthRequest = buttonsize,
                BackgroundColor = Xamarin.Forms.Color.Transparent,
            };
            imageremove.SetBinding(Xamarin.Forms.Button.CommandParameterProperty, new Xamarin.Forms.Binding("."));

            imageremove.Clicked += (sender, e) =>
            {
                MapContentButtonProc((sender as Xamarin.Forms.Button).CommandParameter as LanraVia.Db.IMarkEx, "remove");
            };


            var imagemenu = new Xamarin.Forms.Button()
            {
                ImageSource = HelperXF.ImageSourceFromResource("more"),
                WidthRequest = buttonsize,
                BackgroundColor = Xamarin.Forms.Color.Transparent,
            };
            imagemenu.SetBinding(Xamarin.Forms.Button.CommandParameterProperty, new Xamarin.Forms.Binding("."));
            // The menu button only shows for marks with an empty Name2, as decided by
            // NotCategorieConverter.
            imagemenu.SetBinding(Xamarin.Forms.Button.IsVisibleProperty, new Xamarin.Forms.Binding(".", converter: new NotCategorieConverter()));

            imagemenu.Clicked += async (sender, e) =>
            {
                await Commands.OpenContextMenu((sender as Xamarin.Forms.Button).CommandParameter as LanraVia.Db.IMarkEx, Commands.eFrom.pm);
            };

            // Column 0 has a fixed width of 20, column 1 takes the remaining space, and the three
            // button columns size to their content.
            var mapbar = new Xamarin.Forms.Grid()
            {
                ColumnDefinitions =
                {
                    new Xamarin.Forms.ColumnDefinition() { Width = new Xamarin.Forms.GridLength(20, Xamarin.Forms.GridUnitType.Absolute) },
                    new Xamarin.Forms.ColumnDefinition() { Width = Xamarin.Forms.GridLength.Star },
                    new Xamarin.Forms.ColumnDefinition() { Width = Xamarin.Forms.GridLength.Auto },
                    new Xamarin.Forms.ColumnDefinition() { Width = Xamarin.Forms.GridLength.Auto },
                    new Xamarin.Forms.ColumnDefinition() { Width = Xamarin.Forms.GridLength.Auto },
                },
                BackgroundColor = HelperXF.AppthemeBackcolor,
            };

            mapbar.Children.Add(menu, 1, 0);
            // label1 spans columns 0 and 1 in row 0, so it covers the same cell as the menu label
            // placed in column 1.
            mapbar.Children.Add(label1, 0, 2, 0, 1);

            mapbar.Children.Add(imagemenu, 2, 0);
            mapbar.Children.Add(imageShow, 3, 0);
            mapbar.Children.Add(imageremove, 4, 0);

            View = mapbar;
        }


        /// <summary>
        /// Returns true only for a non-null mark whose Name2 is null or empty, so a missing item
        /// also hides the button.
        /// </summary>
        public class NotCategorieConverter : Xamarin.Forms.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var m = value as LanraVia.Db.IMarkEx;
                if (m == null)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(m.Name2))
                {
                    return false;
                }

                return true;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// A null or non-mark value gives false, which shows the checkbox as unchecked.
        /// </summary>
        public class VisibleConverter : Xamarin.Forms.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                var m = value as LanraVia.Db.IMarkEx;
                if (m == null)
                {
                    return false;
                }

                return !m.Hidden;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }



    }
}
