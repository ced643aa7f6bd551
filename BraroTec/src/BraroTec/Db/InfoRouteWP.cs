/*
 * Edits one waypoint of a route as a tab. The constructor builds a four-row grid with a via-point
 * checkbox, a coordinate entry and an altitude entry. Show copies the waypoint's coordinate,
 * altitude and intermediate-point flag into these controls, and Save parses them back into the
 * waypoint. Markex must hold a RouteWaypointEx whose Mark is a RouteWaypoint before Show or Save
 * runs, because both reach the waypoint through _rwp.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using BraroTec.Helper;

namespace BraroTec.Db
{
	// Info for a route-waypoint
	public class InfoRouteWP : StackLayout, ITabbedPageControl
	{
		private Entry txtDateTime;
		private Entry txtCoordinate;
		private Entry txtAlt;
		private ImageTextCheckbox chkRwpVia;
		public IMarkEx Markex {
			get;
			set;
		}
		private RouteWaypoint _rwp {
			get { return (Markex as RouteWaypointEx).Mark as RouteWaypoint; }
		}
		
		public InfoRouteWP()
		{
			Grid grid = new Grid {
				ColumnDefinitions = {new ColumnDefinition{ Width = GridLength.Auto},	// Labels
									new ColumnDefinition()},

				RowDefinitions = {	new RowDefinition { Height = GridLength.Auto},
									new RowDefinition { Height = GridLength.Auto},
									new RowDefinition { Height = GridLength.Auto},
									new RowDefinition { Height = GridLength.Auto}}
			};
			// Starts at -1 so that the first ++row gives row 0; each later ++row moves down by
			// one.
			int row = -1;
			// Rwp check-box
			chkRwpVia = new ImageTextCheckbox("Via point", "checked_") { HorizontalOptions = LayoutOptions.Start };

			// ++row is evaluated before row+1, so this spans columns 0 to 2 and rows 0 to 1: the
			// checkbox alone fills row 0 across both columns.
			grid.Children.Add(chkRwpVia, 0, 2, ++row, row+1);
			
			// row 1 : Coordinate 
			txtCoordinate = new Entry();
			grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.TextCoordinate }, 0, ++row);
			grid.Children.Add(txtCoordinate, 0, 2, ++row, row+1);

			// row 3 : Altitude
			txtAlt = new Entry ();
			// The entry goes in column 1 and its label in column 0 of the same row, row 3.
			grid.Children.Add(txtAlt, 1, ++row);
			grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = AppResources.ParameterAlt }, 0, row);

			Children.Add(grid);
		}

		public void InitView()
		{
		}


		public void Show ()
		{
			txtCoordinate.Text = Coordinatesystems.ToStringCoo(_rwp.Coordinate);
			txtAlt.Text = Units.ToStringAlt(_rwp.Coordinate.Altitude, false);
			chkRwpVia.Checked = _rwp.Flags.IsFlagSet((int)Waypoint.eFlags.IntermediatePoint);
		}

		public bool Save ()
		{
			// The flags are edited in a local copy and written back only when the via state
			// changed, together with a circle or square symbol.
			int flags = _rwp.Flags;
			bool wasvia = flags.IsFlagSet((int)Waypoint.eFlags.IntermediatePoint);
			bool isvia = chkRwpVia.Checked;
			// change icon, if via-point changed
			if (wasvia != isvia) {
				_rwp.Symbol = isvia ? "g16a_circle" : "g16a_square";
				HelperX.FlagSet(ref flags, (int)Waypoint.eFlags.IntermediatePoint, isvia);
				HelperX.FlagSet(ref flags, (int)Waypoint.eFlags.Bmp, isvia);		// is wrong for -1, but BMP is given from symbol in any case
				_rwp.Flags = flags;
			}

			Coordinate coo = null;
			// Symbol and flags have already been written by this point, so an unparseable
			// coordinate returns false without undoing them, and the altitude is then not read.
			if (Coordinatesystems.TryParse(txtCoordinate.Text, out coo)) {
				_rwp.Lat = coo.Latitude;
				_rwp.Lon = coo.Longitude;
			}
			else return false;
			double alt;

			// An empty altitude is accepted and keeps the old Alt; only non-empty text that fails
			// to parse makes Save return false.
			if (Units.ParseAlt(txtAlt.Text, out alt)) {
				_rwp.Alt = alt;
			} else if (!string.IsNullOrEmpty(txtAlt.Text))
				return false;

			return true;
		}

		public void Help ()
		{
		}

		public async Task<bool> DoCommand (eTabbedPageCommand cmd)
		{
			return false;
		}
	
	}
}
