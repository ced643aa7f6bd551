/*
 * Shows loaded map content as a list in seven categories: maps, GPS online logs, shared locations,
 * other tracks, routes, saved waypoints and unsaved waypoints. Each non-empty category gets a
 * header row, which is a placeholder mark with a category ID and a count text. The category's
 * marks are listed under the header only while that category is the expanded one. Tapping a header
 * toggles expansion and rebuilds the list, and tapping a mark centres the map on it. Row buttons
 * call MapContentButtonClicked, which removes or hides one mark or every mark of a header's
 * category.
 */
using BraroTec.Helper;
using BraroTec.License;
using BraroTec.Maps;
using BraroTec.Tasks;
using LanraVia.Db;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Localization;
using LanraVia.Pois;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace BraroTec.Tasks;

// [entity1]
//     [type1]
//         [instance1]
//         [instance2]
//     [type2]
//         [instance1]
//         [instance2]
// [entity2]

public class ProjectManagerTaskControl : Xamarin.Forms.Frame
{
    private ListView lstMarks;
    /// <summary>
    /// Category ID (1 to 7) whose marks are listed under its header, or 0 when none is expanded. It
    /// is static, so all instances share it and it survives recreating the control.
    /// </summary>
    private static long _expandedDatatype = 0;
    /// <summary>
    /// Rows bound to the list: one header per non-empty category, plus the marks of the expanded
    /// category.
    /// </summary>
    private List<IMarkEx> _markList;


    public ProjectManagerTaskControl()
    {
        HasShadow = false;
        Padding = 0;

        // ListView
        lstMarks = new ListView();
        lstMarks.ItemTemplate = new DataTemplate(typeof(PMListviewItem));
        lstMarks.ItemTapped += lstMarks_ItemTapped;
        lstMarks.BackgroundColor = HelperXF.AppthemeBackcolor;
        // Set on the PMListviewItem type rather than on an item, so a control constructed later
        // replaces this handler.
        PMListviewItem.MapContentButtonProc = MapContentButtonClicked;

        Content = lstMarks;
    }
    public void Refresh()
    {
        InitMarkList();
    }

