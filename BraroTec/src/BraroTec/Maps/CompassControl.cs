using BraroTec.GPS;
using Xamarin.Forms;

namespace BraroTec.Maps
{
	/// <summary>
	/// Compass rose over the map: the rose follows the device compass while Active, its pointer
	/// the map heading.
	/// </summary>
	public class CompassControl
	{
		CompassRose _rose;
		ContentView _view;

		/// <summary>
		/// onMap: a small rose that lets taps through to the map below.
		/// </summary>
		public CompassControl(bool onMap)
		{
			_view = new ContentView()
			{
				InputTransparent = onMap,
				HorizontalOptions = onMap ? LayoutOptions.End : LayoutOptions.Center,
				VerticalOptions = onMap ? LayoutOptions.Start : LayoutOptions.Center,
				WidthRequest = onMap ? 80 : -1,
				HeightRequest = onMap ? 80 : -1,
			};
		}

		/// <summary>
		/// The view to place; it stays empty while the compass is off or has no sensor.
		/// </summary>
		public View Rose => _view;

		/// <summary>
		/// Switching on subscribes to the compass readings, switching off releases them.
		/// </summary>
		public bool Active
		{
			get { return _rose != null; }
			set
			{
				if (value && _rose == null)
				{
					_rose = new CompassRose();
					_rose.MapViewDirection = _mapHeading;
					_view.Content = _rose.Control;
				}
				else if (!value && _rose != null)
				{
					_rose.Dispose();
					_rose = null;
					_view.Content = null;
				}
			}
		}

		double _mapHeading;
		/// <summary>
		/// Heading of the map in degrees, shown by the pointer.
		/// </summary>
		public double MapHeading
		{
			get { return _mapHeading; }
			set
			{
				_mapHeading = value;
				if (_rose != null)
				{
					_rose.MapViewDirection = value;
				}
			}
		}
	}
}
