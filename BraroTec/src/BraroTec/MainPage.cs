/*
 * Builds the start screen: six navigation buttons, three small status labels and an optional
 * background image. All of these are created once in the constructor and then placed into one of
 * two prepared grids. The page has no content until its first size allocation, when
 * OnSizeAllocated picks portrait or landscape and SetPortrait or SetLandscape fills the matching
 * grid and makes it the page content. Each time the page appears, the status labels are refreshed
 * from App.Settings, so changes made on other pages show up on return. The toolbar menu opens
 * settings or an info message built from an embedded readme.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BraroTec.Db;
using BraroTec.Find;
using BraroTec.GPS;
using BraroTec.Live;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Localization;
using Task = System.Threading.Tasks.Task;
using TaskEx = System.Threading.Tasks.Task;
using Xamarin.Forms;
using System.Reflection;

namespace BraroTec
{
	public class MainPage : ContentPage
	{
		Label                       txtStatusGps;
		Label                       lblDatabaseState;
		Label                       lblLiveState;
		Image                       imgBack;
		Grid                        grdLandscape, grdPortrait;	
		Button                      btnMap, btnFind, btnDb, btnLive, btnHelp, btnGps;
		/// <summary>
		/// Null until the first size allocation, so the first call always builds a layout; after
		/// that it holds the orientation currently shown.
		/// </summary>
		bool?                       _orientationPortrait = null;
		/// <summary>
		/// Cleared by each navigation button before it leaves the page; the help button leaves it
		/// as it is.
		/// </summary>
		bool                        _justStarted = true;

		#region Init
		public MainPage()
		{
			Title = "Start";
			BackgroundColor = Color.FromHex(PlatformDependant.BackcolorHex);

			// Shift in device units applied to each status label, moving it right and up off the
			// bottom-left corner of the cell it overlays.
			int offset = 2;

			// One shared style instance for all six buttons; its translucent background lets the
			// image behind the grid show through.
			Style styleButton = Styles.QvmButtonMainPage2;

			// Two columns by four equal rows; the buttons fill rows 1 to 3, so row 0 stays free
			// and only the background image shows there.
			grdPortrait = new Grid
				{
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					ColumnSpacing = 10,
					RowSpacing = 10,
					Padding = 12,
					RowDefinitions = 
					{
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
					},
					ColumnDefinitions = 
					{
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
					}
				};

			// Three columns by three rows, with the top row at 0.7 of a share so the two button
			// rows get most of the height.
			grdLandscape = new Grid
				{
					VerticalOptions = LayoutOptions.FillAndExpand,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					ColumnSpacing = 10,
					RowSpacing = 10,
					Padding = 12,
					RowDefinitions = 
					{
						new RowDefinition { Height = new GridLength(0.7, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
						new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
					},
					ColumnDefinitions = 
					{
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
					}
				};			
				
			imgBack = new Image
				{
					VerticalOptions = LayoutOptions.Start,
					Aspect = Aspect.AspectFit
				};

			btnMap = new Button
				{
					Text = AppResources.MapPageTitle, 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("maps")
				};
				btnMap.Clicked += (s, e) => { 
					_justStarted = false;
					MapPage.ShowMapWindow(); 
				};

			btnGps = new Button
				{
					Text = "GPS", 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("gps")
				};
				btnGps.Clicked += async (s, e) => { 
					_justStarted = false;
					await Navigation.PushAsync(GpsPage.Create(), App.Animate); 
				};

			btnFind = new Button
				{
					Text = AppResources.TextFind, 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("find")
				};
				btnFind.Clicked += async (s, e) => { 
					_justStarted = false;
					await Navigation.PushAsync(FindPage.Instance(), App.Animate);
				};

			btnDb = new Button
				{
					Text = AppResources.DatabaseText, 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("db")
				};
				btnDb.Clicked += async (s, e) => { 
					_justStarted = false;
					await Navigation.PushAsync(DatabasePage.Instance(), App.Animate); 
				};

			btnLive = new Button
				{
					Text = AppResources.LivePageTitle, 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("live")
				};
				btnLive.Clicked += async (s, e) => {
					_justStarted = false;
					await Navigation.PushAsync(LivePage.Instance(), App.Animate);
				};

			btnHelp = new Button
				{
					Text = AppResources.HelpPageTitle, 
					Style = styleButton,
					Image = (FileImageSource)HelperXF.IconFileName("help")
				};
				btnHelp.Clicked += async (s, e) => { 
					await HelperXF.Help(AppResources.HelpPageTitle, AppResources.TextWikiBrowser, "start");
				};

			// Shows the GPS state and the track log state as two words joined by a dash;
			// UpdateStatus replaces the initial text before the page first appears.
			txtStatusGps = new Label
			{
				Text = "Off - Off",
				TextColor = Color.Accent,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
				TranslationX = offset,
				TranslationY = -offset,
				FontSize = 12
			};	
			
			lblDatabaseState = new Label
				{
					Text = "My Data",
					TextColor = Color.Accent,
					HorizontalOptions = LayoutOptions.Start,
					VerticalOptions = LayoutOptions.End,
					TranslationX = offset,
					TranslationY = -offset,
					FontSize = 12
				};
			
			lblLiveState = new Label
			{
				Text = "Off 1 min",
				TextColor = Color.Accent,
				HorizontalOptions = LayoutOptions.Start,
				VerticalOptions = LayoutOptions.End,
				TranslationX = offset,
				TranslationY = -offset,
				FontSize = 12
			};

			ToolbarItem menu = new ToolbarItem
			{
					Text = "Menu",
					Icon = (FileImageSource)HelperXF.IconFileName("more"),
					Order = ToolbarItemOrder.Primary
			};
			menu.Clicked += mnuMainOptions_Clicked;
			ToolbarItems.Add(menu);
		}


		/// <summary>
		/// Runs on each return to this page, so settings changed on a pushed page are reflected
		/// here.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();
			UpdateStatus();
		}

		/// <summary>
		/// Example: with ShareMyLocation on and ShareIntervallSeconds at 300, the live label reads
		/// the on text followed by " 5 min". GPS counts as on only when both GpsActive and
		/// AllowLocation are set. The database label shows the active database file name without
		/// folder or extension.
		/// </summary>
		void UpdateStatus()
		{
			lblDatabaseState.Text = Path.GetFileNameWithoutExtension(App.Settings.ActiveDatabaseName);
			lblLiveState.Text = (App.Settings.ShareMyLocation ? AppResources.TextOn : AppResources.TextOff) + String.Format(" {0} min",App.Settings.ShareIntervallSeconds/60);
			txtStatusGps.Text = (App.Settings.GpsActive && App.Settings.AllowLocation ? AppResources.TextOn : AppResources.TextOff) + " - " + (App.Settings.TracklogActive ? AppResources.TextOn : AppResources.TextOff);
		}


		async void mnuMainOptions_Clicked(object sender, System.EventArgs e)
		{
			// The action sheet returns the text of the chosen button, so the result is compared
			// against the same strings passed in; cancel or dismissal matches neither branch and
			// nothing happens.
			string action = await DisplayActionSheet("Main Menu", AppResources.DialogCancel, null, AppResources.MainSettingsPageTitle, "Info");
			if (action == AppResources.MainSettingsPageTitle)
			{
				await Navigation.PushAsync(new MainSettingsPage());
			}
			else if (action == "Info")
			{
				// The readme is an embedded resource in this assembly, so its name needs the
				// "BraroTec." namespace prefix.
				var info = typeof(MainPage).GetTypeInfo().Assembly;
				var infotext = HelperX.ReadTextFromResource("BraroTec." + PlatformDependant.Readme, info);
				infotext = App.HelperOS.AssemblyVersions + "\n\n" + infotext + "\n\n" + App.HelperOS.StorageInfo;
				// The combined text is used as a format string, so a {0} anywhere in it is
				// replaced by the application title.
				HelperXF.Message(String.Format(infotext,PlatformDependant.ApplicationTitle),"Info");
			}
		}
		#endregion


		#region Landscape/Portrait
		/// <summary>
		/// Height greater than width counts as portrait, so a square size counts as landscape. The
		/// layout is rebuilt only when the orientation differs from the one shown, not on every
		/// resize.
		/// </summary>
		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);

			var portrait = height > width;

			if (!_orientationPortrait.HasValue || _orientationPortrait.Value != portrait)
			{
				_orientationPortrait = portrait;

				if (_orientationPortrait.Value)
					SetPortrait();
				else
					SetLandscape();
			}
		}

		void SetPortrait()
		{
			// Both grids are emptied so that each shared control belongs only to the grid about to
			// be shown.
			grdLandscape.Children.Clear();
			grdPortrait.Children.Clear();

			// Android gets no background image; on other platforms the image spans both columns
			// and all four rows and is added first so the buttons draw over it.
			if (Device.OS != TargetPlatform.Android)
			{
				imgBack.Source = (FileImageSource)HelperXF.IconFileName(string.Format("images/{0}_main_portrait.jpg", PlatformDependant.FileSuffix));
				grdPortrait.Children.Add(imgBack, 0, 2, 0, 4);
			}

			// Positions are column, then row. Each status label added below goes into the same
			// cell as the button it describes (GPS, database, live), and because it is added later
			// it is drawn above that button.
			grdPortrait.Children.Add(btnMap, 0, 1);
			grdPortrait.Children.Add(btnGps, 1, 1);
			grdPortrait.Children.Add(btnFind, 0, 2);
			grdPortrait.Children.Add(btnDb, 1, 2);
			grdPortrait.Children.Add(btnLive, 0, 3);
			grdPortrait.Children.Add(btnHelp, 1, 3);
			// Overlay
			grdPortrait.Children.Add(txtStatusGps, 1, 1);
			grdPortrait.Children.Add(lblDatabaseState, 1, 2);
			grdPortrait.Children.Add(lblLiveState, 0, 3);

			Content = grdPortrait;
		}

		void SetLandscape()
		{
			grdLandscape.Children.Clear();
			grdPortrait.Children.Clear();

			// As in portrait, the image spans the whole three by three grid and is skipped on
			// Android.
			if (Device.OS != TargetPlatform.Android)
			{
				imgBack.Source = (FileImageSource)HelperXF.IconFileName(string.Format("images/{0}_main_land.jpg", PlatformDependant.FileSuffix));
				grdLandscape.Children.Add(imgBack, 0, 3, 0, 3);
			}

			// Buttons take columns 0 to 2 in rows 1 and 2; the labels below again share the cells
			// of the GPS, database and live buttons.
			grdLandscape.Children.Add(btnMap, 0, 1);
			grdLandscape.Children.Add(btnGps, 0, 2);
			grdLandscape.Children.Add(btnFind, 1, 1);
			grdLandscape.Children.Add(btnDb, 1, 2);
			grdLandscape.Children.Add(btnLive, 2, 1);
			grdLandscape.Children.Add(btnHelp, 2, 2);
			// Overlay
			grdLandscape.Children.Add(txtStatusGps, 0, 2);
			grdLandscape.Children.Add(lblDatabaseState, 1, 2);
			grdLandscape.Children.Add(lblLiveState, 2, 1);

			Content = grdLandscape;
		}
		#endregion
	}
}
