/*
 * Provides two tab pages for a map mark that share the ITabbedPageControl flow: InitView builds
 * the controls once, Show copies stored values into them, Save writes them back, and OnDirty(true)
 * signals edits. InfoMapStyle edits the vector-map rendering settings and draw order of the mark's
 * MapItem, reading the available render themes from the map's SQLite file. InternalMapControl
 * shifts a forecast time in 3-hour steps between 0 and 72 hours. It writes that time to the
 * MapItem straight away and pushes the change through MapPage.UpdateMark. Both pages need Markex
 * to be a MapEx whose Mark is a MapItem, or _map access throws.
 */
using System.Linq;
using System.Threading.Tasks;
using BraroTec.Maps;
using Xamarin.Forms;

namespace BraroTec.Db
{
	public class InfoMapStyle : ContentPage, ITabbedPageControl
	{
		public LanraVia.Db.IMarkEx Markex { get; set; }

		// cast MarkEx.Mark is sure a MapItem here
		LanraVia.Db.MapItem _map => (Markex as LanraVia.Db.MapEx).Mark as LanraVia.Db.MapItem;

		BraroTec.Helper.StepperLabel stepperZoomoffsetWays, stepperZoomoffsetPois, stepperLayer, stepperLineFactor;
		BraroTec.Helper.StepperLabel stepperIconFactor, stepperFontFactor, stepperAreaTransparency;
		BraroTec.Helper.OptionPicker<string> pickRendertheme;
		BraroTec.Helper.OptionPicker<LanraVia.Qmv.eLevelOfDetail> pickLOD;

		BraroTec.Helper.ImageTextCheckbox renderAreas, renderPois, renderRoads, renderTiles;
		/// <summary>
		/// True when the map file was not found in InitView. Show and Save then skip all control
		/// access, because the controls were never created.
		/// </summary>
		bool _notFound;

		public event OnDirtyDelegate OnDirty;
		public string IconName { get; } = "style";

		public InfoMapStyle(LanraVia.Db.IMarkEx markex)
		{
			Title = LanraVia.Localization.AppResources.StylePageTitle;
			IconImageSource = HelperXF.ImageSourceFromResource(IconName);

			Markex = markex;
		}

		public void InitView()
		{
			// Content doubles as the built-once flag, so repeated calls leave the existing
			// controls and their values alone.
			if (Content == null)
			{
				var st = new StackLayout { Orientation = StackOrientation.Vertical }; // with scrollview!


				st.Children.Add(Styles.HeaderBar("QV Vector Map"));

				System.Collections.Generic.List<string> rendertheme = null;
				string file = App.AllMyData.FilenameInData(_map.Url);
				// The assignment inside the condition records the lookup result for Show and Save.
				// On a miss the page shows only the message and the URL, and no controls or
				// handlers exist.
				if (_notFound = string.IsNullOrEmpty(file))
				{
					Content = new Label { Text = LanraVia.Localization.AppResources.TextNotFound + " " + _map.Url };
					return;
				}

				// The database is opened to read the theme names and to create the poi source; the
				// VectorMap is disposed right after.
				var xdb = App.AllMyData.OpenNewSqliteDb(file, true);
				var vmap = new LanraVia.Qmv.VectorMap(xdb);
				rendertheme = vmap.GetAllRenderThemeNames();

				// ensure Poisource here and not later, because no on demand loading in Show() from MapPage.Pgm.cs notification
				if ((Markex as LanraVia.Db.MapEx).PoiSource == null)
				{
					(Markex as LanraVia.Db.MapEx).PoiSource = LanraVia.Pois.PoiManager.Create(_map, vmap.RenderThemeForPois, xdb.DatabasePath);
				}

				vmap?.Dispose();

				pickRendertheme = new BraroTec.Helper.OptionPicker<string>("Render theme", 120, 0);
				pickRendertheme.Values = rendertheme;
				st.Children.Add(pickRendertheme);
				pickLOD = new BraroTec.Helper.OptionPicker<LanraVia.Qmv.eLevelOfDetail>(LanraVia.Localization.AppResources.Levelofdetail, 120, 0);
				// Offers every member of eLevelOfDetail as a choice.
				pickLOD.Values = System.Enum.GetValues(typeof(LanraVia.Qmv.eLevelOfDetail)).Cast<LanraVia.Qmv.eLevelOfDetail>().ToList();
				st.Children.Add(pickLOD);

				var width = 160; //langer Text
				stepperZoomoffsetWays = new BraroTec.Helper.StepperLabel(-10, 5, 1, "Details level roads: ", width);
				stepperZoomoffsetPois = new BraroTec.Helper.StepperLabel(-10, 10, 1, "Details level pois: ", width);
				stepperLineFactor = new BraroTec.Helper.StepperLabel(0.1, 5d, 0.1, "Factor line width: ", width);
				stepperFontFactor = new BraroTec.Helper.StepperLabel(0.1, 5d, 0.1, "Factor font size: ", width);
				stepperIconFactor = new BraroTec.Helper.StepperLabel(0.1, 5d, 0.1, "Factor poi size: ", width);
				stepperAreaTransparency = new BraroTec.Helper.StepperLabel(0f, 1f, 0.1, "Area transparency: ", width);

				st.Children.Add(stepperZoomoffsetWays);
				st.Children.Add(stepperZoomoffsetPois);
				st.Children.Add(stepperLineFactor);
				st.Children.Add(stepperFontFactor);
				st.Children.Add(stepperIconFactor);
				st.Children.Add(stepperAreaTransparency);

				stepperLayer = new BraroTec.Helper.StepperLabel(0, 10000, 1, "Draworder: ", width);
				st.Children.Add(stepperLayer);

				// checkbox area, ways, pois, tiles
				renderAreas = new BraroTec.Helper.ImageTextCheckbox("Render Areas");
				renderRoads = new BraroTec.Helper.ImageTextCheckbox("Render Roads");
				renderPois = new BraroTec.Helper.ImageTextCheckbox("Render Pois");
				renderTiles = new BraroTec.Helper.ImageTextCheckbox("Render Tiles");
				st.Children.Add(renderAreas);
				st.Children.Add(renderRoads);
				st.Children.Add(renderPois);
				st.Children.Add(renderTiles);

				// Show runs before the handlers below are attached, so filling the controls from
				// the stored settings does not reach OnDirty.
				Show(); // first show

				// Every checkbox, stepper and picker reports any change only as dirty; the new
				// values themselves are read later in Save.
				renderAreas.OnCheckedChanged += (bool v) => OnDirty?.Invoke(true);
				renderRoads.OnCheckedChanged += (bool v) => OnDirty?.Invoke(true);
				renderPois.OnCheckedChanged += (bool v) => OnDirty?.Invoke(true);
				renderTiles.OnCheckedChanged += (bool v) => OnDirty?.Invoke(true);
				stepperZoomoffsetWays.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperZoomoffsetPois.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperLineFactor.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperFontFactor.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperIconFactor.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperAreaTransparency.OnNewValue += (double v) => OnDirty?.Invoke(true);
				stepperLayer.OnNewValue += (double v) => OnDirty?.Invoke(true);
				pickRendertheme.OnNewValue += (string v) => OnDirty?.Invoke(true);
				pickLOD.OnNewValue += (LanraVia.Qmv.eLevelOfDetail v) => OnDirty?.Invoke(true);

				Content = new ScrollView { Content = st }; // with Scrollview
			}
		}

