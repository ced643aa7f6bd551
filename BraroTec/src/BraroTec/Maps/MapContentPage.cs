/*
 * Lists the maps, tracks, routes and waypoints loaded in the map, grouped by type under a count
 * heading, and rebuilds the list each time the page appears. A row's switch only hides or shows
 * its mark through MapPage.HideMark. Its button takes the mark off the map, saves it as not
 * visible, updates the database lists and rebuilds this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using LanraVia.Db;
using LanraVia.Localization;
using BraroTec.Db;

namespace BraroTec.Maps
{
	/// <summary>
	/// The maps and marks loaded in the map, by type: a switch shows or hides each on the map, a
	/// button takes it off the map for good (saved as not visible).
	/// </summary>
	public class MapContentPage : ContentPage
	{
		/// <summary>
		/// Sets the order of the sections on the page.
		/// </summary>
		static readonly EnumsConsts.eDatatypes[] _types =
		{
			EnumsConsts.eDatatypes.Map, EnumsConsts.eDatatypes.Track, EnumsConsts.eDatatypes.Route, EnumsConsts.eDatatypes.Waypoint,
		};

		readonly StackLayout _list;

		public MapContentPage()
		{
			Title = AppResources.MapPageTitle;
			_list = new StackLayout() { Padding = 6, Spacing = 4 };
			Content = new ScrollView() { Content = _list };
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			FillList();
		}

		void FillList()
		{
			_list.Children.Clear();
			foreach (var type in _types)
			{
				// Internal marks are left out, and types with nothing loaded get no heading.
				var marks = MapPage.GetLoadedMarks(type, true).Where(m => !m.IsInternal()).ToList();
				if (marks.Count == 0)
				{
					continue;
				}
				_list.Children.Add(new Label() { Text = DbHelper.CountRecords(type, marks.Count), Style = Styles.QvmTextLabelStyle });
				foreach (var markex in marks)
				{
					_list.Children.Add(CreateRow(markex));
				}
			}
			// If nothing is loaded at all, a single line shows a count of zero maps.
			if (_list.Children.Count == 0)
			{
				_list.Children.Add(new Label() { Text = DbHelper.CountRecords(EnumsConsts.eDatatypes.Map, 0), Style = Styles.QvmTextNormalStyle });
			}
		}

		View CreateRow(IMarkEx markex)
		{
			var shown = new Switch() { IsToggled = !markex.Hidden, VerticalOptions = LayoutOptions.Center };
			shown.Toggled += (s, e) =>
			{
				// The switch changes only Hidden and the map; Mark.Visible and the saved record
				// stay as they are.
				markex.Hidden = !e.Value;
				MapPage.HideMark(markex, true);
			};
			var name = new Label()
			{
				Text = markex.Mark.Name,
				Style = Styles.QvmTextNormalStyle,
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand,
			};
			var remove = new Button() { Text = String.Format(AppResources.HideMark, DbHelper.DatatypeToString(markex.Datatype)) };
			remove.Clicked += async (s, e) =>
			{
				// The mark comes off the map before it is saved as not visible. The list is then
				// rebuilt so its row disappears.
				MapPage.RemoveMark(markex, false);
				markex.Mark.Visible = false;
				await markex.Save(false);
				DatabasePage.UpdateListsIfChanges(markex);
				FillList();
			};
			return new StackLayout()
			{
				Orientation = StackOrientation.Horizontal,
				Children = { shown, name, remove },
			};
		}
	}
}
