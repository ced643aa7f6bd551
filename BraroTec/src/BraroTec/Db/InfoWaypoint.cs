/*
 * Edits a waypoint's position and time in a two-column grid of labels and text entries for a
 * tabbed page. Show reads the waypoint from Markex, which must be a WaypointEx whose Mark is a
 * Waypoint. It fills the five entries from that waypoint and locks them all for a shared location.
 * Save parses the coordinate, altitude and time entries back into the same Waypoint and returns
 * false at the first entry that fails to parse; speed and course are only displayed. Markex has to
 * be set before either call.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanraVia.Geo;
using LanraVia.Db;
using LanraVia.Localization;
using BraroTec.Helper;

namespace BraroTec.Db
{
    public class InfoWaypoint : StackLayout, ITabbedPageControl
    {
        public IMarkEx Markex { get; set; }

        Entry txtDateTime;
        Entry txtCoordinate;
        Entry txtAlt;
        Entry txtCourse;
        Entry txtSpeed;

        public InfoWaypoint()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Now, let's fill our table with labels and editable entries.
            int r = -1;

            txtCoordinate = new Entry();
            grid.Children.Add(
                new Label { Text = AppResources.TextCoordinate, Style = Styles.QvmTextLabelStyle }, 0, ++r);
            // Left 0 and right 2 span both columns. Arguments are evaluated left to right, so ++r
            // gives top 1 and r + 1 gives bottom 2, one full row under the title label in row 0.
            grid.Children.Add(txtCoordinate, 0, 2, ++r, r + 1);

            txtAlt = new Entry();
            // Each entry is added before its label so that ++r advances once per pair, and the
            // label reuses r: altitude lands in row 2, speed in 3, course in 4 and time in 5.
            grid.Children.Add(txtAlt, 1, ++r);
            grid.Children.Add(
                new Label { Text = AppResources.ParameterAlt, Style = Styles.QvmTextLabelStyle }, 0, r);

            txtSpeed = new Entry();
            grid.Children.Add(txtSpeed, 1, ++r);
            grid.Children.Add(
                new Label { Text = AppResources.ParameterSpeed, Style = Styles.QvmTextLabelStyle }, 0, r);

            txtCourse = new Entry();
            grid.Children.Add(txtCourse, 1, ++r);
            grid.Children.Add(
                new Label { Text = AppResources.ParameterCourse, Style = Styles.QvmTextLabelStyle }, 0, r);

            txtDateTime = new Entry();
            grid.Children.Add(txtDateTime, 1, ++r);  
            grid.Children.Add(
                new Label { Text = AppResources.ParameterTime, Style = Styles.QvmTextLabelStyle }, 0, r);

            Children.Add(grid);
        }

        public void InitView() { }

        public void Show()
        {
            Waypoint wp = (this.Markex as WaypointEx).Mark as Waypoint;

            // Only times with a year after 2000 are shown; otherwise the entry keeps its current
            // text, which is empty at first.
            if (wp.Datetime.Year > 2000)
                txtDateTime.Text = wp.DatetimeLocal.ToString();
            txtCoordinate.Text = Coordinatesystems.ToStringCoo(wp.Coordinate);
            txtAlt.Text = Units.ToStringAlt(wp.Coordinate.Altitude, false);
            txtSpeed.Text = Units.ToStringSpeed(wp.Coordinate.Speed, false, false);
            txtCourse.Text = Units.ToStringCourse(wp.Coordinate.Course);

            // Nothing here re-enables the entries, so once locked they stay locked for this
            // control's lifetime.
            if ((this.Markex as WaypointEx).IsSharedLocation)
            {
                txtCoordinate.IsEnabled = false;
                txtAlt.IsEnabled = false;
                txtSpeed.IsEnabled = false;
                txtCourse.IsEnabled = false;
                txtDateTime.IsEnabled = false;
            }
        }

        public bool Save()
        {
            Waypoint wp = (this.Markex as WaypointEx).Mark as Waypoint;

            Coordinate coo = null;
            // A failed coordinate parse returns false before any field of the waypoint is changed.
            if (Coordinatesystems.TryParse(txtCoordinate.Text, out coo))
            {
                wp.Lat = coo.Latitude;
                wp.Lon = coo.Longitude;
            }
            else
            {
                return false;
            }

            double alt;
            // An empty altitude keeps the stored Alt. Unparsable text returns false after Lat and
            // Lon have already been written.
            if (Units.ParseAlt(txtAlt.Text, out alt))
            {
                wp.Alt = alt;
            }
            else if (!string.IsNullOrEmpty(txtAlt.Text))
            {
                return false;
            }

            DateTime dt;
            // DateTime.TryParse uses the current culture, and ToUniversalTime treats an
            // unspecified kind as local time, matching the local time that Show displays.
            if (DateTime.TryParse(txtDateTime.Text, out dt))
            {
                wp.Datetime = dt.ToUniversalTime();
            }
            else if (!string.IsNullOrEmpty(txtDateTime.Text))
            {
                return false;
            }

             // Reached only when every parse succeeded or its entry was empty, so the counter
             // advances once per successful save.
             if (wp.MobSaveAutoIncrement)
            {
                App.Settings.MobNameNextNumber++;
            }

            return true;
        }

        public void Help()
        {
        }

        /// <summary>
        /// Handles no command: the result is false for every value of cmd.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }
    }
}
