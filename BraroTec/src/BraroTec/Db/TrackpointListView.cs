/*
 * Contains two list cells and a text converter. One cell shows a trackpoint's ListInfo on a single
 * truncated line. The other shows a file entry as a 40x40 icon beside a wrapping name.
 * InfoValueConverter flattens HTML text into one line.
 */
using System;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using System.Runtime.CompilerServices;
using System.Linq;
using BraroTec.Maps;
using LanraVia.Localization;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Geo;

namespace BraroTec.Db
{
	internal class TrackpointListviewItem : ViewCell
	{
		public TrackpointListviewItem ()
		{
			var label = new Label();
			label.Style = Styles.QvmTextNormalStyle;	// better performance than setting each parameter
			label.LineBreakMode = LineBreakMode.TailTruncation;
			label.SetBinding(Label.TextProperty, "ListInfo");
			View = label;
		}
	}
	internal class InfoValueConverter : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var s = value as string;
			// Only text containing "<html>" is changed: tags are stripped, line breaks become
			// spaces and the phrase "More Info Online" is dropped. Other strings pass through
			// unchanged, and non-strings become null.
			if (!string.IsNullOrEmpty (s) && s.Contains ("<html>")) {
				s = HelperX.RemoveHtmlTags (s);
				s = s.Replace ("\n", " ");
				s = s.Replace ("More Info Online", "");
			}
			return s;
		}

		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}

	// ListviewItem to display a file entry
	internal class FileEntryListviewItem : ViewCell
	{
		public FileEntryListviewItem ()
		{
			// label
			var labelName = new Label {  
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalOptions = LayoutOptions.Center, 
				LineBreakMode = LineBreakMode.WordWrap,
			Style=BraroTec.Styles.QvmTextNormalStyle};
			labelName.SetBinding(Label.TextProperty, "Name");
			var imageIcon =new Image() {
				VerticalOptions = LayoutOptions.Center,
				WidthRequest = 40,
				HeightRequest = 40
			};
			// The Icon value is turned into an image source by UriIconValueConverter.
			imageIcon.SetBinding (Image.SourceProperty, new Binding { Path = "Icon", Converter = new BraroTec.Helper.UriIconValueConverter () });

			// The icon column is Auto width, so the 40-unit width request sets its size, and the
			// name takes the remaining star width.
			var g = new Grid
			{
				Padding = 5,
				ColumnSpacing=10,
				ColumnDefinitions = 
				{
					new ColumnDefinition {Width = GridLength.Auto},
					new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
				},
				RowDefinitions = 
				{
					new RowDefinition { Height = GridLength.Auto },
				}
			};

		g.Children.Add(imageIcon, 0, 0);
		g.Children.Add(labelName, 1, 0);

		View = g;	// overrides the defined View in base class
		}



	}
}
