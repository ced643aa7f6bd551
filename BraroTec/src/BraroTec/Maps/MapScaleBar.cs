using Xamarin.Forms;

namespace BraroTec.Maps
{
	/// <summary>
	/// Scale bar of the map: a bar as wide as the distance written above it.
	/// </summary>
	public class MapScaleBar : StackLayout
	{
		readonly Label _text;
		readonly BoxView _bar;

		public MapScaleBar()
		{
			Orientation = StackOrientation.Vertical;
			HorizontalOptions = LayoutOptions.Start;
			Spacing = 0;
			InputTransparent = true;
			_text = new Label()
			{
				Style = Styles.QvmTextLabelStyle,
				HorizontalOptions = LayoutOptions.Center,
			};
			_bar = new BoxView()
			{
				Color = Color.Black,
				HeightRequest = 3,
				HorizontalOptions = LayoutOptions.Fill,
			};
			Children.Add(_text);
			Children.Add(_bar);
		}

		public void SetText(string text)
		{
			_text.Text = text;
		}

		/// <summary>
		/// Scales text and bar by factor, relative to their present size.
		/// </summary>
		public void SetFactor(float factor)
		{
			_text.FontSize *= factor;
			_bar.HeightRequest *= factor;
		}
	}
}
