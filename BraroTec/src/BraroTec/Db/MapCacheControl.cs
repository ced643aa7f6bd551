/*
 * Provides the cache tab for a map mark: a picker for how map tiles are fetched, a button that
 * clears the tile cache, a button that shows the cache size, and a status label. InitView builds
 * the controls once and takes the map from Markex.Mark, so Markex must be set before it is called.
 * Show copies the map's server and cache settings into the picker. Save writes the picked mode
 * back as bits of map.Flags. Offline maps hide the picker and keep their flags unchanged.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Geo;
using BraroTec.Helper;

namespace BraroTec.Db {
  public class MapCacheControl : ContentPage, ITabbedPageControl {
    private OptionPicker<int> pickCache;
    private Label txtCache;
    private MapItem map;

    public IMarkEx Markex { get; set; }
    private bool Dirty { get; set; }

    public MapCacheControl() {
      Title = "Cache";
      Icon = (FileImageSource)HelperXF.IconFileName("cache");
    }

    public void InitView() {
      if (Content == null) {
        // Markex.Mark is read as a MapItem here, and Show, Save and both button handlers rely on
        // this field afterwards.
        map = Markex.Mark as MapItem;
        StackLayout stk = new StackLayout { Orientation = StackOrientation.Vertical };
        stk.Padding = new Thickness(10);
        pickCache = new OptionPicker<int>("Cache mode", 80, 220);
        pickCache.ValueLabels = new List<string>() { AppResources.ParameterMapAutorefresh, AppResources.ParameterServerOnly, AppResources.ParameterCacheServer, AppResources.ParameterCacheOnly};
        // The values 1 to 4 match the four labels above in order, and Show and Save use the same
        // numbers.
        pickCache.Values = new List<int> { 1, 2, 3, 4};
        stk.Children.Add(pickCache);
        Button btnDelete = new Button { Text = AppResources.TextClearCache, HorizontalOptions = LayoutOptions.Start };
        btnDelete.Clicked += btnClearCache_Clicked;
        stk.Children.Add(btnDelete);
        Button btnInfo = new Button { Text = "Tiles Info", HorizontalOptions = LayoutOptions.Start };
        btnInfo.Clicked += btnTilesInfo_Clicked;
        stk.Children.Add(btnInfo);
        txtCache = new Label { Style = Styles.QvmTextLabelStyle, Text = "", HorizontalOptions = LayoutOptions.Start };
        stk.Children.Add(txtCache);
        Content = stk;
        Show();
      }
    }

    void btnTilesInfo_Clicked(object sender, EventArgs e) {
      try {
        long bytes;
        string mapcachename = App.AllMyData.GetMapCacheName(map.Name, out bytes);
        // A size of zero counts as no cache, so the tile count is only read when the cache file
        // holds data.
        if (bytes > 0) {
          txtCache.Text = string.Format("{0}\n{1}, {2} tiles.", Path.GetFileName(mapcachename), Units.FormatSizeMem(bytes, Units.eSizeUnit.Megabytes), App.AllMyData.GetMapCache(map.Name).CountTiles);
        } else {
          txtCache.Text = "No cache";
        }
      } catch (Exception ex) {
        HelperXF.ShowExceptionMessage(ex);
      }
    }

    async void btnClearCache_Clicked(object sender, EventArgs e) {
      try {
        long bytes;
        string mapcachename = App.AllMyData.GetMapCacheName(map.Name, out bytes);
        if (bytes > 0) {
          // Deletion needs a confirmation; cancelling leaves the tiles and the label as they are.
          var answer = await HelperXF.CurrentPage.DisplayAlert("", AppResources.TextClearCache, AppResources.DialogYes, AppResources.DialogCancel);
          if (answer) {
            App.AllMyData.GetMapCache(map.Name).DeleteAllTiles();
            // Reuses the info handler to refresh the label; it ignores its sender and arguments,
            // so passing nulls works.
            btnTilesInfo_Clicked(null, null);
          }
        } else {
          txtCache.Text = "No cache";
        }
      } catch (Exception ex) {
        HelperXF.ShowExceptionMessage(ex);
      }
    }

    public void Show() {
      // The first matching case wins, so automatic refresh takes precedence over the separate
      // server and cache settings.
      if (!map.IsOfflineMap) {   // not an offline map
        if (map.UseServerAuto) {
          pickCache.SelectedItem = 1;
        } else if (map.UseServer && !map.UseCache) {
          pickCache.SelectedItem = 2;
        } else if (map.UseServer && map.UseCache) {
          pickCache.SelectedItem = 3;
        } else if (!map.UseServer && map.UseCache) {
          pickCache.SelectedItem = 4;
        }
      } else {
        pickCache.IsVisible = false;
      }
    }

    public bool Save() {
      // Nothing is written if the tab was never built, because the picker does not exist yet.
      if (Content != null) {
        if (!map.IsOfflineMap) {
          // not an offline map:
          int f = map.Flags;
          // All three mode bits are cleared before at most one is set again, so mode 3 (server
          // plus cache) is stored as none of them; e.g. Flags 4097 with mode 2 picked becomes 1
          // and then 8193.
          HelperX.FlagClear(ref f, 4096);
          HelperX.FlagClear(ref f, 8192);
          HelperX.FlagClear(ref f, 16384);
          if (pickCache.SelectedItem == 1) {
            HelperX.FlagSet(ref f, 4096);
          } else if (pickCache.SelectedItem == 2) {
            HelperX.FlagSet(ref f, 8192);
          } else if (pickCache.SelectedItem == 4) {
            HelperX.FlagSet(ref f, 16384);
          }
          map.Flags = f;
        }
      }
      return true;
    }

    public void Help() {
    }

    public async Task<bool> DoCommand(eTabbedPageCommand cmd) {
      // No tab commands are handled here, so this always reports false.
      return false;
    }
  }
}
