/// ColorGridPicker.cs
///
/// Xamarin.Forms to pick a color object from a given color list
/// using a gridview with a horizontal and vertical variation of colors.
////
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

using BraroTec;
using BraroTec.Db;

namespace BraroTec.Helper
{
// -----------------------------------------------------------------------------
    public class ColorGridPicker : ContentPage
    {
        /// <summary>
        /// Integer form of the picker. The int is reinterpreted as an unsigned ARGB value for the
        /// Color overload, and the picked color's channels go to HelperX.Argb2Color to get an int
        /// back.
        /// </summary>
        public static async Task<int> Pick (string title, int current, double default_alpha)
        {
            Color ret = await Pick(title, Color.FromUint((uint)current), default_alpha);
            return LanraVia.HelperX.Argb2Color (ret.A, ret.R, ret.G, ret.B);
        }

        public static Task<Color> Pick (string title, Color current, double default_alpha)
        {
            // Set before the modal opens; every exit path clears it again.
            MarkInfoPage.AnotherPageIsOpen = true;
            INavigation navigation = HelperXF.CurrentPage.Navigation;
            var tcs = new TaskCompletionSource<Color>();
            // Set by whichever exit runs first. Later taps and the popped handler then return
            // early, so the task result is set at most once.
            bool picked = false;

            var lbl = new Label
            {
                Text = title,
                Style = Styles.QvmTextTitleStyle
            };
            var btnNone  = new Button
            {
                Text = LanraVia.Localization.AppResources.TextNone,
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.End
            };
            // picked is set before the await, so the ModalPopped event raised by this pop finds it
            // true and does not set the result a second time.
            btnNone.Clicked += async (object  s, EventArgs e) =>
            {
                if (picked) return;
                picked = true;
                BraroTec.Db.MarkInfoPage.AnotherPageIsOpen = false;
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (Color.Transparent);
            };
            var btnCancel  = new Button
            {
                Text = LanraVia.Localization.AppResources.DialogCancel,
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.Start
            };
            btnCancel.Clicked += async (object  s, EventArgs e) =>
            {
                if (picked) return;
                picked = true;
                BraroTec.Db.MarkInfoPage.AnotherPageIsOpen = false;
                await navigation.PopModalAsync(App.Animate);
                tcs.SetResult (current);
            };

            var grid = new Grid
            {
                ColumnSpacing = 1,
                RowSpacing = 1,
                HorizontalOptions = LayoutOptions.Center
            };
            int size = 30;
            int x = 0;
            int y = 0;
            // A fully transparent current color, such as the one None returns, falls back to
            // default_alpha so the grid buttons are not invisible.
            double a = (current.A != 0) ? current.A : default_alpha;
            // Each column is one lightness: s runs 10, 25, 40, 55, 70, 85, giving six columns,
            // with 100 excluded.
            for (double s = 10; s < 100; s += 15)
            {
               y = 0;
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Each row is a hue in 45-degree steps from 0 to 360, giving nine rows. 360 would
                // repeat hue 0, so that last row is used for greys instead.
                for (double i = 0; i <= 360; i += 45)
                {
                    var color = Color.FromHsla (i/360, 1, s/100, a);
                    // The white border marks the button whose hue color, built on the line above
                    // and including alpha, equals current.
                    var btn = new Button { BackgroundColor = color, WidthRequest = size, HeightRequest = size,
                        BorderColor = Color.White, BorderWidth = (color.Equals(current)) ? 3 : 0 };
                    btn.BorderRadius = (int)btn.BorderWidth;
                    if (i == 360) // Greyscale
                    {
                        // The grey level follows the column: s = 10 gives black (0) and s = 85
                        // gives 0.9375, so pure white is not offered.
                        double v = (s-10)/80; //0 .. 1
                        btn.BackgroundColor = Color.FromRgba(v, v, v, a);
                    }
                    else
                    {
                        btn.BackgroundColor = Color.FromHsla (i/360, 1, s/100, a);
                    }

                    // The handler returns the button's own background, so grey buttons return
                    // their grey rather than the hue color.
                    btn.Clicked += async (object  s2, EventArgs e2) =>
                    {
                        if (picked) return;
                        picked = true;
                        BraroTec.Db.MarkInfoPage.AnotherPageIsOpen = false;
                        await navigation.PopModalAsync(App.Animate);
                        tcs.SetResult ((s2 as Button).BackgroundColor);
                    };
                    // x is the column (lightness) and y the row (hue); y is reset for every
                    // column.
                    grid.Children.Add(btn, x, y++);
                }
                x++;
            }

            var stackBtns = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children = {
                    btnCancel, btnNone
                }
            };
            var stack = new StackLayout {
                Padding = new Thickness (0, 40, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lbl, grid, stackBtns
                }
            };
            var content = new ContentPage
            {
                Content = stack
            };
            // Handles the page being dismissed other than through its buttons. It reacts only to
            // this page's pop, unsubscribes itself, and returns current if nothing was picked.
            EventHandler<ModalPoppedEventArgs> onPopped = null;
            onPopped = (object s3, ModalPoppedEventArgs e3) =>
            {
                if (e3.Modal != content) return;
                Application.Current.ModalPopped -= onPopped;
                if (picked) return;
                picked = true;
                BraroTec.Db.MarkInfoPage.AnotherPageIsOpen = false;
                tcs.TrySetResult (current);
            };
            Application.Current.ModalPopped += onPopped;
            // Not awaited; the task returned below completes when a button is tapped or the page is popped.
            navigation.PushModalAsync(content);
            return tcs.Task;
        }
    }
// -----------------------------------------------------------------------------
    public class UriIconValueConverter : IValueConverter
    {
        /// <summary>
        /// Turns a string into an image source. Values starting with http: or https:, in any case,
        /// load from that URI, and other non-empty strings load as a file. Null, non-string or
        /// empty values give null. An exception, such as one from a malformed URI, is swallowed and
        /// also gives null.
        /// </summary>
        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    string s = value as string;
                    if (!string.IsNullOrEmpty(s))
                    {
                        if (s.StartsWith("http:", StringComparison.CurrentCultureIgnoreCase)
                            || s.StartsWith("https:", StringComparison.CurrentCultureIgnoreCase))
                        { // Uri is absolute
                            return ImageSource.FromUri(new Uri(s));
                        }
                        // return relative path defaults to Application Bundle which contains images in relevant directory
                        return ImageSource.FromFile(s);
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// The conversion is one-way only; binding back throws.
        /// </summary>
        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException ();
        }
    }
}
