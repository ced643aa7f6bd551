/*
 * Lets the user turn on one online map and one POI layer from a fixed list of named marks, as a
 * tabbed page. InitView builds radio buttons once. Each button is tagged with a MapEx looked up in
 * App.AllMyData.OnlineMapsAndPois, or with the matching instance MapPage has already loaded. The
 * pois flag from the constructor decides whether the POI group (with its category panel) or the
 * map group is shown. Checking or unchecking a button sets that mark's visibility, saves it,
 * notifies MapPage and reloads _visibleMaps. The clear-cache button reloads internet content for
 * every visible map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.Helper;
using BraroTec.Helper.Controls;
using BraroTec.License;
using BraroTec.Main_functions.TaskSlider;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Db;
using LanraVia.Declares;
using LanraVia.Localization;
using Xamarin.Forms;
using static BraroTec.Helper.StandardLayouts;

namespace BraroTec.Tasks
{
    /// <summary>
    /// Only InitView, the clear-cache button and the radio handlers do any work; the members in the
    /// region at the end return fixed defaults.
    /// </summary>
    public class SelectMapTaskControl_ERXM : ContentPage, ITabbedPageControl
    {
        /// <summary>
        /// Map marks currently loaded on MapPage, ordered by Layer; reloaded by UpdateVisbleMaps
        /// after each visibility change and read by the clear-cache button.
        /// </summary>
        List<MapEx> _visibleMaps;
        StackLayout _poiCatsStack;
        bool _pois;
        /// <summary>
        /// Set on UWP in InitView; Rb_CheckedChanged drops the first event it receives and clears
        /// the flag again.
        /// </summary>
        bool _uwpIgonore;

        public string IconName { get; }

        public SelectMapTaskControl_ERXM(bool pois)
        {
            _pois = pois;
            if (_pois)
            {
                IconName = "pois";
                Title = "Pois";

            }
            else
            {
                IconName = "maps";
                Title = AppResources.TextDbMaps;
            }
            IconImageSource = HelperXF.ImageSourceFromResource(IconName);
        }


        public void Refresh()
        {

        }
        public void InitView()
        {
            // Builds the page only once, so later calls cannot add the radio handlers a second
            // time.
            if (Content != null) return;


            var maxcount = AccountManager.ActualVersion.MaxCountMapsOpen;
            // Must run before the loop below, which matches each item against _visibleMaps.
            UpdateVisbleMaps();



            var db = App.AllMyData.OnlineMapsAndPois;
            var itemnames = new List<string>() { "OpenStreetMap 'Deutscher Stil'", "OpenTopoMap", "Google Street", "TOURENFAHRER Pois", "OpenStreetMap Pois", "Motorrad Streckensperrungen" };

            // The "none" button has no Tag, so checking it changes no visibility itself;
            // Rb_CheckedChanged passes null to UpdatePoiCategories, which clears the category
            // panel. The POI button it replaces is unchecked and so hidden by its own event.
            var nonerb = new RadioButtonEx() { Content = AppResources.TextNone, Style = Styles.QvmTextNormalStyle, GroupName = "poi", IsChecked = true };
            nonerb.CheckedChanged += Rb_CheckedChanged;
            var mapstack = StackLayoutColumn(new Label() { Text = AppResources.SeletcAMap+":", Style = Styles.QvmTextNormalStyle });
            var poistack = StackLayoutColumn(new Label() { Text = AppResources.SelectPois + ":", Style = Styles.QvmTextNormalStyle }, nonerb);
            _poiCatsStack = StackLayoutColumn();
            
            var rblist = new List<RadioButtonEx>();

            if (Device.RuntimePlatform == Device.UWP) _uwpIgonore = true;
            foreach (var itemname in itemnames)
            {
                var found = db.FindFirstMark(itemname, EnumsConsts.eDatatypes.Map);
                var map = LanraVia.Db.DbHelper.NewMarkEx(found, db);
                // Reusing the loaded instance makes visibility changes act on the MapEx that
                // MapPage already holds.
                var visibleMap = _visibleMaps.FirstOrDefault(v => v.IsSame(map));
                if (visibleMap != null) map = visibleMap;
                // Names containing "poi" (any case) or "Streckensperrungen" go to group "poi", all
                // others to "map". For example, "OpenStreetMap Pois" is poi and "OpenTopoMap" is
                // map. The radio group lets only one button per group be checked.
                var crappypoistuff = (itemname.ContainsCaseInvariant("poi") || itemname.ContainsCaseInvariant("Streckensperrungen")) ? "poi" : "map";
                var rb = new RadioButtonEx() { Content = itemname, GroupName = crappypoistuff, Tag = map, Style = Styles.QvmTextNormalStyle };
                rblist.Add(rb);
                if (crappypoistuff == "poi") poistack.Children.Add(rb);
                else mapstack.Children.Add(rb);


            }
            // Loaded marks are pre-checked before any handler is attached, so this initial state
            // triggers no saves or MapPage updates.
            foreach (var rb in rblist)
            {
                if (_visibleMaps.Find(v => v.IsSame(rb.Tag as IMarkEx)) != null)
                {
                    rb.IsChecked = true;
                    if (rb.GroupName == "poi") UpdatePoiCategories(rb.Tag as MapEx);
                }
            }
            foreach (var rb in rblist)
            {
                rb.CheckedChanged += Rb_CheckedChanged;
            }


            var clearcacheButton = new Button() { Text = AppResources.TextClearCache, HorizontalOptions = LayoutOptions.Start };
            clearcacheButton.Pressed += ClearcacheButton_Pressed;


            // Both groups are built, but only one is placed on the page.
            var all = _pois ? StackLayoutColumn(poistack, _poiCatsStack, clearcacheButton) : StackLayoutColumn(mapstack, clearcacheButton);

            if (Content is ScrollView) (Content as ScrollView).Content = all;
            else Content = new ScrollView() { Content = all };

        }

        /// <summary>
        /// Does nothing when no map is visible. Otherwise it lists their names in the question and,
        /// on yes, updates each map's internet content one after another.
        /// </summary>
        async void ClearcacheButton_Pressed(object sender, EventArgs e)
        {
            if (_visibleMaps.Count == 0) return;
            var names = _visibleMaps.Select(v => v.Mark.Name).ToList();
            var namesstr = string.Join(", ", names);

            if (await HelperXF.AskYeyNo(AppResources.TextClearCache + "?" + Environment.NewLine + namesstr))
                foreach (var vm in _visibleMaps)
                {
                    await MapPage.UpdateMark(vm, WhatsChanging.InternetContent);
                }
        }

        void UpdateVisbleMaps()
        {
            _visibleMaps = MapPage.GetLoadedMarks(LanraVia.Db.EnumsConsts.eDatatypes.Map).Select(m => m as MapEx).OrderBy(m => m.Mark.Layer).ToList();
        }

        /// <summary>
        /// Replaces the category panel; a PoiSelectControl is added only for a non-null map that is
        /// visible.
        /// </summary>
        void UpdatePoiCategories(MapEx poimap)
        {
            _poiCatsStack.Children.Clear();
            if (poimap != null && poimap.Mark.Visible) _poiCatsStack.Children.Add(new PoiSelectControl(new List<MapEx> { poimap }));
        }

        /// <summary>
        /// Runs for the newly checked button and also for the one the radio group unchecks, so the
        /// previous mark is hidden by its own event.
        /// </summary>
        async void Rb_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            var rb = sender as RadioButtonEx;
            var mapex = rb.Tag as MapEx;
            if (_uwpIgonore) { _uwpIgonore = false; return; }
            if (mapex != null)
            {
                // Visibility is saved first, then MapPage is told, then _visibleMaps is reloaded
                // so the clear-cache list matches.
                mapex.Mark.Visible = rb.IsChecked;
                await mapex.Save(true);
                await MapPage.UpdateMark(mapex, WhatsChanging.Visibility);
                UpdateVisbleMaps();

            }
            // Only a newly checked POI button rebuilds the categories; unchecking leaves the panel
            // to the button being checked.
            if (rb.GroupName == "poi" && rb.IsChecked)
            {
                UpdatePoiCategories(mapex);
            }

        }






        #region NO Implementation required

        /// <summary>
        /// Markex always reads null and ignores writes.
        /// </summary>
        public IMarkEx Markex { get => null; set { } }


        public void Show()
        {
        }

        public void Help()
        {
        }

        public bool Save()
        {
            return false;
        }
        public event OnDirtyDelegate OnDirty;
        public System.Threading.Tasks.Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return System.Threading.Tasks.Task.FromResult(false);
        }



        #endregion
    }
}
