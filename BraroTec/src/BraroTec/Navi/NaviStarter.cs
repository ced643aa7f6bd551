/*
 * Starts navigation on a route, either from a link URL or directly. Goto checks for a GPS fix and
 * for route points, then prepares the route from the current position. It then either lets the
 * user confirm options through NaviOptions or calculates straight away. On success a shared action
 * saves the route and makes it the map's active route. CancelRunningRecalc sets a static flag that
 * keeps that action from running when a pending calculation finishes.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using BraroTec.Db;
using BraroTec.Maps;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Navi;
using LanraVia.Localization;

namespace BraroTec.Navi
{
	public class NaviStarter
	{
        static bool _cancelled = false;

		public static void GotoUrl(string mode, string url)
		{
			try
			{
				string lat = "";
				string lon = "";
				string name = "Dest";

				// Segments are matched by content. For example,
				// "…?destination.latitude=47.1&destination.longitude=8.5&destination.name=Home"
				// gives the coordinate text "47.1 8.5" and the name Home.
				foreach (var s in url.Split('&'))
				{
					if (s.Contains("?destination.latitude"))
						lat = s.Substring(s.IndexOf('=') + 1);
					if (s.Contains("destination.longitude"))
						lon = s.Substring(s.IndexOf('=') + 1);
					if (s.Contains("destination.name="))
						name = s.Replace("destination.name=", "");
				}

				Coordinate c = null;
				if (Coordinatesystems.TryParse(lat + " " + lon, out c) == true)
				{
					Waypoint wpt = new Waypoint();
					wpt.Name = name;
					wpt.Coordinate = c;

					int navioptions = 0;
					// Only the walk mode gets the walk profile; every link uses the offroad
					// engine.
					if (mode == "ms-walk-to")
						navioptions = (int)(EnumsConsts.eFlags.NAVIENGINE_OFFROAD | EnumsConsts.eFlags.PROFILE_WALK);
					else
						navioptions = (int)(EnumsConsts.eFlags.NAVIENGINE_OFFROAD | EnumsConsts.eFlags.PROFILE_FASTEST);

					Goto(new RouteEx(wpt, App.AllMyData.ActiveDb, navioptions), choose_options: true);
				}
				else
					throw new Exception("Error reading coordinates");
			}
			catch (Exception ex) { HelperXF.ShowExceptionMessage(ex, false, mode + url); }
		}

		/// <summary>
		/// Calculates the route with its options without starting it; resultaction gets each
		/// status (busy, then the result).
		/// </summary>
		public static void Calculate(RouteEx naviroute, Action<NaviStatus> resultaction)
		{
			naviroute.Calculate(resultaction, true);
		}

		public static void CancelRunningRecalc()
		{
			_cancelled = true;
		}

		public static async Task<eMarkInfoResult> Goto(RouteEx naviroute, bool choose_options, bool restart = false)
		{
			if (App.GpsListener.MyLocation.IsOk == false)
			{ HelperXF.ShowToast(AppResources.TextNoGpsPosition); return eMarkInfoResult.Unchanged; }
			if (naviroute.PointsCount == 0)
			{ HelperXF.ShowToast(AppResources.MessNoPointsNav); return eMarkInfoResult.Unchanged; }
			naviroute.PrepareNavi(App.GpsListener.MyLocation.ToWaypointStart, App.AllMyData.GpsOnlineLogs, restart, App.HelperOS.IsConnectedInternet(false));

            _cancelled = false;
			Action ok_action = () =>
			{
                // A cancel after Goto started keeps a later calculation result from replacing the
                // active route.
                if (_cancelled)
                    return;

				naviroute.Save(true);
				// Aktuell angezeigte Route entfernen
				MapPage.RemoveMark(App.NaviHelper.ActiveRoute);
				App.NaviHelper.ActiveRoute = naviroute;
				MapPage.ShowMark(App.NaviHelper.ActiveRoute, false);
				MapPage.SetInfoVisible();
				MapPage.PrepareForNavi();
			};

			if (choose_options == true)
			{
				bool ok = await NaviOptions.Choose(naviroute);
				if (ok == true)
				{
					ok_action();
					return eMarkInfoResult.Saved;
				}
				else
					return eMarkInfoResult.Unchanged;
			}
			else
				naviroute.Calculate(result =>
				{
					if (result.ResultOk)
						ok_action();
					else
						result.LostRoute = true;
					return;
				}, true);
			// Without the options dialog this returns Unchanged at once; the route is activated
			// later from the callback.
			return eMarkInfoResult.Unchanged;
		}
    }
}
