using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BraroTec.Helper;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Maps;
using Xamarin.Forms;

namespace BraroTec.GPS
{
    /// <summary>
    /// Astro tab: sunrise, sunset, moonrise, moonset and the lit part of the moon on a chosen day
    /// at my position or at the map cursor (kept in the settings as AstroCenter: 0 my position,
    /// 1 the cursor), in the device's time zone. Computed here from low-precision orbits, good to
    /// a minute or two for the sun and a few minutes for the moon.
    /// </summary>
    public class AstroControl : ContentPage, ITabbedPageControl
    {
        OptionPicker<int> pickWhere;
        DatePicker dateAstro;
        Label lblMessage, lblSunrise, lblSunset, lblDaylength, lblMoonrise, lblMoonset, lblMoon;

        public string IconName { get; } = "astro";

        public AstroControl()
        {
            Title = "Astro";
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        public void InitView()
        {
            if (Content != null)
                return;

            int lColWidth = 110;
            var vStack = new StackLayout { Orientation = StackOrientation.Vertical, Padding = 12 };

            pickWhere = new OptionPicker<int>(AppResources.TextLocation, lColWidth, 220);
            pickWhere.ValueLabels = new List<string> { AppResources.AppBarLocationButtonText, "Map cursor" };
            pickWhere.Values = new List<int> { 0, 1 };
            pickWhere.SelectedItem = App.Settings.AstroCenter;
            pickWhere.OnNewValue += (v) =>
            {
                App.Settings.AstroCenter = v;
                UpdateAstro();
            };
            vStack.Children.Add(pickWhere);

            dateAstro = new DatePicker { Date = DateTime.Today, HorizontalOptions = LayoutOptions.Start, WidthRequest = 220 };
            dateAstro.DateSelected += (s, e) => UpdateAstro();
            vStack.Children.Add(Row(AppResources.ParameterDate, dateAstro, lColWidth));

            vStack.Children.Add(Row("Sunrise", lblSunrise = new Label(), lColWidth));
            vStack.Children.Add(Row("Sunset", lblSunset = new Label(), lColWidth));
            vStack.Children.Add(Row("Daylight", lblDaylength = new Label(), lColWidth));
            vStack.Children.Add(Row("Moonrise", lblMoonrise = new Label(), lColWidth));
            vStack.Children.Add(Row("Moonset", lblMoonset = new Label(), lColWidth));
            vStack.Children.Add(Row("Moon", lblMoon = new Label(), lColWidth));

            lblMessage = new Label { Style = Styles.QvmTextLabelStyleAccent, HorizontalOptions = LayoutOptions.EndAndExpand };
            vStack.Children.Add(lblMessage);

            MapCursor.OnCursorChanged -= MapCursor_OnCursorChanged;
            MapCursor.OnCursorChanged += MapCursor_OnCursorChanged;
            Content = vStack;
            UpdateAstro();
        }

        static View Row(string caption, View value, int captionwidth)
        {
            if (value is Label label)
                label.Style = Styles.QvmTextNormalStyle;
            return new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children = { new Label { Style = Styles.QvmTextLabelStyle, Text = caption, WidthRequest = captionwidth, VerticalOptions = LayoutOptions.Center }, value }
            };
        }

        void MapCursor_OnCursorChanged(Coordinate location, double cursor_width_degree)
        {
            if (pickWhere.SelectedItem == 1)
                Device.BeginInvokeOnMainThread(UpdateAstro);
        }

        void UpdateAstro()
        {
            foreach (var label in new[] { lblSunrise, lblSunset, lblDaylength, lblMoonrise, lblMoonset, lblMoon })
                label.Text = "";
            var coo = WeatherControl.Position(pickWhere.SelectedItem == 1, lblMessage);
            if (coo == null)
                return;
            lblMessage.Text = coo.ToStringAddressOrCoordinate();

            // The chosen day from local midnight.
            var from = DateTime.SpecifyKind(dateAstro.Date.Date, DateTimeKind.Local).ToUniversalTime();
            string Time(DateTime? t) => t.HasValue ? t.Value.ToLocalTime().ToString("HH:mm") : "-";

            // Sunrise and sunset: the upper limb on the horizon, with refraction (-0.833°).
            var sun = RiseSet(d => Altitude(SunLongitude(d), 0, d, coo) + 0.833, from);
            lblSunrise.Text = Time(sun.rise);
            lblSunset.Text = Time(sun.set);
            if (sun.rise.HasValue && sun.set.HasValue && sun.set > sun.rise)
                lblDaylength.Text = (sun.set.Value - sun.rise.Value).ToString(@"h\:mm");

            // Moon: parallax, refraction and radius together lift the horizon by 0.125°.
            var moon = RiseSet(d => { var m = MoonEcliptic(d); return Altitude(m.lon, m.lat, d, coo) - 0.125; }, from);
            lblMoonrise.Text = Time(moon.rise);
            lblMoonset.Text = Time(moon.set);

            // Lit part of the moon at noon from the elongation; waxing while the moon is east of the sun.
            double noon = (from.AddHours(12) - J2000).TotalDays;
            var mn = MoonEcliptic(noon);
            double elongation = (mn.lon - SunLongitude(noon)) * Deg;
            double lit = (1 - Math.Cos(mn.lat * Deg) * Math.Cos(elongation)) / 2;
            lblMoon.Text = $"{lit * 100:0} %, " + (Math.Sin(elongation) > 0 ? "waxing" : "waning");
        }

