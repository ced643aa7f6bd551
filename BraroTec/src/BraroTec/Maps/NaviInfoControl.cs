using Xamarin.Forms;
using LanraVia.Db;
using LanraVia.Maps;
using Brinorel.MapEngine;

namespace BraroTec.Maps
{
	/// <summary>
	/// The navigation panel of the map page: hosts the NaviInfoDashboard (instruction, symbol,
	/// distance to go, arrival) in its own layout.
	/// </summary>
	public class NaviInfoControl : ContentView
	{
		readonly NaviInfoDashboard _dashboard = new NaviInfoDashboard();
		readonly RelativeLayout _layout = new RelativeLayout();
		bool _attached;

		public NaviInfoControl()
		{
			HeightRequest = 180;
			Content = _layout;
		}

		/// <summary>
		/// Attaching shows the dashboard and follows the active route with each GPS fix;
		/// detaching removes both. Repeated calls with the same value do nothing.
		/// </summary>
		internal void AttachEvents(bool attach)
		{
			if (attach != _attached)
			{
				_attached = attach;
				_dashboard.AddToView(_layout, attach);
			}
		}

		/// <summary>
		/// The active route was replaced or recalculated: the dashboard binds to it anew.
		/// </summary>
		internal void NotifyNaviRouteChanges()
		{
			if (_attached)
			{
				_dashboard.AddToView(_layout, false);
				_dashboard.AddToView(_layout, true);
			}
		}

		internal void UpdateNaviSettings()
		{
			_dashboard.UpdateNaviSettings();
		}
	}

	internal static class NaviMapControlExtensions
	{
		/// <summary>
		/// Cuts the passed part off the drawn active route: its layer keeps the points still to go
		/// (pointsToGo, which it reads from the route's navi status) and starts at my position.
		/// </summary>
		internal static void RemoveActiveRoutePoints(this IMapControlQvm3 map, RouteEx route, int pointsToGo)
		{
			var layer = (map as ITheNewMapControl)?.LayerManager.ActiveRoute;
			if (layer == null || !App.GpsListener.MyLocation.IsOk || !route.Equals(layer.MarkEx))
			{
				return;
			}
			layer.Remove(App.GpsListener.MyLocation.Location);
		}
	}
}
