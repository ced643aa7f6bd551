/*
 * Shows the properties of one mark as a TabControl built from the pages of a MarkInfoPage, or
 * shows route-planning controls instead. Each Show method sets _markex and _routePlanningButton,
 * makes sure the content view exists and then replaces its content. A DataChangedNotifier
 * subscription reacts when the shown mark is deleted and redraws the properties when data changes.
 * The last selected tab name is static, so showing properties again reopens that tab in any
 * instance.
 */
using Newtonsoft.Json.Linq;
using BraroTec.Db;
using BraroTec.Helper;
using LanraVia.Db;
using Xamarin.CommunityToolkit.Extensions;
using BraroTec.Maps;
using static LanraVia.Db.EnumsConsts;
using LanraVia.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace BraroTec.Tasks;

public class PropertiesTaskTabs : SingleTab
{
    private ContentView _contentView;
    /// <summary>
    /// Name of the tab last chosen in ShowProperties, shared by all instances.
    /// </summary>
    private static string _lastTabName = string.Empty;
    /// <summary>
    /// Only one MarkInfoPage is kept; the old one is disposed before a new one replaces it.
    /// </summary>
    private MarkInfoPage _markInfoPage;
    private IMarkEx _markex;
    /// <summary>
    /// Holds the route-planning view while that mode is shown and null otherwise. The deleted
    /// handler checks it so the route-planning content is not replaced by the deleted label.
    /// </summary>
    private View _routePlanningButton;

    public PropertiesTaskTabs() : base(AppResources.Properties, "info", AppResources.Properties)
    {
        TaskCancelButton = new TaskCancelButton();
        TaskCancelButton.Clicked += TaskCancelButton_Clicked;

        DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
    }

    private void TaskCancelButton_Clicked(object? sender, EventArgs e)
    {
        // Relies on a Show method having created _markInfoPage first.
        _markInfoPage.DoCommand(eTabbedPageCommand.Close);
    }

    /// <summary>
    /// This variant has no cancel button, so a deleted mark is reported with a label instead.
    /// </summary>
    public PropertiesTaskTabs(string title, string icon) : base(title, icon, title)
    {
        TaskCancelButton = null;
        DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
    }

    private void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
    {
        if (_markex == null) return;
        // Reacts to a deletion only when the shown mark is part of the selection.
        if (whatchanged == WhatsChanging.Deleted &&
            _markex != null && selection.Contains(_markex))
        {
            if (TaskCancelButton != null)
            {
                TaskCancelButton.RestoreState();
            }
            else if (_routePlanningButton == null)
            {
                _contentView.Content = new Label() { Text = "deleted" };
            }
        }
        else if (whatchanged == WhatsChanging.Data)
        {
            // Redraws with the selection's first mark and autosave off.
            ShowProperties(selection.MarkExFirstItem, false);
        }
    }

    /// <summary>
    /// Created on first use and then reused, so the Show methods can fill it before the tab is
    /// displayed.
    /// </summary>
    public override View CreateView()
    {
        if (_contentView == null)
        {
            _contentView = new ContentView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
        }
        return _contentView;
    }

