/*
 * Builds a map overlay bar: a search control fills the left column, and a two-button toolbar sits
 * in the right column. The toolbar buttons call that search control's info and goto actions. The
 * same semi-transparent green backs both parts, so they read as one strip.
 */
using System;
using Xamarin.Forms;
using BraroTec.Find;

namespace BraroTec.Maps
{
	public class FindInfoControl : ContentView
	{
		Button btnInfo;
		Button btnGoto;

		public FindInfoControl() : base()
		{
			InitUI();
		}
		private void InitUI()
		{
			Grid grid = new Grid
			{
				BackgroundColor = Color.FromHex("#BF79D479"),
				VerticalOptions = LayoutOptions.Start,
				RowSpacing = 0,
			};
			// The search control runs in map mode against the page that is current at
			// construction. Only its Content goes into the grid; the object itself stays captured
			// by the button handlers below.
			var findcontrol = new BraroTec.Find.FindControl(FindControl.eSearchMode.Map, HelperXF.CurrentPage);
			grid.Children.Add(findcontrol.Content, 0, 0);

			Grid toolbar = new Grid
			{
				BackgroundColor = Color.FromHex("#BF79D479"),
				VerticalOptions = LayoutOptions.Start,
				ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } },
				ColumnSpacing = 0
			};
			btnInfo = new Button { Image = (FileImageSource)HelperXF.IconFileName("info"), WidthRequest = HelperXF.ButtonSize };
			btnInfo.Clicked += async (s, ev) => { await findcontrol.Info(); };
			btnGoto = new Button { Image = (FileImageSource)HelperXF.IconFileName("dest"), WidthRequest = HelperXF.ButtonSize };
			btnGoto.Clicked += async (s, ev) => { await findcontrol.Goto(); };
			toolbar.Children.Add(btnInfo, 0, 0);
			toolbar.Children.Add(btnGoto, 1, 0);

			Grid main = new Grid
			{
				ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
				ColumnSpacing = 0
			};
			main.Children.Add(grid, 0, 0);
			main.Children.Add(toolbar, 1, 0);

			Content = main;
		}
	}
}
