using System;
using System.Collections.Generic;
using System.Linq;
using BraroTec.Tasks;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    /// <summary>
    /// One tab of a TabControl: its button and the view it shows. Subclasses build the view in
    /// CreateView, once, when Control is first needed; plain tabs are given their Control.
    /// </summary>
    public class SingleTab : ISingleTab
    {
        View _control;

        public event EventHandler OnTabClicked;

        public SingleTab(string name, string icon, string help)
        {
            Name = name;
            Button = new ImageButtonEx(icon, name, 32, false);
            if (!string.IsNullOrEmpty(help))
                AutomationProperties.SetHelpText(Button, help);
            Button.Clicked += (s, e) => OnTabClicked?.Invoke(this, EventArgs.Empty);
        }

        public string Name { get; }

        public ImageButtonEx Button { get; set; }

        public View Control
        {
            get
            {
                if (_control == null)
                    _control = CreateView();
                return _control;
            }
            set { _control = value; }
        }

        /// <summary>The page the tab's view was taken from, when it came from a tabbed page.</summary>
        public ITabbedPageControl TabbedPageControl { get; set; }

        /// <summary>The back button of the task, for tasks that replace the panel's content.</summary>
        public TaskCancelButton TaskCancelButton { get; set; }

        public virtual View CreateView() => null;

        /// <summary>Called each time the tab is chosen.</summary>
        public virtual void TabWasActivated()
        {
        }

        /// <summary>Shows text (e.g. the name of the item shown) on the tab's button; empty gives the tab's name back.</summary>
        public void SetLabel(string text)
        {
            Button.Text = string.IsNullOrEmpty(text) ? Name : text;
        }
    }

    /// <summary>
    /// A strip of tab buttons (with an optional back button before and extra buttons after them)
    /// above or below the view of the chosen tab.
    /// </summary>
    public class TabControl : ContentView
    {
        public delegate void TabChangedDelegate(ISingleTab tab);

        public event TabChangedDelegate OnTabChanged;

        readonly List<ISingleTab> _tabs;
        readonly ContentView _content;

        public TabControl(IEnumerable<ISingleTab> tabs, TabControlPosition position = TabControlPosition.Bottom,
            View extraButtons = null, TaskCancelButton cancelButton = null)
        {
            _tabs = tabs.ToList();
            var strip = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 2, Padding = 0 };
            if (cancelButton != null)
                strip.Children.Add(cancelButton);
            foreach (var tab in _tabs)
            {
                var t = tab;
                strip.Children.Add(t.Button);
                t.OnTabClicked += (s, e) => Activate(t);
            }
            if (extraButtons != null)
                strip.Children.Add(extraButtons);

            _content = new ContentView { VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand };
            var bar = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = strip };
            var layout = new StackLayout { Spacing = 0, Padding = 0 };
            if (position == TabControlPosition.Top)
            {
                layout.Children.Add(bar);
                layout.Children.Add(_content);
            }
            else
            {
                layout.Children.Add(_content);
                layout.Children.Add(bar);
            }
            Content = layout;
        }

        /// <summary>
        /// Chooses the tab of that name; an unknown or empty name chooses the first tab.
        /// </summary>
        public void SetTab(string name)
        {
            var tab = _tabs.FirstOrDefault(t => t.Name == name) ?? _tabs.FirstOrDefault();
            if (tab != null)
                Activate(tab);
        }

        void Activate(ISingleTab tab)
        {
            foreach (var t in _tabs)
                t.Button.Selected = t == tab;
            _content.Content = tab.Control;
            (tab as SingleTab)?.TabWasActivated();
            OnTabChanged?.Invoke(tab);
        }
    }
}