		public void Show()
		{
			if (!_notFound)
			{
				stepperLayer.Value = _map.Layer;

				// vecmapsettings
				var settings = _map.Vecmapsettings;
				stepperZoomoffsetWays.Value = settings.ZoomOffset;
				stepperZoomoffsetPois.Value = settings.ZoomOffsetPois;
				// Factors are rounded to one decimal for display, e.g. a stored 1.2345 shows as
				// 1.2.
				stepperLineFactor.Value = System.Math.Round(settings.LineFactor, 1);
				stepperIconFactor.Value = System.Math.Round(settings.IconFactor, 1);
				stepperFontFactor.Value = System.Math.Round(settings.FontFactor, 1);
				stepperAreaTransparency.Value = System.Math.Round(settings.AreaTransparency, 1);
				// With no stored theme, the first name read from the database is preselected, or
				// null when the map has no themes.
				pickRendertheme.SelectedItem = settings.RenderTheme ?? pickRendertheme.Values.FirstOrDefault();
				pickLOD.SelectedItem = settings.LevelOfDetail;
				renderAreas.Checked = settings.RenderAreas;
				renderRoads.Checked = settings.RenderRoads;
				renderPois.Checked = settings.RenderPois;
				renderTiles.Checked = settings.RenderTiles;
				// The road and poi detail steppers are only visible when the level of detail is
				// Zoomlevel.
				stepperZoomoffsetPois.IsVisible = settings.LevelOfDetail == LanraVia.Qmv.eLevelOfDetail.Zoomlevel;
				stepperZoomoffsetWays.IsVisible = settings.LevelOfDetail == LanraVia.Qmv.eLevelOfDetail.Zoomlevel;
			}
		}

