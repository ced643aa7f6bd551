/*
 * Shows a route's waypoints in a list page and changes them through an action sheet and through
 * tab commands. Markex must hold a RouteEx. The list is built in InitView when the page first
 * appears; then Show fills it and selects the waypoint whose id came to the constructor. Each
 * change (paste, insert, move, revert, delete) is applied to the RouteEx and then passed to
 * Recalc. Recalc recalculates the route and, once it is no longer busy, saves it and refreshes the
 * list and the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Db;
using LanraVia.Localization;
using BraroTec.Maps;
using LanraVia.Navi;

namespace BraroTec.Db
{
	// Edit route-waypoints
	public class RouteWPsControl : ContentPage, ITabbedPageControl
	{
		private RouteWpsListView lstPoints;
		private int _rwpId;
		public IMarkEx Markex {
			get;
			set;
		}

		private bool Dirty {
			get;
			set;
		}

		private RouteEx _routeEx {
			get { return Markex as RouteEx; }
		}

		public RouteWPsControl (int rwpid)
		{
			Title = AppResources.TextDbRouteWPs;
			Icon = HelperXF.IconFileName ("points");
			_rwpId = rwpid;
		}


		public void InitView ()
		{
			if (Content == null) {
				var topLayout = new StackLayout {
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness (10)
				};


				var btnOptions = new Button { 
					Text = "Edit RWPs",
					HorizontalOptions = LayoutOptions.Start,
				};
				btnOptions.Clicked += btnOptions_Clicked;
				topLayout.Children.Add (btnOptions);

				// The list is created only here, so Show, DoCommand and the button handler depend
				// on InitView having run first.
				lstPoints = new RouteWpsListView (_routeEx);

				topLayout.Children.Add (lstPoints);
				Content = topLayout;
			}	
		}


		async void btnOptions_Clicked (object sender, EventArgs e)
		{
			var rwp = lstPoints.SelectedItem as RouteWaypoint;
			RouteWaypointEx rwpex = null;
			var optionsactions = new List<string> ();
			var title = string.Empty;
			// With a waypoint selected, the sheet offers Info, the moves and paste-before; with
			// none selected, only a plain paste. Revert and recalculate need at least one point.
			if (rwp != null) {
				rwpex = new RouteWaypointEx (rwp, _routeEx);
				optionsactions.Add ("Info");
				title = rwp.Name;
				// The list's Pos is 0-based: Up is offered only from the second position on; Down only
				// above the last position, PointsCount - 1. The move takes the route's own point.
				if (rwp.Pos > 0)
					optionsactions.Add (AppResources.RwpUp);
				if (rwp.Pos < _routeEx.PointsCount - 1)
					optionsactions.Add (AppResources.RwpDown);
				if (CopyPaste.CanPaste (eDatatypes.Route)) {
					optionsactions.Add (AppResources.AppBarPasteBefore);
				}

			} else if (CopyPaste.CanPaste (eDatatypes.Route)) {
				optionsactions.Add (AppResources.AppBarPaste);
				title = _routeEx.Mark.Name;
			}

			if (_routeEx.PointsCount > 0) {
				optionsactions.Add (AppResources.RouteRevert);
				optionsactions.Add (AppResources.RouteRecalc);
			}
			// If nothing is offered (no selection, empty clipboard, no points), no sheet is shown.
			if (optionsactions.Count == 0) return;
			var answer = await DisplayActionSheet (title, AppResources.DialogCancel, null, optionsactions.ToArray ());
			if (answer == "Info") {
				await MarkInfo.EditMark (rwpex);
			} else if (answer == AppResources.AppBarPaste) {
				foreach (var mark in CopyPaste.MarksInClip) {
					// Each clipboard mark is taken as a waypoint, converted to a route waypoint
					// and appended at the end of the route.
					_routeEx.AddRouteWp (((mark as WaypointEx).Mark as Waypoint).ToRwp);
				}
				Recalc ();
			} else if (answer == AppResources.AppBarPasteBefore) {
				// get the insert position (the listview is sorted!)
				var pos = _routeEx.RWPs.FindIndex (x => x.Equals (rwp));
				foreach (var mark in CopyPaste.MarksInClip) {
					// pos++ keeps the clipboard order: with pos 2 and three marks, they land at 2,
					// 3 and 4, ahead of the selected waypoint.
					_routeEx.InsertRouteWp (((mark as WaypointEx).Mark as Waypoint).ToRwp, pos++);
				}
				Recalc ();
			} else if (answer == AppResources.RwpUp) {
				_routeEx.MovePosition (_routeEx.RWPs [rwp.Pos], -1);
				Recalc ();
			} else if (answer == AppResources.RwpDown) {
				_routeEx.MovePosition (_routeEx.RWPs [rwp.Pos], 1);
				Recalc ();
			} else if (answer == AppResources.RouteRevert) {
				_routeEx.RevertPoints ();
				Recalc ();
			} else if (answer == AppResources.RouteRecalc) {
				Recalc ();
			}
		}
		/// <summary>
		/// Builds the view on first appearance and refreshes it on every appearance.
		/// </summary>
		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			InitView ();
			Show ();
		}

		public void Show ()
		{

			lstPoints.Show ();
			// Selects the constructor's waypoint id again after every refresh.
			lstPoints.SelectId (_rwpId);
		}

		public bool Save ()
		{
			// Nothing is written here, because each edit is already saved through Recalc; the
			// method always reports success.
			var content = this.Content;
			return true;
		}

		public void Help ()
		{
		}

		public async Task<bool> DoCommand (eTabbedPageCommand cmd)
		{
			// Both commands act on the selected waypoint; with no selection nothing is done and
			// false is returned.
			var rwp = lstPoints.SelectedItem as RouteWaypoint;
			if (rwp == null) {
				return false;
			}
			if (cmd == eTabbedPageCommand.Showinmap) {
				MapPage.ShowMark (Markex, rwp.Coordinate);
				return true;
			} else if (cmd == eTabbedPageCommand.Delete) {
				var doit = await HelperXF.CurrentPage.DisplayAlert ("", 
									String.Format (AppResources.MessageDeleteRwp, rwp.Name), AppResources.DialogYes, AppResources.DialogCancel);
				if (doit) {
					_routeEx.DeleteRouteWp (rwp);
					Recalc ();
					return true;	// list content and map changed
				}
			}
			return false;
		}


		private void Recalc ()
		{
			Action<NaviStatus> action = (NaviStatus result) => {
				// The list and the map are touched from the callback, so the work is queued on the
				// main thread. A busy status skips saving and refreshing.
				Device.BeginInvokeOnMainThread (() => {
					if (!result.IsBusy) {
						_routeEx.Save (true);
						lstPoints.Show ();
						MapPage.UpdateMark (Markex);
					}
				});
			};
			_routeEx.Calculate (action, true);
		}
	}
}