    /// <summary>
    /// If any step throws, the exception is swallowed and the previous content stays, because the
    /// content is assigned only at the end.
    /// </summary>
    public async void ShowProperties(IMarkEx markex, bool autosave)
    {
        try
        {
            _markex = markex;
            _routePlanningButton = null;
            CreateView();

            // Ensure all markes are attached to ARuntimeDatabeses that represent
            // something (file) physically.
            if (markex.Viewmodel == null) markex.Viewmodel = App.AllMyData.ActiveDb;
            // Create a attribute category on fly.
            if (markex.Mark?.IdCat == 0) markex.Viewmodel.SetDefaultCategorieIfNull(markex.Mark);

            // Write directly to the DB when this is a new item.
            // so also when new (unsaved) GPS logs come in.
            if (markex.Mark.Id == 0 && autosave && !markex.IsInternal())
            {
                // A new, non-internal mark is written to the database at once when autosave is on.
                // If it is Visible, it is also drawn on the map and announced as a DatabaseFilter
                // change.
                await markex.Save(true);
                if (markex.Mark.Visible)  // don't do when profile mark but with no longer loading profile with mapdata.
                {
                    await BraroTec.Maps.MapPage.ShowMarks(new List<IMarkEx>() { markex });
                    DataChangedNotifier.Notify(WhatsChanging.DatabaseFilter, markex);  // well a new POI, also used in Poiverview.
                }
            }

            SetLabel(markex.Mark.Name);

            _markInfoPage?.Dispose();
            _markInfoPage = new MarkInfoPage(markex, -1, -1);

            // Each child page is initialised before its Content is moved into a tab.
            foreach (Page p in _markInfoPage.Children)
            {
                (p as ITabbedPageControl).InitView();
            }

            var buttons = _markInfoPage.GetExtraButtons();

            // Each child page becomes a SingleTab whose Control is that page's Content, titled and
            // iconed like the page.
            var tabcontrol = new TabControl(_markInfoPage.Children.Select(p =>
            new SingleTab(p.Title, (p as ITabbedPageControl).IconName, "")
            {
                Control = (p as ContentPage).Content
            }).OfType<ISingleTab>()
            .ToList(), TabControlPosition.Top, buttons, TaskCancelButton);

            // Reopens the tab chosen last time and records every later choice.
            tabcontrol.SetTab(_lastTabName);
            tabcontrol.OnTabChanged += (ISingleTab tab) => { _lastTabName = tab.Name; };

            _contentView.Content = tabcontrol;
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Enters route planning with no mark shown, first saving any pending edits of the previous
    /// info page.
    /// </summary>
    public void ShowRoutePlanningStart(View controls)
    {
        try
        {
            _markex = null;
            _routePlanningButton = controls;

            CreateView();

            // details may already be process!!
            _markInfoPage?.SaveChangesIfNessecary(false);
            SetLabel("");

            _contentView.Content = controls;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// With no mark, only the route-planning list is shown. Otherwise the mark's tabs are built,
    /// with the route-planning edit buttons added to the button row.
    /// </summary>
    public void ShowPropertiesRoutePlanning(IMarkEx? markex, View rwplist, List<View> editbuttons)
    {
        try
        {
            _markex = markex;
            _routePlanningButton = rwplist;

            CreateView();

            if (markex == null)
            {
                // details may already be process!!
                _markInfoPage?.SaveChangesIfNessecary(false);
                SetLabel("");
                _contentView.Content = rwplist;
                return;
            }

            SetLabel(markex.Mark.Name);

            // Ensure all markes are attached to ARuntimeDatabeses that represent
            // something (file) physically.
            if (markex.Viewmodel == null) markex.Viewmodel = App.AllMyData.ActiveDb;
            // Create a attribute category on fly.
            if (markex.Mark?.IdCat == 0) markex.Viewmodel.SetDefaultCategorieIfNull(markex.Mark);

            _markInfoPage?.Dispose();
            _markInfoPage = new MarkInfoPage(markex, -1, -1);

            foreach (Page p in _markInfoPage.Children)
            {
                (p as ITabbedPageControl).InitView();
            }

            var buttonstack = _markInfoPage.GetExtraButtons();

            // The info page's extra buttons come first, then the filler, then the edit buttons.
            // Without extra buttons, a new horizontal stack holds only the edit buttons.
            if (buttonstack != null)
            {
                buttonstack.Children.Add(StandardLayouts.StackLayoutFiller());
            }
            else
            {
                buttonstack = new StackLayout() { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = 0 };
            }
            editbuttons.ForEach(b => buttonstack.Children.Add(b));

            var tabcontrol = new TabControl(_markInfoPage.Children.Select(p =>
            new SingleTab(p.Title, (p as ITabbedPageControl).IconName, "")
            {
                Control = (p as ContentPage).Content
            }).OfType<ISingleTab>()
            .ToList(), TabControlPosition.Top, buttonstack, TaskCancelButton);

            // Always opens the route waypoints tab. This method does not update _lastTabName.
            tabcontrol.SetTab(AppResources.TextDbRouteWPs);

            _contentView.Content = tabcontrol;
        }
        catch (Exception)
        {
        }
    }
}