		public bool Save()
		{
			if (!_notFound)
			{
				_map.Layer = (int)stepperLayer.Value;

				// vecmapsettings
				var settings = new LanraVia.Qmv.VecmapSettings();
				// Detail levels and draw order are cast to int and factors narrowed to float, e.g.
				// a stepper value of -2.0 becomes -2.
				settings.ZoomOffset = (int)stepperZoomoffsetWays.Value;
				settings.ZoomOffsetPois = (int)stepperZoomoffsetPois.Value;
				settings.LineFactor = (float)stepperLineFactor.Value;
				settings.IconFactor= (float)stepperIconFactor.Value;
				settings.FontFactor = (float)stepperFontFactor.Value;
				settings.AreaTransparency = (float)stepperAreaTransparency.Value;
				settings.RenderTheme = pickRendertheme.SelectedItem;
				settings.LevelOfDetail = pickLOD.SelectedItem;
				settings.RenderAreas = renderAreas.Checked;
				settings.RenderRoads = renderRoads.Checked;
				settings.RenderPois = renderPois.Checked;
				settings.RenderTiles = renderTiles.Checked;
				_map.Vecmapsettings = settings;
				// Visibility is refreshed here so that a newly picked level of detail shows or
				// hides the two detail steppers.
				stepperZoomoffsetPois.IsVisible = settings.LevelOfDetail == LanraVia.Qmv.eLevelOfDetail.Zoomlevel;
				stepperZoomoffsetWays.IsVisible = settings.LevelOfDetail == LanraVia.Qmv.eLevelOfDetail.Zoomlevel;
			}

			// Reports success even when the map file was missing and nothing was written.
			return true;
		}
		public void Help()
		{ }
		/// <summary>
		/// Handles no command and always returns false.
		/// </summary>
		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			return false;
		}
	}

	public class InternalMapControl : ContentPage, ITabbedPageControl
	{
		public LanraVia.Db.IMarkEx Markex { get; set; }
		LanraVia.Db.MapItem _map => (Markex as LanraVia.Db.MapEx).Mark as LanraVia.Db.MapItem;

		Label lblDate;
		Button btnNow, btnPlus, btnMinus;
		/// <summary>
		/// _h is the forecast offset in hours from now; it starts at 0 for every new page and is
		/// not read back from _map.Datetime. _dh is the step used by the buttons and their labels.
		/// </summary>
		int _h, _dh = 3;
		public string IconName { get; } = "style";
		public event OnDirtyDelegate OnDirty;

		public InternalMapControl(LanraVia.Db.IMarkEx markex)
		{
			Title = LanraVia.Localization.AppResources.StylePageTitle;
			IconImageSource = HelperXF.ImageSourceFromResource(IconName);
			Markex = markex;
		}

		public void InitView()
		{
			if (Content == null)
			{
				btnNow = new Button { Text = "Now" };
				btnNow.Clicked += BtnNow_Clicked;
				// Button texts come from _dh, e.g. "+ 3h" and "- 3h".
				btnPlus = new Button { Text = "+ " + _dh + "h" };
				btnPlus.Clicked += BtnPlus_Clicked;
				btnMinus = new Button { Text = "- " + _dh + "h" };
				btnMinus.Clicked += BtnMinus_Clicked;

				var layoutBtnTime=BraroTec.Helper.StandardLayouts.StackLayoutRow(btnMinus, btnNow, btnPlus, 20); //Abstandetikett nach rechts

				lblDate = new Label();
				var layoutRight = BraroTec.Helper.StandardLayouts.StackLayoutColumn(lblDate, layoutBtnTime, new Thickness(6));

				Content = layoutRight;
				Show();
			}
		}

		async void BtnMinus_Clicked(object sender, System.EventArgs e)
		{
			// Clamped at 0, so the forecast never goes before now; e.g. _h 3 minus 3 gives 0, and
			// another click stays at 0.
			_h -= _dh;
			if (_h < 0) _h = 0;
			// The offset is stored as hours added to a fixed base date, not as a real time, e.g.
			// _h 6 gives the base plus six hours.
			_map.Datetime = new System.DateTime(2000, 1, 1).AddHours(_h);
			Show();
			// The MapItem is changed directly and MapPage.UpdateMark is then called with
			// WhatsChanging.Internal, so Save has nothing left to write.
			await MapPage.UpdateMark(Markex, LanraVia.Db.WhatsChanging.Internal);
		}

		async void BtnPlus_Clicked(object sender, System.EventArgs e)
		{
			_h += _dh;
			// Capped at 72 hours; from 69 one click gives 72 and further clicks keep 72.
			if (_h > 72) _h = 72;
			_map.Datetime = new System.DateTime(2000, 1, 1).AddHours(_h);
			Show();
			await MapPage.UpdateMark(Markex, LanraVia.Db.WhatsChanging.Internal);
		}

		async void BtnNow_Clicked(object sender, System.EventArgs e)
		{
			_h = 0;
			// Resets the offset and stores the bare base date, matching an _h of 0.
			_map.Datetime = new System.DateTime(2000, 1, 1);
			Show();
			await MapPage.UpdateMark(Markex, LanraVia.Db.WhatsChanging.Internal);
		}

		public void Show()
		{
			// The label adds _h to the current clock on each call, so the shown time moves with
			// real time while the stored offset does not.
			var txt = LanraVia.Geo.Units.ToStringSoon(System.DateTime.Now.AddHours(_h), false, true);
			lblDate.Text = "Time of forecast " + txt;
		}

		public bool Save()
		{
			// Nothing to write, because the buttons already updated the MapItem.
			return true;
		}

		public void Help()
		{ }

		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			return false;
		}
	}
}
