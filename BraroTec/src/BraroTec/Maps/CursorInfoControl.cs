/*
 * Shows a strip over the map with the cursor's position text, its distance and course from the GPS
 * fix, and buttons to save the cursor, navigate to it, or build a route from it. Cursor changes
 * arrive through the static MapCursor.OnCursorChanged event, which the constructor subscribes to.
 * GPS fixes arrive only after AttachEvents(true). Both paths end in UpdateLocation. In route mode,
 * CursorRoute replaces the single cursor point: the save and goto buttons act on it, and its
 * ResultAction2 callback writes the route summary into the distance label.
 */
using LanraVia.Geo;
using Xamarin.Forms;
using LanraVia.Localization;
using LanraVia.Db;
using LanraVia.Maps;
using BraroTec.Db;
using System;
using Lang = LanraVia.Localization.AppResources;

namespace BraroTec.Maps
{
	public class CursorInfoControl : ContentView
	{
		Label   txtLocation;
		Label   txtDist;
		MapCursor _cursor;
		Button btnSave;
		Button btnGoto;

		Button btnRoutemode;
		Button btnRouteUndo;

		/// <summary>
		/// Records whether the GPS handler is subscribed, so repeated AttachEvents(true) calls add
		/// it only once.
		/// </summary>
		bool _attached;

		bool _routemode=false;

		internal RouteEx CursorRoute;

		#region Init

		public CursorInfoControl(MapCursor cursor)
		{
			InitUI();
			_cursor = cursor;
			// The event is static, so the publisher keeps this control reachable until Dispose
			// removes the handler.
			MapCursor.OnCursorChanged += Cursor_OnCursorChanged;
		}
		void InitUI()
		{
			var box1 = new Grid		            
			{
				BackgroundColor = Xamarin.Forms.Color.FromHex("#bFDE6EDE"), //transparent, #DE6EDE
				VerticalOptions = LayoutOptions.Start,
				RowDefinitions =  
				{  
				   new RowDefinition { Height = GridLength.Auto },  
				   new RowDefinition { Height = GridLength.Auto },
				},  
				RowSpacing = 0,
				Padding = 4
			};
			var gt = new TapGestureRecognizer();
			// Tapping the text area centres the map on the cursor again.
			gt.Tapped += (s, e) => { MapPage.SetCursorAndCenter( _cursor.Location); };

			box1.GestureRecognizers.Add(gt);
			txtLocation = new Label { Text = " ", Style = Styles.QvmTextNormalStyle };
			txtDist = new Label { Text = " ", Style = Styles.QvmTextNormalStyle };
			box1.Children.Add(txtLocation, 0, 0);
			box1.Children.Add(txtDist, 0, 1);

			var box2 = new Grid		            
			{
				BackgroundColor = Xamarin.Forms.Color.FromHex("#bFDE6EDE"), //transparent, #DE6EDE
				VerticalOptions = LayoutOptions.Start,
				ColumnDefinitions =
				{	 
				   new ColumnDefinition { Width = GridLength.Auto },  
				   new ColumnDefinition { Width = GridLength.Auto },
				},  
				ColumnSpacing = 0,
			};
			btnSave = new Button { Image = HelperXF.IconFileName("save_cursor"), WidthRequest = HelperXF.ButtonSize };
			btnSave.Clicked += btnSave_Clicked;
			btnGoto = new Button { Image = HelperXF.IconFileName("dest"), WidthRequest = HelperXF.ButtonSize };
			btnGoto.Clicked += btnGoto_Clicked;

			box2.Children.Add(btnSave, 0, 0);
			box2.Children.Add(btnGoto, 1, 0);

			var box3 = new Grid		            
			{
				BackgroundColor = Xamarin.Forms.Color.FromHex("#bFDE6EDE"), //transparent, #DE6EDE
				VerticalOptions = LayoutOptions.Start,
				RowDefinitions =
				{	 
				   new RowDefinition { Height = GridLength.Auto },  
				   new RowDefinition { Height = GridLength.Auto },
				},  
				RowSpacing = 0,
			};
			btnRoutemode = new Button { Image = HelperXF.IconFileName("route"), WidthRequest = HelperXF.ButtonSize };
			btnRoutemode.Clicked += btnRoutemode_Clicked;
			btnRouteUndo = new Button { Image = HelperXF.IconFileName("undo"), WidthRequest = HelperXF.ButtonSize ,IsVisible=false};

			btnRouteUndo.Clicked += btnRouteUndo_Clicked;

			box3.Children.Add(btnRoutemode, 0, 0);
			box3.Children.Add(btnRouteUndo, 0, 1);

			 
			// The first column has no width set, so it takes the remaining space for the text box,
			// while the two button boxes size to their content.
			var f = new Grid	            
			{	 
				ColumnDefinitions =
				{	
					new ColumnDefinition() ,
				   new ColumnDefinition { Width = GridLength.Auto },  
				   new ColumnDefinition { Width = GridLength.Auto },
				},  
				ColumnSpacing=0
			};
			f.Children.Add(box1, 0, 0);
			f.Children.Add(box2, 1, 0);
			f.Children.Add(box3, 2, 0);
			Content = f;
		}
		#endregion

