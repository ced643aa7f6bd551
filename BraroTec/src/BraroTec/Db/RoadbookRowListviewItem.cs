/*
 * Supplies list cells that show roadbook rows as images decoded from a byte array in the bound
 * RbImage property. RbImageValueConverter does the decoding. One cell shows the image alone; the
 * other puts the bound Name in a fixed 30-unit column beside the image.
 */
using System;
using Xamarin.Forms;
using System.IO;

namespace BraroTec.Db
{
	internal class RbImageValueConverter : IValueConverter
	{
		public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			var stream = value as byte[];
			if (stream != null) {
				// The factory creates a new MemoryStream on each call, so the image source can be
				// read more than once from the same bytes.
				return ImageSource.FromStream (
					()=> { return new MemoryStream(stream); }
				);
			}
			// Any value that is not a byte array, null included, gives no image.
			return null;
		}

		public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The bindings are one-way; converting back throws.
			throw new NotImplementedException ();
		}
	}

	// for marks without grid
	internal class RoadbookRowListviewItem : ViewCell
	{
		public RoadbookRowListviewItem ()
		{
			var image = new Image {
				Aspect = Aspect.Fill
			};
			image.SetBinding (Image.SourceProperty, new Binding { Path = "RbImage", Converter = new RbImageValueConverter () });
			View = image;
		}
	}


	internal class RoadbookRowListviewItem_grid : ViewCell
	{
		public RoadbookRowListviewItem_grid ()
		{
			var g = new Grid ();
			g.Padding = new Thickness (0);
			g.RowSpacing = 0;
			g.ColumnSpacing = 0;
			g.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (30, GridUnitType.Absolute) });
			g.ColumnDefinitions.Add (new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star) });
			g.RowDefinitions.Add (new RowDefinition ());

			var labelNum = new Label ();
			labelNum.SetBinding (Label.TextProperty, "Name");
			var image = new Image {
				Aspect = Aspect.Fill
			};
			image.SetBinding (Image.SourceProperty, new Binding { Path = "RbImage", Converter = new RbImageValueConverter () });
			g.Children.Add (labelNum, 0, 0);
			g.Children.Add (image, 1, 0);
			View = g;
		}
	}
}