    /// <summary>
    /// The list is filled before the licence check, so without the PM function it stays visible but
    /// disabled.
    /// </summary>
    public async void OnAppearing()
    {
        Refresh();

        if (!await AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.PM, true))
        {
            Content.IsEnabled = false;
        }
    }

    /// <summary>
    /// Rebuilds all rows. Each block's id must match the case of the same number in
    /// GetMarksUnsorted. A header is Hidden only when all its marks are hidden. For example, 3
    /// tracks in GpsOnlineLogs give a header reading "3 Gps track logs...". lstMarks_ItemTapped and
    /// MapContentButtonClicked treat a row with a null Viewmodel as a header and read its ID as the
    /// category.
    /// </summary>
    private void InitMarkList()
    {
        _markList = new List<IMarkEx>();
        List<IMarkEx> marks;
        eDatatypes datatype;
        string strend = "...";

        datatype = eDatatypes.Map;
        long id = 1;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            // Header row for the category. Its own MapItem is empty; only Name2, Hidden and ID are
            // used.
            _markList.Add(new MapEx(new MapItem(), null) { Name2 = DbHelper.CountRecords(datatype, marks.Count) + strend, Hidden = hidden, ID = id });
            // Only one category at a time has its marks appended after its header.
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        datatype = eDatatypes.Track;
        id = 2;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new TrackEx(new Track(), null) { Name2 = marks.Count.ToString() + " Gps track logs" + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        // Shared locations
        datatype = eDatatypes.Track;
        id = 3;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new TrackEx(new Track(), null) { Name2 = marks.Count.ToString() + " Shared" + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        datatype = eDatatypes.Track;
        id = 4;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new TrackEx(new Track(), null) { Name2 = DbHelper.CountRecords(datatype, marks.Count) + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        datatype = eDatatypes.Route;
        id = 5;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new RouteEx(new Route(), null) { Name2 = DbHelper.CountRecords(datatype, marks.Count) + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        datatype = eDatatypes.Waypoint;
        id = 6;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new WaypointEx(new Waypoint(), null) { Name2 = DbHelper.CountRecords(datatype, marks.Count) + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }

        datatype = eDatatypes.Waypoint;
        id = 7;
        marks = GetMarks(id);
        if (marks.Count > 0)
        {
            var hidden = marks.TrueForAll(x => x.Hidden == true);
            _markList.Add(new WaypointEx(new Waypoint(), null) { Name2 = marks.Count.ToString() + " unsaved Pois" + strend, Hidden = hidden, ID = id });
            if (_expandedDatatype == id)
            { _markList.AddRange(marks); }
        }
        UpdateMarkList();
    }

    private void UpdateMarkList()
    {
        // Clearing first makes the ListView rebind even when _markList is the same List instance,
        // as when UpdateMarkList runs after hiding without a rebuild.
        lstMarks.ItemsSource = null;
        lstMarks.ItemsSource = _markList;
    }

    private void lstMarks_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        // Reads the selected row; a header is recognised by its null Viewmodel.
        var rec = (lstMarks.SelectedItem as IMarkEx);
        if (rec != null)
        {
            if (rec.Viewmodel == null)
            {
                var id = rec.ID;
                // Tapping the expanded header collapses it, and tapping another header switches
                // the expansion to that category.
                if (id == _expandedDatatype)
                {
                    _expandedDatatype = 0;
                }
                else
                {
                    _expandedDatatype = id;
                }
                InitMarkList();
            }
            else
            {
                // make sure the map shows the showed mark.
                MapPage.SetCursorAndCenter(rec.Startpoint);
            }
        }
    }

    List<IMarkEx> GetMarks(long id)
    {
        // Drops internal marks, then sorts by Rating, highest first, then by Name. For example,
        // (5,"B"), (5,"A"), (3,"C") become A, B, C.
        return GetMarksUnsorted(id).Where(m => m.IsInternal() == false).OrderByDescending(m => m.Mark.Rating).ThenBy(m => m.Mark.Name).ToList();
    }
    List<IMarkEx> GetMarksUnsorted(long id)
    {
        // Maps a category ID to the loaded marks of that category. An ID outside 1 to 7 gives an
        // empty list.
        switch (id)
        {
            case 1: return MapPage.GetLoadedMarks(eDatatypes.Map, true);
            case 2: return MapPage.GetLoadedMarks(eDatatypes.Track, true).Where(m => m.Viewmodel == App.AllMyData.GpsOnlineLogs).ToList();
            case 3: return MapPage.GetLoadedMarks(eDatatypes.Track, true).Where(m => m.Viewmodel == App.AllMyData.SharedLocations).ToList();
            // Takes every track that is in neither special collection, so each track falls into
            // exactly one of categories 2, 3 and 4.
            case 4: return MapPage.GetLoadedMarks(eDatatypes.Track, true).Where(m => m.Viewmodel != App.AllMyData.GpsOnlineLogs && m.Viewmodel != App.AllMyData.SharedLocations).ToList();
            case 5: return MapPage.GetLoadedMarks(eDatatypes.Route, true).Where(r => r.IsMeasurement() == false).ToList();
            // Saved waypoints have a positive Id and unsaved ones an Id of 0. A waypoint with a
            // negative Id appears in neither category.
            case 6: return MapPage.GetLoadedMarks(eDatatypes.Waypoint, true).Where(m => m.Mark.Id > 0).ToList();
            case 7: return MapPage.GetLoadedMarks(eDatatypes.Waypoint, true).Where(m => m.Mark.Id == 0).ToList();
        }
        return new List<IMarkEx>();
    }

    /// <summary>
    /// A header row stands for its whole category, so its marks are fetched again by ID. A real
    /// mark acts alone. A null markex leaves the list empty and returns.
    /// </summary>
    private async void MapContentButtonClicked(IMarkEx? markex, string button)
    {
        List<IMarkEx> lmx = new List<IMarkEx>();

        // we got the wrong markex (headline with counter), now we check al the markines in the list!!
        if (markex != null)
        {
            if (markex.Viewmodel == null)
            {
                lmx = GetMarks(markex.ID);
            }
            else
            {
                lmx.Add(markex);
            }
        }

        if (lmx?.Count == 0) return;

        switch (button)
        {
            case "remove":
                // Asks for confirmation only when more than one mark is affected.
                if (lmx.Count > 1)
                {
                    var selection = new Selection(lmx);
                    var doit = await HelperXF.AskYeyNo($"Remove {selection.ToString()} from map?" + "\n\nYou can always load them in map again from Datatase", "");
                    if (doit == false) return;
                }

                // Pause and Resume bracket the batch of map changes.
                MapPage.Pause();
                foreach (var m in lmx)
                {
                    // Each mark is taken off the map, marked not Visible and saved, so it stays
                    // unloaded until it is loaded again from the database.
                    MapPage.RemoveMark(m, false);
                    m.Mark.Visible = false;
                    await m.Save(false);
                }
                MapPage.Resume();
                // Other views are told about the visibility change, and the database page is
                // updated using the first mark before the list is rebuilt.
                DataChangedNotifier.Notify(WhatsChanging.Visibility, new Selection(lmx));
                Db.DatabasePage.UpdateListsIfChanges(lmx.FirstOrDefault());
                InitMarkList();
                break;
            case "hidden":
                MapPage.Pause();
                foreach (var m in lmx)
                {
                    // Every mark takes the tapped row's Hidden value, so a header applies its
                    // state to its whole category.
                    m.Hidden = markex.Hidden;
                    MapPage.HideMark(m, true);
                }
                MapPage.Resume();
                // The rows are rebound without regrouping, so a header's Hidden is recomputed only
                // on the next InitMarkList.
                UpdateMarkList();
                break;
        }
    }
}
