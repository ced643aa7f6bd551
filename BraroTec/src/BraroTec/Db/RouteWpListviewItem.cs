/*
 * Provides the list cell for route waypoints and the converters it binds through. Each cell shows
 * the name across the first two columns, the info text under it in the wide column, and the total
 * distance right-aligned over both rows. The name is hidden for waypoints flagged as flight-point
 * names, and the distance shows only when it is positive.
 */
using System;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;

namespace BraroTec.Db
{
	internal class RwpConverterNameVisible : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter,
		                      System.Globalization.CultureInfo culture)
		{
			// The binding passes the whole item (path "."), so the flags can be read; anything
			// that is not a RouteWaypoint keeps the name visible.
			var rwp = value as RouteWaypoint;
			if (rwp != null && rwp.Flags.IsFlagSet ((int)Waypoint.eFlags.FlightpointName)) {
				return false;
			}
			return true;
		}

		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}

	internal class RwpConverterDist : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter,
		                      System.Globalization.CultureInfo culture)
		{
			var dist = 0d;
			// The value is parsed from its string form, so any numeric type works. Zero, negative
			// or non-numeric values give empty text: a TotalMeters of 0 shows nothing, while 1500
			// is formatted by Units.ToStringDist.
			if (double.TryParse (value.ToString (), out dist) && dist > 0)
				return Units.ToStringDist (dist, false, true);
			return string.Empty;
		}

		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}

	internal class RwpConverterBackground : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter,
		                      System.Globalization.CultureInfo culture)
		{
			// Gives blue for any value.
			return Color.Blue;
		}
		
		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException ();
		}
	}
	// ListviewItem to display RouteWp
	internal class RouteWpListviewItem : ViewCell
	{
		public RouteWpListviewItem ()
		{
			// Grid for list-item
			var g = new Grid {
				Padding = new Thickness (0,3,0,3),
				RowSpacing = 0,
				ColumnSpacing = 5,
				ColumnDefinitions = 
					{ 
						new ColumnDefinition { Width = new GridLength (16, GridUnitType.Absolute) }, // column 0
						new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) }, // column 1
						new ColumnDefinition { Width = GridLength.Auto}
					},
				RowDefinitions =
					{
						new RowDefinition { Height = GridLength.Auto }, // row 0
						new RowDefinition { Height = GridLength.Auto }
					}
			};

			// row 0 for Name
			var labelName = new Label ();
			labelName.Style = Styles.QvmTextMediumStyle;	// better performance than setting each parameter
			labelName.LineBreakMode = LineBreakMode.TailTruncation;
			labelName.SetBinding (Label.TextProperty, "Name");
			labelName.SetBinding (VisualElement.IsVisibleProperty, new Binding { Path = ".", Converter = new RwpConverterNameVisible () });

			// row 1 for Info: "Location"
			var labelInfo = new Label ();
			labelInfo.Style = Styles.QvmTextNormalStyle;
			labelInfo.LineBreakMode = LineBreakMode.WordWrap;
			labelInfo.SetBinding (Label.TextProperty, "Info");

			// distance right-aligneded in above 2 rows
			var labelTotalDist = new Label ();
			labelTotalDist.Style = Styles.QvmTextNormalStyleBold;
			labelTotalDist.HorizontalTextAlignment = Xamarin.Forms.TextAlignment.End;
			labelTotalDist.VerticalOptions = LayoutOptions.End;
			labelTotalDist.SetBinding (Label.TextProperty, new Binding { Path = "TotalMeters", Converter = new RwpConverterDist () });

			g.Children.Add (labelName, 0, 2, 0, 1);		// grid span 2
			g.Children.Add (labelInfo, 1, 1);
			// Spans rows 0 and 1 in the auto-sized third column; VerticalOptions End keeps the
			// text at the bottom of that span.
			g.Children.Add (labelTotalDist, 2, 3, 0, 2);	// grid span 2
			
			View = g;
		}
	}
}
