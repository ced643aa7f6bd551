/*
 * Lists a route's waypoints, either as normal rows or as roadbook image rows without separators
 * when the route's mark has flag 4096 set. Show fills the list from a clone of the route and sets
 * each item's Pos to its index. During navigation, UpdateList uses those Pos values to recompute
 * the remaining distances and drop maneuvers that have already been passed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LanraVia;
using LanraVia.Db;
using LanraVia.Sketch;
using Xamarin.Forms;

namespace BraroTec.Db {
  public class RouteWpsListView : ListView {
    private int _selectedIndex = -1;
    private int _pointIdx;
    private bool _isRb;
    private RouteEx _routeEx;
    private ObservableCollection<IMarkPoint> _maneuverList;

    public RouteWpsListView(RouteEx routeex) {
      _routeEx = routeex;
      HasUnevenRows = true;
      _isRb = _routeEx.Mark.Flags.IsFlagSet(4096);
      if (_isRb) {
        this.ItemTemplate = new DataTemplate(typeof(RoadbookRowListviewItem));
        this.SeparatorVisibility = SeparatorVisibility.None;
      } else
        this.ItemTemplate = new DataTemplate(typeof(RouteWpListviewItem));
    }

    internal void Show() {
      if (_isRb) {
        var wpsk = _routeEx.RWPs.FirstOrDefault(x => x.RbImage != null);
        if (wpsk != null) {
          int w, h;
          HelperX.GetPngSize(wpsk.RbImage, out w, out h);
          // Rows are scaled to the parent's width using the first waypoint that has a roadbook
          // image; e.g. a 600x200 image in a 300-wide parent gives delta 2 and a row height of
          // 100.
          var delta = ((double)w / ParentView.Width);
          RowHeight = (int)((double)h / delta);
        }
      }

      RouteEx routecopy = _routeEx.Clone as RouteEx;
      _maneuverList = new ObservableCollection<IMarkPoint>(routecopy.RWPs);
      for (int i = 0; i < _maneuverList.Count; i++) {
        _maneuverList[i].Pos = i;
      }

      this.ItemsSource = _maneuverList;
      if (_routeEx.Navi==null)
        UpdateList();
      else
        UpdateList(_routeEx.Navi.Status);
    }

    internal void UpdateList(LanraVia.Navi.NaviStatus status = null) {
      if (status != null) {
        // The first remaining item's Pos is its index in the full route, so i + first maps each
        // list entry back to _routeEx.RWPs.
        var first = _maneuverList[0].Pos;
        for (int i = 0; i < _maneuverList.Count; i++) {
          var wp = (RouteWaypoint)_maneuverList[i];
          var wp2 = _routeEx.RWPs[i + first];
          // Distance already travelled: e.g. 10000 m in total with 7000 m left gives 3000, so a
          // waypoint 5000 m into the route shows 2000.
          var dtrav = status.TotalDistMeter - status.DestDistMeter;
          wp.TotalMeters = wp2.TotalMeters - dtrav;
        }
        // Leading items are removed until the first one is the next maneuver, which is then
        // selected and scrolled to the top.
        while (_maneuverList[0].Pos < status.NextManeuverIndex) {
          _maneuverList.RemoveAt(0);
        }
        if (this.SelectedItem != _maneuverList[0]) {
          this.SelectedItem = _maneuverList[0];
          ScrollToSelected();
        }
      }
    }

    internal void SelectId(int rwpid, bool scrollto = true) {
      RouteWaypoint item = _routeEx.RWPs.Find(x => x.Id == rwpid);
      if (item != null) {
        // The index is taken from the route's full waypoint list and then used on the displayed
        // list.
        SelectedIndex = _routeEx.RWPs.IndexOf(item);
        if (scrollto)
          ScrollToSelected();
      }
    }

    internal int SelectedIndex {
      get {
        return _selectedIndex;
      }
      set {
        try {
          // An out-of-range index makes the indexer throw; the catch then clears the selection and
          // resets the index to -1.
          SelectedItem = _maneuverList[value];
          _selectedIndex = value;
        } catch(Exception) {
          SelectedItem = null;
          _selectedIndex = -1;
        }
      }
    }

    internal void ScrollToSelected() {
      if (SelectedItem != null) {
        ScrollTo(SelectedItem, ScrollToPosition.Start, false);
      }
    }
  }
}
