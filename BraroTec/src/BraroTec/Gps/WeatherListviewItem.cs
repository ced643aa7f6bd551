using Xamarin.Forms;

namespace BraroTec.GPS
{
    /// <summary>
    /// Row of the weather and tides lists: the forecast's icon (ImageUrl) beside its text (Full).
    /// </summary>
    public class WeatherListviewItem : ViewCell
    {
        public WeatherListviewItem(int imagesize)
        {
            var img = new Image { WidthRequest = imagesize, HeightRequest = imagesize, VerticalOptions = LayoutOptions.Start };
            img.SetBinding(Image.SourceProperty, "ImageUrl");
            var lbl = new Label { Style = Styles.QvmTextNormalStyle, LineBreakMode = LineBreakMode.WordWrap };
            lbl.SetBinding(Label.TextProperty, "Full");
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 4),
                Children = { img, lbl }
            };
        }
    }
}
