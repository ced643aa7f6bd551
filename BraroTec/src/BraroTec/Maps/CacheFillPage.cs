/*
 * Precomputes the list of map tiles to cache for one map, then downloads them into that map's
 * cache. The constructor builds the form from saved settings and wires the picker, radius and both
 * zoom steppers so their changes rerun CalculateTiles. CalculateTiles fills the shared tiles list
 * on a background task, either from the visible map area or around loaded marks, tracks and
 * routes. It enables Start only when the count is above zero and below a fixed limit.
 * btnOk_Clicked stores z1, z2 and r_meter back into settings and walks that same list, and
 * OnDisappearing clears the downloading flag to stop that loop.
 */
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using LanraVia.Tiles;
using BraroTec.Helper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Maps
{
    public class CacheFillPage : ContentPage
    {
        Button btnOk;
        Entry txtRadius;
        ProgressBar progressBar;
        Label txtTiles;
        Stepper txtMinZoom;
        Stepper txtMaxZoom;
        Label lblMinZoom;
        Label lblMaxZoom;

        OptionPicker<int> pickWhere;

        /// <summary>
        /// Filled by CalculateTiles and consumed in order by btnOk_Clicked; this list is the state
        /// the two share.
        /// </summary>
        List<WebTile> tiles;
        int z1;
        int z2;
        /// <summary>
        /// Last max zoom for which tiles were actually recalculated, used by CalculateTiles to
        /// estimate rather than recompute when the max zoom grows.
        /// </summary>
        int z2_prev;
        int r_meter;

        /// <summary>
        /// True while the download loop runs; clearing it makes the loop stop after the current
        /// tile, and its value after the loop picks the success or cancelled text.
        /// </summary>
        bool downloading = false;
        MapItem _map;

        public CacheFillPage(LanraVia.Db.MapEx mapex)
        {
            Title = AppResources.TextCacheFill;
            _map = mapex.Mark as MapItem;
            tiles = new List<WebTile>();

            Grid grid = new Grid
            {
                Padding = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Star}, 
                },
                RowDefinitions =
                {
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                     new RowDefinition{Height= GridLength.Auto},
                }
            };

            // Each ++row moves to the next grid row, so the controls land in rows 0 to 7 in the
            // order they are added.
            var row = -1;

            grid.Children.Add(new Label { Text = _map.Name, Style = Styles.QvmTextLabelStyleAccent }, 0, 2, ++row, row + 1);

            txtRadius = new Entry { Text = App.Settings.CacheFillRadius.ToString(), Keyboard = Keyboard.Numeric, WidthRequest = 100, HorizontalOptions = LayoutOptions.Start };
            txtRadius.TextChanged += (s, e) => CalculateTiles();


            pickWhere = new OptionPicker<int>("", 0);
            pickWhere.ValueLabels = new List<string> { AppResources.TextMapDetail, AppResources.CacheFillAroundMarks };
            pickWhere.Values = new List<int> { 0, 1 };
            pickWhere.OnNewValue += (newvalue) =>
            {
                App.Settings.CacheFillMode = newvalue;
                txtRadius.IsEnabled = newvalue == 1;
                // btnOk is still null when the constructor sets SelectedItem below, so the initial
                // selection does not run CalculateTiles before the labels and steppers exist.
                if (btnOk != null) CalculateTiles();
            };
            pickWhere.SelectedItem = App.Settings.CacheFillMode;
            grid.Children.Add(pickWhere, 1, ++row);
            grid.Children.Add(new Label { Text = "Region to cache", Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, row);

            var zmin = App.Settings.CacheFillZmin;
            // Saved zoom levels are clamped into the map's own range so each stepper Value lies
            // between its Minimum and Maximum.
            HelperX.Clip(ref zmin, _map.MinZoomLevel, _map.MaxZoomLevel);

            txtMinZoom = new Stepper{Increment = 1, Minimum = _map.MinZoomLevel, Maximum = _map.MaxZoomLevel, Value = zmin, HorizontalOptions = LayoutOptions.Start  };
            // The handler is attached after the initializer sets Value, so construction does not
            // trigger a calculation here; the constructor calls CalculateTiles once at the end
            // instead.
            txtMinZoom.ValueChanged += (s, e) => CalculateTiles();
            lblMinZoom = new Label {  Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center };
            grid.Children.Add(lblMinZoom, 0, ++row);
            grid.Children.Add(txtMinZoom, 1, row);
            grid.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, row);
            var zmax = App.Settings.CacheFillZmax;
            HelperX.Clip(ref zmax, _map.MinZoomLevel, _map.MaxZoomLevel);
            txtMaxZoom = new Stepper { Increment = 1, Minimum = _map.MinZoomLevel, Maximum = _map.MaxZoomLevel, Value = zmax, HorizontalOptions = LayoutOptions.Start };
            txtMaxZoom.ValueChanged += (s, e) => CalculateTiles();


            lblMaxZoom = new Label { Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center };
            grid.Children.Add(lblMaxZoom, 0, ++row);
            grid.Children.Add(txtMaxZoom, 1, row);
            grid.Children.Add(txtRadius, 1, ++row);

            grid.Children.Add(new Label { Text = "Radius meter", Style = Styles.QvmTextLabelStyle, VerticalOptions = LayoutOptions.Center }, 0, row);
            progressBar = new ProgressBar() { HeightRequest = 10 };
            grid.Children.Add(progressBar, 0, 2, ++row, row + 1);
            txtTiles = new Label { Style = Styles.QvmTextLabelStyleAccent, Text = "tiles to load" };
            grid.Children.Add(txtTiles, 0, 2, ++row, row + 1);

            btnOk = new Button { Text = "Start", VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.Start };
            btnOk.Clicked += btnOk_Clicked;
            grid.Children.Add(btnOk, 0, ++row);

            CalculateTiles();
            Content = new ScrollView { Content = grid };
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Makes a running download loop in btnOk_Clicked stop after its current tile.
            downloading = false;
            App.HelperOS.KeepScreenOn = false;
        }


        async void btnOk_Clicked(object sender, EventArgs e)
        {
            // Persists the values that produced the current tile list, as computed by
            // CalculateTiles, not the raw control contents.
            App.Settings.CacheFillZmin = z1;
            App.Settings.CacheFillZmax = z2;
            App.Settings.CacheFillRadius = r_meter;
            var cache_vm = App.AllMyData.GetMapCache(_map.Name);

            string mapurl = _map.Url;
            if (_map.Params != null)
            {
                // Only the first comma-separated parameter is used, substituted into the {3}
                // placeholder of the URL.
                var s = _map.Params.Split(',');
                mapurl = mapurl.Replace("{3}", s[0]);
            }
            WMSTile _wms = null;
            // A WMS service is detected by a case-insensitive substring of the URL; otherwise _wms
            // stays null.
            if (mapurl.ToLower().Contains("service=wms")) _wms = new WMSTile(mapurl);

            Busy(true);
            txtRadius.IsEnabled = false;
            downloading = true;
            App.HelperOS.KeepScreenOn = true;
            double c = 0;
            foreach (var tile in tiles)
            {
                // Progress is set before each download, so it reflects tiles finished so far; c is
                // a double, so 250 of 1000 gives 0.25 rather than 0.
                progressBar.Progress = c / tiles.Count;
                var t = await WebTiles.DownloadTile(tile, mapurl, cache_vm, true, _wms);
                // A non-null result from DownloadTile is shown as is; otherwise the running count
                // is displayed.
                txtTiles.Text = t ?? "Downloading " + c + " / " + tiles.Count;
                if (!downloading) { break; }
                c++;
            }
            Busy(false);
            txtRadius.IsEnabled = App.Settings.CacheFillMode == 1;

            // downloading is still true only if nothing cleared it during the loop, so it selects
            // the success or cancelled text.
            txtTiles.Text = downloading ? AppResources.TextSuccess : AppResources.TextCancelled;
            downloading = false;
            App.HelperOS.KeepScreenOn = false;
        }


        /// <summary>
        /// Toggles the picker, steppers and Start together and always resets the progress bar;
        /// txtRadius is set by the callers.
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
        /// Rebuilds tiles for the current settings and shows either the count or the limit message,
        /// with the controls disabled while the list is built on a background task.
        /// </summary>
        async void CalculateTiles()
        {
            int limit = 10000;
            int c = 0;
            int addlimit = 0;
            Busy(true);
            txtTiles.Text = "calculating tiles ...";
            // Min and max are taken across both steppers, so a min stepper set above the max still
            // gives an ascending range.
            z1 = (int)Math.Min(txtMinZoom.Value, txtMaxZoom.Value);
            z2 = (int)Math.Max(txtMinZoom.Value, txtMaxZoom.Value);

            lblMinZoom.Text = "Zoon Min " + z1;
            lblMaxZoom.Text = "Zoon Max " + z2;

            // Each extra zoom level roughly quadruples the tile count, so when the max zoom rises
            // and four times the current list already exceeds the limit, that product becomes the
            // count and nothing is recalculated; e.g. 3000 tiles give 12000 and the limit message.
            // z2_prev is left unchanged then.
            if (z2 > z2_prev && tiles.Count * 4 > limit) c = tiles.Count * 4; // only add a few times 
            else z2_prev = z2;

            if (c == 0)
                await Task.Run(() =>
            {
                tiles.Clear();
                if (App.Settings.CacheFillMode == 1)
                {
                    // The radius falls back to 10 meters when the text is not an integer.
                    if (!int.TryParse(txtRadius.Text, out r_meter)) r_meter = 10;
                    var segment = new Segment();
                    bool hasTracks;
                    foreach (var map in MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.mark, out hasTracks))
                    {
                        segment.Add(map.Mark as Waypoint);
                    }

                    if (segment.Count > 0)
                    {
                        for(int i=z1;i<=z2;i++)
                        {
                            var wid = WebTiles.GetTileWidthMeter(i, segment[0].Lat);
                            // The radius is converted to whole tiles at this zoom using the tile
                            // width at the first point's latitude, e.g. 500 m over 150 m tiles
                            // gives 3; radii under one tile width give 0.
                            var r = (int)((r_meter / wid));

                            tiles.AddRange(WebTiles.TileListPoints(segment, i, r, int.MaxValue));

                            // The limit is checked only after a whole zoom level is added, so the
                            // list can end above it, which then yields the limit message.
                            if (tiles.Count > limit) break;

                        }
                    }

                    Segments segments = new Segments();
                    foreach (var map in MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.track, out hasTracks))
                    {
                        segments.AddRange((map as TrackEx).Track);
                    }
                    foreach (var map in MapPage.GetLoadedMarks(EnumsConsts.eDatatypes.route, out hasTracks))
                    {
                        segments.AddRange((map as RouteEx).Track);
                    }

                    foreach (var sg in segments)
                    {
                        for(var i=z1;i<=z2;i++)
                        {
                            if (sg.Count > 0)
                            {
                                var wid = WebTiles.GetTileWidthMeter(i, sg[0].Lat);
                                var r = (int)((r_meter / wid));
                                tiles.AddRange(WebTiles.TileListPolyline(sg, i, r, limit));
                                if (tiles.Count > limit) break;
                            }
                        }
                    }

                }
                else
                {
                    var area = MapPage.CurrentVisibleMapDetail;
                    for(var i=z1; (i<=z2 && tiles.Count <= limit);i++)
                    {
                        // The area's tile count for this zoom is computed first, so a level that
                        // would push the total over the limit is never built.
                        addlimit = WebTiles.TileListAreaCount(area, i, 0);
                        // When the total would exceed the limit, addlimit keeps that count so c
                        // ends above the limit, e.g. 4000 tiles plus 7000 give 11000; otherwise it
                        // is reset so it does not inflate c.
                        if (tiles.Count + addlimit > limit)
                        {
                            break; // because :computer too slow on high zoom
                        }
                        else addlimit = 0;

                        tiles.AddRange(WebTiles.TileListArea(area, i, 0, limit));
                    }
                }
                // c carries the result out of the background task; when the estimate above was
                // taken this block does not run and c keeps that estimate.
                c = tiles.Count + addlimit;
            });

            Busy(false);
            // At or above the limit Start stays disabled; below it, Start is enabled only when
            // there is at least one tile.
            if (c >= limit)
            {
                txtTiles.Text = string.Format(AppResources.CacheFillLimit, limit);
                btnOk.IsEnabled = false;
            }
            else
            {
                txtTiles.Text = string.Format(AppResources.CacheTilesToLoad, c);
                btnOk.IsEnabled = c > 0;
            }

        }
    }
}
