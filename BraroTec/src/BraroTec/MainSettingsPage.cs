/*
 * Builds the settings screen as one scrolling vertical stack. The constructor fixes the column
 * widths, then calls each section method, and each one appends a header bar and its controls to
 * the shared stack. Each control starts from the current value in App.Settings and writes back
 * into it from its change handler at once, so there is no separate save step. Some handlers also
 * re-run a dependent module: the coordinate system, the units or the map marks. The storage
 * section is appended only on Android.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using BraroTec.Helper;
using LanraVia.Localization;
using LanraVia.Geo;
using LanraVia;
using LanraVia.Live.Azure;

namespace BraroTec
{
	/// <summary>
	/// This the app settings menu
	/// </summary>
	public class MainSettingsPage : ContentPage
	{
		/// <summary>
		/// Shared container that every section appends to; it must exist before the first section
		/// method runs.
		/// </summary>
		private StackLayout stack;

		/// <summary>
		/// With the constructor's values, pickers get 150 as their first width and w1 + w2 = 200 as
		/// their second.
		/// </summary>
		private int w1; // Width of labels column
		private int w2; // .. plus options in picker column

		public MainSettingsPage()
		{
			// Set before the section calls, which read them while creating their pickers.
			w1 = 150;
			w2 = 50;

			Title = AppResources.MainSettingsPageTitle;

			// 1. Create stack layout
			stack = new StackLayout
			{ 
				Orientation = StackOrientation.Vertical, 
				Padding = 4
			};

			// 2. Add options
			UnitsSection();
			// The call order here is the on-screen order of the sections.
			GpsSection();
			NaviSection();
			MapSection();
			KeySection();
			NewWpsSection();

			if (Device.OS == TargetPlatform.Android)
				AndroidSdcardSection();

			// 3. Show it
			Content = new ScrollView
 				{
					Content = stack
				};
		}


		private void UnitsSection()
		{
			// 1.1 Units
			OptionPicker<Units.eCoordinatesystem> sel_cs = new OptionPicker<Units.eCoordinatesystem>(AppResources.SelectCoordinateSystems, w1, w1 + w2)
			{
				Values = new List<Units.eCoordinatesystem> {
					Units.eCoordinatesystem.CSWGS84dg,
					Units.eCoordinatesystem.CSWGS84dgm,
					Units.eCoordinatesystem.CSWGS84dms,
					Units.eCoordinatesystem.CSWGS84utm },
				SelectedItem = App.Settings.Coordinatesystem
			};
			// The new system is stored first, and Coordinatesystems.Init is then re-run with the
			// stored value.
			sel_cs.OnNewValue += (newvalue) =>
			{
				App.Settings.Coordinatesystem = newvalue;
				Coordinatesystems.Init(App.Settings.Coordinatesystem);
			};

			// 1.2 Units
			OptionPicker<Units.eUnits> sel_units = new OptionPicker<Units.eUnits>(AppResources.SettingUnits, w1, w1 + w2)
			{
				Values = new List<Units.eUnits> {
					Units.eUnits.meter_kilometer,
					Units.eUnits.yard_mile,
					Units.eUnits.feet_mile
				},
				SelectedItem = App.Settings.Units
			};
			// Same pattern: store the unit choice, then re-run Units.Init with it.
			sel_units.OnNewValue += (newvalue) =>
			{
				App.Settings.Units = newvalue;
				Units.Init(App.Settings.Units);
			};

			// 3. Show
			stack.Children.Add(Styles.HeaderBar(AppResources.SettingUnits));
			stack.Children.Add(sel_cs);
			stack.Children.Add(sel_units);
		}

		private void GpsSection()
		{
			// 1.1 keep on
			ImageTextCheckbox keepon = new ImageTextCheckbox(AppResources.SettingsScreenOn, "checked_")
				{
					Checked = App.Settings.NoPowerSave
				};
			keepon.OnCheckedChanged += (b) =>
			{
				App.Settings.NoPowerSave = b;
			};

			// 1.2 auto center
			ImageTextCheckbox autocenter = new ImageTextCheckbox(AppResources.SettingsAutoCenter, "checked_")
				{
					Checked = App.Settings.AutoCenterLocation
				};
			autocenter.OnCheckedChanged += (b) =>
			{
				App.Settings.AutoCenterLocation = b;
			};

			// 1.3 track log resolution
			OptionPicker<int> resolution = new OptionPicker<int>(AppResources.TracklogResolution, w1, w1 + w2)
				{ 
					ValueLabels = new List<string> {
						AppResources.TracklogResolutionLow, 
						AppResources.TracklogResolutionMed,
						AppResources.TracklogResolutionFull
					},
					Values = new List<int>() { 75, 50, 0 },
					SelectedItem = App.Settings.TracklogResolution
				};
			// Values pair with labels by position: low stores 75, medium 50 and full 0.
			resolution.OnNewValue += (newvalue) =>
			{
				App.Settings.TracklogResolution = newvalue;
			};

			// 1.4 Show
			stack.Children.Add(Styles.HeaderBar("GPS"));
			stack.Children.Add(keepon);
			stack.Children.Add(autocenter);
			stack.Children.Add(resolution);
		}

		void NaviSection()
		{
			// 1.1 auto recalc
			ImageTextCheckbox recalc = new ImageTextCheckbox(AppResources.SettingsNaviAutoRecalc, "checked_")
			{
				Checked = App.Settings.NaviAutoRecalc
			};
			recalc.OnCheckedChanged += (b) =>
			{
				App.Settings.NaviAutoRecalc = b;
			};

			// 1.2 use voice
			ImageTextCheckbox voice = new ImageTextCheckbox(AppResources.SettingsNaviVoice, "checked_")
			{
				Checked = App.Settings.NaviVoice
			};
			voice.OnCheckedChanged += (b) =>
			{
				App.Settings.NaviVoice = b;
			};

			// The checkbox shows the inverse of NaviShowFullInstructions, where checked means
			// shortened. The initial value and the handler both negate.
			ImageTextCheckbox short_instructions = new ImageTextCheckbox(AppResources.SettingsNaviShortenedInstructions, "checked_")
			{
				Checked = !App.Settings.NaviShowFullInstructions
				};
			short_instructions.OnCheckedChanged += (b) =>
			{
				App.Settings.NaviShowFullInstructions = !b;
			};


			// 1.3 Fontsize
			OptionPicker<float> fontsize = new OptionPicker<float>(AppResources.NaviFontSizeFactor, w1, w1 + w2)
			{
				ValueLabels = new List<string> { "XS", "S", "M", "L", "XL" },
				Values = new List<float> { 0.75F, 1F, 1.4F, 1.8F, 2.2F },
				SelectedItem = App.Settings.NaviInfoSizeFactor
			};
			// Labels XS to XL pair by position with factors 0.75 to 2.2; for example, picking M
			// stores 1.4.
			fontsize.OnNewValue += (newvalue) =>
			{
				App.Settings.NaviInfoSizeFactor = newvalue;
			};

			// 1.4 Symbol for own location
			OptionPicker<string> sel_symbol = new OptionPicker<string>(AppResources.NaviSymbol, w1, w1 + w2)
			{
				ValueLabels = new List<string> 
					{ 
						"QV default", 
						AppResources.ColorBlack +"-"+ AppResources.ColorWhite,
						AppResources.ColorRed +"-"+ AppResources.ColorWhite,
						AppResources.NaviSymbolTip +" "+ AppResources.ColorRed +"-"+ AppResources.ColorWhite,
						AppResources.NaviSymbolTip +" Orange"
					},
					Values = new List<string> { "arrow_orange", "arrow_black_white", "arrow_red_white", "arrow_tip_red_white", "arrow_tip_orange" },
					SelectedItem = App.Settings.NaviMyLocationSymbol
				};

			// Stores the symbol key, not the label; the first entry stores arrow_orange.
			sel_symbol.OnNewValue += (newvalue) =>
				{
					App.Settings.NaviMyLocationSymbol = newvalue;
				};

			// 1.5 Show
			stack.Children.Add(Styles.HeaderBar("Navigation"));
			// Rows are added in a different order from creation, with shortened instructions
			// first.
			stack.Children.Add(short_instructions);
			stack.Children.Add(recalc);
			stack.Children.Add(voice);
			stack.Children.Add(fontsize);
			stack.Children.Add(sel_symbol);
		}

		void MapSection()
		{
			// 1.1 heading
			ImageTextCheckbox heading = new ImageTextCheckbox(AppResources.MapSettingHeadingUp, "checked_")
				{
					Checked = App.Settings.MapSettingHeadingUp
				};
			heading.OnCheckedChanged += (b) =>
			{
				App.Settings.MapSettingHeadingUp = b;
			};


			// 1.2 Cursor
			ImageTextCheckbox cursor = new ImageTextCheckbox(AppResources.MapSettingsCursorAddress, "checked_")
				{
					Checked = App.Settings.MapSettingsCursorAddress
				};
			cursor.OnCheckedChanged += (b) =>
			{
				App.Settings.MapSettingsCursorAddress = b;
			};

			// 1.3 Center Coord
			ImageTextCheckbox coordcenter = new ImageTextCheckbox(AppResources.MapSettingsDisplayCenterCoords, "checked_")
				{
					Checked = App.Settings.MapSettingsDisplayCenterCoords
				};
			coordcenter.OnCheckedChanged += (b) =>
			{
				App.Settings.MapSettingsDisplayCenterCoords = b;
			};


			// 1.4 Status
			ImageTextCheckbox status = new ImageTextCheckbox(AppResources.StatusBarVisible, "checked_")
				{
					Checked = App.Settings.StatusBarVisible
				};
			status.OnCheckedChanged += (b) =>
			{
				App.Settings.StatusBarVisible = b;
			};

			// 1.5 Tile download need wifi
			ImageTextCheckbox post = new ImageTextCheckbox(AppResources.ParamTileWifi, "checked_")
				{
					Checked = App.Settings.TileDownloadNeedWifi
				};
			post.OnCheckedChanged += (b) =>
			{
				App.Settings.TileDownloadNeedWifi = b;
			};

			// 1.6 Map debug info
			ImageTextCheckbox debuginfo = new ImageTextCheckbox("Show debug infos", "checked_")
			{
				Checked = App.Settings.MapSettingDebugInfo
			};
			debuginfo.OnCheckedChanged += (b) =>
			{
				App.Settings.MapSettingDebugInfo = b;
			};

			// 1.x Show
			stack.Children.Add(Styles.HeaderBar(AppResources.MapPageTitle));
			stack.Children.Add(heading);
			stack.Children.Add(cursor);
			stack.Children.Add(coordcenter);
			stack.Children.Add(status);
			stack.Children.Add(post);
			stack.Children.Add(debuginfo);

			// 2.0 
			stack.Children.Add(Styles.HeaderBar(AppResources.MapScale));

			// Factors run from 0.5 for XS to 2 for XL; M stores 1.
			OptionPicker<float> markscalefactor = new OptionPicker<float>(AppResources.MarkScaleHint, w1, w1 + w2)
			{
				ValueLabels = new List<string> { "XS", "S", "M", "L", "XL" },
				Values = new List<float> { 0.5F, 0.75F, 1F, 1.5F, 2F },
				SelectedItem = App.Settings.MarkScaleFactorF
			};
			markscalefactor.OnNewValue += (newvalue) =>
			{
				App.Settings.MarkScaleFactorF = newvalue;
				// The map page reloads everything so marks already drawn take the new scale.
				Maps.MapPage.ReLoadAll();
			};
			stack.Children.Add(markscalefactor);
		}

		/// <summary>
		/// Two buttons, each editing a stored key or credential through an input dialog.
		/// </summary>
		void KeySection()
		{
			// 1.0 
			stack.Children.Add(Styles.HeaderBar(AppResources.TextKeys));
			Button btn_key = new Button();
				btn_key.Text = AppResources.QvKeyMapexport;
				btn_key.HorizontalOptions = LayoutOptions.Start;
				btn_key.Clicked += async (s, e) =>
				{
					// A random key is generated when none is stored, so the dialog always offers a
					// value to accept or edit.
					if (String.IsNullOrEmpty(App.Settings.QmzKey))
						App.Settings.QmzKey = HelperAzure.CreateRandomKey();

					// An empty or cancelled entry leaves the stored key unchanged.
					string newkey = await AskInputPage.EnterName("", AppResources.QvKeyMapexportHint, App.Settings.QmzKey, null);
					if (!String.IsNullOrEmpty(newkey))
						App.Settings.QmzKey = newkey;
				};

			Button btn_key2 = new Button();
				btn_key2.Text = "easyROUTES-Portal";
				btn_key2.HorizontalOptions = LayoutOptions.Start;
				btn_key2.Clicked += async (s, e) =>
				{
					// The stored value is the dialog default, and a new value is stored only when
					// it is non-empty.
					string newkey = await AskInputPage.EnterUserPassword("easyROUTES-Portal", AppResources.TourenfahrerAboInput, App.Settings.FindEasyroutesAbos);
					if (!String.IsNullOrEmpty(newkey))
						App.Settings.FindEasyroutesAbos = newkey;
				};

			stack.Children.Add(btn_key);
			stack.Children.Add(btn_key2);
		}

		void NewWpsSection()
		{
			// These locals hide the fields in this section only: 80 for labels and entries, 200
			// for the name picker.
			int w1 = 80;
			int w2 = 200;

			StackLayout st1 = new StackLayout { Orientation = StackOrientation.Horizontal };
			StackLayout st2 = new StackLayout { Orientation = StackOrientation.Horizontal };
			StackLayout st3 = new StackLayout
			{ 
				Orientation = StackOrientation.Horizontal, 
				Spacing = 6 ,
				IsVisible = false
			};
			// 1.
			OptionPicker<int> method = new OptionPicker<int>("Name", w1, w2) 
			{
				ValueLabels = new List<string> { AppResources.ParameterDate, AppResources.ParamNumber },
				Values = new List<int>() { 0, 1 }
			};
			// Mode 1 (number) shows the next-number and format rows, and mode 0 (date) hides them.
			method.OnNewValue += (int newvalue) =>
			{
				App.Settings.MobNameMode = newvalue;
				st1.IsVisible = (newvalue == 1);
				st2.IsVisible = (newvalue == 1);
			};
			// Unlike the other pickers, SelectedItem is assigned after the handler is attached
			// rather than in the initialiser.
			method.SelectedItem = App.Settings.MobNameMode;

			Entry entNext = new Entry {Text = App.Settings.MobNameNextNumber.ToString() };
				entNext.Keyboard = Keyboard.Numeric;
				entNext.WidthRequest = w1;
				entNext.TextChanged += (s,e) => 
					{
						int next;
						// Text that does not parse as an integer, including empty text, is
						// ignored, so the stored next number stays as it was.
						if (Int32.TryParse(e.NewTextValue, out next))
							App.Settings.MobNameNextNumber = next;
					};

			Entry entFormat = new Entry {Text = App.Settings.MobNameFormat, WidthRequest = w1 };
				// Every change stores the text as typed, even when it is empty.
				entFormat.TextChanged += (s,e) => App.Settings.MobNameFormat = e.NewTextValue;

			st1.Children.Add(new Label { Text = AppResources.ParamNext, VerticalOptions = LayoutOptions.Center, WidthRequest = w1, Style = Styles.QvmTextLabelStyle });
			st1.Children.Add(entNext);

			st2.Children.Add(new Label { Text = "Format", VerticalOptions = LayoutOptions.Center, WidthRequest = w1, Style = Styles.QvmTextLabelStyle });
			st2.Children.Add(entFormat);

			// 4. Show
			stack.Children.Add(Styles.HeaderBar(AppResources.TextNewWp));
			stack.Children.Add(method);
			stack.Children.Add(st1);
			stack.Children.Add(st2);
			stack.Children.Add(st3);
		}

		/// <summary>
		/// Shows the alternate storage root (or a none text) and the data root folder, with a
		/// checkbox for downloads.
		/// </summary>
		void AndroidSdcardSection()
		{
			Label text1 = new Label();
				text1.Style = Styles.QvmTextLabelStyle;
				text1.Text = AppResources.AndroidSdcard1 +"\n"+ (String.IsNullOrEmpty(App.HelperOS.AlternateStorageRoot) ? AppResources.TextNone : App.HelperOS.AlternateStorageRoot);

			Label text2 = new Label();
				text2.Style = Styles.QvmTextLabelStyle;
				text2.Text = AppResources.AndroidSdcard2 +"\n"+ App.AllMyData.RootFolder;

			// This checkbox sets AndroidUseExternalForDownloads.
			ImageTextCheckbox short_instructions = new ImageTextCheckbox(AppResources.AndroidSdcard3, "checked_")
				{
					Checked = App.Settings.AndroidUseExternalForDownloads
				};
				short_instructions.OnCheckedChanged += (b) =>
				{
					App.Settings.AndroidUseExternalForDownloads = b;
				};

			// Without an alternate storage root the section stays visible, but its three controls
			// are disabled.
			if (String.IsNullOrEmpty(App.HelperOS.AlternateStorageRoot))
			{
				text1.IsEnabled = false;
				text2.IsEnabled = false;
				short_instructions.IsEnabled = false;
			}

			// 1.5 Show
			stack.Children.Add(Styles.HeaderBar("Android 4.4+ ext. SD-Card"));
			stack.Children.Add(text1);
			stack.Children.Add(short_instructions);
			stack.Children.Add(text2);
		}
	}
}
