/*
 * Turns a bound object into an ImageSource for its icon. A non-empty Symbol from IMarkStyle is
 * tried in turn as a web address, an existing file, Base64 data and finally a resource name. With
 * no symbol, a Route, Track or MapItem gets a fixed record icon. Any exception or unmatched value
 * gives null, and ConvertBack is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using LanraVia.Db;
using LanraVia;


namespace BraroTec.Helper
{
	public class MarkstyleIconValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            try
            {
                if (value != null)
                {
                    MapItem mi = value as MapItem;
					Route route = value as Route;
					Track track = value as Track;

					string icon = (value as IMarkStyle)?.Symbol;
					if (!String.IsNullOrEmpty(icon))
					{
						// Only a symbol that begins with "http", in any letter case, is loaded as
						// a remote image.
						if (icon.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
						{
							Uri uri = new Uri(icon);
							ImageSource img = ImageSource.FromUri(uri);
							return img;
						}

						// The file test comes before the Base64 test, so a path that exists is
						// never read as encoded data.
						if (System.IO.File.Exists(icon))
						{
							ImageSource img = ImageSource.FromFile(HelperXF.IconFileName(icon));
							return img;
						}

                        if (icon.IsBase64())
						{
							ImageSource img = HelperXF.ImageSourceFromBase64(icon);
							return img;
						}

                        // Any symbol not matched above is looked up as a resource name.
                        return HelperXF.ImageSourceFromLanraviaResource(icon);
					}

                    // These fallbacks run only when the value has no usable Symbol.
                    if (route != null)
                        return HelperXF.ImageSourceFromLanraviaResource("xplorer_record_route");

                    if (track != null)
                        return HelperXF.ImageSourceFromLanraviaResource("xplorer_record_track");

                    if (mi != null)
                        return HelperXF.ImageSourceFromLanraviaResource("xplorer_record_map");
				}
			}
			catch (Exception)
			{
			}

			// Also reached for a null value and after any swallowed exception.
			return null;
		}

		public object ConvertBack(object value, Type targetType,object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
