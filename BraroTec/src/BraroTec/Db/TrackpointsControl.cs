/*
 * Lists the points of a track in a tab page, selects and scrolls to the point at a given position,
 * and lets the user show the selected point on the map or delete it. Markex must hold a TrackEx
 * before Show runs. Stored tracks (Id above 0) are read from the view model, starting a few points
 * before the target; other tracks come from the track in memory, renumbered. A delete updates the
 * database, the summary, the list and the map in one pass, then selects the preceding point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using System.Threading.Tasks;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Db;
using LanraVia.Localization;
using System.Collections.ObjectModel;
using LanraVia.Geo;
using BraroTec.Maps;

namespace BraroTec.Db
{
	// Edit trackpoints
	public class TrackPointsControl : ContentPage, ITabbedPageControl
	{
		private ListView lstPoints;
		private int _pos;
		private string _orderBy;
		private TrackEx _trackEx;
		private ObservableCollection<IMarkPoint> _oc;

		public IMarkEx Markex {
			get;
			set;
		}

		private bool Dirty {
			get;
			set;
		}

		public TrackPointsControl (int pos)
		{
			Title = AppResources.TextDbTrackpoints;
			Icon = HelperXF.IconFileName ("points");
			_pos = pos;
		}


		public void InitView ()
		{
			if (Content == null) {
				var topLayout = new StackLayout {
					Orientation = StackOrientation.Vertical,
					Padding = new Thickness (10)
				};

				lstPoints = new ListView {RowHeight=30};
				lstPoints.ItemSelected += lstPoints_ItemSelected;
				lstPoints.ItemTemplate = new DataTemplate (typeof(TrackpointListviewItem));
				topLayout.Children.Add (lstPoints);
				Content = topLayout;

				// Show runs here only when the content is first built.
				Show ();
			}
		}


		void lstPoints_ItemSelected (object sender, SelectedItemChangedEventArgs e)
		{
		}



		public void Show ()
		{
			_trackEx = Markex as TrackEx;
			if (_trackEx.Mark.Id > 0) {
				// The filter starts five positions back, so the target is not the first row: a
				// _pos of 20 gives "pos > 15".
				var list = Markex.Viewmodel.GetTrackPoints (_trackEx.Mark, _orderBy, "pos > " + (_pos - 5).ToString ());
				_oc = new ObservableCollection<IMarkPoint> (list);
			} 
			else {
				var list = _trackEx.Track.GetRenumberedList (_trackEx.Mark.Id);
				_oc = new ObservableCollection<IMarkPoint> (list);
			}
			lstPoints.ItemsSource = _oc;
			SelectPoint ();
		}

		private void SelectPoint ()
		{
			// Finds the point whose Pos equals _pos; if none matches, the selection is cleared and
			// no scrolling happens.
			var point = _oc.FirstOrDefault (x => x.Pos == _pos);
			lstPoints.SelectedItem = point;
			
			if (lstPoints.SelectedItem != null) {
				lstPoints.ScrollTo (point, ScrollToPosition.Start, false);
			}
		}

		public bool Save ()
		{
			var content = this.Content;
			return true;
		}

		public void Help ()
		{
		}

		public async Task<bool> DoCommand (eTabbedPageCommand cmd)
		{
			var trp = lstPoints.SelectedItem as Trackpoint;
			if (trp == null) {
				return false;
			}
			if (cmd == eTabbedPageCommand.Showinmap) {
				MapPage.ShowMark (Markex, trp.Coordinate);
				return true;
			} else if (cmd == eTabbedPageCommand.Delete) {
				var doit = await HelperXF.CurrentPage.DisplayAlert ("", 
									String.Format (AppResources.MessageDeleteItems, "Trackpoint " + trp.Pos.ToString ()), AppResources.DialogYes, AppResources.DialogCancel);
				if (doit) {
					// Moving _pos one back makes SelectPoint pick the preceding point, so deleting
					// point 12 selects point 11.
					_pos = trp.Pos - 1;
					_trackEx.Viewmodel.DeleteTrackpoint (trp.Id);
					_trackEx.Viewmodel.NeedRecalcSummary(_trackEx.Mark);
					// The point is removed from the shown collection directly instead of reloading
					// the list from the view model.
					_oc.Remove (trp);
					SelectPoint();
					MapPage.UpdateMark (_trackEx);
					return true;
				}
			}
			return false;
		}

		public void Show_grouped ()
		{
			// Switches the list to groups headed by each group's Summary, using the track itself
			// as the source of the groups.
			lstPoints.IsGroupingEnabled = true;
			lstPoints.GroupDisplayBinding = new Binding ("Summary");
			lstPoints.GroupShortNameBinding = new Binding ("FirstPos");	// used for shorting

			lstPoints.ItemsSource = (Markex as TrackEx).Track;
		}



	}
}
