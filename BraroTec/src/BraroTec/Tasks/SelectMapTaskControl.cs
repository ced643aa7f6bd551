/*
 * Offers one numbered picker per map slot that the account allows (MaxCountMapsOpen). Each picker
 * lists every map from all databases plus a "none" entry. Refresh reloads the map lists through
 * InitMaps, then builds the pickers, preselecting in slot i the i-th loaded map by layer order.
 * Changing a picker hides its previous map and shows the new one. Each change is saved and
 * reported to MapPage. A map already held by another picker is refused. Each slot's info button
 * opens the properties of its selected map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.Helper;
using LanraVia.Db;
using BraroTec.License;
using BraroTec.Maps;
using LanraVia.Localization;
using Xamarin.Forms;
using static BraroTec.Helper.StandardLayouts;

namespace BraroTec.Tasks
{
    public class SelectMapTaskControl : Frame
    {

        List<OptionPicker<MapEx>> _pickers;
        List<MapEx> _allMaps;
        List<MapEx> _visibleMaps;
        /// <summary>
        /// Placeholder entry with no database, always first in _allMaps; every comparison with it
        /// goes through IsSame.
        /// </summary>
        MapEx _noMap;

        public SelectMapTaskControl()
        {


            this.HasShadow = false;
            this.Padding = 0;
            Refresh();

        }

        /// <summary>
        /// Rebuilds the fields and all pickers from scratch; the earlier pickers and their handlers
        /// are dropped with the old content.
        /// </summary>
        public void Refresh()
        {
            InitMaps();
            var columnStack = StackLayoutColumn();
            _pickers = new List<OptionPicker<MapEx>>();

            var maxcount = AccountManager.ActualVersion.MaxCountMapsOpen;
            // Example: maxcount 3 with two loaded maps gives pickers "1" and "2" showing those
            // maps by layer order, and picker "3" showing none.
            for (int i = 0; i < maxcount; i++)
            {
                var button = new Button { ImageSource = HelperXF.ImageSourceFromResource("info") };
                button.ProperSize(40, 40);
                var picker = new OptionPicker<MapEx>((i + 1).ToString())
                {
                    Values = _allMaps
                };
                _pickers.Add(picker);
                if (i < _visibleMaps.Count)
                {
                    // The selection must come from _allMaps, the picker's own values; a loaded map
                    // missing from that list leaves null, and the picker falls back to none.
                    picker.SelectedItem = _allMaps.Find(m => m.IsSame(_visibleMaps[i]));
                }
                if (picker.SelectedItem == null) picker.SelectedItem = _noMap;
                // Tag keeps the last committed selection, used to revert a refused choice and to
                // hide the map being replaced.
                picker.Tag = picker.SelectedItem;
                picker.OnNewValue += async selmx =>
                {
                    var previousmap = picker.Tag as MapEx;
                    if (selmx.IsSame(previousmap)) return;
                    //twice?
                    if (selmx != _noMap && _pickers.Find((p) => p != picker && selmx.IsSame(p.SelectedItem as MapEx)) != null)
                    {
                        HelperXF.Message(selmx.Mark.Name + " is already loaded");
                        picker.SelectedItem = picker.Tag as MapEx;
                        return;
                    }

                    // Hides the previous map before showing the new one; each step saves the mark,
                    // then tells MapPage.
                    if (!previousmap.IsSame(_noMap))
                    {
                        previousmap.Mark.Visible = false;
                        await previousmap.Save(true);
                        await MapPage.UpdateMark(previousmap, LanraVia.Db.WhatsChanging.Visibility);
                    }

                    if (!selmx.IsSame(_noMap))
                    {
                        selmx.Mark.Visible = true;
                        await selmx.Save(true);
                        await MapPage.UpdateMark(selmx, LanraVia.Db.WhatsChanging.Visibility);
                    }



                    picker.Tag = picker.SelectedItem;
                    // The info button's enabled state is changed only here, after a selection
                    // changes.
                    button.IsEnabled = !selmx.IsSame(_noMap);

                };
                button.Clicked += (s, e) =>
                {
                    MapPage.TaskSlider.ShowProperties(picker.SelectedItem, true);
                };
                var stack = StackLayoutRow(picker, button);

                columnStack.Children.Add(stack);

            }



            if (Content is ScrollView) (Content as ScrollView).Content = columnStack;
            else Content = new ScrollView() { Content = columnStack };

        }


        /// <summary>
        /// Collects every database's maps, sorted by Rating descending and then by Name. For
        /// example, ratings 5 "B", 5 "A", 3 "C" give A, B, C. Any exception is caught and ignored,
        /// which leaves the fields as far as they were assigned.
        /// </summary>
        void InitMaps()
        {
            try
            {



                _allMaps = new List<MapEx>();
                foreach (var db in App.AllMyData.AllDBs)
                {

                    foreach (var map in db.GetMaps())
                    {
                        _allMaps.Add(new MapEx(map, db) { AddRatingToString = true });
                    }
                }
                _allMaps = _allMaps.OrderByDescending(m => m.Mark.Rating).ThenBy(n => n.Mark.Name).ToList();

                _noMap = new MapEx(new MapItem { Name = "- " + AppResources.TextNone + " -" }, null);
                // Inserted after sorting so that none stays at the top of every picker.
                _allMaps.Insert(0, _noMap);
                _visibleMaps = MapPage.GetLoadedMarks(LanraVia.Db.EnumsConsts.eDatatypes.Map).Select(m => m as MapEx).OrderBy(m => m.Mark.Layer).ToList();


            }
            catch (Exception)
            {

            }

        }
    }
}
