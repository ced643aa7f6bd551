/*
 * Shows a modal route-options page for a RouteEx and reports through a task whether the user
 * confirmed. Choose stores the route's engine, profile and remaining flags in static fields,
 * builds engine, routing-file and profile pickers, pushes the page and starts a first calculation.
 * Each picker change rewrites the route's NaviOptions from those fields and calls CalcRoute.
 * CalcRoute's status callback then updates the busy indicator, the result text and the OK button.
 * Because all state is static, each call to Choose replaces what the previous call set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BraroTec.Db;
using BraroTec.Helper;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Navi;

namespace BraroTec.Navi
{
	class NaviOptions : ContentPage
	{
		/// <summary>
		/// These three fields split the route's NaviOptions into engine, profile and everything
		/// else; after every change NaviOptions is rebuilt as _flags | _profile | _engine.
		/// </summary>
		static LanraVia.Db.EnumsConsts.eFlags _engine;
		static LanraVia.Db.EnumsConsts.eFlags _profile;
		static LanraVia.Db.EnumsConsts.eFlags _flags;
		static LanraVia.Db.RouteEx _naviRoute;
		static Label lblResult;
		static Label lblWarning;
		static Button btnOk;
		static ActivityIndicator _busyIndicator;
		static OptionPicker<LanraVia.Db.EnumsConsts.eFlags> pickProfile;

		/// <summary>
		/// Returns the completion task at once; it resolves true from OK and false from Cancel, and
		/// stays pending until one of them is tapped.
		/// </summary>
		public static Task<bool> Choose(LanraVia.Db.RouteEx naviroute)
		{
			// In Android einen static Wert setzen, damit der Infopage weiß, daß grade eine andere Seite offen ist und sie beim OnAppearing nicht schon wieder schließt
			MarkInfoPage.AnotherPageIsOpen = true;

			_naviRoute = naviroute;
			var navigation = HelperXF.CurrentPage.Navigation;
			var tcs = new TaskCompletionSource<bool>();
			// A second tap on OK or Cancel before the page has closed does nothing.
			bool done = false;

			Label lblTitle = new Label { Text = AppResources.RouteOption, Style = Styles.QvmTextTitleStyle };
			lblResult = new Label { Style = Styles.QvmTextLabelStyleAccent, HorizontalOptions = LayoutOptions.Start };
			// The destination goes on its own line above the route summary; with no destination
			// only the summary shows.
			lblResult.Text = System.String.IsNullOrEmpty(_naviRoute.Destination) ? "" : _naviRoute.Destination + "\n";
			lblResult.Text += (_naviRoute.Mark.Summary != null) ? _naviRoute.Mark.Summary : "";

			_busyIndicator = new ActivityIndicator();
			lblWarning = new Label { Style = Styles.QvmTextWarningStyle };

			// Profile
			_profile = _naviRoute.NaviProfile;
			_engine = _naviRoute.NaviEngine;
			// When NaviOptions already contains the profile and engine bits, the XOR clears them
			// and leaves only the other option flags.
			_flags = (LanraVia.Db.EnumsConsts.eFlags)(_naviRoute.NaviOptions ^ (int)(_profile | _engine));
			// Options without an engine (the settings' default) take the first engine offered, offroad.
			if (_engine == 0)
			{
				_engine = LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_OFFROAD;
				_naviRoute.NaviOptions = (int)(_flags | _profile | _engine);
			}

			// The resource holds '|'-separated texts: entry 0 labels the picker and entries 1 to 4
			// name the options, so it must split into at least five parts.
			string[] profiles = AppResources.NaviProfile.Split('|');
			const int labelSize = 80;
			const int pickerSize = 220;
			pickProfile = new OptionPicker<LanraVia.Db.EnumsConsts.eFlags>(profiles[0], labelSize, pickerSize);
			if (_profile == LanraVia.Db.EnumsConsts.eFlags.PROFILE_SPORTY)
			{
				// For the sporty profile a fifth entry, Roadbook, maps to the sporty profile
				// itself, which the SelectedItem set below then matches.
				pickProfile.ValueLabels = new List<string>() { profiles[2], profiles[1], profiles[3], profiles[4], "Roadbook" };
				pickProfile.Values = new List<LanraVia.Db.EnumsConsts.eFlags>() { LanraVia.Db.EnumsConsts.eFlags.HIGHWAYS, LanraVia.Db.EnumsConsts.eFlags.TOLLROADS | LanraVia.Db.EnumsConsts.eFlags.FERRIES, LanraVia.Db.EnumsConsts.eFlags.UNPAVED, LanraVia.Db.EnumsConsts.eFlags.TOLLROADS, _profile };
			}
			else
			{
				// Labels and values pair by position, so reordering one list means reordering the
				// other the same way.
				pickProfile.ValueLabels = new List<string>() { profiles[2], profiles[1], profiles[3], profiles[4] };
				pickProfile.Values = new List<LanraVia.Db.EnumsConsts.eFlags>() { LanraVia.Db.EnumsConsts.eFlags.HIGHWAYS, LanraVia.Db.EnumsConsts.eFlags.TOLLROADS | LanraVia.Db.EnumsConsts.eFlags.FERRIES, LanraVia.Db.EnumsConsts.eFlags.UNPAVED, LanraVia.Db.EnumsConsts.eFlags.TOLLROADS };
			}
			pickProfile.SelectedItem = _profile;
			pickProfile.Enabled = (_engine != LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_OFFROAD);   // at offroad, profile is always fastest
			pickProfile.OnNewValue += (newvalue) => { _profile = newvalue; _naviRoute.NaviOptions = (int)(_flags | _profile | _engine); CalcRoute(); return;  };

			// Routingfiles			
			RoutingFiles.RefreshList();
			var routingfiles = RoutingFiles.AllFiles;
			string filename = RoutingFiles.CurrentRoutingFileLocal;
			// If the remembered file is no longer available, fall back to the first listed file
			// and persist it, or an empty name when there are no files.
			if (!routingfiles.Contains(filename))
			{
				filename = routingfiles.FirstOrDefault();
				RoutingFiles.CurrentRoutingFileLocal = (filename == null) ? "" : filename;
			}
			// Values are full paths and labels are the bare names from AllNames, which follow
			// AllFiles in the same order.
			var pickRoutingfile = new OptionPicker<string>("Routing file", labelSize, pickerSize);
			pickRoutingfile.ValueLabels = RoutingFiles.AllNames;
			pickRoutingfile.Values = RoutingFiles.AllFiles;
			pickRoutingfile.SelectedItem = RoutingFiles.CurrentRoutingFileLocal;
			// the route is calculated on the file shown (the engine changes keep it)
			_naviRoute.QmrFile = pickRoutingfile.SelectedItem;
			// The file picker shows only for the routing-file engine, but QmrFile is set above
			// whatever engine is chosen.
			pickRoutingfile.IsVisible = (_engine == LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_ROUTINGFILE);
			pickRoutingfile.OnNewValue += (newvalue) => { RoutingFiles.CurrentRoutingFileLocal = newvalue; _naviRoute.QmrFile = newvalue; CalcRoute(); return; };

			// Engine:			
			var pickEngine = new OptionPicker<LanraVia.Db.EnumsConsts.eFlags>("Routing", labelSize, pickerSize);
			pickEngine.ValueLabels = new List<string>() { "Offroad", "Google (online)", "Bing (online)", "Local routing file" };
			pickEngine.Values = new List<LanraVia.Db.EnumsConsts.eFlags>() { LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_OFFROAD, LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_GOOGLE, LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_BING, LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_ROUTINGFILE };
			pickEngine.SelectedItem = _engine;
			// Engine changes redo the same enabling, visibility and hint steps as the initial
			// setup, so the pickers stay in step with the engine.
			pickEngine.OnNewValue += (newvalue) =>
				{
					_engine = newvalue;
					_naviRoute.NaviOptions = (int)(_flags | _profile | _engine);
					pickProfile.Enabled = (_engine != LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_OFFROAD);   // at offroad, profile is always fastest
					pickRoutingfile.IsVisible = (_engine == LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_ROUTINGFILE);
					Warning();
					CalcRoute();
					return;
				};

			btnOk = new Button { Text = AppResources.DialogOk, WidthRequest = 120, HorizontalOptions = LayoutOptions.End };
			// OK pops the page before resolving the task with true, so the awaiting caller
			// continues only after the page is gone.
			btnOk.Clicked += async (s, e) =>
			{
				if (done) return;
				done = true;
				MarkInfoPage.AnotherPageIsOpen = false;
				await navigation.PopModalAsync(App.Animate);
				tcs.SetResult(true);
			};
			Button btnCancel = new Button { Text = AppResources.DialogCancel, WidthRequest = 120, HorizontalOptions = LayoutOptions.Start };
			btnCancel.Clicked += async (s, e) =>
			{
				if (done) return;
				done = true;
				MarkInfoPage.AnotherPageIsOpen = false;
				// Errors from closing the page are swallowed so the task still resolves false.
				try
				{
					await navigation.PopModalAsync(App.Animate);
				}
				catch (System.Exception) { }
				tcs.SetResult(false);
			};

			StackLayout slBottom = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Children = { btnCancel, btnOk }
			};

			StackLayout slTopInner = new StackLayout { Padding = 3, HorizontalOptions = LayoutOptions.Start, Orientation = StackOrientation.Horizontal, Children = { _busyIndicator, lblResult } };
			StackLayout slTop = new StackLayout { Padding = 10, HorizontalOptions = LayoutOptions.Center, Children = { lblWarning } };

			// Sets the hint for the starting engine; later engine changes call it again.
			Warning();
			// alles Zusammenbauen
			StackLayout content = new StackLayout
			{
				Padding = new Thickness(6, 10, 6, 0),
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.Center,
				Children = { lblTitle, pickEngine, pickRoutingfile, pickProfile, slTopInner, slBottom, slTop }
			};

			// The push is not awaited, so the first calculation starts while the page is still
			// appearing.
			ContentPage page = new ContentPage { Content = new ScrollView { Content = content } };
			navigation.PushModalAsync(page);
			CalcRoute();

			return tcs.Task;
		}

		/// <summary>
		/// Shows a routing hint naming the data source for the routing-file, Bing and Google
		/// engines, and clears it for any other engine such as offroad.
		/// </summary>
		private static void Warning()
		{
			if (_engine == LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_ROUTINGFILE)
				lblWarning.Text = string.Format(AppResources.MessageRoutingHint, "Open Street Map");
			else if (_engine == LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_BING)
				lblWarning.Text = string.Format(AppResources.MessageRoutingHint, "Bing");
			else if (_engine == LanraVia.Db.EnumsConsts.eFlags.NAVIENGINE_GOOGLE)
				lblWarning.Text = string.Format(AppResources.MessageRoutingHint, "Google");
			else
				lblWarning.Text = string.Empty;
		}

		/// <summary>
		/// Starts a calculation only when the route reports that it needs one; otherwise the labels
		/// and the OK button keep their current state.
		/// </summary>
		static private void CalcRoute()
		{
			// calc routedata
			if (_naviRoute.NeedRecalc)
			{
				// Each status update touches controls, so it is marshalled to the main thread. OK
				// is enabled only while the latest status reports a good result.
				var action = new System.Action<NaviStatus>(result =>
				{
					Device.BeginInvokeOnMainThread(() =>
						{
							_busyIndicator.IsRunning = result.IsBusy;
							btnOk.IsEnabled = result.ResultOk;
							lblResult.Text = System.String.IsNullOrEmpty(_naviRoute.Destination) ? "" : _naviRoute.Destination + "\n";
							lblResult.Text += result.ResultSummary;
						});
					});
				_naviRoute.Calculate(action, true);
			}
		}
	}
}