        #region Sun and moon

        const double Deg = Math.PI / 180;
        static readonly DateTime J2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Ecliptic longitude of the sun in degrees, d days after J2000.
        /// </summary>
        static double SunLongitude(double d)
        {
            double g = (357.529 + 0.98560028 * d) * Deg;
            return 280.459 + 0.98564736 * d + 1.915 * Math.Sin(g) + 0.020 * Math.Sin(2 * g);
        }

        /// <summary>
        /// Ecliptic longitude and latitude of the moon in degrees, d days after J2000 (the largest
        /// periodic terms).
        /// </summary>
        static (double lon, double lat) MoonEcliptic(double d)
        {
            double m = (134.963 + 13.064993 * d) * Deg;     // moon's mean anomaly
            double ms = (357.529 + 0.98560028 * d) * Deg;   // sun's mean anomaly
            double e = (297.850 + 12.190749 * d) * Deg;     // mean elongation
            double f = (93.272 + 13.229350 * d) * Deg;      // argument of latitude
            double lon = 218.316 + 13.176396 * d + 6.289 * Math.Sin(m) + 1.274 * Math.Sin(2 * e - m) + 0.658 * Math.Sin(2 * e)
                + 0.214 * Math.Sin(2 * m) - 0.186 * Math.Sin(ms) - 0.114 * Math.Sin(2 * f);
            return (lon, 5.128 * Math.Sin(f));
        }

        /// <summary>
        /// Altitude in degrees above the horizon at 'at' of a body at ecliptic lon/lat (degrees),
        /// d days after J2000.
        /// </summary>
        static double Altitude(double lon, double lat, double d, Coordinate at)
        {
            double eps = (23.439 - 0.00000036 * d) * Deg;
            lon *= Deg;
            lat *= Deg;
            double ra = Math.Atan2(Math.Sin(lon) * Math.Cos(eps) - Math.Tan(lat) * Math.Sin(eps), Math.Cos(lon));
            double dec = Math.Asin(Math.Sin(lat) * Math.Cos(eps) + Math.Cos(lat) * Math.Sin(eps) * Math.Sin(lon));
            // Hour angle from the sidereal time at Greenwich plus the longitude.
            double ha = (280.46062 + 360.98564737 * d + at.Longitude) * Deg - ra;
            double phi = at.Latitude * Deg;
            return Math.Asin(Math.Sin(phi) * Math.Sin(dec) + Math.Cos(phi) * Math.Cos(dec) * Math.Cos(ha)) / Deg;
        }

        /// <summary>
        /// The first rise and set within 24 hours from 'from' (UTC): where altitude (a function of
        /// the days after J2000, zero on the horizon) changes sign, searched in 10 minute steps and
        /// interpolated. Null when the body does not rise or set that day.
        /// </summary>
        static (DateTime? rise, DateTime? set) RiseSet(Func<double, double> altitude, DateTime from)
        {
            DateTime? rise = null, set = null;
            double a0 = altitude((from - J2000).TotalDays);
            for (int i = 1; i <= 144; i++)
            {
                double a1 = altitude((from.AddMinutes(10 * i) - J2000).TotalDays);
                if ((a0 < 0) != (a1 < 0))
                {
                    var t = from.AddMinutes(10 * (i - 1 + a0 / (a0 - a1)));
                    if (a1 >= 0)
                        rise = rise ?? t;
                    else
                        set = set ?? t;
                }
                a0 = a1;
            }
            return (rise, set);
        }

        #endregion

        /// <summary>
        /// Called when the tab comes on screen: the times at the position now.
        /// </summary>
        public void Show()
        {
            if (Content != null)
                UpdateAstro();
        }

        public void Help()
        {
        }

        public IMarkEx Markex { get; set; }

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
