/*
 * Prefetches map tiles into the local cache for one map: it builds a tile list from a zoom range
 * and a region, then downloads the tiles one at a time. CalculateTiles runs whenever a zoom
 * stepper, the radius entry or the region picker changes. It rebuilds the shared tiles list, sets
 * z1, z2 and r_meter, and enables Start only when the count is above zero and under the limit.
 * btnOk_Clicked saves those values to App.Settings and passes each tile to WebTiles.DownloadTile.
 * The downloading flag is shared with OnDisappearing, which clears it so that leaving the page
 * stops the loop after the current tile.
 */
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Tiles;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Db
{
    public class CacheFillPage : ContentPage, ITabbedPageControl
    {
        public string IconName { get; } = "download";

        private Button btnOk;
        private EntryEx txtRadius;
        private ProgressBar progressBar;
        private Label txtTiles;
        private Stepper txtMinZoom;
        private Stepper txtMaxZoom;
        private Label lblMinZoom;
        private Label lblMaxZoom;
        private OptionPicker<int> pickWhere;
        /// <summary>
        /// Built by CalculateTiles and used by btnOk_Clicked; a full recalculation clears and
        /// refills it, and a skipped recalculation leaves it as it was.
        /// </summary>
        private List<WebTile> tiles;
        /// <summary>
        /// z1 and z2 are the ordered zoom range and r_meter is the parsed radius; CalculateTiles
        /// sets all three and Start saves them to settings. z2_prev holds the max zoom of the last
        /// full recalculation.
        /// </summary>
        private int z1, z2, z2_prev, r_meter;
        /// <summary>
        /// True while the download loop runs; OnDisappearing clears it to stop the loop, and its
        /// value after the loop tells success from cancellation.
        /// </summary>
        private bool downloading;

        private MapItem _map;

        public CacheFillPage(IMarkEx mapex)
        {
            Title = AppResources.TextCacheFill;
            // The mark is expected to be a MapItem; InitView and btnOk_Clicked later read its
            // name, URL, parameters and zoom range.
            _map = mapex.Mark as MapItem;
            tiles = new List<WebTile>();
            Markex = mapex;
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }

        public IMarkEx Markex { get; set; }
        public event OnDirtyDelegate OnDirty;

        /// <summary>
        /// No tab commands are handled here, so every command gets false.
        /// </summary>
        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return false;
        }

        public void Help()
        {
        }

        /// <summary>
        /// Builds the form only on the first call, while Content is still null; later calls keep
        /// the existing controls and their values.
        /// </summary>
        public void InitView()
        {
            if (Content == null)
            {
                var g = new Grid { Padding = new Thickness(10) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Row counter: each ++i moves to the next of the nine auto-height rows, and the 0,
                // 2 column arguments make a view span both columns.
                int i = -1;
                g.Children.Add(new Label { Text = _map.Name, Style = Styles.QvmTextLabelStyleAccent }, 0, 2, ++i, i + 1);
                // The 80 is passed on as the task slider's minimum percentage while the radius
                // entry has focus (see EntryEx).
                txtRadius = new EntryEx(80) { Text = App.Settings.CacheFillRadius.ToString(), Keyboard = Keyboard.Numeric, WidthRequest = 100, HorizontalOptions = LayoutOptions.Start };
                // Every keystroke triggers a full recalculation; text that is not a number falls
                // back to a 10 m radius there.
                txtRadius.TextChanged += (s, e) => { CalculateTiles(); };
                pickWhere = new OptionPicker<int>("", 0);
                pickWhere.ValueLabels = new List<string> { AppResources.TextMapDetail, AppResources.CacheFillAroundMarks };
                // 0 selects the visible map area and 1 the area around loaded waypoints, tracks
                // and routes; CalculateTiles branches on these same values.
                pickWhere.Values = new List<int> { 0, 1 };
                pickWhere.SelectedItem = App.Settings.CacheFillMode;
                pickWhere.OnNewValue += (newvalue) =>
                {
                    App.Settings.CacheFillMode = newvalue;
                    // The radius applies only in mode 1, so the entry is enabled only then.
                    txtRadius.IsEnabled = newvalue == 1;
                    CalculateTiles();
                };
                g.Children.Add(pickWhere, 1, ++i);
                g.Children.Add(new Label { Text = $"Region to cache", Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, i);
                int lmin = App.Settings.CacheFillZmin;
                // The saved zoom is clipped against this map's own zoom bounds before it becomes
                // the stepper value.
                HelperX.Clip(ref lmin, _map.MinZoomLevel, _map.MaxZoomLevel);
                txtMinZoom = new Stepper { Increment = 1, Minimum = _map.MinZoomLevel, Maximum = _map.MaxZoomLevel, Value = lmin, HorizontalOptions = LayoutOptions.Start };
                // The handler is attached after Value is set in the initializer, so no
                // recalculation runs before the labels and the other stepper exist.
                txtMinZoom.ValueChanged += (s, e) => { CalculateTiles(); };
                lblMinZoom = new Label { Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center };
                g.Children.Add(lblMinZoom, 0, ++i);
                g.Children.Add(txtMinZoom, 1, i);
                g.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, i);
                int lmax = App.Settings.CacheFillZmax;
                HelperX.Clip(ref lmax, _map.MinZoomLevel, _map.MaxZoomLevel);
                txtMaxZoom = new Stepper { Increment = 1, Minimum = _map.MinZoomLevel, Maximum = _map.MaxZoomLevel, Value = lmax, HorizontalOptions = LayoutOptions.Start };
                txtMaxZoom.ValueChanged += (s, e) => { CalculateTiles(); };
                lblMaxZoom = new Label { Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center };
                g.Children.Add(lblMaxZoom, 0, ++i);
                g.Children.Add(txtMaxZoom, 1, i);
                g.Children.Add(txtRadius, 1, ++i);
                g.Children.Add(new Label { Text = "Radius meter", Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, i);
                progressBar = new ProgressBar { HeightRequest = 10 };
                g.Children.Add(progressBar, 0, 2, ++i, i + 1);
                g.Children.Add(txtTiles = new Label { Text = $"tiles to load", Style = Styles.QvmTextLabelStyleAccent }, 0, 2, ++i, i + 1);
                g.Children.Add(btnOk = new Button { Text = $"Start", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start }, 0, ++i);
                btnOk.Clicked += btnOk_Clicked;
                // The first count runs only after every control that CalculateTiles uses has been
                // created.
                CalculateTiles();
                Content = new ScrollView { Content = g };
            }
        }
        public bool Save()
        {
            return true;
        }

        public void Show()
        {
        }

        /// <summary>
        /// A running download ends when the page is left: the loop checks downloading after each
        /// tile and breaks.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            downloading = false;
            App.HelperOS.KeepScreenOn = false;
        }

        /// <summary>
        /// Downloads every tile in the list from the last CalculateTiles and updates the progress
        /// bar and status text for each tile.
        /// </summary>
        private async void btnOk_Clicked(object sender, System.EventArgs e)
        {
            // The current form values are stored first, so the page shows them again the next time
            // it is built.
            App.Settings.CacheFillZmin = z1;
            App.Settings.CacheFillZmax = z2;
            App.Settings.CacheFillRadius = r_meter;

            var cache_vm = App.AllMyData.GetMapCache(_map.Name);
            string mapurl = _map.Url;

            // Only the first comma-separated parameter is used; it replaces the {3} placeholder in
            // the URL template.
            if (_map.Params != null)
            {
                string[] sv = _map.Params.Split(',');
                mapurl = mapurl.Replace("{3}", sv[0]);
            }

            WMSTile wms = null;
            // A case-insensitive match on service=wms switches to WMS requests; a {4} placeholder
            // is passed on as the isBing flag.
            if (mapurl.ToLower().Contains("service=wms"))
            {
                wms = new WMSTile(mapurl);
            }

            bool isBing = mapurl.ToLower().Contains("{4}");

            // Busy locks the picker, steppers and Start; the radius entry is disabled separately
            // because Busy does not touch it.
            Busy(true);
            txtRadius.IsEnabled = false;
            downloading = true;
            App.HelperOS.KeepScreenOn = true;

            double done = 0;
            int errcount = 0;

            foreach (var wt in tiles)
            {
                // Progress counts the tiles handled before this one, so it runs from 0 to (n-1)/n;
                // for example, 4 tiles show 0, 0.25, 0.5 and 0.75.
                progressBar.Progress = done / tiles.Count;
                string error = await WebTiles.DownloadTile(wt, mapurl, cache_vm, true, wms, isBing);

                // A null or empty result counts as success; any other string is shown as the
                // status and counted as an error, and the loop goes on with the next tile.
                if (string.IsNullOrEmpty(error))
                    txtTiles.Text = $"Downloading {done} / {tiles.Count}";
                else
                {
                    txtTiles.Text = error;
                    errcount++;
                }
                // Checked after each download, so a cancel from OnDisappearing takes effect once
                // the current tile finishes.
                if (!downloading)
                    break;
                done++;
            }
            Busy(false);
            txtRadius.IsEnabled = App.Settings.CacheFillMode == 1;

            // downloading is still true only if the loop ran to the end, which picks the success
            // text over the cancelled text.
            txtTiles.Text = (downloading ? AppResources.TextSuccess : AppResources.TextCancelled);
            downloading = false;

            if (errcount > 0)
                txtTiles.Text += ", tiles with download errors: " + errcount;

            App.HelperOS.KeepScreenOn = false;
        }

        /// <summary>
        /// Turns the picker, both steppers and Start off or on, and resets the progress bar in both
        /// cases.
        /// </summary>
        void Busy(bool busy)
        {
            pickWhere.IsEnabled = !busy;
            txtMinZoom.IsEnabled = !busy;
            txtMaxZoom.IsEnabled = !busy;
            btnOk.IsEnabled = !busy;
            progressBar.Progress = 0;
        }

        /// <summary>
        /// Rebuilds the tile list for the current settings and reports its size; it contains no
        /// await, so it finishes before control returns to the caller.
        /// </summary>
        async void CalculateTiles()
        {
            const int maxtiles = 10000;
            int length = 0;
            int count = 0;
            string info = string.Empty;

            Busy(true);
            txtTiles.Text = $"calculating tiles ...";

            // The two steppers may be set in either order; for example, min 14 and max 12 give z1
            // = 12 and z2 = 14.
            z1 = (int)Math.Min(txtMinZoom.Value, txtMaxZoom.Value);
            z2 = (int)Math.Max(txtMinZoom.Value, txtMaxZoom.Value);
            lblMinZoom.Text = "Zoon Min " + z1.ToString();
            lblMaxZoom.Text = "Zoon Max " + z2.ToString();

            // Raising the max zoom while the list is over a quarter of the limit skips the rebuild
            // and estimates four times the current count, as each extra level roughly quadruples
            // the tiles. For example, 3000 tiles give 12000, which reaches the limit and disables
            // Start. z2_prev stays the same, so further raises are also skipped until z2 returns
            // to or below it.
            if (z2 > z2_prev && tiles.Count * 4 > maxtiles)
            {
                // zoom level back off kills cpu if large amoounts of tiles are in list
                length = tiles.Count * 4;
            }
            else
            {
                z2_prev = z2;
            }

            // length is still 0 unless the estimate above was used, so this branch does the real
            // rebuild.
            if (length == 0)
            {
                tiles.Clear();

                if (App.Settings.CacheFillMode == 1 || App.Settings.CacheFillMode == 2)
                {
                    // The radius is parsed only in the marks modes; an empty or non-numeric entry
                    // falls back to 10.
                    if (!int.TryParse(txtRadius.Text, out r_meter))
                        r_meter = 10;

                    // create waypoint tilelist
                    Segment s = new Segment();
                    foreach (IMarkEx mex in BraroTec.Maps.MapPage.GetLoadedMarks(eDatatypes.Waypoint, false))
                        s.Add(mex.Mark as Waypoint);

                    // Waypoints
                    if (s.Count > 0)
                    {
                        // Each zoom level adds its own tiles; once the list passes the limit, the
                        // remaining levels are skipped.
                        for (int z = z1; z <= z2; z++)
                        {
                            // get tilesize for this zoomlevel and radius in meter
                            double tilewidth = WebTiles.GetTileWidthMeter(z, s[0].Lat);
                            // Grid size is the radius divided by the tile width, truncated; for
                            // example, 500 m over a 150 m tile gives 3. The first waypoint's
                            // latitude is used for all waypoints.
                            int gridsize = (int)((double)r_meter / tilewidth);
                            tiles.AddRange(WebTiles.TileListPoints(s, z, gridsize));
                            if (tiles.Count > maxtiles)
                                break;
                        }
                    }
                    info = ", " + s.Count + " WPs";

                    // route/track
                    Segments ss = new Segments();
                    if (App.Settings.CacheFillMode == 1)
                    {
                        foreach (IMarkEx mex in BraroTec.Maps.MapPage.GetLoadedMarks(eDatatypes.Track, false))
                            ss.AddRange((mex as TrackEx).Track);
                        foreach (IMarkEx mex in BraroTec.Maps.MapPage.GetLoadedMarks(eDatatypes.Route, false))
                            ss.AddRange((mex as RouteEx).Track);
                    }
                    else if (App.Settings.CacheFillMode == 1)
                    {
                        if (App.NaviHelper.ActiveRoute != null)
                            ss.AddRange(App.NaviHelper.ActiveRoute.Track);
                        else
                            info = "No active route, start navigating first";
                    }

                    foreach (Segment s1 in ss)
                    {
                        for (int z = z1; z <= z2; z++)
                        {
                            // get tilesize for this zoomlevel and radius in meter
                            if (s1.Count > 0)
                            {
                                double tilewidth = WebTiles.GetTileWidthMeter(z, s1[0].Lat);
                                int gridsize = (int)((double)r_meter / tilewidth);
                                // The remaining budget, the limit minus the tiles already listed,
                                // is passed on; break leaves only this segment's zoom loop, and
                                // later segments still run.
                                tiles.AddRange(WebTiles.TileListPolyline(s1, z, gridsize, maxtiles - tiles.Count));
                                if (tiles.Count > maxtiles)
                                    break;
                            }
                        }
                    }
                    // This replaces the waypoint text set above, so the status shows only the
                    // track and route count.
                    info = ", " + ss.Count + " Tracks/Routes";
                }
                else
                {
                    // add all tiles in selected mapdetail
                    LocationArea mapdetail = BraroTec.Maps.MapPage.CurrentVisibleMapDetail;

                    for (int z = z1; z <= z2; z++)
                    {
                        if (tiles.Count > maxtiles)
                            break;

                        // A level's count is checked before its tiles are built. If it would pass
                        // the limit, the loop stops and count keeps its value, so length reports
                        // the would-be total; for example, 8000 listed plus 4000 gives 12000 and
                        // the limit message.
                        count = WebTiles.TileListAreaCount(mapdetail, z);
                        if (tiles.Count + count > maxtiles)
                            break;

                        // Reset once the level is actually added, so length does not count those
                        // tiles twice.
                        count = 0;
                        tiles.AddRange(WebTiles.TileListArea(mapdetail, z, 0, maxtiles));
                    }
                }
                length = tiles.Count + count;
            }
            Busy(false);

            // Any length at or over the limit, real or estimated, blocks the download.
            if (length >= maxtiles)
            {
                txtTiles.Text = string.Format(AppResources.CacheFillLimit, maxtiles) + info;
                btnOk.IsEnabled = false;
            }
            else
            {
                txtTiles.Text = string.Format(AppResources.CacheTilesToLoad, length) + info;
                btnOk.IsEnabled = length > 0;
            }
        }
    }
}
