/*
 * Shows the turn-by-turn directions of a route as a list under a summary label, as one tab of a
 * tabbed page. InitView and Show both rebuild the list from the route's navigation result. Tapping
 * an entry moves the map cursor to that point.
 */
using LanraVia.Db;
using BraroTec.Db;
using BraroTec.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Db
{
	public class RouteInstructionsControl : ContentPage, ITabbedPageControl
	{
		ListviewMarkEx _rwpList;

		Label lblSummary;

		public string IconName { get; set; } = "points";

		public RouteInstructionsControl(LanraVia.Db.IMarkEx markex)
		{
			Title = "Instructions";
			Markex = markex;

			Action<IMarkEx> onclickselect = async (IMarkEx selecteditem) =>
			{

			};

			lblSummary = new Xamarin.Forms.Label { Style = Styles.QvmTextLabelStyleAccent, Text = "-" };
			_rwpList = new ListviewMarkEx(typeof(RouteInstructionsListviewItem), false, onclickselect);
			_rwpList.SortMode = LanraVia.Db.Sorting.Mode.None;
			// Tapped items that are not IMarkEx are ignored. For the rest, the mark is read as a
			// point, and the map cursor is set and centered on its coordinate.
			_rwpList.ItemTapped += (s, e) =>
			{
				var rwpx = e.Item as IMarkEx;
				if (rwpx != null)
				{
					var c = rwpx.Mark as IMarkPoint;
					Maps.MapPage.SetCursorAndCenter(c.Coordinate, false);
				}
			};

			Content = StandardLayouts.StackLayoutColumn(
				lblSummary,
				_rwpList
				);
		}

		/// <summary>
		/// Sets the label text on the UI thread, so background work can call this. The status and
		/// percent arguments are ignored, and the method always returns true.
		/// </summary>
		public bool ReportProgress(string message, LanraVia.eReportStatus status = LanraVia.eReportStatus.Normal, int percent = 0)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				lblSummary.Text = message;
			});
			return true;
		}

		void FillData()
		{
			// With no Markex, nothing is filled and the label keeps its current text.
			if (Markex == null)
				return;
			// Markex is read through _routeEx as a RouteEx, so the second line of the summary is
			// the route profile.
			lblSummary.Text = Markex.Mark.Summary + "\n" + _routeEx.Profile.ToString();

			// Each direction of the navigation result is wrapped in a RouteWaypointEx tied to the
			// route. SortMode None keeps the list in the order of ResultDirectons.
			List<IMarkEx> l = _routeEx.Navi.ResultDirectons.Select(p => new RouteWaypointEx(p, _routeEx)).ToList<IMarkEx>();
			_rwpList.Data = l;
		}

		/// <summary>
		/// Markex as a RouteEx, or null when it holds another kind of mark.
		/// </summary>
		RouteEx _routeEx
		{
			get
			{
				return Markex as RouteEx;
			}
		}

		public IMarkEx Markex { get; set; }

		public event OnDirtyDelegate OnDirty;

		public void InitView()
		{

			FillData();
		}

		public void Show()
		{
			FillData();
		}

		public void Help()
		{

		}

		public bool Save()
		{
			return true;
		}

		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			return false;
		}
	}
}
