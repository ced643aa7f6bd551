/*
 * A tab that controls a weather map layer. It shifts the forecast time in two-hour steps, between
 * 0 and 72 hours ahead, and toggles wind and rain icons. After each change it pushes the mark back
 * to the map page. The offset _h is written to the MapItem as hours after a fixed base date, while
 * the label shows it as hours after the current time. InitView builds the controls once, while
 * Content is null, and must run before Show, which writes lblDate.
 */
using System;
using System.Threading.Tasks;
using LanraVia.Db;
using BraroTec.Db;
using BraroTec.Helper;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Portal.Weather;

namespace BraroTec.Db
{
	public class WeatherLayerControl : ContentPage, ITabbedPageControl
	{
		Label lblDate;

		Button btnNow;
		Button btnPlus;
		Button btnMinus;

		/// <summary>
		/// Forecast offset in hours, kept between 0 and 72 by the plus and minus handlers.
		/// </summary>
		int _h;

		public WeatherLayerControl(LanraVia.Db.IMarkEx markex)
		{
			Title = LanraVia.Localization.AppResources.StylePageTitle;
			IconImageSource = HelperXF.ImageSourceFromResource(IconName);
			Markex = markex;
		}

		public IMarkEx Markex { get; set; }

		MapItem _weatherMap
		{
			get
			{
				return Markex.Mark as MapItem;
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
		}

		public string IconName { get; } = "style";

		public void InitView()
		{
			if (Content == null)
			{
				btnNow = new Button { Text = LanraVia.Localization.AppResources.VoiceNow };
				btnPlus = new Button { Text = "+ 2h" };
				btnMinus = new Button { Text = "- 2h" };

				btnNow.Clicked += BtnNow_Clicked;
				btnPlus.Clicked += BtnPlus_Clicked;
				btnMinus.Clicked += BtnMinus_Clicked;
				StandardLayouts.ProperSize(btnPlus, 40, 40);
				StandardLayouts.ProperSize(btnMinus, 40, 40);
				StandardLayouts.ProperSize(btnNow, 40, 40);

				chkWind = new ImageTextCheckbox("Wind");
				// Checkbox states are read from the MapItem's TempFlags bits, so they match what
				// the layer currently shows.
				chkWind.Checked = _weatherMap.TempFlags.IsFlagSet((int)eWhatWeather.IconWind);
				chkWind.OnCheckedChanged += chkWind_OnCheckedChanged;
				chkRain = new ImageTextCheckbox("Rain");
				chkRain.Checked = _weatherMap.TempFlags.IsFlagSet((int)eWhatWeather.IconRain);
				chkRain.OnCheckedChanged += chkRain_OnCheckedChanged;

				var rowofbuttons = StandardLayouts.StackLayoutRow(btnMinus, btnNow, btnPlus, 40);
				// A fixed color legend for wind speed, one table per unit. Settings.WindSpeedMS
				// picks the m/s table or the km/h one.
				string colorstext = "Green    0  - 20\r\nOrange   20 - 35\r\nRed      35 - 45\r\nPurple   45 - 60\r\nBlack    60 -";
				string colorstextms = "Green     0 -  4\r\nOrange    4 -  8\r\nRed       8 - 12\r\nPurple   12 - 17\r\nBlack    17 -";
                var lblwind = new Label { Text = "Colors wind speed in " + (App.Settings.WindSpeedMS ? "m/s:" : "km/h:") };
                lblwind.Style = Styles.QvmTextLabelStyle;
                var lblwindvalues = new Label { Text = App.Settings.WindSpeedMS ? colorstextms : colorstext, FontFamily= "Courier New" };

                lblDate = new Label { Style = Styles.QvmTextLabelStyle };
				var l3 = StandardLayouts.StackLayoutColumn(lblDate, rowofbuttons, chkWind, chkRain, lblwind, lblwindvalues, new Thickness(6));
				Content = new ScrollView { Content = l3 };
				Show();
			}
		}

		ImageTextCheckbox chkWind;
		ImageTextCheckbox chkRain;

		private async void chkWind_OnCheckedChanged(bool value)
		{
			int f = _weatherMap.TempFlags;
			// The handlers write the same bit values 2 for wind and 1 for rain as read above, so
			// a checkbox state survives a reopen.
			LanraVia.HelperX.FlagSet(ref f, (int)eWhatWeather.IconWind, chkWind.Checked);

			_weatherMap.TempFlags = f;
			// The updated flags are also stored as DefaultWeatherFlags in the settings, and then
			// the map redraws the mark.
			App.Settings.DefaultWeatherFlags = f;
			await BraroTec.Maps.MapPage.UpdateMark(Markex);
		}

		private async void chkRain_OnCheckedChanged(bool value)
		{
			int f = _weatherMap.TempFlags;
			LanraVia.HelperX.FlagSet(ref f, (int)eWhatWeather.IconRain, chkRain.Checked);

			_weatherMap.TempFlags = f;
			App.Settings.DefaultWeatherFlags = f;
			await BraroTec.Maps.MapPage.UpdateMark(Markex);
		}

		/// <summary>
		/// Step, in hours, for the plus and minus buttons.
		/// </summary>
		int _dh = 2;
		private async void BtnMinus_Clicked(object sender, EventArgs e)
		{
			// For example, with _h at 0, minus gives -2, which is clamped back to 0. With _h at 6,
			// minus gives 4, and Datetime becomes 04:00 on the base date.
			_h -= _dh;
			if (_h < 0)
				_h = 0;
			_weatherMap.Datetime = new DateTime(2000, 1, 1).AddHours(_h);
			Show();

			await BraroTec.Maps.MapPage.UpdateMark(Markex);
		}

		private async void BtnPlus_Clicked(object sender, EventArgs e)
		{
			// For example, from 72, plus gives 74, which is clamped to 72, the upper end of the
			// range.
			_h += _dh;
			if (_h > 72)
				_h = 72;
			_weatherMap.Datetime = new DateTime(2000, 1, 1).AddHours(_h);
			Show();

			await BraroTec.Maps.MapPage.UpdateMark(Markex);
		}

		private async void BtnNow_Clicked(object sender, EventArgs e)
		{
			_h = 0;
			_weatherMap.Datetime = new DateTime(2000, 1, 1);
			Show();
			await BraroTec.Maps.MapPage.UpdateMark(Markex);
		}

		public void Show()
		{
			// The label shows the current time plus _h, formatted by Units.ToStringSoon.
			string t = LanraVia.Geo.Units.ToStringSoon(DateTime.Now.AddHours(_h), false, true);
			lblDate.Text = "Time of forecast " + t;
		}


		public bool Save()
		{
			return true;
		}

		public void Help()
		{

		}

		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			// On Close, the forecast is reset to now through the Now button's handler, and the
			// command counts as handled. Any other command returns false.
			if (cmd == eTabbedPageCommand.Close)
			{
				BtnNow_Clicked(null, null);
				return true;
			}
			return false;
		}

		public event OnDirtyDelegate OnDirty;
	}
}
