/*
 * Builds a panel that lets the user choose a routing engine, a profile, a local routing file and
 * avoidance options for one route, and recalculates the route when these change.
 * ShowOptionsForRoute creates every control for the given route. The picker and checkbox handlers
 * then write the choice back into the route's Profile and call CalcRoute, which reports the
 * outcome through OnRouteCalculated. The handlers rely on ShowOptionsForRoute having run, while
 * CalcRouteSilent needs only a route, since lblResult and the busy indicator exist from
 * construction. Data change notifications for the shown route rebuild the panel, update its
 * summary or hide it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using BraroTec.Maps;
using BraroTec.Helper;
using BraroTec.Db;
using BraroTec.License;
using LanraVia;
using LanraVia.Db;
using LanraVia.Navi;
using LanraVia.Navi.Profiles;
using LanraviaApp = BraroTec.License.AccountManager;

namespace BraroTec.Navi
{
	// options for calculation a route
	internal class NaviOptionsControl : ContentView
	{
		/// <summary>
		/// Route being edited; every handler reads and replaces its Profile, and CalcRoute
		/// recalculates it.
		/// </summary>
		RouteEx _naviRoute;

		Label lblResult = new Label() { Style = Styles.QvmTextLabelStyleAccent, HorizontalOptions = LayoutOptions.Start };
		Label lblWarning;
		Button btnOk;
		Button btnDeleteQmr;

		ActivityIndicatorEx _busyIndicator;


		OptionPicker<Profile> _pickProfile;
		OptionPicker<Profile> _pickEngine;
		OptionPicker<string> _pickRoutingfile;
		StackLayout _qmrLayout;

		ImageTextCheckbox chkAvoidHighway;
		ImageTextCheckbox chkAvoidFerry;
		ImageTextCheckbox chkAvoidToll;
		ImageTextCheckbox chkTraffic;
		ImageTextCheckbox chkAvoidUTurns;
		ImageTextCheckbox chkAlternatives;

		/// <summary>
		/// Set while FillOptions changes checkbox states, so ChkAvoid_OnCheckedChanged ignores
		/// those changes instead of recalculating once per checkbox.
		/// </summary>
		bool noevents = false;

		public event RouteCalculatedResultDelegate OnRouteCalculated;

		public NaviOptionsControl()
		{
			_busyIndicator = new ActivityIndicatorEx(false, true);
			// The handler itself filters notifications down to the route currently shown.
			DataChangedNotifier.OnDataChanged += this.DataChangedNotifier_OnDataChanged;
		}

		public async void ShowOptionsForRoute(RouteEx naviroute)
		{
			// Controls are only rebuilt on the main thread; calls from other threads are dropped
			// with no effect.
			if (!Xamarin.Essentials.MainThread.IsMainThread)
				return;

			// A null route hides the panel and leaves the previous route and controls in place.
			IsVisible = naviroute != null;
			if (naviroute == null)
				return;

			_naviRoute = naviroute;

			MarkInfoPage.AnotherPageIsOpen = true;
			Profile.IncludeEgineInToString = true;

			// Label and value widths for each picker; checkboxes span both, 80 + 220 = 300.
			int w1 = 80;
			int w2 = 220;

			lblResult.Text = _naviRoute.Mark.Summary != null ? _naviRoute.Mark.Summary : "";
			lblWarning = new Label() { Style = Styles.QvmTextWarningStyle };

			// Engine
			_pickEngine = new OptionPicker<Profile>(LanraVia.Localization.AppResources.RoutingProvider, w1, w2);

			// The engine list starts from the configured routing profiles and gets extra engines
			// only for functions the account allows; the checks show no alert when a function is
			// denied.
			var enginevalues = LanraviaApp.OemConfig.RoutingProfiles;
			if (await AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.RoutingOptionsFull, showAlertIfNot: false))
			{
				enginevalues.Add(new Profile(OptionFlags.OpenSource));
				enginevalues.Add(new Profile(OptionFlags.HopperOpentopomap));
			}
			if (await AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.OfflineRouting, showAlertIfNot: false))
			{
				enginevalues.Add(new Profile(OptionFlags.HopperLocal));
				if (Device.RuntimePlatform == Device.UWP)
					enginevalues.Add(new Profile(OptionFlags.Mapbox));
			}
			_pickEngine.Values = enginevalues;
			if (LanraVia.PlatformDependant.IsERX)
				_pickEngine.IsVisible = false;

			// If the route's engine isn't offered here, the route is switched to the first offered
			// engine, and without the power extension the result label names the engine that can't
			// be used.
			var thisvalue = enginevalues.Find(x => x.Engine == _naviRoute.Profile.Engine);
			// engine is not in install so change to first of the list see ARCTIC-3324 and ARCTIC-3322
			if (thisvalue == null)
			{
				if (!BraroTec.Helper.PowerExt.Available)
					lblResult.Text = string.Format(LanraVia.Localization.AppResources.QVMPEnotavailable + "\n" + LanraVia.Localization.AppResources.QVMPEcantuseprofile, _naviRoute.Profile.Engine.ToString());
				thisvalue = _naviRoute.Profile = enginevalues.First();
			}

			_pickEngine.SelectedItem = thisvalue;

			// Profile
			_pickProfile = new OptionPicker<Profile>(LanraVia.Localization.AppResources.AppBarOptionsText, w1, w2);
			FillPickProfiles();
			// Picks the profile whose flags equal the route's; with no match the picker gets null.
			_pickProfile.SelectedItem = _pickProfile.Values.FirstOrDefault(x => x.Flags == _naviRoute.Profile.Flags);

			// Options
			chkAvoidHighway = new ImageTextCheckbox(LanraVia.Localization.AppResources.OptionAvoidHighway) { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };
			chkAvoidToll = new ImageTextCheckbox(LanraVia.Localization.AppResources.OptionAvoidToll) { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };
			chkAvoidFerry = new ImageTextCheckbox(LanraVia.Localization.AppResources.OptionAvoidFerries) { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };
			chkTraffic = new ImageTextCheckbox(LanraVia.Localization.AppResources.TextTraffic) { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };
			chkAvoidUTurns = new ImageTextCheckbox("Avoid U-turns") { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };
			chkAlternatives = new ImageTextCheckbox("Alternative routes") { Checked = false, IsVisible = false, WidthRequest = w1 + w2, HorizontalOptions = LayoutOptions.Start };

			chkAvoidHighway.OnCheckedChanged += ChkAvoid_OnCheckedChanged;
			chkAvoidToll.OnCheckedChanged += ChkAvoid_OnCheckedChanged;
			chkAvoidFerry.OnCheckedChanged += ChkAvoid_OnCheckedChanged;
			chkTraffic.OnCheckedChanged += ChkAvoid_OnCheckedChanged;
			chkAvoidUTurns.OnCheckedChanged += ChkAvoid_OnCheckedChanged;
			chkAlternatives.OnCheckedChanged += ChkAvoid_OnCheckedChanged;

			// Sets visibility and checked state from the route's stored options, so _pickProfile
			// must already have its selection.
			FillOptions(_naviRoute.Profile.MoreOptions);

			// Routingfiles
			RouterDbFactory.RefreshQmrList();

			// Correct Current routingfile
			var qmrlist = RouterDbFactory.GetFiles(OptionFlags.HopperLocal);
			// If the stored local routing file is no longer listed, the first listed file becomes
			// current, or an empty string when there are none.
			string current = RoutingFiles.CurrentRoutingFileLocal;
			if (!qmrlist.Contains(current))
			{
				current = qmrlist.FirstOrDefault();
				RoutingFiles.CurrentRoutingFileLocal = current ?? "";
			}

			_pickRoutingfile = new OptionPicker<string>("QMR", w1, w2);
			_pickRoutingfile.VerticalOptions = LayoutOptions.Center;
			_pickRoutingfile.ValueLabels = RouterDbFactory.GetNames(OptionFlags.HopperLocal);
			_pickRoutingfile.Values = RouterDbFactory.GetFiles(OptionFlags.HopperLocal);

			_pickRoutingfile.SelectedItem = RoutingFiles.CurrentRoutingFileLocal;

			btnDeleteQmr = new Button { Text = "X", WidthRequest = 20, TextColor = Color.Red, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
			// After deleting the selected file, the picker is refilled and reselects the current
			// file, and CheckQmr updates the row and tells the user if no file is left.
			btnDeleteQmr.Clicked += async (s, e) =>
			{
				await new DeleteMarkFiles().DeleteFile(true, HelperXF.CurrentPage, _pickRoutingfile.SelectedItem);
				_pickRoutingfile.ValueLabels = RouterDbFactory.GetNames(OptionFlags.HopperLocal);
				_pickRoutingfile.Values = RouterDbFactory.GetFiles(OptionFlags.HopperLocal);

				_pickRoutingfile.SelectedItem = RoutingFiles.CurrentRoutingFileLocal;
				CheckQmr();

			};

			var lbl = new StackLayout() { Padding = new Thickness(0, 6, 0, 6), HorizontalOptions = LayoutOptions.Start, Orientation = StackOrientation.Horizontal, Children = { _busyIndicator, lblResult } };

			_qmrLayout = new StackLayout() { Spacing = 10, HorizontalOptions = LayoutOptions.Start, Orientation = StackOrientation.Horizontal, Children = { _pickRoutingfile, btnDeleteQmr } };
			
			#region Layout
			var sr = new StackLayout
			{
				Padding = new Thickness(0),
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.Center,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					lbl,
					_pickEngine,
					_qmrLayout,
					_pickProfile,
					chkAvoidHighway,
					chkAvoidToll,
					chkAvoidFerry,
					chkTraffic,
					chkAvoidUTurns,
					chkAlternatives
				}
			};
			#endregion

			// Handlers are attached only after the initial selections above are made.
			CheckQmr();
			_pickEngine.OnNewValue += _pickEngine_OnNewValue;
			_pickProfile.OnNewValue += _pickProfile_OnNewValue;
			_pickRoutingfile.OnNewValue += _pickRoutingfile_OnNewValue;

			Content = new ScrollView { Content = sr };
		}

		void InitOptions()
		{
		}

		/// <summary>
		/// Any checkbox change outside FillOptions rebuilds the option flags from all checkboxes
		/// and recalculates.
		/// </summary>
		async void ChkAvoid_OnCheckedChanged(bool value)
		{
			if (noevents)
				return;
			SetOptions();
			await CalcRoute();
		}

		/// <summary>
		/// Shows only the options the route's navigator supports for the selected profile and ticks
		/// those set in options; Traffic additionally needs the account's traffic function. The
		/// noevents flag brackets the changes so they don't trigger recalculation.
		/// </summary>
		async Task FillOptions(MoreOptionFlags options)
		{
			noevents = true;

			var actualprofile = _pickProfile.SelectedItem;
			var alloptions = _naviRoute.Navi.GetSupportedOptions(actualprofile);

			chkAvoidFerry.IsVisible = alloptions.Contains(MoreOptionFlags.AvoidFerries);
			chkAvoidFerry.Checked = options.HasFlag(MoreOptionFlags.AvoidFerries);

			chkAvoidHighway.IsVisible = alloptions.Contains(MoreOptionFlags.AvoidHighways);
			chkAvoidHighway.Checked = options.HasFlag(MoreOptionFlags.AvoidHighways);

			chkAvoidToll.IsVisible = alloptions.Contains(MoreOptionFlags.AvoidTolls);
			chkAvoidToll.Checked = options.HasFlag(MoreOptionFlags.AvoidTolls);

			chkTraffic.IsVisible = alloptions.Contains(MoreOptionFlags.WithTraffic) && (await AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.Traffic, showAlertIfNot: false));
			chkTraffic.Checked = options.HasFlag(MoreOptionFlags.WithTraffic);

			chkAvoidUTurns.IsVisible = alloptions.Contains(MoreOptionFlags.AvoidUTurns);
			chkAvoidUTurns.Checked = options.HasFlag(MoreOptionFlags.AvoidUTurns);

			chkAlternatives.IsVisible = alloptions.Contains(MoreOptionFlags.GetAlternatives);
			chkAlternatives.Checked = options.HasFlag(MoreOptionFlags.GetAlternatives);

			noevents = false;
		}

		void SetOptions()
		{
			// Rebuilt from scratch: a box counts only if it is both checked and visible, so
			// options hidden for the current profile are dropped. Example: ferry and toll checked
			// with toll hidden gives AvoidFerries only.
			MoreOptionFlags options = MoreOptionFlags.None;
			if (chkAvoidFerry.Checked && chkAvoidFerry.IsVisible)
				options = options | MoreOptionFlags.AvoidFerries;
			if (chkAvoidHighway.Checked && chkAvoidHighway.IsVisible)
				options = options | MoreOptionFlags.AvoidHighways;
			if (chkAvoidToll.Checked && chkAvoidToll.IsVisible)
				options = options | MoreOptionFlags.AvoidTolls;
			if (chkTraffic.Checked && chkTraffic.IsVisible)
				options = options | MoreOptionFlags.WithTraffic;
			if (chkAvoidUTurns.Checked && chkAvoidUTurns.IsVisible)
				options = options | MoreOptionFlags.AvoidUTurns;
			if (chkAlternatives.Checked && chkAlternatives.IsVisible)
				options = options | MoreOptionFlags.GetAlternatives;

			var p = _naviRoute.Profile;
			p.MoreOptions = options;
			_naviRoute.Profile = p;
		}

		/// <summary>
		/// A new engine replaces the whole profile; the profile list is then refilled for it, its
		/// first profile selected and all options reset to none.
		/// </summary>
		void _pickEngine_OnNewValue(Profile value)
		{
			if (value == null)
				return;
			_naviRoute.Profile = value;

			SetOptions();
			Warning();
			CheckQmr();
			FillPickProfiles();
			_pickProfile.SelectedItem = _pickProfile.Values.FirstOrDefault();
			FillOptions(MoreOptionFlags.None);
		}

		private void FillPickProfiles()
		{
			try
			{
				var profiles = _naviRoute.Navi.GetSupportedProfiles();
				List<string> shortname = new List<string>();
				foreach (var p in profiles)
				{
					// Labels drop the selected engine's text from each profile's text, since
					// Profile.IncludeEgineInToString makes profiles print their engine too.
					shortname.Add(p.ToString().Replace(_pickEngine.SelectedItem?.ToString(), "").Trim());
				}
				_pickProfile.ValueLabels = shortname;
				_pickProfile.Values = profiles;
			}
			catch (Exception ex)
			{
				// Failures while listing profiles are shown to the user, and the picker keeps its
				// previous values.
				HelperXF.Message(ex.Message);
			}
		}

		void _pickRoutingfile_OnNewValue(string value)
		{
			if (value == null)
				return;
			// Choosing a local routing file makes it current, clears the route's navigator, stores
			// the file on the route and refills the profile list for it.
			RoutingFiles.CurrentRoutingFileLocal = value;

			Warning();
			CheckQmr();
			_naviRoute.Navi = null;
			_naviRoute.QmrFile = value;
			FillPickProfiles();

			_pickProfile.SelectedItem = _pickProfile.Values.FirstOrDefault();
		}

		async void _pickProfile_OnNewValue(Profile value)
		{
			if (value == null)
				return;

			// Stores the profile together with the currently selected routing file on the route.
			_naviRoute.Profile = value;
			_naviRoute.QmrFile = _pickRoutingfile.SelectedItem;

			// FillOptions has to finish before SetOptions, because SetOptions keeps only options
			// visible for the new profile.
			await FillOptions(_naviRoute.Profile.MoreOptions);
			SetOptions();
			await CalcRoute();
		}

		void Warning()
		{
			lblWarning.Text = string.Format(LanraVia.Localization.AppResources.MessageRoutingHint, _naviRoute.Profile.Engine.ToString());
		}

		void CheckQmr()
		{
			if (_naviRoute.Profile.HasFlag(OptionFlags.HopperLocal))
			{
				_qmrLayout.IsVisible = true;
				CheckDeleteQmr();
			}
			else
			{
				_qmrLayout.IsVisible = false;
			}
		}

		/// <summary>
		/// Makes the prompt about old routing files appear at most once per control instance.
		/// </summary>
		bool _checkedDeleteOldQmr = false;

		/// <summary>
		/// On the first call asks whether to delete old routing files when the factory reports any,
		/// then shows the outcome; on every call tells the user when no routing file exists.
		/// </summary>
		async void CheckDeleteQmr()
		{
			if (!_checkedDeleteOldQmr)
			{
				_checkedDeleteOldQmr = true;
				string s;
				if (RouterDbFactory.CheckDeleteOldQmr(out s))
				{
					if (await HelperXF.AskYeyNo(s))
					{
						string j;
						RouterDbFactory.DeleteOldQmr(out j);
						HelperXF.Message(j);
					}
				}
			}
			if (!RouterDbFactory.CheckIsThereAnyQmr(out string m))
			{
				HelperXF.Message(m);
			}
		}

		// called from task
		internal async Task<bool> CalcRouteSilent(RouteEx naviroute)
		{
			// Swaps in the route without rebuilding controls; results still go to lblResult and
			// OnRouteCalculated.
			_naviRoute = naviroute;
			return await CalcRoute();
		}

		// called from UI thread
		internal async Task<bool> CalcRoute()
		{
			// Stays true when the route needs no recalculation; false when internet is needed and
			// missing, the calculation fails, or it throws. The route is passed to
			// OnRouteCalculated only after an attempted calculation, null in the other cases.
			bool ok = true;
			NaviStatus naviStatus = null;

			try
			{
				if (_naviRoute.NeedRecalc)
				{
					// Offline: an empty NaviStatus is reported with no route and nothing is
					// calculated.
					if (_naviRoute.Profile.NeedInternetForRecalc && ! App.HelperOS.IsConnectedInternet(false))
					{
						naviStatus = new NaviStatus();
						lblResult.Text = LanraVia.Localization.AppResources.TextNoInternet;
						OnRouteCalculated?.Invoke(naviStatus, null);
						return false;
					}

					lblResult.Text = "";

					// The chosen profile and options are saved to settings before calculating, so
					// they persist even when the calculation fails.
					App.Settings.NaviOptions = (int)_naviRoute.Profile.Flags;
					App.Settings.NaviMoreOptions = (int)_naviRoute.Profile.MoreOptions;
					var p = _naviRoute.Profile;
					// The current GPS course is written into the profile before calculation.
					p.CurrentCourse = App.GpsListener.MyLocation.Location.Course;
					_naviRoute.Profile = p;
					MapPage.AddBlockages(_naviRoute);
					// Progress goes to the busy indicator, which is set to Ended on success and
					// failure alike.
					naviStatus = await _naviRoute.CalculateAsync(_busyIndicator.ReportProgress, false);
					ok = naviStatus.ResultOk;
					if (ok)
					{
						_busyIndicator.ReportProgress("", eReportStatus.Ended, 0);
						lblResult.Text = _naviRoute.Mark.Summary;
					}
					else
					{
						_busyIndicator.ReportProgress("", eReportStatus.Ended, 0);
						var x = "Can't calculate the route - " + naviStatus.ResultSummary;
						lblResult.Text = x;
					}
					OnRouteCalculated?.Invoke(naviStatus, _naviRoute);
				}
			}
			catch (Exception ex)
			{
				ok = false;
				// An exception becomes a NaviStatus carrying the error, reported with no route.
				naviStatus = new NaviStatus { Error = ex };
				lblResult.Text = ex.Message;
				OnRouteCalculated?.Invoke(naviStatus, null);
			}

			return ok;
		}

		/// <summary>
		/// Reacts only on the main thread and only to changes touching the shown route: deletion
		/// hides the panel, a summary change updates the label, anything else rebuilds the panel.
		/// </summary>
		void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
		{
			try
			{
				if (!Xamarin.Essentials.MainThread.IsMainThread)
					return;
				if (!selection.Contains(_naviRoute))
					return;

				if (whatchanged == WhatsChanging.Deleted)
				{
					ShowOptionsForRoute(null);
					return;
				}
				if (whatchanged == WhatsChanging.Summary)
				{
					lblResult.Text = _naviRoute.Mark.Summary;
					return;
				}
				ShowOptionsForRoute(_naviRoute);
			}
			catch (Exception) { }
		}
	}
}