		/// <summary>
		/// Attaching twice is a no-op, but detaching always unsubscribes. In C#, removing a handler
		/// that was never added does nothing. Either way the distance label is blanked until the
		/// next update.
		/// </summary>
		internal void AttachEvents(bool attach)
		{
			if(attach && !_attached)
			{
				_attached = true;
				App.GpsListener.MyLocation.OnNewLocation+=MyLocation_OnNewLocation;
			}
			else if (!attach)
			{
				_attached = false;
				App.GpsListener.MyLocation.OnNewLocation-= MyLocation_OnNewLocation;
			}
			this.txtDist.Text = " ";
			if( _cursor!=null)
				this.txtLocation.Text = _cursor.LocationText;
		}

		void btnGoto_Clicked(object sender, EventArgs e)
		{
			if (Routemode)
			{
				SetRoutemode(false);
				BraroTec.Navi.NaviStarter.Goto(CursorRoute, true, false);
			}
			else
			{
				// Outside route mode the cursor becomes a hidden waypoint, wrapped in a one-target
				// route with the active database and stored navigation options.
				var mark = _cursor.ToWaypoint;
				mark.Visible = false;
				var r = new RouteEx(mark, App.AllMyData.ActiveDb, App.Settings.NaviOptions);
				BraroTec.Navi.NaviStarter.Goto(r, true, false);
			}
		}

		async void btnSave_Clicked(object sender, EventArgs e)
		{
			if (Routemode)
				SaveCursorRoute();
			else
			{
				await MarkInfo.EditMark(_cursor.ToWaypoint, App.AllMyData.ActiveDb, idTyp: -1, idCat: -1);
			}
		}

		void MyLocation_OnNewLocation(Coordinate newlocation)
		{
			// The GPS event may be raised off the UI thread, so the label update is marshalled to
			// the main thread.
			Device.BeginInvokeOnMainThread(() =>
			{
				UpdateLocation();
			});
		}

		void Cursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
		{
			txtLocation.Text = _cursor.LocationText;
			UpdateLocation();
		}

		void UpdateLocation()
		{
			// In route mode the label holds the route prompt or summary, so the distance text must
			// not overwrite it.
			if (!Routemode)
			{
				if (App.GpsListener.MyLocation.IsOk && _cursor.Location.IsOk)
					txtDist.Text = Lang.NaviDistance + ": " + Units.ToStringDist(Calculations.CalcDistanceMeter(App.GpsListener.MyLocation.Location, _cursor.Location)) + " " + Units.ToStringCourse(Calculations.CalcCourse(App.GpsListener.MyLocation.Location, _cursor.Location));
				else
					txtDist.Text = " ";
			}
		}

		#region Routemode 
		internal bool Routemode => _routemode;
		async void btnRoutemode_Clicked(object sender, EventArgs e)
		{
			// Leaving route mode with points asks first. Yes saves, and route mode ends only if
			// the edit is not Unchanged. No discards the route.
			if (Routemode && CursorRoute.PointsCount > 0)
			{
				var x = await HelperXF.CurrentPage.DisplayAlert("", Lang.SaveRouteQuestion, Lang.DialogYes, Lang.DialogNo);
				if (x)
					SaveCursorRoute();
				else
					SetRoutemode(false);
			}
			else
				SetRoutemode(!Routemode);
		}
		void btnRouteUndo_Clicked(object sender, EventArgs e)
		{
			CursorRoute.UndoLast();
			MapPage.UpdateMark(this.CursorRoute);
		}

		async private void SaveCursorRoute()
		{
			// If the dialog returns Unchanged, route mode stays on so the user can keep adding
			// points.
			var result = await MarkInfo.EditMark(CursorRoute);
			if (result != eMarkInfoResult.Unchanged)
				SetRoutemode(false);
		}

		internal async void SetRoutemode(bool value)
		{
			_routemode = value;
			txtDist.Text = "";
			// The route icon turns yellow while route mode is active.
			string re = _routemode ? "route_yellow" : "route";
			btnRoutemode.Image = HelperXF.IconFileName(re);
			btnRouteUndo.IsVisible = _routemode;

			if ( Routemode)
			{
				// Each new cursor route gets the active database's category for new routes and the
				// last chosen navigation options as flags.
				var mark = new LanraVia.Db.Route() { Name = "Cursor Route", Visible = true, IdCat = App.AllMyData.ActiveDb.NewItemCategorieId(EnumsConsts.eDatatypes.route), Flags=App.Settings.NaviOptions };
				txtDist.Text = Lang.MessageNewCursorroute;
				CursorRoute = new RouteEx(mark, App.AllMyData.ActiveDb);
				CursorRoute.ResultAction2 = (result) => 
				{ 
					Device.BeginInvokeOnMainThread(() =>
					{
						// With zero points, for example after undoing every point, the prompt is
						// shown again instead of the summary.
						txtDist.Text = CursorRoute.PointsCount == 0 ? Lang.MessageNewCursorroute : result.ResultSummary; 
					});
				};
				// Cancelling the options dialog calls SetRoutemode(false), which takes the else
				// branch and removes the fresh route's mark. Accepted options are saved as the
				// defaults for later routes.
				var ok = await Navi.NaviOptions.Choose(CursorRoute);
				if (ok)
					App.Settings.NaviOptions = CursorRoute.NaviOptions;
				else
					SetRoutemode(false);
			}
			else
			{
				// Only the map mark is removed; the CursorRoute field keeps the old route object.
				MapPage.RemoveMark(CursorRoute);
			}
		}
		#endregion 

		public void Dispose()
		{
			MapCursor.OnCursorChanged -= Cursor_OnCursorChanged;
			App.GpsListener.MyLocation.OnNewLocation-=MyLocation_OnNewLocation;
		}

	}
}
